/*
 * Checks how ModVersionService picks a game's mod builds and add-ons from archive names published
 * to the shared stub server. It also checks how the service's static matchers decide whether a
 * file name belongs to a given add-on. Each test publishes first and then builds a new service, so
 * the lists it asserts are the ones published in that test.
 */
using MineTec.Services;
using Xunit;
using static MineTec.Tests.ModInstallServiceTests;

namespace MineTec.Tests;

/// <summary>Mod and add-on versions as ModVersionService lists them from the stub's manifests.</summary>
[Collection("stub server")]
public sealed class ModVersionServiceTests(StubServerFixture server)
{
    /// <summary>
    /// One small archive serves as the content of every published file, since these tests assert
    /// only names, versions and URLs.
    /// </summary>
    private static readonly byte[] Archive = Zip(("a.pak", "a"));

    [Fact]
    public async Task Lists_the_five_newest_builds_for_the_games_platform_or_catalogue_prefix()
    {
        // Six Steam builds, v1.0.1 to v1.0.6, overflow the five-item cap, so 1.0.1 must drop. The
        // -gamepass build, the other game's file and the prefixed file check that each call sees
        // only its own platform or prefix.
        Publish(server, "mods_manifest.json",
        [
            .. Enumerable.Range(1, 6).Select(n => ($"TestGame_Ultra_v1.0.{n}.zip", Archive)),
            ("TestGame_Ultra_v1.0.7-gamepass.zip", Archive),
            ("TestGame_Other_v9.zip", Archive),
            ("UE5_Generic_Ultra_v2.0.zip", Archive)
        ]);
        var service = new ModVersionService();

        var steam = await service.GetLast5VersionsAsync("TestGame", "Steam", null);
        var gamePass = await service.GetLast5VersionsAsync("TestGame", "GamePass", null);
        // Passing a catalogue prefix instead of null makes the lookup use UE5_Generic, which
        // yields 2.0 although the game is TestGame.
        var generic = await service.GetLast5VersionsAsync("TestGame", "Steam", "UE5_Generic");

        // The list runs newest first, from 1.0.6 down to 1.0.2, and leaves out the -gamepass 1.0.7
        // even though it is the highest number.
        Assert.Equal(["1.0.6", "1.0.5", "1.0.4", "1.0.3", "1.0.2"], steam.Select(v => v.Version));
        // The URL joins the stub's base address, the mods folder and the file name.
        Assert.Equal($"{server.BaseAddress}/mods/TestGame_Ultra_v1.0.6.zip", steam[0].DownloadUrl);
        // The -gamepass suffix is dropped from the reported version.
        Assert.Equal(["1.0.7"], gamePass.Select(v => v.Version));
        Assert.Equal(["2.0"], generic.Select(v => v.Version));
    }

    [Fact]
    public async Task Lists_a_games_addons_with_their_descriptions_and_matches_them_to_catalogue_addons()
    {
        // Only the TestGame add-on should come back; OtherGame's is filtered out.
        Publish(server, "addons_manifest.json",
            ("TestGame_Ultra_RTX_v1.2.zip", Archive), ("OtherGame_Ultra_RTX_v1.0.zip", Archive));

        var addon = Assert.Single(await new ModVersionService().GetAvailableAddonsAsync("TestGame"));

        Assert.Equal("About TestGame_Ultra_RTX_v1.2.zip", addon.Description);
        // The add-on name is compared without regard to case ('rtx' against RTX), but the game
        // part must be the file's own game.
        Assert.True(ModVersionService.MatchesAddonName(addon.FileName, "TestGame", "rtx"));
        Assert.False(ModVersionService.MatchesAddonName(addon.FileName, "OtherGame", "RTX"));
        Assert.True(ModVersionService.VersionMatchesAddon("TestGame_RTX_v1.2.zip", "RTX"));
        // A null add-on name gives no match.
        Assert.False(ModVersionService.VersionMatchesAddon("TestGame_RTX_v1.2.zip", null));
        // The name is a whole part: it ends at the version, the extension or the end of the name.
        Assert.False(ModVersionService.VersionMatchesAddon("TestGame_Bloom_HQ_v3.zip", "Bloom"));
        // Bloom inside NoBloom does not count, because the name must also start at a part
        // boundary.
        Assert.False(ModVersionService.VersionMatchesAddon("TestGame_NoBloom_v3.zip", "Bloom"));
        // A name with no version still matches when it runs up to the extension, and case is
        // ignored.
        Assert.True(ModVersionService.VersionMatchesAddon("Bloom_HQ.zip", "bloom_hq"));
    }
}
