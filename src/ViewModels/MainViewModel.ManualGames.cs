/*
 * Adds a game from an executable the user picks. A known game is matched by the executable's file
 * name or, failing that, by the names of up to six enclosing folders; its install root and
 * executable are then checked before anything is stored. A pick that matches nothing goes to an
 * unsupported-game path, where the user chooses an Unreal Engine version. Both paths write entries
 * keyed by game name into JSON dictionaries, then add the game to _allGames, refilter and select
 * it, and duplicates or failures are reported through ContentDialogs on the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;
using MineTec.Services;

namespace MineTec.ViewModels
{
    /// <summary>
    /// ViewModel for the main application window
    /// </summary>
    public partial class MainViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private async Task AddManualGameAsync()
        {
            // The guidance call sits outside the try, so an exception from it is not turned into
            // one of the error dialogs below.
            await _guidanceService.ShowManualGameGuidanceAsync();
            try
            {
                var executablePath = await PickManualGameExecutableAsync();
                // A null path ends the method silently, with no dialog and nothing saved.
                if (executablePath is null)
                {
                    return;
                }

                // First, try to detect the platform from the selected executable.
                string platform = DetectManualGamePlatform(executablePath);

                var executableName = Path.GetFileNameWithoutExtension(executablePath);
                var match = _gameDetectionService.FindMatchingGameByName(executableName);
                if (match is null)
                {
                    var parent = Path.GetDirectoryName(executablePath);
                    // The search climbs one folder per pass, starting with the executable's own
                    // folder. For C:\Games\Foo\Binaries\Win64\Foo.exe it tries Win64, Binaries,
                    // Foo, Games and so on, and stops on a match, after six folders, or when no
                    // parent is left.
                    for (int depth = 0; depth < 6 && match is null && !string.IsNullOrEmpty(parent); depth++)
                    {
                        match = _gameDetectionService.FindMatchingGameByName(Path.GetFileName(parent));
                        parent = Path.GetDirectoryName(parent);
                    }
                }

                if (match is not null)
                {
                    var matchedConfig = match.Value.Value;
                    // With an executable_directory configured, the pick counts as outside the
                    // layout when no install root can be inferred from it. Without one, it counts
                    // as outside when no Unreal project path is found above it.
                    bool isOutsideKnownLayout = ExecutableDirectoryLayout.IsConfigured(matchedConfig.executable_directory)
                        ? ExecutableDirectoryLayout.InferInstallRoot(executablePath, matchedConfig.executable_directory) is null
                        : string.IsNullOrEmpty(GameExecutableResolver.FindUnrealProjectPath(executablePath));

                    if (matchedConfig.install_root_only && isOutsideKnownLayout)
                    {
                        var selectedLauncher = executablePath;
                        executablePath = await Task.Run(() =>
                        {
                            // When executable_directory ends in a separator, the search root is
                            // taken two levels up from the selected file, otherwise one. For
                            // D:\Game\Launcher\run.exe that gives D:\Game or D:\Game\Launcher. The
                            // search runs on a worker thread so file-system probing does not block
                            // the UI.
                            string? inferredRoot = matchedConfig.executable_directory.EndsWith("\\", StringComparison.Ordinal) ||
                                matchedConfig.executable_directory.EndsWith("/", StringComparison.Ordinal)
                                ? Path.GetDirectoryName(Path.GetDirectoryName(selectedLauncher))
                                : Path.GetDirectoryName(selectedLauncher);
                            return GameExecutableResolver.FindExecutable(
                                inferredRoot,
                                matchedConfig.executable_directory,
                                matchedConfig.executable_name + ".exe");
                        });
                    }

                    string installRoot = InferManualGameRoot(executablePath, matchedConfig, platform);
                    var matchedExecutablePath = ValidateManualExecutable(installRoot, matchedConfig, platform, executablePath);
                    // An empty root, a missing directory or a failed executable check all lead to
                    // the same dialog, and nothing is persisted.
                    if (string.IsNullOrEmpty(installRoot) || !Directory.Exists(installRoot) || matchedExecutablePath is null)
                    {
                        var invalidPathDialog = new ContentDialog
                        {
                            Title = "Invalid Game Path",
                            Content = "Could not determine the game installation root from the selected executable.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await invalidPathDialog.ShowAsync();
                        return;
                    }

                    // Duplicates are detected by install root, compared case-insensitively; games
                    // with a null Path never match.
                    bool alreadyAdded = _allGames.Any(g =>
                        g.Path?.Equals(installRoot, StringComparison.OrdinalIgnoreCase) == true);
                    if (alreadyAdded)
                    {
                        var dialog = new ContentDialog
                        {
                            Title = "Game Already Added",
                            Content = $"The game '{match.Value.Value.game_name}' is already in your games list.",
                            CloseButtonText = "OK",
                            XamlRoot = App.MainWindow.Content.XamlRoot
                        };
                        await dialog.ShowAsync();
                        return;
                    }

                    // DisplayName falls back from full_name to game_name to the executable's file
                    // name. The thumbnail URI is built from the matched config key.
                    var newGame = new Game
                    {
                        Name = match.Value.Key,
                        DisplayName = string.IsNullOrEmpty(match.Value.Value.full_name)
                            ? (match.Value.Value.game_name ?? executableName)
                            : match.Value.Value.full_name,
                        Path = installRoot,
                        Platform = platform,
                        IsInstalled = true,
                        HasNorviVia = false,
                        Config = match.Value.Value,
                        ThumbnailPath = $"ms-appx:///Assets/Thumbnails/{match.Value.Key}.jpg",
                        CachedExecutablePath = matchedExecutablePath
                    };

                    // Each file is loaded, changed and saved back whole, so an existing entry
                    // under the same key is overwritten. This path uses a fresh
                    // DataPersistenceService instance instead of _dataService.
                    var dataService = new DataPersistenceService();
                    var manualGamesData = dataService.LoadData<Dictionary<string, string>>("manual_games.json");
                    manualGamesData[match.Value.Key] = installRoot;
                    dataService.SaveData("manual_games.json", manualGamesData);

                    var manualExecutables = dataService.LoadData<Dictionary<string, string>>("manual_game_executables.json");
                    manualExecutables[match.Value.Key] = matchedExecutablePath;
                    dataService.SaveData("manual_game_executables.json", manualExecutables);

                    // The game is added before FilterGames runs, so the filtered list already
                    // contains it when it is selected.
                    _allGames.Add(newGame);
                    FilterGames();
                    SelectedGame = newGame;

                    var successDialog = new ContentDialog
                    {
                        Title = "Game Added Successfully",
                        Content = $"'{newGame.DisplayName}' has been added to your games list.",
                        CloseButtonText = "OK",
                        XamlRoot = App.MainWindow.Content.XamlRoot
                    };
                    await successDialog.ShowAsync();
                }
                else
                {
                    await AddUnsupportedGameAsync(executablePath);
                }
            }
            catch (UnauthorizedAccessException)
            {
                var dialog = new ContentDialog
                {
                    Title = "Permission Denied",
                    Content = "Cannot access the selected executable.",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Error Adding Game",
                    Content = $"An error occurred while adding the game: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        /// <summary>
        /// Registers a game that has no matching config, using the folder layout detected around
        /// the executable. The project path is what identifies the game as a duplicate and is what
        /// gets stored for it.
        /// </summary>
        private async Task AddUnsupportedGameAsync(string selectedExecutablePath)
        {
            var layout = UnsupportedGameLayout.Detect(selectedExecutablePath);
            // The project path is compared case-insensitively against each game's ConfigKey, and
            // games with a blank ConfigKey are skipped.
            bool alreadyAdded = _allGames.Any(g =>
                !string.IsNullOrWhiteSpace(g.ConfigKey) &&
                string.Equals(g.ConfigKey, layout.ProjectPath, StringComparison.OrdinalIgnoreCase));
            if (alreadyAdded)
            {
                await ShowManualGameError("Game Already Added", "This game is already in your games list.");
                return;
            }

            // Index 0 stands for engine 4 and index 1 for engine 5, with engine 5 preselected.
            var engineSelector = new ComboBox
            {
                Header = "Game engine",
                ItemsSource = new[]
                {
                    "Unreal Engine 4 — UE4_Generic",
                    "Unreal Engine 5 — UE5_Generic"
                },
                SelectedIndex = 1,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var promptPanel = new StackPanel { Spacing = 12 };
            promptPanel.Children.Add(new TextBlock
            {
                Text = $"Add '{layout.DisplayName}'?\n\nExecutable: {layout.ExecutablePath}",
                TextWrapping = TextWrapping.Wrap
            });
            promptPanel.Children.Add(engineSelector);
            promptPanel.Children.Add(new TextBlock
            {
                Text = "Select the game's engine version to choose the matching generic mod. Compatibility is not guaranteed; the folder layout alone does not verify the engine version. Binary files will be installed beside the executable and PAK files into the project's Content\\Paks\\~mods folder.",
                TextWrapping = TextWrapping.Wrap
            });

            var dialog = new ContentDialog
            {
                Title = "Add Unsupported Game",
                Content = promptPanel,
                PrimaryButtonText = "Add Game",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            // Cancel, or any other way of closing the dialog without the primary button, leaves
            // everything unsaved.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // Any index other than 0, including -1 when nothing is selected, maps to engine 5.
            int selectedEngine = engineSelector.SelectedIndex == 0 ? 4 : 5;
            var game = _gameDetectionService.CreateUnsupportedGame(layout, null, selectedEngine);
            // Three files are updated under game.Name: the engine version, the executable path,
            // and the project path in manual_games.json. Each is loaded and written back whole.
            var engines = _dataService.LoadData<Dictionary<string, int>>("manual_game_engines.json");
            engines[game.Name] = selectedEngine;
            _dataService.SaveData("manual_game_engines.json", engines);

            var manualExecutables = _dataService.LoadData<Dictionary<string, string>>("manual_game_executables.json");
            manualExecutables[game.Name] = layout.ExecutablePath;
            _dataService.SaveData("manual_game_executables.json", manualExecutables);

            var manualGames = _dataService.LoadData<Dictionary<string, string>>("manual_games.json");
            manualGames[game.Name] = layout.ProjectPath;
            _dataService.SaveData("manual_games.json", manualGames);

            _allGames.Add(game);
            FilterGames();
            SelectedGame = game;
            // Only this path starts a background thumbnail sync; the known-game path sets
            // ThumbnailPath directly.
            SyncThumbnailsInBackground();
        }
    }
}
