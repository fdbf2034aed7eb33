using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MineTec.Services;

/// <summary>
/// Stable identity and provisional project paths for a user-owned Unreal
/// executable whose metadata has not been verified.
/// </summary>
public sealed class UnsupportedGameLayout
{
    public const string ModPrefix = "UE5_Generic";
    public const string UE4ModPrefix = "UE4_Generic";
    private const string KeyPrefix = "Manual_UE5_";

    /// <summary>Mod-folder prefix for pak and main mods: UE5_Generic (UE5) or UE4_Generic (classic UE4).</summary>
    public static string GetModPrefix(int engineVersion)
    {
        // Any version other than 4, including 0 or 5, uses the UE5 prefix.
        return engineVersion == 4 ? UE4ModPrefix : ModPrefix;
    }

    public string Key { get; private init; } = string.Empty;
    public string ProjectPath { get; private init; } = string.Empty;
    public string ExecutablePath { get; private init; } = string.Empty;
    public string DisplayName { get; private init; } = string.Empty;

    /// <summary>A catalogue key, not one made for a generic game.</summary>
    public static bool IsSupported(string? key) => !string.IsNullOrEmpty(key) && !IsUnsupportedGameKey(key);

    public static bool IsUnsupportedGameKey(string? key)
    {
        return key?.StartsWith(KeyPrefix, StringComparison.Ordinal) == true;
    }

    public static UnsupportedGameLayout Detect(string selectedExecutablePath)
    {
        if (!File.Exists(selectedExecutablePath) ||
            !string.Equals(Path.GetExtension(selectedExecutablePath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Select an existing game executable (.exe).");
        }

        // Normalized to a full path so the same project resolves to the same key however it was
        // selected.
        selectedExecutablePath = Path.GetFullPath(selectedExecutablePath);
        string selectedDirectory = Path.GetDirectoryName(selectedExecutablePath)
            ?? throw new InvalidOperationException("Could not determine the executable directory.");
        string? searchedProjectPath = GameExecutableResolver.FindUnrealProjectPath(selectedExecutablePath);

        // Without a project path the resolver searches the chosen folder and the projects below
        // it; the chosen file's name is preferred wherever it is found.
        string searchRoot = searchedProjectPath ?? selectedDirectory;
        string executablePath = GameExecutableResolver.Resolve(new GameExecutableSearchOptions
        {
            InstallRootPath = searchRoot,
            PreferredExecutableName = Path.GetFileName(selectedExecutablePath)
        });
        string? executableDirectoryPath = Path.GetDirectoryName(executablePath);
        // Expects <project>\Binaries\<platform>\game.exe; the platform folder must be Win64,
        // WinGDK or WinGRTS.
        string? executablePlatformDirectory = Path.GetFileName(executableDirectoryPath);
        string? binariesPath = Path.GetDirectoryName(executableDirectoryPath);

        bool isSupportedShipping =
            string.Equals(executablePlatformDirectory, "Win64", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(executablePlatformDirectory, "WinGDK", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(executablePlatformDirectory, "WinGRTS", StringComparison.OrdinalIgnoreCase);

        if (executablePath == null || !isSupportedShipping ||
            !string.Equals(Path.GetFileName(binariesPath), "Binaries", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Could not detect a game executable under Binaries\\Win64 or Binaries\\WinGDK (WinGRTS is also supported). " +
                "Select the actual game executable, not a launcher or utility.");
        }

        string? projectPath = Path.GetDirectoryName(binariesPath);
        string[] projectPathParts = (projectPath ?? string.Empty).Split(new[]
        {
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        });

        if (string.IsNullOrEmpty(projectPath) ||
            projectPathParts.Any(segment => segment.Equals("Engine", StringComparison.OrdinalIgnoreCase)) ||
            !Directory.Exists(Path.Combine(projectPath, "Content", "Paks")))
        {
            throw new InvalidOperationException(
                "The executable must belong to a game project with a Content\\Paks folder, not the Unreal Engine tools.");
        }

        // Upper-casing before hashing makes the key ignore path casing, so C:\Games\X and
        // c:\games\x share one key; hex SHA-256 keeps it a fixed length and filename-safe.
        byte[] projectBytes = Encoding.UTF8.GetBytes(projectPath.ToUpperInvariant());
        string key = KeyPrefix + Convert.ToHexString(SHA256.HashData(projectBytes));
        string displayName = GetDisplayName(projectPath);

        return new UnsupportedGameLayout
        {
            Key = key,
            ProjectPath = projectPath,
            ExecutablePath = executablePath,
            DisplayName = displayName
        };
    }

    private static string GetDisplayName(string projectPath)
    {
        // First pass: the folder directly under a known library root such as steamapps\common, a
        // store folder or Ubisoft's games folder names the game.
        for (DirectoryInfo? directory = new DirectoryInfo(projectPath); directory?.Parent != null; directory = directory.Parent)
        {
            DirectoryInfo parent = directory.Parent;

            bool isSteamAppDirectory = parent.Name.Equals("common", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(parent.Parent?.Name, "steamapps", StringComparison.OrdinalIgnoreCase);
            bool isStoreLibraryDirectory = IsStoreLibraryDirectory(parent.Name);
            bool isUbisoftLauncherDirectory = parent.Name.Equals("games", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(parent.Parent?.Name, "Ubisoft Game Launcher", StringComparison.OrdinalIgnoreCase);
            if (isSteamAppDirectory || isStoreLibraryDirectory || isUbisoftLauncherDirectory)
            {
                return directory.Name;
            }
        }

        // Second pass: the nearest ancestor containing an Engine folder; when that ancestor is
        // named Content, its parent's name is used.
        for (DirectoryInfo? directory = new DirectoryInfo(projectPath); directory != null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, "Engine")))
            {
                if (directory.Name.Equals("Content", StringComparison.OrdinalIgnoreCase) && directory.Parent != null)
                {
                    return directory.Parent.Name;
                }
                return directory.Name;
            }
        }

        // Last resort is the project folder's own name.
        return Path.GetFileName(projectPath);
    }

    private static bool IsStoreLibraryDirectory(string name)
    {
        string upperName = name.ToUpperInvariant();
        return upperName is "XBOXGAMES" or "XBOX GAMES" or "EPIC GAMES" or "GOG GAMES" or "EA GAMES";
    }
}
