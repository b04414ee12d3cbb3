/*
 * Routes Serilog events through one shared logger to an inner logger that can be swapped at
 * runtime, disposing the replaced one.
 */
using System;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting;

namespace PowerShellUniversal
{
    public partial class DelegateLogEventSink : ILogger
    { 
        public static DelegateLogEventSink Instance => _instance ??= new DelegateLogEventSink();

        public void SetInner(ILogger inner)
        {
            if (_inner is IDisposable disposable)
                disposable.Dispose();

            _inner = inner;
        }

        public void Write(LogEvent logEvent)
        {
            // Events written before any inner logger is set are discarded.
            _inner?.Write(logEvent);
        }
    }
}
