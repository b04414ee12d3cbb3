using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace PowerShellUniversal
{
    /// <summary>
    /// Database-backed log storage for Serilog.
    /// </summary>
    public interface IDatabaseLogging
    {
        /// <summary>
        /// Adds the database sink for the given target and enrichers to the Serilog configuration
        /// and returns it for chaining.
        /// </summary>
        LoggerConfiguration ConfigureLogging(LoggerConfiguration loggerConfiguration, LoggingTarget target, IEnumerable<ILogEventEnricher> enrichers);

        /// <summary>
        /// Removes all log messages from the database.
        /// </summary>
        Task TruncateAsync();
        
        /// <summary>
        /// Removes all log messages on or before the provided time
        /// </summary>
        Task TruncateAsync(System.DateTime groomDate);
    }
}
