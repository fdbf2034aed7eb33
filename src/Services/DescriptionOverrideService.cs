/*
 * Looks up description text for a setting key from a JSON map of keys to text. LoadOverrides tries
 * a cache file in the data directory, then an embedded resource, then falls back to an empty map,
 * and DataSource reports which of the three won. Reload repeats that search.
 */
using System.Reflection;
using System.Text.Json;

namespace MineTec.Services;

public class DescriptionOverrideService : IDescriptionOverrideService
{
    private const string CacheFileName = "description_overrides.json";
    private const string EmbeddedResourceName = "MineTec.src.Data.NorviViaSettings_description_overrides.json";

    private Dictionary<string, string>? _overrides;
    private string _dataSource;

    public DescriptionOverrideService()
    {
        _overrides = new Dictionary<string, string>();
        _dataSource = "Empty";
        LoadOverrides();
    }

    public string? GetOverride(string settingKey)
    {
        if (string.IsNullOrEmpty(settingKey))
            return null;

        // The deserialized dictionary uses its default comparer, so lookup is case-sensitive.
        if (!_overrides.TryGetValue(settingKey, out var value))
            return null;

        // Ignore blank entries and entries that start with '!'
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("!"))
            return null;

        return value;
    }

    public bool HasOverride(string settingKey)
    {
        if (string.IsNullOrEmpty(settingKey))
            return false;

        // True even for blank or '!' entries that GetOverride hides.
        return _overrides.ContainsKey(settingKey);
    }

    public void Reload()
    {
        LoadOverrides();
    }

    public string DataSource => _dataSource;

    private void LoadOverrides()
    {
        var cachePath = Path.Combine(PathService.GetDataPath(), CacheFileName);

        // A cache file that fails to parse falls through to the embedded resource.
        if (File.Exists(cachePath) && TryLoadFromFile(cachePath))
        {
            _dataSource = "Cache";
            return;
        }

        if (LoadFromEmbeddedResource())
        {
            _dataSource = "Embedded";
            return;
        }

        _dataSource = "Empty";
        _overrides = new Dictionary<string, string>();
    }

    private bool TryLoadFromFile(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var options = new JsonSerializerOptions
            {
                AllowTrailingCommas = true
            };
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json, options);
            if (loaded != null)
            {
                // Replaces the whole map; on failure the previous map is kept until the empty
                // fallback.
                _overrides = loaded;
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool LoadFromEmbeddedResource()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(EmbeddedResourceName);
            if (stream == null)
                return false;

            var options = new JsonSerializerOptions
            {
                AllowTrailingCommas = true
            };
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(stream, options);
            if (loaded != null)
            {
                _overrides = loaded;
                return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
