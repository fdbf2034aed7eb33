using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using MineTec.Services.Initialization;
using MineTec.ViewModels;
using MineTec.Views;

namespace MineTec
{
  public partial class App : Application, IXamlMetadataProvider
  {
    #region Initialization
    /// <summary>
    /// Shared by OnLaunched and the retry and cancel handlers. _loadingWindow is set to null once
    /// the main window opens, so a later retry returns early at the guard.
    /// </summary>
    private AppInitializer? _initializer;
    private CancellationTokenSource? _initializationCts;
    private LoadingWindow? _loadingWindow;

    public App()
    {
      this.InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
      // Show loading window and initialize
      _initializationCts = new CancellationTokenSource();
      _initializer = new AppInitializer
      {
        MainViewModelFactory = () => new ViewModels.MainViewModel()
      };

      // The loading window reads the initializer's State, so SetError calls below appear in it.
      _loadingWindow = new LoadingWindow(_initializer.State);

      // Set up retry handler
      _loadingWindow.RetryRequested += OnRetryRequested;
      _loadingWindow.CancelRequested += OnCancelRequested;

      // Show loading window
      _loadingWindow.Activate();

      // Start initialization
      try
      {
        var result = await _initializer.InitializeAsync(_initializationCts.Token);

        if (result.Success)
        {
          // Apply theme before showing main window to avoid flash
          var themeService = new Services.ThemeService(_initializer.DataPersistenceService ?? new Services.DataPersistenceService());
          themeService.ApplyTheme();

          // Share the ViewModel with MainWindow so it can be reused
          if (_initializer.MainViewModel != null)
          {
            // When MainViewModel is null, SharedViewModel keeps whatever value it already had.
            SharedViewModel = _initializer.MainViewModel;
          }

          MainWindow = new Views.MainWindow();
          MainWindow.Activate();

          _loadingWindow.Close();
          // Clearing the field makes the retry handler ignore any further requests.
          _loadingWindow = null;

          // Kick off background startup work after the main window is visible
          if (_initializer.MainViewModel != null)
          {
            // This is started without awaiting, so OnLaunched finishes while it runs in the
            // background.
            _initializer.MainViewModel.InitializeAsync();
          }
        }
        else
        {
          // Initialization failed - show error but let user retry
          var errorDetails = _initializer.Log.ToFormattedString();
          _loadingWindow.SetErrorDetails(errorDetails);

          // Save log to disk for diagnostics
          await SaveDiagnosticLogAsync();
        }
      }
      catch (OperationCanceledException)
      {
        // User cancelled - exit app
        _loadingWindow?.Close();
        Microsoft.UI.Xaml.Application.Current.Exit();
      }
      catch (Exception ex)
      {
        // Unexpected error
        _initializer.State.SetError($"Unexpected error: {ex.Message}");
        _loadingWindow?.SetErrorDetails($"Exception: {ex}\n\nStack Trace:\n{ex.StackTrace}");

        // Save log to disk for diagnostics
        await SaveDiagnosticLogAsync();
      }
    }

    private async void OnRetryRequested(object? sender, EventArgs e)
    {
      if (_initializer == null || _loadingWindow == null)
        return;

      // Reset and retry
      _initializer.Reset();
      _initializationCts?.Dispose();
      // A fresh source is needed per attempt because OnCancelRequested always cancels the current
      // one.
      _initializationCts = new CancellationTokenSource();

      try
      {
        var result = await _initializer.InitializeAsync(_initializationCts.Token);

        if (result.Success)
        {
          // Apply theme before showing main window to avoid flash
          var themeService = new Services.ThemeService(_initializer.DataPersistenceService ?? new Services.DataPersistenceService());
          themeService.ApplyTheme();

          // Share the ViewModel with MainWindow so it can be reused
          if (_initializer.MainViewModel != null)
          {
            SharedViewModel = _initializer.MainViewModel;
          }

          MainWindow = new Views.MainWindow();
          MainWindow.Activate();

          _loadingWindow.Close();
          _loadingWindow = null;

          // Background startup work — same as first-launch path.
          if (_initializer.MainViewModel != null)
            _initializer.MainViewModel.InitializeAsync();
        }
        else
        {
          var errorDetails = _initializer.Log.ToFormattedString();
          _loadingWindow.SetErrorDetails(errorDetails);
        }
      }
      catch (OperationCanceledException)
      {
        _loadingWindow?.Close();
        Microsoft.UI.Xaml.Application.Current.Exit();
      }
      catch (Exception ex)
      {
        _initializer.State.SetError($"Retry failed: {ex.Message}");
        _loadingWindow?.SetErrorDetails($"Exception: {ex}\n\nStack Trace:\n{ex.StackTrace}");
      }
    }

    private void OnCancelRequested(object? sender, EventArgs e)
    {
      // The token reaches whichever InitializeAsync call is running, first launch or retry. That
      // call's OperationCanceledException branch then closes the window and exits as well.
      _initializationCts?.Cancel();
      _loadingWindow?.Close();
      Microsoft.UI.Xaml.Application.Current.Exit();
    }
    #endregion

    /// <summary>
    /// Saves the diagnostic log to disk for troubleshooting.
    /// </summary>
    private async Task SaveDiagnosticLogAsync()
    {
      // This is null only before OnLaunched has created the initializer.
      if (_initializer == null)
        return;

      try
      {
        var dataPath = Services.PathService.GetDataPath();
        // The timestamp has one-second resolution, so two saves within the same second use the
        // same file name.
        var logFileName = $"initialization_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
        var logFilePath = System.IO.Path.Combine(dataPath, logFileName);
        await _initializer.Log.SaveToFileAsync(logFilePath);
      }
      catch
      {
        // Silent fail - don't interrupt user experience if logging fails
      }
    }

    /// <summary>
    /// Gets the main window instance
    /// </summary>
    public static Window? MainWindow { get; private set; }

    /// <summary>
    /// Gets or sets the shared ViewModel
    /// </summary>
    public static MineTec.ViewModels.MainViewModel? SharedViewModel { get; set; }
  }
}
