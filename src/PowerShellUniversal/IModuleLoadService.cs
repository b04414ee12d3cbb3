namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the functionaltiy required to load modules into a PowerShell environment for a specific environment.
    /// </summary>
    public interface IModuleLoadService
    {
        /// <summary>
        /// Loads the modules configured for the named environment.
        /// </summary>
        void LoadModules(string environment);
    }
}
