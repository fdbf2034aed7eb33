using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Converters;
using MineTec.Models;
using MineTec.ViewModels;

namespace MineTec.Views
{
    /// <summary>
    /// An always-on-top window that edits the selected game's mod settings while the game runs.
    /// There is one at a time: the overlay hotkey shows it, and hides it when it is showing.
    /// </summary>
    public sealed class OverlayWindow : Window
    {
        /// <summary>
        /// This holds the one overlay. It stays set while the window is hidden and becomes null
        /// only once the window is closed.
        /// </summary>
        private static OverlayWindow? _instance;
        private ConfigViewModel? _configViewModel;

        private OverlayWindow()
        {
            Title = "NorviVia Overlay";
            var presenter = OverlappedPresenter.Create();
            presenter.IsAlwaysOnTop = true;
            presenter.IsMinimizable = false;
            AppWindow.SetPresenter(presenter);
            AppWindow.Resize(new Windows.Graphics.SizeInt32(520, 760));
            // A closed window cannot be shown again, so clearing the instance makes the next
            // ShowOrCreate build a new one.
            Closed += (_, _) => _instance = null;
        }

        public static void ShowOrCreate(MainViewModel? viewModel)
        {
            // A visible overlay is only hidden, not closed, so its window is reused on the next
            // show.
            if (_instance != null && _instance.AppWindow.IsVisible)
            {
                _instance.AppWindow.Hide();
                return;
            }

            _instance ??= new OverlayWindow();
            // Loaded on every show: the hotkey selects the running game first, which may differ
            // from the one shown last time.
            _instance.ShowGame(viewModel?.SelectedGame);
            _instance.Activate();
        }

        public static void CloseInstance()
        {
            _instance?.Close();
            // Close already clears the field through the Closed handler. Clearing it here covers a
            // null instance and leaves no stale reference either way.
            _instance = null;
        }

        private void ShowGame(Game? game)
        {
            // The previous game's view model is dropped first, so an overlay showing a message
            // never keeps editing another game's file.
            _configViewModel = null;
            if (game == null)
            {
                Content = Message("No game is selected.");
                return;
            }
            if (!game.HasNorviVia)
            {
                Content = Message($"NorviVia is not installed for {game.DisplayName}.");
                return;
            }

            var configPath = game.GetConfigPath();
            // A null config path leaves the list empty, which leads to the no-settings message
            // below.
            if (configPath != null)
                _configViewModel = new ConfigViewModel(configPath, game.Name);
            var settings = _configViewModel?.Settings
                .Where(setting => !setting.AdminOnly && setting.Type != "sectionHeader")
                .ToList() ?? new List<ConfigSetting>();
            if (settings.Count == 0)
            {
                Content = Message($"No mod settings were found for {game.DisplayName}.");
                return;
            }

            var panel = new StackPanel { Spacing = 6, Padding = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = game.DisplayName, FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            // Settings with a blank category go under General. GroupBy keeps the order in which
            // each category first appears.
            foreach (var category in settings.GroupBy(setting => string.IsNullOrWhiteSpace(setting.Category) ? "General" : setting.Category))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = category.Key,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Margin = new Thickness(0, 12, 0, 0)
                });
                foreach (var setting in category)
                    panel.Children.Add(CreateRow(setting));
            }
            Content = new ScrollViewer { Content = panel };
        }

        private static UIElement Message(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Each editor writes Value, which the ConfigViewModel saves to the config file at once.
        /// </summary>
        private static UIElement CreateRow(ConfigSetting setting)
        {
            var grid = new Grid { ColumnSpacing = 12 };
            // The name column takes three fifths of the width and the editor takes two fifths.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            var name = new TextBlock { Text = setting.DisplayName, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrWhiteSpace(setting.Description))
                ToolTipService.SetToolTip(name, setting.Description);
            grid.Children.Add(name);

            var editor = CreateEditor(setting);
            Grid.SetColumn(editor, 1);
            grid.Children.Add(editor);
            return grid;
        }

        private static FrameworkElement CreateEditor(ConfigSetting setting)
        {
            // Listed options first, then the steps of a numeric range as the main page's picker
            // offers them; a value outside the list is kept selectable.
            var choices = setting.Options is { Length: > 0 }
                ? setting.Options.ToList()
                : (List<string>)new NumericRangeConverter().Convert(setting, typeof(object), null!, string.Empty);
            if (choices.Count > 0)
            {
                // A value missing from the list is put first, so the ComboBox can still show it as
                // selected.
                if (!choices.Contains(setting.Value))
                    choices.Insert(0, setting.Value);
                var comboBox = new ComboBox { ItemsSource = choices, SelectedItem = setting.Value, HorizontalAlignment = HorizontalAlignment.Stretch };
                comboBox.SelectionChanged += (_, _) =>
                {
                    // Setting the same value again is skipped, so a selection that matches the
                    // current value does not write the file.
                    if (comboBox.SelectedItem is string value && value != setting.Value)
                        setting.Value = value;
                };
                return comboBox;
            }

            if (setting.Type == "boolean")
            {
                // Written back in the form the file already uses, true/false or 1/0.
                var wordForm = bool.TryParse(setting.Value, out var isOn);
                var toggle = new ToggleSwitch { IsOn = wordForm ? isOn : setting.Value == "1" };
                toggle.Toggled += (_, _) => setting.Value = wordForm
                    ? (toggle.IsOn ? "true" : "false")
                    : (toggle.IsOn ? "1" : "0");
                return toggle;
            }

            var textBox = new TextBox { Text = setting.Value };
            // The text is written only when focus leaves and the text has changed, so typing does
            // not save the file on every key.
            textBox.LostFocus += (_, _) =>
            {
                if (textBox.Text != setting.Value)
                    setting.Value = textBox.Text;
            };
            return textBox;
        }
    }
}
