using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MineTec.Data;
using MineTec.Models;
using MineTec.Services.Logging;

namespace MineTec.Services
{
    /// <summary>
    /// Lists the catalogue games installed through Steam, Epic or Game Pass and the games the user
    /// added by hand, each with its platform, paths, config and mod status.
    /// </summary>
    public class GameDetectionService
    {
        private const string ModName = "NorviVia";
        private const int DefaultGenericEngineVersion = 5;

        private readonly DataPersistenceService _dataService = new();
        private readonly PathResolutionService _pathService = new();
        private readonly string? _steamRoot;
        private readonly string? _epicDataRoot;
        private readonly IReadOnlyList<string> _gamePassRoots;

        public GameDetectionService()
            : this(
                SteamManifestIndex.FindSteamRoot(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic"),
                GetDefaultGamePassRoots())
        {
        }

        /// <summary>
        /// The Steam folder, Epic's data folder (ProgramData\Epic) and the folders holding Game Pass
        /// installs; the parameterless constructor takes the Windows locations.
        /// </summary>
        public GameDetectionService(string? steamRoot, string? epicDataRoot, IEnumerable<string> gamePassRoots)
        {
            _steamRoot = steamRoot;
            _epicDataRoot = epicDataRoot;
            _gamePassRoots = gamePassRoots.ToList();
        }

        /// <summary>
        /// Game folders the last DetectGames could not use (broken links and junctions, manual
        /// entries whose folder is gone, unusable generic overrides).
        /// </summary>
        public PathResolutionLog PathIssues { get; } = new();

        /// <summary>
        /// The Epic launcher's app name of a game, from the manifest installed in the game's folder.
        /// </summary>
        public string? FindEpicAppName(Game game)
        {
            if (string.IsNullOrWhiteSpace(_epicDataRoot) || string.IsNullOrWhiteSpace(game.Path))
                return null;
            return EpicInstallationDiscovery.Discover(_epicDataRoot, path => _pathService.ResolvePath(path)!, LogService.LogInfo)
                .FirstOrDefault(installation => string.Equals(
                    Path.GetFullPath(installation.InstallLocation), Path.GetFullPath(game.Path), StringComparison.OrdinalIgnoreCase))
                ?.AppName;
        }

        public List<Game> DetectGames()
        {
            PathIssues.Clear();
            _pathService.ClearCache();
            // The catalogue is read again so a gamedata.json downloaded since the last run counts.
            GameDatabase.ReloadGameData();
            var catalogue = GameDatabase.SupportedGames;
            var preferences = _dataService.LoadData<UserPreferences>("preferences.json");
            var manualGames = _dataService.LoadData<Dictionary<string, string>>("manual_games.json");
            var manualExecutables = _dataService.LoadData<Dictionary<string, string>>("manual_game_executables.json");
            var manualEngines = _dataService.LoadData<Dictionary<string, int>>("manual_game_engines.json");

            var steamLibraries = SteamManifestIndex.GetLibraryFolders(_steamRoot);
            var epicInstallations = string.IsNullOrWhiteSpace(_epicDataRoot)
                ? []
                : EpicInstallationDiscovery.Discover(_epicDataRoot, path => _pathService.ResolvePath(path)!, LogService.LogInfo);
            var gamePassCandidates = IndexGamePassInstalls(_gamePassRoots.Concat(preferences.CustomGamePassPaths ?? []))
                .EnumerateBaseGameCandidates()
                .ToList();

            var games = new List<Game>();
            foreach (var (key, config) in catalogue)
            {
                // A manual entry replaces automatic detection of the same game.
                if (manualGames.ContainsKey(key))
                    continue;
                var game = DetectSteamGame(key, config, steamLibraries)
                    ?? DetectEpicGame(key, config, epicInstallations)
                    ?? DetectGamePassGame(key, config, gamePassCandidates);
                if (game != null)
                    games.Add(game);
            }

            foreach (var (name, path) in manualGames)
            {
                var game = CreateManualGame(name, path, manualExecutables.GetValueOrDefault(name),
                    manualEngines.GetValueOrDefault(name, DefaultGenericEngineVersion), catalogue);
                if (game != null)
                    games.Add(game);
            }

            for (int index = 0; index < games.Count; index++)
            {
                if (preferences.GenericModOverrides?.TryGetValue(games[index].Name, out var genericOverride) != true)
                    continue;
                try
                {
                    games[index] = CreateGenericOverride(games[index], genericOverride!);
                }
                catch (InvalidOperationException ex)
                {
                    // The game stays listed with its own mod; the user is told why the override was
                    // not used.
                    PathIssues.AddIssue(genericOverride!.ExecutablePath,
                        File.Exists(genericOverride.ExecutablePath) ? PathResolutionError.InvalidPath : PathResolutionError.PathNotFound,
                        ex.Message, games[index].DisplayName);
                }
            }

            return games;
        }

        /// <summary>
        /// Which parts of the mod the game folder holds: the pak part (a NorviVia pak in
        /// Content\Paks\~mods; for a root-only mod, files the install registry records under
        /// gameKey), the UE4SS part (ue4ss\Mods\NorviViaExtensions), and the Win folder holding that
        /// ue4ss folder, null when the UE4SS part is missing.
        /// </summary>
        public (bool HasPak, bool HasUE4SS, string? UE4SSParentPath) CheckNorviViaComponents(Game game, string gameKey)
        {
            bool hasPak;
            if (game.IsRootOnlyMod)
            {
                var registry = _dataService.LoadData<InstallRegistry>("install_registry.json");
                var installPath = GamePathService.GetInstallPath(game) ?? game.Path ?? string.Empty;
                hasPak = registry.Installations.TryGetValue(gameKey, out var metadata) &&
                         metadata.InstalledFiles.Any(file => File.Exists(Path.Combine(installPath, file)));
            }
            else
            {
                var pakMods = GamePathService.GetPakModsPath(game);
                hasPak = pakMods != null && Directory.Exists(pakMods) &&
                         Directory.EnumerateFiles(pakMods).Any(file =>
                             AddonFilePlacement.IsPakFile(file) &&
                             Path.GetFileName(file).Contains(ModName, StringComparison.OrdinalIgnoreCase));
            }

            var winFolder = GamePathService.FindWinFolder(game);
            var hasUE4SS = winFolder != null &&
                           Directory.Exists(Path.Combine(winFolder, ExecutableDirectoryLayout.UE4SSDirectoryName, "Mods", "NorviViaExtensions"));
            return (hasPak, hasUE4SS, hasUE4SS ? winFolder : null);
        }

        /// <summary>
        /// The catalogue game a file or folder name stands for: its key, names, install folders,
        /// executable name or search terms, compared on letters and digits only.
        /// </summary>
        public KeyValuePair<string, GameConfig>? FindMatchingGameByName(string name)
        {
            foreach (var entry in GameDatabase.SupportedGames)
            {
                if (EpicInstallationDiscovery.MatchesAlias(name, GetAliases(entry.Key, entry.Value)))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// A generic UE4/UE5 game from its layout, for the generic mod of the engine version. With
        /// overriddenGame (a catalogue game the user moved to the generic mod) the game keeps that
        /// game's name, display name, platform and Steam id, so it stays the same entry.
        /// </summary>
        public Game CreateUnsupportedGame(UnsupportedGameLayout layout, Game? overriddenGame, int engineVersion)
        {
            var displayName = overriddenGame?.DisplayName ?? layout.DisplayName;
            var game = new Game
            {
                Name = overriddenGame?.Name ?? layout.Key,
                DisplayName = displayName,
                Path = layout.ProjectPath,
                ConfigKey = layout.ProjectPath,
                Platform = GamePlatformDetection.Detect(layout.ProjectPath, overriddenGame?.Platform ?? "Manual"),
                IsInstalled = true,
                SteamAppId = overriddenGame?.SteamAppId,
                ThumbnailPath = overriddenGame?.ThumbnailPath,
                CachedExecutablePath = layout.ExecutablePath,
                Config = new GameConfig
                {
                    game_name = displayName,
                    full_name = displayName,
                    exe_path = Path.GetRelativePath(layout.ProjectPath, layout.ExecutablePath),
                    executable_name = Path.GetFileName(layout.ExecutablePath),
                    mod_filename_prefixes = [UnsupportedGameLayout.GetModPrefix(engineVersion)]
                }
            };
            FillModStatus(game);
            return game;
        }

        /// <summary>
        /// The generic game an override points the catalogue game at. Throws
        /// InvalidOperationException when its executable is missing or sits in no Unreal project.
        /// </summary>
        public Game CreateGenericOverride(Game game, GenericModOverride genericOverride)
        {
            var layout = UnsupportedGameLayout.Detect(genericOverride.ExecutablePath);
            return CreateUnsupportedGame(layout, game, genericOverride.EngineVersion);
        }

        private Game? DetectSteamGame(string key, GameConfig config, IReadOnlyList<string> libraries)
        {
            var folder = config.install_folder ?? key;
            foreach (var library in libraries)
            {
                var path = ResolveGameDirectory(Path.Combine(library, "steamapps", "common", folder), GetDisplayName(key, config), reportMissing: false);
                if (path == null)
                    continue;
                var appId = SteamManifestIndex.ReadAppManifests(library)
                    .FirstOrDefault(manifest => manifest.InstallDir.Equals(folder, StringComparison.OrdinalIgnoreCase))?.AppId;
                var game = CreateCatalogueGame(key, config, path, "Steam", appId);
                if (game.CachedExecutablePath != null)
                    return game;
            }
            return null;
        }

        private Game? DetectEpicGame(string key, GameConfig config, IReadOnlyList<EpicInstallation> installations)
        {
            var aliases = GetAliases(key, config);
            foreach (var installation in installations)
            {
                if (!EpicInstallationDiscovery.MatchesAlias(Path.GetFileName(installation.InstallLocation), aliases) &&
                    !EpicInstallationDiscovery.MatchesAlias(installation.DisplayName ?? string.Empty, aliases))
                    continue;
                var game = CreateCatalogueGame(key, config, installation.InstallLocation, "Epic", null);
                if (game.CachedExecutablePath != null)
                    return game;
            }
            return null;
        }

        private Game? DetectGamePassGame(string key, GameConfig config, IReadOnlyList<(string DirectoryPath, string IdentityName)> candidates)
        {
            if (!config.gamepass)
                return null;
            var aliases = GetAliases(key, config);
            foreach (var (directoryPath, identityName) in candidates)
            {
                if (!EpicInstallationDiscovery.MatchesAlias(Path.GetFileName(directoryPath), aliases) &&
                    !EpicInstallationDiscovery.MatchesAlias(identityName ?? string.Empty, aliases))
                    continue;
                var path = ResolveGameDirectory(directoryPath, GetDisplayName(key, config), reportMissing: false);
                if (path == null)
                    continue;
                var game = CreateCatalogueGame(key, config, path, "GamePass", null);
                if (game.CachedExecutablePath != null)
                    return game;
            }
            return null;
        }

        private Game? CreateManualGame(string name, string path, string? executablePath, int engineVersion, Dictionary<string, GameConfig> catalogue)
        {
            var isGeneric = UnsupportedGameLayout.IsUnsupportedGameKey(name);
            if (!isGeneric && !catalogue.ContainsKey(name))
                return null;
            var displayName = isGeneric ? Path.GetFileName(path) : GetDisplayName(name, catalogue[name]);
            var directory = ResolveGameDirectory(path, displayName, reportMissing: true);
            if (directory == null)
                return null;

            if (!isGeneric)
                return CreateCatalogueGame(name, catalogue[name], directory, "Manual", null, executablePath);

            try
            {
                var game = CreateUnsupportedGame(UnsupportedGameLayout.Detect(executablePath ?? string.Empty), null, engineVersion);
                // The entry's key stays the game's key after its path is overridden, so the saved
                // entries and settings still find it.
                game.Name = name;
                return game;
            }
            catch (InvalidOperationException ex)
            {
                PathIssues.AddIssue(executablePath ?? path, PathResolutionError.PathNotFound, ex.Message, displayName);
                return null;
            }
        }

        private Game CreateCatalogueGame(string key, GameConfig config, string path, string platform, string? steamAppId, string? executablePath = null)
        {
            var game = new Game
            {
                Name = key,
                DisplayName = GetDisplayName(key, config),
                Path = path,
                Platform = GamePlatformDetection.Detect(path, platform),
                IsInstalled = true,
                SteamAppId = steamAppId,
                Config = config,
                ThumbnailPath = $"ms-appx:///Assets/Thumbnails/{key}.jpg",
                CachedExecutablePath = executablePath
            };
            // Resolving the executable also caches it on the game; automatic detection takes a
            // folder without one for no install.
            GamePathService.GetExecutablePath(game);
            FillModStatus(game);
            return game;
        }

        private void FillModStatus(Game game)
        {
            var (hasPak, hasUE4SS, ue4ssParentPath) = CheckNorviViaComponents(game, game.Name);
            game.UpdateNorviViaStatus(hasPak, hasUE4SS);
            if (ue4ssParentPath != null)
                game.CachedUE4SSPath = Path.Combine(ue4ssParentPath, ExecutableDirectoryLayout.UE4SSDirectoryName);
        }

        /// <summary>
        /// The folder as given when it can be used. A link or junction whose target is gone is
        /// always reported; a plain missing folder only when the user named it.
        /// </summary>
        private string? ResolveGameDirectory(string path, string gameName, bool reportMissing)
        {
            var result = ResolveDirectory(path);
            if (!result.Success && (reportMissing || result.Error != PathResolutionError.PathNotFound))
                PathIssues.AddIssue(path, result.Error!.Value, result.ErrorMessage!, gameName);
            return result.ResolvedPath;
        }

        private PathResolutionResult ResolveDirectory(string path)
        {
            // The path is kept rather than its target: launchers and the user know the game by it.
            if (Directory.Exists(path))
                return PathResolutionResult.Ok(path, path);

            // A link to a deleted folder is no directory, but it is still a reparse point.
            var error = _pathService.IsReparsePoint(path) ? PathResolutionError.BrokenSymlink : PathResolutionError.PathNotFound;
            return PathResolutionResult.Fail(path, error, PathErrorMessages.GetMessage(error, path));
        }

        /// <summary>
        /// Every folder in the roots (and each root itself) as a Game Pass candidate, with the
        /// package identity from its MicrosoftGame.config or appxmanifest.xml. Optional packages
        /// (DLC, which depend on a main package) are marked so they are not taken for games.
        /// </summary>
        private static GamePassInstallCandidateIndex IndexGamePassInstalls(IEnumerable<string> roots)
        {
            var index = new GamePassInstallCandidateIndex();
            foreach (var root in roots.Where(root => !string.IsNullOrWhiteSpace(root)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string[] directories;
                try
                {
                    directories = Directory.Exists(root) ? [root, .. Directory.GetDirectories(root)] : [];
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LogService.LogInfo($"Cannot list Game Pass folder {root}: {ex.Message}");
                    continue;
                }

                foreach (var directory in directories)
                {
                    var documents = new[] { "MicrosoftGame.config", "appxmanifest.xml" }
                        .SelectMany(file => new[] { Path.Combine(directory, file), Path.Combine(directory, "Content", file) })
                        .Select(LoadXml)
                        .OfType<XDocument>()
                        .ToList();
                    var identity = documents.SelectMany(document => document.Descendants())
                        .FirstOrDefault(element => element.Name.LocalName == "Identity")?.Attribute("Name")?.Value ?? string.Empty;
                    index.Add(directory, identity);
                    if (documents.Any(document => document.Descendants().Any(element => element.Name.LocalName == "MainPackageDependency")))
                        index.MarkOptionalPackage(identity);
                }
            }
            return index;
        }

        private static XDocument? LoadXml(string path)
        {
            try
            {
                return File.Exists(path) ? XDocument.Load(path) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// The XboxGames folder at the root of each fixed drive, where the Xbox app installs games.
        /// </summary>
        private static IEnumerable<string> GetDefaultGamePassRoots()
        {
            try
            {
                return DriveInfo.GetDrives()
                    .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                    .Select(drive => Path.Combine(drive.RootDirectory.FullName, "XboxGames"))
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }

        private static string GetDisplayName(string key, GameConfig config)
        {
            return !string.IsNullOrEmpty(config.full_name) ? config.full_name : config.game_name ?? key;
        }

        private static IEnumerable<string> GetAliases(string key, GameConfig config)
        {
            var executableName = config.executable_name;
            if (executableName?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
                executableName = executableName[..^4];
            var searchTerms = GameDatabase.GameSearchTerms.GetValueOrDefault(key) ?? [];
            return new[] { key, config.game_name, config.full_name, config.install_folder, config.gamepass_install_folder, executableName }
                .Concat(searchTerms)
                .Where(alias => !string.IsNullOrWhiteSpace(alias))
                .Select(alias => alias!);
        }
    }
}
