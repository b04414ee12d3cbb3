using PowerShellUniversal.Config;

namespace PowerShellUniversal
{
    /// <summary>
    /// Definies the current service for Configuration
    /// </summary>
    public interface IConfigurationService
    {
        /// <summary>
        /// Returns the entire settings directory as a <see cref="AppSettings" />
        /// </summary>
        /// <returns>The entire settings directory</returns>
        AppSettings GetSettings();

        /// <summary>
        /// Gets a setting by the given key
        /// </summary>
        /// <param name="setting">The setting key</param>
        /// <returns>The value in the setting if it exists, otherwise an empty string</returns>
        string GetSetting(ConfigurationSetting setting);

        /// <summary>
        /// Gets the value in the provided configuration setting cast to the given type
        /// </summary>
        /// <param name="setting">The setting to retrieve</param>
        /// <typeparam name="T">The type to cast the value to</typeparam>
        /// <returns>The value in the setting if it exists, otherwise the default for the provided type</returns>
        T GetSetting<T>(ConfigurationSetting setting);

        /// <summary>
        /// Gets the virtual relative repository directory
        /// </summary>
        string RepositoryDirectory { get; }
        
    }
}
