/*
 * Loads the selected game's config file into setting rows, groups those rows into collapsible
 * categories filtered by the search text, and applies presets, wizard choices and hotkey presets
 * to rows before saving them back. LoadConfig is the entry point: it either refreshes the existing
 * rows in place or rebuilds ConfigSettings and StandardSettings, after which ObserveConfigSettings
 * flags keys not seen before and RebuildConfigCategoryGroups regroups the rows. The apply paths
 * record every value first, let the services or ApplyOverrideValues write new ones, save once,
 * then highlight the differences and ask the page to scroll to the first changed row. The
 * collapsed-category set is shared by toggling, navigation and regrouping, so collapse state
 * survives each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Linq;
using MineTec.Models;
using MineTec.Services;
using MineTec.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI.Text;


namespace MineTec.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Has three outcomes. A game without HasNorviVia clears every collection and stops the
        /// watcher. Existing rows that the service can update from the file are kept as they are.
        /// Otherwise the rows are rebuilt from scratch. Any exception ends in ErrorMessage rather
        /// than reaching the caller.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                // Raised before any early return so the keybinds button reflects the newly
                // selected game even when nothing else loads.
                OnPropertyChanged(nameof(ShowKeybindsButton));
                if (SelectedGame?.HasNorviVia != true)
                {
                    ConfigSettings.Clear();
                    StandardSettings.Clear();
                    RebuildConfigCategoryGroups();
                    AvailablePresets.Clear();
                    OnPropertyChanged(nameof(ShowRayReconstructionButton));
                    StopConfigWatcher();
                    return;
                }

                var configPath = SelectedGame.GetConfigPath();
                // When the file is missing, rows from the previous load stay in place and the
                // watcher is left as it was.
                if (configPath == null || !File.Exists(configPath))
                {
                    return;
                }

                // In-place path: the row objects keep their identity and handlers, so only
                // presets, new-setting flags and groups are refreshed. The watcher is not
                // restarted here, unlike on the full rebuild below.
                if (ConfigSettings.Any() &&
                    _configService.UpdateExistingSettings(ConfigSettings.ToList(), configPath, SelectedGame))
                {
                    LoadPresets(configPath);
                    ObserveConfigSettings();
                    RebuildConfigCategoryGroups();
                    return;
                }

                // A full rebuild empties all three collections first so no row or preset from a
                // previous game can remain.
                ConfigSettings.Clear();
                StandardSettings.Clear();
                AvailablePresets.Clear();

                // Load base settings
                var settings = _configService.LoadConfig(configPath, SelectedGame);
                // Organize all settings into categories once
                var categories = _configService.CategorizeSettings(settings);
                // Maps each category name to the index of its first appearance, so a duplicate
                // keeps the earlier index. For example, categories Display, Audio, Display give
                // Display→0 and Audio→1.
                var categoryOrder = categories
                    .Select((category, index) => new { category.Name, index })
                    .GroupBy(category => category.Name)
                    .ToDictionary(group => group.Key, group => group.First().index);

                // Holds the category of the previous row so that only the first row of each
                // category run gets a header.
                string? lastCategory = null;

                // Sort settings within categories while preserving category order
                if (_showCategories)
                {
                    // Categories missing from the map sort last via int.MaxValue. OrderBy is
                    // stable, so rows within one category keep the order the service loaded them
                    // in.
                    settings = settings
                        .OrderBy(setting => categoryOrder.GetValueOrDefault(setting.Category, int.MaxValue))
                        .ToList();
                }
                else
                {
                    // With categories hidden, the rows are simply alphabetical by display name
                    // using the default string comparer.
                    settings = settings
                        .OrderBy(setting => setting.DisplayName)
                        .ToList();
                }

                // Read once with an exact, case-sensitive key match and handed to the indicator
                // policy for every row. It is null when the config has no EnableKeybinds entry.
                var keybindsEnabled = settings.FirstOrDefault(setting => setting.Key == "EnableKeybinds")?.Value;
                
                foreach (var setting in settings)
                {
                    setting.ConfigureHighlighting(_settingHighlightDurationSeconds);
                    // Every rebuilt row gets this handler. The apply methods below detach and
                    // reattach it around bulk writes.
                    setting.PropertyChanged += Setting_PropertyChanged;
                    setting.UseFriendlyName = _useFriendlySettingNames;
                    setting.ShowDefaults = _showDefaults;
                    setting.ShowPerformanceCost = _showPerformanceCost;
                    setting.ShowKeybindIndicator = KeybindIndicatorPolicy.ShouldShow(keybindsEnabled, setting.Keybind);
                    ConfigSettings.Add(setting);
                    
                    // Add to standard settings list
                    setting.ShowCategoryHeader = _showCategories && setting.Category != lastCategory;
                    // Rows are already sorted by category index, so each category forms one run.
                    // For the sequence Display, Display, Audio the header flags are true, false,
                    // true. With categories hidden the flag is never set and lastCategory stays
                    // null.
                    if (setting.ShowCategoryHeader)
                    {
                        lastCategory = setting.Category;
                    }
                    StandardSettings.Add(setting);
                }

                // Must run before the groups are rebuilt, because the grouping separates rows by
                // their IsNew flag.
                ObserveConfigSettings();
                RebuildConfigCategoryGroups();

                // Load presets
                LoadPresets(configPath);

                OnPropertyChanged(nameof(ShowRayReconstructionButton));
                // The watcher starts only after a complete rebuild succeeds.
                StartConfigWatcher();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load the config: {ex.Message}";
            }
        }

        /// <summary>
        /// False until ObserveConfigSettings has created the tracker. After that it is true when
        /// any row's key is new for the current game. It is re-raised at the start of every
        /// regroup.
        /// </summary>
        public bool HasNewSettings =>
            SelectedGame != null && _newSettingsTracker != null &&
            ConfigSettings.Any(setting => _newSettingsTracker.IsNew(SelectedGame.Name, setting.Key));

        /// <summary>
        /// Skipped when no game is selected or there are no rows. The known-keys file is written
        /// only when Observe reports a change. Afterwards, every row's IsNew is recomputed from the
        /// tracker.
        /// </summary>
        private void ObserveConfigSettings()
        {
            if (SelectedGame == null || ConfigSettings.Count == 0)
                return;

            // Created once from the saved file, the first time a game with rows is observed. Later
            // calls reuse the in-memory data instead of rereading the file.
            _newSettingsTracker ??= new NewSettingsTracker(
                _dataService.LoadData<Dictionary<string, HashSet<string>>>("known_config_settings.json"));
            if (_newSettingsTracker.Observe(SelectedGame.Name, ConfigSettings.Select(setting => setting.Key)))
            {
                try
                {
                    _dataService.SaveData("known_config_settings.json", _newSettingsTracker.KnownSettings);
                }
                catch (Exception)
                {
                    // The next save will record any keys that could not be persisted now.
                }
            }

            foreach (var setting in ConfigSettings)
            {
                setting.IsNew = _newSettingsTracker.IsNew(SelectedGame.Name, setting.Key);
            }
        }

        /// <summary>
        /// Rebuilds both the group list and the category list from StandardSettings on every call.
        /// Admin-only rows are never shown. A non-empty query keeps only rows whose key, display
        /// name, description, category or keybind contains it, ignoring case.
        /// </summary>
        private void RebuildConfigCategoryGroups()
        {
            OnPropertyChanged(nameof(HasNewSettings));
            StandardConfigCategories.Clear();
            AvailableConfigCategories.Clear();

            var query = ConfigSearchText.Trim();
            // Trimming means a query made only of spaces counts as no search.
            var hasQuery = query.Length > 0;
            var matchingSettings = StandardSettings
                .Where(setting =>
                    !setting.AdminOnly &&
                    (!hasQuery || ContainsSearchText(setting.Key, query) ||
                    ContainsSearchText(setting.DisplayName, query) ||
                     ContainsSearchText(setting.Description, query) ||
                     ContainsSearchText(setting.Category, query) ||
                     ContainsSearchText(setting.Keybind, query)))
                .ToList();

            // New rows are pulled out here and excluded from the category groups below, so each
            // row appears exactly once.
            var recentlyAddedSettings = matchingSettings
                .Where(setting => !setting.AdminOnly && setting.IsNew)
                .ToList();

            if (recentlyAddedSettings.Count > 0)
            {
                // The New Settings group always has a header and is not looked up in the collapsed
                // set. It is placed ahead of every category group.
                var newSettingsGroup = new ConfigCategoryGroup
                {
                    Name = "New Settings",
                    ShowHeader = true
                };

                foreach (var setting in recentlyAddedSettings)
                {
                    newSettingsGroup.Settings.Add(setting);
                }

                StandardConfigCategories.Add(newSettingsGroup);
                AvailableConfigCategories.Add(newSettingsGroup.Name);
            }

            AddCategoryGroups(
                matchingSettings.Where(setting => !setting.AdminOnly && !setting.IsNew),
                StandardConfigCategories,
                hasQuery);

            // The category list comes from all rows rather than the search matches, so navigation
            // targets do not shrink while searching. Distinct ignores case and keeps the first
            // spelling met.
            foreach (var category in StandardSettings
                .Select(setting => GetConfigCategoryName(setting.Category))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                AvailableConfigCategories.Add(category);
            }

            // The total is ConfigSettings.Count, which includes admin-only rows, so a search might
            // read "3 of 120" even when fewer rows are visible without a query.
            var matchCount = StandardConfigCategories.Sum(group => group.Count);
            ConfigSearchSummary = hasQuery ? $"{matchCount} of {ConfigSettings.Count}" : string.Empty;
            HasNoConfigSearchResults = hasQuery && matchCount == 0;
        }

        /// <summary>
        /// With categories shown, rows are grouped by category name (blank becomes General),
        /// ignoring case, in order of first appearance. With categories hidden, everything goes
        /// into one unnamed group with no header. Empty input adds no group.
        /// </summary>
        private void AddCategoryGroups(
            IEnumerable<ConfigSetting> settings,
            ObservableCollection<ConfigCategoryGroup> target,
            bool searchActive)
        {
            var groups = _showCategories
                ? settings.GroupBy(setting => GetConfigCategoryName(setting.Category), StringComparer.OrdinalIgnoreCase)
                : settings.GroupBy(setting => string.Empty);

            foreach (var group in groups)
            {
                // During a search every group starts expanded so its matches are visible.
                // Otherwise the group reopens in the state stored in the collapsed set.
                var categoryGroup = new ConfigCategoryGroup
                {
                    Name = group.Key,
                    ShowHeader = _showCategories,
                    IsCollapsed = !searchActive && _collapsedConfigCategories.Contains(group.Key)
                };

                foreach (var setting in group)
                {
                    categoryGroup.Settings.Add(setting);
                }

                target.Add(categoryGroup);
            }
        }

        private static string GetConfigCategoryName(string? category)
        {
            // Null, empty or whitespace-only categories such as "  " all map to General, matching
            // the names used for grouping.
            return string.IsNullOrWhiteSpace(category) ? "General" : category;
        }

        private static bool ContainsSearchText(string? value, string query)
        {
            // A null field makes the lifted comparison false, so a missing description or keybind
            // never matches.
            return value?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ToggleConfigCategory(ConfigCategoryGroup? category)
        {
            // Groups without a header, such as the single group when categories are hidden, cannot
            // be collapsed.
            if (category == null || !category.ShowHeader)
            {
                return;
            }

            SetConfigCategoryCollapsed(category.Name, !category.IsCollapsed);
        }

        /// <summary>
        /// Updates the collapsed set that AddCategoryGroups reads on the next rebuild, and also
        /// flips every group currently shown whose name matches ignoring case, so no regroup is
        /// needed.
        /// </summary>
        private void SetConfigCategoryCollapsed(string categoryName, bool collapsed)
        {
            if (collapsed)
            {
                _collapsedConfigCategories.Add(categoryName);
            }
            else
            {
                _collapsedConfigCategories.Remove(categoryName);
            }

            foreach (var category in StandardConfigCategories
                .Where(group => string.Equals(group.Name, categoryName, StringComparison.OrdinalIgnoreCase)))
            {
                category.IsCollapsed = collapsed;
            }
        }

        private void SetAllConfigCategoriesCollapsed(bool collapsed)
        {
            // Only groups with a header are touched. Their names go into, or come out of, the set
            // so later rebuilds keep the same state.
            foreach (var category in StandardConfigCategories.Where(group => group.ShowHeader))
            {
                if (collapsed)
                {
                    _collapsedConfigCategories.Add(category.Name);
                }
                else
                {
                    _collapsedConfigCategories.Remove(category.Name);
                }

                category.IsCollapsed = collapsed;
            }
        }

        // Clears the search, expands the requested category (matched case-insensitively)
        // and asks the page to scroll to the first setting of that category.
        public void NavigateToConfigCategory(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return;
            }

            ConfigSearchText = string.Empty;
            SetConfigCategoryCollapsed(categoryName, false);

            var targetSetting = StandardConfigCategories
                .FirstOrDefault(group => string.Equals(group.Name, categoryName, StringComparison.OrdinalIgnoreCase))
                ?.Settings.FirstOrDefault();

            // No scroll is requested when no group matches the name or the matching group has no
            // rows.
            if (targetSetting != null)
            {
                ScrollToSettingRequested?.Invoke(targetSetting);
            }
        }

        private List<ConfigSetting> GetAllSettings()
        {
            // Use the ConfigSettings property that's already updated with the latest values
            return ConfigSettings.ToList();
        }

        /// <summary>
        /// Emptying the rows first means the following LoadConfig cannot take the in-place update
        /// path and always rebuilds. LoadConfig restarts the watcher when it succeeds.
        /// </summary>
        private void ForceLoadConfig()
        {
            try
            {
                StopConfigWatcher();
                ConfigSettings.Clear();
                StandardSettings.Clear();
                OnPropertyChanged(nameof(ShowRayReconstructionButton));

                LoadConfig();
            }
            catch (Exception)
            {
                // Clean silent error handling
            }
        }

        private void LoadPresets(string configPath)
        {
            var presetNames = _configService.GetAvailablePresets(configPath, SelectedGame);
            // Migration runs before the list is built so that custom presets found in the file can
            // appear through the library.
            MigrateCustomPresetsToLibrary(configPath, presetNames);
            RefreshPresetList(configPath);
        }

        /// <summary>
        /// The three action entries always lead the list. The file presets follow in sorted order
        /// and are passed to the library service, which yields the names to list after them.
        /// </summary>
        private void RefreshPresetList(string configPath)
        {
            AvailablePresets.Clear();
            AvailablePresets.Add(SavePresetAction);
            AvailablePresets.Add(ManageSavedPresetsAction);
            AvailablePresets.Add(ImportPresetAction);

            var sortedPresets = _configService.GetAvailablePresets(configPath, SelectedGame)
                .OrderBy(p => p.StartsWith("uplus_", StringComparison.OrdinalIgnoreCase)
                    ? -1
                    : Array.IndexOf(QualityPresetOrder, p.ToLower()));

            foreach (var preset in _presetLibraryService.GetAvailablePresetNames(
                SelectedGame?.Name,
                sortedPresets))
            {
                AvailablePresets.Add(preset);
            }
        }

        private void MigrateCustomPresetsToLibrary(string configPath, IEnumerable<string> presetNames)
        {
            if (SelectedGame == null)
            {
                return;
            }

            // Each preset is handled on its own: non-custom presets and those with no values are
            // skipped, and a failure on one does not stop the rest.
            foreach (var presetName in presetNames)
            {
                try
                {
                    if (!_configService.IsCustomPreset(configPath, presetName, SelectedGame))
                    {
                        continue;
                    }

                    var values = _configService.GetPresetValues(configPath, presetName, SelectedGame);
                    if (values == null || values.Count == 0)
                    {
                        continue;
                    }

                    var description = _configService.GetPresetDescription(configPath, presetName, SelectedGame);
                    _presetLibraryService.ImportPresetIfMissing(
                        SelectedGame.Name,
                        SelectedGame.DisplayName,
                        presetName,
                        description,
                        values);
                }
                catch (Exception)
                {
                    // A preset migration failure should not prevent the config editor from loading.
                }
            }
        }

        /// <summary>
        /// Values are recorded before anything changes, including any reset, so highlighting
        /// compares against what the user last saw. If the defaults cannot be restored, nothing is
        /// applied. The changes are saved once, and only when applying succeeded.
        /// </summary>
        public async void ApplyPreset(string presetName)
        {
            if (SelectedGame?.HasNorviVia != true)
                return;

            var configPath = SelectedGame.GetConfigPath();
            if (configPath == null) return;

            var oldValues = ConfigSettings.ToDictionary(s => s.Key, s => s.Value);

            try
            {
                // For names accepted by TryParseTemplatePreset, the file is restored to its
                // defaults and the rows reloaded first.
                if (TryParseTemplatePreset(presetName, out _, out _, out _))
                {
                    if (!await _modService.RestoreDefaults(SelectedGame))
                    {
                        return;
                    }
                    // The rows are rebuilt from the restored file so the preset lands on the
                    // defaults rather than on the values the rows held before.
                    ForceLoadConfig();
                }

                bool applyResult;
                // A library preset with the same name takes precedence over the file's own preset.
                // It counts as applied when at least one value was accepted.
                if (_presetLibraryService.TryGetPreset(SelectedGame.Name, presetName, out var customPreset))
                {
                    applyResult = ApplyOverrideValues(
                        customPreset!.Settings,
                        ConfigSettings) > 0;
                }
                else
                {
                    // Detached so the handler does not run for each value the service writes. The
                    // finally block reattaches it even if the service throws, so the rows keep it.
                    foreach (var setting in ConfigSettings)
                    {
                        setting.PropertyChanged -= Setting_PropertyChanged;
                    }

                    try
                    {
                        applyResult = _configService.ApplyPreset(configPath, presetName, ConfigSettings.ToList(), SelectedGame);
                    }
                    finally
                    {
                        foreach (var setting in ConfigSettings)
                        {
                            setting.PropertyChanged += Setting_PropertyChanged;
                        }
                    }
                }

                if (applyResult)
                {
                    await _configService.SaveConfig(configPath, ConfigSettings.ToList());
                    
                    // Only highlight what actually changed
                    HighlightAndScrollChanges(oldValues);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to apply preset: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns empty lists when no configured game is selected. If QualityPresetOrder lists low
        /// before high, presets uplus_recommended, High, Low and Custom give a true defaults flag,
        /// quality presets Low and High, and Custom as the only other preset.
        /// </summary>
        public (bool HasDefaults, List<string> QualityPresets, List<string> OtherPresets) GetWizardPresets()
        {
            var configPath = SelectedGame?.GetConfigPath();
            if (SelectedGame?.HasNorviVia != true || configPath == null)
                return (false, new List<string>(), new List<string>());

            var presetNames = _configService.GetAvailablePresets(configPath, SelectedGame);

            // The defaults step is offered only when a uplus_recommended preset exists; that
            // preset is excluded from the other list.
            var hasDefaults = presetNames.Any(p =>
                p.Equals("uplus_recommended", StringComparison.OrdinalIgnoreCase));

            // Quality presets follow QualityPresetOrder. The remaining presets are sorted
            // alphabetically, ignoring case, under the current culture.
            var qualityPresets = presetNames
                .Where(p => QualityPresetOrder.Contains(p.ToLower()))
                .OrderBy(p => Array.IndexOf(QualityPresetOrder, p.ToLower()))
                .ToList();

            var otherPresets = presetNames
                .Where(p => !p.Equals("uplus_recommended", StringComparison.OrdinalIgnoreCase)
                            && !QualityPresetOrder.Contains(p.ToLower()))
                .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return (hasDefaults, qualityPresets, otherPresets);
        }

        /// <summary>
        /// Returns clones, so the wizard can edit values without touching the live rows. Category
        /// text is compared ignoring case, and rows with a blank category are not mapped to General
        /// here.
        /// </summary>
        public List<ConfigSetting> GetWizardCategorySettings(string category)
        {
            if (string.IsNullOrEmpty(category))
                return new List<ConfigSetting>();

            return ConfigSettings
                .Where(s => string.Equals(s.Category, category, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Clone())
                .ToList();
        }

        public bool HasSetting(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            return ConfigSettings.Any(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns a clone of the first row whose key matches ignoring case, or null when none
        /// matches.
        /// </summary>
        public ConfigSetting? GetWizardSetting(string key)
        {
            return ConfigSettings
                .FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase))
                ?.Clone();
        }

        public bool CanResetToDefaults()
        {
            var configPath = SelectedGame?.GetConfigPath();
            if (SelectedGame?.HasNorviVia != true || configPath == null)
                return false;
            // The defaults file is found by replacing ".ini" in the path, so game.ini is checked
            // as game.default.
            return File.Exists(configPath.Replace(".ini", ".default"));
        }

        /// <summary>
        /// Runs an optional reset first, then each preset in list order, so later presets overwrite
        /// earlier ones on shared keys, and finally the overrides, which therefore win. Handlers
        /// are detached for the whole apply. A reset alone still triggers highlighting, so its
        /// differences are shown.
        /// </summary>
        public async void ApplyWizardConfiguration(
            bool resetFirst,
            IReadOnlyList<string>? presetNames,
            IReadOnlyDictionary<string, string>? overrides)
        {
            if (SelectedGame?.HasNorviVia != true) return;
            var configPath = SelectedGame.GetConfigPath();
            if (configPath == null) return;

            var hasPresets = presetNames != null && presetNames.Count > 0;
            var hasOverrides = overrides != null && overrides.Count > 0;
            // With nothing requested, the method returns before recording any values.
            if (!resetFirst && !hasPresets && !hasOverrides) return;

            var oldValues = ConfigSettings.ToDictionary(s => s.Key, s => s.Value);
            var didReset = false;

            if (resetFirst)
            {
                try
                {
                    var resetSuccess = await _modService.RestoreDefaults(SelectedGame);
                    if (resetSuccess)
                    {
                        ForceLoadConfig();
                        didReset = true;
                    }
                }
                catch (Exception)
                {
                    // Intentionally swallow: caller has no UI to surface a reset failure,
                    // and we still want to attempt the presets/overrides that follow.
                }
            }

            try
            {
                // Runs after any reset, so it detaches from the rows that ForceLoadConfig just
                // created.
                foreach (var setting in ConfigSettings)
                {
                    setting.PropertyChanged -= Setting_PropertyChanged;
                }

                var changed = false;
                if (hasPresets)
                {
                    foreach (var presetName in presetNames!)
                    {
                        if (string.IsNullOrEmpty(presetName)) continue;
                        // Each call gets a fresh list holding the same row objects, so the effects
                        // of successive presets accumulate on the rows.
                        var applied = _configService.ApplyPreset(configPath, presetName, ConfigSettings.ToList(), SelectedGame);
                        if (applied) changed = true;
                    }
                }

                if (hasOverrides)
                {
                    // A null target means the overrides are written straight to ConfigSettings.
                    var overrideChanged = ApplyOverrideValues(overrides, null) > 0;
                    if (overrideChanged) changed = true;
                }

                if (changed)
                {
                    await _configService.SaveConfig(configPath, ConfigSettings.ToList());
                }

                if (changed || didReset)
                {
                    HighlightAndScrollChanges(oldValues);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to apply the configuration: {ex.Message}";
            }
            finally
            {
                foreach (var setting in ConfigSettings)
                {
                    setting.PropertyChanged += Setting_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Returns how many values were accepted, not how many actually differed, so writing a
        /// row's current value still counts. Keys are matched ignoring case, taking the first row
        /// that matches. Unknown keys, blank values, numbers outside Min or Max, and values
        /// matching none of the options are skipped.
        /// </summary>
        private int ApplyOverrideValues(
            IReadOnlyDictionary<string, string>? overrides,
            IEnumerable<ConfigSetting>? targetSettings = null)
        {
            if (overrides == null || overrides.Count == 0) return 0;
            var applied = 0;
            var settings = targetSettings ?? ConfigSettings;

            foreach (var kvp in overrides)
            {
                var setting = settings.FirstOrDefault(s =>
                    string.Equals(s.Key, kvp.Key, StringComparison.OrdinalIgnoreCase));
                if (setting == null) continue;

                var value = kvp.Value;
                if (string.IsNullOrWhiteSpace(value)) continue;

                // Skip numeric values that fall outside the setting's range.
                if (setting.Type == "numeric")
                {
                    // The normalized string is what gets stored. It is parsed with the invariant
                    // culture only for the range check, so "150" against Max 100 is skipped.
                    value = ConfigSetting.NormalizeNumericString(value, setting.Step);
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numericValue))
                    {
                        if (setting.Min.HasValue && numericValue < setting.Min.Value) continue;
                        if (setting.Max.HasValue && numericValue > setting.Max.Value) continue;
                    }
                }

                // Map the incoming value to the matching option string (ignoring case)
                // when the setting has a discrete options list; skip values that match none.
                if (setting.Options != null && setting.Options.Length > 0)
                {
                    // With options Off and On, an incoming "on" is stored as "On", while "maybe"
                    // is skipped.
                    var matched = setting.Options.FirstOrDefault(option =>
                        string.Equals(option, value, StringComparison.OrdinalIgnoreCase));
                    if (matched == null) continue;
                    value = matched;
                }

                setting.Value = value;
                applied++;
            }

            return applied;
        }

        /// <summary>
        /// Searches in StandardSettings order. Keys absent from the snapshot are ignored. Values
        /// are compared as exact strings, so "1" against "1.0" counts as a change.
        /// </summary>
        private MineTec.Models.ConfigSetting? GetFirstVisibleChangedSetting(
            IDictionary<string, string> oldValues)
        {
            return StandardSettings.FirstOrDefault(setting =>
                oldValues.TryGetValue(setting.Key, out var originalValue) &&
                originalValue != setting.Value);
        }

        private void HighlightAndScrollChanges(IDictionary<string, string> oldValues)
        {
            // First mark and highlight all changed settings
            foreach (var setting in ConfigSettings)
            {
                // Every row is checked, and only rows whose value changed are highlighted and have
                // their performance cost refreshed.
                if (oldValues.TryGetValue(setting.Key, out var oldValue) &&
                    oldValue != setting.Value)
                {
                    setting.HighlightChange();

                    // Update performance cost if visible
                    _configService.UpdatePerformanceCost(setting);
                }
            }

            // Then scroll to the first visible changed setting.
            var firstVisibleSetting = GetFirstVisibleChangedSetting(oldValues);
            if (firstVisibleSetting != null)
            {
                // Expands the row's category before scrolling to it. Blank categories are mapped
                // to General so the name matches the group name, and the name is removed from the
                // collapsed set so later rebuilds keep it open.
                SetConfigCategoryCollapsed(GetConfigCategoryName(firstVisibleSetting.Category), false);
                ScrollToSettingRequested?.Invoke(firstVisibleSetting);
            }
        }

        /// <summary>
        /// A blank or cancelled name does nothing. Otherwise every current row is saved to the
        /// library under the selected game, the log panel is opened, and the preset list is
        /// refreshed so the new preset appears.
        /// </summary>
        private async Task SavePreset()
        {
            var configPath = SelectedGame?.GetConfigPath();
            if (SelectedGame?.HasNorviVia != true || configPath == null)
                return;

            try
            {
                var dialog = new PresetNameDialog();
                var name = await dialog.ShowAsync();

                if (!string.IsNullOrWhiteSpace(name))
                {
                    await _presetLibraryService.SavePresetAsync(
                        SelectedGame.Name,
                        SelectedGame.DisplayName,
                        name,
                        ConfigSettings);

                    ShowLogPanel = true;
                    LogViewModel.LogInfo($"Saved preset '{name}' to the library for '{SelectedGame.DisplayName}'.");
                    RefreshPresetList(configPath);
                }
            }
            catch (Exception ex)
            {
                LogViewModel.LogError(ex.ToString());
                ErrorMessage = $"Failed to save preset: {ex.Message}";
                OnPropertyChanged(nameof(ShowErrorMessage));
            }
        }

        /// <summary>
        /// Acts on any known game, selected or not, but only while nothing is loading and only when
        /// the foreground executable matches the game's executable path, ignoring case. The preset
        /// is re-read from the library by name, so the latest saved values are used. Values are
        /// written to a freshly loaded settings list, not the editor rows, and saved only when at
        /// least one value was accepted.
        /// </summary>
        public async Task ApplyPresetHotkey(SavedGamePreset preset, string? foregroundExecutable)
        {
            if (IsLoading)
            {
                return;
            }

            var game = _allGames.FirstOrDefault(item => string.Equals(item.Name, preset.GameKey, StringComparison.OrdinalIgnoreCase));
            if (game?.HasNorviVia != true ||
                !string.Equals(game.GetExecutablePath(), foregroundExecutable,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var configPath = game.GetConfigPath();
            if (configPath == null)
            {
                return;
            }

            var freshPreset = _presetLibraryService.GetPreset(game.Name, preset.Name);
            if (freshPreset == null)
            {
                return;
            }

            var settings = _configService.LoadConfig(configPath, game);
            if (ApplyOverrideValues(freshPreset.Settings, settings) == 0)
            {
                return;
            }

            await _configService.SaveConfig(configPath, settings);
        }

        public IReadOnlyList<SavedGamePreset> GetAllSavedPresets() =>
            _presetLibraryService.GetAllPresets();
    }
}
