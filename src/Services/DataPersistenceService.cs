using System.Text.Json;

namespace MineTec.Services;

public class DataPersistenceService
{
    private readonly string _appDataPath;

    public DataPersistenceService()
    {
        _appDataPath = PathService.GetDataPath();
        Directory.CreateDirectory(_appDataPath);
    }

    /// <summary>
    /// Save data to a JSON file
    /// </summary>
    /// <typeparam name="T">Type of data to save</typeparam>
    /// <param name="fileName">Name of the file (e.g., "apps.json")</param>
    /// <param name="data">Data to save</param>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "Types used are preserved")]
    public async Task SaveDataAsync<T>(string fileName, T data)
    {
        var filePath = Path.Combine(_appDataPath, fileName);
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        // Writes in place; an interrupted write can leave a partial file, which the loaders then
        // treat as missing.
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Load data from a JSON file
    /// </summary>
    /// <typeparam name="T">Type of data to load</typeparam>
    /// <param name="fileName">Name of the file</param>
    /// <returns>Loaded data or default if file doesn't exist</returns>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "Types used are preserved")]
    public async Task<T> LoadDataAsync<T>(string fileName) where T : new()
    {
        var filePath = Path.Combine(_appDataPath, fileName);
        
        if (!File.Exists(filePath))
            return new T();

        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            // A null result, such as a file containing "null", also falls back to a new instance.
            return JsonSerializer.Deserialize<T>(json) ?? new T();
        }
        catch
        {
            return new T();
        }
    }

    /// <summary>
    /// Synchronous save (for immediate saves)
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "Types used are preserved")]
    public void SaveData<T>(string fileName, T data)
    {
        var filePath = Path.Combine(_appDataPath, fileName);
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Synchronous load
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "Types used are preserved")]
    public T LoadData<T>(string fileName) where T : new()
    {
        var filePath = Path.Combine(_appDataPath, fileName);
        
        if (!File.Exists(filePath))
            return new T();

        try
        {
            // Same fallbacks as the async load: missing, null or malformed content all yield a new
            // instance.
            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<T>(json) ?? new T();
        }
        catch
        {
            return new T();
        }
    }

    /// <summary>
    /// Get the full path to the data folder
    /// </summary>
    public string GetDataPath(string fileName = "")
    {
        return string.IsNullOrEmpty(fileName) 
            ? _appDataPath 
            : Path.Combine(_appDataPath, fileName);
    }

    /// <summary>
    /// Clear all saved data
    /// </summary>
    public void ClearAllData()
    {
        try
        {
            if (Directory.Exists(_appDataPath))
            {
                // Deleting and recreating leaves an empty data folder, so later saves do not fail
                // on a missing directory.
                Directory.Delete(_appDataPath, true);
                Directory.CreateDirectory(_appDataPath);
            }
        }
        catch (Exception)
        {
            throw;
        }
    }
}
