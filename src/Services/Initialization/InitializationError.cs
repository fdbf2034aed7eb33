using System;

namespace MineTec.Services.Initialization;

/// <summary>
/// Represents an error that occurred during initialization.
/// </summary>
public class InitializationError
{
    /// <summary>
    /// Gets or sets the initialization phase where the error occurred.
    /// </summary>
    public InitializationPhase Phase { get; init; }
    
    /// <summary>
    /// Gets or sets the name of the service that failed.
    /// </summary>
    public string ServiceName { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the error message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
    
    /// <summary>
    /// Gets or sets the exception that caused the error, if available.
    /// </summary>
    public Exception? Exception { get; init; }
    
    /// <summary>
    /// Gets or sets whether this error is critical and should halt initialization.
    /// </summary>
    public bool IsCritical { get; init; }
}
