namespace MineTec.Services
{
    /// <summary>
    /// Provides access to description overrides from various data sources.
    /// </summary>
    public interface IDescriptionOverrideService
    {
        /// <summary>
        /// Gets the description override for the specified setting key.
        /// </summary>
        /// <param name="settingKey">The setting key to look up.</param>
        /// <returns>The description override if available, or <c>null</c> if no override exists.</returns>
        string GetOverride(string settingKey);

        /// <summary>
        /// Determines whether an override exists for the specified setting key.
        /// </summary>
        /// <param name="settingKey">The setting key to check.</param>
        /// <returns><c>true</c> if an override exists; otherwise, <c>false</c>.</returns>
        bool HasOverride(string settingKey);

        /// <summary>
        /// Reloads override data from the configured data source.
        /// </summary>
        void Reload();

        /// <summary>
        /// Gets the URL or path of the current data source.
        /// </summary>
        string DataSource { get; }
    }
}
