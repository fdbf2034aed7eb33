/*
 * Holds a data version plus the supported-game configurations and search terms, each in a
 * string-keyed dictionary.
 */
using System.Collections.Generic;

namespace MineTec.Models
{
    public class GameDataFile
    {
        public string Version { get; set; } = "1.0.0";
        public Dictionary<string, GameConfig> SupportedGames { get; set; } = new();
        public Dictionary<string, string[]> GameSearchTerms { get; set; } = new();
    }
}
