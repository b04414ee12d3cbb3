/*
 * Forwards each Serilog log event to a replaceable inner logger, reached through the lazily
 * created shared Instance; events written while no inner logger is set are dropped.
 */
using System;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;
using Serilog.Configuration;
using ILogger = Serilog.ILogger;

namespace PowerShellUniversal
{
    public partial class DelegateLogEventSink : ILogger
    {
        private static DelegateLogEventSink _instance;
        private ILogger _inner;

        /// <summary>
        /// The previous logger is disposed first, so callers hand over ownership of each logger
        /// they pass in.
        /// </summary>
        public void SetInner(ILogger inner)
        {
            (_inner as IDisposable)?.Dispose();
            _inner = inner;
        }

        public static DelegateLogEventSink Instance => _instance ?? (_instance = new DelegateLogEventSink());

        public void Write(LogEvent logEvent) => _inner?.Write(logEvent);

        public DelegateLogEventSink()
        {
        }
    }
}
