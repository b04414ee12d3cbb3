using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace PowerShellUniversal
{
    /// <summary>
    /// Provides a dynamic sink that writes to a logger that can be configured after its creation.
    /// </summary>
    public partial class DelegateLogEventSink : ILogger
    {
        /// <summary>
        /// Sets the inner logger for this sink.
        /// </summary>
        public void SetInner(ILogger inner)
        {
            // Disposes the previous logger first, so replacing it does not leak its resources; the
            // new logger is never disposed here.
            if (_inner is IDisposable disposable)
            {
                disposable.Dispose();
            }
            // Swapping in null leaves Write doing nothing until another logger is set.
            _inner = inner;
        }

        /// <summary>
        /// Returns an instance of the DelegateLogEventSink. Sets to Instance.SetInner to configuring the log sink.
        /// </summary> 
        public static DelegateLogEventSink Instance => _instance ??= new DelegateLogEventSink();
        
        public void Write(LogEvent logEvent)
        {
            // Events written before any logger is set are dropped, not buffered.
            _inner?.Write(logEvent);
        }
    }
}
