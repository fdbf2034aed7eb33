using System;
using System.Collections.Generic;

namespace MineTec.Models
{
    /// <summary>
    /// Keyed by Game.Name, which is how Game.GetNorviViaVersion looks entries up.
    /// </summary>
    public class InstallRegistry
    {
        public Dictionary<string, InstallMetadata> Installations { get; set; } = new();
    }

    public class InstallMetadata
    {
        public string GameKey { get; set; }
        public DateTime InstallDate { get; set; }
        public string? Version { get; set; }
        public List<string> InstalledFiles { get; set; } = new();
        /// <summary>
        /// The catalogue FileName of the add-on this record installed (addon_registry.json only).
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Records written before FileName was stored name the add-on only by its archive in
        /// Version, so its name without the extension stands in.
        /// </summary>
        public string? GetEffectiveFileName() =>
            !string.IsNullOrEmpty(FileName) ? FileName : System.IO.Path.GetFileNameWithoutExtension(Version);
    }
}
