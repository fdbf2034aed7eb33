/*
 * Exercises ModInstallService against a fake game folder under a temporary root and the shared
 * stub server, which serves the manifests and archives the tests publish. Installs, updates,
 * uninstalls and cancellations are checked through the files on disk and through the
 * install_registry.json and addon_registry.json records in the data folder. Dispose deletes the
 * root, those registries and the loader download cache, so each test starts with no installs
 * recorded. Zip and Publish are internal so that MainViewModelTests can build and serve archives
 * the same way.
 */
using System.IO.Compression;
using System.Text;
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

/// <summary>
/// Mod and add-on installs through ModInstallService, from manifests and archives the stub server
/// serves, into a game folder in the Unreal layout &lt;root&gt;\TestGame\Binaries\Win64.
/// </summary>
[Collection("stub server")]
public sealed class ModInstallServiceTests : IDisposable
{
    /// <summary>
    /// The folder inside Win64 where the mod's config files sit; archive entries use this path so
    /// that extraction puts them there.
    /// </summary>
    internal const string ConfigFolder = "ue4ss/Mods/NorviViaExtensions/scripts/config";
    /// <summary>
    /// Data files that the service writes during these tests, all deleted again in Dispose.
    /// </summary>
    private static readonly string[] DataFiles = ["install_registry.json", "addon_registry.json", "ue4ss_cache.json"];

    private readonly StubServerFixture _server;
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-game-").FullName;
    private readonly Game _game;
    private readonly string _win64;
    private readonly string _mods;
    private readonly ModInstallService _service;
    private readonly DataPersistenceService _data = new();

    public ModInstallServiceTests(StubServerFixture server)
    {
        _server = server;
        // The executable sits in TestGame/Binaries/Win64 under the root, and the pak files go into
        // TestGame/Content/Paks/~mods.
        _win64 = Path.Combine(_root, "TestGame", "Binaries", "Win64");
        _mods = Path.Combine(_root, "TestGame", "Content", "Paks", "~mods");
        Directory.CreateDirectory(_win64);
        // Only the Paks parent is created, so the installer is the one that creates ~mods.
        Directory.CreateDirectory(Path.GetDirectoryName(_mods)!);
        File.WriteAllText(Path.Combine(_win64, "TestGame-Win64-Shipping.exe"), "");
        _game = new Game
        {
            Name = "TestGame",
            DisplayName = "Test Game",
            Path = _root,
            Platform = "Steam",
            Config = new GameConfig
            {
                ue_game_path = "TestGame",
                addons = [new GameAddon { Name = "RTX", FileName = "RTX" }, new GameAddon { Name = "RTX Lite", FileName = "RTX_Lite" }]
            }
        };
        _service = new ModInstallService();
    }

    public void Dispose()
    {
        Directory.Delete(_root, true);
        foreach (var file in DataFiles)
            File.Delete(_data.GetDataPath(file));
        if (Directory.Exists(_data.GetDataPath("ue4ss_cache")))
            Directory.Delete(_data.GetDataPath("ue4ss_cache"), true);
    }

    /// <summary>
    /// Builds an in-memory zip file from (entry path, text) pairs; the archive is disposed before
    /// ToArray so that its central directory is written into the buffer.
    /// </summary>
    internal static byte[] Zip(params (string Path, string Content)[] entries)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (path, content) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                writer.Write(content);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>Serves the archives under mods/ and lists them, newest last, in the manifest.</summary>
    internal static void Publish(StubServerFixture server, string manifest, params (string FileName, byte[] Archive)[] archives)
    {
        // Each archive is stored under mods/ on the server, and its manifest entry gives the name,
        // URL, byte size and a description; the update time rises by one day per index, so the
        // last archive passed is the newest.
        var entries = archives.Select((archive, index) =>
        {
            server.WriteFile("mods/" + archive.FileName, archive.Archive);
            var updated = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(index).ToString("O");
            return $$"""{"filename":"{{archive.FileName}}","url":"{{server.BaseAddress}}/mods/{{archive.FileName}}","size":{{archive.Archive.Length}},"updated":"{{updated}}","description":"About {{archive.FileName}}"}""";
        });
        server.WriteFile(manifest, $$"""{"files":[{{string.Join(",", entries)}}]}""");
    }

    /// <summary>
    /// The pak's text carries the version so a test can tell which archive was installed, the
    /// config and its .default copy share the given Fov value, and each signature name becomes its
    /// own file under ue4ss/UE4SS_Signatures.
    /// </summary>
    private static byte[] ModArchive(string version, string fov, params string[] signatures) => Zip(
        [
            ("NorviVia_P.pak", "pak " + version),
            ("dwmapi.dll", "loader"),
            ($"{ConfigFolder}/NorviViaConfig.ini", $"[Settings]\nFov={fov} ; degrees\nSharpen=0.5\n"),
            ($"{ConfigFolder}/NorviViaConfig.default", $"[Settings]\nFov={fov} ; degrees\nSharpen=0.5\n"),
            .. signatures.Select(name => ($"ue4ss/UE4SS_Signatures/{name}", name))
        ]);

    private string ConfigPath => Path.Combine(_win64, ConfigFolder, "NorviViaConfig.ini");

    private InstallRegistry InstallRegistry => _data.LoadData<InstallRegistry>("install_registry.json");

    /// <summary>
    /// Yields an empty list when the game has no add-on entry in the registry.
    /// </summary>
    private List<InstallMetadata> AddonRecords =>
        _data.LoadData<Dictionary<string, List<InstallMetadata>>>("addon_registry.json").GetValueOrDefault("TestGame") ?? [];

    [Fact]
    public async Task Installs_the_newest_mod_beside_the_executable_and_into_the_mods_folder_and_records_it()
    {
        Publish(_server, "mods_manifest.json",
            ("TestGame_Ultra_v1.0.1.zip", ModArchive("1.0.1", "90")),
            ("TestGame_Ultra_v1.0.2.zip", ModArchive("1.0.2", "90")));

        Assert.True(await _service.InstallModAsync(_game));

        // Of the two published archives, the contents of the newer one, 1.0.2, are installed.
        Assert.Equal("pak 1.0.2", File.ReadAllText(Path.Combine(_mods, "NorviVia_P.pak")));
        Assert.True(File.Exists(Path.Combine(_win64, "dwmapi.dll")));
        Assert.Equal(ConfigPath, _game.GetConfigPath());
        var record = InstallRegistry.Installations["TestGame"];
        Assert.Equal("1.0.2", record.Version);
        // Four files are recorded: the pak, the dll and the two config files; this archive carries
        // no signature files.
        Assert.Equal(4, record.InstalledFiles.Count);
        Assert.Equal("1.0.2", _game.GetNorviViaVersion());
    }

    [Fact]
    public async Task An_update_keeps_the_users_settings_and_drops_old_signatures_and_restore_defaults_brings_back_the_shipped_values()
    {
        Publish(_server, "mods_manifest.json", ("TestGame_Ultra_v1.0.1.zip", ModArchive("1.0.1", "90", "old.lua")));
        await _service.InstallModAsync(_game);
        // The user's edits: a changed Fov, no trailing comment, and a key the shipped config
        // lacks.
        File.WriteAllText(ConfigPath, "[Settings]\nFov=110\nSharpen=0.5\nRemoved=1\n");

        Publish(_server, "mods_manifest.json",
            ("TestGame_Ultra_v1.0.1.zip", ModArchive("1.0.1", "90", "old.lua")),
            ("TestGame_Ultra_v1.0.2.zip", ModArchive("1.0.2", "80", "new.lua")));
        await _service.InstallModAsync(_game);

        // Traced: the new shipped file gives the layout and the "; degrees" comment, the user's
        // Fov of 110 is kept, Sharpen keeps 0.5, and Removed is dropped because the new file has
        // no such key.
        Assert.Equal("[Settings]\nFov=110 ; degrees\nSharpen=0.5\n", File.ReadAllText(ConfigPath).ReplaceLineEndings("\n"));
        Assert.False(File.Exists(Path.Combine(_win64, "ue4ss", "UE4SS_Signatures", "old.lua")));
        Assert.True(File.Exists(Path.Combine(_win64, "ue4ss", "UE4SS_Signatures", "new.lua")));
        Assert.Equal("1.0.2", InstallRegistry.Installations["TestGame"].Version);

        // RestoreDefaults copies the .default file over the config, bringing back the new
        // release's Fov of 80.
        Assert.True(await _service.RestoreDefaults(_game));
        Assert.Contains("Fov=80 ; degrees", File.ReadAllLines(ConfigPath));
        File.Delete(Path.ChangeExtension(ConfigPath, ".default"));
        // Without the .default file there is nothing to restore from, so RestoreDefaults reports
        // false.
        Assert.False(await _service.RestoreDefaults(_game));
    }

    [Fact]
    public async Task Uninstall_removes_the_recorded_files_and_folders_but_not_the_games_own()
    {
        Publish(_server, "mods_manifest.json", ("TestGame_Ultra_v1.0.1.zip", ModArchive("1.0.1", "90")));
        await _service.InstallModAsync(_game);

        Assert.True(await _service.UninstallMod(_game));

        Assert.False(Directory.Exists(Path.Combine(_win64, "ue4ss")));
        Assert.False(File.Exists(Path.Combine(_win64, "dwmapi.dll")));
        Assert.True(File.Exists(Path.Combine(_win64, "TestGame-Win64-Shipping.exe")));
        // The ~mods folder stays even though it is empty, while the ue4ss folder is removed in
        // full.
        Assert.True(Directory.Exists(_mods));
        Assert.Empty(Directory.GetFiles(_mods));
        Assert.False(InstallRegistry.Installations.ContainsKey("TestGame"));
        // With the install record gone, a second uninstall finds nothing and returns false.
        Assert.False(await _service.UninstallMod(_game));
    }

    [Fact]
    public async Task A_cancelled_download_or_install_leaves_the_game_untouched()
    {
        Publish(_server, "mods_manifest.json", ("TestGame_Ultra_v1.0.1.zip", ModArchive("1.0.1", "90")));
        await _service.InstallModAsync(_game);
        File.WriteAllText(ConfigPath, "Fov=110\n");
        // A snapshot of every file path under the root before the update, to be compared after
        // each cancelled attempt.
        var before = Directory.GetFiles(_root, "*", SearchOption.AllDirectories).Order().ToList();
        Publish(_server, "mods_manifest.json",
            ("TestGame_Ultra_v1.0.1.zip", ModArchive("1.0.1", "90")),
            ("TestGame_Ultra_v1.0.2.zip", ModArchive("1.0.2", "80", "new.lua")));

        foreach (var stage in new[] { ArchiveTransferStage.Downloading, ArchiveTransferStage.Extracting })
        {
            // A new token source each round, because one that has been cancelled cannot be reset.
            using var cancellation = new CancellationTokenSource();
            // Cancels at the start of the download, or once every file has been written.
            var progress = new InlineProgress<ArchiveTransferProgress>(report =>
            {
                if (report.Stage == stage && (stage == ArchiveTransferStage.Downloading || report.CompletedBytes == report.TotalBytes))
                    cancellation.Cancel();
            });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.InstallModAsync(_game, progress, cancellation.Token));

            // After either kind of cancellation, the file list, the user's config, the old pak and
            // the registry version match the state before the attempt.
            Assert.Equal(before, Directory.GetFiles(_root, "*", SearchOption.AllDirectories).Order());
            Assert.Equal("Fov=110\n", File.ReadAllText(ConfigPath));
            Assert.Equal("pak 1.0.1", File.ReadAllText(Path.Combine(_mods, "NorviVia_P.pak")));
            Assert.Equal("1.0.1", InstallRegistry.Installations["TestGame"].Version);
        }
    }

    [Fact]
    public async Task An_addon_from_the_server_lands_where_its_file_type_belongs_and_is_recorded()
    {
        Publish(_server, "addons_manifest.json",
            ("TestGame_Ultra_RTX_v1.1.zip", Zip(("RTX_P.pak", "old"))),
            ("TestGame_Ultra_RTX_v1.2.zip", Zip(("x/TestGame_RTX_P.pak", "pak"), ("TestGame_RTX_P.utoc", "utoc"), ("RTX.asi", "asi"), ("readme.txt", "text"))));

        // The newer of the two RTX archives, v1.2, is the one installed.
        Assert.True(await _service.InstallAddonAsync(_game, _game.Config!.addons[0]));

        // The pak under x/ ends up directly in ~mods next to the utoc file, so entry folders are
        // dropped for these files.
        Assert.Equal(["TestGame_RTX_P.pak", "TestGame_RTX_P.utoc"], Directory.GetFiles(_mods).Select(Path.GetFileName).Order());
        Assert.Equal("asi", File.ReadAllText(Path.Combine(_win64, "RTX.asi")));
        // The readme has no add-on file type and is not extracted anywhere.
        Assert.Empty(Directory.GetFiles(_root, "readme.txt", SearchOption.AllDirectories));
        var record = Assert.Single(AddonRecords);
        Assert.Equal("RTX", record.FileName);
        // The registry keeps the archive's file name as the version, and AddonVersionLabel takes
        // "v1.2" out of it.
        Assert.Equal("TestGame_Ultra_RTX_v1.2.zip", record.Version);
        Assert.Equal("v1.2", AddonVersionLabel.FromRegistryVersion(record.Version));
        // Three files are recorded: the pak, the utoc and the asi, which goes next to the
        // executable.
        Assert.Equal(3, record.InstalledFiles.Count);
    }

    [Fact]
    public async Task A_local_archive_is_taken_for_the_addon_its_name_matches_best_and_one_without_addon_files_is_refused()
    {
        var archive = Path.Combine(_root, "TestGame_RTX_Lite_v2.zip");
        File.WriteAllBytes(archive, Zip(("Lite_P.pak", "pak")));
        var notAnAddon = Path.Combine(_root, "TestGame_RTX_v3.zip");
        File.WriteAllBytes(notAnAddon, Zip(("readme.txt", "text")));

        // The name TestGame_RTX_Lite_v2 matches both RTX and RTX_Lite, and the longer match
        // RTX_Lite is the one taken.
        Assert.True(await _service.InstallAddonFromArchiveAsync(_game, archive));
        // This archive holds only a readme, so it has no add-on files and is refused.
        Assert.False(await _service.InstallAddonFromArchiveAsync(_game, notAnAddon));

        Assert.True(File.Exists(Path.Combine(_mods, "Lite_P.pak")));
        var record = Assert.Single(AddonRecords);
        Assert.Equal("RTX_Lite", record.FileName);
        Assert.Equal("TestGame_RTX_Lite_v2.zip", record.Version);
    }

    [Fact]
    public async Task Uninstalling_an_addon_removes_only_its_files_and_record_and_finds_a_hand_placed_one_by_name()
    {
        var lite = Path.Combine(_root, "TestGame_RTX_Lite_v2.zip");
        File.WriteAllBytes(lite, Zip(("Lite_P.pak", "pak")));
        var rtx = Path.Combine(_root, "TestGame_RTX_v1.zip");
        File.WriteAllBytes(rtx, Zip(("RTX_P.pak", "pak"), ("RTX.asi", "asi")));
        await _service.InstallAddonFromArchiveAsync(_game, lite);
        await _service.InstallAddonFromArchiveAsync(_game, rtx);
        // A pak placed by hand, with no registry record, that the uninstall has to find from its
        // name alone.
        File.WriteAllText(Path.Combine(_mods, "TestGame_Manual_P.pak"), "by hand");

        Assert.True(await _service.UninstallAddon(_game, _game.Config!.addons[0]));
        // Traced: no record exists for "Manual", but TestGame_Manual_P.pak matches the name, so it
        // is deleted and the call returns true.
        Assert.True(await _service.UninstallAddon(_game, new GameAddon { Name = "Manual", FileName = "Manual" }));
        // No record and no file match "Other", so the call returns false.
        Assert.False(await _service.UninstallAddon(_game, new GameAddon { Name = "Other", FileName = "Other" }));

        Assert.Equal(["Lite_P.pak"], Directory.GetFiles(_mods).Select(Path.GetFileName));
        Assert.False(File.Exists(Path.Combine(_win64, "RTX.asi")));
        Assert.True(File.Exists(Path.Combine(_win64, "TestGame-Win64-Shipping.exe")));
        // Only RTX's record is removed; the record for RTX_Lite remains.
        Assert.Equal("RTX_Lite", Assert.Single(AddonRecords).FileName);
    }

    [Fact]
    public async Task UE4SS_is_updated_from_the_release_and_a_second_run_takes_the_build_from_the_cache()
    {
        var dll = Path.Combine(_win64, "ue4ss", "UE4SS.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(dll)!);
        File.WriteAllText(dll, "old");
        // The release folder on the stub server holds two builds, and the plain one is expected
        // rather than the -Xinput variant.
        const string release = "releases/UE4SS-RE/RE-UE4SS/experimental-latest/";
        _server.WriteFile(release + "UE4SS_v3.0.1-Xinput.zip", Zip(("ue4ss/UE4SS.dll", "xinput")));
        // The Mods folder in this archive is not extracted, as the assertion on mods.txt shows.
        _server.WriteFile(release + "UE4SS_v3.0.1.zip", Zip(("ue4ss/UE4SS.dll", "new"), ("ue4ss/Mods/mods.txt", "")));
        var reports = new List<(long, long)>();

        var first = await _service.UpdateGameUE4SS(_game, new InlineProgress<(long downloaded, long total)>(reports.Add), CancellationToken.None);
        // The same build name served with other content shows whether the second run downloads.
        _server.WriteFile(release + "UE4SS_v3.0.1.zip", Zip(("ue4ss/UE4SS.dll", "downloaded again")));
        File.WriteAllText(dll, "old");
        var second = await _service.UpdateGameUE4SS(_game, new InlineProgress<(long downloaded, long total)>(_ => { }), CancellationToken.None);

        Assert.True(first.Success, first.Message);
        Assert.True(second.Success, second.Message);
        Assert.Equal("new", File.ReadAllText(dll));
        Assert.False(File.Exists(Path.Combine(_win64, "ue4ss", "Mods", "mods.txt")));
        // The last progress report gives the downloaded byte count, which equals the size of the
        // archive kept in ue4ss_cache.
        Assert.Equal(new FileInfo(Path.Combine(_data.GetDataPath("ue4ss_cache"), "UE4SS_v3.0.1.zip")).Length, reports[^1].Item1);
    }

    [Fact]
    public async Task The_ray_reconstruction_dll_goes_beside_the_games_dlss_dll()
    {
        var dlss = Path.Combine(_root, "TestGame", "Plugins", "DLSS", "Binaries", "nvngx_dlss.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(dlss)!);
        // The dlss dll's location decides where the new dll goes.
        File.WriteAllText(dlss, "sr");
        _server.WriteFile("nvngx_dlssd.dll", "rr");

        Assert.True(_service.CanInstallRayReconstructionDll(_game));
        Assert.True(await _service.InstallRayReconstructionDll(_game));

        Assert.Equal("rr", File.ReadAllText(Path.Combine(Path.GetDirectoryName(dlss)!, "nvngx_dlssd.dll")));
        // Once the dll is present next to nvngx_dlss.dll, installing it is no longer offered.
        Assert.False(_service.CanInstallRayReconstructionDll(_game));
    }

    /// <summary>Reports on the caller's thread, so a test can cancel at an exact point.</summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
