using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;

namespace MineTec.ViewModels
{
    /// <summary>
    /// The log panel's lines. One instance is shared by the main view model and LogService, so
    /// code that holds no view model writes to the same panel.
    /// </summary>
    public class LogViewModel
    {
        // The panel binds Lines, so a line must be added on the thread that created Shared. Null
        // when there is no UI thread (tests): lines are then added directly.
        private readonly SynchronizationContext? _context;

        public static LogViewModel Shared { get; } = new LogViewModel(SynchronizationContext.Current);

        private LogViewModel(SynchronizationContext? context)
        {
            _context = context;
        }

        /// <summary>Timestamped lines, oldest first.</summary>
        public ObservableCollection<string> Lines { get; } = new();

        public void LogInfo(string message) => Add($"[{DateTime.Now:HH:mm:ss}] {message}");

        public void LogError(string message) => Add($"[{DateTime.Now:HH:mm:ss}] ERROR: {message}");

        private void Add(string line)
        {
            Debug.WriteLine(line);
            // Posting from the UI thread itself would reorder lines against direct callers, so
            // only other threads post.
            if (_context == null || SynchronizationContext.Current == _context)
                Lines.Add(line);
            else
                _context.Post(_ => Lines.Add(line), null);
        }
    }
}
