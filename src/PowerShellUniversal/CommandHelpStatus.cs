namespace PowerShellUniversal
{
    /// <summary>
    /// Outcome of a help lookup. Only Found leads to help being populated; the other three leave it
    /// empty.
    /// </summary>
    public enum CommandHelpStatus
    {
        /// <summary>Command was found, module should be installed, help will be populated</summary>
        Found,

        /// <summary>Command was not found, module should not be installed, help will not be populated</summary>
        CommandNotFound,

        /// <summary>Command was not found, module should be installed, help will not be populated</summary>
        ModuleNotFound,

        /// <summary>Could not get help for command or module, no module to install is available</summary>
        Error
    }
}
