/*
 * Tests GameExecutableResolver on files created under a temporary root. Resolve takes search
 * options and returns a full executable path, using a project's Binaries folder, a declared
 * catalogue directory, a configured relative path or a Game Pass layout.
 * InferInstallRootFromExecutable works the other way, from a known executable back to the install
 * root, and gives null when it cannot connect the two. FindExecutable and FindUnrealProjectPath
 * are the lower-level lookups those paths rely on in the tests.
 */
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
        // A crash reporter beside the shipping build and a Game.exe at the root are decoys, and
        // Resolve picks the -Win64-Shipping executable in the project's Binaries/Win64 folder.
        CreateFile("Game", "Binaries", "Win64", "CrashReporter.exe");
        var shipping = CreateFile("Game", "Binaries", "Win64", "Game-Win64-Shipping.exe");
        CreateFile("Game.exe");

        var resolved = GameExecutableResolver.Resolve(new GameExecutableSearchOptions
        {
            InstallRootPath = _root,
            UnrealProjectPath = "Game"
        });

        Assert.Equal(shipping, resolved);
        // The project path is two folders above Binaries/Win64, and the install root is the folder
        // that contains UnrealProjectPath.
        Assert.Equal(Path.Combine(_root, "Game"), GameExecutableResolver.FindUnrealProjectPath(shipping));
        Assert.Equal(_root, GameExecutableResolver.InferInstallRootFromExecutable(new GameExecutableSearchOptions
        {
            ExplicitExecutablePath = shipping,
            UnrealProjectPath = "Game"
        }));
    }

    [Fact]
    public void A_catalogue_executable_directory_is_searched_alone_and_gives_back_the_root()
    {
        // Although the project has a shipping build, the declared ExecutableDirectory is searched
        // on its own, and the preferred name picks Game.exe from its files.
        CreateFile("Game", "Binaries", "Win64", "Game-Win64-Shipping.exe");
        CreateFile("Engine", "Bin", "Helper.exe");
        var declared = CreateFile("Engine", "Bin", "Game.exe");
        var options = new GameExecutableSearchOptions
        {
            InstallRootPath = _root,
            UnrealProjectPath = "Game",
            PreferredExecutableName = "Game",
            ExecutableDirectory = "Engine/Bin"
        };

        Assert.Equal(declared, GameExecutableResolver.Resolve(options));
        options.ExplicitExecutablePath = declared;
        Assert.Equal(_root, GameExecutableResolver.InferInstallRootFromExecutable(options));
        options.ExplicitExecutablePath = CreateFile("Other", "Game.exe");
        // An executable outside the declared directory cannot be traced back, so the root comes
        // out as null.
        Assert.Null(GameExecutableResolver.InferInstallRootFromExecutable(options));
    }

    [Fact]
    public void FindExecutable_looks_in_the_declared_directory_then_anywhere_below_the_root()
    {
        var deep = CreateFile("a", "b", "Game.exe");
        var shallow = CreateFile("c", "Game.exe");

        // The relative directory uses forward slashes, and the file name is matched without regard
        // to case.
        Assert.Equal(deep, GameExecutableResolver.FindExecutable(_root, "a/b", "game.EXE"));
        // When the declared directory is missing the whole root is searched, and the test expects
        // c/Game.exe rather than the deeper a/b/Game.exe.
        Assert.Equal(shallow, GameExecutableResolver.FindExecutable(_root, "missing", "Game.exe"));
        Assert.Null(GameExecutableResolver.FindExecutable(_root, "a/b", "Other.exe"));
    }

    [Fact]
    public void A_configured_executable_outside_any_binaries_layout_is_found_and_gives_back_the_root()
    {
        var launcher = CreateFile("Launcher", "Game.exe");
        var options = new GameExecutableSearchOptions
        {
            InstallRootPath = _root,
            ConfiguredExecutablePath = "Launcher/Game.exe"
        };

        // ConfiguredExecutablePath is relative to the install root and is used without any
        // Binaries layout around it.
        Assert.Equal(launcher, GameExecutableResolver.Resolve(options));
        options.ExplicitExecutablePath = launcher;
        Assert.Equal(_root, GameExecutableResolver.InferInstallRootFromExecutable(options));
        // Without a catalogue path, an executable in no layout is its own folder's.
        Assert.Equal(Path.GetDirectoryName(launcher), GameExecutableResolver.InferInstallRootFromExecutable(
            new GameExecutableSearchOptions { ExplicitExecutablePath = launcher }));
    }

    [Fact]
    public void Game_Pass_prefers_WinGDK_under_the_Content_folder_and_strips_Content_from_the_root()
    {
        CreateFile("Content", "Game", "Binaries", "Win64", "Game-Win64-Shipping.exe");
        // Both Win64 and WinGDK builds exist; on the GamePass platform the WinGDK build under
        // Content wins, and the inferred root drops the Content level.
        var gdk = CreateFile("Content", "Game", "Binaries", "WinGDK", "Game-WinGDK-Shipping.exe");
        var options = new GameExecutableSearchOptions
        {
            InstallRootPath = _root,
            Platform = "GamePass",
            UnrealProjectPath = "Game"
        };

        Assert.Equal(gdk, GameExecutableResolver.Resolve(options));
        options.ExplicitExecutablePath = gdk;
        Assert.Equal(_root, GameExecutableResolver.InferInstallRootFromExecutable(options));
    }
}
