/*
 * Handles the user-facing actions for deleting presets, showing the configuration table,
 * installing add-ons and downloading app updates, plus a background refresh of setting-name
 * overrides. Each action checks the selected game, then calls the matching service (update,
 * config, preset library or mod). Results come back to the user through dialogs attached to the
 * main window's XamlRoot. The download actions set IsLoading for their whole duration and clear it
 * in a finally block.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.System;
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Converters;
using MineTec.Models;
using MineTec.Services;
using MineTec.Views;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The update runs only when the check reports a newer file, and the overrides are reloaded
        /// only when the update also succeeds. Any exception is swallowed, so a caller never sees a
        /// failure from this background task.
        /// </summary>
        private async Task CheckForNameOverridesUpdateAsync()
        {
            System.Diagnostics.Debug.WriteLine("[MainViewModel] Official update: checking GameNameOverrides.txt (silent)...");
            try
            {
                if (!await _updateService.CheckForNameOverridesUpdate())
                {
                    System.Diagnostics.Debug.WriteLine("[MainViewModel] Official update: GameNameOverrides.txt already up to date or download failed");
                    return;
                }
                if (!await _updateService.UpdateNameOverrides())
                    return;
                _configService.ReloadSettingNameOverrides();
                // The notifications are queued on the main window's dispatcher so that the
                // bindings for the left and right setting lists and the effective count read the
                // new names again. If the window or its queue is null, the overrides are still
                // reloaded but no notification is raised.
                App.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
                {
                    OnPropertyChanged(nameof(LeftConfigSettings));
                    OnPropertyChanged(nameof(RightConfigSettings));
                    OnPropertyChanged(nameof(EffectiveSettingCount));
                });
                System.Diagnostics.Debug.WriteLine("[MainViewModel] Official update: GameNameOverrides.txt reloaded silently");
            }
            catch
            {
                // Silently fail - this is a non-critical background task
            }
        }

        /// <summary>
        /// Nothing happens unless the selected game has NorviVia and a preset name was given. A
        /// preset stored in the library takes priority: it goes to DeleteSavedPreset, and the
        /// game's config file is not touched.
        /// </summary>
        public async Task DeletePreset(string presetName)
        {
            if (SelectedGame?.HasNorviVia != true || string.IsNullOrEmpty(presetName))
                return;

            var storedPreset = _presetLibraryService.GetPreset(SelectedGame.Name, presetName);
            if (storedPreset != null)
            {
                await DeleteSavedPreset(storedPreset);
                return;
            }

            var configPath = SelectedGame.GetConfigPath();
            if (configPath == null)
                return;

            // Presets that the config service does not report as custom are refused with an
            // information dialog, and no confirmation is asked.
            if (!_configService.IsCustomPreset(configPath, presetName, SelectedGame))
            {
                var dialog = new ContentDialog
                {
                    Title = "Cannot Delete",
                    Content = "Only custom presets can be deleted. NorviVia presets are protected.",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
                return;
            }

            var confirmDialog = new ContentDialog
            {
                Title = "Delete Preset",
                Content = $"Are you sure you want to delete preset '{presetName}'?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };
            var result = await confirmDialog.ShowAsync();

            // Only the Delete button continues; Cancel or closing the dialog leaves the preset in
            // place. The preset list is reloaded only when the config service reports a successful
            // deletion.
            if (result == ContentDialogResult.Primary)
            {
                if (_configService.DeletePreset(configPath, presetName, SelectedGame))
                {
                    LoadPresets(configPath);
                }
            }
        }

        /// <summary>
        /// Returns true only when the user confirms and the library reports the preset deleted; a
        /// null preset or a cancel returns false without changing anything.
        /// </summary>
        public async Task<bool> DeleteSavedPreset(SavedGamePreset? preset)
        {
            if (preset == null)
                return false;

            var dialog = new ContentDialog
            {
                Title = "Delete Saved Preset",
                Content = $"Permanently delete '{preset.Name}' from the saved preset library for {preset.GameDisplayName}?",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return false;

            var deleted = _presetLibraryService.DeletePreset(preset.GameKey, preset.Name);
            if (deleted)
            {
                // Hotkeys are refreshed after any successful deletion, even when no game is
                // selected.
                MainWindow.RefreshPresetHotkeys();
            }

            // With no selected game or no config path, the visible preset list is not refreshed,
            // but the library deletion still stands.
            var configPath = SelectedGame?.GetConfigPath();
            if (deleted && configPath != null)
            {
                RefreshPresetList(configPath);
            }

            return deleted;
        }

        /// <summary>
        /// Needs a NorviVia game with at least one setting loaded. Any exception while building the
        /// HTML or preparing the window is shown as a WebView2 dialog that includes the exception
        /// message.
        /// </summary>
        public async Task ShowConfigTableAsync()
        {
            if (SelectedGame?.HasNorviVia != true || !ConfigSettings.Any())
                return;

            try
            {
                var htmlContent = GenerateConfigHtmlTable();
                // The title and HTML are set before Activate, so the window shows the current
                // game's table when it comes to the front.
                var configWindow = ConfigTableWindow.GetOrCreate();
                configWindow.Title = $"{SelectedGame.DisplayName} - Configuration";
                configWindow.LoadHtml(htmlContent);
                configWindow.Activate();
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "WebView2 Not Available",
                    Content = $"WebView2 Runtime is required for this feature. Please install it from:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703 : {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }


        /// <summary>
        /// IsLoading stays true for the whole install and is reset in finally, even after an error.
        /// The add-on list is reloaded only on success; a false result from the service shows no
        /// message.
        /// </summary>
        public async Task DownloadAddonAsync(GameAddon addon)
        {
            if (SelectedGame == null || addon == null) return;
            IsLoading = true;
            try
            {
                var success = await _modService.InstallAddonFromS3(SelectedGame, addon.Name);
                if (success)
                {
                    await LoadAddonsAsync();
                }
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Add-on Download Error",
                    Content = $"An error occurred during add-on download: {ex.Message}",
                    CloseButtonText = "OK",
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
        /// The installer is saved under a fixed file name in the user's temp folder. There is no
        /// catch block, so any exception reaches the caller once finally has reset IsLoading.
        /// </summary>
        public async Task DownloadUpdateAsync(VersionInfo version)
        {
            IsLoading = true;
            try
            {
                var installerPath = Path.Combine(Path.GetTempPath(), "MineTec2-Setup.exe");
                var success = await _updateService.DownloadInstaller(version.InstallerUrl, installerPath);

                if (success)
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Download Complete",
                        Content = "The installer has been downloaded. The application will now close to begin installation.",
                        PrimaryButtonText = "Install Now",
                        CloseButtonText = "Cancel",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };

                    var result = await dialog.ShowAsync();
                    // The installer is launched before the main window closes, so the app exits
                    // only after installation has started. On Cancel the downloaded file is left
                    // in the temp folder.
                    if (result == ContentDialogResult.Primary)
                    {
                        _updateService.LaunchInstaller(installerPath);
                        App.MainWindow.Close();
                    }
                }
                else
                {
                    var dialog = new ContentDialog
                    {
                        Title = "Download Failed",
                        Content = "Failed to download the installer. Please try again later.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await dialog.ShowAsync();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
