using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Reads the settings the game itself saved: Unreal writes GameUserSettings.ini and Engine.ini
    /// under &lt;Project&gt;\Saved\Config\&lt;platform&gt;, in the user's local app data or, for some
    /// installs, in the game's own project folder.
    /// </summary>
    public static class GameSaveConfigService
    {
        // Unreal 5 names the folder Windows, Unreal 4 WindowsNoEditor, Game Pass builds WinGDK.
        private static readonly string[] PlatformFolders = ["Windows", "WindowsNoEditor", "WinGDK"];

        /// <summary>
        /// The parsed GameUserSettings.ini and Engine.ini (section, then key, to value) and the
        /// folder they came from; all null when the game has saved neither.
        /// </summary>
        public static (Dictionary<string, Dictionary<string, string>>? gameConfig,
            Dictionary<string, Dictionary<string, string>>? engineConfig,
            string? configFolder) LoadConfigurationFromGame(Game game, string? localAppDataPath = null)
        {
            var projectPath = GamePathService.GetProjectPath(game);
            if (string.IsNullOrEmpty(projectPath))
                return (null, null, null);

            localAppDataPath ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var projectName = Path.GetFileName(projectPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The user's copy comes first: the project folder's copy is only used by games that
            // save next to their install.
            var savedRoots = new[] { Path.Combine(localAppDataPath, projectName), projectPath };

            var configFolder = savedRoots
                .SelectMany(root => PlatformFolders.Select(platform => Path.Combine(root, "Saved", "Config", platform)))
                .FirstOrDefault(folder => File.Exists(Path.Combine(folder, "GameUserSettings.ini")) ||
                                          File.Exists(Path.Combine(folder, "Engine.ini")));
            if (configFolder == null)
                return (null, null, null);

            return (ReadIni(Path.Combine(configFolder, "GameUserSettings.ini")),
                ReadIni(Path.Combine(configFolder, "Engine.ini")),
                configFolder);
        }

        /// <summary>
        /// Unreal array entries (+Key, -Key) are kept under their written name; a repeated key keeps
        /// its last value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>>? ReadIni(string path)
        {
            if (!File.Exists(path))
                return null;

            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string>? current = null;
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                    continue;

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    var name = line[1..^1].Trim();
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[name] = current;
                    }
                    continue;
                }

                var separator = line.IndexOf('=');
                if (current == null || separator <= 0)
                    continue;
                current[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }

            return sections;
        }
    }
}
