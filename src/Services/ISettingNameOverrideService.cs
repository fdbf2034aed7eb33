namespace MineTec.Services
{
    /// <summary>
    /// Provides access to setting name overrides for display purposes.
    /// </summary>
    public interface ISettingNameOverrideService
    {
        /// <summary>
        /// Retrieves the display name for the specified setting key.
        /// </summary>
        /// <param name="settingKey">The unique identifier of the setting.</param>
        /// <returns>The display name for the setting.</returns>
        string GetDisplayName(string settingKey);

        /// <summary>
        /// Reloads all setting name overrides from the data source.
        /// </summary>
        void Reload();
    }
}
