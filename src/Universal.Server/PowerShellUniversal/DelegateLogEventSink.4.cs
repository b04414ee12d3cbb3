/*
 * Shared log sink, created lazily on first access, that forwards each Serilog event to a swappable
 * inner logger.
 */
using System;
using Serilog;
using Serilog.Events;
using Serilog.Parsing;

namespace PowerShellUniversal
{
    public partial class DelegateLogEventSink : ILogger
    {
        public static DelegateLogEventSink Instance
        {
            get
            {
                return _instance ??= new DelegateLogEventSink();
            }
        }

        public void SetInner(Serilog.ILogger inner)
        {
            // Disposes the outgoing logger, if it is disposable, before replacing it.
            if (_inner is IDisposable)
            {
                ((IDisposable)_inner).Dispose();
            }

            _inner = inner;
        }

        /// <summary>
        /// Events are dropped until an inner logger is set.
        /// </summary>
        public void Write(LogEvent logEvent)
        {
            _inner?.Write(logEvent);
        }
    }
}
