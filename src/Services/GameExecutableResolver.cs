using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MineTec.Services
{
    /// <summary>
    /// What is known about a game when its executable is looked up. Relative paths are relative to
    /// InstallRootPath and may use either slash.
    /// </summary>
    public class GameExecutableSearchOptions
    {
        public string? InstallRootPath { get; set; }
        public string? Platform { get; set; }
        public string? ConfiguredExecutablePath { get; set; }
        public string? GamePassExecutablePath { get; set; }
        public string? UnrealProjectPath { get; set; }
        public string? PreferredExecutableName { get; set; }
        /// <summary>An executable the user picked; it wins when it exists.</summary>
        public string? ExplicitExecutablePath { get; set; }
        public string? ExecutableDirectory { get; set; }
    }

    /// <summary>
    /// Finds a game's executable in the Unreal layout &lt;project&gt;\Binaries\Win*\game.exe, or in
    /// the folder the catalogue declares.
    /// </summary>
    public static class GameExecutableResolver
    {
        private static readonly string[] DesktopPlatformFolders = ["Win64", "Win32", "WinGDK", "WinGRTS"];
        private static readonly string[] GamePassPlatformFolders = ["WinGDK", "WinGRTS", "Win64", "Win32"];

        /// <summary>
        /// The project folder of an executable at &lt;project&gt;\Binaries\Win*\game.exe, or null when
        /// the executable sits in no such layout.
        /// </summary>
        public static string? FindUnrealProjectPath(string? executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
                return null;

            var platformDirectory = Path.GetDirectoryName(executablePath);
            var binariesDirectory = Path.GetDirectoryName(platformDirectory);
            if (string.IsNullOrEmpty(binariesDirectory) ||
                !Path.GetFileName(platformDirectory)!.StartsWith("Win", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFileName(binariesDirectory), "Binaries", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var projectPath = Path.GetDirectoryName(binariesDirectory);
            return string.IsNullOrEmpty(projectPath) ? null : projectPath;
        }

        /// <summary>
        /// The executable path, or null when none is found. Order: the explicit executable, the
        /// declared executable directory, the configured Game Pass and catalogue paths, then the
        /// Binaries folders of the project candidates, and last the install root itself.
        /// </summary>
        public static string? Resolve(GameExecutableSearchOptions options)
        {
            if (!string.IsNullOrWhiteSpace(options.ExplicitExecutablePath) && File.Exists(options.ExplicitExecutablePath))
                return Path.GetFullPath(options.ExplicitExecutablePath);

            var root = options.InstallRootPath;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return null;

            var preferredName = !string.IsNullOrWhiteSpace(options.PreferredExecutableName)
                ? options.PreferredExecutableName
                : Path.GetFileName(ToRelative(options.ConfiguredExecutablePath));

            if (ExecutableDirectoryLayout.IsConfigured(options.ExecutableDirectory))
                return PickExecutable(ExecutableDirectoryLayout.GetDirectory(root, options.ExecutableDirectory), preferredName);

            var configuredPaths = new List<string?>();
            if (GamePathService.IsGamePassPlatform(options.Platform))
                configuredPaths.Add(options.GamePassExecutablePath);
            configuredPaths.Add(options.ConfiguredExecutablePath);
            foreach (var configured in configuredPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                var candidate = Path.Combine(root, ToRelative(configured));
                if (File.Exists(candidate))
                    return candidate;
            }

            var platformFolders = GamePathService.IsGamePassPlatform(options.Platform) ? GamePassPlatformFolders : DesktopPlatformFolders;
            foreach (var projectPath in GetProjectCandidates(root, options.UnrealProjectPath))
            {
                foreach (var platformFolder in platformFolders)
                {
                    var executable = PickExecutable(Path.Combine(projectPath, "Binaries", platformFolder), preferredName);
                    if (executable != null)
                        return executable;
                }
            }

            return PickExecutable(root, preferredName);
        }

        /// <summary>
        /// The install root that the explicit executable belongs to, worked out backwards from the
        /// catalogue's layout; null when the executable fits none of it.
        /// </summary>
        public static string? InferInstallRootFromExecutable(GameExecutableSearchOptions options)
        {
            var executablePath = options.ExplicitExecutablePath;
            if (string.IsNullOrWhiteSpace(executablePath))
                return null;
            executablePath = Path.GetFullPath(executablePath);

            if (ExecutableDirectoryLayout.IsConfigured(options.ExecutableDirectory))
                return ExecutableDirectoryLayout.InferInstallRoot(executablePath, options.ExecutableDirectory);

            var configuredPaths = new List<string?>();
            if (GamePathService.IsGamePassPlatform(options.Platform))
                configuredPaths.Add(options.GamePassExecutablePath);
            configuredPaths.Add(options.ConfiguredExecutablePath);
            foreach (var configured in configuredPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
            {
                var root = RemoveTrailingSegments(executablePath, ToRelative(configured));
                if (root != null)
                    return root;
            }

            var projectPath = FindUnrealProjectPath(executablePath);
            if (projectPath == null)
                return Path.GetDirectoryName(executablePath);

            var relativeProject = ToRelative(options.UnrealProjectPath);
            if (relativeProject.Length == 0)
                return projectPath;

            var installRoot = RemoveTrailingSegments(projectPath, relativeProject);
            if (installRoot == null)
                return Path.GetDirectoryName(projectPath);

            // Game Pass keeps the project under the root's Content folder.
            if (GamePathService.IsGamePassPlatform(options.Platform) &&
                string.Equals(Path.GetFileName(installRoot), "Content", StringComparison.OrdinalIgnoreCase))
            {
                installRoot = Path.GetDirectoryName(installRoot);
            }

            return installRoot;
        }

        /// <summary>
        /// Looks for the named executable in the declared directory under the root, then anywhere
        /// beneath the root; null when it is not there.
        /// </summary>
        public static string? FindExecutable(string? installRoot, string? executableDirectory, string executableName)
        {
            if (string.IsNullOrWhiteSpace(installRoot) || !Directory.Exists(installRoot))
                return null;

            var directory = ExecutableDirectoryLayout.GetDirectory(installRoot, executableDirectory) ?? installRoot;
            var direct = FindFile(directory, executableName);
            if (direct != null)
                return direct;

            try
            {
                return Directory.EnumerateFiles(installRoot, "*.exe", SearchOption.AllDirectories)
                    .Where(file => string.Equals(Path.GetFileName(file), executableName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(file => file.Length)
                    .ThenBy(file => file, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static IEnumerable<string> GetProjectCandidates(string root, string? unrealProjectPath)
        {
            var candidates = new List<string>();
            var relativeProject = ToRelative(unrealProjectPath);
            if (relativeProject.Length > 0)
            {
                candidates.Add(Path.Combine(root, relativeProject));
                candidates.Add(Path.Combine(root, "Content", relativeProject));
            }
            candidates.Add(root);

            // Without a configured project, any direct subfolder holding Binaries is a project.
            if (relativeProject.Length == 0)
            {
                try
                {
                    candidates.AddRange(Directory.GetDirectories(root)
                        .Where(directory => Directory.Exists(Path.Combine(directory, "Binaries")))
                        .OrderBy(directory => directory, StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists);
        }

        /// <summary>
        /// The preferred executable in the folder, else the shipping build, else the first by name.
        /// </summary>
        private static string? PickExecutable(string? directory, string? preferredName)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return null;

            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                var preferred = FindFile(directory, preferredName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? preferredName : preferredName + ".exe");
                if (preferred != null)
                    return preferred;
            }

            var executables = Directory.GetFiles(directory, "*.exe")
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return executables.FirstOrDefault(file => Path.GetFileNameWithoutExtension(file).EndsWith("-Shipping", StringComparison.OrdinalIgnoreCase))
                ?? executables.FirstOrDefault();
        }

        private static string? FindFile(string directory, string fileName)
        {
            if (!Directory.Exists(directory))
                return null;
            return Directory.EnumerateFiles(directory)
                .FirstOrDefault(file => string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes whole trailing segments, so "Proj" is not cut from "XProj"; null when the path
        /// does not end with them.
        /// </summary>
        private static string? RemoveTrailingSegments(string path, string relative)
        {
            var suffix = Path.DirectorySeparatorChar + relative;
            var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (relative.Length == 0 || !trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return null;
            var root = trimmed[..^suffix.Length];
            return root.Length == 0 ? null : root;
        }

        private static string ToRelative(string? path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? string.Empty
                : path.Replace('\\', Path.DirectorySeparatorChar)
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Trim(Path.DirectorySeparatorChar);
        }
    }
}
