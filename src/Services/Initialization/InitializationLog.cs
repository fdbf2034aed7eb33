using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MineTec.Services.Initialization;

/// <summary>
/// Represents a log entry for initialization.
/// </summary>
public class InitializationLogEntry
{
    /// <summary>
    /// Gets or sets the timestamp of the log entry.
    /// </summary>
    public DateTime Timestamp { get; init; }
    
    /// <summary>
    /// Gets or sets the initialization phase associated with this entry.
    /// </summary>
    public InitializationPhase Phase { get; init; }
    
    /// <summary>
    /// Gets or sets the log message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the log level.
    /// </summary>
    public LogLevel Level { get; init; }

    /// <summary>
    /// Returns a formatted string representation of the log entry.
    /// </summary>
    public override string ToString()
    {
        // The millisecond format keeps the order of entries written within one second visible.
        return $"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{Level}] [{Phase}] {Message}";
    }
}

/// <summary>
/// Represents a complete initialization log.
/// </summary>
public class InitializationLog
{
    /// <summary>
    /// Guards Entries for AddEntry, ToFormattedString and GetEntryCount. Callers reading Entries
    /// directly bypass it.
    /// </summary>
    private readonly object _lock = new();
    
    /// <summary>
    /// Gets the list of log entries.
    /// </summary>
    public List<InitializationLogEntry> Entries { get; } = new();
    
    /// <summary>
    /// Gets or sets the start time of initialization.
    /// </summary>
    public DateTime StartTime { get; init; }
    
    /// <summary>
    /// Gets or sets the end time of initialization.
    /// </summary>
    public DateTime? EndTime { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="InitializationLog"/> class.
    /// </summary>
    public InitializationLog()
    {
        StartTime = DateTime.Now;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="InitializationLog"/> class with a specific start time.
    /// </summary>
    /// <param name="startTime">The start time for the log.</param>
    public InitializationLog(DateTime startTime)
    {
        StartTime = startTime;
    }

    /// <summary>
    /// Adds a log entry to the initialization log.
    /// </summary>
    /// <param name="phase">The initialization phase.</param>
    /// <param name="message">The log message.</param>
    /// <param name="level">The log level (default is Info).</param>
    public void AddEntry(InitializationPhase phase, string message, LogLevel level = LogLevel.Info)
    {
        // The entry is built outside the lock so the lock is held only for the list insert. A null
        // message is stored as empty.
        var entry = new InitializationLogEntry
        {
            Timestamp = DateTime.Now,
            Phase = phase,
            Message = message ?? string.Empty,
            Level = level
        };

        lock (_lock)
        {
            Entries.Add(entry);
        }
    }

    /// <summary>
    /// Marks the initialization as complete.
    /// </summary>
    public void MarkComplete()
    {
        // Calling this again moves EndTime forward, so Duration always measures up to the latest
        // call.
        EndTime = DateTime.Now;
    }

    /// <summary>
    /// Gets the total duration of initialization.
    /// </summary>
    public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : null;

    /// <summary>
    /// Returns a formatted string representation of the complete log.
    /// </summary>
    public string ToFormattedString()
    {
        var sb = new StringBuilder();
        
        sb.AppendLine("=== Ultra+ Manager Initialization Log ===");
        sb.AppendLine($"Start Time: {StartTime:yyyy-MM-dd HH:mm:ss.fff}");
        
        // Without EndTime the log reports "(in progress)" rather than a duration.
        if (EndTime.HasValue)
        {
            sb.AppendLine($"End Time: {EndTime.Value:yyyy-MM-dd HH:mm:ss.fff}");
            if (Duration.HasValue)
            {
                // F0 rounds to whole milliseconds, e.g. 1234.6 ms prints as "1235ms".
                sb.AppendLine($"Duration: {Duration.Value.TotalMilliseconds:F0}ms");
            }
        }
        else
        {
            sb.AppendLine("End Time: (in progress)");
        }
        
        sb.AppendLine();
        sb.AppendLine("--- Log Entries ---");

        List<InitializationLogEntry> entriesSnapshot;
        lock (_lock)
        {
            // Formatting works on a copy taken under the lock, so entries added by other threads
            // while the text is built neither throw nor appear halfway.
            entriesSnapshot = new List<InitializationLogEntry>(Entries);
        }

        foreach (var entry in entriesSnapshot)
        {
            sb.AppendLine(entry.ToString());
        }
        
        sb.AppendLine();
        sb.AppendLine("=== End of Log ===");
        
        return sb.ToString();
    }

    /// <summary>
    /// Saves the log to a file asynchronously.
    /// </summary>
    /// <param name="path">The path where the log file should be saved.</param>
    public async Task SaveToFileAsync(string path)
    {
        // Whitespace-only paths are rejected too, before any directory is touched.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path cannot be null or empty.", nameof(path));

        // A bare file name has no directory part, so the current directory is used and nothing is
        // created.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var content = ToFormattedString();
        // The log is formatted before the write, so entries added during the write are not in the
        // file. An existing file is overwritten.
        await File.WriteAllTextAsync(path, content);
    }

    /// <summary>
    /// Gets the count of log entries by level.
    /// </summary>
    /// <param name="level">The log level to filter by.</param>
    /// <returns>The count of entries with the specified level.</returns>
    public int GetEntryCount(LogLevel level)
    {
        // Counting runs under the lock because HasErrors and HasWarnings may be read while entries
        // are still being added.
        lock (_lock)
        {
            int count = 0;
            foreach (var entry in Entries)
            {
                if (entry.Level == level)
                    count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Gets whether there are any error entries in the log.
    /// </summary>
    public bool HasErrors => GetEntryCount(LogLevel.Error) > 0;

    /// <summary>
    /// Gets whether there are any warning entries in the log.
    /// </summary>
    public bool HasWarnings => GetEntryCount(LogLevel.Warning) > 0;
}
