/*
 * Loads the user preferences when constructed, replaces any saved theme other than "Dark" with
 * "Dark", and saves that change at once. ApplyTheme always requests the dark theme on the main
 * window's root element. SetTheme stores and saves any string it is given, but the theme it then
 * applies is still Dark.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using MineTec.Models;

namespace MineTec.Services
{
    public class ThemeService
    {
        private readonly DataPersistenceService _dataService;
        private UserPreferences _preferences;

        public ThemeService(DataPersistenceService dataService)
        {
            _dataService = dataService;
            _preferences = _dataService.LoadData<UserPreferences>("preferences.json");
            // Force Dark theme always — convert any saved Light/Default to Dark
            if (string.IsNullOrEmpty(_preferences.Theme) || _preferences.Theme != "Dark")
            {
                _preferences.Theme = "Dark";
                _dataService.SaveData("preferences.json", _preferences);
            }
        }

        public void ApplyTheme()
        {
            // Nothing happens when there is no main window or its content is not a
            // FrameworkElement.
            if (App.MainWindow?.Content is FrameworkElement root)
            {
                root.RequestedTheme = ElementTheme.Dark;
            }
        }

        public void SetTheme(string theme)
        {
            _preferences.Theme = theme;
            _dataService.SaveData("preferences.json", _preferences);
            ApplyTheme();
        }

        public string GetCurrentTheme()
        {
            return _preferences.Theme;
        }
    }
}
