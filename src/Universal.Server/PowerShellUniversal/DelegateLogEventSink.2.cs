/*
 * Forwards Serilog events from a lazily created shared instance to a swappable inner logger,
 * disposing a replaced logger if disposable.
 */
using System;
using Serilog;
using Serilog.Events;

namespace PowerShellUniversal
{
    public partial class DelegateLogEventSink : ILogger
	{
		public void SetInner(ILogger inner)
		{
			(_inner as IDisposable)?.Dispose();
			_inner = inner;
		}
		public static DelegateLogEventSink Instance => _instance ?? (_instance = new DelegateLogEventSink());

        public void Write(LogEvent logEvent)
        {
	        // Events written while no inner logger is set are dropped.
	        _inner?.Write(logEvent);
        }
    }
}
