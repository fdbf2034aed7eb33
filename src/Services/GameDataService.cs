using System.IO;
using System.Text.Json;
using MineTec.Models;
using MineTec.Services.Initialization;

namespace MineTec.Services;

/// <summary>
/// Central service for all game data from gamedata.json.
/// </summary>
public class GameDataService : IInitializableService
{
    private readonly DataPersistenceService _dataService;
    private string _gameDataPath;
    private GameDataFile? _gameData;
    private bool _isInitialized;

    /// <summary>
    /// Event fired when game data is updated (after initialization or reload).
    /// </summary>
    public event Action? DataUpdated;

    /// <summary>
    /// Whether the service has been initialized.
    /// </summary>
    public bool IsInitialized => _isInitialized;

    public GameDataService()
    {
        _dataService = new DataPersistenceService();
        _gameDataPath = string.Empty;
        _gameData = null;
        _isInitialized = false;
    }


    /// <summary>
    /// Dictionary of supported games keyed by folder name.
    /// </summary>
    public Dictionary<string, GameConfig> SupportedGames =>
        _gameData?.SupportedGames ?? new Dictionary<string, GameConfig>();

    /// <summary>
    /// Game name search terms for flexible name matching.
    /// </summary>
    public Dictionary<string, string[]> GameSearchTerms =>
        _gameData?.GameSearchTerms ?? new Dictionary<string, string[]>();

    /// <summary>
    /// Data version (for diagnostics).
    /// </summary>
    public string Version => _gameData?.Version ?? "none";

    /// <summary>
    /// Data origin, for diagnostics: "S3" when a local data copy exists, otherwise "Embedded C#".
    /// </summary>
    public string DataSource
    {
        get
        {
            // Check if online file exists, otherwise embedded
            var localPath = Path.Combine(PathService.GetDataPath(), "gamedata.json");
            // Only checks that the file exists; the data actually loaded may still have come from
            // elsewhere or failed to parse.
            if (!File.Exists(localPath))
                return "Embedded C#";
            return "S3";
        }
    }

    /// <summary>
    /// Initialize the service - loads game data, falling back to the bundled copy.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Later calls do nothing; use ReloadAsync to pick up new data.
        if (_isInitialized)
            return;

        cancellationToken.ThrowIfCancellationRequested();
        var primaryPath = Path.Combine(PathService.GetDataPath(), "gamedata.json");
        var fallbackPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gamedata.json");

        // Prefer the cached/online copy if present, otherwise use the bundled copy
        _gameDataPath = File.Exists(primaryPath) ? primaryPath : fallbackPath;

        await LoadGameDataAsync(cancellationToken);

        // Marked initialized even if loading failed, so callers see empty collections and "none"
        // instead of an error.
        _isInitialized = true;
        DataUpdated?.Invoke();
    }

    /// <summary>
    /// Load data from gamedata.json for offline use.
    /// </summary>
    private async Task LoadGameDataAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When the chosen file is missing, earlier data stays as it was, unlike a parse
            // failure, which clears it.
            if (File.Exists(_gameDataPath))
            {
                var json = await File.ReadAllTextAsync(_gameDataPath, cancellationToken);
                var serializerOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                _gameData = JsonSerializer.Deserialize<GameDataFile>(json, serializerOptions);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on so it is not mistaken for bad data, which would clear
            // _gameData.
            throw;
        }
        catch
        {
            // Any read or parse error clears the data, so the properties fall back to empty
            // results.
            _gameData = null;
        }
    }

    /// <summary>
    /// Reload game data from disk and notify listeners.
    /// </summary>
    public async Task ReloadAsync(CancellationToken cancellationToken = default)
    {
        var cachePath = Path.Combine(PathService.GetDataPath(), "gamedata.json");
        var basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gamedata.json");
        // Chooses the path again on each reload, so a cache file written after startup is picked
        // up.
        _gameDataPath = File.Exists(cachePath) ? cachePath : basePath;
        await LoadGameDataAsync(cancellationToken);
        // Listeners are notified even when the reload failed and the data is now empty.
        DataUpdated?.Invoke();
    }

    /// <summary>
    /// Deprecated: synchronous reload that blocks the caller.
    /// Use ReloadAsync() instead for proper async operation.
    /// </summary>
    [Obsolete("Use ReloadAsync instead for proper async operation.")]
    public void ReloadGameData()
    {
        var cachePath = Path.Combine(PathService.GetDataPath(), "gamedata.json");
        var basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gamedata.json");
        _gameDataPath = File.Exists(cachePath) ? cachePath : basePath;
        LoadGameDataSync();
        DataUpdated?.Invoke();
    }

    /// <summary>
    /// Synchronous version for legacy callers - internal use only.
    /// </summary>
    private void LoadGameDataSync()
    {
        try
        {
            if (File.Exists(_gameDataPath))
            {
                var json = File.ReadAllText(_gameDataPath);
                var serializerOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };
                _gameData = JsonSerializer.Deserialize<GameDataFile>(json, serializerOptions);
            }
        }
        catch
        {
            // Same as the async loader, but without cancellation.
            _gameData = null;
        }
    }
}
