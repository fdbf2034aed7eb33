/*
 * Registers system-wide hotkeys for saved game presets against one window, and applies the
 * matching presets to whichever program is in the foreground when a hotkey fires. Refresh rebuilds
 * all registrations from the preset library. Assign stores a new shortcut and rolls it back if
 * Windows refuses it. HandleAsync receives a fired registration id. Each rebuild first unregisters
 * everything through Dispose, and while suspended nothing stays registered.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using MineTec.Models;

namespace MineTec.Services;

public sealed class PresetHotkeyService : IDisposable
{
    /// <summary>
    /// Windows' no-repeat flag, added to each registration so that holding the keys does not fire
    /// again.
    /// </summary>
    private const uint NoRepeatModifier = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    private readonly nint _window;
    private readonly GamePresetLibraryService _library = new(null);
    /// <summary>
    /// Maps each registration id to all presets sharing that modifier and key combination.
    /// </summary>
    private readonly Dictionary<int, List<SavedGamePreset>> _registrations = [];
    private bool _applying;
    private bool _suspended;

    public PresetHotkeyService(nint window) => _window = window;

    public string? SetSuspended(bool suspended)
    {
        _suspended = suspended;
        return Refresh();
    }

    public string? Refresh(bool probeRegistration = false)
    {
        Dispose();
        if (_suspended && !probeRegistration) return null;
        var unavailable = new List<string>();
        // Ids start at 9100 and advance for every group, including groups that fail to register.
        int id = 9100;
        foreach (var group in _library.GetAllPresets()
            .Where(preset => preset.HotkeyKey != 0)
            .GroupBy(preset => (preset.HotkeyModifiers, preset.HotkeyKey)))
        {
            var preset = group.First();
            // Each distinct shortcut gets one registration, so two presets on the same keys share
            // an id and both fire. When registration fails, every preset in the group is listed as
            // Game: Name.
            if (GamePresetLibraryService.IsSupportedHotkey(preset.HotkeyModifiers, preset.HotkeyKey) &&
                RegisterHotKey(_window, id, preset.HotkeyModifiers | NoRepeatModifier, preset.HotkeyKey))
                _registrations.Add(id, group.ToList());
            else
                unavailable.AddRange(group.Select(item => item.GameDisplayName + ": " + item.Name));
            id++;
        }
        return unavailable.Count == 0 ? null : "Shortcut unavailable (already in use or reserved): " + string.Join(", ", unavailable);
    }

    public string? Assign(SavedGamePreset preset, uint modifiers, uint key)
    {
        var previousPreset = _library.GetPreset(preset.GameKey, preset.Name);
        if (previousPreset == null)
            return "The saved preset no longer exists.";

        try
        {
            _library.SetHotkey(preset.GameKey, preset.Name, modifiers, key);
            // Probing registers even while suspended, so the check below can see whether Windows
            // accepted the shortcut; the finally block drops those registrations again.
            var registrationError = Refresh(probeRegistration: true);
            if (key != 0 && !_registrations.Values.SelectMany(items => items).Any(item =>
                    string.Equals(item.GameKey, preset.GameKey, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))
            {
                _library.SetHotkey(preset.GameKey, preset.Name, previousPreset.HotkeyModifiers, previousPreset.HotkeyKey);
                Refresh();
                return registrationError;
            }
            // A key of 0 clears the shortcut, so the modifiers are reset too.
            preset.HotkeyModifiers = key == 0 ? 0 : modifiers;
            preset.HotkeyKey = key;
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            if (_suspended) Dispose();
        }
    }

    public async Task HandleAsync(int id, Func<SavedGamePreset, string, Task> apply)
    {
        // The _applying flag ignores further presses while earlier presets are still being applied
        // across awaits.
        if (_suspended || _applying || !_registrations.TryGetValue(id, out var presets)) return;
        _applying = true;
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
            using var process = Process.GetProcessById((int)processId);
            var executable = process.MainModule?.FileName;
            // Nothing is applied when the foreground program's executable path cannot be read, and
            // errors such as a refused process query are swallowed.
            if (string.IsNullOrEmpty(executable)) return;
            foreach (var preset in presets) await apply(preset, executable);
        }
        catch { }
        finally { _applying = false; }
    }

    public void Dispose()
    {
        foreach (var id in _registrations.Keys) UnregisterHotKey(_window, id);
        _registrations.Clear();
    }
}
