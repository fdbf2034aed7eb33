/*
 * Checks how GameSaveConfigService finds and parses a game's saved settings, using a fake install
 * folder and a fake local app-data folder under one temporary root that Dispose deletes. The first
 * test shows that the per-user Saved/Config/Windows copy is read in place of the install's own
 * Saved/Config/WindowsNoEditor copy, and that the install's copy is read once the per-user copy is
 * gone. The second shows that nothing is returned until both the game's executable and a saved
 * config exist.
 */
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class GameSaveConfigServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root and cannot see
    /// another test's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-saved-").FullName;
    private string Install => Path.Combine(_root, "Install");
    private string LocalAppData => Path.Combine(_root, "LocalAppData");

    public void Dispose() => Directory.Delete(_root, true);

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// ue_game_path "Proj" is the folder name used both under Install for the executable and under
    /// LocalAppData for the saved config in these tests.
    /// </summary>
    private Game NewGame() => new() { Name = "Proj", Path = Install, Config = new GameConfig { ue_game_path = "Proj" } };

    [Fact]
    public void Reads_the_users_saved_config_before_the_project_folders_own()
    {
        Write(Path.Combine(Install, "Proj", "Binaries", "Win64", "Proj-Win64-Shipping.exe"), "");
        var userFolder = Path.Combine(LocalAppData, "Proj", "Saved", "Config", "Windows");
        Write(Path.Combine(userFolder, "GameUserSettings.ini"), "; saved by the game\n[ScalabilityGroups]\nsg.ShadowQuality=3\n\n[/Script/Engine.GameUserSettings]\nResolutionSizeX = 2560\nbUseVSync=False\n");
        Write(Path.Combine(userFolder, "Engine.ini"), "[SystemSettings]\nr.Tonemapper.Sharpen=0.5\nr.Tonemapper.Sharpen=1\n");
        var projectFolder = Path.Combine(Install, "Proj", "Saved", "Config", "WindowsNoEditor");
        Write(Path.Combine(projectFolder, "GameUserSettings.ini"), "[ScalabilityGroups]\nsg.ShadowQuality=1\n");

        var (gameConfig, engineConfig, folder) = GameSaveConfigService.LoadConfigurationFromGame(NewGame(), LocalAppData);

        Assert.Equal(userFolder, folder);
        Assert.Equal("3", gameConfig!["ScalabilityGroups"]["sg.ShadowQuality"]);
        // The file has "ResolutionSizeX = 2560", so reading "2560" shows that spaces around the
        // equals sign are trimmed.
        Assert.Equal("2560", gameConfig["/Script/Engine.GameUserSettings"]["ResolutionSizeX"]);
        // The section is written as [SystemSettings] but looked up as "systemsettings", so section
        // names match without regard to case; the key appears twice, and the later value 1
        // replaces the earlier 0.5.
        Assert.Equal("1", engineConfig!["systemsettings"]["r.Tonemapper.Sharpen"]);

        // Without the user's copy the project folder's is read; a missing Engine.ini stays null.
        Directory.Delete(Path.Combine(LocalAppData, "Proj"), true);
        (gameConfig, engineConfig, folder) = GameSaveConfigService.LoadConfigurationFromGame(NewGame(), LocalAppData);

        Assert.Equal(projectFolder, folder);
        Assert.Equal("1", gameConfig!["ScalabilityGroups"]["sg.ShadowQuality"]);
        Assert.Null(engineConfig);
    }

    [Fact]
    public void Finds_nothing_without_a_game_folder_or_saved_config()
    {
        // No executable exists yet under Install/Proj/Binaries/Win64, so no game folder is found
        // and all three results are null.
        Assert.Equal((null, null, null), GameSaveConfigService.LoadConfigurationFromGame(NewGame(), LocalAppData));

        Write(Path.Combine(Install, "Proj", "Binaries", "Win64", "Proj-Win64-Shipping.exe"), "");
        // The executable now exists but neither folder holds a saved config, so the result is
        // still all null.
        Assert.Equal((null, null, null), GameSaveConfigService.LoadConfigurationFromGame(NewGame(), LocalAppData));
    }
}
