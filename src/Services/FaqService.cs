/*
 * Loads FAQ entries at construction and again on Reload, preferring faq.json in the data folder
 * and falling back to the JSON resource embedded in the assembly. A source is accepted only if it
 * parses and yields at least one entry with a non-blank question and answer; otherwise the next
 * source is tried. If both fail, the list is emptied and DataSource reads "Empty". Read and parse
 * errors are swallowed, so bad data never surfaces as an exception.
 */
using System.Text.Json;
using MineTec.Models;

namespace MineTec.Services;

/// <summary>
/// Provides access to the FAQ database.
/// Priority: cached file in the app data folder > embedded resource.
/// DataSource property indicates which source was used (for diagnostics).
/// </summary>
public class FaqService
{
    private const string CacheFileName = "faq.json";
    private const string EmbeddedResourceName = "MineTec.src.Data.NorviViaSettings_FAQ.json";

    /// <summary>
    /// Replaced rather than mutated on each load, so a list obtained earlier from GetEntries keeps
    /// its old contents after Reload.
    /// </summary>
    private List<FaqEntry> _entries = new();
    private string _dataSource = "Empty";

    /// <summary>
    /// Data origin, for diagnostics: "Cache", "Embedded" or "Empty".
    /// </summary>
    public string DataSource => _dataSource;

    public FaqService()
    {
        LoadEntries();
    }

    public IReadOnlyList<FaqEntry> GetEntries()
    {
        return _entries;
    }

    public void Reload()
    {
        LoadEntries();
    }

    /// <summary>
    /// Simple case-insensitive search by keyword in the question.
    /// </summary>
    public FaqEntry? FindByQuestionContains(string keyword)
    {
        // A blank keyword returns null here, because Contains with an empty string would match the
        // first entry.
        if (string.IsNullOrWhiteSpace(keyword))
            return null;

        return _entries.FirstOrDefault(e =>
            e.Question != null &&
            e.Question.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    private void LoadEntries()
    {
        var fileCachePath = Path.Combine(PathService.GetDataPath(), CacheFileName);

        // 1. Try loading the cached copy
        if (File.Exists(fileCachePath))
        {
            // A cache that fails to parse or has no valid entries falls through to the embedded
            // copy instead of ending as "Empty".
            if (TryLoadFromFile(fileCachePath))
            {
                _dataSource = "Cache";
                return;
            }
        }

        // 2. Fallback: embedded resource
        if (LoadFromEmbeddedResource())
        {
            _dataSource = "Embedded";
            return;
        }

        _dataSource = "Empty";
        // Reached only when both sources fail, so a Reload here discards any previously loaded
        // entries.
        _entries = new List<FaqEntry>();
    }

    private bool TryLoadFromFile(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<List<FaqEntry>>(json, SerializerOptions);
            return AssignIfValid(loaded);
        }
        catch (Exception)
        {
        }
        return false;
    }

    private bool LoadFromEmbeddedResource()
    {
        try
        {
            using var embedded = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedResourceName);
            if (embedded == null)
                return false;
            var loaded = JsonSerializer.Deserialize<List<FaqEntry>>(embedded, SerializerOptions);
            return AssignIfValid(loaded);
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// Drops null entries and entries with a blank Question or Answer, for example [valid,
    /// {Answer:""}, null] keeps one. _entries is assigned only when at least one entry survives, so
    /// a failed source leaves it untouched for the next attempt.
    /// </summary>
    private bool AssignIfValid(List<FaqEntry>? loaded)
    {
        if (loaded == null)
            return false;

        var validated = new List<FaqEntry>();
        foreach (var entry in loaded)
        {
            if (entry != null && !string.IsNullOrWhiteSpace(entry.Question) && !string.IsNullOrWhiteSpace(entry.Answer))
                validated.Add(entry);
        }

        if (validated.Count == 0)
            return false;

        _entries = validated;
        return true;
    }

    /// <summary>
    /// Lets JSON keys differ in case from FaqEntry's property names and tolerates trailing commas
    /// in both sources.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };
}
