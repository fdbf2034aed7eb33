using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using MineTec.Models;

namespace MineTec.Controls;

public sealed partial class SettingEditorRow : UserControl
{
    private ConfigSetting? _setting;
    private bool _showDescription = true;

    public SettingEditorRow()
    {
        // Loads the row's XAML markup.
        InitializeComponent();
        DataContextChanged += (_, args) => ShowEditor(args.NewValue as ConfigSetting);
        // The choice lists take their selection from Tag, which follows Value one way. A two-way
        // SelectedItem binding would write null into Value (and so into the config file) whenever
        // the value is not among the choices or the list is replaced.
        foreach (var choice in new[] { OptionsEditor, NumericEditor })
        {
            choice.RegisterPropertyChangedCallback(TagProperty, SelectTaggedValue);
            choice.RegisterPropertyChangedCallback(ItemsControl.ItemsSourceProperty, SelectTaggedValue);
        }
    }

    /// <summary>
    /// Set by the page that lists the rows, which knows whether the user hides descriptions.
    /// </summary>
    public bool ShowDescription
    {
        get => _showDescription;
        set { _showDescription = value; UpdateDescriptionVisibility(); }
    }

    private void ShowEditor(ConfigSetting? setting)
    {
        _setting = setting;
        var type = setting?.Type;
        var isHeader = type == "sectionHeader";
        var hasOptions = type == "options" && setting!.Options?.Length > 0;
        // The same condition as NumericRangeConverter: without Min, Max and Step it offers no values.
        var hasRange = type == "numeric" && setting!.Min.HasValue && setting.Max.HasValue && setting.Step.HasValue;

        SectionHeaderText.Visibility = VisibleWhen(isHeader);
        SettingPanel.Visibility = VisibleWhen(setting != null && !isHeader);
        BooleanEditor.Visibility = VisibleWhen(type == "boolean");
        OptionsEditor.Visibility = VisibleWhen(hasOptions);
        NumericEditor.Visibility = VisibleWhen(hasRange);
        TextEditor.Visibility = VisibleWhen(type != "boolean" && !hasOptions && !hasRange);
        UpdateDescriptionVisibility();
    }

    private void UpdateDescriptionVisibility()
    {
        DescriptionText.Visibility = VisibleWhen(
            _showDescription && !string.IsNullOrWhiteSpace(_setting?.Description));
    }

    private void ChoiceEditor_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a value the user picks is written; a cleared selection leaves Value alone.
        if (sender is ComboBox { SelectedItem: string value } && _setting != null && _setting.Value != value)
            _setting.Value = value;
    }

    private static void SelectTaggedValue(DependencyObject sender, DependencyProperty property)
    {
        var choice = (ComboBox)sender;
        choice.SelectedItem = choice.Tag;
    }

    private static Visibility VisibleWhen(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// The switch of a boolean setting. The mod writes its switches as On/Off; 1 and true are read as
/// on as well, as KeybindIndicatorPolicy reads them.
/// </summary>
public sealed class SettingSwitchConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var text = (value as string)?.Trim();
        return text == "1" ||
               string.Equals(text, "on", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is true ? "On" : "Off";
}
