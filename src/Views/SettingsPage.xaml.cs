/*
 * Settings page that creates a fresh SettingsViewModel as its data context on construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.ViewModels;

namespace MineTec.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsPage()
    {
        InitializeComponent();
        DataContext = new SettingsViewModel();
    }
}
