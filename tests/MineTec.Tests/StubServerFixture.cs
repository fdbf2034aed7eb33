using Microsoft.AspNetCore.Builder;
using MineTec.Stubs;
using Xunit;

namespace MineTec.Tests;

/// <summary>
/// One stub server on a free 127.0.0.1 port for the tests of the "stub server" collection. It
/// serves Root, and the program's host settings point at it, as README.md describes for a real run.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string Root { get; } = Directory.CreateTempSubdirectory("minetec-stub-").FullName;
    public string BaseAddress { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = await StubServer.StartAsync(Root);
        BaseAddress = StubServer.GetBaseAddress(_app).TrimEnd('/');
        Environment.SetEnvironmentVariable("MINETEC_CDN_URL", BaseAddress);
        Environment.SetEnvironmentVariable("MINETEC_UPDATES_URL", BaseAddress + "/");
        Environment.SetEnvironmentVariable("MINETEC_PRESETS_URL", BaseAddress);
        Environment.SetEnvironmentVariable("MINETEC_GITHUB_API_URL", BaseAddress);
    }

    /// <summary>Writes a file under Root, as the server will serve it, and returns its path.</summary>
    public string WriteFile(string relativePath, byte[] content, DateTime? lastModifiedUtc = null)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        if (lastModifiedUtc != null)
            File.SetLastWriteTimeUtc(path, lastModifiedUtc.Value);
        return path;
    }

    public string WriteFile(string relativePath, string content, DateTime? lastModifiedUtc = null) =>
        WriteFile(relativePath, System.Text.Encoding.UTF8.GetBytes(content), lastModifiedUtc);

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition("stub server")]
public sealed class StubServerCollection : ICollectionFixture<StubServerFixture>
{
}
