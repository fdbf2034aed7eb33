using System;
using System.Diagnostics;
using System.IO;

namespace MineTec.Services
{
    /// <summary>
    /// Start info for a Steam game: through Steam by its app id, so the game starts with Steam
    /// running as it expects, or its own launch file when no valid id is known.
    /// </summary>
    public static class SteamLaunchService
    {
        /// <summary>
        /// The launch option (e.g. "-dx12") is passed on either way. An empty FileName means
        /// neither route applies, which the caller checks before starting anything.
        /// </summary>
        public static ProcessStartInfo CreateStartInfo(string? launchPath, string? appId, string launchOption)
        {
            if (SteamManifestIndex.IsValidAppId(appId))
            {
                // steam://run/<id>//<args>/ hands the arguments to the game; rungameid takes none.
                return new ProcessStartInfo
                {
                    FileName = string.IsNullOrWhiteSpace(launchOption)
                        ? $"steam://rungameid/{appId}"
                        : $"steam://run/{appId}//{Uri.EscapeDataString(launchOption)}/",
                    UseShellExecute = true
                };
            }

            var startInfo = new ProcessStartInfo();
            if (!string.IsNullOrEmpty(launchPath) && File.Exists(launchPath))
            {
                startInfo.FileName = launchPath;
                startInfo.WorkingDirectory = Path.GetDirectoryName(launchPath);
                startInfo.Arguments = launchOption ?? string.Empty;
            }
            return startInfo;
        }
    }
}
