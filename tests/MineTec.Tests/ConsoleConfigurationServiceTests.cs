/*
 * Exercises ConsoleConfigurationService against a temporary ue4ss folder that holds a
 * ConsoleEnablerMod main.lua script and a mods.txt list. Each test reads the installed state with
 * ReadInstalled and builds preferences with CreatePreferences from that state, any saved choice
 * and a typed key list. It then calls SaveAndApply, which writes the mod files and stores the
 * choice under a game name in a separate data folder. The tests check that keys and the enabled
 * flag land in both files, that Reapply restores them after the files are overwritten, and that
 * refused input leaves everything as it was.
 */
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class ConsoleConfigurationServiceTests : IDisposable
{
    /// <summary>
    /// The shipped script adds a single key, Tilde, through a KeysToAdd table, and ReadInstalled
    /// reports that name as the installed key list.
    /// </summary>
    private const string Script = """
        local UEHelpers = require("UEHelpers")
        local KeysToAdd = {
            UEHelpers.FindFName("Tilde"), -- default
        }
        local ConsoleKeys = InputSettings.ConsoleKeys
        for _, key in ipairs(KeysToAdd) do ConsoleKeys[#ConsoleKeys + 1] = key end

        """;

    /// <summary>
    /// Each test instance gets its own temporary root, so the mod files and the data folder start
    /// fresh and Dispose removes all of them.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-console-").FullName;
    private readonly string _ue4ss;
    private readonly string _mainPath;
    private readonly string _modsPath;
    private readonly ConsoleConfigurationService _service;

    public ConsoleConfigurationServiceTests()
    {
        _ue4ss = Path.Combine(_root, "ue4ss");
        _mainPath = Path.Combine(_ue4ss, "Mods", "ConsoleEnablerMod", "Scripts", "main.lua");
        _modsPath = Path.Combine(_ue4ss, "Mods", "mods.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(_mainPath)!);
        File.WriteAllText(_mainPath, Script);
        // mods.txt starts with the console mod at 0 and a trailing "; off" note, so the first test
        // can check that only the digit flips to 1 and the note is kept.
        File.WriteAllText(_modsPath, "BPModLoaderMod : 1\nConsoleEnablerMod : 0 ; off\n");
        // Saved choices go under root/data, apart from the ue4ss tree that the simulated mod
        // update overwrites.
        _service = new ConsoleConfigurationService(Path.Combine(_root, "data"));
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Chosen_keys_are_saved_applied_and_reapplied_after_a_mod_update()
    {
        var installed = ConsoleConfigurationService.ReadInstalled(_ue4ss);
        Assert.False(installed.Enabled);
        Assert.Equal(["Tilde"], installed.Keys!);

        // The typed list "F10, Insert, f10" is split on commas, trimmed and deduplicated without
        // regard to case, which gives F10 and Insert in first-seen order, as the later asserts
        // show.
        var preferences = ConsoleConfigurationService.CreatePreferences(installed, _service.GetSaved("Game"), true, "F10, Insert, f10");
        _service.SaveAndApply("Game", _ue4ss, preferences);

        Assert.Equal("BPModLoaderMod : 1\nConsoleEnablerMod : 1 ; off\n", File.ReadAllText(_modsPath));
        Assert.Equal(["F10", "Insert"], ConsoleModEditor.ReadKeys(File.ReadAllText(_mainPath))!);
        Assert.Contains("ConsoleKeys:Empty() -- UPM: replace console keys", File.ReadAllText(_mainPath));
        // Looking up "GAME" after saving as "Game" shows that saved choices are found regardless
        // of the case of the game name.
        var saved = _service.GetSaved("GAME");
        Assert.True(saved!.Enabled);
        Assert.Equal(["F10", "Insert"], saved.Keys);

        // A mod update puts back the shipped files; the saved choice is applied again.
        File.WriteAllText(_mainPath, Script);
        // The reset mods.txt has no BPModLoaderMod line and no note, yet Reapply still turns the
        // console mod's entry on.
        File.WriteAllText(_modsPath, "ConsoleEnablerMod : 0\n");
        Assert.True(_service.Reapply("Game", _ue4ss));
        Assert.Equal(["F10", "Insert"], ConsoleModEditor.ReadKeys(File.ReadAllText(_mainPath))!);
        Assert.True(ConsoleConfigurationService.ReadInstalled(_ue4ss).Enabled);

        // After StopManaging, Reapply returns false, so its result tells whether a saved choice
        // existed to apply.
        _service.StopManaging("Game");
        Assert.False(_service.Reapply("Game", _ue4ss));
    }

    [Fact]
    public void Unchanged_keys_are_not_saved_and_disabling_removes_enabled_txt()
    {
        var enabledPath = Path.Combine(_ue4ss, "Mods", "ConsoleEnablerMod", "enabled.txt");
        File.WriteAllText(enabledPath, "");
        var installed = ConsoleConfigurationService.ReadInstalled(_ue4ss);
        Assert.True(installed.Enabled);

        // Keys equal to the installed ones, here "tilde" against Tilde, give null Keys so the
        // script stays as shipped, while the false flag turns the console off.
        var preferences = ConsoleConfigurationService.CreatePreferences(installed, null, false, "tilde");
        Assert.Null(preferences.Keys);
        _service.SaveAndApply("Game", _ue4ss, preferences);

        // With enabled.txt present, ReadInstalled reported the mod as enabled even though mods.txt
        // says 0, and disabling deletes that file.
        Assert.False(File.Exists(enabledPath));
        Assert.Equal(Script, File.ReadAllText(_mainPath));
        Assert.False(ConsoleConfigurationService.ReadInstalled(_ue4ss).Enabled);
    }

    [Fact]
    public void A_rejected_key_leaves_every_file_as_it_was()
    {
        var installed = ConsoleConfigurationService.ReadInstalled(_ue4ss);

        // An unknown name such as "AnyKey" and a combination such as "Ctrl+F1" are refused while
        // the preferences are built, before the service is called.
        Assert.Throws<ArgumentException>(() => ConsoleConfigurationService.CreatePreferences(installed, null, true, "Tilde, AnyKey"));
        Assert.Throws<ArgumentException>(() => ConsoleConfigurationService.CreatePreferences(installed, null, true, "Ctrl+F1"));
        // A selection can be created holding F12, but GetKeyNames refuses it when names are asked
        // for.
        Assert.Throws<ArgumentException>(() => new ConsoleKeySelection(["F12"]).GetKeyNames());
        // Keys the script cannot take are refused before anything is written.
        File.WriteAllText(_mainPath, "local KeysToAdd = { GetKey() }\n");
        // The script no longer lists key names, so SaveAndApply throws InvalidDataException,
        // mods.txt keeps 0 and no choice is saved.
        Assert.Throws<InvalidDataException>(() => _service.SaveAndApply("Game", _ue4ss,
            new ConsolePreferences { Enabled = true, Keys = ["F10"] }));

        Assert.Equal("BPModLoaderMod : 1\nConsoleEnablerMod : 0 ; off\n", File.ReadAllText(_modsPath));
        Assert.Null(_service.GetSaved("Game"));
    }
}
