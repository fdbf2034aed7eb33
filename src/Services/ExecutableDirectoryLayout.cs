/*
 * Turns a configured executable subdirectory such as Bin/Win64 into validated path segments. Those
 * segments are used to build paths under an install root, to locate the UE4SSDirectoryName folder
 * and its config file, to infer an install root back from an executable path, and to test archive
 * entries for that prefix. GetSegments is the single gate: every other method treats its empty
 * result as "not configured", so rooted, drive-qualified or parent-escaping values disable them
 * all.
 */
using System.Collections.Generic;
using System.IO;

namespace MineTec.Services;

/// <summary>
/// Canonical operations for UE game executable directories such as Bin/Win64.
/// Entries are path segments relative to an installation root; slash and
/// backslash separators are both accepted and behavior is case-insensitive.
/// </summary>
public static class ExecutableDirectoryLayout
{
    public const string UE4SSDirectoryName = "ue4ss";
    /// <summary>
    /// Kept as separate segments so Path.Combine joins them with the platform's separator.
    /// </summary>
    private static readonly string[] ConfigRelativeSegments =
        ["Mods", "NorviViaExtensions", "scripts", "config", "NorviViaConfig.ini"];

    /// <summary>
    /// Example: " Bin\Win64/ " becomes "Bin","Win64", and "./Bin" becomes "Bin". "C:\Bin", "\Bin"
    /// and "a/../b" all give an empty array.
    /// </summary>
    public static string[] GetSegments(string? executableDirectory)
    {
        if (string.IsNullOrWhiteSpace(executableDirectory))
            return [];

        string normalized = executableDirectory.Replace('\\', '/');
        // Rooted input is rejected because Path.Combine discards earlier arguments when a later
        // one is rooted, which would silently drop installRoot.
        if (normalized.StartsWith('/') || normalized.Contains(':'))
            return [];

        string[] segments = [.. normalized.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(segment => segment.Trim()).Where(segment => segment.Length > 0 && segment != ".")];
        // A ".." anywhere invalidates the whole value rather than being removed.
        return segments.Any(segment => segment == "..") ? [] : segments;
    }

    public static bool IsConfigured(string? executableDirectory) => GetSegments(executableDirectory).Length > 0;

    /// <summary>
    /// Canonical "Bin/Win64" form, or an empty string when the value is invalid.
    /// </summary>
    public static string Normalize(string? executableDirectory) => string.Join('/', GetSegments(executableDirectory));

    public static string? GetDirectory(string? installRoot, string? executableDirectory)
    {
        string[] segments = GetSegments(executableDirectory);
        return segments.Length == 0 || string.IsNullOrWhiteSpace(installRoot)
            ? null
            : Path.Combine([installRoot, .. segments]);
    }

    public static string? GetUE4SSDirectory(string? installRoot, string? executableDirectory)
    {
        string? directory = GetDirectory(installRoot, executableDirectory);
        return directory is null ? null : Path.Combine(directory, UE4SSDirectoryName);
    }

    public static string? GetConfigPath(string? ue4ssDirectory)
    {
        // Null for a blank UE4SS directory; otherwise the config file sits at
        // ue4ss/Mods/NorviViaExtensions/scripts/config/NorviViaConfig.ini.
        return string.IsNullOrWhiteSpace(ue4ssDirectory)
            ? null
            : Path.Combine([ue4ssDirectory, .. ConfigRelativeSegments]);
    }

    /// <summary>Infer a launcher root from an executable path only when it matches the configured subpath.</summary>
    public static string? InferInstallRoot(string? executablePath, string? executableDirectory)
    {
        // Walks up from the executable's folder, matching segments from last to first. Example:
        // "C:\G\Game\Bin\Win64\g.exe" with "Bin/Win64" matches Win64, then Bin, and returns
        // "C:\G\Game". Any mismatch, or running out of parents, returns null.
        string[] segments = GetSegments(executableDirectory);
        if (segments.Length == 0 || string.IsNullOrWhiteSpace(executablePath))
            return null;

        string? directory;
        try
        {
            directory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        }
        catch
        {
            return null;
        }

        for (int index = segments.Length - 1; index >= 0; index--)
        {
            if (string.IsNullOrEmpty(directory))
                return null;
            // Trimmed because Path.GetFileName returns an empty string for a path ending in a
            // separator.
            string currentDirectory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetFileName(currentDirectory), segments[index], StringComparison.OrdinalIgnoreCase))
                return null;
            directory = Path.GetDirectoryName(currentDirectory);
        }

        return string.IsNullOrEmpty(directory) ? null : directory;
    }

    /// <summary>
    /// Archive segments are compared as given, without trimming, and only the leading ones are
    /// checked. For example, ["Bin","Win64","x.dll"] against "bin/win64" is true.
    /// </summary>
    public static bool StartsWithExecutableDirectory(IReadOnlyList<string> archiveSegments, string? executableDirectory)
    {
        string[] directorySegments = GetSegments(executableDirectory);
        if (directorySegments.Length == 0 || archiveSegments is null || archiveSegments.Count < directorySegments.Length)
            return false;

        for (int index = 0; index < directorySegments.Length; index++)
        {
            if (!string.Equals(archiveSegments[index], directorySegments[index], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }
}
