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
        /// Checks every game against its latest published mod version and flags games whose
        /// installed add-ons differ from the published ones. Any error escaping the loop is
        /// swallowed, so this never faults its caller.
        /// </summary>
        private async Task CheckAllGamesForUpdatesAsync()
        {
            try
            {
                ModVersionService modVersionService = new ModVersionService();
                foreach (Game game in _allGames)
                {
                    // Each game has its own try block, so one game that fails to resolve only logs
                    // and the loop moves on to the rest.
                    try
                    {
                        // Only the first configured filename prefix is passed; a game with no
                        // config or no prefixes passes null.
                        string prefix = game.Config?.mod_filename_prefixes?.FirstOrDefault();
                        List<ModVersion> versions = await modVersionService.GetLast5VersionsAsync(game.Name, game.Platform, prefix);
                        // The first entry is taken as the newest. When the list is empty,
                        // AvailableVersion keeps its previous value rather than being cleared.
                        ModVersion modVersion = versions.FirstOrDefault();
                        if (modVersion != null)
                        {
                            game.AvailableVersion = modVersion.Version;
                        }

                        // Games with no configured add-ons skip the add-on check, so their
                        // HasAddonUpdateAvailable is never touched here.
                        if (game.Config?.addons == null || game.Config.addons.Count <= 0)
                        {
                            continue;
                        }

                        List<ModVersion> result = await modVersionService.GetAvailableAddonsAsync(game.Name);
                        DataPersistenceService dataPersistenceService = new DataPersistenceService();
                        Dictionary<string, List<InstallMetadata>> dictionary = null;
                        // An unreadable registry is treated like a missing one. Every add-on then
                        // has no installed label and none is flagged.
                        try
                        {
                            dictionary = dataPersistenceService.LoadData<Dictionary<string, List<InstallMetadata>>>("addon_registry.json");
                        }
                        catch
                        {
                        }

                        bool flag = false;
                        foreach (GameAddon item in game.Config.addons)
                        {
                            if (item?.FileName == null)
                            {
                                continue;
                            }

                            // Stays null when the game has no registry entry or no record matches,
                            // and then the add-on is skipped.
                            string text = null;
                            if (dictionary != null && dictionary.ContainsKey(game.Name))
                            {
                                // When the same file was installed more than once, the record with
                                // the latest InstallDate is used.
                                InstallMetadata installMetadata = dictionary[game.Name].Where((InstallMetadata m) => m.GetEffectiveFileName() == item.FileName).OrderByDescending((InstallMetadata a) => a.InstallDate)
                                    .FirstOrDefault();
                                if (installMetadata != null)
                                {
                                    text = AddonVersionLabel.FromRegistryVersion(installMetadata.Version);
                                }
                            }

                            if (text != null)
                            {
                                // The published archive is found by its file name, as the add-on
                                // list finds it.
                                ModVersion modVersion2 = result.FirstOrDefault((ModVersion v) => ModVersionService.MatchesAddonName(v.FileName, game.Name, item.FileName));
                                if (modVersion2 != null)
                                {
                                    string text2 = "v" + modVersion2.Version.TrimEnd('.');
                                    // A throwaway GameAddon reuses its HasVersionMismatch rule to
                                    // compare the installed label with the "v"-prefixed published
                                    // one.
                                    if (new GameAddon
                                    {
                                        IsInstalled = true,
                                        InstalledVersion = text,
                                        AvailableVersion = text2
                                    }.HasVersionMismatch)
                                    {
                                        flag = true;
                                        // One mismatch is enough to set the flag, so the remaining
                                        // add-ons are not checked.
                                        break;
                                    }
                                }
                            }
                        }

                        game.HasAddonUpdateAvailable = flag;
                    }
                    catch (Exception ex2)
                    {
                        Debug.WriteLine($"Error checking version for {game.Name}: {ex2.Message}");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// User-triggered check for a new app version. It always shows a dialog: the update prompt,
        /// "no updates", or a failure notice.
        /// </summary>
        private async Task CheckForAppUpdateAsync()
        {
            IsLoading = true;
            try
            {
                try
                {
                    VersionInfo result = await _updateService.CheckForAppUpdate();
                    if (result != null)
                    {
                        await ShowUpdateAvailableDialog(result);
                    }
                    else
                    {
                        ContentDialog contentDialog = new ContentDialog
                        {
                            Title = "No Updates",
                            Content = "You are running the latest version.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await contentDialog.ShowAsync();
                    }
                }
                catch
                {
                    ContentDialog contentDialog2 = new ContentDialog
                    {
                        Title = "Update Check Failed",
                        Content = "Unable to check for updates. Please try again later.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await contentDialog2.ShowAsync();
                }
            }
            finally
            {
                // Runs whether the check succeeds or fails, so the loading state is never left on.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Silent variant with no dialog on success or failure. The callback is queued onto the
        /// window's dispatcher because this continuation may run off the UI thread. If there is no
        /// window, the result is dropped.
        /// </summary>
        private async Task CheckForAppUpdateInBackgroundAsync()
        {
            try
            {
                VersionInfo newVersion = await _updateService.CheckForAppUpdate();
                if (newVersion != null)
                {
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
                // Categories are downloaded only when a newer set exists. They are reloaded only
                // after a successful download, and the view is notified only after that reload.
                if (await _updateService.CheckForUiCategoriesUpdate())
                {
                    if (await _updateService.UpdateUiCategories())
                    {
                        _configService.ReloadCategories();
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
        /// Refreshes the manifests first, because the game-data and app checks that follow read
        /// from them.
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
                    VersionInfo result = await _updateService.CheckForAppUpdate();
                    // An app update takes precedence: its dialog is shown and the method returns,
                    // so a pending game-data update is not offered in the same run, and the
                    // version list is not reloaded.
                    if (result != null)
                    {
                        await ShowUpdateAvailableDialog(result);
                        return;
                    }

                    if (gameDataUpdateAvailable)
                    {
                        ContentDialog contentDialog = new ContentDialog
                        {
                            Title = "Game Data Update Available",
                            Content = "A new version of game data is available. Would you like to update?",
                            PrimaryButtonText = "Update",
                            CloseButtonText = "Cancel",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        if (await contentDialog.ShowAsync() == ContentDialogResult.Primary)
                        {
                            // Games are refreshed and the completion dialog shown only when the
                            // update reports success. A false result, or a cancel, closes quietly.
                            if (await _updateService.UpdateGameData())
                            {
                                RefreshGames();
                                ContentDialog contentDialog2 = new ContentDialog
                                {
                                    Title = "Update Complete",
                                    Content = "Game data has been updated successfully.",
                                    CloseButtonText = "OK",
                                    XamlRoot = App.MainWindow.Content.XamlRoot
                                };
                                await contentDialog2.ShowAsync();
                            }
                        }
                    }
                    else if (result == null)
                    {
                        ContentDialog contentDialog3 = new ContentDialog
                        {
                            Title = "No Updates",
                            Content = "Everything is up to date.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await contentDialog3.ShowAsync();
                    }

                    // Reloads the selected game's version list, since the manifests may have
                    // changed.
                    if (SelectedGame != null)
                    {
                        await LoadAvailableVersions();
                    }
                }
                catch
                {
                    ContentDialog contentDialog4 = new ContentDialog
                    {
                        Title = "Update Check Failed",
                        Content = "Unable to check for updates. Please try again later.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await contentDialog4.ShowAsync();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
