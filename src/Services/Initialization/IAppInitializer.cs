using Microsoft.UI.Xaml;
using System.Threading;
using System.Threading.Tasks;

namespace MineTec.Services.Initialization
{
    /// <summary>
    /// Represents the current phase of application initialization.
    /// </summary>
    public enum InitializationPhase
    {
        /// <summary>
        /// The initialization process has not yet started.
        /// </summary>
        NotStarted,

        /// <summary>
        /// The application is performing critical bootstrap initialization.
        /// </summary>
        Critical,

        /// <summary>
        /// The application is initializing core functionality.
        /// </summary>
        Core,

        /// <summary>
        /// The application is initializing network-dependent services.
        /// </summary>
        Network,

        /// <summary>
        /// The application is initializing user interface components.
        /// </summary>
        UI,

        /// <summary>
        /// The initialization process has completed successfully.
        /// </summary>
        Complete,

        /// <summary>
        /// The initialization process has failed.
        /// </summary>
        Failed
    }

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

    /// <summary>
    /// Factory delegate for creating MainViewModel instances.
    /// </summary>
    /// <returns>A new instance of <see cref="ViewModels.MainViewModel"/>.</returns>
    public delegate ViewModels.MainViewModel MainViewModelFactory();

    /// <summary>
    /// Provides services for managing application initialization and lifecycle.
    /// </summary>
    public interface IAppInitializer
    {
        /// <summary>
        /// Gets the current initialization state.
        /// </summary>
        InitializationState State { get; }

        /// <summary>
        /// Gets a value indicating whether the application has been fully initialized.
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Gets a value indicating whether this is the first time the user is launching the application.
        /// </summary>
        bool IsFirstTimeUser { get; }

        /// <summary>
        /// Initializes the application.
        /// </summary>
        /// <param name="cancellationToken">A token to cancel the initialization process.</param>
        /// <returns>A task that represents the asynchronous initialization operation, containing the initialization result.</returns>
        Task<InitializationResult> InitializeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Retries failed initialization operations asynchronously.
        /// </summary>
        /// <returns>A task that represents the asynchronous retry operation.</returns>
        Task RetryFailedOperationsAsync();

        /// <summary>
        /// Resets the initialization state.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// Defines the contract for initializable services in the application.
    /// </summary>
    public interface IInitializableService
    {
        /// <summary>
        /// Initializes the service asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A token to cancel the initialization process.</param>
        /// <returns>A task that represents the asynchronous initialization operation.</returns>
        Task InitializeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets a value indicating whether the service has been successfully initialized.
        /// </summary>
        bool IsInitialized { get; }
    }
}
