/*
 * Handles removing the selected game's mod or an add-on, showing its changelog, and updating UE4SS
 * for it. Each action checks the selected game's state before doing anything, and all dialogs are
 * ContentDialogs attached to the main window's XamlRoot. The two uninstall actions set IsLoading
 * for the service call and clear it in finally. After a successful mod uninstall, the code
 * re-detects the remaining components and raises change notifications so bound controls update.
 * The UE4SS update runs the download on a thread-pool task while a cancellable, throttled progress
 * dialog stays open.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using MineTec.Models;
using MineTec.Services;
using WinRT.Interop;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // ── Uninstall ────────────────────────────────────────────

        public async Task UninstallModAsync()
        {
            // With no game selected it returns without touching IsLoading or showing any dialog.
            if (SelectedGame == null) return;
            IsLoading = true;
            try
            {
                bool success = await _modService.UninstallMod(SelectedGame);
                if (success)
                {
                    // Re-detects which components are still on disk after removal, discarding the
                    // third tuple value. The pak and UE4SS flags then drive the game's status
                    // update.
                    var (hasPak, hasUE4SS, _) = _gameDetectionService.CheckNorviViaComponents(
                        SelectedGame, SelectedGame.Name);
                    SelectedGame.UpdateNorviViaStatus(hasPak, hasUE4SS);
                    // Raising these names makes bindings re-read state that depends on the updated
                    // status; otherwise buttons such as install and update would keep their
                    // pre-uninstall values.
                    OnPropertyChanged(nameof(SelectedGame));
                    OnPropertyChanged(nameof(CanInstall));
                    OnPropertyChanged(nameof(CanUpdate));
                    OnPropertyChanged(nameof(ShowConfig));
                    // The config entries belonged to the removed mod, so they are dropped.
                    ConfigSettings.Clear();
                }
                else
                {
                    // This dialog is for a false return from the service; thrown exceptions go to
                    // the catch below instead.
                    var dialog = new ContentDialog
                    {
                        Title = "Uninstall Failed",
                        Content = "Failed to uninstall the mod. Some files may not have been removed.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await dialog.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from the service call and from the re-detection. IsLoading is
                // still cleared by finally.
                var dialog = new ContentDialog
                {
                    Title = "Uninstall Error",
                    Content = $"An error occurred during mod uninstallation: {ex.Message}",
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

        public async Task UninstallAddonAsync(GameAddon addon)
        {
            // A null add-on or no selected game ends the call before any confirmation is shown.
            if (addon == null || SelectedGame == null) return;

            var dialog = new ContentDialog
            {
                Title = "Uninstall Add-on",
                Content = $"Are you sure you want to uninstall '{addon.Name}'?",
                PrimaryButtonText = "Uninstall",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Any result other than the Uninstall button, including Cancel, returns before
            // IsLoading is set.
            if (result != ContentDialogResult.Primary)
                return;

            IsLoading = true;
            try
            {
                bool success = await _modService.UninstallAddon(SelectedGame, addon);

                if (success)
                {
                    // Reloads the list so the removed add-on disappears. It is awaited inside the
                    // try, so its failures also reach the error dialog.
                    await LoadAddonsAsync();
                }

                else
                {
                    var resultDialog = new ContentDialog
                    {
                        Title = "Uninstall Failed",
                        Content = "Failed to uninstall the add-on. Some files may not have been removed.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await resultDialog.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                var errorDialog = new ContentDialog
                {
                    Title = "Uninstall Error",
                    Content = $"An error occurred during add-on uninstallation: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await errorDialog.ShowAsync();
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ── Changelog ────────────────────────────────────────────

        public async Task ShowChangelog()
        {
            // Comparing to true treats a null SelectedGame the same as false.
            if (SelectedGame?.HasNorviVia != true) return;

            try
            {
                var configPath = SelectedGame.GetConfigPath();

                // With no config path the method ends without showing any dialog.
                if (configPath != null)
                {
                    var configDir = Path.GetDirectoryName(configPath);
                    // The changelog is looked up beside the config file; a config at
                    // C:\Game\Mod\settings.ini gives C:\Game\Mod\changelog.txt.
                    var changelogPath = Path.Combine(configDir, "changelog.txt");

                    if (File.Exists(changelogPath))
                    {
                        var changelogContent = await File.ReadAllTextAsync(changelogPath);
                        // The file text is rendered as markdown, and the transparent background
                        // lets the dialog's own background show through.
                        var markdown = new CommunityToolkit.WinUI.Controls.MarkdownTextBlock
                        {
                            Text = changelogContent,
                            Background = new SolidColorBrush(Colors.Transparent),
                            UseEmphasisExtras = true,
                            UseListExtras = true,
                            UseTaskLists = true
                        };

                        // The ScrollViewer caps the content at 500 pixels high, so a long
                        // changelog scrolls inside the dialog.
                        var dialog = new ContentDialog
                        {
                            Title = "Ultra+ Changelog",
                            Content = new ScrollViewer
                            {
                                Content = markdown,
                                MaxHeight = 500
                            },
                            CloseButtonText = "Close",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await dialog.ShowAsync();
                    }
                    else
                    {
                        var dialog = new ContentDialog
                        {
                            Title = "Changelog Not Found",
                            Content = "No changelog.txt file found in the config directory.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await dialog.ShowAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Read failures and markdown setup failures both end up here.
                var dialog = new ContentDialog
                {
                    Title = "Error",
                    Content = $"Failed to read changelog: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        // ── Update UE4SS ─────────────────────────────────────────

        public async Task UpdateUE4SSAsync()
        {
            // Only games detected with UE4SS get the update; a null selection also returns.
            if (SelectedGame?.HasNorviViaUE4SS != true) return;

            var confirm = new ContentDialog
            {
                Title = "Update UE4SS",
                Content = "This updates UE4SS.dll for this game with the latest experimental build. \n\nThis has not been verified to work with every game. It may improve mod stability. An option to update all games is available on the settings page. To revert, simply install the latest U+ version again.\n\nContinue? ",
                PrimaryButtonText = "Update",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            // This token is shared by the progress dialog's Cancel button and the service call.
            var cts = new System.Threading.CancellationTokenSource();

            // The bar starts indeterminate because the download size is unknown until the first
            // report with a total arrives.
            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Width = 300,
                IsIndeterminate = true
            };

            var statusText = new TextBlock
            {
                Text = "Fetching latest UE4SS build...",
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var contentPanel = new StackPanel();
            contentPanel.Children.Add(progressBar);
            contentPanel.Children.Add(statusText);

            var progressDialog = new ContentDialog
            {
                Title = "Updating UE4SS",
                Content = contentPanel,
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            // Cancel both closes the dialog and signals the token, which the service call is
            // expected to observe.
            progressDialog.CloseButtonClick += (_, _) => cts.Cancel();

            // The progress callback captures and updates this value to throttle UI refreshes.
            // MinValue lets the first report through.
            DateTime lastUIUpdate = DateTime.MinValue;

            // Progress<T> captures the synchronization context it is created on, here the UI
            // thread. Reports from the background task are therefore posted back, and the controls
            // can be touched safely.
            var throttledProgress = new Progress<(long downloaded, long total)>(p =>
            {
                var now = DateTime.UtcNow;
                // Reports arriving within 100 ms of the last shown one are dropped; reports at 0,
                // 40 and 120 ms show only the first and the last.
                if ((now - lastUIUpdate).TotalMilliseconds < 100) return;
                lastUIUpdate = now;

                // A total of zero or less means the size is unknown, so the bar goes back to
                // indeterminate.
                if (p.total > 0)
                {
                    progressBar.IsIndeterminate = false;
                    // The value is a percentage: 25 MB of 100 MB gives 25.
                    progressBar.Value = (double)p.downloaded / p.total * 100;
                    // Integer division truncates to whole megabytes, so 1.5 MB shows as 1.
                    statusText.Text = $"Downloading... {p.downloaded / (1024 * 1024)} / {p.total / (1024 * 1024)} MB";
                }
                else
                {
                    progressBar.IsIndeterminate = true;
                    statusText.Text = "Downloading...";
                }
            });

            // The dialog task is discarded on purpose; awaiting it would block until the dialog
            // closed. This way the update starts while the dialog is open.
            _ = progressDialog.ShowAsync();

            UE4SSUpdateResult result;
            try
            {
                // The lambda uses this local rather than reading SelectedGame from the worker
                // thread.
                var game = SelectedGame;
                result = await Task.Run(async () =>
                    await _modService.UpdateGameUE4SS(game, throttledProgress, cts.Token));
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes the dialog and returns with no result dialog.
                progressDialog.Hide();
                return;
            }
            catch (Exception ex)
            {
                progressDialog.Hide();
                // Other exceptions become a failed result, so they share the result dialog below.
                result = new UE4SSUpdateResult { Success = false, Message = ex.Message };
            }

            // On the exception path this is a second Hide after the one in the catch.
            progressDialog.Hide();

            // The success text reads SelectedGame as it is now, not the local captured before the
            // update.
            var dialog = new ContentDialog
            {
                Title = result.Success ? "UE4SS Updated" : "Update Failed",
                Content = result.Success
                    ? $"UE4SS was updated successfully for {SelectedGame.DisplayName}."
                    : $"Could not update UE4SS: {result.Message}",
                CloseButtonText = "OK",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            await dialog.ShowAsync();
        }
    }
}
