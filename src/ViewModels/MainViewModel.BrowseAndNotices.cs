/*
 * Presents modal dialogs for the main view model: game-detection errors, path-problem summaries,
 * update offers, addon removal, and the flow for adding a game by hand. The manual flow is the
 * longest path. It shows guidance, lets the user pick an .exe, matches the requested name against
 * the supported-game table, and derives the platform, root folder and executable. It then rejects
 * duplicates and builds a Game, which it writes into two JSON maps keyed by the table key. Finally
 * it refreshes the list and selects the new entry. Every dialog is attached to the main window's
 * XamlRoot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MineTec.Models;
using MineTec.Services;
using Microsoft.UI.Xaml;
using Windows.Storage;
using WinRT.Interop;
using MineTec.Data;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Because this method is async void there is no Task to carry an exception back to a
        /// caller, so any failure, including one from showing the dialog, is caught and dropped
        /// inside it.
        /// </summary>
        private async void ShowGameDetectionErrorAsync(string errorMessage)
        {
            try
            {
                // A ContentDialog must be given a XamlRoot to display, so nothing is shown while
                // the main window or its content is not yet available.
                if (App.MainWindow?.Content?.XamlRoot == null) return;
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Game Detection Error",
                    Content = $"An error occurred while detecting games: {errorMessage}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
        }

        private async Task ShowPathValidationSummary()
        {
            // Returns silently when there are no path issues to report or no window to host the
            // dialog; PathIssuesSummary supplies the per-game text placed above the fixed
            // explanation.
            if (!HasPathIssues || App.MainWindow?.Content?.XamlRoot == null) return;
            try
            {
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Path Detection Issues",
                    Content = $"{PathIssuesSummary}\n\n" +
                             "These games may not appear in the list or may not work correctly. " +
                             "This can happen when game folders use symlinks or junctions that point to invalid locations.",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
        }
        public async Task BrowseForManualGame(string gameName)
        {
            // The guidance is awaited before the picker opens, so the user has to dismiss it
            // first; it sits outside the try block, so an exception it raises reaches the caller
            // instead of the error dialog below.
            await _guidanceService.ShowManualGameGuidanceAsync();

            try
            {
                var openPicker = new Windows.Storage.Pickers.FileOpenPicker();
                openPicker.FileTypeFilter.Add(".exe");
                openPicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder;
                // In a desktop WinUI app the picker has to be bound to the owning window's handle
                // before use, or PickSingleFileAsync fails.
                var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
                InitializeWithWindow.Initialize(openPicker, hwnd);
                var file = await openPicker.PickSingleFileAsync();
                // A null file means the user cancelled the picker, and the method ends without any
                // dialog.
                if (file != null)
                {
                    // The table is searched by its game_name value rather than its key; when
                    // nothing matches, FirstOrDefault yields a default pair whose Key is null,
                    // which sends control to the configuration-error branch.
                    var matchedGame = GameDatabase.SupportedGames
                        .FirstOrDefault(kvp => kvp.Value.game_name == gameName);

                    if (matchedGame.Key != null)
                    {
                        var selectedExePath = file.Path;
                        // The platform is inferred from the chosen path first because both the
                        // root-folder inference and the executable validation take it as input.
                        var inferredPlatform = DetectManualGamePlatform(selectedExePath);
                        var gameDir = InferManualGameRoot(selectedExePath, matchedGame.Value, inferredPlatform)!;
                        var executablePath = ValidateManualExecutable(gameDir, matchedGame.Value, inferredPlatform, selectedExePath);
                        // Both the inferred root and the validated executable must be present;
                        // either one missing ends the flow before anything is added or saved.
                        if (string.IsNullOrEmpty(gameDir) || executablePath == null)
                        {
                            await ShowManualGameError("Invalid Game Executable", $"The selected file is not a valid executable for '{gameName}'.");
                            return;
                        }

                        // Duplicates are detected by comparing the table key with each existing
                        // game's Name, so a game already in the list is not added twice.
                        if (_allGames.Any(g => g.Name == matchedGame.Key))
                        {
                            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                            {
                                Title = "Game Already Added",
                                Content = $"The game '{gameName}' is already in your games list.",
                                CloseButtonText = "OK",
                                XamlRoot = App.MainWindow.Content.XamlRoot
                            };

                            await dialog.ShowAsync();
                            return;
                        }

                        // The new game takes the full_name as its display name when one is set and
                        // falls back to the requested name; the thumbnail URI is built from the
                        // table key.
                        var newGame = new MineTec.Models.Game
                        {
                            Name = matchedGame.Key,
                            DisplayName = !string.IsNullOrEmpty(matchedGame.Value.full_name) ? matchedGame.Value.full_name : gameName,
                            Path = gameDir,
                            Platform = inferredPlatform,
                            IsInstalled = true,
                            HasNorviVia = false,
                            Config = matchedGame.Value,
                            ThumbnailPath = $"ms-appx:///Assets/Thumbnails/{matchedGame.Key}.jpg",
                            CachedExecutablePath = executablePath
                        };
                        // The entry is taken out of both the not-detected backing list and its
                        // bound collection, using the name the caller passed in.
                        _allNotDetectedGames.Remove(gameName);
                        NotDetectedGames.Remove(gameName);
                        var dataPersistence = new DataPersistenceService();
                        // Each JSON map is read, updated under the table key and written back. A
                        // second manual add for the same key overwrites the earlier folder and
                        // executable instead of adding a new entry.
                        var manualGames = dataPersistence.LoadData<Dictionary<string, string>>("manual_games.json");
                        manualGames[matchedGame.Key] = gameDir;
                        dataPersistence.SaveData("manual_games.json", manualGames);
                        var manualGameExecutables = dataPersistence.LoadData<Dictionary<string, string>>("manual_game_executables.json");
                        manualGameExecutables[matchedGame.Key] = executablePath;
                        dataPersistence.SaveData("manual_game_executables.json", manualGameExecutables);
                        // The list is rebuilt before selection so that the lookup by key can find
                        // the newly added game in _allGames.
                        RefreshGames();
                        SelectedGame = _allGames.FirstOrDefault(g => g.Name == matchedGame.Key);
                        var successDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                        {
                            Title = "Game Added Successfully",
                            Content = $"'{gameName}' has been added to your games list.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };

                        await successDialog.ShowAsync();
                    }
                    else
                    {
                        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                        {
                            Title = "Game Configuration Error",
                            Content = $"Could not find configuration for '{gameName}'. This game may not be supported.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };

                        await dialog.ShowAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in the try block ends up here, including one from the
                // picker or the persistence service, and its message is shown to the user.
                var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    Title = "Error Adding Game",
                    Content = $"An error occurred while adding the game: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };

                await dialog.ShowAsync();
            }
        }

        private static async Task ShowManualGameErrorAsync(string title, string message)
        {
            // A plain dialog with one OK button built from the given title and message. It is
            // static because it needs no instance state, only the main window's XamlRoot.
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            await dialog.ShowAsync();
        }
        private async Task ShowUpdateAvailableDialog(VersionInfo version)
        {
            var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };

            // The running assembly's version is shown next to the offered one so the user can
            // compare the two.
            var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var infoText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = $"Version {version.Version} is available ({version.InstallerSize / 1024.0 / 1024.0:F1} MB)\n" +
                       $"Current version: {currentVersion}",
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
            };
            panel.Children.Add(infoText);

            // The "What's New" header and the changelog are added only when the changelog text is
            // non-empty, so a release without notes shows just the version lines.
            if (!string.IsNullOrEmpty(version.Changelog))
            {
                var changelogHeader = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = "What's New:",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 4)
                };
                panel.Children.Add(changelogHeader);

                // The changelog is rendered as Markdown with emphasis, list and task-list
                // extensions, on a transparent background so it blends with the dialog.
                var markdownText = new CommunityToolkit.WinUI.Controls.MarkdownTextBlock
                {
                    Text = version.Changelog,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    UseEmphasisExtras = true,
                    UseListExtras = true,
                    UseTaskLists = true
                };

                // The rendered notes are wrapped in a scroll viewer capped at 300 pixels so a long
                // changelog cannot stretch the dialog off screen.
                var scrollViewer = new Microsoft.UI.Xaml.Controls.ScrollViewer
                {
                    Content = markdownText,
                    MaxHeight = 300,
                    Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8)
                };
                panel.Children.Add(scrollViewer);
            }

            var updateDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Update Available",
                Content = panel,
                PrimaryButtonText = "Download",
                CloseButtonText = "Later",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            var result = await updateDialog.ShowAsync();
            // Only the Download button leads to the download; Later, or dismissing the dialog any
            // other way, returns without action.
            if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

            await DownloadUpdateAsync(version);
        }

        /// <summary>
        /// The user is asked to confirm before anything else happens; the uninstallable check comes
        /// after confirmation, so the user learns the addon cannot be removed only after agreeing
        /// to remove it.
        /// </summary>
        private async Task RemoveAddon(GameAddon addon)
        {
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = "Remove Addon",
                Content = $"Are you sure you want to remove {addon.Name} from your {SelectedGame?.DisplayName}?",
                PrimaryButtonText = "Remove",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            var result = await dialog.ShowAsync();
            if (result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                if (!addon.CanBeUninstalled)
                {
                    await new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = "Cannot Uninstall",
                        Content = "This addon cannot be uninstalled",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    }.ShowAsync();
                    return;
                }

                // The mod service reports success as a boolean, and that result decides which
                // follow-up dialog is shown.
                var removeSuccessful = await _modService.UninstallAddon(SelectedGame, addon);
                
                if (removeSuccessful)
                {
                    await new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = "Removal Complete",
                        Content = $"{addon.Name} has been removed from your {SelectedGame?.DisplayName}",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    }.ShowAsync();
                    
                    // The addon list is reloaded only after a successful removal, once the user
                    // has closed the completion dialog, so the removed entry disappears from view.
                    await LoadAddonsAsync();
                }
                else
                {
                    await new Microsoft.UI.Xaml.Controls.ContentDialog
                    {
                        Title = "Removal Failed",
                        Content = $"Failed to remove {addon.Name}",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    }.ShowAsync();
                }
            }
        }
    }
}
