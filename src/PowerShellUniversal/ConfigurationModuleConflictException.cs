using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// Represents a generated or explicitly assigned module selected for more
    /// than one Config Node.
    /// </summary>
    public sealed class ConfigurationModuleConflictException : InvalidOperationException
    {
        /// <summary>
        /// Deriving from InvalidOperationException lets existing handlers for that type also catch
        /// module conflicts.
        /// </summary>
        public ConfigurationModuleConflictException(string message) : base(message)
        {
        }
    }
}
