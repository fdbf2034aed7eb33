using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using MineTec.Models;
using MineTec.Services;
using MineTec.Services.Logging;

namespace MineTec.ViewModels
{
    /// <summary>
    /// Manages the view model for configuration settings, handling setting loading, updates, defaults, and preset sharing.
    /// </summary>
    public class ConfigViewModel : INotifyPropertyChanged
    {
        private readonly ConfigService _configService;
        private readonly DataPersistenceService _dataService;
        private readonly PresetSharingService _sharingService;
        private readonly string _configPath;
        private readonly string? _gameName;
        private bool _showDefaults;
        private bool _isUpdating;
        private string? _shareCode;

        /// <summary>
        /// Initializes ShowDefaults from preferences.
        /// </summary>
        public ConfigViewModel(string configPath, string? gameName = null)
        {
            _configPath = configPath;
            _gameName = gameName;
            _configService = new ConfigService();
            _dataService = new DataPersistenceService();
            _sharingService = new PresetSharingService();
            var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
            _showDefaults = prefs.ShowDefaults;
            LoadConfig();
        }

        // ObservableCollection containing all loaded configuration settings, allowing XAML bindings
        public ObservableCollection<ConfigSetting> Settings { get; } = new ObservableCollection<ConfigSetting>();

        // Whether to display the default values for configuration settings
        public bool ShowDefaults
        {
            get => _showDefaults;
            set
            {
                // Changes made while a load or update is in progress are ignored, so the stored
                // preference is not rewritten by the refresh itself.
                if (_showDefaults != value && !_isUpdating)
                {
                    _showDefaults = value;
                    OnPropertyChanged(nameof(ShowDefaults));
                    UpdateShowDefaults();
                }
            }
        }

        public string? ShareCode
        {
            get => _shareCode;
            set
            {
                _shareCode = value;
                OnPropertyChanged(nameof(ShareCode));
            }
        }

        /// <summary>
        /// Loads or reloads configuration settings from the specified .ini file.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // Held true for the whole reload so the ShowDefaults assignments and handler
                // rewiring below cannot start a save or re-enter ShowDefaults.
                _isUpdating = true;
                // Remove event handlers to avoid triggering saves during load
                foreach (var setting in Settings)
                {
                    // Handlers are detached before Clear, otherwise the old setting objects would
                    // keep calling OnSettingChanged after the reload.
                    setting.PropertyChanged -= OnSettingChanged;
                }
                Settings.Clear();
                // If loading throws, the collection stays empty and the error is swallowed, so the
                // screen shows no settings.
                var loadedSettings = _configService.LoadConfig(_configPath, null);
                foreach (var setting in loadedSettings)
                {
                    setting.ShowDefaults = _showDefaults;
                    setting.PropertyChanged += OnSettingChanged;
                    Settings.Add(setting);
                }
            }
            catch (Exception ex)
            {
                LogService.LogInfo($"Could not load the settings: {ex.Message}");
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Updates UI to show/hide default values for all settings and saves the preference.
        /// </summary>
        private void UpdateShowDefaults()
        {
            try
            {
                _isUpdating = true;
                foreach (var setting in Settings)
                {
                    setting.ShowDefaults = _showDefaults;
                }
                // The preferences file is read again before writing so other fields saved in it
                // are kept and only ShowDefaults changes.
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                prefs.ShowDefaults = _showDefaults;
                _dataService.SaveData("preferences.json", prefs);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Handles changes to individual setting values and saves the configuration.
        /// </summary>
        private async void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConfigSetting.Value) && !_isUpdating)
            {
                await SaveConfig();
            }
        }

        /// <summary>
        /// Saves the current configuration settings to the .ini file.
        /// </summary>
        private async Task SaveConfig()
        {
            try
            {
                // A snapshot is saved so that changes to Settings during the await do not affect
                // the enumeration.
                var settingsList = Settings.ToList();
                await _configService.SaveConfig(_configPath, settingsList);
            }
            catch (Exception ex)
            {
                LogService.LogInfo($"Could not save the settings: {ex.Message}");
            }
        }

        // Restores all settings to their default values and reloads the configuration
        public void RestoreDefaults()
        {
            // Replace changes every ".ini" in the path, not only the extension; for "game.ini" the
            // default file is "game.default".
            var defaultPath = _configPath.Replace(".ini", ".default");
            if (File.Exists(defaultPath))
            {
                File.Copy(defaultPath, _configPath, true);
                // Reloading replaces every setting object, so any references held from before the
                // restore no longer belong to Settings.
                LoadConfig();
            }
        }

        /// <summary>
        /// Shares the current preset configuration as a code string.
        /// </summary>
        public async Task<string?> SharePreset()
        {
            try
            {
                var settingsList = Settings.ToList();
                // A missing game name is sent as "Unknown".
                ShareCode = await _sharingService.SharePreset(settingsList, _gameName ?? "Unknown");
                return ShareCode;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Imports a preset configuration from a share code and applies it to the current settings.
        /// </summary>
        public async Task<bool> ImportPreset(string code)
        {
            try
            {
                var preset = await _sharingService.ImportPreset(code);
                foreach (var kvp in preset)
                {
                    var setting = Settings.FirstOrDefault(s => s.Key == kvp.Key);
                    // A preset value is applied only when the key exists here and the setting has
                    // no option list or the list contains the value; unknown keys and unlisted
                    // values are skipped silently.
                    if (setting != null && (setting.Options == null || setting.Options.Length == 0 || setting.Options.Contains(kvp.Value)))
                    {
                        if (setting.Type == "numeric")
                        {
                            // Numeric values are parsed with the invariant culture so that a code
                            // written as "1.5" reads the same on any machine locale; unparsable
                            // values are skipped rather than failing the import.
                            if (!double.TryParse(kvp.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var numericValue))
                            {
                                continue;
                            }
                            // Min and Max are inclusive bounds, so with Min 0 and Max 2 the value
                            // "2" is applied and "2.5" is skipped.
                            if (setting.Min.HasValue && numericValue < setting.Min.Value) continue;
                            if (setting.Max.HasValue && numericValue > setting.Max.Value) continue;
                        }
                        // Assigning Value fires OnSettingChanged, and since _isUpdating is false
                        // here, each applied value also triggers its own save before the final one
                        // below.
                        setting.Value = kvp.Value;
                    }
                }
                // Saves once after the loop, so the file is written even when no setting changed;
                // a failed write fails the import.
                await _configService.SaveConfig(_configPath, Settings.ToList());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
