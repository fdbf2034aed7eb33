using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MineTec.Models;

namespace MineTec.Services
{
    /// <summary>
    /// Answers which mod and add-on archives the CDN offers for a game, and which archive names
    /// belong to which catalogue add-on.
    /// </summary>
    public class ModVersionService
    {
        private const string GamePassMarker = "gamepass";

        private readonly S3ModService _s3ModService = new();

        /// <summary>
        /// The newest five mod archives for the game, newest first. A catalogue filename prefix
        /// (such as "UE5_Generic") replaces the game key. Game Pass builds carry "gamepass" in
        /// their file name: other platforms never see them, and a Game Pass game falls back to
        /// the other builds when none of its own exist.
        /// </summary>
        public async Task<List<ModVersion>> GetLast5VersionsAsync(string gameKey, string platform, string? prefix)
        {
            var versions = await _s3ModService.GetAvailableModsAsync(string.IsNullOrEmpty(prefix) ? gameKey : prefix);
            bool gamePass = GamePathService.IsGamePassPlatform(platform);
            var platformVersions = versions
                .Where(v => v.FileName.Contains(GamePassMarker, StringComparison.OrdinalIgnoreCase) == gamePass)
                .ToList();
            if (gamePass && platformVersions.Count == 0)
            {
                platformVersions = versions;
            }

            return platformVersions.Take(5).ToList();
        }

        /// <summary>
        /// Every add-on archive the add-on manifest lists for the game, newest first; empty when
        /// the manifest cannot be read.
        /// </summary>
        public Task<List<ModVersion>> GetAvailableAddonsAsync(string gameKey)
        {
            return _s3ModService.GetAvailableModsAsync(gameKey, isAddon: true);
        }

        /// <summary>
        /// Whether an addon_registry.json Version (the installed archive's file name) names the
        /// catalogue add-on, whose FileName is a whole part of its archives' names: it starts the
        /// name or follows a '_', and ends at the version part ("_v1"), the extension or the end.
        /// So "Bloom" names "Game_Ultra_Bloom_v1.zip" but not "Game_Ultra_Bloom_HQ_v3.zip".
        /// </summary>
        public static bool VersionMatchesAddon(string? registryVersion, string? addonFileName)
        {
            return !string.IsNullOrEmpty(registryVersion) && !string.IsNullOrEmpty(addonFileName) &&
                   Regex.IsMatch(registryVersion, $@"(?:^|_){Regex.Escape(addonFileName)}(?:_v\d|\.[^.]*$|$)",
                       RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Whether a manifest archive is the given game's build of the catalogue add-on.
        /// </summary>
        public static bool MatchesAddonName(string? manifestFileName, string? gameKey, string? addonFileName)
        {
            return !string.IsNullOrEmpty(manifestFileName) && !string.IsNullOrEmpty(gameKey) &&
                   manifestFileName.Contains(gameKey, StringComparison.OrdinalIgnoreCase) &&
                   VersionMatchesAddon(manifestFileName, addonFileName);
        }
    }
}
