/*
 * Builds and shows the main view model's input dialogs in code: one edits keybinds, one chooses a
 * game location, and one saves a configuration preset. Each dialog is shown with ShowAsync and
 * acts only on the button that confirms it. Keybinds are loaded from the config service and shown
 * in one row of combo boxes each. The chosen values are written back into the same Keybind
 * objects, and that list is saved. A preset copies ConfigSettings into a case-insensitive
 * dictionary, passes it to the preset library service and then refreshes the preset list from the
 * game's config path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using MineTec.Models;

namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shows nothing unless the selected game has HasNorviVia set to true and returns a config
        /// path. The Keybind objects loaded below are changed in place, and that same list is
        /// passed to SaveKeybinds.
        /// </summary>
        public async Task ConfigureKeybindsAsync(XamlRoot xamlRoot) {
            if (SelectedGame?.HasNorviVia != true) {
                return;
            }

            string configPath = SelectedGame.GetConfigPath();
            if (configPath == null) {
                return;
            }

            List<Keybind> keybinds = _configService.LoadKeybinds(configPath);
            StackPanel keybindPanel = new StackPanel {
                Spacing = 12.0
            };
            string[] modifierOptions = new string[] { "None", "ALT", "CTRL", "SHIFT" };
            string[] keyOptions = new string[]
            {
                    "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10",
                    "F11", "F12", "A", "B", "C", "D", "E", "F", "G", "H",
                    "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R",
                    "S", "T", "U", "V", "W", "X", "Y", "Z", "ZERO", "ONE",
                    "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE", "SPACE", "RETURN",
                    "BACKSPACE", "TAB", "ESCAPE", "DELETE", "INSERT"
            };
            foreach (Keybind keybind in keybinds) {
                // Stored keys are either "MOD+KEY" or a bare "KEY". For example, "CTRL+F5" splits
                // into modifier CTRL and key F5, while "F5" gets modifier None. A key with any
                // other number of parts, such as "A+B+C", keeps only its first part as the key and
                // gets modifier None.
                string[] parts = keybind.Key.Split('+');
                string modifier = ((parts.Length == 2) ? parts[0] : "None");
                string key = ((parts.Length != 2) ? parts[0] : parts[1]);
                Grid grid = new Grid {
                    ColumnSpacing = 8.0
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(100.0)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(100.0)
                });
                TextBlock textBlock = new TextBlock {
                    Text = keybind.Description,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Tag carries the Keybind so the save loop can find it from the row. A stored
                // modifier or key that is not in the option arrays leaves its box with nothing
                // selected.
                ComboBox modifierBox = new ComboBox {
                    ItemsSource = modifierOptions,
                    SelectedItem = modifier,
                    Tag = keybind,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                ComboBox keyBox = new ComboBox {
                    ItemsSource = keyOptions,
                    SelectedItem = key,
                    Tag = keybind,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                Grid.SetColumn(textBlock, 0);
                Grid.SetColumn(modifierBox, 1);
                Grid.SetColumn(keyBox, 2);
                grid.Children.Add(textBlock);
                grid.Children.Add(modifierBox);
                grid.Children.Add(keyBox);
                keybindPanel.Children.Add(grid);
            }

            ContentDialog dialog = new ContentDialog {
                Title = "Configure Keybinds",
                Content = new ScrollViewer {
                    Content = keybindPanel,
                    MaxHeight = MaximumGameSidebarWidth
                },
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                XamlRoot = xamlRoot
            };
            // Cancelling or dismissing the dialog leaves every Keybind untouched and writes
            // nothing. Edits are copied from the boxes only after Save.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) {
                return;
            }

            foreach (UIElement child in keybindPanel.Children) {
                if (child is Grid row) {
                    // The first and last ComboBox in a row are the modifier box and the key box,
                    // matching the order they were added to the grid. This holds only while each
                    // row holds exactly these two combo boxes.
                    ComboBox modifierBox = row.Children.OfType<ComboBox>().FirstOrDefault();
                    ComboBox keyBox = row.Children.OfType<ComboBox>().LastOrDefault();
                    if (modifierBox?.Tag is Keybind keybind && keyBox != null) {
                        // A box with nothing selected keeps the stored part it could not show.
                        string[] storedParts = keybind.Key.Split('+');
                        string modifier = modifierBox.SelectedItem?.ToString() ?? ((storedParts.Length == 2) ? storedParts[0] : "None");
                        string key = keyBox.SelectedItem?.ToString() ?? ((storedParts.Length != 2) ? storedParts[0] : storedParts[1]);
                        // A modifier of None drops the plus sign from the stored form. For
                        // example, None with F5 gives "F5", and SHIFT with A gives "SHIFT+A".
                        keybind.Key = ((modifier == "None") ? key : (modifier + "+" + key));
                    }
                }
            }

            // The whole list is written, including keybinds whose Key did not change.
            await _configService.SaveKeybinds(configPath, keybinds);
        }

        /// <summary>
        /// Returns a path, or null when the user cancels the explanation dialog or the picker. The
        /// primary button opens a file picker for .exe files, and the secondary button opens a
        /// folder picker.
        /// </summary>
        private static async Task<string> SelectGameLocationAsync() {
            ContentDialogResult dialogResult = await new ContentDialog {
                Title = "Select Game Location",
                Content = "Recommended: select the individual game's installation folder and let the manager find the executable. This also avoids Game Pass executable permission errors.\n\nIf selecting an executable, use the game file under <GameProject>\\Binaries\\Win64 (or WinGDK), usually ending in -Shipping.exe. The .exe in the top-level install folder is often only a launcher.\n\nExample: Stalker2\\Binaries\\Win64\\Stalker2-Win64-Shipping.exe, rather than the root Stalker2.exe. If a root launcher is selected, the manager will try to locate the real game executable automatically.",
                PrimaryButtonText = "Select Executable",
                SecondaryButtonText = "Select Folder",
                CloseButtonText = "Cancel",
                XamlRoot = App.MainWindow.Content.XamlRoot
            }.ShowAsync();
            // None comes from the Cancel button or from closing the dialog without a button.
            if (dialogResult == ContentDialogResult.None) {
                return null;
            }

            // In a desktop WinUI app, a picker must be given its owner window handle through
            // InitializeWithWindow before it is shown. Both branches below use this handle.
            nint windowHandle = WindowNative.GetWindowHandle(App.MainWindow);
            if (dialogResult == ContentDialogResult.Secondary) {
                // A FolderPicker needs at least one FileTypeFilter entry, and "*" allows any
                // folder to be chosen.
                FolderPicker folderPicker = new FolderPicker {
                    SuggestedStartLocation = PickerLocationId.ComputerFolder,
                    FileTypeFilter = { "*" }
                };
                InitializeWithWindow.Initialize(folderPicker, windowHandle);
                StorageFolder folder = await folderPicker.PickSingleFolderAsync();
                if (folder == null) {
                    return null;
                }

                string selectedFolder = folder.Path;
                // FindGameExecutable runs on a thread-pool thread so that its work on the folder
                // does not block the UI thread. Its result is returned unchanged.
                return await Task.Run(() => FindGameExecutable(selectedFolder));
            }

            FileOpenPicker fileOpenPicker = new FileOpenPicker {
                SuggestedStartLocation = PickerLocationId.ComputerFolder,
                FileTypeFilter = { ".exe" }
            };
            InitializeWithWindow.Initialize(fileOpenPicker, windowHandle);
            StorageFile file = await fileOpenPicker.PickSingleFileAsync();
            // The path is null when the file picker is cancelled.
            return file?.Path;
        }

        /// <summary>
        /// Does nothing unless the selected game has HasNorviVia set to true and ConfigSettings has
        /// at least one entry. The guidance is awaited before the save dialog appears.
        /// </summary>
        public async Task SavePresetAsync() {
            if (SelectedGame?.HasNorviVia != true) {
                return;
            }

            if (!ConfigSettings.Any()) {
                return;
            }

            await _guidanceService.ShowSavePresetGuidanceAsync();
            TextBox nameBox = new TextBox {
                Header = "Name",
                PlaceholderText = "Enter preset name",
                MaxLength = 80
            };
            TextBox descriptionBox = new TextBox {
                Header = "Description",
                PlaceholderText = "What is this preset for?",
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 96.0,
                MaxLength = 1000
            };
            StackPanel stackPanel = new StackPanel {
                Spacing = 12.0
            };
            stackPanel.Children.Add(new TextBlock {
                Text = "The preset is stored by Ultra+ Mod Manager for this game, so it can be restored after the game or mod is reinstalled.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8
            });
            stackPanel.Children.Add(nameBox);
            stackPanel.Children.Add(descriptionBox);
            ContentDialog dialog = new ContentDialog {
                Title = "Save Preset",
                Content = stackPanel,
                PrimaryButtonText = "Save",
                CloseButtonText = "Cancel",
                IsPrimaryButtonEnabled = false,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = App.MainWindow.Content.XamlRoot
            };
            // Save stays disabled until the name contains non-whitespace text, so the trimmed
            // presetName below cannot be empty.
            nameBox.TextChanged += (sender, e) => dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(nameBox.Text);
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) {
                return;
            }

            string presetName = nameBox.Text.Trim();
            string description = descriptionBox.Text.Trim();
            // Presets are looked up by the game's Name, while DisplayName appears only in the
            // message and as extra data passed to SavePreset. Replacing is confirmed only when a
            // preset already exists, and declining returns without saving.
            if (_presetLibraryService.GetPreset(SelectedGame.Name, presetName) != null) {
                ContentDialog replaceDialog = new ContentDialog {
                    Title = "Replace Saved Preset?",
                    Content = $"A preset named '{presetName}' already exists for {SelectedGame.DisplayName}. Replace it with the current configuration and description?",
                    PrimaryButtonText = "Replace",
                    CloseButtonText = "Cancel",
                    XamlRoot = App.MainWindow.Content.XamlRoot
                };
                if (await replaceDialog.ShowAsync() != ContentDialogResult.Primary) {
                    return;
                }
            }

            try {
                // Keys are compared ignoring case. If two settings differ only in the case of
                // their key, ToDictionary throws, and the catch below reports a failed save.
                Dictionary<string, string> settings = ConfigSettings.ToDictionary(setting => setting.Key, setting => setting.Value, StringComparer.OrdinalIgnoreCase);
                _presetLibraryService.SavePreset(SelectedGame.Name, SelectedGame.DisplayName, presetName, description, settings);
                // The preset is already stored at this point. A null config path only skips
                // refreshing the list.
                string configPath = SelectedGame.GetConfigPath();
                if (configPath != null) {
                    RefreshPresetList(configPath);
                }
            }
            catch (Exception) {
                // Every exception from building, saving or refreshing gets the same generic
                // message, and its details are not shown.
                await ShowPresetMessage("Save Failed", "The preset could not be saved. Please try again.");
            }
        }
    }
}
