namespace MineTec.Services;

/// <summary>
/// Resolves the manager's displayed version: the version file's value first, then the
/// installer registry value, otherwise "Unknown".
/// </summary>
public static class NorviViaVersionResolver
{
    public static string Resolve(string versionFileVersion, string installRegistryVersion)
    {
        // Whitespace-only values count as missing, so a blank version file falls through to the
        // registry value.
        return Normalize(versionFileVersion) ?? Normalize(installRegistryVersion) ?? "Unknown";
    }

    private static string? Normalize(string? version)
    {
        return string.IsNullOrWhiteSpace(version) ? null : version.Trim();
    }
}
