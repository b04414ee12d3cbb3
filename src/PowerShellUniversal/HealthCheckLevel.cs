namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the result level for a health check.
    /// </summary>
    public enum HealthCheckLevel
    {
        /// <summary>
        /// Check result indicated no issue.
        /// </summary>
        Ok,
        /// <summary>
        /// Check result indicates there is a potential problem.
        /// </summary>
        Warning,
        /// <summary>
        /// Check result indicated there is an issue.
        /// </summary>
        Error,
        /// <summary>
        /// The check was skipped and not performed.
        /// </summary>
        Skipped,
        Unknown
    }
}
