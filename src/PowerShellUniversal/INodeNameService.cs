namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the service for identifying the name of this current PowerShell Universal instance
    /// </summary>
    public interface INodeNameService
    {
        /// <summary>
        /// Gets the name of the current node
        /// </summary>
        string GetNodeName();

        /// <summary>
        /// Gets a unique schedule id given a specific node name
        /// </summary>
        string GetScheduleId(Schedule schedule);

        /// <summary>
        /// Gets the hangfire queue name for this node that executes jobs
        /// </summary>
        string GetQueueName();
    }
}
