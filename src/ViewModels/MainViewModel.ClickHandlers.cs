/*
 * Handles three actions on the selected game: applying a named preset to its config file, copying
 * a screenshot of its configuration to the clipboard, and switching its mod source between
 * automatic detection and a generic UE4 or UE5 override. Preset application prefers a preset saved
 * in the library and otherwise applies the preset through the config service, saves the file and
 * highlights what changed. Changing the mod source checks that neither game is running, uninstalls
 * the current mod, stores the override in preferences.json, swaps in or re-detects the game entry
 * and installs for it. SelectedGame, ConfigSettings, IsLoading and _allGames are shared with the
 * rest of the view model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using MineTec.Models;
using MineTec.Services;
using System.Diagnostics;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        private async void EditPreset_Click(string presetName)
        {
            // Does nothing unless the selected game reports NorviVia as installed and a preset
            // name is given.
            if (SelectedGame?.HasNorviVia == true && !string.IsNullOrEmpty(presetName))
            {
                // A preset saved in the library under this game and preset name takes priority,
                // and the method returns without touching the config file.
                var savedPreset = _presetLibraryService.GetPreset(SelectedGame.Name, presetName);
                if (savedPreset != null)
                {
                    await RestoreSavedPreset(savedPreset);
                    return;
                }

                string? configPath = SelectedGame.GetConfigPath();
                if (configPath != null)
                {
                    try
                    {
                        // Setting_PropertyChanged is detached so that values changed while the
                        // preset is applied do not fire per-setting handlers; the finally block
                        // reattaches it on every path, including exceptions.
                        foreach (var setting in ConfigSettings)
                            setting.PropertyChanged -= Setting_PropertyChanged;

                        // Key-to-value snapshot taken before applying, so
                        // HighlightAndScrollChanges can compare old and new values; duplicate keys
                        // would throw here and end in the catch block.
                        Dictionary<string, string> previousSettings = ConfigSettings.ToDictionary(
                            s => s.Key,
                            s => s.Value);

                        // The config is saved and changes highlighted only when ApplyPreset
                        // returns true; false shows a dialog and saves nothing.
                        if (_configService.ApplyPreset(configPath, presetName, ConfigSettings.ToList(), SelectedGame))
                        {
                            await _configService.SaveConfig(configPath, ConfigSettings.ToList());
                            HighlightAndScrollChanges(previousSettings);
                        }
                        else
                        {
                            var dialog = new ContentDialog
                            {
                                Title = "Preset Error",
                                Content = $"Failed to apply preset '{presetName}'. The preset file may be missing or inaccessible.",
                                CloseButtonText = "OK",
                                XamlRoot = App.MainWindow.Content.XamlRoot
                            };
                            await dialog.ShowAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unexpected exceptions surface through ErrorMessage rather than a dialog.
                        ErrorMessage = $"Failed to apply preset: {ex.Message}";
                    }
                    finally
                    {
                        foreach (var setting in ConfigSettings)
                            setting.PropertyChanged += Setting_PropertyChanged;
                    }
                }
            }
        }

        private async Task TakeScreenshot_Click(bool compact, FrameworkElement? configElement)
        {
            // Full mode needs the element to render, while compact mode only needs the settings
            // and the game's display name.
            if (SelectedGame == null || (!compact && configElement == null)) return;

            try
            {
                var screenshotService = new ScreenshotService();
                
                if (compact)
                {
                    await screenshotService.CaptureCompactConfigToClipboard(ConfigSettings, SelectedGame.DisplayName);
                }
                else if (configElement != null)
                {
                    await screenshotService.CaptureElementToClipboard(configElement);
                }
                    
                // Reached only when the capture did not throw; with compact true the message
                // starts "Compact configuration screenshot".
                var dialog = new ContentDialog
                {
                    Title = "Screenshot Captured",
                    Content = $"{(compact ? "Compact" : "Full")} configuration screenshot has been copied to clipboard.",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                var dialog = new ContentDialog
                {
                    Title = "Screenshot Failed",
                    Content = $"Failed to capture screenshot: {ex.Message}",
                    CloseButtonText = "OK",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
        }

        private async Task ChangeModSource_Click()
        {
            var game = SelectedGame;
            if (game == null || IsLoading) return;

            // The existing override is looked up by game.Name; with no entry, current stays null
            // and the dialog defaults to Automatic.
            var userPreferences = _dataService.LoadData<UserPreferences>("preferences.json");
            userPreferences.GenericModOverrides ??= new Dictionary<string, GenericModOverride>();
            userPreferences.GenericModOverrides.TryGetValue(game.Name, out var current);

            var source = new ComboBox
            {
                Header = "Mod source",
                ItemsSource = new[] { "Automatic", "UE4 Generic", "UE5 Generic" },
                SelectedIndex = current == null ? 0 : current.EngineVersion == 4 ? 1 : 2
            };
            var executable = new TextBox
            {
                Header = "Game executable (correct this if detection is wrong)",
                Text = current?.ExecutablePath ?? game.GetExecutablePath() ?? string.Empty
            };

            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(source);
            panel.Children.Add(executable);
            panel.Children.Add(new TextBlock
            {
                Text = "Switching sources removes the tracked current mod first, then opens installation for the selected source. You will choose whether to retain UE4SS. Saved library presets remain available. If installation is cancelled or fails after removal, the old mod is not restored. Generic compatibility is not guaranteed. Close the game before continuing.",
                TextWrapping = TextWrapping.Wrap
            });

            var dialog = new ContentDialog
            {
                Title = $"Mod Source — {game.DisplayName}",
                Content = panel,
                PrimaryButtonText = "Switch and Install",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            };

            // Anything but the primary button leaves the game and preferences untouched.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

            IsLoading = true;
            try
            {
                // Status is refreshed right before the running check so it reflects the current
                // process state.
                game.UpdateStatus();
                if (game.Status.IsRunning)
                    throw new InvalidOperationException("Close the game before changing its mod source.");

                // Index 0 yields null, meaning automatic detection; otherwise index 1 maps to
                // engine 4 and index 2 to engine 5, with the path trimmed.
                GenericModOverride? requestedOverride = source.SelectedIndex == 0 ? null : new GenericModOverride
                {
                    EngineVersion = source.SelectedIndex == 1 ? 4 : 5,
                    ExecutablePath = executable.Text.Trim()
                };

                // The target game is built before anything is uninstalled, so a running target
                // aborts the switch with the current mod still in place.
                Game? detectedTargetGame = requestedOverride == null
                    ? null
                    : _gameDetectionService.CreateGenericOverride(game, requestedOverride);

                detectedTargetGame?.UpdateStatus();
                if (detectedTargetGame?.Status.IsRunning == true)
                    throw new InvalidOperationException("Close the target game before installing the generic mod.");

                // When uninstalling fails, the method returns before preferences change, though
                // the finally block still re-checks components.
                if (game.HasNorviVia && !await _modService.UninstallMod(game))
                    return;

                var preferences = _dataService.LoadData<UserPreferences>("preferences.json");
                preferences.GenericModOverrides ??= new Dictionary<string, GenericModOverride>();
                // Choosing Automatic deletes the stored override; otherwise the entry for this
                // game is replaced.
                if (requestedOverride == null) preferences.GenericModOverrides.Remove(game.Name);
                else preferences.GenericModOverrides[game.Name] = requestedOverride;
                _dataService.SaveData("preferences.json", preferences);

                if (detectedTargetGame == null)
                {
                    RefreshGames();
                    // IsLoading is set again after the refresh so it stays true until the finally
                    // block clears it.
                    IsLoading = true;
                    // Automatic mode re-detects games from scratch and looks the game up by name,
                    // failing with a message if detection no longer finds it.
                    detectedTargetGame = _allGames.FirstOrDefault(g => g.Name == game.Name)
                        ?? throw new InvalidOperationException("Automatic detection could not find this game. Add its correct executable manually.");
                }
                else
                {
                    // The override entry takes the old game's place in the list; if the old game
                    // is not found, nothing is added.
                    var oldIndex = _allGames.IndexOf(game);
                    if (oldIndex >= 0) _allGames[oldIndex] = detectedTargetGame;
                    FilterGames();
                }
                // Selected before installing so the finally block evaluates the new entry even if
                // installation throws.
                SelectedGame = detectedTargetGame;

                await _modService.InstallMod(detectedTargetGame);
            }
            catch (Exception ex)
            {
                await MainViewModel.ShowPresetMessage("Mod Source Change", ex.Message);
            }
            finally
            {
                // Runs on every exit path, including cancelled installs and errors after removal,
                // so the shown NorviVia status matches what is actually on disk.
                var evaluated = SelectedGame;
                if (evaluated != null)
                {
                    // The third value from the component check is not used.
                    var (hasPak, hasUE4SS, _) = _gameDetectionService.CheckNorviViaComponents(evaluated, evaluated.Name);
                    evaluated.UpdateNorviViaStatus(hasPak, hasUE4SS);
                    SelectedGame = evaluated;
                }
                IsLoading = false;
            }
        }
    }
}
