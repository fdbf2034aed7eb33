/*
 * Derives a game's on-disk locations (the Unreal project, install root, Binaries and Win* folders,
 * the UE4SS folder with its log and config, the executable, the launch file, the mod enabler and
 * the DLSS directory) from the Game's Path, Platform and catalog Config. Most lookups build on
 * GetExecutablePath, GetProjectPath and FindWinFolder. Most candidate paths are passed through the
 * optional IPathResolutionService, and the raw path is used when that service is absent or returns
 * null. Game Pass and Xbox installs get extra candidates under a Content folder and a different
 * Win* preference. The executable and DLSS lookups cache their results on the Game itself, so
 * these methods change the object they are given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Centralized service for all path calculations to ensure consistency across the application.
    /// Handles path resolution for GamePass, Steam, and other platforms.
    /// </summary>
    public static class GamePathService
    {
        public const string UE4SSLogFileName = "UE4SS.log";

        /// <summary>
        /// Gets the game's Unreal project folder, the one holding Content (with Paks/~mods) and
        /// Binaries.
        /// </summary>
        public static string GetProjectPath(Game game, IPathResolutionService pathService = null)
        {
            // A missing game or a blank Path gives null, because every candidate below is combined
            // under game.Path.
            if (game == null || string.IsNullOrWhiteSpace(game.Path))
                return null;

            // When the catalog declares an executable directory, the project folder comes only
            // from ue_game_path and is never inferred from where the executable sits.
            if (HasExecutableDirectory(game))
                return GetConfiguredProjectPath(game, pathService);

            // Otherwise the project is first inferred from the resolved executable's location.
            // That result is used only if the folder exists; if it does not, the configured
            // ue_game_path candidates are tried.
            var executableProjectPath = GameExecutableResolver.FindUnrealProjectPath(GetExecutablePath(game, pathService));
            if (!string.IsNullOrEmpty(executableProjectPath) && Directory.Exists(executableProjectPath))
                return ResolveExistingPath(executableProjectPath, pathService);

            return GetConfiguredProjectPath(game, pathService);
        }

        /// <summary>
        /// Gets the game installation root that RE-UE4SS expects as UE_ROOT_PATH.
        /// Game Pass often stores the Unreal project under the platform root's Content node.
        /// </summary>
        public static string GetInstallPath(Game game, IPathResolutionService pathService = null)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Path))
                return null;

            // Both install_root_only and a declared executable directory mean that game.Path
            // itself is the root, so no suffix stripping happens.
            if (game.Config?.install_root_only == true)
                return ResolveExistingPath(game.Path, pathService);

            if (HasExecutableDirectory(game))
                return ResolveExistingPath(game.Path, pathService);

            var projectPath = GetProjectPath(game, pathService);
            if (string.IsNullOrEmpty(projectPath))
                return null;

            // The root is the project folder with ue_game_path removed from its end. For example,
            // project C:\G\Content\Proj with ue_game_path Proj gives C:\G\Content, and on Game
            // Pass the trailing Content is then dropped, giving C:\G.
            var relativeUnrealPath = NormalizeRelativePath(game.Config?.ue_game_path);
            // Without ue_game_path the project folder is already the root.
            if (string.IsNullOrEmpty(relativeUnrealPath))
                return projectPath;

            var installPath = RemovePathSuffix(projectPath, relativeUnrealPath);
            if (IsGamePassPlatform(game.Platform) &&
                string.Equals(Path.GetFileName(installPath), "Content", StringComparison.OrdinalIgnoreCase))
            {
                installPath = Path.GetDirectoryName(installPath);
            }

            return ResolveExistingPath(installPath, pathService);
        }

        /// <summary>
        /// Gets the paks mods folder path (…/Content/Paks/~mods).
        /// </summary>
        public static string GetPakModsPath(Game game, IPathResolutionService pathService = null)
        {
            var projectPath = GetProjectPath(game, pathService);
            if (projectPath == null) return null;
            // The path is built without resolution or an existence check, so it may name a folder
            // that still has to be created.
            return Path.Combine(projectPath, "Content", "Paks", "~mods");
        }

        /// <summary>
        /// Returns true when the game declares a directory containing its executable.
        /// </summary>
        public static bool HasExecutableDirectory(Game game)
        {
            return game != null && ExecutableDirectoryLayout.IsConfigured(game.Config?.executable_directory);
        }

        /// <summary>
        /// Resolves the catalog-declared executable directory.
        /// Do not infer Win64/WinGDK from this directory's ancestors.
        /// </summary>
        public static string GetConfiguredExecutableDirectory(Game game, IPathResolutionService pathService = null)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Path))
                return null;

            // Null from ExecutableDirectoryLayout means nothing usable is configured. Existence is
            // not checked here, so FindWinFolder tests Directory.Exists itself.
            var configured = ExecutableDirectoryLayout.GetDirectory(game.Path, game.Config?.executable_directory);
            if (configured != null)
                return ResolveExistingPath(configured, pathService);

            return null;
        }

        /// <summary>
        /// Gets the Binaries folder path.
        /// </summary>
        public static string GetBinariesPath(Game game, IPathResolutionService pathService = null)
        {
            // If the executable sits in a Win* folder directly under a folder named Binaries, that
            // Binaries folder is returned; for example, X\Binaries\Win64\Game.exe gives
            // X\Binaries. Otherwise Binaries under the project folder is assumed and is not
            // checked for existence.
            var exePath = GetExecutablePath(game, pathService);
            var exeDir = string.IsNullOrEmpty(exePath) ? null : Path.GetDirectoryName(exePath);
            if (!string.IsNullOrEmpty(exeDir) &&
                Path.GetFileName(exeDir).StartsWith("Win", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(Path.GetDirectoryName(exeDir)), "Binaries", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetDirectoryName(exeDir);
            }

            var projectPath = GetProjectPath(game, pathService);
            if (projectPath != null)
                return Path.Combine(projectPath, "Binaries");
            return null;
        }

        /// <summary>
        /// Finds the Win folder (Win64, Win32, or WinGDK) containing the game.
        /// </summary>
        public static string FindWinFolder(Game game, IPathResolutionService pathService = null)
        {
            var configuredDirectory = GetConfiguredExecutableDirectory(game, pathService);
            // A configured executable directory is authoritative: if it does not exist the result
            // is null, and no other Win* folder is tried.
            if (configuredDirectory != null)
                return Directory.Exists(configuredDirectory) ? configuredDirectory : null;

            var exePath = GetExecutablePath(game, pathService);
            var exeDir = string.IsNullOrEmpty(exePath) ? null : Path.GetDirectoryName(exePath);
            // This is the same Binaries\Win* shape test as in GetBinariesPath. Here the
            // executable's own folder is returned, and it is not checked with Directory.Exists.
            if (!string.IsNullOrEmpty(exeDir) &&
                Path.GetFileName(exeDir).StartsWith("Win", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetFileName(Path.GetDirectoryName(exeDir)), "Binaries", StringComparison.OrdinalIgnoreCase))
            {
                return ResolveExistingPath(exeDir, pathService);
            }

            var binariesPath = GetBinariesPath(game, pathService);
            if (binariesPath == null)
                return null;

            var resolvedBinaries = ResolveExistingPath(binariesPath, pathService);
            if (!Directory.Exists(resolvedBinaries))
                return null;

            // Subfolders matching Win* are ordered by platform priority and then by name,
            // case-insensitively, and the first one that exists after resolution wins. For
            // example, on Steam with WinGDK and Win64 both present, Win64 (priority 0) beats
            // WinGDK (2).
            return Directory.GetDirectories(resolvedBinaries, "Win*")
                .OrderBy(folder => GetWinFolderPriority(Path.GetFileName(folder), game.Platform))
                .ThenBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .Select(folder => ResolveExistingPath(folder, pathService))
                .FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// Finds UE4SS folder for the game directly from current game folders.
        /// </summary>
        public static string GetUE4SSPath(Game game, IPathResolutionService pathService = null)
        {
            var winFolder = FindWinFolder(game, pathService);
            if (winFolder == null)
                return null;

            // The ue4ss folder is not checked for existence, so the path also serves as a target
            // for installing into it.
            string ue4ssFolder = Path.Combine(winFolder, "ue4ss");
            return pathService?.ResolvePath(ue4ssFolder) ?? ue4ssFolder;
        }

        /// <summary>
        /// Finds the most specific UE4SS log that can belong to this installation.
        /// </summary>
        public static string FindUE4SSLogPath(Game game, IPathResolutionService pathService = null)
        {
            if (game == null)
                return null;

            // The freshly located ue4ss folder is listed before the cached one. Blank entries and
            // case-insensitive duplicates are dropped so the same log is not probed twice; null
            // means neither folder holds a log.
            var directories = new[]
            {
                GetUE4SSPath(game, pathService),
                game.CachedUE4SSPath
            }
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var directory in directories)
            {
                var logPath = ResolveExistingPath(Path.Combine(directory, UE4SSLogFileName), pathService);
                if (!string.IsNullOrEmpty(logPath) && File.Exists(logPath))
                    return logPath;
            }

            return null;
        }

        public static string ReadSharedLogText(string logPath)
        {
            // FileShare.ReadWrite lets the log be read while the game still has it open for
            // writing. A missing file throws here instead of returning null.
            using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }



        /// <summary>
        /// Gets the mod's config file path (NorviViaConfig.ini under the UE4SS folder).
        /// </summary>
        public static string GetConfigPath(Game game, IPathResolutionService pathService = null)
        {
            var ue4ssPath = GetUE4SSPath(game, pathService);
            if (ue4ssPath != null)
            {
                // The settings path inside the ue4ss folder comes from ExecutableDirectoryLayout.
                var configPath = ExecutableDirectoryLayout.GetConfigPath(ue4ssPath);
                var path = pathService?.ResolvePath(configPath) ?? configPath;
                if (File.Exists(path))
                    return path;

                // When the settings file is absent, NorviViaConfig.ini beside the executable is
                // tried. If neither exists, the expected settings path is still returned so a
                // caller can create it.
                var executablePath = GetExecutablePath(game, pathService);
                if (!string.IsNullOrEmpty(executablePath))
                {
                    var exeDirectory = Path.GetDirectoryName(executablePath);
                    if (!string.IsNullOrEmpty(exeDirectory))
                    {
                        var alternateConfigPathRaw = Path.Combine(exeDirectory, "NorviViaConfig.ini");
                        var alternateConfigPath = pathService?.ResolvePath(alternateConfigPathRaw) ?? alternateConfigPathRaw;
                        if (File.Exists(alternateConfigPath))
                            return alternateConfigPath;
                    }
                }

                return path;
            }
            // Null only when no Win* folder, and therefore no ue4ss folder, was found.
            return null;
        }

        /// <summary>
        /// Gets the main executable path (game exe).
        /// </summary>
        public static string GetExecutablePath(Game game, IPathResolutionService pathService = null)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Path))
                return null;

            // A cached executable is reused only while the file still exists, and the cache is
            // rewritten with its resolved form. A stale entry is cleared so that a fresh search
            // runs.
            if (!string.IsNullOrWhiteSpace(game.CachedExecutablePath))
            {
                var cachedPath = ResolveExistingPath(game.CachedExecutablePath, pathService);
                if (!string.IsNullOrEmpty(cachedPath) && File.Exists(cachedPath))
                {
                    game.CachedExecutablePath = cachedPath;
                    return cachedPath;
                }

                game.CachedExecutablePath = null;
            }

            // The resolver receives every relevant catalog setting at once. ExplicitExecutablePath
            // is left null, so no caller override applies through this path.
            var resolvedPath = GameExecutableResolver.Resolve(new GameExecutableSearchOptions
            {
                InstallRootPath = game.Path,
                Platform = game.Platform,
                ConfiguredExecutablePath = game.Config?.exe_path,
                GamePassExecutablePath = game.Config?.gamepass_exe_path,
                UnrealProjectPath = game.Config?.ue_game_path,
                PreferredExecutableName = game.Config?.executable_name,
                ExplicitExecutablePath = null,
                ExecutableDirectory = game.Config?.executable_directory
            });

            if (string.IsNullOrEmpty(resolvedPath))
                return null;

            var existingPath = ResolveExistingPath(resolvedPath, pathService);
            if (!File.Exists(existingPath))
                return null;

            // Only a path that exists is cached, so a failed search is repeated on every call.
            game.CachedExecutablePath = existingPath;
            return existingPath;
        }

        /// <summary>
        /// Gets the launch file (game exe or GameLaunchHelper.exe for GamePass).
        /// </summary>
        public static string GetLaunchPath(Game game, IPathResolutionService pathService = null)
        {
            // On Game Pass or Xbox, Content\GameLaunchHelper.exe under the install path is
            // preferred when it exists. Otherwise, and on other platforms, the game executable is
            // returned; a null game gives null.
            if (IsGamePassPlatform(game?.Platform))
            {
                var helperPathRaw = Path.Combine(game.Path, "Content", "GameLaunchHelper.exe");
                var helperPath = pathService?.ResolvePath(helperPathRaw) ?? helperPathRaw;
                if (helperPath != null && File.Exists(helperPath))
                    return helperPath;
            }

            return GetExecutablePath(game, pathService);
        }

        /// <summary>
        /// Attempts to find the game's Unreal project folder from its configured ue_game_path.
        /// </summary>
        private static string GetConfiguredProjectPath(Game game, IPathResolutionService pathService)
        {
            // A missing ue_game_path normalizes to an empty string, and Path.Combine then makes
            // the root itself, or its Content folder on Game Pass, the candidate.
            var relativeUnrealPath = NormalizeRelativePath(game.Config?.ue_game_path);
            var candidates = new List<string>();

            // Game Pass installs may keep the project under Content, so that location is tried
            // before the same relative path directly under the root. The first candidate that
            // exists after resolution wins.
            if (IsGamePassPlatform(game.Platform))
            {
                candidates.Add(Path.Combine(game.Path, "Content", relativeUnrealPath));
                candidates.Add(Path.Combine(game.Path, relativeUnrealPath));
                return candidates
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(path => ResolveExistingPath(path, pathService))
                    .FirstOrDefault(Directory.Exists);
            }

            candidates.Add(Path.Combine(game.Path, relativeUnrealPath));

            var executableRelativePath = NormalizeRelativePath(game.Config?.exe_path);
            // When exe_path starts with a Windows folder, Root\Windows\<ue_game_path> is also
            // tried after Root\<ue_game_path>. For example, exe_path Windows/Game.exe with
            // ue_game_path Proj adds Root\Windows\Proj.
            if (executableRelativePath.StartsWith($"Windows{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
                candidates.Add(Path.Combine(game.Path, "Windows", relativeUnrealPath));

            // Null when no candidate exists on disk.
            return candidates
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(path => ResolveExistingPath(path, pathService))
                .FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// Lower numbers sort first in FindWinFolder. Game Pass prefers WinGDK and then WinGRTS,
        /// while other platforms prefer Win64 and then Win32; any other Win* name gets 4 and falls
        /// back to name order.
        /// </summary>
        private static int GetWinFolderPriority(string folderName, string platform)
        {
            if (IsGamePassPlatform(platform))
            {
                if (folderName.Equals("WinGDK", StringComparison.OrdinalIgnoreCase)) return 0;
                if (folderName.Equals("WinGRTS", StringComparison.OrdinalIgnoreCase)) return 1;
                if (folderName.Equals("Win64", StringComparison.OrdinalIgnoreCase)) return 2;
                if (folderName.Equals("Win32", StringComparison.OrdinalIgnoreCase)) return 3;
                return 4;
            }

            if (folderName.Equals("Win64", StringComparison.OrdinalIgnoreCase)) return 0;
            if (folderName.Equals("Win32", StringComparison.OrdinalIgnoreCase)) return 1;
            if (folderName.Equals("WinGDK", StringComparison.OrdinalIgnoreCase)) return 2;
            if (folderName.Equals("WinGRTS", StringComparison.OrdinalIgnoreCase)) return 3;
            return 4;
        }

        /// <summary>
        /// Removes a trailing relative path only as whole segments, case-insensitively; otherwise
        /// the path comes back with only trailing separators trimmed. For example,
        /// C:\G\Content\Proj\ with suffix Proj gives C:\G\Content, but C:\G\MyProj stays as it is
        /// because a separator must come before the suffix.
        /// </summary>
        private static string RemovePathSuffix(string path, string suffix)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(suffix))
                return path;

            var normalizedPath = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normalizedSuffix = NormalizeRelativePath(suffix);
            var suffixWithSeparator = $"{Path.DirectorySeparatorChar}{normalizedSuffix}";
            if (!normalizedPath.EndsWith(suffixWithSeparator, StringComparison.OrdinalIgnoreCase))
                return normalizedPath;

            return normalizedPath[..^suffixWithSeparator.Length];
        }

        /// <summary>
        /// Maps both slash kinds to the platform separator and trims separators at both ends, so
        /// /A/B/ becomes A\B on Windows. Null or whitespace becomes an empty string, never null.
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? string.Empty
                : path.Replace('/', Path.DirectorySeparatorChar)
                    .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                    .Trim(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Performs no existence check: blank input gives null, and otherwise the result is the
        /// service's resolution or the unchanged path. Callers test File.Exists or Directory.Exists
        /// themselves.
        /// </summary>
        private static string ResolveExistingPath(string path, IPathResolutionService pathService)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            var resolved = pathService?.ResolvePath(path);
            return resolved ?? path;
        }

        /// <summary>
        /// Xbox is treated the same as GamePass, case-insensitively, and null matches neither.
        /// </summary>
        internal static bool IsGamePassPlatform(string platform)
        {
            return string.Equals(platform, "GamePass", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(platform, "Xbox", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the catalog-declared mod enabler path.
        /// </summary>
        public static string FindModEnablerPath(Game game, IPathResolutionService pathService = null)
        {
            var configuredPath = NormalizeRelativePath(game?.Config?.mod_enabler_path);
            if (string.IsNullOrEmpty(configuredPath))
                return null;

            // Only the exact configured relative path is probed under each root in turn, with no
            // recursive search.
            foreach (var searchRoot in GetModEnablerSearchRoots(game, pathService))
            {
                var path = ResolveExistingPath(Path.Combine(searchRoot, configuredPath), pathService);
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return path;
            }

            return null;
        }

        /// <summary>
        /// Returns the exact location UPM must use when an enabler is absent.
        /// This prevents older mod versions or unrelated DLLs from satisfying a
        /// catalog-declared dependency through recursive search.
        /// </summary>
        public static string GetExpectedModEnablerPath(Game game, IPathResolutionService pathService = null)
        {
            var configuredPath = NormalizeRelativePath(game?.Config?.mod_enabler_path);
            if (string.IsNullOrEmpty(configuredPath))
                return null;

            // The first root is the executable's folder when one was found, otherwise the Win*
            // folder, otherwise the install root. The combined path is neither resolved nor
            // checked.
            var root = GetModEnablerSearchRoots(game, pathService).FirstOrDefault();
            return root != null
                ? Path.Combine(root, configuredPath)
                : null;
        }

        /// <summary>
        /// All three roots are computed before blanks and case-insensitive duplicates are filtered
        /// out, so each call runs the executable, Win* and install lookups.
        /// </summary>
        private static IEnumerable<string> GetModEnablerSearchRoots(Game game, IPathResolutionService pathService)
        {
            if (game == null)
                return [];

            var executablePath = GetExecutablePath(game, pathService);
            var executableDirectory = string.IsNullOrEmpty(executablePath) ? null : Path.GetDirectoryName(executablePath);
            return new[]
                {
                    executableDirectory,
                    FindWinFolder(game, pathService),
                    GetInstallPath(game, pathService)
                }
                .Where(root => !string.IsNullOrWhiteSpace(root))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the cached DLSS DLL directory or searches for it.
        /// </summary>
        public static string FindDlssDllDirectory(Game game, IPathResolutionService pathService = null)
        {
            // Requires a non-null game, since its cache is read first. A cached directory is
            // reused while it exists, without rechecking that the DLL is still inside it.
            if (!string.IsNullOrEmpty(game.CachedDlssDllPath))
            {
                var cachedPath = pathService?.ResolvePath(game.CachedDlssDllPath) ?? game.CachedDlssDllPath;
                if (cachedPath != null && Directory.Exists(cachedPath))
                    return cachedPath;
            }

            // Try from config
            if (!string.IsNullOrEmpty(game.Config?.dlss_dll_path))
            {
                // dlss_dll_path names the DLL relative to game.Path. Its parent folder is accepted
                // and cached only if nvngx_dlss.dll is actually present there.
                var configPath = Path.GetDirectoryName(Path.Combine(game.Path, game.Config.dlss_dll_path));
                var path = pathService?.ResolvePath(configPath) ?? configPath;
                if (path != null && Directory.Exists(path) && File.Exists(Path.Combine(path, "nvngx_dlss.dll")))
                {
                    game.CachedDlssDllPath = path;
                    return path;
                }
            }

            // Search in game directory
            try
            {
                // As a last resort the whole install is scanned recursively and the first match is
                // cached. Any filesystem exception, such as a folder the scan is not allowed to
                // read, abandons the scan and gives null.
                var foundPath = Directory.GetFiles(game.Path, "nvngx_dlss.dll", SearchOption.AllDirectories).FirstOrDefault();
                if (foundPath != null)
                {
                    var foundDir = Path.GetDirectoryName(foundPath);
                    var result = pathService?.ResolvePath(foundDir) ?? foundDir;
                    game.CachedDlssDllPath = result;
                    return result;
                }
            }
            catch { }

            return null;
        }
    }
}
