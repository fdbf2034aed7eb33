/*
 * Shows one row per selected console key, each with a searchable drop-down of choices and a Remove
 * button, plus a button that adds a row. All state lives in a ConsoleKeySelection built from the
 * installed keys. The control forwards Add, Remove and Select to it and reads back Selected,
 * Choices and the CanAdd, CanRemove and IsSupported flags. Add and Remove rebuild every row
 * through RenderBindings, while a drop-down change updates the selection without a rebuild.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using MineTec.Models;

namespace MineTec.Controls;

public sealed class ConsoleKeySelector : UserControl
{
    private readonly ConsoleKeySelection _selection;
    private readonly StackPanel _rows;
    private readonly Button _add;

    public ConsoleKeySelector(string[] installedKeys)
    {
        _rows = new StackPanel { Spacing = 8 };
        _add = new Button { Content = "Add another key" };
        _selection = new ConsoleKeySelection(installedKeys);
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(new TextBlock { Text = "Keys that open the console" });
        content.Children.Add(_rows);
        content.Children.Add(_add);
        Content = content;
        _add.Click += (_, _) =>
        {
            _selection.Add();
            RenderBindings();
        };
        RenderBindings();
    }

    public string GetKeyNames()
    {
        return _selection.GetKeyNames();
    }

    private void RenderBindings()
    {
        // Rows are rebuilt from scratch, so row numbers and captured indices follow the
        // selection's current order after a removal.
        _rows.Children.Clear();
        for (var bindingIndex = 0; bindingIndex < _selection.Selected.Count; bindingIndex++)
        {
            var bindingNumber = bindingIndex + 1;
            var row = new Grid();
            row.ColumnSpacing = 8;
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var choice = new ComboBox
            {
                ItemsSource = _selection.Choices,
                DisplayMemberPath = nameof(ConsoleKeyOption.DisplayName),
                SelectedItem = _selection.Selected[bindingIndex],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsTextSearchEnabled = true
            };
            AutomationProperties.SetName(choice, $"Console key {bindingNumber}");
            // The handlers capture this per-row copy. Capturing the for variable would give every
            // row the value it holds after the loop, one past the last index.
            var selectedIndex = bindingIndex;
            choice.SelectionChanged += (_, _) =>
            {
                // A cleared selection (null) is not passed on to the selection.
                if (choice.SelectedItem is ConsoleKeyOption selected)
                    _selection.Select(selectedIndex, selected);
            };
            var remove = new Button
            {
                Content = "Remove",
                IsEnabled = _selection.CanRemove
            };
            AutomationProperties.SetName(remove, $"Remove console key {bindingNumber}");
            remove.Click += (_, _) =>
            {
                _selection.Remove(selectedIndex);
                RenderBindings();
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(choice);
            row.Children.Add(remove);
            _rows.Children.Add(row);
        }

        _add.IsEnabled = _selection.CanAdd;
        // Disables the whole control, rows and Add button included, when the selection reports it
        // is not supported; this is checked again after each rebuild.
        IsEnabled = _selection.IsSupported;
    }
}
