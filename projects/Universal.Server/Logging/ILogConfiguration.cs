namespace UniversalAutomation
{
    /// <summary>
    /// Configures the system log (console, live hub and log file) from the settings, filling the
    /// settings' empty logging fields from configuration.
    /// </summary>
    public interface ILogConfiguration
    {
        void Configure(PowerShellUniversal.Settings settings);
    }
}
