using System;

namespace MineTec.Models
{
    /// <summary>
    /// One archive listed in the mod or add-on manifest, as S3ModService shapes it.
    /// </summary>
    public class ModVersion
    {
        public string FileName { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string GameKey { get; set; } = "";
        public string Version { get; set; } = "";
        public string? Description { get; set; }
        public DateTime LastModified { get; set; }
        public long Size { get; set; }
    }
}
