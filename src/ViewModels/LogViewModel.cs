using System;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace MineTec.ViewModels
{
    /// <summary>
    /// The log panel's lines. One instance is shared by the main view model and LogService, so
    /// code that holds no view model writes to the same panel.
    /// </summary>
    public class LogViewModel
    {
        public static LogViewModel Shared { get; } = new LogViewModel();

        private LogViewModel()
        {
        }

        /// <summary>Timestamped lines, oldest first.</summary>
        public ObservableCollection<string> Lines { get; } = new();

        public void LogInfo(string message) => Add($"[{DateTime.Now:HH:mm:ss}] {message}");

        public void LogError(string message) => Add($"[{DateTime.Now:HH:mm:ss}] ERROR: {message}");

        private void Add(string line)
        {
            Debug.WriteLine(line);
            // The panel binds Lines, so a line logged on another thread (detection runs on the
            // thread pool) is posted to the main window's thread. On that thread, or with no window
            // (tests), it is added directly, which keeps the order of direct callers.
            var queue = App.MainWindow?.DispatcherQueue;
            if (queue == null || queue.HasThreadAccess)
                Lines.Add(line);
            else
                queue.TryEnqueue(() => Lines.Add(line));
        }
    }
}
