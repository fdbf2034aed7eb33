/*
 * Drives UpdateService against the stub server through the app version check, the installer
 * download, game data, the mods and add-ons manifests and four override files. Each of these is
 * fetched into the data folder. Whether a file counts as newer follows the server file's
 * last-modified time, so tests stamp files with _past or _future. Dispose deletes every data file
 * a test may have fetched, so tests do not see each other's copies. The last test builds the
 * service while MINETEC_UPDATES_URL points at a closed port, then restores the variable straight
 * after construction.
 */
using System.Net;
using System.Net.Sockets;
using MineTec.Data;
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

[Collection("stub server")]
public class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Every file these tests may leave in the data folder; Dispose removes each one.
    /// </summary>
    private static readonly string[] DataFiles =
    [
        "gamedata.json", "mods_manifest.json", "addons_manifest.json", "name_overrides.json",
        "ui_categories.json", "description_overrides.json", "faq.json"
    ];

    private readonly StubServerFixture _server;
    /// <summary>
    /// These are set a day before and a day after the test starts. A server file stamped _future is
    /// therefore newer than any local copy written during the test, and one stamped _past is older.
    /// </summary>
    private readonly DateTime _past = DateTime.UtcNow.AddDays(-1);
    private readonly DateTime _future = DateTime.UtcNow.AddDays(1);

    public UpdateServiceTests(StubServerFixture server) => _server = server;

    public void Dispose()
    {
        foreach (var file in DataFiles)
            File.Delete(DataPath(file));
    }

    private static string DataPath(string file) => Path.Combine(PathService.GetDataPath(), file);

    // The src files are compiled into the test assembly, so it is the "program" whose version counts.
    private static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version!;

    /// <summary>
    /// installerSize is 3 to match the three-byte installer the first test serves.
    /// </summary>
    private void WriteVersion(string version) =>
        _server.WriteFile("version.json", $$"""{"version":"{{version}}","installerUrl":"{{_server.BaseAddress}}/MineTec-Setup.exe","installerSize":3}""");

    [Fact]
    public async Task Finds_a_newer_version_and_downloads_its_installer()
    {
        // Raising only the build number is enough to count as newer, so for 1.2.3 the server
        // reports 1.2.4.
        WriteVersion($"{CurrentVersion.Major}.{CurrentVersion.Minor}.{CurrentVersion.Build + 1}");
        _server.WriteFile("MineTec-Setup.exe", new byte[] { 1, 2, 3 });
        var service = new UpdateService();

        var found = await service.CheckForAppUpdate();
        Assert.NotNull(found);
        var installerPath = Path.Combine(Path.GetTempPath(), $"MineTec-Setup-{Guid.NewGuid()}.exe");
        try
        {
            Assert.True(await service.DownloadInstaller(found.InstallerUrl, installerPath));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(installerPath));
        }
        finally
        {
            File.Delete(installerPath);
        }
    }

    [Fact]
    public async Task An_equal_or_older_version_is_no_update()
    {
        var service = new UpdateService();
        // ToString(3) keeps major, minor and build, the three-part form the server reports.
        WriteVersion(CurrentVersion.ToString(3));
        Assert.Null(await service.CheckForAppUpdate());
        // 0.9.0 is expected to sit below the test assembly's version.
        WriteVersion("0.9.0");
        Assert.Null(await service.CheckForAppUpdate());
    }

    [Fact]
    public async Task Changed_game_data_is_an_update_that_GameDatabase_sees_after_reload()
    {
        var service = new UpdateService();
        // Dispose leaves no gamedata.json in the data folder, so even a past-dated server copy
        // counts as an update here.
        _server.WriteFile("gamedata.json", """{"SupportedGames":{"Alpha":{"game_name":"Alpha"}}}""", _past);
        Assert.True(await service.CheckForGameDataUpdate());
        Assert.True(await service.UpdateGameData());
        // Once the file is downloaded, the same server file is no longer newer.
        Assert.False(await service.CheckForGameDataUpdate());

        _server.WriteFile("gamedata.json", """{"SupportedGames":{"Beta":{"game_name":"Beta"}}}""", _future);
        Assert.True(await service.CheckForGameDataUpdate());
        Assert.True(await service.UpdateGameData());
        // GameDatabase is reloaded before the check so it reads the file just fetched. The result
        // shows Beta replacing Alpha rather than being added to it.
        GameDatabase.ReloadGameData();
        Assert.Equal(["Beta"], GameDatabase.SupportedGames.Keys);
    }

    [Fact]
    public async Task Manifests_are_downloaded_again_only_when_the_server_copy_is_newer()
    {
        var service = new UpdateService();
        var updated = new List<string>();
        // Records, in order, each manifest name the event reports.
        service.ManifestUpdated += updated.Add;
        _server.WriteFile("mods_manifest.json", """{"files":[]}""", _past);
        _server.WriteFile("addons_manifest.json", """{"files":[]}""", _past);
        Assert.True(await service.UpdateManifests());
        // The first time, both manifests are fetched, mods before add-ons.
        Assert.Equal(["mods_manifest.json", "addons_manifest.json"], updated);

        updated.Clear();
        // The mods manifest changes its content but keeps the same time, so it must not be fetched
        // again. The add-ons manifest is an hour newer.
        _server.WriteFile("mods_manifest.json", """{"files":[1]}""", _past);
        _server.WriteFile("addons_manifest.json", """{"files":[2]}""", _past.AddHours(1));
        Assert.True(await service.UpdateManifests());
        Assert.Equal(["addons_manifest.json"], updated);
        // The local mods manifest still holds the first content, which shows the decision rests on
        // the time and not on the bytes.
        Assert.Equal("""{"files":[]}""", File.ReadAllText(DataPath("mods_manifest.json")));
        Assert.Equal("""{"files":[2]}""", File.ReadAllText(DataPath("addons_manifest.json")));
    }

    [Fact]
    public async Task Override_files_are_refreshed_only_when_newer_and_their_services_reload_them()
    {
        var service = new UpdateService();
        var config = new ConfigService();
        var descriptions = new DescriptionOverrideService();
        // Each entry pairs a file name and its server JSON with the matching check and update
        // methods, both of which take a cancellation token.
        var files = new (string Name, string Json, Func<CancellationToken, Task<bool>> Check, Func<CancellationToken, Task<bool>> Update)[]
        {
            ("name_overrides.json", """{"Key":"Server name"}""", service.CheckForNameOverridesUpdate, service.UpdateNameOverrides),
            ("ui_categories.json", """{"Server tab":["Key"]}""", service.CheckForUiCategoriesUpdate, service.UpdateUiCategories),
            ("description_overrides.json", """{"Key":"Server text"}""", service.CheckForDescriptionOverridesUpdate, service.UpdateDescriptionOverrides),
            ("faq.json", """[{"Question":"Server?","Answer":"Yes"}]""", service.CheckForFaqUpdate, service.UpdateFaq),
        };
        foreach (var file in files)
        {
            // A local '{}' copy is written first, so the past-dated server file must count as
            // older and the check must return false.
            File.WriteAllText(DataPath(file.Name), "{}");
            _server.WriteFile(file.Name, file.Json, _past);
            Assert.False(await file.Check(default), file.Name);
            _server.WriteFile(file.Name, file.Json, _future);
            Assert.True(await file.Check(default), file.Name);
            Assert.True(await file.Update(default), file.Name);
            Assert.Equal(file.Json, File.ReadAllText(DataPath(file.Name)));
        }

        // The config and description services were built before the downloads, so these reloads
        // are what make them read the new files.
        config.ReloadSettingNameOverrides();
        config.ReloadCategories();
        descriptions.Reload();
        var setting = new ConfigSetting { Key = "Key" };
        config.ApplySettingNameOverrides([setting]);
        Assert.Equal("Server name", setting.FriendlyName);
        Assert.Equal("Server tab", config.CategorizeSettings([setting])[0].Name);
        Assert.Equal("Server text", descriptions.GetOverride("Key"));
        // The FaqService is built after the download, so it reads the fetched file.
        Assert.Equal("Server?", Assert.Single(new FaqService().GetEntries()).Question);
    }

    [Fact]
    public async Task An_unreachable_server_gives_no_update_without_an_exception()
    {
        // Binding to port 0 picks a free port. Stopping the listener then leaves that port closed,
        // so connections to it are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var saved = Environment.GetEnvironmentVariable("MINETEC_UPDATES_URL");
        Environment.SetEnvironmentVariable("MINETEC_UPDATES_URL", $"http://127.0.0.1:{closedPort}/");
        UpdateService service;
        try
        {
            // The URL is restored right after construction, so the service must take the closed
            // address when it is built, and the other tests keep the stub address.
            service = new UpdateService();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MINETEC_UPDATES_URL", saved);
        }

        // Each call is expected to report no update rather than throw.
        Assert.Null(await service.CheckForAppUpdate());
        Assert.False(await service.CheckForGameDataUpdate());
        Assert.False(await service.UpdateManifests());
    }
}
