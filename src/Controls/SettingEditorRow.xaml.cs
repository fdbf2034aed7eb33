using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MineTec.Controls;

public sealed partial class SettingEditorRow : UserControl
{
    public SettingEditorRow()
    {
        // Loads the row's XAML markup.
        InitializeComponent();
    }
}
