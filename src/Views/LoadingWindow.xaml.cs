using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MineTec.Services.Initialization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.UI;

namespace MineTec.Views;

/// <summary>
/// A loading window that displays during application initialization.
/// It includes a timeout warning banner.
/// </summary>
public sealed partial class LoadingWindow : Window, INotifyPropertyChanged
{
    private readonly TimeSpan _timeoutDuration = TimeSpan.FromSeconds(30);
    private readonly DispatcherTimer _timeoutTimer;
    private bool _isTimeoutWarningVisible;
    private string _errorDetails = string.Empty;
    private bool _hasAppliedDpiAwareSize;

    /// <summary>
    /// Event raised when the user clicks Retry.
    /// </summary>
    public event EventHandler? RetryRequested;

    /// <summary>
    /// Event raised when the user clicks Cancel/Close.
    /// </summary>
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Event raised when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the initialization state for binding.
    /// </summary>
    public InitializationState State { get; }

    /// <summary>
    /// Gets or sets the formatted error details to display.
    /// </summary>
    public string ErrorDetails
    {
        get => _errorDetails;
        set
        {
            if (_errorDetails != value)
            {
                // Null is stored as an empty string, so the bound TextBlock and the clipboard text
                // never see null.
                _errorDetails = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Gets whether the timeout warning banner is visible.
    /// </summary>
    public bool IsTimeoutWarningVisible
    {
        get => _isTimeoutWarningVisible;
        private set
        {
            if (_isTimeoutWarningVisible != value)
            {
                _isTimeoutWarningVisible = value;
                OnPropertyChanged();
                // The banner has no binding, so its Visibility is pushed from here whenever the
                // flag actually changes.
                UpdateTimeoutWarningVisibility();
            }
        }
    }

    /// <summary>
    /// Creates a new instance of the LoadingWindow.
    /// </summary>
    /// <param name="state">The initialization state to bind to.</param>
    public LoadingWindow(InitializationState state)
    {
        State = state;

        InitializeComponent();

        // Sizing waits for Loaded because XamlRoot, and with it RasterizationScale, is only
        // available once the content is in the visual tree.
        ContentRoot.Loaded += ContentRoot_Loaded;

        ConfigureWindow();

        // The timer must exist before StartTimeoutTimer runs below, and the timer reads
        // _timeoutDuration, which is initialized before the constructor body.
        _timeoutTimer = new DispatcherTimer
        {
            Interval = _timeoutDuration
        };
        _timeoutTimer.Tick += OnTimeoutTimerTick;

        // Subscribing before the timer starts means a phase change right after construction still
        // stops the timer.
        State.PropertyChanged += OnStatePropertyChanged;

        StartTimeoutTimer();
    }

    /// <summary>
    /// Starts or restarts the timeout timer.
    /// </summary>
    public void StartTimeoutTimer()
    {
        IsTimeoutWarningVisible = false;
        _timeoutTimer.Stop();
        _timeoutTimer.Start();
    }

    /// <summary>
    /// Stops the timeout timer.
    /// </summary>
    public void StopTimeoutTimer()
    {
        _timeoutTimer.Stop();
    }

    /// <summary>
    /// Resets the timeout timer (called when progress updates are received).
    /// </summary>
    public void ResetTimeoutTimer()
    {
        IsTimeoutWarningVisible = false;
        _timeoutTimer.Stop();
        _timeoutTimer.Start();
    }

    /// <summary>
    /// Sets the error details to display in the UI.
    /// </summary>
    /// <param name="details">The formatted error details string.</param>
    public void SetErrorDetails(string details)
    {
        ErrorDetails = details;
    }

    private void OnTimeoutTimerTick(object? sender, object e)
    {
        // Stopping on the first tick makes the warning fire once per start instead of every 30
        // seconds.
        _timeoutTimer.Stop();

        // Loading may have ended before the tick ran, so the banner is only shown while loading is
        // still in progress.
        if (State.IsLoading)
        {
            IsTimeoutWarningVisible = true;
        }
    }

    private void OnStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Complete and Failed end the wait, so the timer stops and any banner already shown is
            // hidden.
            case nameof(InitializationState.CurrentPhase):
                if (State.CurrentPhase == InitializationPhase.Complete ||
                    State.CurrentPhase == InitializationPhase.Failed)
                {
                    StopTimeoutTimer();
                    IsTimeoutWarningVisible = false;
                }
                break;

            // An error can be reported separately from the Failed phase, so either signal stops
            // the timer.
            case nameof(InitializationState.HasError):
                if (State.HasError)
                {
                    StopTimeoutTimer();
                    IsTimeoutWarningVisible = false;
                }
                break;
        }
    }

    private void UpdateTimeoutWarningVisibility()
    {
        // The named element can be null before InitializeComponent has run.
        if (TimeoutWarningBanner != null)
        {
            TimeoutWarningBanner.Visibility = _isTimeoutWarningVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        // Retry restarts the full 30-second window and clears the banner before listeners start
        // the new attempt.
        ResetTimeoutTimer();
        RetryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        StopTimeoutTimer();
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CopyErrorButton_Click(object sender, RoutedEventArgs e)
    {
        CopyErrorToClipboard();
    }

    /// <summary>
    /// Copies the formatted error details to the clipboard.
    /// </summary>
    public void CopyErrorToClipboard()
    {
        try
        {
            var text = BuildErrorClipboardText();
            var dataPackage = new DataPackage();
            dataPackage.SetText(text);
            Clipboard.SetContent(dataPackage);
        }
        catch
        {
            // Silently fail if clipboard access is unavailable
        }
    }

    private string BuildErrorClipboardText()
    {
        var lines = new System.Collections.Generic.List<string>
        {
            "=== Ultra+ Manager Initialization Error ===",
            $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"Phase: {GetPhaseDisplayText(State.CurrentPhase)}",
            $"Error: {State.ErrorMessage}",
            "",
            "=== Details ==="
        };

        if (!string.IsNullOrEmpty(ErrorDetails))
        {
            lines.Add(ErrorDetails);
        }
        else
        {
            lines.Add("No additional details available.");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private void ConfigureWindow()
    {
        Title = "Ultra+ Manager - Loading";
        ExtendsContentIntoTitleBar = false;

        try
        {
            AppWindow.SetIcon("Assets/Icon/U_LOGO_3.ico");

            var titleBar = AppWindow.TitleBar;
            titleBar.ForegroundColor = Color.FromArgb(255, 255, 255, 255);
            titleBar.BackgroundColor = Color.FromArgb(255, 32, 32, 32);
            titleBar.ButtonForegroundColor = Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonBackgroundColor = Color.FromArgb(255, 32, 32, 32);
            titleBar.ButtonHoverBackgroundColor = Color.FromArgb(255, 64, 64, 64);
            titleBar.ButtonPressedBackgroundColor = Color.FromArgb(255, 96, 96, 96);
        }
        catch
        {
            // Ignore failures when title bar customization is unavailable
        }
    }

    private void ContentRoot_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and the size is applied only the first time so later
        // loads do not undo a user resize.
        if (_hasAppliedDpiAwareSize)
        {
            return;
        }

        _hasAppliedDpiAwareSize = true;

        try
        {
            // With no XamlRoot the scale is 1.0. For example, 520 logical units at scale 1.5
            // become 780 pixels. That is capped at 90% of the work area, so an 800-pixel-high work
            // area limits the height to 720.
            var scale = ContentRoot.XamlRoot?.RasterizationScale ?? 1.0;
            // The primary display is used when the window is not yet on any display.
            var workArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;

            var baseLogicalWidth = 520d;
            var baseLogicalHeight = 520d;

            var width = (int)Math.Round(baseLogicalWidth * scale);
            var height = (int)Math.Round(baseLogicalHeight * scale);

            var maxWidth = (int)Math.Floor(workArea.Width * 0.9);
            var maxHeight = (int)Math.Floor(workArea.Height * 0.9);

            AppWindow.Resize(new SizeInt32(Math.Min(width, maxWidth), Math.Min(height, maxHeight)));
            // Centering must follow the resize because CenterOnScreen reads the current
            // AppWindow.Size.
            CenterOnScreen();
        }
        catch
        {
            // Leave the default size if the display area is unavailable
        }
    }

    private void CenterOnScreen()
    {
        try
        {
            var workArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
            var size = AppWindow.Size;

            // Adding the work area origin keeps the window on a monitor whose origin is not at
            // 0,0. The integer division drops any odd pixel.
            var x = (workArea.Width - size.Width) / 2 + workArea.X;
            var y = (workArea.Height - size.Height) / 2 + workArea.Y;

            AppWindow.Move(new PointInt32(x, y));
        }
        catch
        {
            // Silently fail if display area is not available
        }
    }

    /// <summary>
    /// Gets the display text for an initialization phase.
    /// </summary>
    /// <param name="phase">The phase to get text for.</param>
    /// <returns>The display text.</returns>
    public string GetPhaseDisplayText(InitializationPhase phase)
    {
        // Phases not listed here fall back to "Loading...".
        return phase switch
        {
            InitializationPhase.NotStarted => "Preparing...",
            InitializationPhase.Critical => "Initializing Core Services",
            InitializationPhase.Core => "Loading Game Data",
            InitializationPhase.Network => "Checking for Updates",
            InitializationPhase.UI => "Preparing Interface",
            InitializationPhase.Complete => "Ready",
            InitializationPhase.Failed => "Initialization Failed",
            _ => "Loading..."
        };
    }

    /// <summary>
    /// Gets the formatted progress text.
    /// </summary>
    /// <param name="percentage">The progress percentage.</param>
    /// <returns>Formatted percentage string.</returns>
    public string GetProgressText(double percentage)
    {
        // F0 rounds to whole numbers, so 42.6 is shown as "43%". The value is not clamped.
        return $"{percentage:F0}%";
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
