/*
 * Each test starts from a fixed state that the constructor writes into the data folder
 * DataPersistenceService points at: a four-game catalogue, preferences, manual game paths, and
 * game folders under a temporary root. Alpha and Beta come with the mod's config files already in
 * place, while Gamma and Delta have only an executable. Tests run inside UiThread.Run and poll
 * with UiThread.Until, because saves, installs and list refreshes finish in the background. The
 * Zip and Publish helpers and the config folder are borrowed from ModInstallServiceTests, and the
 * shared stub server collection makes each archive a test publishes the one the view model
 * downloads.
 */
using System.Security.Cryptography;
using MineTec.Data;
using MineTec.Models;
using MineTec.Services;
using MineTec.ViewModels;
using Xunit;

namespace MineTec.Tests;

/// <summary>
/// The jobs that run through the main view model, built as the program builds it, on games the
/// user added by hand (manual_games.json) to a catalogue the test writes, with the stub server as
/// CDN. Only paths that open no dialog are taken.
/// </summary>
[Collection("stub server")]
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Matches the folder that ModInstallServiceTests' archives extract their config into, so the
    /// config paths line up with what the installer writes.
    /// </summary>
    private const string ConfigFolder = ModInstallServiceTests.ConfigFolder;
    /// <summary>
    /// Every data file these tests or the view model may write; Dispose deletes each one so that
    /// the next test starts from the constructor's state alone.
    /// </summary>
    private static readonly string[] DataFiles =
    [
        "gamedata.json", "preferences.json", "manual_games.json", "known_config_settings.json",
        "saved_game_presets.json", "install_registry.json", "addon_registry.json", "thumbnails_manifest.json",
        "manual_game_executables.json"
    ];

    private readonly StubServerFixture _server;
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-vm-").FullName;
    private readonly DataPersistenceService _data = new();

    public MainViewModelTests(StubServerFixture server)
    {
        _server = server;
        // Gamma has one add-on, while Delta has two whose file names share the prefix "Bloom",
        // which the prefix test relies on.
        File.WriteAllText(_data.GetDataPath("gamedata.json"), """
            {
              "SupportedGames": {
                "Alpha": { "game_name": "Alpha", "ue_game_path": "Alpha" },
                "Beta": { "game_name": "Beta", "ue_game_path": "Beta" },
                "Gamma": { "game_name": "Gamma", "ue_game_path": "Gamma", "addons": [ { "Name": "RTX", "FileName": "RTX" } ] },
                "Delta": { "game_name": "Delta", "ue_game_path": "Delta",
                  "addons": [ { "Name": "Bloom", "FileName": "Bloom" }, { "Name": "Bloom HQ", "FileName": "Bloom_HQ" } ] }
              }
            }
            """);
        // Persistent highlighting needs no timer, and every first-time explanation is seen.
        _data.SaveData("preferences.json", new UserPreferences
        {
            SettingHighlightDurationSeconds = -1,
            Guidance = new FirstTimeGuidance
            {
                HasSeenInstallModGuidance = true, HasSeenAddonInstallGuidance = true, HasSeenSavePresetGuidance = true
            }
        });
        // Each key maps to <root>/<key>, and the game's own folder of the same name sits under it,
        // which is why Win64 combines the key twice.
        _data.SaveData("manual_games.json", new[] { "Alpha", "Beta", "Gamma", "Delta" }.ToDictionary(key => key, key => Path.Combine(_root, key)));

        // Alpha's parser definitions add Sharpness, with a range of 0 to 1 in steps of 0.1, to the
        // Quality and EnableKeybinds settings that Beta gets.
        InstallGame("Alpha", ["Quality=Low", "Sharpness=0.5", "EnableKeybinds=Off"], AlphaSettings);
        InstallGame("Beta", ["Quality=Medium", "EnableKeybinds=Off"], QualitySetting);
        // These two games get only an executable, so they count as found but without the mod,
        // which lets the install tests run on them.
        foreach (var key in new[] { "Gamma", "Delta" })
        {
            Directory.CreateDirectory(Win64(key));
            File.WriteAllText(Executable(key), "");
        }
    }

    public void Dispose()
    {
        // A missing catalogue leaves the loaded one in place, so an empty one is loaded first.
        File.WriteAllText(_data.GetDataPath("gamedata.json"), "{}");
        GameDatabase.ReloadGameData();
        // The catalogue is emptied and reloaded before the files are deleted, as the comment above
        // explains, so the next test does not see these games.
        foreach (var file in DataFiles)
            File.Delete(_data.GetDataPath(file));
        if (Directory.Exists(_data.GetDataPath("Thumbnails")))
            Directory.Delete(_data.GetDataPath("Thumbnails"), true);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Parser definitions take the form &lt;Setting&gt;.&lt;Property&gt;=&lt;value&gt;; Quality is
    /// an options setting with three values and a default of Medium, and EnableKeybinds is a
    /// boolean whose two values are On and Off.
    /// </summary>
    private static readonly string[] QualitySetting =
    [
        "Quality.Comment=Render quality", "Quality.Type=options", "Quality.Values=Low,Medium,High", "Quality.Default=Medium",
        "EnableKeybinds.Type=boolean", "EnableKeybinds.Values=On,Off"
    ];

    private static readonly string[] AlphaSettings =
        [.. QualitySetting, "Sharpness.Type=numeric", "Sharpness.Min=0", "Sharpness.Max=1", "Sharpness.Step=0.1"];

    private string Win64(string key) => Path.Combine(_root, key, key, "Binaries", "Win64");
    private string Executable(string key) => Path.Combine(Win64(key), $"{key}-Win64-Shipping.exe");
    /// <summary>
    /// With no file name given, this is the live config that edits are written to.
    /// </summary>
    private string Config(string key, string file = "NorviViaConfig.ini") => Path.Combine(Win64(key), ConfigFolder, file);

    private void InstallGame(string key, string[] values, IEnumerable<string> parser)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config(key))!);
        File.WriteAllText(Executable(key), "");
        // The live config starts with a comment line and a [Settings] header, the .default copy
        // holds the shipped values that resets and template presets read, and
        // parser_friendly_settings.ini defines the settings the view model lists.
        File.WriteAllLines(Config(key), ["; NorviVia", "[Settings]", .. values]);
        File.WriteAllLines(Config(key, "NorviViaConfig.default"), ["[Settings]", .. values]);
        File.WriteAllLines(Config(key, "parser_friendly_settings.ini"), parser);
        var mods = Path.Combine(_root, key, key, "Content", "Paks", "~mods");
        Directory.CreateDirectory(mods);
        // The mod's pak file in ~mods makes the game count as having the mod installed.
        File.WriteAllText(Path.Combine(mods, $"NorviVia_{key}.pak"), "");
    }

    /// <summary>
    /// A new view model lists nothing until RefreshGames runs, and setting SelectedGame is what
    /// loads that game's settings.
    /// </summary>
    private static MainViewModel Open(string gameKey)
    {
        var viewModel = new MainViewModel();
        viewModel.RefreshGames();
        viewModel.SelectedGame = viewModel.Games.Single(game => game.Name == gameKey);
        return viewModel;
    }

    private static ConfigSetting Setting(MainViewModel viewModel, string key) => viewModel.ConfigSettings.Single(s => s.Key == key);

    /// <summary>
    /// Keeps only the key=value lines of the live config, in file order, so the comment line and
    /// the header do not affect the comparisons.
    /// </summary>
    private string[] Values(string key) => File.ReadAllLines(Config(key)).Where(line => line.Contains('=')).ToArray();

    [Fact]
    public void Selecting_a_game_groups_its_settings_the_search_narrows_them_and_an_edit_is_saved() => UiThread.Run(async () =>
    {
        var viewModel = Open("Alpha");

        // EnableKeybinds belongs to System in the bundled categories; the rest fall into Other.
        Assert.Equal(["System", "Other"], viewModel.StandardConfigCategories.Select(group => group.Name));
        // The settings run in category order, System first and then Other, so EnableKeybinds comes
        // before Quality and Sharpness.
        Assert.Equal(["EnableKeybinds", "Quality", "Sharpness"], viewModel.StandardSettings.Select(s => s.Key));

        viewModel.ConfigSearchText = "sharp";
        Assert.Equal("Sharpness", viewModel.StandardConfigCategories.Single().Settings.Single().Key);
        // The summary counts matching settings against all of them: one of the three keys contains
        // "sharp".
        Assert.Equal("1 of 3", viewModel.ConfigSearchSummary);
        viewModel.ConfigSearchText = "no such setting";
        Assert.True(viewModel.HasNoConfigSearchResults);
        viewModel.ConfigSearchText = "";

        Setting(viewModel, "Quality").Value = "High";
        // The edit is saved in the background, so the test waits until the file shows it.
        await UiThread.Until(() => Values("Alpha").Contains("Quality=High"));
        // Only Quality changes; the other lines keep their values and their order.
        Assert.Equal(["Quality=High", "Sharpness=0.5", "EnableKeybinds=Off"], Values("Alpha"));
    });

    [Fact]
    public void A_setting_the_mod_adds_later_is_listed_in_the_new_settings_group() => UiThread.Run(() =>
    {
        var viewModel = Open("Alpha");
        Assert.DoesNotContain(viewModel.StandardConfigCategories, group => group.Name == "New Settings");

        File.AppendAllLines(Config("Alpha", "parser_friendly_settings.ini"), ["Bloom.Type=numeric", "Bloom.Default=0.2"]);
        viewModel.RefreshConfigCommand.Execute(null);

        var newSettings = viewModel.StandardConfigCategories.First();
        Assert.Equal("New Settings", newSettings.Name);
        Assert.True(Assert.Single(newSettings.Settings, s => s.Key == "Bloom").IsNew);
        Assert.False(Setting(viewModel, "Quality").IsNew);
        return Task.CompletedTask;
    });

    [Fact]
    public void A_built_in_preset_and_a_wizard_configuration_are_applied_and_saved() => UiThread.Run(async () =>
    {
        File.WriteAllLines(Config("Alpha", "preset_high.ini"), ["Quality=High", "Sharpness=0.80"]);
        File.WriteAllLines(Config("Alpha", "preset_low.ini"), ["Quality=Low", "Sharpness=0.1"]);
        var viewModel = Open("Alpha");
        // The three action entries come first, followed by preset names taken from the
        // preset_<name>.ini files.
        Assert.Equal([MainViewModel.SavePresetAction, MainViewModel.ManageSavedPresetsAction, MainViewModel.ImportPresetAction, "low", "high"],
            viewModel.AvailablePresets);

        viewModel.ApplyPreset("high");
        // The preset file says 0.80 but the config receives 0.8, so numeric values are normalised
        // before they are written.
        await UiThread.Until(() => Values("Alpha").Contains("Sharpness=0.8"));
        Assert.Equal("High", Setting(viewModel, "Quality").Value);

        // Reset to the shipped defaults, then the presets in order, then the wizard's own values;
        // a value out of the setting's range is skipped.
        viewModel.ApplyWizardConfiguration(true, ["high", "low"],
            new Dictionary<string, string> { ["Sharpness"] = "5", ["quality"] = "medium" });
        await UiThread.Until(() => Values("Alpha").Contains("Quality=Medium"));
        // Traced: the reset gives Low and 0.5 from the .default file, "high" gives High and 0.8,
        // and "low" gives Low and 0.1. The wizard's Sharpness of 5 is above the maximum of 1 and
        // is skipped, while "quality"="medium" matches the key and the option regardless of case
        // and is written as Medium.
        Assert.Equal(["Quality=Medium", "Sharpness=0.1", "EnableKeybinds=Off"], Values("Alpha"));
    });

    [Fact]
    public void A_template_preset_starts_from_the_defaults() => UiThread.Run(async () =>
    {
        File.WriteAllLines(Config("Alpha"), ["[Settings]", "Quality=Low", "Sharpness=0.9", "EnableKeybinds=Off"]);
        File.WriteAllLines(Config("Alpha", "preset_uplus_defaults.ini"), ["Quality=High"]);
        var viewModel = Open("Alpha");

        viewModel.ApplyPreset("uplus_recommended");
        await UiThread.Until(() => Values("Alpha").Contains("Quality=High"));
        // The live 0.9 is replaced by 0.5 from the .default file, and only Quality comes from the
        // template file, so applying the template starts from the defaults rather than from the
        // current values.
        Assert.Equal(["Quality=High", "Sharpness=0.5", "EnableKeybinds=Off"], Values("Alpha"));
        Assert.Equal("0.5", Setting(viewModel, "Sharpness").Value);
    });

    [Fact]
    public void Switching_to_a_game_with_the_same_settings_loads_its_defaults_and_watches_its_config() => UiThread.Run(async () =>
    {
        // EnableKeybinds is left out: its description override alone would force a full reload.
        string[] settings = [.. QualitySetting.Take(4), .. AlphaSettings.Skip(QualitySetting.Length)];
        InstallGame("Alpha", ["Quality=Low", "Sharpness=0.5"], settings);
        InstallGame("Beta", ["Quality=Medium", "Sharpness=1.5"], settings);
        var viewModel = Open("Alpha");

        viewModel.SelectedGame = viewModel.Games.Single(game => game.Name == "Beta");
        // Beta's .default file gives 1.5, so switching between games with identical setting lists
        // still reloads the defaults of the newly selected game.
        Assert.Equal("1.5", Setting(viewModel, "Sharpness").DefaultValue);

        File.WriteAllLines(Config("Beta"), ["[Settings]", "Quality=High", "Sharpness=1.5"]);
        // A change written to Beta's config from outside the program reaches the view model, so
        // the newly selected game's file is watched.
        await UiThread.Until(() => Setting(viewModel, "Quality").Value == "High");
    });

    [Fact]
    public void A_saved_preset_is_restored_into_another_game_and_a_hotkey_applies_only_to_the_game_in_front() => UiThread.Run(async () =>
    {
        // The preset is stored for Alpha with both Quality and Sharpness, which lets the test show
        // which keys another game can take.
        new GamePresetLibraryService(null).SavePreset("Alpha", "Alpha", "Crisp", "",
            new Dictionary<string, string> { ["Quality"] = "High", ["Sharpness"] = "0.9" });
        var viewModel = Open("Beta");
        var preset = viewModel.GetAllSavedPresets().Single();

        // Beta has no Sharpness, so only Quality comes across; the summary dialog that follows the
        // save needs a window, which tests lack.
        await Assert.ThrowsAnyAsync<Exception>(() => viewModel.RestoreSavedPreset(preset));
        Assert.Equal(["Quality=High", "EnableKeybinds=Off"], Values("Beta"));

        // Beta is the game given as the one in front, so Alpha's preset does not touch Alpha's
        // config, which keeps Low.
        await viewModel.ApplyPresetHotkey(preset, Executable("Beta"));
        Assert.Contains("Quality=Low", Values("Alpha"));
        // With Alpha's executable in front, both of the preset's values are written to Alpha while
        // EnableKeybinds stays as it was.
        await viewModel.ApplyPresetHotkey(preset, Executable("Alpha"));
        Assert.Equal(["Quality=High", "Sharpness=0.9", "EnableKeybinds=Off"], Values("Alpha"));
    });

    /// <summary>
    /// The archive's config sets Quality=High and its parser file defines the Quality settings, so
    /// after the install the listed value shows that the archive's config was read.
    /// </summary>
    private void PublishGammaMod() =>
        ModInstallServiceTests.Publish(_server, "mods_manifest.json", ("Gamma_Ultra_v1.0.0.zip", ModInstallServiceTests.Zip(
            ("NorviVia_P.pak", "pak"),
            ($"{ConfigFolder}/NorviViaConfig.ini", "[Settings]\nQuality=High\n"),
            ($"{ConfigFolder}/parser_friendly_settings.ini", string.Join('\n', QualitySetting)))));

    [Fact]
    public void The_mod_and_an_add_on_are_installed_for_the_selected_game() => UiThread.Run(async () =>
    {
        PublishGammaMod();
        // The archive name holds the game key, the add-on's file name "RTX" and the version "v2",
        // which is how the add-on is matched and labelled.
        ModInstallServiceTests.Publish(_server, "addons_manifest.json", ("Gamma_Ultra_RTX_v2.zip", ModInstallServiceTests.Zip(("RTX.pak", "rtx"))));
        var viewModel = Open("Gamma");
        Assert.True(viewModel.CanInstall);

        viewModel.InstallModCommand.Execute(null);
        // The install runs in the background; HasNorviVia alone is not enough, because the
        // settings are not reloaded until IsLoading clears.
        await UiThread.Until(() => viewModel.SelectedGame!.HasNorviVia && !viewModel.IsLoading);
        Assert.Equal("High", Setting(viewModel, "Quality").Value);
        Assert.False(viewModel.CanInstall);

        // The add-on list fills after the install, so the test waits for its single entry before
        // downloading.
        await UiThread.Until(() => viewModel.Addons.Count == 1);
        viewModel.DownloadAddonCommand.Execute(viewModel.Addons[0]);
        await UiThread.Until(() => viewModel.Addons.Count == 1 && viewModel.Addons[0].IsInstalled);
        Assert.Equal("v2", viewModel.Addons[0].InstalledVersion);
        Assert.True(File.Exists(Path.Combine(_root, "Gamma", "Gamma", "Content", "Paks", "~mods", "RTX.pak")));
    });

    [Fact]
    public void After_a_settings_edit_the_uninstall_leaves_no_mod_folder_and_offers_the_install_again() => UiThread.Run(async () =>
    {
        PublishGammaMod();
        var viewModel = Open("Gamma");
        viewModel.InstallModCommand.Execute(null);
        await UiThread.Until(() => viewModel.SelectedGame!.HasNorviVia && !viewModel.IsLoading);
        Setting(viewModel, "Quality").Value = "Low";
        // The config_modified file appears only after the edit has been saved, so waiting for it
        // keeps the save from overlapping the uninstall.
        await UiThread.Until(() => File.Exists(Config("Gamma", "config_modified")));

        await viewModel.UninstallModAsync();
        Assert.True(viewModel.CanInstall);
        // The ue4ss folder that the archive created is removed in full, even after the config
        // inside it was edited.
        Assert.False(Directory.Exists(Path.Combine(Win64("Gamma"), "ue4ss")));
    });

    [Fact]
    public void Add_ons_whose_names_share_a_prefix_each_get_their_own_archive() => UiThread.Run(async () =>
    {
        // "Bloom" is a prefix of "Bloom_HQ", so a plain prefix match would also give Bloom the HQ
        // archive; each add-on has to get only its own file.
        ModInstallServiceTests.Publish(_server, "addons_manifest.json",
            ("Delta_Ultra_Bloom_v1.zip", ModInstallServiceTests.Zip(("Bloom.pak", "bloom"))),
            ("Delta_Ultra_Bloom_HQ_v3.zip", ModInstallServiceTests.Zip(("Bloom_HQ.pak", "hq"))));
        var viewModel = Open("Delta");
        GameAddon Addon(string name) => viewModel.Addons.Single(addon => addon.Name == name);
        await UiThread.Until(() => viewModel.Addons.Count == 2);
        // Each add-on gets the version from its own archive, v1 and v3, rather than both taking
        // one of them.
        Assert.Equal(["v1", "v3"], new[] { Addon("Bloom").AvailableVersion, Addon("Bloom HQ").AvailableVersion });

        viewModel.DownloadAddonCommand.Execute(Addon("Bloom"));
        await UiThread.Until(() => viewModel.Addons.Count == 2 && Addon("Bloom").IsInstalled);
        Assert.Equal("v1", Addon("Bloom").InstalledVersion);
        Assert.False(Addon("Bloom HQ").IsInstalled);
        // Installing Bloom leaves the HQ add-on's pak out of ~mods.
        Assert.False(File.Exists(Path.Combine(_root, "Delta", "Delta", "Content", "Paks", "~mods", "Bloom_HQ.pak")));
    });

    [Fact]
    public void Only_a_newer_build_or_fix_of_the_mod_or_an_add_on_is_offered_as_an_update() => UiThread.Run(async () =>
    {
        ModInstallServiceTests.Publish(_server, "mods_manifest.json", ("Alpha_Ultra_v2.1.1.zip", ModInstallServiceTests.Zip(("NorviVia_P.pak", "pak"))));
        File.WriteAllText(Config("Alpha", "NorviVia_version.txt"), "v2.1.1_MSI_Fix9");
        var alpha = Open("Alpha").SelectedGame!;
        // The available version is taken from the archive name Alpha_Ultra_v2.1.1.zip and shown as
        // "2.1.1".
        await UiThread.Until(() => alpha.AvailableVersion == "2.1.1");
        // The installed v2.1.1_MSI_Fix9 is the same build with fix 9 against none available, so no
        // update is offered.
        Assert.False(alpha.HasUpdateAvailable);
        alpha.AvailableVersion = "v2.1.1_MSI_Fix10";
        // Fix 10 of the same build is newer than the installed fix 9, so an update is offered.
        Assert.True(alpha.HasUpdateAvailable);
        File.WriteAllText(Config("Alpha", "NorviVia_version.txt"), "v2.1.1");
        // The installed file now reads plain v2.1.1, which is older than the available
        // v2.1.1_MSI_Fix10, so the versions are flagged as mismatched.
        Assert.True(alpha.HasVersionMismatch);

        // The add-on list and the background check share this rule.
        bool AddonUpdate(string? installed, string available) =>
            new GameAddon { IsInstalled = true, InstalledVersion = installed, AvailableVersion = available }.HasVersionMismatch;
        // Traced: v1_MSI_Fix9 is installed and v1 is available; the installed fix is newer, so
        // there is no mismatch.
        Assert.False(AddonUpdate("v1_MSI_Fix9", "v1"));
        // A fix of v1 is newer than plain v1, so it counts as a mismatch.
        Assert.True(AddonUpdate("v1", "v1_MSI_Fix9"));
        Assert.True(AddonUpdate("v1_MSI_Fix9", "v1_MSI_Fix10"));
        // An installed add-on with no recorded version always shows a mismatch against any
        // available one.
        Assert.True(AddonUpdate(null, "v1"));
    });

    [Fact]
    public void Refreshed_games_get_their_cached_thumbnails() => UiThread.Run(async () =>
    {
        byte[] image = [1, 2, 3];
        _server.WriteFile("thumbs/Alpha.jpg", image);
        // The manifest lists the file name, its URL on the stub server and the SHA-256 hex of the
        // exact bytes served.
        _server.WriteFile("thumbnails_manifest.json", $$"""
            {"thumbnails":[{"filename":"Alpha.jpg","url":"{{_server.BaseAddress}}/thumbs/Alpha.jpg","sha256":"{{Convert.ToHexString(SHA256.HashData(image))}}"}]}
            """);
        var viewModel = Open("Alpha");

        // The thumbnail is expected on the games returned by this second refresh, not only on
        // those from the first one that Open made.
        viewModel.RefreshGames();
        var alpha = viewModel.Games.Single(game => game.Name == "Alpha");
        // The expected path is the file URI of the cached copy under Thumbnails in the data
        // folder.
        await UiThread.Until(() => alpha.ThumbnailPath == new Uri(_data.GetDataPath(Path.Combine("Thumbnails", "Alpha.jpg"))).AbsoluteUri);
    });

    [Fact]
    public void A_moved_generic_game_keeps_its_key_and_removing_its_override_removes_its_entries() => UiThread.Run(() =>
    {
        string Project(string folder)
        {
            Directory.CreateDirectory(Path.Combine(_root, folder, "Proj", "Content", "Paks"));
            var exe = Path.Combine(_root, folder, "Proj", "Binaries", "Win64", "Proj-Win64-Shipping.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllText(exe, "");
            return exe;
        }
        // Detect takes the key from the executable in the Generic folder; the copy has the same
        // Proj layout in another folder.
        var key = UnsupportedGameLayout.Detect(Project("Generic")).Key;
        var movedExe = Project("Copy");
        // Saved under the game's key, as "Override game path…" saves the new folder.
        var manualGames = _data.LoadData<Dictionary<string, string>>("manual_games.json");
        // The key stays the same while its path points at the copy, so the moved game is found
        // under its old key.
        manualGames[key] = Path.Combine(_root, "Copy", "Proj");
        _data.SaveData("manual_games.json", manualGames);
        _data.SaveData("manual_game_executables.json", new Dictionary<string, string> { [key] = movedExe });
        var viewModel = new MainViewModel();
        viewModel.RefreshGames();

        var moved = viewModel.Games.Single(game => game.Name == key);
        // The saved executable override points at the copy, not at the original under Generic.
        Assert.Equal(movedExe, moved.GetExecutablePath());
        viewModel.RemoveManualOverrideCommand.Execute(moved);
        Assert.DoesNotContain(key, _data.LoadData<Dictionary<string, string>>("manual_games.json").Keys);
        // Removing the override clears both the folder entry and the executable entry, so neither
        // file keeps the key.
        Assert.Empty(_data.LoadData<Dictionary<string, string>>("manual_game_executables.json"));
        Assert.DoesNotContain(viewModel.Games, game => UnsupportedGameLayout.IsUnsupportedGameKey(game.Name));
        return Task.CompletedTask;
    });
}
