namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the functionality for determining which features are available.
    /// </summary>
    public interface IFeaturesService
    {
        /// <summary>
        /// Checks if the proides experimental feature is enabled
        /// </summary>
        bool IsExperimentalFeatureEnabled(ExperimentalFeatures feature);

        /// <summary>
        /// Checks if the provided feature is disabled
        /// </summary>
        bool IsFeatureDisabled(Features feature);

        /// <summary>
        /// Gets the feature which controls the provided resource name.
        /// </summary>
        Features GetFeatureByResource(string resourceName);
    }
}
