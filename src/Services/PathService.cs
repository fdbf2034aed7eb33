/*
 * Picks and creates, once per process, the folder where the application keeps its data. For an
 * install under Program Files it uses a folder in the user's local application data. Otherwise it
 * uses a Data folder beside the executable if a test write there succeeds, and falls back to the
 * same local application data folder if it does not.
 */
namespace MineTec.Services
{
    public static class PathService
    {
        private static string? _dataPath;

        public static string GetDataPath()
        {
            // The first result is kept in a static field and returned on every later call.
            if (_dataPath != null)
                return _dataPath;

            var appDir = AppDomain.CurrentDomain.BaseDirectory;

            if (IsProtectedInstallLocation(appDir))
            {
                _dataPath = GetAppDataPath();
            }
            else
            {
                var dataDir = Path.Combine(appDir, "Data");
                _dataPath = CanWriteTo(dataDir) ? dataDir : GetAppDataPath();
            }

            Directory.CreateDirectory(_dataPath);
            return _dataPath;
        }

        private static string GetAppDataPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorviViaManager"
            );
        }

        private static bool IsProtectedInstallLocation(string appDir)
        {
            try
            {
                // Matches whole path segments case-insensitively, so C:\Program Files\App matches
                // but C:\Program Files Custom\App does not.
                var segments = Path.GetFullPath(appDir).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                foreach (var segment in segments)
                {
                    if (segment.Equals("Program Files", StringComparison.OrdinalIgnoreCase) ||
                        segment.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // If path cannot be resolved, be permissive.
            }

            return false;
        }

        private static bool CanWriteTo(string directory)
        {
            try
            {
                // Creates the folder before probing, so it stays behind even when the test write
                // fails.
                Directory.CreateDirectory(directory);
                var testPath = Path.Combine(directory, ".write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(testPath, string.Empty);
                File.Delete(testPath);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
