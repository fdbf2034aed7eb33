using System;
using System.Collections.Generic;

namespace MineTec.Services.Initialization;

/// <summary>
/// Represents the result of a complete initialization process.
/// </summary>
public class InitializationResult
{
    /// <summary>
    /// Gets or sets whether the initialization was successful.
    /// </summary>
    public bool Success { get; init; }
    
    /// <summary>
    /// Gets or sets whether the application is running in offline mode.
    /// </summary>
    public bool IsOfflineMode { get; init; }
    
    /// <summary>
    /// Gets or sets the list of errors that occurred during initialization.
    /// </summary>
    public List<InitializationError> Errors { get; init; } = [];
    
    /// <summary>
    /// Gets or sets the duration of the initialization process.
    /// </summary>
    public TimeSpan Duration { get; init; }
}
