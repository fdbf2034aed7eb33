using System;
using System.Diagnostics;

namespace MineTec.Services.Logging
{
    /// <summary>
    /// Application log for code that holds no view model.
    /// </summary>
    public static class LogService
    {
        public static void LogInfo(string message)
        {
            Debug.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        }
    }
}
