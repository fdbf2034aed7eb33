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
}
