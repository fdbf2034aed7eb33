using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MineTec.Services
{
    /// <summary>
    /// One app manifest (steamapps\appmanifest_&lt;id&gt;.acf) of a Steam library.
    /// </summary>
    public sealed record SteamAppManifest(string AppId, string Name, string InstallDir, string InstallPath);

    /// <summary>
    /// Reads the Steam folder's library list (steamapps\libraryfolders.vdf) and the app manifests of
    /// each library.
    /// </summary>
    public static class SteamManifestIndex
    {
        // A quoted key and a quoted value on one line; keys that open a block have no value and
        // are passed over.
        private static readonly Regex KeyValuePattern = new("\"((?:[^\"\\\\\\r\\n]|\\\\.)*)\"[ \\t]+\"((?:[^\"\\\\\\r\\n]|\\\\.)*)\"");

        /// <summary>
        /// The Steam install folder from the registry, else the default under Program Files (x86);
        /// null when neither can be named.
        /// </summary>
        public static string? FindSteamRoot()
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var userKey = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                    using var machineKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
                    var registered = new[] { userKey?.GetValue("SteamPath") as string, machineKey?.GetValue("InstallPath") as string }
                        .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path));
                    if (registered != null)
                        return Path.GetFullPath(registered);
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                }
            }

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return string.IsNullOrEmpty(programFiles) ? null : Path.Combine(programFiles, "Steam");
        }

        /// <summary>
        /// The Steam folder itself and every library its library list names, existing ones only.
        /// </summary>
        public static IReadOnlyList<string> GetLibraryFolders(string? steamRoot)
        {
            if (string.IsNullOrWhiteSpace(steamRoot))
                return [];

            var folders = new List<string> { steamRoot };
            var values = ReadKeyValues(Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"));
            folders.AddRange(values.Where(pair => pair.Key.Equals("path", StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Value));
            return folders
                .Where(Directory.Exists)
                .Select(folder => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The app manifests of one library; unreadable ones and ones without an id or folder are
        /// left out.
        /// </summary>
        public static IReadOnlyList<SteamAppManifest> ReadAppManifests(string libraryFolder)
        {
            var steamApps = Path.Combine(libraryFolder, "steamapps");
            if (!Directory.Exists(steamApps))
                return [];

            var manifests = new List<SteamAppManifest>();
            foreach (var file in Directory.GetFiles(steamApps, "appmanifest_*.acf").OrderBy(file => file, StringComparer.OrdinalIgnoreCase))
            {
                // Nested blocks repeat some keys (a user config has its own "name"), so the first
                // occurrence, from the AppState block, is the one taken.
                var values = ReadKeyValues(file)
                    .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First().Value, StringComparer.OrdinalIgnoreCase);
                if (values.TryGetValue("appid", out var appId) && IsValidAppId(appId) &&
                    values.TryGetValue("installdir", out var installDir) && !string.IsNullOrWhiteSpace(installDir))
                {
                    manifests.Add(new SteamAppManifest(appId, values.GetValueOrDefault("name") ?? installDir, installDir,
                        Path.Combine(libraryFolder, "steamapps", "common", installDir)));
                }
            }
            return manifests;
        }

        public static bool IsValidAppId(string? appId)
        {
            return uint.TryParse(appId, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;
        }

        /// <summary>
        /// The app id of the Steam game whose steamapps\common\&lt;folder&gt; holds the path (the
        /// folder itself or anything beneath it), from its library's manifests; null when the path
        /// is in no Steam library or no manifest names the folder.
        /// </summary>
        public static string? FindAppIdForPath(string? installPath)
        {
            if (string.IsNullOrWhiteSpace(installPath))
                return null;

            for (var directory = new DirectoryInfo(Path.GetFullPath(installPath)); directory?.Parent?.Parent != null; directory = directory.Parent)
            {
                if (directory.Parent.Name.Equals("common", StringComparison.OrdinalIgnoreCase) &&
                    directory.Parent.Parent.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase))
                {
                    var library = directory.Parent.Parent.Parent?.FullName;
                    return library == null
                        ? null
                        : ReadAppManifests(library)
                            .FirstOrDefault(manifest => manifest.InstallDir.Equals(directory.Name, StringComparison.OrdinalIgnoreCase))
                            ?.AppId;
                }
            }
            return null;
        }

        private static List<KeyValuePair<string, string>> ReadKeyValues(string path)
        {
            string text;
            try
            {
                if (!File.Exists(path))
                    return [];
                text = File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return [];
            }

            // The files escape backslashes and quotes with a backslash.
            static string Unescape(string value) => value.Replace("\\\\", "\\").Replace("\\\"", "\"");
            return KeyValuePattern.Matches(text)
                .Select(match => new KeyValuePair<string, string>(Unescape(match.Groups[1].Value), Unescape(match.Groups[2].Value)))
                .ToList();
        }
    }
}
