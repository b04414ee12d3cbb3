namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the service responsible for aggregating information about the health of the
    /// PowerShell Universal server.
    /// </summary>
    public interface IHealthCheckService
    {
        /// <summary>
        /// Immediately reruns all health checks and notifies the hub asynchronously with information about the health
        /// of PowerShell Universal
        /// </summary>
        void RunChecks();

        /// <summary>
        /// Runs the health checks and sends them to all of the nodes
        /// </summary>
        void RunChecksOnAllNodes();
    }
}
