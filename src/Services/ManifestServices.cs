/*
 * Holds the shape of a remote mod-pack manifest and tracks which setting keys of each game have
 * newly appeared. NewSettingsTracker keeps two case-insensitive maps: one holds the recorded key
 * set per game, and the other holds the keys flagged as new in this session. Observe updates both
 * maps, IsNew reads the flags, and Dismiss clears the flags of one game.
 */
using MineTec.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace MineTec.Services
{
    /// <summary>Remote manifest describing mod-pack files to download.</summary>
    public class ModManifest
    {
        public List<ModFileEntry> files { get; set; } = new();
    }

    /// <summary>A single file entry from the remote manifest.</summary>
    public class ModFileEntry
    {
        public string filename { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
        public string updated { get; set; }
        public string description { get; set; }
    }

    /// <summary>Explicit state machine for the current session's new-setting eligibility.</summary>
    public sealed class NewSettingsTracker
    {
        public Dictionary<string, HashSet<string>> KnownSettings { get; }
        private readonly Dictionary<string, HashSet<string>> _sessionNewSettings = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Copies every incoming set into a new case-insensitive set, so later updates leave the
        /// caller's collections untouched; a null set becomes empty.
        /// </summary>
        public NewSettingsTracker(Dictionary<string, HashSet<string>> knownSettings)
        {
            KnownSettings = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in knownSettings)
                KnownSettings[pair.Key] = new HashSet<string>(pair.Value ?? new HashSet<string>(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the game's recorded key set changed. Example: with {a,b} recorded and
        /// {b,c} observed, c is flagged, the record becomes {b,c} and the result is true. Repeating
        /// the call returns false, and c stays flagged until Dismiss.
        /// </summary>
        public bool Observe(string gameKey, IEnumerable<string> keys)
        {
            var observed = new HashSet<string>(keys.Where(key => !string.IsNullOrWhiteSpace(key)), StringComparer.OrdinalIgnoreCase);
            if (observed.Count == 0) return false;
            // A game seen for the first time records its keys without flagging any of them.
            if (!KnownSettings.TryGetValue(gameKey, out var known))
            {
                KnownSettings[gameKey] = observed;
                return true;
            }

            if (!_sessionNewSettings.TryGetValue(gameKey, out var pending))
                _sessionNewSettings[gameKey] = pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            pending.UnionWith(observed.Except(known, StringComparer.OrdinalIgnoreCase));
            // Drops flagged keys that are no longer observed.
            pending.IntersectWith(observed);
            if (known.SetEquals(observed)) return false;
            KnownSettings[gameKey] = observed;
            return true;
        }

        public bool IsNew(string gameKey, string settingKey) =>
            gameKey != null && _sessionNewSettings.TryGetValue(gameKey, out var pending) && pending.Contains(settingKey);

        public void Dismiss(string gameKey) => _sessionNewSettings.Remove(gameKey);
    }
}
