using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MineTec.Views;

/// <summary>
/// Asks for the name of a preset to save to the library.
/// </summary>
public sealed class PresetNameDialog : ContentDialog
{
    private readonly TextBox _nameBox;

    public PresetNameDialog()
    {
        Title = "Save Preset";
        PrimaryButtonText = "Save";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        // Save stays disabled until the name has a non-whitespace character, so Save never gives
        // an empty name.
        IsPrimaryButtonEnabled = false;
        XamlRoot = App.MainWindow!.Content.XamlRoot;

        _nameBox = new TextBox
        {
            Header = "Name",
            PlaceholderText = "Enter preset name",
            MaxLength = 80
        };
        _nameBox.TextChanged += (_, _) => IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(_nameBox.Text);

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "The current settings are saved under this name in MineTec's preset library for this game. A preset with the same name is replaced.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8
        });
        panel.Children.Add(_nameBox);
        Content = panel;
    }

    /// <summary>
    /// The trimmed name, or null when the dialog was cancelled.
    /// </summary>
    public new async Task<string?> ShowAsync()
    {
        var result = await base.ShowAsync();
        return result == ContentDialogResult.Primary ? _nameBox.Text.Trim() : null;
    }
}
