/*
 * Syncs game thumbnails from a manifest on the stub server into the Thumbnails folder under the
 * data path, and points each listed game's ThumbnailPath at its cached file. Each manifest entry
 * carries a SHA-256 hash, written in upper-case hex for Alpha and lower-case for Beta, so both
 * spellings must be accepted. Dispose removes the folder and the local manifest copy so the next
 * run starts empty.
 */
using System.Security.Cryptography;
using MineTec.Models;
using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

[Collection("stub server")]
public class ThumbnailCacheServiceTests : IDisposable
{
    private readonly StubServerFixture _server;
    private readonly string _cacheFolder = Path.Combine(PathService.GetDataPath(), "Thumbnails");

    public ThumbnailCacheServiceTests(StubServerFixture server) => _server = server;

    public void Dispose()
    {
        if (Directory.Exists(_cacheFolder))
            Directory.Delete(_cacheFolder, true);
        File.Delete(Path.Combine(PathService.GetDataPath(), "thumbnails_manifest.json"));
    }

    private static Game NewGame(string key) => new() { Name = key, ThumbnailPath = $"ms-appx:///Assets/Thumbnails/{key}.jpg" };

    [Fact]
    public async Task Caches_the_listed_images_replaces_a_wrong_copy_and_keeps_a_matching_one()
    {
        byte[] alpha = [1, 1, 1], beta = [2, 2, 2];
        _server.WriteFile("thumbs/Alpha.jpg", alpha);
        _server.WriteFile("thumbs/Beta.jpg", beta);
        _server.WriteFile("thumbnails_manifest.json", $$"""
            {"thumbnails":[
              {"filename":"Alpha.jpg","url":"{{_server.BaseAddress}}/thumbs/Alpha.jpg","sha256":"{{Convert.ToHexString(SHA256.HashData(alpha))}}"},
              {"filename":"Beta.jpg","url":"{{_server.BaseAddress}}/thumbs/Beta.jpg","sha256":"{{Convert.ToHexStringLower(SHA256.HashData(beta))}}"}]}
            """);
        Directory.CreateDirectory(_cacheFolder);
        // This one-byte copy of Beta does not match its hash, so the sync must replace it with the
        // server's bytes.
        File.WriteAllBytes(Path.Combine(_cacheFolder, "Beta.jpg"), [9]);
        // Gamma is not in the manifest, so its packaged ms-appx path must stay as it is.
        var games = new[] { NewGame("Alpha"), NewGame("Beta"), NewGame("Gamma") };

        await new ThumbnailCacheService().SyncAsync(games);

        Assert.Equal(alpha, File.ReadAllBytes(Path.Combine(_cacheFolder, "Alpha.jpg")));
        Assert.Equal(beta, File.ReadAllBytes(Path.Combine(_cacheFolder, "Beta.jpg")));
        // The new path is the cached file's absolute file URI.
        Assert.Equal(new Uri(Path.Combine(_cacheFolder, "Alpha.jpg")).AbsoluteUri, games[0].ThumbnailPath);
        Assert.Equal(new Uri(Path.Combine(_cacheFolder, "Beta.jpg")).AbsoluteUri, games[1].ThumbnailPath);
        Assert.Equal("ms-appx:///Assets/Thumbnails/Gamma.jpg", games[2].ThumbnailPath);

        // A matching copy is not fetched again: with the image gone from the server it still counts.
        File.Delete(Path.Combine(_server.Root, "thumbs", "Alpha.jpg"));
        var again = NewGame("Alpha");
        // A new service instance is used, so the match cannot come from state held by the first
        // one.
        await new ThumbnailCacheService().SyncAsync([again]);
        Assert.Equal(games[0].ThumbnailPath, again.ThumbnailPath);
    }
}
