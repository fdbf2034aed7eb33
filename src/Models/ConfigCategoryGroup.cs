/*
 * Groups settings under a named header for a collapsible list. Changing IsCollapsed also raises
 * notifications for the two values derived from it, so the bound settings panel and the header
 * chevron refresh together.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace MineTec.Models;

public class ConfigCategoryGroup : INotifyPropertyChanged
{
    public string Name { get; set; }
    public ObservableCollection<ConfigSetting> Settings { get; } = new();
    public int Count => Settings.Count;
    public bool ShowHeader { get; set; } = true;

    private bool _isCollapsed;
    public bool IsCollapsed
    {
        get => _isCollapsed;
        set
        {
            // Returning early on an unchanged value avoids raising all three notifications when
            // nothing changed.
            if (_isCollapsed == value) return;
            _isCollapsed = value;
            OnPropertyChanged(nameof(IsCollapsed));
            OnPropertyChanged(nameof(SettingsVisibility));
            OnPropertyChanged(nameof(ChevronGlyph));
        }
    }

    public Visibility SettingsVisibility => IsCollapsed ? Visibility.Collapsed : Visibility.Visible;
    public string ChevronGlyph => IsCollapsed ? "\uE76C" : "\uE70D";

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
