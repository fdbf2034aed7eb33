using MineTec.Services;
using Xunit;

namespace MineTec.Tests;

public class GameExecutableResolverTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("minetec-resolver-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string CreateFile(params string[] parts)
    {
        var path = Path.Combine([_root, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void Resolves_the_shipping_executable_of_an_unreal_project_and_works_back_to_its_root()
    {
        CreateFile("Game", "Binaries", "Win64", "CrashReporter.exe");
        var shipping = CreateFile("Game", "Binaries", "Win64", "Game-Win64-Shipping.exe");
        CreateFile("Game.exe");

        var resolved = GameExecutableResolver.Resolve(new GameExecutableSearchOptions
        {
            InstallRootPath = _root,
            UnrealProjectPath = "Game"
        });

        Assert.Equal(shipping, resolved);
        Assert.Equal(Path.Combine(_root, "Game"), GameExecutableResolver.FindUnrealProjectPath(shipping));
        Assert.Equal(_root, GameExecutableResolver.InferInstallRootFromExecutable(new GameExecutableSearchOptions
        {
            ExplicitExecutablePath = shipping,
            UnrealProjectPath = "Game"
        }));
    }
}
