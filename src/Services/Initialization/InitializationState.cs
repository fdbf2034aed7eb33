using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MineTec.Services.Initialization;

/// <summary>
/// Represents the current state of initialization.
/// Implements INotifyPropertyChanged for UI binding.
/// </summary>
public class InitializationState : INotifyPropertyChanged
{
    private InitializationPhase _currentPhase;
    private double _progressPercentage;
    private string _statusMessage = string.Empty;
    private bool _isLoading;
    private bool _hasError;
    private string _errorMessage = string.Empty;
    private bool _isOfflineMode;

    /// <summary>
    /// Gets or sets the current initialization phase.
    /// </summary>
    public InitializationPhase CurrentPhase
    {
        get => _currentPhase;
        set
        {
            // Every setter raises PropertyChanged only on a real change, so bound UI does not
            // refresh for repeated identical values.
            if (_currentPhase != value)
            {
                _currentPhase = value;
                // IsLoading is derived here. It is true for every phase except NotStarted,
                // Complete and Failed, so moving through phases keeps it in step without callers
                // setting it.
                OnPropertyChanged();
                
                // Update IsLoading based on phase
                IsLoading = value != InitializationPhase.NotStarted 
                         && value != InitializationPhase.Complete 
                         && value != InitializationPhase.Failed;
            }
        }
    }

    /// <summary>
    /// Gets or sets the progress percentage (0-100).
    /// </summary>
    public double ProgressPercentage
    {
        get => _progressPercentage;
        set
        {
            if (_progressPercentage != value)
            {
                _progressPercentage = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the current status message to display to the user.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // The comparison uses the raw value, so assigning null when the message is already
            // empty still raises PropertyChanged after storing empty.
            if (_statusMessage != value)
            {
                _statusMessage = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether initialization is in progress.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether an error has occurred.
    /// </summary>
    public bool HasError
    {
        get => _hasError;
        set
        {
            if (_hasError != value)
            {
                _hasError = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets the error message to display to the user.
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set
        {
            if (_errorMessage != value)
            {
                _errorMessage = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets or sets whether the application is running in offline mode.
    /// </summary>
    public bool IsOfflineMode
    {
        get => _isOfflineMode;
        set
        {
            if (_isOfflineMode != value)
            {
                _isOfflineMode = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Occurs when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Sets the error state with a message.
    /// </summary>
    /// <param name="message">The error message.</param>
    public void SetError(string message)
    {
        // HasError and ErrorMessage are set before the phase change, so handlers reacting to
        // Failed already see the message. Setting Failed also clears IsLoading.
        HasError = true;
        ErrorMessage = message;
        CurrentPhase = InitializationPhase.Failed;
    }

    /// <summary>
    /// Clears the error state.
    /// </summary>
    public void ClearError()
    {
        // Only the error fields are cleared. A Failed phase and IsLoading stay as they are.
        HasError = false;
        ErrorMessage = string.Empty;
    }

    /// <summary>
    /// Resets the state to initial values.
    /// </summary>
    public void Reset()
    {
        // The phase reset already clears IsLoading. The explicit assignment below covers the case
        // where the phase was already NotStarted.
        CurrentPhase = InitializationPhase.NotStarted;
        ProgressPercentage = 0;
        StatusMessage = string.Empty;
        IsLoading = false;
        HasError = false;
        ErrorMessage = string.Empty;
        IsOfflineMode = false;
    }
}
