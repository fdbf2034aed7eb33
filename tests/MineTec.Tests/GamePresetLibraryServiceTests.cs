/*
 * Tests GamePresetLibraryService, which keeps named setting presets for each game in
 * saved_game_presets.json in the data path; the file is deleted before and after each test. The
 * tests cover lookups that ignore case and surrounding spaces in game and preset names, and
 * replacement that keeps a stored hotkey. They also cover imports that never replace an existing
 * preset, the merging of built-in or config preset names with saved ones, and the rules for
 * hotkeys.
 */
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class GamePresetLibraryServiceTests : IDisposable
{
    private readonly GamePresetLibraryService _library = new(null);
    private readonly string _file = Path.Combine(PathService.GetDataPath(), "saved_game_presets.json");

    public GamePresetLibraryServiceTests() => File.Delete(_file);

    public void Dispose() => File.Delete(_file);

    [Fact]
    public void A_saved_preset_is_listed_read_back_and_deleted_under_its_trimmed_name()
    {
        _library.SavePreset("GameA", "Game A", " Night ", "dark", new() { ["Quality"] = "High" });

        // The names passed in come first, followed by the game's saved names, and a lookup by
        // "gamea" finds GameA's preset.
        Assert.Equal(["uplus_recommended", "Night"], _library.GetAvailablePresetNames("gamea", ["uplus_recommended"]));
        Assert.Empty(_library.GetAvailablePresetNames("GameB", []));
        // A trailing space in the preset name is ignored on lookup.
        var preset = _library.GetPreset("GameA", "night ");
        // Read back from the file, the settings still ignore the case of their keys.
        Assert.Equal(("Night", "dark", "High"), (preset!.Name, preset.Description, preset.Settings["quality"]));
        // A null game id gives no preset.
        Assert.Null(_library.GetPreset(null, "Night"));

        // Deletion matches the name without regard to case and returns false once there is nothing
        // left to delete.
        Assert.True(_library.DeletePreset("GameA", "NIGHT"));
        Assert.False(_library.TryGetPreset("GameA", "Night", out _));
        Assert.False(_library.DeletePreset("GameA", "Night"));
    }

    [Fact]
    public void Replacing_keeps_the_hotkey_and_migration_never_overwrites_a_saved_preset()
    {
        _library.SavePreset("GameA", "Game A", "Night", "dark", new() { ["Quality"] = "High" });
        // This hotkey is stored on the preset and has to survive the replacement below.
        _library.SetHotkey("GameA", "Night", 0x2, 0x74);

        // Saving under "night " replaces Night's settings but keeps its description and the hotkey
        // set just before.
        _library.SavePresetAsync("GameA", "Game A", "night ", [new ConfigSetting { Key = "Quality", Value = "Low" }]).Wait();
        // Import returns false for a name the game already has and true when it adds a new preset.
        Assert.False(_library.ImportPresetIfMissing("GameA", "Game A", "Night", null, new() { ["Quality"] = "Medium" }));
        Assert.True(_library.ImportPresetIfMissing("GameA", "Game A", "Custom", "from config", new() { ["Quality"] = "Medium" }));

        var night = Assert.Single(_library.GetAllPresets(), preset => preset.Name == "Night");
        Assert.Equal(("dark", "Low", 0x74u), (night.Description, night.Settings["Quality"], night.HotkeyKey));
        // A config preset that the library holds is listed once, among the saved ones.
        Assert.Equal(["Low", "Custom", "Night"], _library.GetAvailablePresetNames("GameA", ["Low", "custom"]));
        // The built-in preset's names stay its own.
        Assert.Throws<ArgumentException>(() => _library.SavePreset("GameA", "Game A", "uplus_defaults", "", new()));
    }

    [Fact]
    public void A_hotkey_is_stored_and_a_duplicate_in_the_same_game_or_an_unsupported_one_refused()
    {
        _library.SavePreset("GameA", "Game A", "Night", "", new());
        _library.SavePreset("GameA", "Game A", "Day", "", new());
        _library.SavePreset("GameB", "Game B", "Day", "", new());

        _library.SetHotkey("GameA", "night", 0x2, 0x74);
        Assert.Equal((0x2u, 0x74u), (_library.GetPreset("GameA", "Night")!.HotkeyModifiers, _library.GetPreset("GameA", "Night")!.HotkeyKey));
        // The same key and modifiers on another preset of the same game throw
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _library.SetHotkey("GameA", "Day", 0x2, 0x74));
        // Another game may share it: only the game in the foreground is changed.
        _library.SetHotkey("GameB", "Day", 0x2, 0x74);
        // A plain letter would take over typing.
        Assert.Throws<InvalidOperationException>(() => _library.SetHotkey("GameA", "Day", 0, 0x41));
        // The refused letter left Day's key at zero.
        Assert.Equal(0u, _library.GetPreset("GameA", "Day")!.HotkeyKey);

        // A key of zero clears the hotkey and resets the modifiers to zero as well.
        _library.SetHotkey("GameA", "Night", 0x2, 0);
        Assert.Equal((0u, 0u), (_library.GetPreset("GameA", "Night")!.HotkeyModifiers, _library.GetPreset("GameA", "Night")!.HotkeyKey));
    }
}
