/*
 * Deletes files from UE4SS_Signatures folders so that those folders keep only the files the caller
 * lists as current. Each listed path is resolved, made absolute and grouped under its nearest
 * enclosing UE4SS_Signatures folder. Every file under that folder that is missing from its group
 * is then deleted, and emptied subfolders are removed. Signature folders that no listed path falls
 * under are left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MineTec.Services
{
    public static class UE4SSSignatureCleanup
    {
        private const string SignatureDirectoryName = "UE4SS_Signatures";

        /// <summary>
        /// A path counts when any of its segments, split on either slash, equals the folder name,
        /// ignoring case.
        /// </summary>
        public static bool IsSignaturePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string[] segments = path.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\', '/' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string segment in segments)
            {
                if (segment.Equals(SignatureDirectoryName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public static int SynchronizeSignatureDirectories(IEnumerable<string> currentSignatureFiles, IPathResolutionService pathService)
        {
            if (currentSignatureFiles == null)
                return 0;

            var currentByDirectory = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string storedPath in currentSignatureFiles)
            {
                if (!IsSignaturePath(storedPath))
                    continue;

                // A null pathService, or a null result from it, leaves the stored path as it is.
                // GetFullPath then resolves a relative result against the current directory.
                string resolvedPath = pathService?.ResolvePath(storedPath) ?? storedPath;
                string fullPath = Path.GetFullPath(resolvedPath);
                // This is the nearest matching ancestor, so C:\G\UE4SS_Signatures\a\b.lua maps to
                // C:\G\UE4SS_Signatures. When no ancestor matches, the result is empty and the
                // path is skipped.
                string signatureDirectory = FindSignatureDirectory(fullPath);
                if (string.IsNullOrEmpty(signatureDirectory))
                    continue;

                if (!currentByDirectory.TryGetValue(signatureDirectory, out var paths))
                {
                    paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    currentByDirectory[signatureDirectory] = paths;
                }
                paths.Add(fullPath);
            }

            int removed = 0;
            foreach (var entry in currentByDirectory)
            {
                string root = entry.Key;
                if (!Directory.Exists(root))
                    continue;

                foreach (string diskPath in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    // The check compares full paths and ignores case, so a kept file that was
                    // listed with different casing still survives.
                    if (entry.Value.Contains(Path.GetFullPath(diskPath)))
                        continue;

                    File.Delete(diskPath);
                    removed++;
                }

                // The longest paths come first, so each child is removed before its parent, and a
                // parent emptied this way goes in the same pass. The root itself is never deleted.
                foreach (string directory in Directory.GetDirectories(root, "*", SearchOption.AllDirectories)
                    .OrderByDescending(path => path.Length))
                {
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                        Directory.Delete(directory);
                }
            }

            return removed;
        }

        private static string FindSignatureDirectory(string signatureFilePath)
        {
            string directory = Path.GetDirectoryName(signatureFilePath);
            while (!string.IsNullOrEmpty(directory))
            {
                if (Path.GetFileName(directory).Equals(SignatureDirectoryName, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(directory);

                directory = Path.GetDirectoryName(directory);
            }

            return string.Empty;
        }
    }
}
