using Microsoft.Extensions.Logging;

namespace Universal.Agent
{
    /// <summary>
    /// Adapts the Microsoft.Extensions.Logging logger to the host.IHostLogger interface used by
    /// AgentService.
    /// </summary>
    public class HostLogger : host.IHostLogger
    {

        private ILogger _log;

        public HostLogger(ILogger logger)
        {
            _log = logger;
        }

        /// <summary>
        /// Message templates and arguments pass through unchanged, so structured placeholders keep
        /// working.
        /// </summary>
        public void LogDebug(string message, params object[] args)
        {
            _log.LogDebug(message, args);
        }

        public void LogInformation(string message, params object[] args)
        {
            _log.LogInformation(message, args);
        }

        public void LogError(string message, params object[] args)
        {
            _log.LogError(message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            _log.LogWarning(message, args);
        }

        public void LogError(Exception ex, string message, params object[] args)
        {
            _log.LogError(ex, message, args);
        }
    }
}
