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
    }
}
