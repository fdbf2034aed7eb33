/*
 * Presents the settings of one config file as a bindable collection and writes the whole file back
 * each time a setting's Value changes. A ShowDefaults flag is copied onto every setting and stored
 * in preferences.json, and the constructor reads it before the first load. While settings reload
 * or the flag is pushed out, _isUpdating is raised, so those bulk changes neither save nor
 * re-enter the setter. RestoreDefaults copies a sibling .default file over the config and reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;
using MineTec.Models;
using MineTec.Services;
using MineTec.Services.Logging;

namespace MineTec.ViewModels
{
    public class SimpleConfigViewModel : INotifyPropertyChanged
    {
        private readonly ConfigService _configService;
        private readonly DataPersistenceService _dataService;
        private readonly string _configPath;
        private bool _showDefaults;
        /// <summary>
        /// True only inside LoadConfig and UpdateShowDefaults. While it is set, Value changes are
        /// not saved and writes to ShowDefaults are ignored.
        /// </summary>
        private bool _isUpdating;
        
        public ObservableCollection<ConfigSetting> AllSettings { get; } = new ObservableCollection<ConfigSetting>();
        
        public bool ShowDefaults
        {
            get => _showDefaults;
            set
            {
                // A write that arrives during a reload or flag update is dropped, so the old value
                // stays and no change is raised.
                if (_showDefaults != value && !_isUpdating)
                {
                    _showDefaults = value;
                    OnPropertyChanged();
                    UpdateShowDefaults();
                }
            }
        }

        public SimpleConfigViewModel(string configPath)
        {
            _configPath = configPath;
            _configService = new ConfigService();
            _dataService = new DataPersistenceService();
            
            var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
            _showDefaults = prefs.ShowDefaults;
            
            LoadConfig();
        }
        
        private void LoadConfig()
        {
            try
            {
                _isUpdating = true;
                
                foreach (var setting in AllSettings)
                {
                    // Detach from the outgoing settings first, so that once removed they can no
                    // longer trigger a save of this file.
                    setting.PropertyChanged -= OnSettingChanged;
                }
                
                AllSettings.Clear();
                var settings = _configService.LoadConfig(_configPath, null);
                
                foreach (var setting in settings)
                {
                    // Set the initial state for ShowDefaults
                    setting.ShowDefaults = _showDefaults;
                    setting.PropertyChanged += OnSettingChanged;
                    AllSettings.Add(setting);
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged. AllSettings then holds whatever settings were added
                // before it, possibly none, since the collection was already cleared.
                LogService.LogInfo($"Could not load the settings: {ex.Message}");
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void UpdateShowDefaults()
        {
            try
            {
                _isUpdating = true;

                foreach (var setting in AllSettings)
                {
                    setting.ShowDefaults = _showDefaults;
                }

                // Persist the preference
                var prefs = _dataService.LoadData<UserPreferences>("preferences.json");
                // The file is read again so any other preferences stored in it are kept and only
                // ShowDefaults is overwritten.
                prefs.ShowDefaults = _showDefaults;
                _dataService.SaveData("preferences.json", prefs);
            }
            finally
            {
                _isUpdating = false;
            }
        }

        /// <summary>
        /// Only Value changes save, and only outside a bulk update. SaveConfig catches its own
        /// exceptions, so none escape this async void handler.
        /// </summary>
        private async void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConfigSetting.Value) && !_isUpdating)
            {
                await SaveConfig();
            }
        }

        private async Task SaveConfig()
        {
            try
            {
                // The full current list is written, not just the changed setting.
                await _configService.SaveConfig(_configPath, AllSettings.ToList());
            }
            catch (Exception ex)
            {
                LogService.LogInfo($"Could not save the settings: {ex.Message}");
            }
        }

        public void RestoreDefaults()
        {
            // For example, "NorviVia.ini" maps to "NorviVia.default". When that file is absent,
            // nothing changes.
            string defaultPath = Path.ChangeExtension(_configPath, ".default");
            if (File.Exists(defaultPath))
            {
                // Errors from File.Copy reach the caller, unlike load and save errors, which are
                // only logged.
                File.Copy(defaultPath, _configPath, true);
                LoadConfig();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the ShowDefaults setter raises
        /// a change for "ShowDefaults".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
