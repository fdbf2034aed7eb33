using Microsoft.UI.Xaml;
using System.Threading;
using System.Threading.Tasks;

namespace MineTec.Services.Initialization
{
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
}
