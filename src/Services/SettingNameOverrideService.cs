/*
 * Maps setting keys to display names using a JSON object of key-to-name pairs. On construction and
 * on each Reload it reads the cached file in the data folder. Only when that file is absent,
 * unreadable or parses to null does it fall back to the copy embedded in the assembly, and if both
 * fail the map is empty. GetDisplayName looks up the current map and hands back the key itself
 * when no usable override exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace MineTec.Services;

/// <summary>
/// Resolves DisplayName overrides for mod settings keyed by setting key.
/// Precedence: cached name_overrides.json → embedded baseline.
/// </summary>
public class SettingNameOverrideService : ISettingNameOverrideService
{
    private const string EmbeddedResourceName = "MineTec.src.Data.NorviViaSettings_name_overrides.json";

    private readonly string _cachePath;
    /// <summary>
    /// Replaced as a whole on each Reload instead of being edited in place; lookups are ordinal, so
    /// keys are case-sensitive.
    /// </summary>
    private Dictionary<string, string> _overrides;

    public SettingNameOverrideService()
        : this(Path.Combine(PathService.GetDataPath(), "name_overrides.json"))
    {
    }

    /// <summary>
    /// Takes the cache path directly, so code in the same assembly can point the service at another
    /// file; Reload runs here, so the map is filled before the first lookup.
    /// </summary>
    internal SettingNameOverrideService(string cachePath)
    {
        _cachePath = cachePath;
        _overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        Reload();
    }

    public string GetDisplayName(string settingKey)
    {
        if (string.IsNullOrWhiteSpace(settingKey))
            return settingKey;

        // An override whose value is blank counts as absent, so the raw key is shown.
        if (_overrides.TryGetValue(settingKey, out var value) && !string.IsNullOrWhiteSpace(value))
            return value;

        return settingKey;
    }

    public void Reload()
    {
        // A readable cache file fully replaces the embedded set and nothing is merged, so a key
        // missing from the cache shows as the raw key, not the embedded name.
        if (TryLoadFromFile(_cachePath, out var cached))
        {
            _overrides = cached;
            return;
        }

        _overrides = LoadEmbeddedOverrides();
    }

    private static bool TryLoadFromFile(string path, out Dictionary<string, string> overrides)
    {
        // When the method returns false, overrides is left null and callers must ignore it.
        overrides = null!;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        try
        {
            var options = new JsonSerializerOptions { AllowTrailingCommas = true };
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path), options);
            if (parsed == null)
                return false;

            // Copied into a dictionary with an explicit ordinal comparer, matching the embedded
            // path and the initial map.
            overrides = new Dictionary<string, string>(parsed, StringComparer.Ordinal);
            return true;
        }
        catch (Exception)
        {
            // A read failure or malformed JSON, including a non-string value, returns false, so
            // Reload falls back to the embedded copy.
            return false;
        }
    }

    private static Dictionary<string, string> LoadEmbeddedOverrides()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName);
            // A missing resource gives an empty map instead of an exception, so lookups then
            // return the raw keys.
            if (stream == null)
                return new Dictionary<string, string>(StringComparer.Ordinal);

            var options = new JsonSerializerOptions { AllowTrailingCommas = true };
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(stream, options);
            return parsed != null
                ? new Dictionary<string, string>(parsed, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
