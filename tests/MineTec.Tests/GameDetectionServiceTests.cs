/*
 * Tests GameDetectionService against fake Steam, Epic and Game Pass layouts built under a
 * temporary root, plus catalogue and manual data files written to the shared data path. The
 * constructor writes a small catalogue, reloads GameDatabase from it and points the service at the
 * Steam and Epic roots. Each test then adds manifests, executables and saved JSON files before
 * calling DetectGames or a lookup helper. Detected games are checked for platform, paths, Steam
 * app id and NorviVia parts. Failures are checked through PathIssues, which holds one issue per
 * unusable path together with the game's display name.
 */
using System.Text.Json;
using MineTec.Data;
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class GameDetectionServiceTests : IDisposable
{
    /// <summary>
    /// Each of the seven catalogue entries covers one detection route; GoneGame has no
    /// ue_game_path, and HandGame also gets a search term and an executable name that
    /// FindMatchingGameByName uses.
    /// </summary>
    private const string Catalogue = """
        {
          "SupportedGames": {
            "SteamGame": { "game_name": "Steam Game", "ue_game_path": "SteamGame" },
            "LinkedGame": { "game_name": "Linked Game", "ue_game_path": "LinkedGame" },
            "EpicGame": { "game_name": "Epic Game", "ue_game_path": "EpicGame" },
            "EpicPartial": { "game_name": "Epic Partial", "ue_game_path": "EpicPartial" },
            "PassGame": { "game_name": "Pass Game", "ue_game_path": "PassGame", "gamepass": true },
            "HandGame": { "game_name": "Hand Game", "ue_game_path": "HandGame", "executable_name": "HandGame-Win64-Shipping" },
            "GoneGame": { "game_name": "Gone Game" }
          },
          "GameSearchTerms": { "HandGame": [ "Handy" ] }
        }
        """;

    /// <summary>
    /// These are the data files a test may write, and Dispose deletes each of them so that later
    /// tests start without manual games or preferences.
    /// </summary>
    private static readonly string[] DataFiles =
        ["gamedata.json", "preferences.json", "manual_games.json", "manual_game_executables.json", "manual_game_engines.json"];

    private readonly string _root = Directory.CreateTempSubdirectory("minetec-detection-").FullName;
    private readonly string _data = PathService.GetDataPath();
    private readonly GameDetectionService _service;

    public GameDetectionServiceTests()
    {
        File.WriteAllText(Path.Combine(_data, "gamedata.json"), Catalogue);
        // GameDatabase keeps the catalogue in shared state, so it has to be reloaded after the
        // file is written and before the service is built.
        GameDatabase.ReloadGameData();
        // The Steam and Epic roots point into the temporary tree, and the third argument is left
        // empty.
        _service = new GameDetectionService(P("Steam"), P("Epic"), []);
    }

    public void Dispose()
    {
        // A missing catalogue leaves the loaded one in place, so an empty one is loaded first.
        File.WriteAllText(Path.Combine(_data, "gamedata.json"), "{}");
        GameDatabase.ReloadGameData();
        foreach (var file in DataFiles)
            File.Delete(Path.Combine(_data, file));
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Builds a path under the temporary root from its parts and is used both to create files and
    /// to form expected values.
    /// </summary>
    private string P(params string[] parts) => Path.Combine([_root, .. parts]);

    private string Write(string content, params string[] parts)
    {
        var path = P(parts);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Writing through DataPersistenceService puts the object in the data path in the same form the
    /// service reads back.
    /// </summary>
    private static void Save(string file, object data) => new DataPersistenceService().SaveData(file, data);

    [Fact]
    public void DetectGames_finds_steam_epic_game_pass_manual_and_generic_games_with_platform_and_paths()
    {
        // The library file lists the Steam root and a second Library folder, and the game's
        // manifest exists only in the second, so detection has to follow libraryfolders.vdf.
        Write($"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{P("Steam")}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{P("Library")}\"\n\t}}\n}}\n",
            "Steam", "steamapps", "libraryfolders.vdf");
        Write("\"AppState\"\n{\n\t\"appid\"\t\t\"1001\"\n\t\"name\"\t\t\"Steam Game\"\n\t\"installdir\"\t\t\"SteamGame\"\n}\n",
            "Library", "steamapps", "appmanifest_1001.acf");
        // The executable sits in installdir/ue_game_path/Binaries/Win64 and is later expected as
        // CachedExecutablePath.
        var steamExe = Write("", "Library", "steamapps", "common", "SteamGame", "SteamGame", "Binaries", "Win64", "SteamGame-Win64-Shipping.exe");
        // A NorviVia_P.pak in ~mods and a NorviViaExtensions mod folder beside ue4ss make both
        // HasNorviViaPak and HasNorviViaUE4SS true.
        Write("", "Library", "steamapps", "common", "SteamGame", "SteamGame", "Content", "Paks", "~mods", "NorviVia_P.pak");
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(steamExe)!, "ue4ss", "Mods", "NorviViaExtensions"));

        Write(JsonSerializer.Serialize(new { AppName = "EpicApp", DisplayName = "Epic Game", InstallLocation = P("EpicGames", "EpicGame"), AppCategories = new[] { "games" } }),
            "Epic", "EpicGamesLauncher", "Data", "Manifests", "a.item");
        // This manifest marks itself as an incomplete install, and EpicPartial is missing from the
        // detected names even though its executable exists.
        Write(JsonSerializer.Serialize(new { AppName = "PartialApp", DisplayName = "Epic Partial", InstallLocation = P("EpicGames", "EpicPartial"), bIsIncompleteInstall = true }),
            "Epic", "EpicGamesLauncher", "Data", "Manifests", "b.item");
        Write("", "EpicGames", "EpicGame", "EpicGame", "Binaries", "Win64", "EpicGame.exe");
        Write("", "EpicGames", "EpicPartial", "EpicPartial", "Binaries", "Win64", "EpicPartial.exe");

        // The Game Pass folder holds a MicrosoftGame.config with an identity name and a WinGDK
        // executable under Content, and it is found through root/Xbox, which preferences.json
        // lists as a custom Game Pass path.
        Write("<Game><Identity Name=\"Pub.PassGame\" /></Game>", "Xbox", "PassGame", "Content", "MicrosoftGame.config");
        var passExe = Write("", "Xbox", "PassGame", "Content", "PassGame", "Binaries", "WinGDK", "PassGame.exe");
        Save("preferences.json", new UserPreferences { CustomGamePassPaths = [P("Xbox")] });

        var handExe = Write("", "Hand", "HandGame", "Binaries", "Win64", "HandGame-Win64-Shipping.exe");
        var genericExe = Write("", "Generic", "Proj", "Binaries", "Win64", "Proj-Win64-Shipping.exe");
        Directory.CreateDirectory(P("Generic", "Proj", "Content", "Paks"));
        // The generic game's key comes from UnsupportedGameLayout.Detect on its executable, so the
        // manual files use the same key the service derives.
        var genericKey = UnsupportedGameLayout.Detect(genericExe).Key;
        Save("manual_games.json", new Dictionary<string, string> { ["HandGame"] = P("Hand"), [genericKey] = P("Generic", "Proj") });
        Save("manual_game_executables.json", new Dictionary<string, string> { ["HandGame"] = handExe, [genericKey] = genericExe });
        // An engine version of 5 for the generic game shows up as a single UE5_Generic mod
        // filename prefix.
        Save("manual_game_engines.json", new Dictionary<string, int> { [genericKey] = 5 });

        var games = _service.DetectGames().ToDictionary(g => g.Name);

        // LinkedGame, GoneGame and EpicPartial are absent here, which leaves five detected games.
        Assert.Equal(new[] { "EpicGame", "HandGame", "PassGame", "SteamGame", genericKey }.Order(), games.Keys.Order());
        var steam = games["SteamGame"];
        Assert.Equal(("Steam", P("Library", "steamapps", "common", "SteamGame"), "1001", steamExe), (steam.Platform, steam.Path, steam.SteamAppId, steam.CachedExecutablePath));
        Assert.True(steam.HasNorviViaPak && steam.HasNorviViaUE4SS);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(steamExe)!, "ue4ss"), steam.CachedUE4SSPath);
        Assert.Equal(("Epic", P("EpicGames", "EpicGame")), (games["EpicGame"].Platform, games["EpicGame"].Path));
        Assert.Equal(("GamePass", P("Xbox", "PassGame"), passExe), (games["PassGame"].Platform, games["PassGame"].Path, games["PassGame"].CachedExecutablePath));
        Assert.Equal(("Manual", P("Hand"), handExe), (games["HandGame"].Platform, games["HandGame"].Path, games["HandGame"].CachedExecutablePath));
        var generic = games[genericKey];
        // For the generic game, Path and ConfigKey are both the project folder.
        Assert.Equal((P("Generic", "Proj"), P("Generic", "Proj"), genericExe, "UE5_Generic"),
            (generic.Path, generic.ConfigKey, generic.GetExecutablePath(), generic.Config!.mod_filename_prefixes.Single()));
        Assert.False(generic.HasNorviVia);
        // No issues are recorded when every configured path exists.
        Assert.False(_service.PathIssues.HasIssues);
    }

    [Fact]
    public void DetectGames_reports_a_broken_link_a_deleted_manual_folder_and_an_unusable_generic_override()
    {
        Directory.CreateDirectory(P("Moved"));
        Directory.CreateDirectory(P("Steam", "steamapps", "common"));
        // The link in Steam's common folder points at a folder that is deleted on the next line,
        // which leaves the link dangling.
        Directory.CreateSymbolicLink(P("Steam", "steamapps", "common", "LinkedGame"), P("Moved"));
        Directory.Delete(P("Moved"));
        var handExe = Write("", "Hand", "HandGame", "Binaries", "Win64", "HandGame-Win64-Shipping.exe");
        // GoneGame is saved at a folder that is never created.
        Save("manual_games.json", new Dictionary<string, string> { ["HandGame"] = P("Hand"), ["GoneGame"] = P("Gone") });
        Save("manual_game_executables.json", new Dictionary<string, string> { ["HandGame"] = handExe });
        // The override points HandGame at a missing executable, yet HandGame is still detected
        // from its manual entry with a null ConfigKey while the override becomes a path issue.
        Save("preferences.json", new UserPreferences
        {
            GenericModOverrides = { ["HandGame"] = new GenericModOverride { ExecutablePath = P("missing.exe"), EngineVersion = 4 } }
        });

        var games = _service.DetectGames();

        var hand = Assert.Single(games);
        Assert.Equal(("HandGame", null), (hand.Name, hand.ConfigKey));
        var issues = _service.PathIssues.Issues.ToDictionary(issue => issue.OriginalPath);
        // Issues are keyed by the path that failed: one each for the dangling link, the missing
        // manual folder and the missing override executable, each carrying the catalogue's display
        // name.
        Assert.Equal(3, issues.Count);
        Assert.Equal((PathResolutionError.BrokenSymlink, "Linked Game"), (issues[P("Steam", "steamapps", "common", "LinkedGame")].ErrorType, issues[P("Steam", "steamapps", "common", "LinkedGame")].GameName));
        Assert.Equal((PathResolutionError.PathNotFound, "Gone Game"), (issues[P("Gone")].ErrorType, issues[P("Gone")].GameName));
        Assert.Equal((PathResolutionError.PathNotFound, "Hand Game"), (issues[P("missing.exe")].ErrorType, issues[P("missing.exe")].GameName));
    }

    [Fact]
    public void CheckNorviViaComponents_reports_the_pak_and_ue4ss_parts_found_in_the_game_folder()
    {
        var exe = Write("", "G", "Proj", "Binaries", "Win64", "Proj.exe");
        var game = new Game { Name = "G", Path = P("G"), Platform = "Steam", Config = new GameConfig { ue_game_path = "Proj" } };

        // The tuple holds pak found, UE4SS part found, and the folder that contains ue4ss; with
        // nothing installed it is false, false, null.
        Assert.Equal((false, false, null), _service.CheckNorviViaComponents(game, "G"));

        // A pak with another name in ~mods is not counted as the NorviVia pak, but the extensions
        // folder on its own sets the second flag and returns the Win64 folder.
        Write("", "G", "Proj", "Content", "Paks", "~mods", "AddonOnly.pak");
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(exe)!, "ue4ss", "Mods", "NorviViaExtensions"));
        Assert.Equal((false, true, Path.GetDirectoryName(exe)), _service.CheckNorviViaComponents(game, "G"));

        Write("", "G", "Proj", "Content", "Paks", "~mods", "NorviVia_P.pak");
        Assert.Equal((true, true, Path.GetDirectoryName(exe)), _service.CheckNorviViaComponents(game, "G"));
    }

    [Fact]
    public void FindMatchingGameByName_matches_an_executable_name_and_a_folder_name()
    {
        // A match is found by the catalogue's executable name, by a search term regardless of
        // case, and by display name, while a generic folder name like Binaries finds nothing.
        Assert.Equal("HandGame", _service.FindMatchingGameByName("HandGame-Win64-Shipping")?.Key);
        Assert.Equal("HandGame", _service.FindMatchingGameByName("handy")?.Key);
        Assert.Equal("SteamGame", _service.FindMatchingGameByName("Steam Game")?.Key);
        Assert.Null(_service.FindMatchingGameByName("Binaries"));
    }

    [Fact]
    public void CreateGenericOverride_rejects_an_executable_outside_an_unreal_project_and_keeps_the_game_name_otherwise()
    {
        var game = new Game { Name = "SteamGame", DisplayName = "Steam Game", Platform = "Steam", SteamAppId = "1001" };
        var loose = Write("", "Loose", "Tool.exe");
        // An executable with no Binaries and Content layout around it throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => _service.CreateGenericOverride(game, new GenericModOverride { ExecutablePath = loose }));

        var exe = Write("", "Other", "Proj", "Binaries", "Win64", "Proj.exe");
        Directory.CreateDirectory(P("Other", "Proj", "Content", "Paks"));
        // The target keeps the game's name, platform and Steam app id, takes the project folder as
        // ConfigKey, and engine version 4 gives a UE4_Generic prefix.
        var target = _service.CreateGenericOverride(game, new GenericModOverride { ExecutablePath = exe, EngineVersion = 4 });
        Assert.Equal(("SteamGame", "Steam", "1001", P("Other", "Proj"), "UE4_Generic"),
            (target.Name, target.Platform, target.SteamAppId, target.ConfigKey, target.Config!.mod_filename_prefixes.Single()));
    }
}
