/*
 * Checks for updates to games, their add-ons, the app itself and UI categories, and tells the user
 * or the view model what it finds. The per-game check asks ModVersionService for each game's
 * newest mod version. It then compares the newest installed add-on record in addon_registry.json
 * with the published add-on archive to set a flag. The app checks come in two forms: an
 * interactive one that shows dialogs while IsLoading is set, and background ones that log failures
 * and pass results to the UI thread through the main window's dispatcher queue. The combined check
 * updates the manifests before it asks about game data and app versions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;
using MineTec.Services;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Walks the games in _allGames in order and awaits each lookup before starting the next,
        /// so one slow service call delays the rest; results are written straight onto the Game
        /// objects.
        /// </summary>
        private async Task CheckAllGamesForUpdatesAsync()
        {
            try
            {
                // One service instance is shared by all games in the loop.
                ModVersionService modVersionService = new ModVersionService();
                foreach (Game game in _allGames)
                {
                    try
                    {
                        // Passes the first configured filename prefix, or null when Config or the
                        // prefix list is missing or the list is empty.
                        string prefix = game.Config?.mod_filename_prefixes?.FirstOrDefault();
                        List<ModVersion> versions = await modVersionService.GetLast5VersionsAsync(game.Name, game.Platform, prefix);
                        // The first entry of the returned list is taken as the latest; an empty
                        // list leaves the game's AvailableVersion as it was.
                        ModVersion latestVersion = versions.FirstOrDefault();
                        if (latestVersion != null)
                        {
                            game.AvailableVersion = latestVersion.Version;
                        }

                        // Games without add-ons stop here, so their HasAddonUpdateAvailable is not
                        // written in this pass.
                        if (game.Config?.addons == null || game.Config.addons.Count <= 0)
                        {
                            continue;
                        }

                        List<ModVersion> availableAddons = await modVersionService.GetAvailableAddonsAsync(game.Name);
                        DataPersistenceService dataPersistenceService = new DataPersistenceService();
                        Dictionary<string, List<InstallMetadata>> registry = null;
                        try
                        {
                            // A failed registry load is ignored and registry stays null. Every
                            // installedLabel then stays null and the flag ends false.
                            registry = dataPersistenceService.LoadData<Dictionary<string, List<InstallMetadata>>>("addon_registry.json");
                        }
                        catch
                        {
                        }

                        bool hasAddonUpdate = false;
                        foreach (GameAddon addon in game.Config.addons)
                        {
                            // Add-ons without a file name cannot be matched against the registry
                            // or the published list, so they are skipped.
                            if (addon?.FileName == null)
                            {
                                continue;
                            }

                            string installedLabel = null;
                            if (registry != null && registry.ContainsKey(game.Name))
                            {
                                // Several records can share a file name; ordering by InstallDate
                                // descending picks the most recent install as the installed
                                // version.
                                InstallMetadata installMetadata = registry[game.Name].Where(m => m.GetEffectiveFileName() == addon.FileName).OrderByDescending(m => m.InstallDate)
                                    .FirstOrDefault();
                                if (installMetadata != null)
                                {
                                    installedLabel = AddonVersionLabel.FromRegistryVersion(installMetadata.Version);
                                }
                            }

                            // Only add-ons with a registry record are compared; the others never
                            // raise the flag.
                            if (installedLabel != null)
                            {
                                // The published archive is found by its file name, as the add-on
                                // list finds it.
                                ModVersion publishedAddon = availableAddons.FirstOrDefault(v => ModVersionService.MatchesAddonName(v.FileName, game.Name, addon.FileName));
                                if (publishedAddon != null)
                                {
                                    // Trailing dots are trimmed before the prefix is added, so a
                                    // published version "1.2." becomes "v1.2".
                                    string availableLabel = "v" + publishedAddon.Version.TrimEnd('.');
                                    // A temporary GameAddon is built only to reuse its
                                    // HasVersionMismatch comparison between the installed and
                                    // available labels.
                                    if (new GameAddon
                                    {
                                        IsInstalled = true,
                                        InstalledVersion = installedLabel,
                                        AvailableVersion = availableLabel
                                    }.HasVersionMismatch)
                                    {
                                        hasAddonUpdate = true;
                                        // One mismatching add-on is enough to set the flag, so the
                                        // remaining add-ons are not checked.
                                        break;
                                    }
                                }
                            }
                        }

                        game.HasAddonUpdateAvailable = hasAddonUpdate;
                    }
                    catch (Exception ex)
                    {
                        // A failure for one game is logged and the loop moves on to the next game.
                        Debug.WriteLine($"Error checking version for {game.Name}: {ex.Message}");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// User-triggered app update check. It shows the update dialog when a newer version comes
        /// back and a confirmation otherwise. If the check or a dialog throws, it shows a failure
        /// dialog instead.
        /// </summary>
        private async Task CheckForAppUpdateAsync()
        {
            IsLoading = true;
            try
            {
                try
                {
                    VersionInfo newVersion = await _updateService.CheckForAppUpdate();
                    if (newVersion != null)
                    {
                        await ShowUpdateAvailableDialog(newVersion);
                    }
                    else
                    {
                        // Dialogs are attached to the main window's XamlRoot so they can be shown
                        // in that window.
                        ContentDialog noUpdatesDialog = new ContentDialog
                        {
                            Title = "No Updates",
                            Content = "You are running the latest version.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await noUpdatesDialog.ShowAsync();
                    }
                }
                catch
                {
                    ContentDialog failedDialog = new ContentDialog
                    {
                        Title = "Update Check Failed",
                        Content = "Unable to check for updates. Please try again later.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await failedDialog.ShowAsync();
                }
            }
            finally
            {
                // Reset in finally so the loading indicator clears even when a dialog throws.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Silent variant with no dialogs; errors only go to the debug log.
        /// </summary>
        private async Task CheckForAppUpdateInBackgroundAsync()
        {
            try
            {
                VersionInfo newVersion = await _updateService.CheckForAppUpdate();
                if (newVersion != null)
                {
                    // The handler is queued onto the main window's dispatcher so it runs on the UI
                    // thread; if the window or queue is null, the found version is dropped.
                    App.MainWindow?.DispatcherQueue?.TryEnqueue(() => OnBackgroundAppUpdateFound(newVersion));
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Background update check failed: " + ex.Message);
            }
        }

        private async Task CheckForUiCategoriesUpdateInBackgroundAsync()
        {
            try
            {
                // Categories are downloaded only when the check reports an update, and reloaded
                // only when that download returns true.
                if (await _updateService.CheckForUiCategoriesUpdate())
                {
                    if (await _updateService.UpdateUiCategories())
                    {
                        _configService.ReloadCategories();
                        // The reload runs on the current thread, while the notification is queued
                        // to the UI thread.
                        App.MainWindow?.DispatcherQueue?.TryEnqueue(OnCategoriesReloaded);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("UI categories background check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Full manual check. The manifests are refreshed first so the game data and app checks
        /// below use them.
        /// </summary>
        private async Task CheckForAllUpdatesAsync()
        {
            IsLoading = true;
            try
            {
                try
                {
                    await _updateService.UpdateManifests();
                    bool gameDataUpdateAvailable = await _updateService.CheckForGameDataUpdate();
                    VersionInfo newVersion = await _updateService.CheckForAppUpdate();
                    if (newVersion != null)
                    {
                        // An app update takes precedence: after its dialog the method returns, so
                        // there is no game data prompt or version reload, though finally still
                        // clears IsLoading.
                        await ShowUpdateAvailableDialog(newVersion);
                        return;
                    }

                    if (gameDataUpdateAvailable)
                    {
                        ContentDialog confirmDialog = new ContentDialog
                        {
                            Title = "Game Data Update Available",
                            Content = "A new version of game data is available. Would you like to update?",
                            PrimaryButtonText = "Update",
                            CloseButtonText = "Cancel",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        if (await confirmDialog.ShowAsync() == ContentDialogResult.Primary)
                        {
                            // A false result from UpdateGameData ends quietly with no dialog.
                            if (await _updateService.UpdateGameData())
                            {
                                // Games are refreshed before the success dialog so the list behind
                                // it shows the new data.
                                RefreshGames();
                                ContentDialog completeDialog = new ContentDialog
                                {
                                    Title = "Update Complete",
                                    Content = "Game data has been updated successfully.",
                                    CloseButtonText = "OK",
                                    XamlRoot = App.MainWindow.Content.XamlRoot
                                };
                                await completeDialog.ShowAsync();
                            }
                        }
                    }
                    else if (newVersion == null)
                    {
                        ContentDialog noUpdatesDialog = new ContentDialog
                        {
                            Title = "No Updates",
                            Content = "Everything is up to date.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await noUpdatesDialog.ShowAsync();
                    }

                    if (SelectedGame != null)
                    {
                        // Reloads the selected game's versions after the checks, whether the user
                        // accepted or cancelled the game data update.
                        await LoadAvailableVersions();
                    }
                }
                catch
                {
                    ContentDialog failedDialog = new ContentDialog
                    {
                        Title = "Update Check Failed",
                        Content = "Unable to check for updates. Please try again later.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await failedDialog.ShowAsync();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
