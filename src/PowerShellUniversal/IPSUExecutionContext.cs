namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the execution context exposed to PowerShell runspaces.
    /// </summary>
    public interface IPSUExecutionContext
    {
        /// <summary>
        /// Gets the client for the current execution context.
        /// </summary>
        IClient UniversalClient { get; }

        /// <summary>
        /// Gets the job agent for the current execution context.
        /// </summary>
        public IJobAgent JobAgent { get; }

        /// <summary>
        /// Gets the integrated loopback port for the current execution context.
        /// </summary>
        int? IntegratedPort { get; }
    }
}
