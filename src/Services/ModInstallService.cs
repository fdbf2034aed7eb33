using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using MineTec.Models;
using MineTec.Views;
using SharpCompress.Archives;
using Windows.Storage;

namespace MineTec.Services
{
    /// <summary>
    /// Installs, updates and removes the NorviVia mod and its add-ons in a game folder, and keeps
    /// install_registry.json and addon_registry.json in step. The members the view model calls show
    /// the transfer and notice dialogs; the work runs in the ...Async members, which take a progress
    /// sink and a cancellation token and create no WinRT object.
    /// </summary>
    public class ModInstallService
    {
        private const string InstallRegistryFile = "install_registry.json";
        private const string AddonRegistryFile = "addon_registry.json";
        private const string ConfigFileName = "NorviViaConfig.ini";
        // The DLSS ray reconstruction DLL; it is served from the CDN root and goes beside the
        // game's own nvngx_dlss.dll.
        private const string RayReconstructionDllName = "nvngx_dlssd.dll";

        private readonly S3ModService _s3ModService = new();
        private readonly ModVersionService _modVersionService = new();
        private readonly DataPersistenceService _dataService = new();
        private readonly UE4SSUpdateService _ue4ssUpdateService = new();

        /// <summary>
        /// Where the transfer and notice dialogs open; the view model points it at its window.
        /// </summary>
        public Func<XamlRoot?> XamlRootProvider { get; set; } = () => null;

        /// <summary>
        /// Installs or updates the mod with the transfer dialog; false when the user cancelled.
        /// </summary>
        public async Task<bool> InstallMod(Game game)
        {
            bool installed;
            try
            {
                installed = await WithTransferDialogAsync($"NorviVia for {game.DisplayName}", download: true,
                    (progress, token) => InstallModAsync(game, progress, token));
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            // The mod is in place but cannot load until the enabler the catalogue names is there.
            if (installed && game.IsModEnablerMissing)
            {
                await ModEnablerNoticeDialog.ShowAsync(game, XamlRootProvider());
            }

            return installed;
        }

        /// <summary>
        /// Downloads the newest mod archive for the game and installs it in one transaction. An
        /// update keeps the user's values in NorviViaConfig.ini, drops signature files the new
        /// version no longer ships and re-applies the saved console preferences.
        /// </summary>
        public async Task<bool> InstallModAsync(Game game, IProgress<ArchiveTransferProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            var versions = await _modVersionService.GetLast5VersionsAsync(game.Name, game.Platform,
                game.Config?.mod_filename_prefixes?.FirstOrDefault());
            var mod = versions.FirstOrDefault()
                ?? throw new InvalidOperationException($"No NorviVia download was found for {game.DisplayName}.");

            var archivePath = await _s3ModService.DownloadModToFileAsync(mod, progress, cancellationToken);
            try
            {
                await Task.Run(() => InstallModArchive(game, mod.Version, archivePath, progress, cancellationToken), cancellationToken);
            }
            finally
            {
                TryDeleteFile(archivePath);
            }

            return true;
        }

        /// <summary>
        /// Removes the files the install registry lists for the game; false when there is no record
        /// or a file could not be deleted (it stays on record).
        /// </summary>
        public Task<bool> UninstallMod(Game game)
        {
            var registry = _dataService.LoadData<InstallRegistry>(InstallRegistryFile);
            if (!registry.Installations.TryGetValue(game.Name, out var metadata))
            {
                return Task.FromResult(false);
            }

            // ConfigService writes a config_modified marker beside the config after an edit; it
            // is not on record, so it goes first here and leaves no folder of the mod behind.
            var configFolder = Path.GetDirectoryName(game.GetConfigPath());
            var marker = configFolder == null ? null : Path.Combine(configFolder, ConfigService.ModifiedMarkerFileName);
            DeleteFiles(game, marker != null && File.Exists(marker) ? [marker, .. metadata.InstalledFiles] : metadata.InstalledFiles);
            metadata.InstalledFiles.RemoveAll(file => !File.Exists(file));
            if (metadata.InstalledFiles.Count == 0)
            {
                registry.Installations.Remove(game.Name);
            }

            _dataService.SaveData(InstallRegistryFile, registry);
            return Task.FromResult(metadata.InstalledFiles.Count == 0);
        }

        /// <summary>
        /// Copies the shipped NorviViaConfig.default over the config; false when there is none.
        /// </summary>
        public Task<bool> RestoreDefaults(Game game)
        {
            var configPath = game.GetConfigPath();
            var defaultPath = configPath?.Replace(".ini", ".default");
            if (configPath == null || !File.Exists(defaultPath))
            {
                return Task.FromResult(false);
            }

            try
            {
                File.Copy(defaultPath, configPath, overwrite: true);
                return Task.FromResult(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Task.FromResult(false);
            }
        }

        public async Task<bool> InstallAddonFromS3(Game game, string addonName)
        {
            var addon = game.Config?.addons.FirstOrDefault(a => a?.Name == addonName)
                ?? throw new InvalidOperationException($"{addonName} is not an add-on of {game.DisplayName}.");
            return await InstallAddon(game, addon);
        }

        /// <summary>
        /// The same job as InstallAddon(Game, GameAddon), for the add-on list's download button.
        /// </summary>
        public Task<bool> DownloadAddon(Game game, GameAddon addon) => InstallAddon(game, addon);

        /// <summary>
        /// Downloads and installs the add-on with the transfer dialog; false when the user cancelled
        /// or the archive holds no add-on file.
        /// </summary>
        public async Task<bool> InstallAddon(Game game, GameAddon addon)
        {
            try
            {
                return await WithTransferDialogAsync(addon.Name ?? addon.FileName ?? "add-on", download: true,
                    (progress, token) => InstallAddonAsync(game, addon, progress, token));
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Installs an archive the user picked; a cancel reaches the caller, which ends quietly.
        /// </summary>
        public Task<bool> InstallAddon(Game game, StorageFile file)
        {
            return WithTransferDialogAsync(file.Name, download: false,
                (progress, token) => InstallAddonFromArchiveAsync(game, file.Path, progress, token));
        }

        /// <summary>
        /// Downloads the add-on from its DownloadUrl, or else from the newest archive the add-on
        /// manifest lists for it, and installs it.
        /// </summary>
        public async Task<bool> InstallAddonAsync(Game game, GameAddon addon,
            IProgress<ArchiveTransferProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            var source = string.IsNullOrEmpty(addon.DownloadUrl)
                ? (await _modVersionService.GetAvailableAddonsAsync(game.Name))
                    .FirstOrDefault(a => ModVersionService.MatchesAddonName(a.FileName, game.Name, addon.FileName))
                : new ModVersion
                {
                    FileName = Uri.UnescapeDataString(Path.GetFileName(new Uri(addon.DownloadUrl).AbsolutePath)),
                    DownloadUrl = addon.DownloadUrl
                };
            if (source == null)
            {
                throw new InvalidOperationException($"No download was found for {addon.Name}.");
            }

            var archivePath = await _s3ModService.DownloadModToFileAsync(source, progress, cancellationToken);
            try
            {
                return await Task.Run(() => InstallAddonArchive(game, addon.FileName, source.FileName, archivePath,
                    progress, cancellationToken), cancellationToken);
            }
            finally
            {
                TryDeleteFile(archivePath);
            }
        }

        /// <summary>
        /// Installs a local add-on archive. Its file name tells which catalogue add-on it is; the
        /// longest matching name wins, so "RTX_Lite" is not taken for "RTX".
        /// </summary>
        public Task<bool> InstallAddonFromArchiveAsync(Game game, string archivePath,
            IProgress<ArchiveTransferProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            var archiveName = Path.GetFileName(archivePath);
            var addon = game.Config?.addons
                .Where(a => ModVersionService.VersionMatchesAddon(archiveName, a?.FileName))
                .OrderByDescending(a => a.FileName!.Length)
                .FirstOrDefault();
            return Task.Run(() => InstallAddonArchive(game, addon?.FileName, archiveName, archivePath,
                progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Removes the files of the add-on's registry records; an add-on placed by hand has none,
        /// and its PAK files in ~mods are found by name as the add-on list finds them. False when
        /// nothing was found or a file could not be deleted (it stays on record).
        /// </summary>
        public Task<bool> UninstallAddon(Game game, GameAddon addon)
        {
            var registry = LoadAddonRegistry();
            var gameRecords = registry.TryGetValue(game.Name, out var list) ? list : new List<InstallMetadata>();
            var records = gameRecords.Where(record => IsRecordOf(record, addon)).ToList();
            var files = records.Count > 0
                ? records.SelectMany(record => record.InstalledFiles).ToList()
                : FindManualAddonFiles(game, addon);
            if (records.Count == 0 && files.Count == 0)
            {
                return Task.FromResult(false);
            }

            DeleteFiles(game, files);
            foreach (var record in records)
            {
                record.InstalledFiles.RemoveAll(file => !File.Exists(file));
                if (record.InstalledFiles.Count == 0)
                {
                    gameRecords.Remove(record);
                }
            }

            if (records.Count > 0)
            {
                _dataService.SaveData(AddonRegistryFile, registry);
            }

            return Task.FromResult(files.All(file => !File.Exists(file)));
        }

        public Task<UE4SSUpdateResult> UpdateGameUE4SS(Game game, IProgress<(long downloaded, long total)> progress,
            CancellationToken cancellationToken)
        {
            return _ue4ssUpdateService.UpdateGameAsync(game, null, progress, cancellationToken);
        }

        /// <summary>
        /// Whether the game has a DLSS folder that lacks the ray reconstruction DLL.
        /// </summary>
        public bool CanInstallRayReconstructionDll(Game game)
        {
            var folder = GamePathService.FindDlssDllDirectory(game);
            return folder != null && !File.Exists(Path.Combine(folder, RayReconstructionDllName));
        }

        public async Task<bool> InstallRayReconstructionDll(Game game)
        {
            var folder = GamePathService.FindDlssDllDirectory(game)
                ?? throw new InvalidOperationException($"Could not find nvngx_dlss.dll in {game.DisplayName}.");
            var download = await _s3ModService.DownloadModToFileAsync(new ModVersion
            {
                FileName = RayReconstructionDllName,
                DownloadUrl = $"{_s3ModService.CdnUrl}/{RayReconstructionDllName}"
            });
            try
            {
                File.Copy(download, Path.Combine(folder, RayReconstructionDllName), overwrite: true);
            }
            finally
            {
                TryDeleteFile(download);
            }

            return true;
        }

        private void InstallModArchive(Game game, string version, string archivePath,
            IProgress<ArchiveTransferProgress>? progress, CancellationToken cancellationToken)
        {
            var installRoot = GamePathService.GetInstallPath(game) ?? game.Path!;
            var binaryFolder = GamePathService.FindWinFolder(game);
            var pakModsPath = GamePathService.GetPakModsPath(game);
            var written = ExtractArchive(archivePath, entryPath =>
            {
                var segments = entryPath.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 0 || segments.Contains(".."))
                {
                    return null;
                }

                // Root-only mods, and archives laid out from the install root down to a declared
                // executable directory, keep their paths under the install root.
                if (game.Config?.install_root_only == true ||
                    ExecutableDirectoryLayout.StartsWithExecutableDirectory(segments, game.Config?.executable_directory))
                {
                    return Path.Combine([installRoot, .. segments]);
                }

                // Otherwise PAK files go into Content\Paks\~mods and everything else (UE4SS and its
                // mods) beside the executable.
                if (AddonFilePlacement.IsPakFile(entryPath) && pakModsPath != null)
                {
                    return Path.Combine(pakModsPath, segments[^1]);
                }

                return Path.Combine([binaryFolder ?? throw new InvalidOperationException(
                    $"Could not locate the binaries folder of {game.DisplayName}."), .. segments]);
            }, mergeConfig: true, progress, cancellationToken);

            // Only the signature files this version ships stay in its UE4SS_Signatures folders.
            UE4SSSignatureCleanup.SynchronizeSignatureDirectories(written, null!);

            var registry = _dataService.LoadData<InstallRegistry>(InstallRegistryFile);
            // Files of an earlier version that this one no longer ships stay on record, so that
            // uninstalling still removes them.
            var previousFiles = registry.Installations.TryGetValue(game.Name, out var previous)
                ? previous.InstalledFiles
                : new List<string>();
            registry.Installations[game.Name] = new InstallMetadata
            {
                GameKey = game.Name,
                InstallDate = DateTime.Now,
                Version = version,
                InstalledFiles = written.Concat(previousFiles).Where(File.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            };
            _dataService.SaveData(InstallRegistryFile, registry);

            // Console preferences the user saved for this game outlive the update's shipped files.
            new ConsoleConfigurationService(PathService.GetDataPath()).Reapply(game.Name, GamePathService.GetUE4SSPath(game));
        }

        /// <summary>
        /// PAK files go into Content\Paks\~mods, ASI files beside the executable, and each install
        /// adds a record naming the catalogue add-on (null for an archive no add-on matches). False
        /// when the archive holds no add-on file.
        /// </summary>
        private bool InstallAddonArchive(Game game, string? addonFileName, string archiveName, string archivePath,
            IProgress<ArchiveTransferProgress>? progress, CancellationToken cancellationToken)
        {
            var pakModsPath = GamePathService.GetPakModsPath(game);
            var binaryFolder = GamePathService.FindWinFolder(game);
            var written = ExtractArchive(archivePath,
                entryPath => AddonFilePlacement.ResolveDestinationPath(entryPath, pakModsPath, binaryFolder),
                mergeConfig: false, progress, cancellationToken);
            if (written.Count == 0)
            {
                return false;
            }

            var registry = LoadAddonRegistry();
            if (!registry.TryGetValue(game.Name, out var records))
            {
                registry[game.Name] = records = new List<InstallMetadata>();
            }

            records.Add(new InstallMetadata
            {
                GameKey = game.Name,
                InstallDate = DateTime.Now,
                Version = archiveName,
                FileName = addonFileName,
                InstalledFiles = written
            });
            _dataService.SaveData(AddonRegistryFile, registry);
            return true;
        }

        /// <summary>
        /// Writes every archive file that has a destination through one transaction, so the game
        /// folder ends with all of them or with its previous content. Returns the files written.
        /// </summary>
        private static List<string> ExtractArchive(string archivePath, Func<string, string?> destinationOf, bool mergeConfig,
            IProgress<ArchiveTransferProgress>? progress, CancellationToken cancellationToken)
        {
            using var archive = ArchiveFactory.Open(archivePath);
            var files = archive.Entries
                .Where(entry => !entry.IsDirectory && entry.Key != null)
                .Select(entry => (Entry: entry, Destination: destinationOf(entry.Key!)))
                .Where(file => file.Destination != null)
                .ToList();

            var reporter = new ArchiveTransferProgressReporter(ArchiveTransferStage.Extracting,
                files.Sum(file => file.Entry.Size), progress);
            using var transaction = new ArchiveInstallTransaction();
            long extracted = 0;
            reporter.Report(extracted);
            foreach (var (entry, destination) in files)
            {
                using var content = entry.OpenEntryStream();
                transaction.WriteFile(destination!,
                    mergeConfig && IsUserConfig(destination!) ? MergeUserConfig(content, destination!) : content,
                    cancellationToken);
                extracted += entry.Size;
                reporter.Report(extracted);
            }

            // A cancel that came while the last files were written still rolls the install back.
            cancellationToken.ThrowIfCancellationRequested();
            transaction.Commit();
            reporter.Complete(extracted);
            return transaction.WrittenFiles.ToList();
        }

        private static bool IsUserConfig(string destination) =>
            string.Equals(Path.GetFileName(destination), ConfigFileName, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(destination);

        // The user's values go onto the shipped template's lines, so an update keeps them.
        private static Stream MergeUserConfig(Stream shipped, string destination)
        {
            using var reader = new StreamReader(shipped, leaveOpen: true);
            var shippedLines = reader.ReadToEnd().ReplaceLineEndings("\n").Split('\n');
            var merged = NorviViaConfigMerge.Merge(shippedLines, File.ReadAllLines(destination));
            return new MemoryStream(new UTF8Encoding(false).GetBytes(string.Join(Environment.NewLine, merged)));
        }

        private Dictionary<string, List<InstallMetadata>> LoadAddonRegistry() =>
            _dataService.LoadData<Dictionary<string, List<InstallMetadata>>>(AddonRegistryFile);

        // Records name their add-on by FileName; older ones only by the archive in Version.
        private static bool IsRecordOf(InstallMetadata record, GameAddon addon) =>
            string.IsNullOrEmpty(record.FileName)
                ? ModVersionService.VersionMatchesAddon(record.Version, addon.FileName)
                : string.Equals(record.FileName, addon.FileName, StringComparison.OrdinalIgnoreCase);

        private static List<string> FindManualAddonFiles(Game game, GameAddon addon)
        {
            var pakModsPath = GamePathService.GetPakModsPath(game);
            if (string.IsNullOrEmpty(addon.FileName) || !Directory.Exists(pakModsPath))
            {
                return new List<string>();
            }

            return Directory.GetFiles(pakModsPath)
                .Where(file => AddonFilePlacement.IsPakFile(file) &&
                               Path.GetFileName(file).Contains(addon.FileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Deletes the files, skipping one that cannot be deleted, then the folders they leave
        /// empty inside the game folder, short of its install, binaries and ~mods folders.
        /// </summary>
        private static void DeleteFiles(Game game, IEnumerable<string> files)
        {
            var kept = new[] { game.Path, GamePathService.GetInstallPath(game), GamePathService.FindWinFolder(game), GamePathService.GetPakModsPath(game) }
                .Where(folder => !string.IsNullOrEmpty(folder))
                .Select(folder => Path.TrimEndingDirectorySeparator(folder!))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                    for (var folder = Path.GetDirectoryName(file);
                         !string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(game.Path) && !kept.Contains(folder) &&
                         folder.StartsWith(game.Path, StringComparison.OrdinalIgnoreCase) &&
                         Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any();
                         folder = Path.GetDirectoryName(folder))
                    {
                        Directory.Delete(folder);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The file stays, and so does its record.
                }
            }
        }

        private async Task<bool> WithTransferDialogAsync(string fileName, bool download,
            Func<IProgress<ArchiveTransferProgress>, CancellationToken, Task<bool>> work)
        {
            // As with the notice dialogs, nothing is shown without a XamlRoot to host the dialog;
            // the work runs on its own.
            var xamlRoot = XamlRootProvider();
            if (xamlRoot == null)
                return await work(new Progress<ArchiveTransferProgress>(), CancellationToken.None);

            var dialog = new ArchiveTransferDialog(fileName, xamlRoot);
            var stage = download ? ArchiveTransferStage.Downloading : ArchiveTransferStage.Extracting;
            if (download)
            {
                dialog.ShowDownloading();
            }
            else
            {
                dialog.ShowInstalling();
            }

            // Made on the UI thread, so the switch to the installing stage happens there too.
            var progress = new Progress<ArchiveTransferProgress>(report =>
            {
                if (report.Stage != stage)
                {
                    stage = report.Stage;
                    dialog.ShowInstalling();
                }

                dialog.Progress.Report(report);
            });

            try
            {
                return await work(progress, dialog.CancellationToken);
            }
            finally
            {
                dialog.Close();
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A leftover temporary download is harmless.
            }
        }
    }
}
