/*
 * Holds the main view model's state and start-up. The constructor creates the services, reads the
 * saved preferences once into fields and binds each command to its handler. Assigning SelectedGame
 * drives the per-game work, reloading settings and add-ons and remembering the choice.
 * InitializeAsync and RefreshGames both detect games, rebuild the game lists through
 * ApplyDetectedGames and then assign it. A file watcher that posts to its starting thread and a
 * dispatcher timer keep the settings and each game's running state current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using MineTec.Data;
using MineTec.Models;
using MineTec.Services;
using MineTec.Services.Logging;
using MineTec.Views;

namespace MineTec.ViewModels
{
    /// <summary>
    /// The view model's state: services, bound properties, commands and the start-up work.
    /// </summary>
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // Sentinel entries of the preset list; choosing one runs its action instead of applying a
        // preset.
        public const string SavePresetAction = "Save current settings as preset…";
        public const string ManageSavedPresetsAction = "Manage saved presets…";
        public const string ImportPresetAction = "Import preset from code…";

        // The mod's quality presets, lowest first; the preset list and the wizard sort by it.
        private static readonly string[] QualityPresetOrder = { "low", "medium", "high", "ultra" };

        private readonly ConfigService _configService;
        private readonly DataPersistenceService _dataService;
        private readonly GamePresetLibraryService _presetLibraryService;
        private readonly PresetSharingService _sharingService;
        private readonly UpdateService _updateService;
        private readonly ModInstallService _modService;
        private readonly GameDetectionService _gameDetectionService;
        private readonly GuidanceService _guidanceService;
        private readonly ThumbnailCacheService _thumbnailCacheService = new();

        /// <summary>
        /// Every detected game. Games is its name-sorted copy for the page, rebuilt by FilterGames,
        /// while the status timer and SelectRunningGame go through this list.
        /// </summary>
        private readonly List<Game> _allGames = new();
        /// <summary>
        /// Display names of supported games with no detected match, recomputed in
        /// ApplyDetectedGames and copied into NotDetectedGames.
        /// </summary>
        private List<string> _allNotDetectedGames = new();
        private bool _showCategories;
        private bool _useFriendlySettingNames;
        private bool _showDefaults;
        private bool _showPerformanceCost;
        private int _settingHighlightDurationSeconds;
        private NewSettingsTracker? _newSettingsTracker;
        /// <summary>
        /// Category names compared without regard to case.
        /// </summary>
        private readonly HashSet<string> _collapsedConfigCategories = new(StringComparer.OrdinalIgnoreCase);
        private int _addonLoadVersion;
        /// <summary>
        /// Names of games that got the Ultimate ASI Loader notice in this session, compared without
        /// regard to case; nothing saves it, so a restart can show the notice again.
        /// </summary>
        private readonly HashSet<string> _ultimateAsiLoaderNoticesShown = new(StringComparer.OrdinalIgnoreCase);

        private FileSystemWatcher? _configWatcher;
        /// <summary>
        /// The thread context captured when the watcher started, used to post reloads back to that
        /// thread.
        /// </summary>
        private SynchronizationContext? _configWatcherContext;
        /// <summary>
        /// Created on the first StartStatusTimer call and reused after that.
        /// </summary>
        private DispatcherQueueTimer? _statusTimer;

        private Game? _selectedGame;
        private string _configSearchText = string.Empty;
        private string _configSearchSummary = string.Empty;
        private bool _hasNoConfigSearchResults;
        private bool _isLoading;
        private string? _errorMessage;
        private bool _showLogPanel;
        private bool _hideDescriptions;
        private double _appFontSize;
        private bool _addonsExpanded;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Asks the page to bring a setting into view.</summary>
        public event Action<ConfigSetting>? ScrollToSettingRequested;

        public MainViewModel()
        {
            // The data service comes first, because the preset library takes it and the
            // preferences below are read through it.
            _dataService = new DataPersistenceService();
            _configService = new ConfigService();
            _presetLibraryService = new GamePresetLibraryService(_dataService);
            _sharingService = new PresetSharingService();
            _updateService = new UpdateService();
            _modService = new ModInstallService();
            // The service shows its transfer and notice dialogs on the page.
            _modService.XamlRootProvider = () => XamlRoot ?? App.MainWindow?.Content?.XamlRoot;
            _gameDetectionService = new GameDetectionService();
            _guidanceService = new GuidanceService();

            // Preferences are read once here into the fields below.
            var preferences = _dataService.LoadData<UserPreferences>("preferences.json");
            _showCategories = preferences.ShowCategories;
            _hideDescriptions = preferences.HideDescriptions;
            _useFriendlySettingNames = preferences.UseFriendlySettingNames;
            _showDefaults = preferences.ShowDefaults;
            _showPerformanceCost = preferences.ShowPerformanceCost;
            _settingHighlightDurationSeconds = preferences.SettingHighlightDurationSeconds;
            _addonsExpanded = preferences.AddonsExpanded;
            // The same fallback as the settings page: a missing or invalid size reads as 14.
            _appFontSize = preferences.FontSize > 0 ? preferences.FontSize : 14;
            // A static event, so a font size chosen on the settings page reaches this view model;
            // it goes through the AppFontSize setter so the binding is notified.
            SettingsViewModel.UpdateAppFontSize += size => AppFontSize = size;

            RefreshConfigCommand = new RelayCommand(LoadConfig);
            ForceRefreshConfigCommand = new RelayCommand(ForceLoadConfig);
            InstallModCommand = new RelayCommand(InstallModAsync);
            UninstallModCommand = new RelayCommand(UninstallModAsync);
            LaunchGameCommand = new RelayCommand(LaunchGameAsync);
            UpdateUE4SSCommand = new RelayCommand(UpdateUE4SSAsync);
            InstallRayReconstructionCommand = new RelayCommand(InstallRayReconstruction);
            // The keybind dialog needs a XamlRoot. Before the page has set one, it falls back to
            // the main window's content, which the ! assumes exists when the command runs.
            ConfigureKeybindsCommand = new RelayCommand(() => ConfigureKeybindsAsync(XamlRoot ?? App.MainWindow!.Content.XamlRoot));
            ShowChangelogCommand = new RelayCommand(ShowChangelog);
            ShowOverlayCommand = new RelayCommand(ShowOverlay);
            ShowConfigTableCommand = new RelayCommand(ShowConfigTableAsync);
            ExportConfigTableCommand = new RelayCommand(ExportConfigTable);
            TakeScreenshotCommand = new RelayCommand<FrameworkElement?>(element => TakeScreenshot_Click(false, element));
            TakeCompactScreenshotCommand = new RelayCommand(() => TakeScreenshot_Click(true, null));
            SaveScreenshotCommand = new RelayCommand<FrameworkElement>(element => CaptureConfigScreenshot(element, false));
            CheckForUpdatesCommand = new RelayCommand(CheckForAllUpdatesAsync);
            OpenSettingsCommand = new RelayCommand(OpenSettings);
            RestoreDefaultsCommand = new RelayCommand(RestoreDefaults);
            AddManualGameCommand = new RelayCommand(AddManualGameAsync);
            BrowseForManualGameCommand = new RelayCommand<string>(BrowseForManualGame);
            SelectGameExeCommand = new RelayCommand<string>(SelectGameExe);
            OverrideGamePathCommand = new RelayCommand<Game>(OverrideGamePath);
            RemoveManualOverrideCommand = new RelayCommand<Game>(RemoveManualOverride);
            ChangeModSourceCommand = new RelayCommand(ChangeModSource_Click);
            ShowPathValidationSummaryCommand = new RelayCommand(ShowPathValidationSummary);
            DownloadAddonCommand = new RelayCommand<GameAddon>(DownloadAddonAsync);
            InstallAddonFromFileCommand = new RelayCommand<GameAddon>(InstallAddonFromFileAsync);
            UninstallAddonCommand = new RelayCommand<GameAddon>(UninstallAddonAsync);
            ToggleConfigCategoryCommand = new RelayCommand<ConfigCategoryGroup>(ToggleConfigCategory);
            CollapseAllConfigCategoriesCommand = new RelayCommand(() => SetAllConfigCategoriesCollapsed(true));
            ExpandAllConfigCategoriesCommand = new RelayCommand(() => SetAllConfigCategoriesCollapsed(false));
            NavigateToConfigCategoryCommand = new RelayCommand<string>(NavigateToConfigCategory);
            SavePresetCommand = new RelayCommand(SavePresetAsync);
        }

        public ICommand RefreshConfigCommand { get; }
        public ICommand ForceRefreshConfigCommand { get; }
        public ICommand InstallModCommand { get; }
        public ICommand UninstallModCommand { get; }
        public ICommand LaunchGameCommand { get; }
        public ICommand UpdateUE4SSCommand { get; }
        public ICommand InstallRayReconstructionCommand { get; }
        public ICommand ConfigureKeybindsCommand { get; }
        public ICommand ShowChangelogCommand { get; }
        public ICommand ShowOverlayCommand { get; }
        public ICommand ShowConfigTableCommand { get; }
        public ICommand ExportConfigTableCommand { get; }
        public ICommand TakeScreenshotCommand { get; }
        public ICommand TakeCompactScreenshotCommand { get; }
        public ICommand SaveScreenshotCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand OpenSettingsCommand { get; }
        public ICommand RestoreDefaultsCommand { get; }
        public ICommand AddManualGameCommand { get; }
        public ICommand BrowseForManualGameCommand { get; }
        public ICommand SelectGameExeCommand { get; }
        public ICommand OverrideGamePathCommand { get; }
        public ICommand RemoveManualOverrideCommand { get; }
        public ICommand ChangeModSourceCommand { get; }
        public ICommand ShowPathValidationSummaryCommand { get; }
        public ICommand DownloadAddonCommand { get; }
        public ICommand InstallAddonFromFileCommand { get; }
        public ICommand UninstallAddonCommand { get; }
        public ICommand ToggleConfigCategoryCommand { get; }
        public ICommand CollapseAllConfigCategoriesCommand { get; }
        public ICommand ExpandAllConfigCategoriesCommand { get; }
        public ICommand NavigateToConfigCategoryCommand { get; }
        public ICommand SavePresetCommand { get; }

        public ObservableCollection<Game> Games { get; } = new();
        public ObservableCollection<string> NotDetectedGames { get; } = new();
        public ObservableCollection<ConfigSetting> ConfigSettings { get; } = new();
        public ObservableCollection<ConfigSetting> StandardSettings { get; } = new();
        public ObservableCollection<ConfigCategoryGroup> StandardConfigCategories { get; } = new();
        public ObservableCollection<string> AvailableConfigCategories { get; } = new();
        public ObservableCollection<string> AvailablePresets { get; } = new();
        public ObservableCollection<GameAddon> Addons { get; } = new();
        public LogViewModel LogViewModel => LogViewModel.Shared;

        /// <summary>
        /// Setting it, even to the same game, reloads that game's settings, presets and add-ons, so
        /// callers assign it again after changing the game's state.
        /// </summary>
        public Game? SelectedGame
        {
            get => _selectedGame;
            set
            {
                _selectedGame = value;
                OnPropertyChanged();
                // CanInstall, CanUpdate and ShowConfig are computed from SelectedGame and raise
                // nothing themselves, so bindings are told here to re-read them.
                OnPropertyChanged(nameof(CanInstall));
                OnPropertyChanged(nameof(CanUpdate));
                OnPropertyChanged(nameof(ShowConfig));
                // Another game's settings are a new list (its own rows, defaults and watcher),
                // so the in-place refresh of LoadConfig is not used here.
                ForceLoadConfig();
                // Started without waiting, so the add-ons load while the setter returns.
                _ = LoadAddonsAsync();
                // A null selection is not saved, so the previous game stays remembered for the
                // next start.
                if (value != null)
                    RememberSelectedGame(value.Name);
            }
        }

        public string ConfigSearchText
        {
            get => _configSearchText;
            set
            {
                // Null is stored as empty, and an unchanged value returns early so the same text
                // does not rebuild the category groups.
                value ??= string.Empty;
                if (_configSearchText == value) return;
                _configSearchText = value;
                OnPropertyChanged();
                RebuildConfigCategoryGroups();
            }
        }

        public string ConfigSearchSummary
        {
            get => _configSearchSummary;
            private set { _configSearchSummary = value; OnPropertyChanged(); }
        }

        public bool HasNoConfigSearchResults
        {
            get => _hasNoConfigSearchResults;
            private set { _hasNoConfigSearchResults = value; OnPropertyChanged(); }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set { if (_isLoading == value) return; _isLoading = value; OnPropertyChanged(); }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            // ShowErrorMessage is derived from this value, so its change is raised too; this
            // setter raises even when the value is the same.
            set { _errorMessage = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowErrorMessage)); }
        }

        public bool ShowErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

        public bool ShowLogPanel
        {
            get => _showLogPanel;
            set { if (_showLogPanel == value) return; _showLogPanel = value; OnPropertyChanged(); }
        }

        public bool ShowCategories
        {
            get => _showCategories;
            set { if (_showCategories == value) return; _showCategories = value; OnPropertyChanged(); }
        }

        public bool HideDescriptions
        {
            get => _hideDescriptions;
            set { if (_hideDescriptions == value) return; _hideDescriptions = value; OnPropertyChanged(); }
        }

        public double AppFontSize
        {
            get => _appFontSize;
            set { if (_appFontSize == value) return; _appFontSize = value; OnPropertyChanged(); }
        }

        /// <summary>Whether the add-ons expander is open; remembered in the preferences.</summary>
        public bool AddonsExpanded
        {
            get => _addonsExpanded;
            set
            {
                if (_addonsExpanded == value) return;
                _addonsExpanded = value;
                // The file is read again instead of using the constructor's copy, so preferences
                // saved since then are kept and only AddonsExpanded changes before saving.
                var preferences = _dataService.LoadData<UserPreferences>("preferences.json");
                preferences.AddonsExpanded = value;
                _dataService.SaveData("preferences.json", preferences);
                OnPropertyChanged();
            }
        }

        /// <summary>Set by the page once it is loaded; dialogs built here are shown on it.</summary>
        public XamlRoot? XamlRoot { get; set; }

        /// <summary>
        /// Install is offered only while the mod is absent; update is offered only when the mod is
        /// present and its version differs.
        /// </summary>
        public bool CanInstall => SelectedGame != null && !SelectedGame.HasNorviVia;
        public bool CanUpdate => SelectedGame?.HasNorviVia == true && SelectedGame.HasVersionMismatch;
        public bool ShowConfig => SelectedGame?.HasNorviVia == true;
        // The keybinds live with the mod's UE4SS scripts, beside its config.
        public bool ShowKeybindsButton => SelectedGame?.HasNorviViaUE4SS == true;
        /// <summary>
        /// Asks the mod service on every read, so it reflects the game's files whenever a binding
        /// re-reads it.
        /// </summary>
        public bool ShowRayReconstructionButton =>
            SelectedGame?.HasNorviVia == true && _modService.CanInstallRayReconstructionDll(SelectedGame);

        /// <summary>
        /// Both read the detection service's latest results, and ApplyDetectedGames raises them
        /// after each detection.
        /// </summary>
        public bool HasPathIssues => _gameDetectionService.PathIssues.HasIssues;
        public string? PathIssuesSummary => _gameDetectionService.PathIssues.GetUserMessage();

        // The settings list shows in two columns: the visible settings split in half, the left
        // column taking the odd one.
        public int EffectiveSettingCount => StandardSettings.Count(setting => !setting.AdminOnly);
        /// <summary>
        /// Example: 7 visible settings put (7+1)/2 = 4 on the left and 3 on the right, and 6 split
        /// 3 and 3. Admin-only settings appear on neither side.
        /// </summary>
        public IEnumerable<ConfigSetting> LeftConfigSettings =>
            StandardSettings.Where(setting => !setting.AdminOnly).Take((EffectiveSettingCount + 1) / 2);
        public IEnumerable<ConfigSetting> RightConfigSettings =>
            StandardSettings.Where(setting => !setting.AdminOnly).Skip((EffectiveSettingCount + 1) / 2);

        public double MaximumGameSidebarWidth => 420;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call it with no
        /// argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The start-up work that App runs once the main window shows: games are detected off the
        /// UI thread, the last game is selected, then the update checks and thumbnails run in the
        /// background.
        /// </summary>
        public async Task InitializeAsync()
        {
            // IsLoading is set before detection and cleared in finally, whether detection succeeds
            // or not.
            IsLoading = true;
            try
            {
                // Detection runs on the thread pool, and the await returns to the calling thread,
                // so the observable collections below are filled there.
                var detected = await Task.Run(_gameDetectionService.DetectGames);
                ApplyDetectedGames(detected);

                var lastGameKey = _dataService.LoadData<UserPreferences>("preferences.json").LastSelectedGameKey;
                // Falls back to the first game of the sorted list when the remembered name matches
                // no detected game, and to null when none was detected. The assignment loads that
                // game's settings and add-ons.
                SelectedGame = _allGames.FirstOrDefault(game => string.Equals(game.Name, lastGameKey, StringComparison.OrdinalIgnoreCase))
                    ?? Games.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Failures of detection or selection are reported here instead of escaping
                // start-up.
                ShowGameDetectionErrorAsync(ex.Message);
            }
            finally
            {
                IsLoading = false;
            }

            // These run after the finally, so they also run after a failed detection. Each is
            // started without waiting, so the sync and the checks run side by side.
            SyncThumbnailsInBackground();
            _ = CheckAllGamesForUpdatesAsync();
            _ = CheckForAppUpdateInBackgroundAsync();
            _ = CheckForUiCategoriesUpdateInBackgroundAsync();
            _ = CheckForNameOverridesUpdateAsync();
            _ = CheckForDescriptionOverridesUpdateAsync();
            _ = CheckForFaqUpdateAsync();
        }

        /// <summary>
        /// Detects the games again, keeping the selected game selected when it is still found.
        /// </summary>
        public void RefreshGames()
        {
            // Unlike InitializeAsync, detection here runs on the calling thread and blocks it
            // until done.
            IsLoading = true;
            try
            {
                // The name is kept because ApplyDetectedGames replaces the Game objects. The new
                // object with the same name is then selected, or null when the game is no longer
                // detected.
                var selectedKey = SelectedGame?.Name;
                ApplyDetectedGames(_gameDetectionService.DetectGames());
                if (selectedKey != null)
                    SelectedGame = _allGames.FirstOrDefault(game => game.Name == selectedKey);
            }
            catch (Exception ex)
            {
                ShowGameDetectionErrorAsync(ex.Message);
            }
            finally
            {
                IsLoading = false;
            }

            // The games are new objects, so their cached thumbnails and update flags are set again
            // as at start.
            SyncThumbnailsInBackground();
            _ = CheckAllGamesForUpdatesAsync();
        }

        private void ApplyDetectedGames(IEnumerable<Game> detected)
        {
            // The list is replaced wholesale, not merged, so the old Game objects no longer appear
            // in it.
            _allGames.Clear();
            _allGames.AddRange(detected);
            // A supported game counts as detected when any detected game's Name equals its key,
            // ignoring case. With keys A and B in the database and only a game named "a" detected,
            // only B's game_name is listed.
            _allNotDetectedGames = GameDatabase.SupportedGames
                .Where(entry => !_allGames.Any(game => string.Equals(game.Name, entry.Key, StringComparison.OrdinalIgnoreCase)))
                .Select(entry => entry.Value.game_name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name!)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            FilterGames();
            // Detection also refreshes the path issues, so both properties built on them are
            // raised.
            OnPropertyChanged(nameof(HasPathIssues));
            OnPropertyChanged(nameof(PathIssuesSummary));
        }

        /// <summary>
        /// Rebuilds the visible lists from the detected games, sorted by name.
        /// </summary>
        private void FilterGames()
        {
            Games.Clear();
            // Ordered by DisplayName in the current culture, ignoring case.
            foreach (var game in _allGames.OrderBy(game => game.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                Games.Add(game);

            NotDetectedGames.Clear();
            foreach (var name in _allNotDetectedGames)
                NotDetectedGames.Add(name);
        }

        private void RememberSelectedGame(string gameKey)
        {
            var preferences = _dataService.LoadData<UserPreferences>("preferences.json");
            // The setter runs on every reassignment of the same game, so an unchanged key skips
            // the file write.
            if (preferences.LastSelectedGameKey == gameKey) return;
            preferences.LastSelectedGameKey = gameKey;
            _dataService.SaveData("preferences.json", preferences);
        }

        private void SyncThumbnailsInBackground()
        {
            // A copy of the list is passed, so a later ApplyDetectedGames that clears _allGames
            // does not change the list the sync walks.
            _ = _thumbnailCacheService.SyncAsync(_allGames.ToList());
        }

        /// <summary>
        /// Reloads the settings when the config file changes on disk, for example when the mod
        /// writes a change made in game with its keybinds.
        /// </summary>
        private void StartConfigWatcher()
        {
            // Any previous watcher is disposed first, so at most one watches, and it watches the
            // current game's file.
            StopConfigWatcher();
            var configPath = SelectedGame?.GetConfigPath();
            var directory = configPath == null ? null : Path.GetDirectoryName(configPath);
            // No watcher is made when the game has no config path or its folder does not exist;
            // changes made outside the app then go unnoticed.
            if (directory == null || !Directory.Exists(directory)) return;

            // The reload is posted back to the thread that started the watcher (the UI thread in
            // the program), since the watcher raises its events on the thread pool.
            _configWatcherContext = SynchronizationContext.Current;
            // The filter is the config's own file name, so other files in the folder raise
            // nothing. A single save can still raise Changed more than once, and each event causes
            // a reload.
            _configWatcher = new FileSystemWatcher(directory, Path.GetFileName(configPath)!)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
            };
            // Posting keeps LoadConfig on the starting thread; with no captured context, the
            // reload runs on the watcher's thread.
            _configWatcher.Changed += (_, _) =>
            {
                if (_configWatcherContext != null)
                    _configWatcherContext.Post(_ => LoadConfig(), null);
                else
                    LoadConfig();
            };
            // Events start only once this is set, after the handler is attached.
            _configWatcher.EnableRaisingEvents = true;
        }

        private void StopConfigWatcher()
        {
            // Disposing stops further events, and null marks that no watcher is running.
            _configWatcher?.Dispose();
            _configWatcher = null;
        }

        /// <summary>
        /// Refreshes whether each game is running, every few seconds while the window is active.
        /// </summary>
        public void StartStatusTimer()
        {
            if (_statusTimer == null)
            {
                // Bound to the calling thread's dispatcher queue, so ticks run on that thread, and
                // the first call has to come from a thread that has a queue.
                _statusTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
                _statusTimer.Interval = TimeSpan.FromSeconds(3);
                _statusTimer.Tick += (_, _) =>
                {
                    foreach (var game in _allGames)
                        game.UpdateStatus();
                };
            }

            // The handler is attached once, at creation, so restarting after StopStatusTimer adds
            // no handlers.
            _statusTimer.Start();
        }

        public void StopStatusTimer()
        {
            _statusTimer?.Stop();
        }

        /// <summary>
        /// Selects the game that is running, so the overlay opens on it.
        /// </summary>
        public void SelectRunningGame()
        {
            // Statuses are refreshed first, so the check does not wait for the next timer tick.
            foreach (var game in _allGames)
                game.UpdateStatus();

            var runningGame = _allGames.FirstOrDefault(game => game.Status.IsRunning);
            // When the running game is already selected, nothing is assigned, since the setter
            // would reload it. With several running, the first in detection order wins.
            if (runningGame != null && !ReferenceEquals(runningGame, SelectedGame))
                SelectedGame = runningGame;
        }

        public void UpdateSettingHighlightDuration(int seconds)
        {
            // Kept for settings loaded later, while the rows already shown are reconfigured now.
            _settingHighlightDurationSeconds = seconds;
            foreach (var setting in ConfigSettings)
                setting.ConfigureHighlighting(seconds);
        }

        private void OnBackgroundAppUpdateFound(VersionInfo version)
        {
            _ = ShowUpdateAvailableDialog(version);
        }

        private void OnCategoriesReloaded()
        {
            // The category of each setting is assigned on a full load only.
            ForceLoadConfig();
        }

        /// <summary>
        /// Tells the user once per game and session that an installed add-on needs the Ultimate
        /// ASI Loader, when the loader is not in the game's binary folder.
        /// </summary>
        private void QueueUltimateAsiLoaderNotice(Game game, GameAddon addon)
        {
            var binaryFolder = GamePathService.FindWinFolder(game);
            // The loader check comes before the set, so a game that has the loader is not marked
            // and can still get the notice if the loader later goes missing.
            if (UltimateAsiLoaderDetector.FindLoaderPath(binaryFolder) != null) return;
            // Add returns false when the game was already noticed in this session.
            if (!_ultimateAsiLoaderNoticesShown.Add(game.Name)) return;

            // Resolved now, before queueing; the ! assumes a root exists by the time the dialog
            // opens.
            var xamlRoot = XamlRoot ?? App.MainWindow?.Content?.XamlRoot;
            // Queued so the notice opens after the add-on list has finished loading.
            App.MainWindow?.DispatcherQueue?.TryEnqueue(async () =>
                await UltimateAsiLoaderNoticeDialog.ShowAsync(game, addon, binaryFolder, xamlRoot!));
        }

        /// <summary>
        /// Runs the UE4SS update that the confirmation banner starts, reporting to the log.
        /// </summary>
        private async Task PerformUE4SSUpdateAsync()
        {
            // Captured so the update and its log line stay with this game, even if the selection
            // changes meanwhile.
            var game = SelectedGame;
            if (game == null) return;

            IsLoading = true;
            try
            {
                // Runs on the thread pool. The Progress has no handler, so its reports are
                // dropped, and CancellationToken.None means the update cannot be stopped.
                var result = await Task.Run(() =>
                    _modService.UpdateGameUE4SS(game, new Progress<(long downloaded, long total)>(), CancellationToken.None));
                // A failed result and a thrown exception both end as a log line, not a dialog.
                LogService.LogInfo(result.Success
                    ? $"{NorviViaModelsAppNames.UE4SS} updated for {game.DisplayName}"
                    : $"{NorviViaModelsAppNames.UE4SS} update failed for {game.DisplayName}: {result.Message}");
            }
            catch (Exception ex)
            {
                LogService.LogInfo($"{NorviViaModelsAppNames.UE4SS} update failed for {game.DisplayName}: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private static string? FindGameExecutable(string folder)
        {
            // Only the install root is given to the resolver.
            return GameExecutableResolver.Resolve(new GameExecutableSearchOptions { InstallRootPath = folder });
        }

        /// <summary>
        /// The Epic launcher's app name for the selected game, from the launcher's manifests; the
        /// game key when none matches its folder.
        /// </summary>
        private string? GetEpicAppId()
        {
            // Null without a selected game; the game's Name when the launcher's manifests give no
            // app name.
            return (SelectedGame == null ? null : _gameDetectionService.FindEpicAppName(SelectedGame)) ?? SelectedGame?.Name;
        }

        /// <summary>
        /// Template presets are the mod's own "uplus_&lt;kind&gt;[_&lt;variant&gt;]" presets; each describes
        /// a whole configuration, so ApplyPreset restores the defaults before applying one.
        /// </summary>
        private static bool TryParseTemplatePreset(string presetName, out string prefix, out string kind, out string variant)
        {
            // The outs are set first, so every false return leaves them empty.
            prefix = kind = variant = string.Empty;
            // The split makes at most three parts, so the variant keeps its own underscores.
            // "uplus_ultra_hq_v2" gives kind "ultra" and variant "hq_v2", "uplus_low" gives kind
            // "low" and no variant, and "uplus" or "uplus_" return false.
            var parts = (presetName ?? string.Empty).Split('_', 3);
            if (parts.Length < 2 || !string.Equals(parts[0], "uplus", StringComparison.OrdinalIgnoreCase) || parts[1].Length == 0)
                return false;

            prefix = parts[0];
            kind = parts[1];
            variant = parts.Length > 2 ? parts[2] : string.Empty;
            return true;
        }

        /// <summary>
        /// The selected game's settings as a standalone HTML page for ConfigTableWindow.
        /// </summary>
        private string GenerateConfigHtmlTable()
        {
            var html = new StringBuilder();
            // The page carries its own styles inline, so it renders without any other file.
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>")
                .Append("body{font-family:'Segoe UI',sans-serif;background:#202020;color:#e0e0e0;margin:16px}")
                .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #404040;padding:6px 8px;text-align:left;vertical-align:top}")
                .Append("th{background:#2d2d2d;position:sticky;top:0}tr.changed td{color:#ffd479}")
                .Append("</style></head><body>");
            // Every value is HTML-encoded, so names or values containing < or & cannot break the
            // page markup.
            html.Append("<h2>").Append(WebUtility.HtmlEncode(SelectedGame?.DisplayName ?? string.Empty)).Append("</h2>");
            html.Append("<table><tr><th>Category</th><th>Setting</th><th>Key</th><th>Value</th><th>Default</th><th>Description</th></tr>");
            // Admin-only settings are left out, as in the two columns.
            foreach (var setting in StandardSettings.Where(setting => !setting.AdminOnly))
            {
                // Rows whose value differs from the default get the changed class, which the style
                // colours.
                var changed = SettingHighlightPolicy.DiffersFromDefault(setting.Value, setting.DefaultValue);
                html.Append(changed ? "<tr class=\"changed\">" : "<tr>");
                // The cell order matches the header row.
                foreach (var cell in new[] { setting.Category, setting.DisplayName, setting.Key, setting.Value, setting.DefaultValue, setting.Description })
                    html.Append("<td>").Append(WebUtility.HtmlEncode(cell ?? string.Empty)).Append("</td>");
                html.Append("</tr>");
            }
            html.Append("</table></body></html>");
            return html.ToString();
        }

        private async Task CheckForDescriptionOverridesUpdateAsync()
        {
            try
            {
                // The && runs the update only when the check reports newer overrides, and the
                // reload only when the update succeeded.
                if (await _updateService.CheckForDescriptionOverridesUpdate() &&
                    await _updateService.UpdateDescriptionOverrides())
                {
                    // The service re-reads its overrides before the settings are loaded again, so
                    // that reload picks up the new descriptions.
                    _configService.ReloadDescriptionOverrides();
                    // Descriptions are assigned on a full load only.
                    App.MainWindow?.DispatcherQueue?.TryEnqueue(ForceLoadConfig);
                }
            }
            catch (Exception ex)
            {
                // Background failures go only to debug output and leave start-up and the page
                // untouched.
                Debug.WriteLine("Description overrides background check failed: " + ex.Message);
            }
        }

        private async Task CheckForFaqUpdateAsync()
        {
            try
            {
                // FaqDialog reads the file each time it opens, so nothing needs reloading.
                if (await _updateService.CheckForFaqUpdate())
                    await _updateService.UpdateFaq();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("FAQ background check failed: " + ex.Message);
            }
        }
    }
}
