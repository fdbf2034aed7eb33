using MineTec.ViewModels;

namespace MineTec.Services.Logging
{
    /// <summary>
    /// Application log for code that holds no view model; it writes to the log panel's lines.
    /// </summary>
    public static class LogService
    {
        public static void LogInfo(string message)
        {
            LogViewModel.Shared.LogInfo(message);
        }
    }
}
