/*
 * Backs the settings page by binding preference toggles, font size, highlight duration and the
 * overlay hotkey to preferences.json, and by running a batch UE4SS update. Each persisted setter
 * reloads the preferences through DataPersistenceService, changes one field, saves the file and
 * raises PropertyChanged. Some setters then push the change outward through the static font
 * callback, MainWindow.UpdateHotkey or the main page's view model. The constructor reads the file
 * once and fills the backing fields directly. Every dialog is anchored to
 * App.MainWindow.Content.XamlRoot, so the main window must already have content before a command
 * runs.
 */
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;
using MineTec.Services;
using MineTec.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MineTec.ViewModels
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created in the constructor and used for every read and write of preferences.json;
        /// setters reload before saving, so fields changed elsewhere are kept.
        /// </summary>
        private readonly DataPersistenceService _dataService;
        private bool _showCategories;
        private bool _hideDescriptions;
        private double _fontSize;
        private bool _overlayHotkeyEnabled;
        private string _overlayHotkeyText;
        /// <summary>
        /// Index into HighlightDurations; it stays -1 when the stored duration, after normalizing,
        /// matches no table entry.
        /// </summary>
        private int _highlightDurationIndex;

        // Mirrors HighlightDurationOptions (index-aligned); -1 = Always.
        private static readonly int[] HighlightDurations = { 5, 10, 30, 60, 120, -1 };

        /// <summary>
        /// Labels index-aligned with HighlightDurations, e.g. index 3 "1 minute" pairs with 60;
        /// reordering one array requires reordering the other.
        /// </summary>
        public string[] HighlightDurationOptions { get; } = new[]
            { "5 seconds", "10 seconds", "30 seconds", "1 minute", "2 minutes", "Always" };

        public int HighlightDurationIndex
        {
            get => _highlightDurationIndex;
            set
            {
                // Out-of-range and unchanged values return before any save or notification, e.g. 6
                // is rejected because the table holds six entries.
                if (value < 0 || value >= HighlightDurations.Length || value == _highlightDurationIndex) return;
                _highlightDurationIndex = value;

                // Reloaded fresh so only the duration field is overwritten and other preferences
                // stay as stored.
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.SettingHighlightDurationSeconds = HighlightDurations[value];
                _dataService.SaveData("preferences.json", prefs);

                // Apply the new duration to the main page when it is showing; preferences are saved regardless.
                if (App.MainWindow.Content is MainPage mainPage)
                    mainPage.ViewModel.UpdateSettingHighlightDuration(HighlightDurations[value]);
                // Raised only after the save and the main-page update, so bound controls see the
                // persisted value.
                OnPropertyChanged(nameof(HighlightDurationIndex));
            }
        }

        // Shared callback to update font size across all visible controls
        public static System.Action<double> UpdateAppFontSize;

        public bool ShowCategories
        {
            get => _showCategories;
            set
            {
                // No equality check here, so every assignment rewrites preferences.json even when
                // the value is unchanged.
                _showCategories = value;
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.ShowCategories = value;
                _dataService.SaveData("preferences.json", prefs);
                OnPropertyChanged(nameof(ShowCategories));
            }
        }

        public bool HideDescriptions
        {
            get => _hideDescriptions;
            set
            {
                _hideDescriptions = value;
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.HideDescriptions = value;
                _dataService.SaveData("preferences.json", prefs);
                OnPropertyChanged(nameof(HideDescriptions));
            }
        }

        public double FontSize
        {
            get => _fontSize;
            set
            {
                // No range check; any value is stored as given, and only the constructor
                // substitutes 14 for a stored value of zero or less.
                _fontSize = value;
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.FontSize = value;
                _dataService.SaveData("preferences.json", prefs);
                OnPropertyChanged(nameof(FontSize));
                UpdateAppFontSize?.Invoke(value);
            }
        }

        public bool OverlayHotkeyEnabled
        {
            get => _overlayHotkeyEnabled;
            set
            {
                _overlayHotkeyEnabled = value;
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.OverlayHotkeyEnabled = value;
                _dataService.SaveData("preferences.json", prefs);
                OnPropertyChanged(nameof(OverlayHotkeyEnabled));
                // Runs after the save, so the file already holds the new enabled flag when the
                // hotkey is refreshed.
                MainWindow.UpdateHotkey();
            }
        }

        /// <summary>
        /// Display text only and never persisted; the saved modifiers and key written by
        /// ChangeHotkey are what it is built from.
        /// </summary>
        public string OverlayHotkeyText
        {
            get => _overlayHotkeyText;
            set
            {
                _overlayHotkeyText = value;
                OnPropertyChanged(nameof(OverlayHotkeyText));
            }
        }

        private bool _isUpdatingUE4SS;
        /// <summary>
        /// Also notifies CanUpdateUE4SS, because that property is derived from this flag and has no
        /// setter of its own.
        /// </summary>
        public bool IsUpdatingUE4SS
        {
            get => _isUpdatingUE4SS;
            set
            {
                _isUpdatingUE4SS = value;
                OnPropertyChanged(nameof(IsUpdatingUE4SS));
                OnPropertyChanged(nameof(CanUpdateUE4SS));
            }
        }

        public bool CanUpdateUE4SS => !_isUpdatingUE4SS;

        private double _ue4ssUpdateProgress;
        /// <summary>
        /// Percentage from 0 to 100, set by the progress callback in UpdateAllUE4SS and reset to 0
        /// when the update finishes.
        /// </summary>
        public double UE4SSUpdateProgress
        {
            get => _ue4ssUpdateProgress;
            set
            {
                _ue4ssUpdateProgress = value;
                OnPropertyChanged(nameof(UE4SSUpdateProgress));
            }
        }

        private string _ue4ssUpdateStatus;
        public string UE4SSUpdateStatus
        {
            get => _ue4ssUpdateStatus;
            set
            {
                _ue4ssUpdateStatus = value;
                OnPropertyChanged(nameof(UE4SSUpdateStatus));
            }
        }

        /// <summary>
        /// Computed once in the constructor from the executing assembly and never changed
        /// afterwards.
        /// </summary>
        public string AppVersion { get; }
        public string BuildDate { get; }

        public ICommand BackCommand { get; }
        public ICommand ClearCacheCommand { get; }
        public ICommand ChangeHotkeyCommand { get; }
        public ICommand UpdateAllUE4SSCommand { get; }

        /// <summary>
        /// Assigns backing fields instead of properties, so loading does not re-save the file, call
        /// UpdateHotkey or invoke the font callback.
        /// </summary>
        public SettingsViewModel()
        {
            _dataService = new DataPersistenceService();
            var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
            _showCategories = prefs.ShowCategories;
            // The stored seconds are normalized before lookup, e.g. 30 finds index 2; a value not
            // in the table gives -1.
            _highlightDurationIndex = Array.IndexOf(
                HighlightDurations, SettingHighlightPolicy.NormalizeDuration(prefs.SettingHighlightDurationSeconds));
            _hideDescriptions = prefs.HideDescriptions;
            // A missing or non-positive stored size falls back to 14.
            _fontSize = prefs.FontSize > 0 ? prefs.FontSize : 14;
            _overlayHotkeyEnabled = prefs.OverlayHotkeyEnabled;
            _overlayHotkeyText = GetHotkeyText(prefs.OverlayHotkeyModifiers, prefs.OverlayHotkeyKey);

            var assembly = Assembly.GetExecutingAssembly();
            var versionInfo = assembly.GetName().Version;
            AppVersion = versionInfo != null ? $"{versionInfo.Major}.{versionInfo.Minor}.{versionInfo.Build}" : "1.0.0";
            // Uses the local last-write time of the assembly file, formatted as year-month-day.
            BuildDate = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd");

            BackCommand = new RelayCommand(() => NavigateBack());
            ClearCacheCommand = new RelayCommand(async () => await ClearCache());
            ChangeHotkeyCommand = new RelayCommand(async () => await ChangeHotkey());
            UpdateAllUE4SSCommand = new RelayCommand(async () => await UpdateAllUE4SS());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given; the
        /// setters here pass nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Requires the window content to be a MainPage, because the direct cast throws otherwise.
        /// </summary>
        private void NavigateBack()
        {
            var mainPage = (MainPage)App.MainWindow.Content;
            mainPage.NavigateBack();
            if (mainPage.DataContext is MainViewModel mainVM)
            {
                // Refresh the view models with the saved preferences after returning from Settings
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                mainVM.ShowCategories = prefs.ShowCategories;
                mainVM.HideDescriptions = prefs.HideDescriptions;
                // The null-conditional call skips the refresh when the main view model has no
                // command set.
                mainVM.ForceRefreshConfigCommand?.Execute(null);
            }
        }

        /// <summary>
        /// Clears persisted data through the service; any exception it throws is caught and shown
        /// as an error dialog instead of escaping the command.
        /// </summary>
        private async System.Threading.Tasks.Task ClearCache()
        {
            try
            {
                _dataService.ClearAllData();

                var dialog = new ContentDialog
                {
                    Title = "Cache Cleared",
                    Content = "All cached data has been cleared successfully.",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Error",
                    Content = $"Failed to clear cache: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        /// <summary>
        /// Detects games that use UE4SS, asks for confirmation, updates them off the UI thread with
        /// live progress, then shows a summary of successes and failures.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateAllUE4SS()
        {
            // Prevents a second batch from starting while one is running.
            if (IsUpdatingUE4SS) return;

            List<Game> ue4ssGames;
            try
            {
                var detection = new GameDetectionService();
                // Detection errors end the command with a dialog before any busy state is set.
                ue4ssGames = detection.DetectGames().Where(g => g.HasNorviViaUE4SS).ToList();
            }
            catch (Exception ex)
            {
                await ShowMessage("Update Failed", $"Could not detect games: {ex.Message}");
                return;
            }

            if (ue4ssGames.Count == 0)
            {
                await ShowMessage("No Games Found", "No games with UE4SS were detected.");
                return;
            }

            var dialog = new ContentDialog
            {
                Title = "Update UE4SS for All Games",
                Content = $"This will update UE4SS.dll with the latest experimental build for {ue4ssGames.Count} game(s).\n\n" +
                          "This has not been verified to work with every game " +
                          "and may cause issues in older games/versions of U+. It may improve mod stability. Continue?",
                PrimaryButtonText = "Update All",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Cancelling or dismissing returns before the busy flag or progress is touched.
            if (result != ContentDialogResult.Primary) return;

            IsUpdatingUE4SS = true;
            UE4SSUpdateProgress = 0;
            UE4SSUpdateStatus = "Fetching latest UE4SS build...";

            try
            {
                var service = new UE4SSUpdateService();
                // Progress is constructed here on the UI thread, so its callback posts back there
                // and can safely set the bound properties.
                var progress = new Progress<UE4SSBatchProgress>(p =>
                {
                    // With 2 of 5 done, progress is 40 and the status reads "Updating <game>
                    // (3/5)..."; once Completed reaches Total it reports completion.
                    UE4SSUpdateProgress = p.Total > 0 ? (double)p.Completed / p.Total * 100 : 0;
                    UE4SSUpdateStatus = p.Completed >= p.Total
                        ? $"Completed {p.Total} game(s)."
                        : $"Updating {p.CurrentGame} ({p.Completed + 1}/{p.Total})...";
                });

                // Run off the UI thread; progress is reported back on it.
                List<UE4SSUpdateResult> results = await Task.Run(
                    () => service.UpdateAllGamesAsync(ue4ssGames, progress));

                // The summary divides successes by the number of detected games, e.g. "Updated
                // UE4SS for 3 of 4 game(s)." with each failure listed on its own bullet line.
                int succeeded = results.Count(r => r.Success);
                var failed = results.Where(r => !r.Success).ToList();

                string summary = $"Updated UE4SS for {succeeded} of {ue4ssGames.Count} game(s).";
                if (failed.Count > 0)
                {
                    string details = string.Join("\n", failed.Select(f => $"• {f.GameDisplayName}: {f.Message}"));
                    summary += "\n\nFailed:\n" + details;
                }

                await ShowMessage("UE4SS Update Complete", summary);
            }
            catch (Exception ex)
            {
                await ShowMessage("Update Failed", $"An error occurred: {ex.Message}");
            }
            finally
            {
                // Runs on success, failure or exception, so the busy flag, bar and status always
                // return to idle.
                IsUpdatingUE4SS = false;
                UE4SSUpdateProgress = 0;
                UE4SSUpdateStatus = string.Empty;
            }
        }

        /// <summary>
        /// Shows a dialog with a single OK button and completes when the user closes it.
        /// </summary>
        private async System.Threading.Tasks.Task ShowMessage(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "OK",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private async System.Threading.Tasks.Task ChangeHotkey()
        {
            var textBox = new TextBox
            {
                IsReadOnly = true,
                PlaceholderText = "Press keys..."
            };

            var dialog = new ContentDialog
            {
                Title = "Press New Hotkey",
                Content = textBox,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            // Captured by the key handler; each key press overwrites both, so the last press
            // before Save is what gets stored.
            uint modifiers = 0;
            uint key = 0;

            textBox.PreviewKeyDown += (s, e) =>
            {
                // Marked handled so the read-only box does not process the key; modifiers are
                // rebuilt from scratch on every press.
                e.Handled = true;
                modifiers = 0;
                if ((Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
                    modifiers |= 0x0002; // MOD_CONTROL
                if ((Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
                    modifiers |= 0x0004; // MOD_SHIFT
                if ((Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0)
                    modifiers |= 0x0001; // MOD_ALT

                // The key that raised the event, e.g. Ctrl+Shift+K gives modifiers 0x0006 and text
                // "Ctrl+Shift+K".
                key = (uint)e.Key;
                textBox.Text = GetHotkeyText(modifiers, key);
            };

            var result = await dialog.ShowAsync();
            // Nothing is saved unless Save was pressed after at least one key, since key stays 0
            // until then.
            if (result == ContentDialogResult.Primary && key != 0)
            {
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.OverlayHotkeyModifiers = modifiers;
                prefs.OverlayHotkeyKey = key;
                _dataService.SaveData("preferences.json", prefs);
                OverlayHotkeyText = GetHotkeyText(modifiers, key);
                MainWindow.UpdateHotkey();
            }
        }

        /// <summary>
        /// Modifier names always appear in the order Ctrl, Shift, Alt whatever bits are set, e.g.
        /// modifiers 0x0003 with key 65 gives "Ctrl+Alt+A"; a key with no VirtualKey name prints as
        /// its number.
        /// </summary>
        private string GetHotkeyText(uint modifiers, uint key)
        {
            var parts = new System.Collections.Generic.List<string>();
            if ((modifiers & 0x0002) != 0) parts.Add("Ctrl");
            if ((modifiers & 0x0004) != 0) parts.Add("Shift");
            if ((modifiers & 0x0001) != 0) parts.Add("Alt");
            parts.Add(((Windows.System.VirtualKey)key).ToString());
            return string.Join("+", parts);
        }
    }
}
