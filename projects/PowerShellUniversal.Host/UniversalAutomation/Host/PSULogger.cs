using System;
using Microsoft.Extensions.Logging;

namespace UniversalAutomation.Host
{
    /// <summary>
    /// The logger the job services write to. It wraps either the server's logger (when the job
    /// services run inside the server) or the host program's logger (in the child process).
    /// </summary>
    public class PSULogger
    {
        private readonly ILogger _logger;
        private readonly host.IHostLogger _hostLogger;

        public PSULogger(ILogger logger)
        {
            _logger = logger;
        }

        public PSULogger(host.IHostLogger hostLogger)
        {
            _hostLogger = hostLogger;
        }

        public void LogDebug(string message)
        {
            _logger?.LogDebug(message);
            _hostLogger?.LogDebug(message);
        }

        public void LogInformation(string message)
        {
            _logger?.LogInformation(message);
            _hostLogger?.LogInformation(message);
        }

        public void LogWarning(string message)
        {
            _logger?.LogWarning(message);
            _hostLogger?.LogWarning(message);
        }

        public void LogError(string message)
        {
            _logger?.LogError(message);
            _hostLogger?.LogError(message);
        }

        public void LogError(Exception exception, string message)
        {
            _logger?.LogError(exception, message);
            _hostLogger?.LogError(exception, message);
        }
    }
}
