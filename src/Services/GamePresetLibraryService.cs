using MineTec.Models;

namespace MineTec.Services;

/// <summary>
/// The saved preset library: named presets of the mod's settings per game, kept in the data
/// folder so they outlive a reinstall of the game or the mod.
/// </summary>
public class GamePresetLibraryService
{
    private const string LibraryFileName = "saved_game_presets.json";

    private const uint AltModifier = 0x0001;
    private const uint ControlModifier = 0x0002;
    private const uint ShiftModifier = 0x0004;
    private const uint VirtualKeyF1 = 0x70;
    private const uint VirtualKeyF24 = 0x87;

    private readonly DataPersistenceService _dataService;

    public GamePresetLibraryService(DataPersistenceService? dataService)
    {
        _dataService = dataService ?? new DataPersistenceService();
    }

    /// <summary>
    /// Returns copies, so a caller editing one changes nothing stored. The file is read on every
    /// call because the hotkey service and the main view model each hold their own instance.
    /// </summary>
    public IReadOnlyList<SavedGamePreset> GetAllPresets() =>
        Load().Presets.Select(preset => preset.Clone()).ToList();

    /// <summary>
    /// A null game key finds nothing.
    /// </summary>
    public SavedGamePreset? GetPreset(string? gameKey, string name) =>
        gameKey == null ? null : Find(Load(), gameKey, name)?.Clone();

    public bool TryGetPreset(string gameKey, string name, out SavedGamePreset? preset)
    {
        preset = GetPreset(gameKey, name);
        return preset != null;
    }

    /// <summary>
    /// The config file's presets in the order given, then the game's saved presets by name. A
    /// config preset that is also saved (a custom preset migrated into the library) is listed only
    /// once, as a saved preset, since the library copy is the one applied.
    /// </summary>
    public IEnumerable<string> GetAvailablePresetNames(string? gameKey, IEnumerable<string> configPresets)
    {
        var saved = gameKey == null
            ? new List<string>()
            : Load().Presets
                .Where(preset => string.Equals(preset.GameKey, gameKey, StringComparison.OrdinalIgnoreCase))
                .Select(preset => preset.Name)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        return configPresets
            .Where(name => !saved.Any(savedName => NamesMatch(savedName, name)))
            .Concat(saved)
            .ToList();
    }

    public async Task SavePresetAsync(string gameKey, string gameDisplayName, string name, IEnumerable<ConfigSetting> settings)
    {
        var library = await _dataService.LoadDataAsync<SavedGamePresetLibrary>(LibraryFileName);
        // Throws when two settings differ only in case, as the other save path does. No
        // description is asked for on this path, so a replaced preset keeps its own.
        var values = settings.ToDictionary(setting => setting.Key, setting => setting.Value, StringComparer.OrdinalIgnoreCase);
        Store(library, gameKey, gameDisplayName, name, null, values);
        await _dataService.SaveDataAsync(LibraryFileName, library);
    }

    /// <summary>
    /// Replaces a preset of the same game and name, keeping its creation time and hotkey.
    /// </summary>
    public void SavePreset(string gameKey, string gameDisplayName, string name, string description, Dictionary<string, string> values)
    {
        var library = Load();
        Store(library, gameKey, gameDisplayName, name, description, values);
        _dataService.SaveData(LibraryFileName, library);
    }

    /// <summary>
    /// Adds the preset only when the game has none of that name, so a migration run on every load
    /// never overwrites a preset the user has since changed. Returns whether it was added.
    /// </summary>
    public bool ImportPresetIfMissing(string gameKey, string gameDisplayName, string name, string? description, Dictionary<string, string> values)
    {
        var library = Load();
        if (Find(library, gameKey, name) != null)
            return false;

        Store(library, gameKey, gameDisplayName, name, description, values);
        _dataService.SaveData(LibraryFileName, library);
        return true;
    }

    public bool DeletePreset(string gameKey, string name)
    {
        var library = Load();
        var removed = library.Presets.RemoveAll(preset =>
            string.Equals(preset.GameKey, gameKey, StringComparison.OrdinalIgnoreCase) &&
            NamesMatch(preset.Name, name));
        if (removed > 0)
            _dataService.SaveData(LibraryFileName, library);
        return removed > 0;
    }

    /// <summary>
    /// Key 0 clears the hotkey. Throws, with a message fit to show, for an unknown preset, an
    /// unsupported combination, or one another preset of the same game already uses: one press
    /// applies every preset bound to it, so two presets of one game would overwrite each other.
    /// The same combination on presets of different games is allowed, since only the game in the
    /// foreground is changed.
    /// </summary>
    public void SetHotkey(string gameKey, string name, uint modifiers, uint key)
    {
        var library = Load();
        var preset = Find(library, gameKey, name)
            ?? throw new InvalidOperationException("The saved preset no longer exists.");

        if (key != 0)
        {
            if (!IsSupportedHotkey(modifiers, key))
                throw new InvalidOperationException("Use Ctrl or Alt with a key, or a function key (F1-F24), for a preset shortcut.");

            var other = library.Presets.FirstOrDefault(item => item != preset &&
                string.Equals(item.GameKey, gameKey, StringComparison.OrdinalIgnoreCase) &&
                item.HotkeyKey == key && item.HotkeyModifiers == modifiers);
            if (other != null)
                throw new InvalidOperationException($"This shortcut is already used by '{other.Name}' for {other.GameDisplayName}.");
        }

        preset.HotkeyModifiers = key == 0 ? 0 : modifiers;
        preset.HotkeyKey = key;
        _dataService.SaveData(LibraryFileName, library);
    }

    /// <summary>
    /// Modifiers are the Alt (0x1), Ctrl (0x2) and Shift (0x4) bits of RegisterHotKey. A shortcut
    /// needs Ctrl or Alt, or a function key, so that a global hotkey never takes over plain typing;
    /// a modifier key alone is no shortcut.
    /// </summary>
    public static bool IsSupportedHotkey(uint modifiers, uint key)
    {
        if (key == 0 || (modifiers & ~(AltModifier | ControlModifier | ShiftModifier)) != 0)
            return false;
        // Shift, Ctrl, Alt, the Windows keys and their left/right variants.
        if (key is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C || key is >= 0xA0 and <= 0xA5)
            return false;
        return (modifiers & (AltModifier | ControlModifier)) != 0 || key is >= VirtualKeyF1 and <= VirtualKeyF24;
    }

    private SavedGamePresetLibrary Load() => _dataService.LoadData<SavedGamePresetLibrary>(LibraryFileName);

    /// <summary>
    /// Names are stored trimmed and compared without case, so " Night " and "night" are the same
    /// preset; game keys are compared without case.
    /// </summary>
    private static bool NamesMatch(string? stored, string? name) =>
        string.Equals(stored?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static SavedGamePreset? Find(SavedGamePresetLibrary library, string gameKey, string name) =>
        library.Presets.FirstOrDefault(preset =>
            string.Equals(preset.GameKey, gameKey, StringComparison.OrdinalIgnoreCase) &&
            NamesMatch(preset.Name, name));

    /// <summary>
    /// A null description keeps the replaced preset's own. The built-in preset's names are
    /// refused (the callers report the exception), so a saved preset never hides it.
    /// </summary>
    private static void Store(SavedGamePresetLibrary library, string gameKey, string gameDisplayName, string name,
        string? description, Dictionary<string, string> values)
    {
        var trimmedName = name.Trim();
        if (PresetNameAlias.IsReservedBuiltInName(trimmedName))
            throw new ArgumentException($"'{trimmedName}' is reserved for the built-in preset.", nameof(name));

        var now = DateTimeOffset.UtcNow;
        var preset = Find(library, gameKey, trimmedName);
        if (preset == null)
        {
            preset = new SavedGamePreset { GameKey = gameKey, Name = trimmedName, CreatedAtUtc = now };
            library.Presets.Add(preset);
        }

        preset.GameDisplayName = gameDisplayName;
        preset.Description = description ?? preset.Description ?? string.Empty;
        preset.UpdatedAtUtc = now;
        preset.Settings = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
    }
}
