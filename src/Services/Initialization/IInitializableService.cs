using System.Threading;
using System.Threading.Tasks;

namespace MineTec.Services.Initialization
{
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
