/*
 * Handles the main view model's config presets, add-ons, manual game paths, screenshots and
 * exports. Every ConfigSetting in ConfigSettings carries the Setting_PropertyChanged handler,
 * which writes the whole config file each time a Value changes. Bulk operations (preset restore,
 * preset import, restore defaults) remove that handler, apply their values, save once and attach
 * it again, so the file is written once instead of once per setting. The add-on list is rebuilt by
 * LoadAddonsAsync, which install and download call afterwards to show the new state. A manual game
 * path goes from a file picker through platform detection, root inference and executable
 * validation, then into manual_games.json and manual_game_executables.json.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.AppNotifications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Core;
using MineTec.Models;
using MineTec.Services;
using WinRT.Interop;
using System.Net.Http;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using System.Net.Security;

using MineTec.Services.Logging;
using MineTec.Views;

namespace MineTec.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Returns false without a dialog when the preset is null, the selected game fails the
    /// HasNorviVia check, or no config path exists. Otherwise true means at least one value was
    /// applied and saved.
    /// </summary>
    public async Task<bool> RestoreSavedPreset(SavedGamePreset preset)
    {
        if (preset == null || SelectedGame?.HasNorviVia != true)
        {
            return false;
        }

        string configPath = SelectedGame.GetConfigPath();
        if (configPath == null)
        {
            return false;
        }

        // A preset saved for another game counts as a cross-game import. This only changes the
        // wording of the messages; the same matching applies either way.
        var isCrossGameImport = !string.Equals(preset.GameKey, SelectedGame.Name, StringComparison.OrdinalIgnoreCase);
        // Snapshot of current values, taken before anything changes. HighlightAndScrollChanges
        // compares against it to mark what the preset altered.
        var oldValues = ConfigSettings.ToDictionary(s => s.Key, s => s.Value);

        try
        {
            // Suspend per-setting persistence until all compatible preset values are staged.
            foreach (var setting in ConfigSettings)
            {
                setting.PropertyChanged -= Setting_PropertyChanged;
            }

            // ApplyOverrideValues returns how many preset values it applied. Zero means nothing
            // matched, so the config file is left as it was.
            int appliedCount = ApplyOverrideValues(preset.Settings, null);
            if (appliedCount == 0)
            {
                // The dialog is awaited before returning false, and the finally block still
                // reattaches the handlers.
                await ShowPresetMessage(
                    "Preset Not Compatible",
                    isCrossGameImport
                        ? $"'{preset.Name}' from {preset.GameDisplayName} has no compatible settings in {SelectedGame.DisplayName}."
                        : "None of the saved settings are available in the currently installed version of this game's mod.");
                return false;
            }

            // One save of the full list, in place of the per-setting saves the detached handler
            // would have made.
            await _configService.SaveConfig(configPath, ConfigSettings.ToList());
            HighlightAndScrollChanges(oldValues);

            if (isCrossGameImport)
            {
                // A null Settings map counts as 0. For example, 25 of 40 values applied gives
                // "Imported 25 of 40 settings".
                int sourceSettingCount = preset.Settings?.Count ?? 0;
                await ShowPresetMessage(
                    "Preset Imported",
                    $"Imported {appliedCount} of {sourceSettingCount} settings from '{preset.Name}' for {preset.GameDisplayName} into {SelectedGame.DisplayName}. Unsupported settings and values were skipped.");
            }

            return true;
        }
        catch
        {
            // Any exception, including a failed save, ends here. Some values may already be staged
            // in memory when it happens.
            await ShowPresetMessage("Restore Failed", "The saved preset could not be restored. Please try again.");
            return false;
        }
        finally
        {
            // Runs on every path: success, incompatible, or exception. Removing before adding
            // leaves exactly one subscription whether or not the earlier detach loop finished,
            // because removing a handler that is not attached does nothing.
            foreach (var setting in ConfigSettings)
            {
                setting.PropertyChanged -= Setting_PropertyChanged;
                setting.PropertyChanged += Setting_PropertyChanged;
            }
        }
    }

    public bool IsSavedPreset(string presetName)
    {
        // Looks the preset up under the selected game's name, which is null when no game is
        // selected.
        return _presetLibraryService.GetPreset(SelectedGame?.Name, presetName) is not null;
    }

    /// <summary>
    /// The dialog needs the main window's XamlRoot to show, so App.MainWindow.Content must already
    /// be loaded.
    /// </summary>
    private static async Task ShowPresetMessage(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = App.MainWindow.Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Returns null when the game is not eligible or when the sharing service throws. Otherwise
    /// returns the sharing service's result for all current settings.
    /// </summary>
    public async Task<string> SharePreset()
    {
        if (SelectedGame?.HasNorviVia != true)
        {
            return null;
        }

        try
        {
            // A game with no name is shared under the key "Unknown".
            var gameKey = SelectedGame.Name ?? "Unknown";
            return await _sharingService.SharePreset(ConfigSettings.ToList(), gameKey);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Does nothing unless the selected game passes the HasNorviVia check. Otherwise it hands this
    /// view model to the overlay window.
    /// </summary>
    private void ShowOverlay()
    {
        if (SelectedGame?.HasNorviVia != true)
        {
            return;
        }

        Views.OverlayWindow.ShowOrCreate(this);
    }

    /// <summary>
    /// Applies a share code to the current settings. Returns true once the import finished, even if
    /// no value was applied or no config path existed to save to. Returns false on bad input or any
    /// exception.
    /// </summary>
    public async Task<bool> ImportPreset(string code)
    {
        if (SelectedGame?.HasNorviVia != true || string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        try
        {
            // A code the sharing service cannot read throws here, before the handlers are
            // detached. The catch block allows for that.
            var importedSettings = await _sharingService.ImportPreset(code);

            foreach (var setting in ConfigSettings)
            {
                setting.PropertyChanged -= Setting_PropertyChanged;
            }

            // Snapshot taken after detaching and before any value changes, so the highlight loop
            // below sees only the changes made by this import.
            var oldValues = ConfigSettings.ToDictionary(s => s.Key, s => s.Value);
            foreach (var kvp in importedSettings)
            {
                // Keys match case-insensitively, and the first matching setting wins.
                var setting = ConfigSettings.FirstOrDefault(s => string.Equals(s.Key, kvp.Key, StringComparison.OrdinalIgnoreCase));
                if (setting == null)
                {
                    continue;
                }

                // When a setting has fixed options, the imported value must equal one of them
                // exactly, or it is skipped.
                if (setting.Options?.Length > 0 && !setting.Options.Contains(kvp.Value))
                {
                    continue;
                }

                if (setting.Type == "numeric")
                {
                    // Numbers must parse with the invariant culture and NumberStyles.Float, which
                    // has no thousands separators. "50.5" parses; "1,5" does not and is skipped.
                    if (!double.TryParse(kvp.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numericValue))
                    {
                        continue;
                    }

                    // Bounds are inclusive. With Min 0 and Max 100, the values 0 and 100 pass and
                    // 150 is skipped. Settings that are not numeric and have no options accept any
                    // value.
                    if (setting.Min.HasValue && numericValue < setting.Min.Value)
                    {
                        continue;
                    }

                    if (setting.Max.HasValue && numericValue > setting.Max.Value)
                    {
                        continue;
                    }
                }

                // The handler is detached, so this assignment does not save. The single save
                // follows after the loop.
                setting.Value = kvp.Value;
            }

            var configPath = SelectedGame.GetConfigPath();
            if (configPath != null)
            {
                await _configService.SaveConfig(configPath, ConfigSettings.ToList());
            }

            foreach (var setting in ConfigSettings)
            {
                // Only settings present in the snapshot whose value actually changed are
                // highlighted. Setting a value to what it already was does not highlight it.
                if (oldValues.TryGetValue(setting.Key, out var old) && old != setting.Value)
                {
                    setting.HighlightChange();
                }
            }

            foreach (var setting in ConfigSettings)
            {
                setting.PropertyChanged += Setting_PropertyChanged;
            }

            return true;
        }
        catch (Exception)
        {
            // Reattaches on failure so later edits keep saving. The import can throw before the
            // detach loop has run, so each handler is removed first and never held twice.
            foreach (var setting in ConfigSettings)
            {
                setting.PropertyChanged -= Setting_PropertyChanged;
                setting.PropertyChanged += Setting_PropertyChanged;
            }

            return false;
        }
    }

    /// <summary>
    /// Saves the whole config after each user edit of a setting's Value. It ignores other property
    /// changes and games that fail the HasNorviVia check. Bulk operations detach this handler so it
    /// does not run once per setting.
    /// </summary>
    private async void Setting_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "Value" || SelectedGame?.HasNorviVia != true)
        {
            return;
        }

        var changedSetting = sender as ConfigSetting;
        // The filtered category groups are rebuilt only while a search is active, so the filtered
        // view stays in step with the new value.
        if (!string.IsNullOrWhiteSpace(ConfigSearchText))
        {
            RebuildConfigCategoryGroups();
        }

        _configService.UpdatePerformanceCost(changedSetting);

        // The EnableKeybinds setting also drives the keybind indicators and the config watcher.
        // "on" is matched case-insensitively through ToLower.
        if (changedSetting?.Key == "EnableKeybinds")
        {
            UpdateKeybindIndicators(changedSetting.Value);

            if (changedSetting.Value?.ToLower() == "on")
            {
                StartConfigWatcher();
            }
            else
            {
                StopConfigWatcher();
            }
        }

        // With no config path, the change stays in memory only.
        var configPath = SelectedGame.GetConfigPath();
        if (configPath != null)
        {
            await _configService.SaveConfig(configPath, ConfigSettings.ToList());
        }
    }

    private void UpdateKeybindIndicators(string enableKeybindsValue)
    {
        foreach (var setting in ConfigSettings)
        {
            // Recomputes every setting's indicator from the EnableKeybinds value and that
            // setting's own Keybind.
            setting.ShowKeybindIndicator = KeybindIndicatorPolicy.ShouldShow(enableKeybindsValue, setting.Keybind);
        }
    }

    /// <summary>
    /// Handlers are detached before the mod service restores defaults. On success they are not
    /// reattached here; ForceLoadConfig runs instead. On failure they are reattached so later edits
    /// keep saving.
    /// </summary>
    private async Task RestoreDefaults()
    {
        if (SelectedGame?.HasNorviVia != true)
        {
            return;
        }

        foreach (var setting in ConfigSettings)
        {
            setting.PropertyChanged -= Setting_PropertyChanged;
        }

        if (await _modService.RestoreDefaults(SelectedGame))
        {
            ForceLoadConfig();
        }
        else
        {
            foreach (var setting in ConfigSettings)
            {
                setting.PropertyChanged += Setting_PropertyChanged;
            }
        }
    }

    private void OpenSettings()
    {
        // Expects the window content to be a MainPage; the direct cast throws otherwise.
        var mainPage = (MainPage)App.MainWindow.Content;
        mainPage.NavigateToSettings();
    }

    /// <summary>
    /// Asks for confirmation before uninstalling. The outer finally clears IsLoading on every path,
    /// including cancel. An exception from the dialog itself has no catch here and reaches the
    /// caller. Failures inside the mod service are shown through ErrorMessage instead.
    /// </summary>
    private async Task UninstallAddon(GameAddon addon)
    {
        try
        {
            // Close is the default button, so pressing Enter cancels instead of uninstalling.
            var confirmDialog = new ContentDialog
            {
                Title = $"Uninstall {addon.Name}",
                Content = $"Are you sure you want to uninstall '{addon.Name}'? This will remove the addon file from your Paks~mods folder.",
                PrimaryButtonText = "Uninstall",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            var result = await confirmDialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            IsLoading = true;

            try
            {
                await _modService.UninstallAddon(SelectedGame, addon);
                // Only the add-on object in the list is updated; the list is not reloaded after an
                // uninstall.
                addon.IsInstalled = false;
                addon.InstalledVersion = null;
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to uninstall the add-on: {ex.Message}";
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Rebuilds Addons for the selected game. For each configured add-on it works out whether it is
    /// installed (from the registry, else from .pak files) and what version the repository offers.
    /// Exceptions never leave this method.
    /// </summary>
    private async Task LoadAddonsAsync()
    {
        // Load generation. Each call takes a new number, and an older call stops adding once a
        // newer call has started. For example: call A takes 5, and while A awaits the repository
        // list, call B takes 6 and clears the list. A then sees 5 ≠ 6 and returns, so only B's
        // add-ons remain.
        var currentVersion = ++_addonLoadVersion;
        try
        {
            // The list is cleared before the first await, so it stays empty until the entries are
            // added.
            Addons.Clear();

            if (SelectedGame != null)
            {
                SelectedGame.HasAddonUpdateAvailable = false;
            }

            if (SelectedGame?.Config?.addons != null)
            {
                var modVersionService = new ModVersionService();
                var availableAddons = await modVersionService.GetAvailableAddonsAsync(SelectedGame.Name);

                foreach (var addon in SelectedGame.Config.addons)
                {
                    // Re-checked on each pass so a superseded load stops early.
                    if (currentVersion != _addonLoadVersion) return;

                    if (addon == null) continue;

                    var viewModelAddon = new GameAddon
                    {
                        Name = addon.Name,
                        FileName = addon.FileName,
                        Description = addon.Description,
                        IsInstalled = false
                    };

                    try
                    {
                        var persistenceService = new DataPersistenceService();
                        // The registry is read again for each add-on. A failure here only skips
                        // this source, and the filesystem check below still runs.
                        var registry = persistenceService.LoadData<Dictionary<string, List<InstallMetadata>>>("addon_registry.json");
                        if (registry.ContainsKey(SelectedGame.Name))
                        {
                            // Among the registry entries whose version matches this add-on's file
                            // name, the most recent install date wins.
                            var bestEntry = registry[SelectedGame.Name]
                                .Where(r => r.Version != null &&
                                           !string.IsNullOrEmpty(addon.FileName) &&
                                           ModVersionService.VersionMatchesAddon(r.Version, addon.FileName) == true)
                                .OrderByDescending(r => r.InstallDate)
                                .FirstOrDefault();

                            if (bestEntry != null)
                            {
                                viewModelAddon.IsInstalled = true;
                                // A version with no label from AddonVersionLabel is shown as
                                // "Unknown".
                                viewModelAddon.InstalledVersion = AddonVersionLabel.FromRegistryVersion(bestEntry.Version) ?? "Unknown";
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore registry errors, fallback to filesystem check
                    }

                    if (!viewModelAddon.IsInstalled)
                    {
                        try
                        {
                            var pakMods = GamePathService.GetPakModsPath(SelectedGame);
                            if (Directory.Exists(pakMods))
                            {
                                // Fallback check: any .pak file in the mods folder whose name
                                // contains the add-on's FileName, case-insensitively, counts as
                                // installed and is labelled "Manual". A null FileName throws
                                // inside the try and is ignored.
                                var installedFiles = Directory.GetFiles(pakMods, "*.pak");
                                var match = installedFiles.Where(f =>
                                    Path.GetFileName(f).Contains(addon.FileName, StringComparison.OrdinalIgnoreCase)).ToList();

                                if (match.Any())
                                {
                                    viewModelAddon.IsInstalled = true;
                                    viewModelAddon.InstalledVersion = "Manual";
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Ignore filesystem check errors
                        }
                    }

                    var matchingVersion = availableAddons.FirstOrDefault(a =>
                        ModVersionService.MatchesAddonName(a.FileName, SelectedGame.Name, addon.FileName) == true);

                    if (matchingVersion != null)
                    {
                        // Trailing dots are trimmed before the "v" prefix, so "1.2." becomes
                        // "v1.2".
                        viewModelAddon.AvailableVersion = "v" + matchingVersion.Version.TrimEnd('.');
                        viewModelAddon.DownloadUrl = matchingVersion.DownloadUrl;
                    }

                    // Prefer the latest repository addon description when the local config lacks one.
                    if (string.IsNullOrEmpty(viewModelAddon.Description))
                    {
                        // Uses the same match as the version lookup, so the description comes from
                        // the same repository entry.
                        var matchingManifestAddon = availableAddons.FirstOrDefault(a =>
                            ModVersionService.MatchesAddonName(a.FileName, SelectedGame.Name, addon.FileName) == true);
                        if (matchingManifestAddon != null && !string.IsNullOrEmpty(matchingManifestAddon.Description))
                        {
                            viewModelAddon.Description = matchingManifestAddon.Description;
                        }
                    }

                    // Final generation check before the add-on is added, so a superseded load adds
                    // nothing more.
                    if (currentVersion != _addonLoadVersion) return;

                    Addons.Add(viewModelAddon);
                }

                if (SelectedGame != null)
                {
                    // The game is flagged when any listed add-on reports a version mismatch.
                    SelectedGame.HasAddonUpdateAvailable = Addons.Any(a => a.HasVersionMismatch);

                    // An installed addon whose description requires the Ultimate ASI Loader triggers a notice.
                    var requiresUAL = Addons.FirstOrDefault(addon => addon.IsInstalled && UltimateAsiLoaderDetector.IsRequiredByAddonDescription(addon.Description));
                    if (requiresUAL != null)
                    {
                        // Only the first installed add-on that needs the loader triggers the
                        // notice.
                        QueueUltimateAsiLoaderNotice(SelectedGame, requiresUAL);
                    }
                }
            }
        }
        catch (Exception)
        {
            // Ensure LoadAddonsAsync never throws unhandled exceptions into the UI thread.
        }
    }

    /// <summary>
    /// Installs the ray reconstruction DLL while IsLoading is set, and reports failure through
    /// ErrorMessage.
    /// </summary>
    private async Task InstallRayReconstruction()
    {
        if (SelectedGame == null) return;

        IsLoading = true;

        try
        {
            await _modService.InstallRayReconstructionDll(SelectedGame);

            // Raised so that anything bound to ShowRayReconstructionButton is evaluated again
            // after the install.
            OnPropertyChanged(nameof(ShowRayReconstructionButton));
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to install ray reconstruction: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Does not update anything itself. It shows a banner that has no time-out, and only the
    /// banner's button starts the update. The method has no await and returns as soon as the banner
    /// is attached.
    /// </summary>
    private async Task UpdateUE4SS()
    {
        if (SelectedGame?.HasNorviVia != true)
        {
            return;
        }

        // Ask for confirmation via an in-app banner.
        var confirmBanner = new ActionBanner(new ActionBannerModel
        {
            Type = ActionBannerType.Info,
            Message = $"Update {NorviViaModelsAppNames.UE4SS} to the latest version? Your current {NorviViaModelsAppNames.UE4SS} files will be backed up.",
            ButtonContent = "Update",
            ButtonAction = async () =>
            {
                // The update itself runs in PerformUE4SSUpdateAsync.
                await Task.Yield();
                // The task is discarded, so the button action returns its status text without
                // waiting for the update to finish.
                _ = PerformUE4SSUpdateAsync();
                return $"{NorviViaModelsAppNames.UE4SS} update started";
            },
            DismissSeconds = 0  // user must explicitly confirm or ignore
        });

        // The banner attaches to the main window's content if that is a FrameworkElement, else to
        // this XamlRoot's content. If neither exists, nothing is shown but the log line is still
        // written.
        var parent = App.MainWindow.Content as FrameworkElement
                 ?? XamlRoot?.Content as FrameworkElement;
        if (parent != null)
        {
            confirmBanner.AttachTo(parent);
        }
        LogService.LogInfo("UpdateUE4SS confirmation banner shown");
    }

    /// <summary>
    /// Lets the user point a listed game at a chosen executable. The install root is inferred, the
    /// executable is validated, both are saved to the override files, the game's paths and platform
    /// are updated, and its components are checked again. Invalid choices show a dialog and save
    /// nothing; other exceptions go to ErrorMessage.
    /// </summary>
    private async Task OverrideGamePath(Game game)
    {
        if (game == null) return;

        try
        {
            // Allow any program file (.exe) so games whose engine .exe doesn't
            // have a -Win64-Shipping suffix can still be picked up.
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.ComputerFolder,
                FileTypeFilter = { ".exe" }
            };

            // A desktop WinUI picker must be tied to the window handle before it can open.
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            InitializeWithWindow.Initialize(picker, hwnd);
            var file = await picker.PickSingleFileAsync();
            if (file == null)
            {
                // User cancelled the picker
                return;
            }

            // Get the path from the selected file
            string selectedPath = file.Path;
            UnsupportedGameLayout layout = null;

            // For unsupported games, use the executable of the detected layout.
            if (UnsupportedGameLayout.IsUnsupportedGameKey(game.Name))
            {
                // For unsupported game keys, the detected layout supplies both the executable and
                // the root (its ProjectPath). This replaces the file the user picked.
                layout = UnsupportedGameLayout.Detect(selectedPath);
                selectedPath = layout.ExecutablePath;
            }

            // The platform comes from the final executable path, after any layout substitution.
            var manualPlatform = DetectManualGamePlatform(selectedPath);
            var gameDirectory = layout?.ProjectPath
                                ?? InferManualGameRoot(selectedPath, game.Config, manualPlatform);
            if (string.IsNullOrEmpty(gameDirectory) || !Directory.Exists(gameDirectory))
            {
                await ShowManualGameError(
                    "Invalid Game Executable",
                    "Could not determine the game installation root from the selected executable.");
                return;
            }

            var validatedExecutablePath = ValidateManualExecutable(gameDirectory, game.Config, manualPlatform, selectedPath);
            if (validatedExecutablePath == null)
            {
                await ShowManualGameError(
                    "Invalid Game Executable",
                    "The selected file is not a valid executable for this supported game.");
                return;
            }

            // Save the manual override
            var overrides = _dataService.LoadData<Dictionary<string, string>>("manual_games.json");
            // Overrides are keyed by the game's Name. A later override for the same game replaces
            // the earlier one.
            overrides[game.Name] = gameDirectory;

            _dataService.SaveData("manual_games.json", overrides);

            var executableOverrides = _dataService.LoadData<Dictionary<string, string>>("manual_game_executables.json");
            executableOverrides[game.Name] = validatedExecutablePath;
            _dataService.SaveData("manual_game_executables.json", executableOverrides);

            // Update the game object
            game.Path = gameDirectory;
            game.Platform = manualPlatform;
            game.CachedExecutablePath = validatedExecutablePath;
            // Cleared first so that a path from the old install cannot survive when the component
            // check below finds no UE4SS folder.
            game.CachedUE4SSPath = null;

            // For unsupported games, pin the new executable as the launch target.
            if (layout != null)
            {
                // Stored relative to the root. For example, root C:\G\Proj with executable
                // C:\G\Proj\Binaries\Win64\x.exe gives "Binaries\Win64\x.exe".
                game.Config.exe_path = Path.GetRelativePath(gameDirectory, validatedExecutablePath);
                game.Config.executable_name = Path.GetFileName(validatedExecutablePath);
            }

            var (hasPak, hasUE4SS, ue4ssParentPath) = _gameDetectionService.CheckNorviViaComponents(game, game.Name);
            game.UpdateNorviViaStatus(hasPak, hasUE4SS);

            // Update cached paths
            if (ue4ssParentPath != null)
            {
                // The cached path is the "ue4ss" folder under the parent that the component check
                // reports.
                game.CachedUE4SSPath = Path.Combine(ue4ssParentPath, "ue4ss");
            }

            // Find and replace the game in the list
            var index = Games.IndexOf(game);
            if (index >= 0)
            {
                // Putting the same object back at the same index raises collection change
                // notifications, so bound lists show the new path. The game is then selected
                // again.
                Games.RemoveAt(index);
                Games.Insert(index, game);

                // Update selected game
                SelectedGame = game;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to override the game path: {ex.Message}";
        }
    }

    /// <summary>
    /// Removes a game's manual path. Only when manual_games.json held an entry are the executable
    /// and engine override files cleaned up and the game list refreshed. Errors are ignored.
    /// </summary>
    private async Task RemoveManualOverride(Game game)
    {
        if (game == null) return;

        try
        {
            // Load current overrides
            var overrides = _dataService.LoadData<Dictionary<string, string>>("manual_games.json");

            // Remove this game's override
            if (overrides.Remove(game.Name))
            {
                // Save the updated overrides
                _dataService.SaveData("manual_games.json", overrides);

                var executableOverrides = _dataService.LoadData<Dictionary<string, string>>("manual_game_executables.json");
                // Each file is written back only if it actually held an entry for this game.
                if (executableOverrides.Remove(game.Name))
                    _dataService.SaveData("manual_game_executables.json", executableOverrides);
                var engineOverrides = _dataService.LoadData<Dictionary<string, int>>("manual_game_engines.json");
                if (engineOverrides.Remove(game.Name))
                    _dataService.SaveData("manual_game_engines.json", engineOverrides);

                // Refresh games list
                RefreshGames();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Routes a request to pick an executable for a game name. Unsupported games that are not
    /// listed go through the Add Custom Game flow. Listed games go through OverrideGamePath. A
    /// supported name that is not listed does nothing.
    /// </summary>
    private async Task SelectGameExe(string gameName)
    {
        // A manual override can repair a listed game whose original detection missed its install.
        var targetGame = Games.FirstOrDefault(g =>
            string.Equals(g.Name, gameName, StringComparison.OrdinalIgnoreCase));
        // A name with a supported layout keeps its plain override path, even when the listed
        // game's Name is an unsupported key.
        var supportedLayout = UnsupportedGameLayout.IsSupported(gameName);

        // Unsupported games go through the Add Custom Game flow instead of the plain
        // executable override. Supported third-party packages always retain their
        // original game identity.
        var needsCustomGameDialog =
            UnsupportedGameLayout.IsUnsupportedGameKey(gameName)
            || (targetGame != null
                && !supportedLayout
                && UnsupportedGameLayout.IsUnsupportedGameKey(targetGame.Name));
        if (needsCustomGameDialog)
        {
            if (targetGame != null)
            {
                // Paks~mods exists, but the executable has not been configured.
                await OverrideGamePath(targetGame);
                return;
            }

            try
            {
                // Cancelling the picker returns an empty path, and nothing changes. Errors in this
                // branch are ignored.
                var selectedPath = await PickManualGameExecutableAsync();
                if (string.IsNullOrEmpty(selectedPath))
                {
                    return;
                }

                await AddUnsupportedGameAsync(selectedPath);
            }
            catch
            {
            }
            return;
        }

        if (targetGame != null)
        {
            await OverrideGamePath(targetGame);
        }
    }

    /// <summary>
    /// Unlike SelectGameExe, failures here are shown in an error dialog.
    /// </summary>
    private async Task AddManualGame()
    {
        try
        {
            // Show the file picker first so the user can select their game's
            // executable upfront, then hand off to the Add Custom Game flow.
            var selectedPath = await PickManualGameExecutableAsync();
            if (string.IsNullOrEmpty(selectedPath))
            {
                // User cancelled the picker, no state changes.
                return;
            }

            await AddUnsupportedGameAsync(selectedPath);
        }
        catch (Exception ex)
        {
            await ShowManualGameError("Error", $"Failed to add game: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the chosen file's path, or null if the picker was cancelled. The picker starts in
    /// the Documents library, not the computer folder used by OverrideGamePath.
    /// </summary>
    private async Task<string> PickManualGameExecutableAsync()
    {
        // Accept any executable; the subsequent executable-specific resolver rejects
        // files that do not belong to the selected supported or unknown Unreal layout.
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            FileTypeFilter = { ".exe" }
        };

        // Get the current window's HWND by using WindowNative
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);

        // Initialize the file picker with the window handle (HWND)
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    /// <summary>
    /// Guesses the storefront from the executable path. Checks run in order and the first match
    /// wins, so Game Pass markers take priority. For example,
    /// D:\SteamLibrary\steamapps\common\Game\Game.exe gives "Steam", while an empty path or no
    /// match gives "Manual".
    /// </summary>
    private static string DetectManualGamePlatform(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return "Manual";
        }

        var gameDir = Path.GetDirectoryName(executablePath);
        // Besides path names, a MicrosoftGame.config or GameLaunchHelper.exe next to the
        // executable also marks Game Pass.
        if (executablePath.Contains("WindowsApps", StringComparison.OrdinalIgnoreCase)
            || executablePath.Contains("XboxGames", StringComparison.OrdinalIgnoreCase)
            || executablePath.Contains("Xbox Games", StringComparison.OrdinalIgnoreCase)
            || File.Exists(Path.Combine(gameDir ?? string.Empty, "MicrosoftGame.config"))
            || File.Exists(Path.Combine(gameDir ?? string.Empty, "GameLaunchHelper.exe")))
        {
            return "GamePass";
        }

        // Only the backslash form is matched, so a path written with forward slashes is not
        // detected as Steam.
        if (executablePath.Contains("steamapps\\common", StringComparison.OrdinalIgnoreCase))
        {
            return "Steam";
        }

        if (executablePath.Contains("Epic Games", StringComparison.OrdinalIgnoreCase))
        {
            return "Epic";
        }

        if (executablePath.Contains("GOG Galaxy", StringComparison.OrdinalIgnoreCase))
        {
            return "GOG";
        }

        if (executablePath.Contains("EA Games", StringComparison.OrdinalIgnoreCase))
        {
            return "EA";
        }

        if (executablePath.Contains("Ubisoft", StringComparison.OrdinalIgnoreCase))
        {
            return "Ubisoft";
        }

        return "Manual";
    }

    /// <summary>
    /// Builds resolver options from the picked executable and the game config, and returns the root
    /// that GameExecutableResolver infers. A null config leaves every config field null.
    /// </summary>
    private static string InferManualGameRoot(string executablePath, GameConfig config, string platform)
    {
        var options = new GameExecutableSearchOptions
        {
            ExplicitExecutablePath = executablePath,
            Platform = platform,
            ConfiguredExecutablePath = config?.exe_path,
            GamePassExecutablePath = config?.gamepass_exe_path,
            UnrealProjectPath = config?.ue_game_path,
            ExecutableDirectory = config?.executable_directory
        };

        return GameExecutableResolver.InferInstallRootFromExecutable(options);
    }

    /// <summary>
    /// Returns the executable path when the chosen file is accepted, otherwise null. The directory
    /// and file must exist, and unless install_root_only is set, the file must fit the configured
    /// layout or sit in an Unreal project. The resolver must then pick this same file.
    /// </summary>
    private static string ValidateManualExecutable(
        string gameDirectory,
        GameConfig config,
        string platform,
        string executablePath)
    {
        if (string.IsNullOrWhiteSpace(gameDirectory)
            || !Directory.Exists(gameDirectory)
            || string.IsNullOrWhiteSpace(executablePath)
            || !File.Exists(executablePath))
        {
            return null;
        }

        // A configured executable directory must resolve to an install root; otherwise the
        // selected executable must belong to an Unreal project.
        var hasConfiguredLayout = ExecutableDirectoryLayout.IsConfigured(config?.executable_directory);
        // When install_root_only is true, the layout check below is skipped and only the resolver
        // comparison applies.
        var hasExplicitExecutable = config?.install_root_only == true;
        if (!hasExplicitExecutable
            && (hasConfiguredLayout
                ? ExecutableDirectoryLayout.InferInstallRoot(executablePath, config.executable_directory) == null
                : string.IsNullOrEmpty(GameExecutableResolver.FindUnrealProjectPath(executablePath))))
        {
            return null;
        }

        // The resolver searches the install root using every hint from the config, and it may
        // choose a different executable than the one picked.
        var resolvedExecutable = GameExecutableResolver.Resolve(new GameExecutableSearchOptions
        {
            InstallRootPath = gameDirectory,
            ExplicitExecutablePath = executablePath,
            Platform = platform,
            ConfiguredExecutablePath = config?.exe_path,
            GamePassExecutablePath = config?.gamepass_exe_path,
            UnrealProjectPath = config?.ue_game_path,
            PreferredExecutableName = config?.executable_name,
            ExecutableDirectory = config?.executable_directory
        });

        // A null result is rejected.
        if (resolvedExecutable == null || !string.Equals(
            Path.GetFullPath(resolvedExecutable),
            Path.GetFullPath(executablePath),
            StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return resolvedExecutable;
    }

    /// <summary>
    /// Same dialog pattern as ShowPresetMessage; it also needs the main window's XamlRoot.
    /// </summary>
    private static async Task ShowManualGameError(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = App.MainWindow.Content.XamlRoot
        };

        await dialog.ShowAsync();
    }

    /// <summary>
    /// Skips add-ons without a download URL. After a successful download the whole add-on list is
    /// rebuilt, so installed state and versions come from the registry and the files.
    /// </summary>
    private async Task DownloadAddon(GameAddon addon)
    {
        if (string.IsNullOrEmpty(addon.DownloadUrl))
        {
            return;
        }

        IsLoading = true;

        try
        {
            await _modService.DownloadAddon(SelectedGame, addon);

            await LoadAddonsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to install the add-on: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Same as DownloadAddon except there is no URL check; the rebuild after install refreshes the
    /// list.
    /// </summary>
    private async Task InstallAddon(GameAddon addon)
    {
        IsLoading = true;

        try
        {
            await _modService.InstallAddon(SelectedGame, addon);

            await LoadAddonsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Failed to install the add-on: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Renders the config view to an image and reports the saved path or the failure in a dialog.
    /// Exceptions are shown in an error dialog, and IsLoading is cleared on every path.
    /// </summary>
    private async Task CaptureConfigScreenshot(FrameworkElement configElement, bool compact)
    {
        if (configElement == null)
        {
            return;
        }

        // Yields so the caller regains control before IsLoading is set and the capture starts.
        await Task.Yield();

        IsLoading = true;

        try
        {
            // Compact captures are 1400 wide and full ones 1600.
            var width = compact ? 1400 : 1600;
            // The game and engine configuration are passed to the capture; the third returned
            // value is not used.
            var (gameConfig, engineConfig, _) = GameSaveConfigService.LoadConfigurationFromGame(SelectedGame);

            (bool success, string imagePath) = await ViewShareService.CaptureConfigScreenshot(
                SelectedGame.DisplayName,
                ConfigSettings.ToList(),
                configElement,
                compact: compact,
                width: width,
                gameConfig: gameConfig,
                engineConfig: engineConfig
            );

            if (success)
            {
                var dialog = new ContentDialog
                {
                    Title = "Screenshot Saved",
                    Content = $"Your config screenshot has been saved to:\n{imagePath}",
                    CloseButtonText = "Close",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };

                await dialog.ShowAsync();
            }
            else
            {
                var dialog = new ContentDialog
                {
                    Title = "Screenshot Failed",
                    Content = "Failed to capture screenshot. Please try again.",
                    CloseButtonText = "Close",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };

                await dialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            var dialog = new ContentDialog
            {
                Title = "Error",
                Content = $"An error occurred: {ex.Message}",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            await dialog.ShowAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Exports the current settings to a spreadsheet. The service's message is shown either way,
    /// and only the dialog title shows whether it worked.
    /// </summary>
    private async Task ExportConfigTable()
    {
        IsLoading = true;

        try
        {
            (bool success, string message) = await ExportService.SettingsToXlsm(
                SelectedGame.Name,
                ConfigSettings.ToList()
            );

            var dialog = new ContentDialog
            {
                Title = success ? "Exported" : "Export Failed",
                Content = message,
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            var dialog = new ContentDialog
            {
                Title = "Error",
                Content = $"An error occurred: {ex.Message}",
                CloseButtonText = "Close",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            await dialog.ShowAsync();
        }
        finally
        {
            IsLoading = false;
        }
    }
}
