namespace PowerShellUniversal
{
    /// <summary>
    /// Allows management of the integrated loopback route for a runspace execution context.
    /// </summary>
    public interface IPSUExecutionContextController : IPSUExecutionContext
    {
        /// <summary>
        /// Switches off the integrated loopback route for this context.
        /// </summary>
        void DisableIntegratedConnection();

        /// <summary>
        /// Resets the integrated loopback route for this context.
        /// </summary>
        void ResetIntegratedConnection();
    }
}
