namespace MineTec.Models
{
    /// <summary>
    /// The program's version.json on the update server; names bind case-insensitively.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; set; } = "";
        public string? Changelog { get; set; }
        public string InstallerUrl { get; set; } = "";
        public long InstallerSize { get; set; }
    }
}
