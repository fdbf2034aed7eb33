using System;
using System.Diagnostics;
using System.IO;

namespace MineTec.Services
{
    /// <summary>
    /// Start info for a catalogue launch_script: a script or launcher that starts the game in its
    /// place, named relative to the folder of the game's executable.
    /// </summary>
    public static class LaunchScriptService
    {
        /// <summary>
        /// Null when the executable is unknown or the script is not there, so the caller falls back
        /// to its platform route. The launch option is passed to the script.
        /// </summary>
        public static ProcessStartInfo? CreateStartInfo(string? executablePath, string launchScript, string launchOption)
        {
            var executableDirectory = Path.GetDirectoryName(executablePath);
            if (string.IsNullOrEmpty(executableDirectory) || string.IsNullOrWhiteSpace(launchScript))
                return null;

            var relativeScript = launchScript.Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            var scriptPath = Path.GetFullPath(Path.Combine(executableDirectory, relativeScript));
            if (!File.Exists(scriptPath))
                return null;

            var startInfo = new ProcessStartInfo { WorkingDirectory = Path.GetDirectoryName(scriptPath) };
            // The shell would open a PowerShell script in an editor instead of running it.
            if (string.Equals(Path.GetExtension(scriptPath), ".ps1", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.FileName = "powershell.exe";
                foreach (var argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", scriptPath })
                    startInfo.ArgumentList.Add(argument);
                if (!string.IsNullOrWhiteSpace(launchOption))
                    startInfo.ArgumentList.Add(launchOption);
                return startInfo;
            }

            // Batch files and executables run through the shell, which knows how to start both.
            startInfo.FileName = scriptPath;
            startInfo.Arguments = launchOption ?? string.Empty;
            startInfo.UseShellExecute = true;
            return startInfo;
        }
    }
}
