using System;

namespace MineTec.Services;

/// <summary>
/// Converts between the storage name of the bundled defaults preset
/// and its Recommended Settings display name. Any other name passes through unchanged.
/// </summary>
public static class PresetNameAlias
{
    public const string DefaultsStorageName = "uplus_defaults";
    public const string RecommendedDisplayName = "uplus_recommended";

    /// <summary>
    /// Matching is case-insensitive, so any casing of the storage name maps to the same display
    /// name.
    /// </summary>
    public static string ToDisplayName(string presetName) =>
        string.Equals(presetName, DefaultsStorageName, StringComparison.OrdinalIgnoreCase)
            ? RecommendedDisplayName
            : presetName;

    public static string ToStorageName(string presetName) =>
        string.Equals(presetName, RecommendedDisplayName, StringComparison.OrdinalIgnoreCase)
            ? DefaultsStorageName
            : presetName;

    /// <summary>
    /// Both spellings are reserved, so a user preset cannot collide with the built-in one under
    /// either name.
    /// </summary>
    public static bool IsReservedBuiltInName(string presetName) =>
        string.Equals(presetName, DefaultsStorageName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(presetName, RecommendedDisplayName, StringComparison.OrdinalIgnoreCase);
}
