namespace MineTec.Services.Initialization
{
    /// <summary>
    /// Represents the severity level of a log message.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Detailed debug information for development and troubleshooting.
        /// </summary>
        Debug,

        /// <summary>
        /// General informational messages about application flow.
        /// </summary>
        Info,

        /// <summary>
        /// Warning messages that don't prevent operation but may indicate issues.
        /// </summary>
        Warning,

        /// <summary>
        /// Error messages indicating failures that may impact functionality.
        /// </summary>
        Error
    }
}
