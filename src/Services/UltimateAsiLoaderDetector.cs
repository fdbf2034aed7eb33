using System.ComponentModel;
using System.Diagnostics;

namespace MineTec.Services;

/// <summary>
/// Detects the well-known Ultimate ASI Loader binary without treating every DLL as a loader.
/// </summary>
public static class UltimateAsiLoaderDetector
{
    public const string ProductDescription = "Ultimate ASI Loader";

    public static bool IsRequiredByAddonDescription(string addonDescription)
    {
        return addonDescription?.Contains(ProductDescription, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Returns the first top-level DLL whose file description contains the product name, or null
    /// when the folder is missing, unreadable or has no match.
    /// </summary>
    public static string FindLoaderPath(string binaryFolder, Func<string, string?>? fileDescriptionReader = null)
    {
        if (string.IsNullOrWhiteSpace(binaryFolder) || !Directory.Exists(binaryFolder))
        {
            return null;
        }

        // The reader can be injected so matching can be exercised without real binaries.
        fileDescriptionReader ??= ReadFileDescription;

        try
        {
            foreach (string dll in Directory.EnumerateFiles(binaryFolder, "*.dll", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    string description = fileDescriptionReader(dll);
                    // Matching on the version-resource description rather than the file name finds
                    // the loader whatever its DLL is renamed to.
                    if (description?.Contains(ProductDescription, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        return dll;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or Win32Exception or ArgumentException)
                {
                    // Probe the next top-level DLL; one locked/corrupt sibling shouldn't hide the loader.
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DirectoryNotFoundException)
        {
            // A failure while enumerating the folder itself counts as "not found".
            return null;
        }

        return null;
    }

    private static string ReadFileDescription(string dllPath)
    {
        return FileVersionInfo.GetVersionInfo(dllPath).FileDescription;
    }
}
