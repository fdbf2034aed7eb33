/*
 * Turns a stored install version string into a short "v" label for display, or null when it is
 * null, empty or holds no version.
 */
namespace MineTec.Services
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Normalizes install version strings for the installed-add-ons table (display only).
    /// </summary>
    public static class AddonVersionLabel
    {
        private static readonly Regex VersionPattern = new(@"v([\d\.]+(?:[-_][\w\d]+)?)", RegexOptions.Compiled);

        public static string? FromRegistryVersion(string? registryVersion)
        {
            if (string.IsNullOrEmpty(registryVersion))
            {
                return null;
            }

            string target = ModArchive.HasSupportedExtension(registryVersion)
                ? System.IO.Path.GetFileNameWithoutExtension(registryVersion)
                : registryVersion;

            Match match = VersionPattern.Match(target);
            if (!match.Success)
            {
                return null;
            }

            // Example: "mod v1.2." yields "v1.2", since only trailing dots are trimmed, while a
            // suffix such as "_rc1" after the digits is kept.
            return "v" + match.Groups[1].Value.TrimEnd('.');
        }
    }
}
