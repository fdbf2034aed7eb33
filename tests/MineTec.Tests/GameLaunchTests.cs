/*
 * Tests the builders that prepare a game launch without starting a process. LaunchScriptService
 * handles a script placed relative to the executable, SteamLaunchService builds Steam URIs or a
 * direct start, and SteamManifestIndex maps a folder to its Steam app id. The fields of each
 * returned ProcessStartInfo are compared with the expected values.
 */
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class GameLaunchTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-launch-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Write(string content, params string[] parts)
    {
        var path = Path.Combine([_root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void LaunchScriptService_runs_the_script_beside_the_executable_with_the_launch_option()
    {
        var exe = Write("", "Game", "Binaries", "Win64", "Game.exe");
        var script = Write("", "Game", "Launch.bat");

        // The script path is resolved against the executable's folder, so going two levels up from
        // Binaries/Win64 reaches Game/Launch.bat, and the script's folder becomes the working
        // directory.
        var startInfo = LaunchScriptService.CreateStartInfo(exe, @"..\..\Launch.bat", "-dx12");

        Assert.Equal((script, "-dx12", Path.Combine(_root, "Game"), true),
            (startInfo!.FileName, startInfo.Arguments, startInfo.WorkingDirectory, startInfo.UseShellExecute));
        // A script that does not exist, or a null executable, gives null instead of a start info.
        Assert.Null(LaunchScriptService.CreateStartInfo(exe, "Missing.bat", ""));
        Assert.Null(LaunchScriptService.CreateStartInfo(null, "Launch.bat", ""));
    }

    [Fact]
    public void SteamLaunchService_starts_through_steam_with_and_without_a_directx_option_and_falls_back_to_the_executable()
    {
        // Without an option the rungameid URI is used; with one, the run URI carries it between
        // the double slash and the trailing slash.
        Assert.Equal("steam://rungameid/1001", SteamLaunchService.CreateStartInfo(null, "1001", "").FileName);
        var withOption = SteamLaunchService.CreateStartInfo(null, "1001", "-dx11");
        Assert.Equal(("steam://run/1001//-dx11/", true), (withOption.FileName, withOption.UseShellExecute));

        var exe = Write("", "Game.exe");
        // App id "0" is not used for Steam, so the executable starts directly, with the option as
        // its arguments and its folder as the working directory.
        var direct = SteamLaunchService.CreateStartInfo(exe, "0", "-dx12");
        Assert.Equal((exe, "-dx12", _root), (direct.FileName, direct.Arguments, direct.WorkingDirectory));
        // With a missing executable and no app id, the file name is empty.
        Assert.Equal("", SteamLaunchService.CreateStartInfo(Path.Combine(_root, "gone.exe"), null, "").FileName);
    }

    [Fact]
    public void SteamManifestIndex_finds_the_app_id_of_an_install_path_from_its_library_manifest()
    {
        // The manifest nests a UserConfig block with its own name key, and the lookup still takes
        // appid and installdir from AppState.
        Write("\"AppState\"\n{\n\t\"appid\"\t\t\"2002\"\n\t\"installdir\"\t\t\"My Game\"\n\t\"UserConfig\"\n\t{\n\t\t\"name\"\t\t\"x\"\n\t}\n}\n",
            "steamapps", "appmanifest_2002.acf");
        Directory.CreateDirectory(Path.Combine(_root, "steamapps", "common", "My Game", "Proj"));

        Assert.Equal("2002", SteamManifestIndex.FindAppIdForPath(Path.Combine(_root, "steamapps", "common", "My Game")));
        // A subfolder inside the install directory maps to the same app id, while an unlisted
        // folder under common gives null.
        Assert.Equal("2002", SteamManifestIndex.FindAppIdForPath(Path.Combine(_root, "steamapps", "common", "My Game", "Proj")));
        Assert.Null(SteamManifestIndex.FindAppIdForPath(Path.Combine(_root, "steamapps", "common", "Other")));
        // An id that contains a letter is not valid.
        Assert.False(SteamManifestIndex.IsValidAppId("12a"));
    }
}
