/*
 * Builds the editable settings list for a game's INI-style config by merging four sources: a
 * parser-friendly schema file, the config's current values, an optional .default file, and a
 * performance-cost table embedded as a JSON resource. Display names and descriptions pass through
 * the override services. LoadConfig builds the full list. UpdateExistingSettings refreshes that
 * list in place and returns false when the schema or key set has changed, which tells the caller
 * to call LoadConfig again. SaveConfig writes values back while keeping inline comments, then
 * touches a marker file. Presets are preset_*.ini files and keybinds live in keybinds.ini; the
 * cost table is read once and shared by every method that sets PerformanceCost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MineTec.Models;

namespace MineTec.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Always created internally rather than injected; LoadConfig uses it to overwrite each
        /// setting's Category, and ReloadCategories and CategorizeSettings forward to it.
        /// </summary>
        private readonly ConfigCategoryService _categoryService;
        private readonly IDescriptionOverrideService _descriptionOverrideService;
        private readonly ISettingNameOverrideService _settingNameOverrideService;
        /// <summary>
        /// Maps a setting key to a table from exact value string to cost label, for example
        /// "Shadows" -&gt; {"0": "low", "3": "high"}. A key or value missing from the table yields
        /// "none" wherever it is read.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _performanceCosts;
        private readonly IPathResolutionService _pathService;

        /// <summary>The empty file SaveConfig writes beside the config after each save.</summary>
        public const string ModifiedMarkerFileName = "config_modified";

        /// <summary>
        /// Cuts only at "; " found after the first character. For example, "60 ; fps cap" gives
        /// "60". A value with ";" but no following space, or one that starts with "; ", is returned
        /// unchanged.
        /// </summary>
        private static string StripInlineComment(string value)
        {
            var commentIndex = value.IndexOf("; ", StringComparison.Ordinal);
            return commentIndex > 0 ? value[..commentIndex].TrimEnd() : value;
        }

        /// <summary>
        /// The shorter constructors chain to the full one and supply default implementations for
        /// the services they do not take.
        /// </summary>
        public ConfigService()
            : this(new PathResolutionService(), new DescriptionOverrideService(), new SettingNameOverrideService()) { }
        public ConfigService(IPathResolutionService pathService)
            : this(pathService, new DescriptionOverrideService(), new SettingNameOverrideService()) { }

        public ConfigService(IPathResolutionService pathService, IDescriptionOverrideService descriptionOverrideService)
            : this(pathService, descriptionOverrideService, new SettingNameOverrideService()) { }

        /// <summary>
        /// Null service arguments are replaced with default instances. The cost table is read here
        /// once, so a changed resource is only seen by a new instance.
        /// </summary>
        public ConfigService(IPathResolutionService pathService, IDescriptionOverrideService descriptionOverrideService, ISettingNameOverrideService settingNameOverrideService)
        {
            _categoryService = new ConfigCategoryService();
            _descriptionOverrideService = descriptionOverrideService ?? new DescriptionOverrideService();
            _settingNameOverrideService = settingNameOverrideService ?? new SettingNameOverrideService();
            _performanceCosts = LoadPerformanceCosts();
            _pathService = pathService ?? new PathResolutionService();
        }

        /// <summary>
        /// A missing resource, malformed JSON, a null deserialization result or any other exception
        /// yields an empty table, so every later cost lookup falls back to "none". Trailing commas
        /// in the JSON are accepted.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> LoadPerformanceCosts()
        {
            try
            {
                var resourceStream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("MineTec.src.Data.NorviViaSettings_performance.json");
                
                if (resourceStream != null)
                {
                    var options = new JsonSerializerOptions { AllowTrailingCommas = true };
                    // The using declaration disposes the resource stream once deserialization
                    // returns.
                    using var stream = resourceStream;
                    return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream, options) 
                           ?? new Dictionary<string, Dictionary<string, string>>();
                }
            }
            catch 
            { 
                // Return empty dictionary on any error
            }
            return new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Returns an empty list when the path does not resolve or the file is missing. Only keys
        /// declared in the parser file become settings; config keys without a schema entry are not
        /// included.
        /// </summary>
        public List<ConfigSetting> LoadConfig(string configPath, Game? game = null)
        {
            var settings = new List<ConfigSetting>();
            
            var resolvedConfigPath = _pathService.ResolvePath(configPath);
            if (resolvedConfigPath == null || !File.Exists(resolvedConfigPath))
                return settings;

            // Which directory holds the schema depends on the path and game rules in
            // GetParserConfigDirectory.
            var parserPath = Path.Combine(GetParserConfigDirectory(resolvedConfigPath, game), "parser_friendly_settings.ini");
            var parserSettings = LoadParserFriendlySettings(parserPath);
            var currentValues = LoadCurrentValues(resolvedConfigPath);
            
            // Every ".ini" in the path is replaced, so "cfg/settings.ini" becomes
            // "cfg/settings.default". A path without ".ini" is left unchanged.
            var defaultPath = resolvedConfigPath.Replace(".ini", ".default");
            // When resolution fails, the unresolved path is still checked for existence.
            var resolvedDefaultPath = _pathService.ResolvePath(defaultPath) ?? defaultPath;
            var defaultValues = new Dictionary<string, string>();
            if (File.Exists(resolvedDefaultPath))
            {
                defaultValues = LoadDefaultValues(resolvedDefaultPath);
            }

            foreach (var parserSetting in parserSettings)
            {
                // Get performance cost from JSON based on key and current value
                var performanceCost = "none";
                if (_performanceCosts.TryGetValue(parserSetting.Key, out var valueCosts))
                {
                    // The cost is looked up with the same value the setting will show: the config
                    // value, else the schema Default, else "". The match is exact on the string,
                    // so "1.0" and "1" are different entries.
                    var currentValue = currentValues.GetValueOrDefault(parserSetting.Key, parserSetting.DefaultValue ?? "");
                    performanceCost = valueCosts.GetValueOrDefault(currentValue, "none");
                }

                // DefaultValue prefers the schema Default and only falls back to the .default
                // file. When UseModDescription is set (a Comment starting with "!"), the
                // description override service is skipped.
                settings.Add(new ConfigSetting
                {
                    Key = parserSetting.Key,
                    FriendlyName = _settingNameOverrideService.GetDisplayName(parserSetting.Key),
                    Type = parserSetting.Type,
                    Min = parserSetting.Min,
                    Max = parserSetting.Max,
                    Step = parserSetting.Step,
                    Value = currentValues.GetValueOrDefault(parserSetting.Key, parserSetting.DefaultValue ?? ""),
                    Options = parserSetting.Options,
                    Description = parserSetting.UseModDescription
                        ? parserSetting.Description
                        : (_descriptionOverrideService.GetOverride(parserSetting.Key) ?? parserSetting.Description),
                    Keybind = parserSetting.Keybind,
                    DefaultValue = parserSetting.DefaultValue ?? defaultValues.GetValueOrDefault(parserSetting.Key, ""),
                    PerformanceCost = performanceCost,
                    Category = parserSetting.Category,
                    IsAdvanced = parserSetting.IsAdvanced,
                    ValueType = parserSetting.ValueType
                });
            }

            // Ensure categories are applied consistently
            var groupedSettings = _categoryService.CategorizeSettings(settings);
            // Each setting's Category is overwritten with the name of the group it lands in. A
            // setting that CategorizeSettings places in no group keeps the value from the parser
            // file.
            foreach (var group in groupedSettings)
            {
                foreach (var setting in group.Settings)
                {
                    setting.Category = group.Name;
                }
            }

            // Returns the flat list in parser-file order, not the grouped form.
            return settings;
        }

        /// <summary>
        /// A true result means existingSettings were updated in place; false means the caller must
        /// rebuild with LoadConfig. Unlike LoadConfig, configPath is used here without passing
        /// through the path service.
        /// </summary>
        public bool UpdateExistingSettings(List<ConfigSetting> existingSettings, string configPath, Game? game = null)
        {
            if (!File.Exists(configPath))
                return false;

            var parserPath = Path.Combine(GetParserConfigDirectory(configPath, game), "parser_friendly_settings.ini");
            
            // First check if parser file exists and we should regenerate
            if (File.Exists(parserPath))
            {
                var parserSettings = LoadParserFriendlySettings(parserPath);
                
                // Check if the set of settings keys has changed
                var parserKeys = parserSettings.Select(s => s.Key).ToHashSet();
                var existingKeys = existingSettings.Select(s => s.Key).ToHashSet();
                
                // Set comparison ignores order and duplicate keys; any key added or removed in the
                // schema forces a rebuild.
                if (!parserKeys.SetEquals(existingKeys))
                    return false; // Full regeneration needed
                
                // Check if any descriptions, keybinds or options changed
                foreach (var parserSetting in parserSettings)
                {
                    // A linear search for each schema entry, so the cost grows with the square of
                    // the setting count.
                    var existingSetting = existingSettings.FirstOrDefault(s => s.Key == parserSetting.Key);
                    if (existingSetting != null)
                    {
                        // Only Description, Keybind and Options are compared. Changes to Type,
                        // Min, Max, Step or Default in the schema do not force a rebuild here.
                        if (existingSetting.Description != parserSetting.Description || 
                            existingSetting.Keybind != parserSetting.Keybind ||
                            !AreOptionsEqual(existingSetting.Options, parserSetting.Options))
                                return false;
                    }
                }
            }
            
            // IO and access errors from this read propagate out of this method.
            var currentValues = LoadCurrentValues(configPath);
            var existingSettingKeys = existingSettings.Select(s => s.Key).ToHashSet();
            
            // Check if current values have new keys
            if (currentValues.Keys.Any(k => !existingSettingKeys.Contains(k)))
                return false; // Full regeneration needed
            
            // Update values from the config file
            foreach (var setting in existingSettings)
            {
                if (currentValues.TryGetValue(setting.Key, out var rawVal))
                {
                    // Numeric values pass through ConfigSetting.NormalizeNumericString with the
                    // setting's Step before comparing, so the stored Value is always the
                    // normalized form.
                    var normalizedVal = setting.Type == "numeric" ? ConfigSetting.NormalizeNumericString(rawVal, setting.Step) : rawVal;
                    if (setting.Value != normalizedVal)
                    {
                        setting.Value = normalizedVal;
                        // Update performance cost
                        if (_performanceCosts.TryGetValue(setting.Key, out var valueCosts))
                        {
                            // The cost is refreshed only when the value changed. A key absent from
                            // the cost table keeps whatever cost it had.
                            setting.PerformanceCost = valueCosts.GetValueOrDefault(normalizedVal, "none");
                        }
                    }
                }
            }
            
            return true; // Incremental update successful
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal. Otherwise the comparison is ordinal and
        /// order-sensitive, so {"Low","High"} and {"High","Low"} are not equal.
        /// </summary>
        private bool AreOptionsEqual(string[]? options1, string[]? options2)
        {
            if (options1 == null && options2 == null) return true;
            if (options1 == null || options2 == null) return false;
            if (options1.Length != options2.Length) return false;
            
            for (int i = 0; i < options1.Length; i++)
            {
                if (options1[i] != options2[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads lines of the form Key.Property=Value and gathers consecutive lines with the same
        /// key into one setting; a blank line or a change of key closes the block. Lines without
        /// "=" or whose left side does not split into exactly two parts at "." are ignored. On an
        /// exception, the settings already collected are returned and the block in progress is
        /// dropped.
        /// </summary>
        private List<ConfigSetting> LoadParserFriendlySettings(string parserPath)
        {
            var settings = new List<ConfigSetting>();
            
            if (!File.Exists(parserPath))
                return settings;

            try
            {
                var lines = File.ReadAllLines(parserPath);
                var currentSetting = new ConfigSetting();
                
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    
                    // Blank lines flush the current block, so a key that appears again after a
                    // blank line becomes a second, separate setting.
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        // Empty line indicates end of setting block
                        if (!string.IsNullOrEmpty(currentSetting.Key))
                        {
                            settings.Add(currentSetting);
                            currentSetting = new ConfigSetting();
                        }
                        continue;
                    }
                    
                    var parts = trimmed.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        // The left side is not trimmed, so "Fps .Type" produces the key "Fps "
                        // with a trailing space.
                        var keyParts = parts[0].Split('.');
                        if (keyParts.Length == 2)
                        {
                            var key = keyParts[0];
                            var property = keyParts[1];
                            // Only surrounding double quotes are removed; inner quotes and spaces
                            // stay.
                            var value = parts[1].Trim('"');
                            
                            // Switching keys flushes the previous setting. A key that reappears
                            // later starts another setting with the same Key.
                            if (currentSetting.Key != key)
                            {
                                if (!string.IsNullOrEmpty(currentSetting.Key))
                                {
                                    settings.Add(currentSetting);
                                }
                                currentSetting = new ConfigSetting { Key = key };
                            }
                            
                            switch (property)
                            {
                                case "Comment":
                                    // The description is the text after the first ";". For
                                    // example, "!Mod text; Shown text" gives "Shown text" and sets
                                    // UseModDescription. Without a ";", the whole value is kept,
                                    // including any leading "!".
                                    var commentIndex = value.IndexOf(';');
                                    currentSetting.Description = commentIndex >= 0 ? value[(commentIndex + 1)..].Trim() : value;
                                    if (value.StartsWith("!"))
                                    {
                                        currentSetting.UseModDescription = true;
                                    }
                                    break;
                                case "Type":
                                    currentSetting.Type = value;
                                    break;
                                case "Default":
                                    currentSetting.DefaultValue = value;
                                    break;
                                case "Category":
                                    // Only IsAdvanced is derived from this property; Category
                                    // itself is left for the category service in LoadConfig.
                                    currentSetting.IsAdvanced = value == "Advanced";
                                    break;
                                case "Values":
                                case "UserSettings":
                                    // Both property names write Options, so whichever appears
                                    // later wins. The parts are not trimmed, so "Low, High" gives
                                    // "Low" and " High".
                                    currentSetting.Options = value.Split(',');
                                    break;
                                case "Shortcut":
                                    currentSetting.Keybind = value;
                                    break;
                                case "ValueType":
                                    currentSetting.ValueType = value;
                                    break;
                                case "Min":
                                    // Invariant culture means "0.5" parses the same under every
                                    // locale. An unparsable value leaves the previous Min in
                                    // place; Max and Step below follow the same rule.
                                    if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var minVal))
                                        currentSetting.Min = minVal;
                                    break;
                                case "Max":
                                    if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var maxVal))
                                        currentSetting.Max = maxVal;
                                    break;
                                case "Step":
                                    if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var stepVal))
                                        currentSetting.Step = stepVal;
                                    break;
                            }
                        }
                    }
                }
                
                // Add the last setting if any
                if (!string.IsNullOrEmpty(currentSetting.Key))
                {
                    settings.Add(currentSetting);
                }
            }
            catch 
            { 
                // Return empty settings on any parsing error
            }

            return settings;
        }

        /// <summary>
        /// The regex accepts only word-character keys with no spaces around "=" and a non-empty
        /// value, so "Fps = 60", "Fps=" and "[Section]" are skipped. A later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private Dictionary<string, string> LoadCurrentValues(string configPath)
        {
            var values = new Dictionary<string, string>();
            
            try
            {
                var lines = File.ReadAllLines(configPath);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";"))
                        continue;

                    // Parse key=value pairs
                    var match = Regex.Match(trimmed, @"^(\w+)=(.+)$");
                    if (match.Success)
                    {
                        values[match.Groups[1].Value] = StripInlineComment(match.Groups[2].Value);
                    }
                }
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
            { 
                // A file that cannot be read throws, so that no caller takes the defaults for the
                // user's values and saves them over the file.
            }
            
            return values;
        }

        /// <summary>
        /// Parses the same way as LoadCurrentValues but keeps the whole right side, and any error
        /// yields the values read so far, possibly none.
        /// </summary>
        private Dictionary<string, string> LoadDefaultValues(string defaultPath)
        {
            var values = new Dictionary<string, string>();
            
            try
            {
                var lines = File.ReadAllLines(defaultPath);
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";"))
                        continue;

                    // .default files store raw defaults and must keep comments intact
                    var match = Regex.Match(trimmed, @"^(\w+)=(.+)$");
                    if (match.Success)
                    {
                        values[match.Groups[1].Value] = match.Groups[2].Value;
                    }
                }
            }
            catch 
            { 
                // Return empty values on any error
            }
            
            return values;
        }

        /// <summary>
        /// Runs synchronously and reports failure as a faulted Task rather than throwing, so an
        /// error is only seen when the caller awaits or inspects the result. When the file is
        /// missing, all values are written as new lines.
        /// </summary>
        public Task SaveConfig(string configPath, List<ConfigSetting> settings)
        {
            try
            {
                var resolvedConfigPath = _pathService.ResolvePath(configPath);
                if (resolvedConfigPath == null)
                {
                    throw new Exception($"Could not resolve config path: {configPath}");
                }

                var lines = File.Exists(resolvedConfigPath) 
                    ? File.ReadAllLines(resolvedConfigPath).ToList() 
                    : new List<string>();
                // ToDictionary throws on duplicate keys in settings, which faults the Task before
                // anything is written.
                var updatedValues = settings.ToDictionary(s => s.Key, s => s.Value);

                // Update existing lines in-place to preserve inline comments
                for (int i = 0; i < lines.Count; i++)
                {
                    var trimmed = lines[i].Trim();
                    var match = Regex.Match(trimmed, @"^(\w+)=(.+)$");
                    // Only the first line for a key is rewritten, because the key is then removed
                    // from updatedValues; later duplicate lines keep their old values. The
                    // rewritten line is built from the trimmed text, so its indentation is
                    // dropped.
                    if (match.Success && updatedValues.ContainsKey(match.Groups[1].Value))
                    {
                        var key = match.Groups[1].Value;
                        var rest = match.Groups[2].Value;
                        // With "Fps=60 ; cap" and a new value of 30: rest is "60 ; cap", the
                        // comment index is 3, inlineComment is "; cap", and the line becomes
                        // "Fps=30; cap".
                        var commentIndex = rest.IndexOf("; ", StringComparison.Ordinal);
                        var inlineComment = commentIndex > 0 ? rest[commentIndex..] : "";
                        lines[i] = key + "=" + updatedValues[key] + inlineComment;
                        updatedValues.Remove(key);
                    }
                }

                // Append any new keys that weren't in the original file
                foreach (var kvp in updatedValues)
                {
                    // Keys not found in the file are appended at the end, in dictionary
                    // enumeration order.
                    lines.Add($"{kvp.Key}={kvp.Value}");
                }
                
                File.WriteAllLines(resolvedConfigPath, lines);
                
                // Update the config_modified file to signal version change
                var modifiedPath = Path.Combine(Path.GetDirectoryName(resolvedConfigPath)!, ModifiedMarkerFileName);
                File.WriteAllText(modifiedPath, string.Empty);
                
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The file "preset_Ultra.ini" yields "Ultra", which is then passed through
        /// PresetNameAlias.ToDisplayName. Every "preset_" in the name is removed, not just the
        /// prefix.
        /// </summary>
        public List<string> GetAvailablePresets(string configPath, Game? game = null)
        {
            var presets = new List<string>();
            var presetDir = GetPresetDirectory(configPath, game);
            
            var resolvedPresetDir = _pathService.ResolvePath(presetDir);
            if (resolvedPresetDir == null)
                return presets;

            if (Directory.Exists(resolvedPresetDir))
            {
                foreach (var file in Directory.GetFiles(resolvedPresetDir, "preset_*.ini"))
                {
                    var name = Path.GetFileNameWithoutExtension(file).Replace("preset_", "");
                    presets.Add(PresetNameAlias.ToDisplayName(name));
                }
            }

            // The case-insensitive Distinct collapses names that map to the same display name and
            // differ only in case.
            return presets.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns false only when the preset file is missing; true does not mean any value
        /// changed. Preset keys are matched to settings with case-sensitive equality, and values
        /// outside a non-empty Options list are skipped without notice.
        /// </summary>
        public bool ApplyPreset(string configPath, string presetName, List<ConfigSetting> currentSettings, Game? game = null)
        {
            var presetValues = GetPresetValues(configPath, presetName, game);
            if (presetValues == null) return false;

            foreach (var kvp in presetValues)
            {
                var setting = currentSettings.FirstOrDefault(s => s.Key == kvp.Key);
                if (setting != null)
                {
                    var finalValue = kvp.Value;
                    if (setting.Type == "numeric")
                        finalValue = ConfigSetting.NormalizeNumericString(finalValue, setting.Step);
                    
                    // Validation: Only apply if option is valid (if options are defined)
                    bool isValid = (setting.Options == null || setting.Options.Length == 0) || setting.Options.Contains(finalValue);
                    
                    if (isValid)
                    {
                        setting.Value = finalValue;
                    }
                }
            }
            return true;
        }

        /// <summary>Returns the raw value map for a preset.</summary>
        public Dictionary<string, string>? GetPresetValues(string configPath, string presetName, Game? game = null)
        {
            var presetDir = GetPresetDirectory(configPath, game);
            var filePresetName = PresetNameAlias.ToStorageName(presetName);
            var presetPath = Path.Combine(presetDir, $"preset_{filePresetName}.ini");
            if (!File.Exists(presetPath)) return null;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var lines = File.ReadAllLines(presetPath);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";"))
                    continue;

                var match = Regex.Match(trimmed, @"^(\w+)=(.+)$");
                if (match.Success)
                {
                    values[match.Groups[1].Value] = StripInlineComment(match.Groups[2].Value);
                }
            }

            return values;
        }

        public string GetPresetDescription(string configPath, string presetName, Game? game = null)
        {
            try
            {
                var presetDir = GetPresetDirectory(configPath, game);
                var filePresetName = PresetNameAlias.ToStorageName(presetName);
                var presetPath = Path.Combine(presetDir, $"preset_{filePresetName}.ini");
                
                if (!File.Exists(presetPath))
                    return string.Empty;

                // The lines are not trimmed, so a description line with leading whitespace is not
                // found; the prefix itself matches case-insensitively.
                var descriptionLine = File.ReadLines(presetPath).FirstOrDefault(line => 
                    line.StartsWith(";description=", StringComparison.OrdinalIgnoreCase));
                
                if (descriptionLine == null)
                    return string.Empty;

                return descriptionLine.Substring(";description=".Length).Trim();
            }
            catch 
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A preset counts as custom only when its first line is exactly ";custom_preset", matched
        /// case-sensitively with no trimming. An empty file or any error gives false.
        /// </summary>
        public bool IsCustomPreset(string configPath, string presetName, Game? game = null)
        {
            try
            {
                var presetDir = GetPresetDirectory(configPath, game);
                var filePresetName = PresetNameAlias.ToStorageName(presetName);
                var presetPath = Path.Combine(presetDir, $"preset_{filePresetName}.ini");
                
                if (!File.Exists(presetPath)) return false;

                var firstLine = File.ReadLines(presetPath).FirstOrDefault();
                return firstLine == ";custom_preset";
            }
            catch 
            {
                return false;
            }
        }

        public bool DeletePreset(string configPath, string presetName, Game? game = null)
        {
            try
            {
                // Non-custom presets are never deleted, and any failure, including a failed
                // delete, returns false.
                if (!IsCustomPreset(configPath, presetName, game)) return false;

                var presetDir = GetPresetDirectory(configPath, game);
                var filePresetName = PresetNameAlias.ToStorageName(presetName);
                var presetPath = Path.Combine(presetDir, $"preset_{filePresetName}.ini");
                
                File.Delete(presetPath);
                return true;
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// A ";" line becomes the description of the next key line, and a later comment line
        /// replaces an earlier one. A blank line or a "[" section line clears it. If an exception
        /// stops parsing, the pairs read so far are kept. A missing file or a file with no pairs
        /// returns the defaults.
        /// </summary>
        public List<Keybind> LoadKeybinds(string configPath)
        {
            var keybinds = new List<Keybind>();
            var keybindPath = Path.Combine(Path.GetDirectoryName(configPath)!, "keybinds.ini");
            
            if (!File.Exists(keybindPath))
                return GetDefaultKeybinds();

            try
            {
                var lines = File.ReadAllLines(keybindPath);
                string currentDescription = "";
                
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    
                    if (trimmed.StartsWith(";"))
                    {
                        currentDescription = trimmed.Substring(1).Trim();
                        continue;
                    }
                    
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("["))
                    {
                        if (!string.IsNullOrEmpty(currentDescription)) 
                            currentDescription = "";
                        continue;
                    }

                    var parts = trimmed.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        keybinds.Add(new Keybind
                        {
                            Action = parts[0].Trim(),
                            Key = parts[1].Trim(),
                            Description = currentDescription
                        });
                        currentDescription = "";
                    }
                }
            }
            catch 
            { 
                // Return default keybinds on any error
            }

            return keybinds.Count > 0 ? keybinds : GetDefaultKeybinds();
        }

        /// <summary>
        /// Rewrites the whole file under a single [GlobalKeybinds] section. Each description is
        /// written with a "; " prefix, which LoadKeybinds strips again, so a save and reload
        /// round-trips descriptions. Errors come back as a faulted Task.
        /// </summary>
        public Task SaveKeybinds(string configPath, List<Keybind> keybinds)
        {
            try
            {
                var keybindPath = Path.Combine(Path.GetDirectoryName(configPath)!, "keybinds.ini");
                var lines = new List<string> { "[GlobalKeybinds]" };

                foreach (var keybind in keybinds)
                {
                    if (!string.IsNullOrEmpty(keybind.Description))
                        lines.Add($"; {keybind.Description}");
                    
                    lines.Add($"{keybind.Action}={keybind.Key}");
                    lines.Add("");
                }

                File.WriteAllLines(keybindPath, lines);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// A new list is built on each call, so callers can change it without affecting later
        /// defaults.
        /// </summary>
        private List<Keybind> GetDefaultKeybinds()
        {
            return new List<Keybind>
            {
                new() { Action = "ApplySettings", Key = "F12", Description = "Apply settings keybind" },
                new() { Action = "DisableDynamicFPS", Key = "ALT+F12", Description = "Turn off dynamic FPS keybind" },
                new() { Action = "ResetToGameDefaults", Key = "ALT+F2", Description = "Reset to game defaults keybind" }
            };
        }

        /// <summary>
        /// Accepts at most one "+". The modifier is upper-cased but not trimmed, so "alt+F12"
        /// passes while " ALT+F1" and "CTRL+SHIFT+A" fail. The main key only has to be non-blank,
        /// so "ALT+" fails and any other text passes.
        /// </summary>
        public bool ValidateKeybind(string keybind)
        {
            if (string.IsNullOrWhiteSpace(keybind))
                return false;

            var validModifiers = new[] { "ALT", "CTRL", "CONTROL", "SHIFT" };
            var parts = keybind.Split('+');
            
            if (parts.Length > 2)
                return false;
            
            if (parts.Length == 2 && !validModifiers.Contains(parts[0].ToUpper()))
                return false;

            var mainKey = parts.Length == 2 ? parts[1] : parts[0];
            return !string.IsNullOrWhiteSpace(mainKey);
        }

        private string GetParserConfigDirectory(string configPath, Game? game)
        {
            // Both Contains checks are case-insensitive substring matches on the whole path. Any
            // path containing "ue4ss" always falls through to the config's own directory.
            if (!configPath.Contains("ue4ss", StringComparison.OrdinalIgnoreCase) &&
                (configPath.Contains("binaries", StringComparison.OrdinalIgnoreCase) || 
                 GamePathService.HasExecutableDirectory(game!)))
            {
                // The mod config directory is used only when a game is given and GetUE4SSPath
                // returns a path; otherwise the config's own directory is used.
                if (game != null)
                {
                    var ue4ssPath = GamePathService.GetUE4SSPath(game, _pathService);
                    if (ue4ssPath != null)
                    {
                        var targetPath = Path.Combine(ue4ssPath, "Mods", "NorviViaExtensions", "scripts", "config");
                        return _pathService.ResolvePath(targetPath) ?? targetPath;
                    }
                }
            }
            var defaultPath = Path.GetDirectoryName(configPath) ?? "";
            return _pathService.ResolvePath(defaultPath) ?? defaultPath;
        }

        /// <summary>
        /// Unlike GetParserConfigDirectory, this uses the mod config directory whenever a game is
        /// given and its path is found, whatever configPath contains.
        /// </summary>
        private string GetPresetDirectory(string configPath, Game? game)
        {
            if (game != null)
            {
                var ue4ssPath = GamePathService.GetUE4SSPath(game, _pathService);
                if (ue4ssPath != null)
                {
                    var targetPath = Path.Combine(ue4ssPath, "Mods", "NorviViaExtensions", "scripts", "config");
                    return _pathService.ResolvePath(targetPath) ?? targetPath;
                }
            }
            
            var defaultPath = Path.GetDirectoryName(configPath) ?? "";
            return _pathService.ResolvePath(defaultPath) ?? defaultPath;
        }

        /// <summary>
        /// Gets the legacy config path for NorviViaConfig.ini in the win folder.
        /// </summary>
        private string? GetLegacyConfigPath(Game game)
        {
            // Returns a path only when it resolves and the file exists; a missing folder, a
            // missing file or any exception gives null.
            if (game == null) return null;
            try
            {
                var winFolder = GamePathService.FindWinFolder(game, _pathService);
                if (winFolder != null)
                {
                    var legacyPath = Path.Combine(winFolder, "NorviViaConfig.ini");
                    var resolvedLegacy = _pathService.ResolvePath(legacyPath);
                    if (resolvedLegacy != null && File.Exists(resolvedLegacy))
                    {
                        return resolvedLegacy;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Recomputes the cost from the setting's current Value. When the key is absent from the
        /// table, the existing cost is left as it is.
        /// </summary>
        public void UpdatePerformanceCost(ConfigSetting setting)
        {
            if (setting == null)
                return;
                
            if (_performanceCosts.TryGetValue(setting.Key, out var valueCosts))
            {
                setting.PerformanceCost = valueCosts.GetValueOrDefault(setting.Value, "none");
            }
        }

        public Dictionary<string, Dictionary<string, string>> GetPerformanceCosts()
        {
            // Returns the shared table itself, so any change a caller makes affects every later
            // cost lookup in this instance.
            return _performanceCosts;
        }

        public void ReloadDescriptionOverrides()
        {
            // Settings already built keep their descriptions; new overrides appear only in lists
            // built afterward by LoadConfig.
            _descriptionOverrideService.Reload();
        }

        public void ReloadSettingNameOverrides()
        {
            // Names on existing settings change only after ApplySettingNameOverrides or a new
            // LoadConfig.
            _settingNameOverrideService.Reload();
        }

        public void ApplySettingNameOverrides(IEnumerable<ConfigSetting>? settings)
        {
            if (settings == null) return;
            foreach (var setting in settings)
            {
                setting.FriendlyName = _settingNameOverrideService.GetDisplayName(setting.Key);
            }
        }

        public void ReloadCategories()
        {
            _categoryService.Reload();
        }

        public List<ConfigCategory> CategorizeSettings(List<ConfigSetting> settings)
        {
            // Unlike LoadConfig, this returns the groups without writing the group names back into
            // each setting's Category.
            return _categoryService.CategorizeSettings(settings);
        }
    }
}
