namespace MineTec.Services
{
    using System.IO;

    /// <summary>
    /// Classifies add-on archive files and resolves where they should be extracted inside the game directory.
    /// </summary>
    /// <remarks>
    /// Pak/mod add-on archives (.pak, .ucas, .sig, .utoc) belong in the .pak target directory.
    /// ASILoader-style script add-ons (.asi) belong in the folder that contains the game executable.
    /// Any other file has no destination and is skipped.
    /// </remarks>
    public static class AddonFilePlacement
    {
        /// <summary>
        /// Matches only the suffix and ignores case, so "Mod.PAK" counts. The .ucas, .utoc and .sig
        /// files share the .pak destination.
        /// </summary>
        public static bool IsPakFile(string archivePath)
        {
            return archivePath.EndsWith(".pak", System.StringComparison.OrdinalIgnoreCase) ||
                   archivePath.EndsWith(".ucas", System.StringComparison.OrdinalIgnoreCase) ||
                   archivePath.EndsWith(".sig", System.StringComparison.OrdinalIgnoreCase) ||
                   archivePath.EndsWith(".utoc", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAsiFile(string archivePath)
        {
            return archivePath.EndsWith(".asi", System.StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSupportedAddonFile(string archivePath)
        {
            return IsPakFile(archivePath) || IsAsiFile(archivePath);
        }

        /// <summary>
        /// Resolves the absolute destination path for an add-on archive entry.
        /// Returns null when the entry should be skipped (no valid destination).
        /// </summary>
        public static string? ResolveDestinationPath(string archivePath, string? pakTargetDirectory, string? executableDirectory)
        {
            // Any folders inside the archive are discarded, so every file lands flat in its target
            // directory. A directory entry ending in a separator yields an empty name and is
            // skipped.
            string fileName = Path.GetFileName(archivePath);
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            if (IsAsiFile(archivePath))
            {
                // An unknown directory returns null rather than a relative path. For example,
                // "x/Foo.asi" with executable directory "C:\Game\Bin" gives "C:\Game\Bin\Foo.asi".
                if (!string.IsNullOrEmpty(executableDirectory))
                {
                    return Path.Combine(executableDirectory!, fileName);
                }
                return null;
            }

            if (IsPakFile(archivePath))
            {
                if (!string.IsNullOrEmpty(pakTargetDirectory))
                {
                    return Path.Combine(pakTargetDirectory!, fileName);
                }
                return null;
            }

            return null;
        }
    }
}
