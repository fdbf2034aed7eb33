/*
 * Builds the list of installed launcher applications by reading each .item manifest in the
 * launcher's Manifests folder. Incomplete installs, plugins, add-ons and other non-game content
 * are filtered out, and each install directory is resolved through the caller's resolveDirectory
 * callback. When a manifest's own location does not resolve to an existing directory, the separate
 * LauncherInstalled.dat list is used instead, but only if it yields exactly one path for that
 * AppName. Manifests are then grouped by AppName, and a group whose paths cannot be narrowed to
 * one is dropped. Per-file problems are reported through log and skipped.
 */
using System.Collections.Generic;

namespace MineTec.Services;

/// <summary>
/// Application-specific Epic identity carried by a .item manifest. A missing
/// AppName is deliberately not fatal; such manifests are reported and ignored.
/// </summary>
public sealed class EpicInstallation
{
    /// <summary>
    /// Empty by default. Discover rejects a manifest whose AppName is null, empty or whitespace,
    /// and it groups and matches installed-list entries on this value case-insensitively.
    /// </summary>
    public string AppName { get; set; } = string.Empty;

    public string DisplayName { get; set; }
    public string LaunchExecutable { get; set; }
    public string MainGameAppName { get; set; }
    public string[] AppCategories { get; set; }
    public string[] CompatibleApps { get; set; }
    public string TechnicalType { get; set; }
    /// <summary>
    /// Discover overwrites this with the resolved full path, trailing separator trimmed, before
    /// returning the manifest, so callers never see the raw manifest value.
    /// </summary>
    public string InstallLocation { get; set; } = string.Empty;
    /// <summary>
    /// The name matches the manifest's JSON key exactly because Discover deserializes with default,
    /// case-sensitive options. A true value is the first exclusion GetExclusionReason applies.
    /// </summary>
    public bool bIsIncompleteInstall { get; set; }
}

/// <summary>
/// Reads Epic's registered applications and their .item manifests. LauncherInstalled.dat
/// is consulted when a manifest's install location cannot be resolved or is ambiguous;
/// DisplayName/AppName/LaunchExecutable provide the application identity.
/// </summary>
public static class EpicInstallationDiscovery
{
    /// <summary>
    /// The installed list is read up front because it serves twice: as a fallback when a manifest's
    /// path does not resolve, and as a tie-breaker when several manifests for one AppName resolve
    /// to different directories. resolveDirectory may return null or throw; ResolveExisting treats
    /// both as "no directory".
    /// </summary>
    public static IReadOnlyList<EpicInstallation> Discover(
        string epicDataRoot,
        Func<string, string> resolveDirectory,
        Action<string> log)
    {
        List<EpicInstallation> registeredApplications = ReadApplicationList(epicDataRoot, log);
        List<EpicInstallation> discovered = new();
        string manifestDirectory = Path.Combine(epicDataRoot, "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifestDirectory))
        {
            log($"Epic manifest directory unavailable: {manifestDirectory}");
            return discovered;
        }

        string[] manifestPaths;
        try { manifestPaths = Directory.GetFiles(manifestDirectory, "*.item"); }
        catch (Exception ex) { log($"Cannot enumerate Epic manifests at {manifestDirectory}: {ex.Message}"); return discovered; }

        // Sorting makes processing order independent of file-system enumeration. DistinctBy later
        // keeps the first manifest per path, so the same manifest wins on every run.
        foreach (string manifestPath in manifestPaths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                EpicInstallation? manifest = System.Text.Json.JsonSerializer.Deserialize<EpicInstallation>(File.ReadAllText(manifestPath));
                if (manifest is null || string.IsNullOrWhiteSpace(manifest.AppName))
                {
                    log($"Invalid Epic manifest (missing application identity): {manifestPath}");
                    continue;
                }

                string? exclusionReason = GetExclusionReason(manifest);
                if (exclusionReason is not null)
                {
                    log($"Skipping Epic {manifest.AppName}: {exclusionReason} ({manifestPath})");
                    continue;
                }

                string? resolved = ResolveExisting(manifest.InstallLocation, resolveDirectory);
                if (resolved is null)
                {
                    // Distinct is applied after resolving, so two entries written as "D:\Games\X"
                    // and "d:\games\x\" count as one path. Zero or several distinct paths leave
                    // resolved null, and the manifest is skipped below.
                    List<string> registeredRoots = registeredApplications
                        .Where(app => string.Equals(app.AppName, manifest.AppName, StringComparison.OrdinalIgnoreCase))
                        .Select(app => ResolveExisting(app.InstallLocation, resolveDirectory))
                        .Where(path => path is not null)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList()!;
                    if (registeredRoots.Count == 1)
                    {
                        resolved = registeredRoots[0];
                        log($"Epic {manifest.AppName}: using LauncherInstalled.dat path {resolved} instead of {manifest.InstallLocation}");
                    }
                }

                if (resolved is null)
                {
                    log($"Skipping Epic {manifest.AppName}: installation directory unavailable or ambiguous ({manifest.InstallLocation})");
                    continue;
                }

                manifest.InstallLocation = resolved;
                discovered.Add(manifest);
            }
            catch (Exception ex) { log($"Cannot read Epic manifest {manifestPath}: {ex.Message}"); }
        }

        List<EpicInstallation> selected = new();
        // Example: two manifests for one AppName resolving to A and B. If the installed list
        // resolves only to A, A is kept. If it lists both or neither, the count is not 1 and the
        // whole AppName is skipped.
        foreach (IGrouping<string, EpicInstallation> group in discovered.GroupBy(manifest => manifest.AppName, StringComparer.OrdinalIgnoreCase))
        {
            List<EpicInstallation> distinctPaths = group.DistinctBy(manifest => manifest.InstallLocation, StringComparer.OrdinalIgnoreCase).ToList();
            if (distinctPaths.Count > 1)
            {
                HashSet<string> registeredPaths = registeredApplications
                    .Where(app => string.Equals(app.AppName, group.Key, StringComparison.OrdinalIgnoreCase))
                    .Select(app => ResolveExisting(app.InstallLocation, resolveDirectory))
                    .Where(path => path is not null)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
                distinctPaths = distinctPaths.Where(manifest => registeredPaths.Contains(manifest.InstallLocation)).ToList();
            }
            if (distinctPaths.Count != 1)
            {
                log($"Skipping Epic {group.Key}: conflicting installation paths");
                continue;
            }
            // This logs whenever a group held several manifests, including when they already
            // shared one path.
            if (group.Count() > 1) log($"Epic {group.Key}: reconciled duplicate manifests to {distinctPaths[0].InstallLocation}");
            selected.Add(distinctPaths[0]);
        }
        return selected;
    }

    /// <summary>
    /// Returns an empty list when the file is missing, unreadable, malformed or has no
    /// InstallationList. It reuses EpicInstallation, but Discover reads only AppName and
    /// InstallLocation from these entries.
    /// </summary>
    private static List<EpicInstallation> ReadApplicationList(string root, Action<string> log)
    {
        string path = Path.Combine(root, "UnrealEngineLauncher", "LauncherInstalled.dat");
        if (!File.Exists(path)) return new();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<InstalledApplicationList>(File.ReadAllText(path))?.InstallationList ?? new();
        }
        catch (Exception ex)
        {
            log($"Cannot read Epic installation list {path}: {ex.Message}");
            return new();
        }
    }

    /// <summary>
    /// Returns null for blank input, a null callback result, a directory that does not exist, or
    /// any exception, including one from the callback. Trimming the trailing separator makes "X\"
    /// and "X" compare equal in the lookups above.
    /// </summary>
    private static string? ResolveExisting(string path, Func<string, string> resolveDirectory)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            string? resolved = resolveDirectory(path);
            return resolved is not null && Directory.Exists(resolved)
                ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(resolved))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The checks run in order and the first match wins; null means keep. Example: categories
    /// ["games","addons"] without "addons/launchable" gives "non-launchable add-on", and
    /// ["applications"] gives "non-game content". An empty category array with no other flags
    /// passes.
    /// </summary>
    public static string? GetExclusionReason(EpicInstallation manifest)
    {
        if (manifest.bIsIncompleteInstall) return "incomplete installation";

        string[] categories = manifest.AppCategories ?? Array.Empty<string>();
        bool isPlugin = categories.Any(category => category.StartsWith("plugins", StringComparison.OrdinalIgnoreCase))
            || (manifest.CompatibleApps?.Any(app => app.StartsWith("UE_", StringComparison.OrdinalIgnoreCase)) ?? false)
            || (manifest.TechnicalType?.Contains("plugins/engine", StringComparison.OrdinalIgnoreCase) ?? false);
        if (isPlugin) return "Unreal plugin";

        bool launchableAddon = categories.Contains("addons/launchable", StringComparer.OrdinalIgnoreCase);
        if (!launchableAddon && (categories.Contains("addons", StringComparer.OrdinalIgnoreCase)
            || (!string.IsNullOrEmpty(manifest.MainGameAppName) && !string.Equals(manifest.MainGameAppName, manifest.AppName, StringComparison.OrdinalIgnoreCase))))
            return "non-launchable add-on";
        if (categories.Contains("digitalextras", StringComparer.OrdinalIgnoreCase)) return "digital extras";
        return categories.Length > 0 && !categories.Contains("games", StringComparer.OrdinalIgnoreCase) && !launchableAddon
            ? "non-game content"
            : null;
    }

    /// <summary>
    /// Only letters and digits are compared, ignoring case. For example, "Foo: Bar 2" and
    /// "foo-bar2" match. A name that is blank or has only punctuation never matches.
    /// </summary>
    public static bool MatchesAlias(string name, IEnumerable<string> aliases)
    {
        string normalized = Normalize(name);
        return normalized.Length > 0 && aliases.Any(alias => string.Equals(normalized, Normalize(alias), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Root shape of LauncherInstalled.dat. Deserialization is case-sensitive, so the property name
    /// must equal the JSON key.
    /// </summary>
    private sealed class InstalledApplicationList
    {
        public List<EpicInstallation>? InstallationList { get; set; }
    }

    /// <summary>
    /// A null value yields an empty string. char.IsLetterOrDigit also keeps non-ASCII letters.
    /// </summary>
    internal static string Normalize(string value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
}
