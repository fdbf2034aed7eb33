using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class ConfigServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-config-").FullName;
    private readonly string _configDirectory;
    private readonly string _configPath;
    private readonly ConfigService _service = new();

    public ConfigServiceTests()
    {
        // The service looks beside the config for the parser file, the .default file, presets and
        // keybinds.ini.
        _configDirectory = Path.Combine(_root, "ue4ss", "Mods", "NorviViaExtensions", "scripts", "config");
        Directory.CreateDirectory(_configDirectory);
        _configPath = Path.Combine(_configDirectory, "NorviViaConfig.ini");
        // This file decides which settings exist and their order. Text after ';' in a quoted
        // Comment is the description. Category=Advanced only sets IsAdvanced.
        File.WriteAllLines(Path.Combine(_configDirectory, "parser_friendly_settings.ini"),
        [
            "Quality.Comment=\"Render quality;How sharp the picture is\"",
            "Quality.Type=options",
            "Quality.Values=Low,Medium,High",
            "Quality.Default=Medium",
            "Sharpness.Comment=Sharpening strength",
            "Sharpness.Type=numeric",
            "Sharpness.Min=0",
            "Sharpness.Max=1",
            "Sharpness.Step=0.1",
            "",
            "EnableKeybinds.Comment=!;Mod text",
            "EnableKeybinds.Type=boolean",
            "EnableKeybinds.Category=Advanced",
        ]);
        // Text after ';' on a value line is an inline comment, so Quality reads as "Low".
        File.WriteAllLines(_configPath,
        [
            "; NorviVia settings",
            "[Settings]",
            "Quality=Low ; fast",
            "EnableKeybinds=1",
        ]);
        // Supplies defaults for keys that the parser file leaves without one.
        File.WriteAllText(Path.Combine(_configDirectory, "NorviViaConfig.default"), "Sharpness=0.3\n");
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task A_changed_setting_is_saved_in_place_keeping_comments_and_other_lines()
    {
        var settings = _service.LoadConfig(_configPath);

        // The order follows the parser file, not the config, which lists EnableKeybinds before any
        // Sharpness line.
        Assert.Equal(["Quality", "Sharpness", "EnableKeybinds"], settings.Select(s => s.Key));
        var quality = settings[0];
        Assert.Equal("Low", quality.Value);
        Assert.Equal(["Low", "Medium", "High"], quality.Options);
        Assert.Equal("How sharp the picture is", quality.Description);
        // Quality is absent from the embedded category map, so it lands in Other.
        Assert.Equal("Other", quality.Category);
        // No value in the file: the parser default is absent, so the .default file's value is used.
        Assert.Equal("0.3", settings[1].DefaultValue);
        var keybinds = settings[2];
        // Camel case is split into words for the display name.
        Assert.Equal("Enable Keybinds", keybinds.FriendlyName);
        // The category comes from the embedded map, not from the parser file's "Advanced".
        Assert.Equal("System", keybinds.Category);
        Assert.True(keybinds.IsAdvanced);
        // '!' keeps the mod's own text instead of the embedded override.
        Assert.Equal("Mod text", keybinds.Description);

        quality.Value = "High";
        // The trailing zero is dropped on save: "0.70" is written as "0.7".
        settings[1].Value = "0.70";
        await _service.SaveConfig(_configPath, settings);

        // Changed lines are rewritten in place, with the space before the inline comment dropped.
        // A key missing from the file is appended at the end.
        Assert.Equal(
        [
            "; NorviVia settings",
            "[Settings]",
            "Quality=High; fast",
            "EnableKeybinds=1",
            "Sharpness=0.7",
        ], File.ReadAllLines(_configPath));
        // A save leaves a config_modified marker beside the config.
        Assert.True(File.Exists(Path.Combine(_configDirectory, "config_modified")));
        Assert.Equal("High", _service.LoadConfig(_configPath)[0].Value);

        // A config held open by another writer is not read as the defaults, which a save would
        // write back over the user's values.
        using (new FileStream(_configPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => _service.LoadConfig(_configPath));
    }

    [Fact]
    public void Settings_are_updated_in_place_until_the_file_holds_a_key_the_list_lacks()
    {
        var settings = _service.LoadConfig(_configPath);
        // Appended after the newline that WriteAllLines leaves, so it forms its own line.
        File.AppendAllText(_configPath, "Sharpness=0.40\n");

        // True while every key in the file has a setting in the list. Values are normalised:
        // "0.40" becomes "0.4".
        Assert.True(_service.UpdateExistingSettings(settings, _configPath));
        Assert.Equal("0.4", settings[1].Value);

        File.AppendAllText(_configPath, "Unknown=1\n");
        // False once the file holds a key the list lacks, so the caller must load the list again.
        Assert.False(_service.UpdateExistingSettings(settings, _configPath));
    }

    [Fact]
    public void A_preset_applies_only_values_among_the_options_and_normalises_numbers()
    {
        var settings = _service.LoadConfig(_configPath);
        // The preset name comes from "preset_<name>.ini", and the description from the
        // ";description=" line.
        File.WriteAllLines(Path.Combine(_configDirectory, "preset_Sharp.ini"),
            [";custom_preset", ";description=Crisp", "Quality=Ultra", "Sharpness=0.90 ; strong", "EnableKeybinds=0"]);

        Assert.Equal(["Sharp"], _service.GetAvailablePresets(_configPath));
        Assert.Equal("Crisp", _service.GetPresetDescription(_configPath, "Sharp"));
        Assert.True(_service.ApplyPreset(_configPath, "Sharp", settings));
        // "Ultra" is not a Quality option, so Quality stays "Low". "0.90 ; strong" loses its
        // comment and trailing zero.
        Assert.Equal(["Low", "0.9", "0"], settings.Select(s => s.Value));
        Assert.False(_service.ApplyPreset(_configPath, "Missing", settings));
        Assert.True(_service.DeletePreset(_configPath, "Sharp"));
    }

    [Fact]
    public async Task Keybinds_round_trip_and_fall_back_to_the_defaults()
    {
        var defaults = _service.LoadKeybinds(_configPath);
        // Without keybinds.ini, these three built-in bindings are returned.
        Assert.Equal(["ApplySettings=F12", "DisableDynamicFPS=ALT+F12", "ResetToGameDefaults=ALT+F2"],
            defaults.Select(k => $"{k.Action}={k.Key}"));

        await _service.SaveKeybinds(_configPath,
        [
            new Keybind { Action = "ApplySettings", Key = "CTRL+F5", Description = "Apply settings" },
            new Keybind { Action = "ToggleHud", Key = "H" }
        ]);
        var loaded = _service.LoadKeybinds(_configPath);
        // Actions outside the defaults survive the round trip. A binding without a description
        // loads with "".
        Assert.Equal(["ApplySettings=CTRL+F5 (Apply settings)", "ToggleHud=H ()"],
            loaded.Select(k => $"{k.Action}={k.Key} ({k.Description})"));

        // A comment cut off by a blank line describes nothing.
        var keybindPath = Path.Combine(_configDirectory, "keybinds.ini");
        File.WriteAllLines(keybindPath, ["[GlobalKeybinds]", "; stray", "", "ApplySettings=F9"]);
        Assert.Equal("", Assert.Single(_service.LoadKeybinds(_configPath)).Description);
        // A section without bindings falls back to the three defaults.
        File.WriteAllLines(keybindPath, ["[GlobalKeybinds]", "; nothing bound"]);
        Assert.Equal(3, _service.LoadKeybinds(_configPath).Count);
    }

    [Fact]
    public void Keybind_validation_allows_one_modifier_and_a_main_key()
    {
        Assert.True(_service.ValidateKeybind("F5"));
        // The modifier is matched case-insensitively.
        Assert.True(_service.ValidateKeybind("ctrl+F5"));
        // Only one modifier is allowed.
        Assert.False(_service.ValidateKeybind("CTRL+ALT+F1"));
        // WIN is refused as a modifier.
        Assert.False(_service.ValidateKeybind("WIN+F1"));
        // A modifier needs a main key after it.
        Assert.False(_service.ValidateKeybind("ALT+"));
    }
}
