/*
 * Tells by file extension, ignoring case, whether a path names an archive the installer can
 * extract; "Mod.ZIP" counts.
 */
using System;
using System.IO;
using System.Linq;

namespace MineTec.Services
{
    /// <summary>
    /// The archive formats the installer can extract.
    /// </summary>
    public static class ModArchive
    {
        public static readonly string[] SupportedExtensions = [".zip", ".7z"];

        public static bool HasSupportedExtension(string? path)
        {
            var extension = Path.GetExtension(path);
            // A null path, or one without an extension, gives false here.
            return !string.IsNullOrEmpty(extension) &&
                   SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }
    }
}
