/*
 * Forwards Serilog events to a replaceable inner logger on a lazily created shared instance,
 * disposing each replaced logger that implements IDisposable.
 */
using System;
using Serilog;
using Serilog.Core;
using Serilog.Events;


namespace PowerShellUniversal
{
    public partial class DelegateLogEventSink : Serilog.ILogger
    {
        public void SetInner(Serilog.ILogger inner)
        {
            if (_inner is IDisposable disposable)
                disposable.Dispose();

            _inner = inner;
        }

        public static DelegateLogEventSink Instance
        {
            get { return _instance ?? (_instance = new DelegateLogEventSink()); }
        }

        public void Write(LogEvent logEvent)
        {
            // Until SetInner supplies a logger, events are silently dropped.
            _inner?.Write(logEvent);
        }
    }
}
