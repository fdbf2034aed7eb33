using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MineTec.Services
{
    /// <summary>
    /// Lowercase property names match the JSON keys as written, so renaming them changes
    /// deserialization.
    /// </summary>
    public class ThumbnailManifest
    {
        public List<ThumbnailEntry> thumbnails { get; set; } = new();
    }

    public class ThumbnailEntry
    {
        public string filename { get; set; }
        public string url { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Hex digest of the file, compared against a downloaded copy.
        /// </summary>
        public string sha256 { get; set; }
        public string updated { get; set; }
    }
}
