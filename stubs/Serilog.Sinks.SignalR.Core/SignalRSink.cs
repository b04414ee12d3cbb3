// Stand-in for Serilog.Sinks.SignalR.Core (not served on NuGet), written from LogConfiguration's
// call only: WriteTo.SignalR(IHubContext<THub, ISerilogHub>). Each event is rendered with the
// output template and sent to every client connected to the hub.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.SignalR.Core.Interfaces;

namespace Serilog.Sinks.SignalR.Core.Interfaces
{
    /// <summary>
    /// What a client of a log hub receives: one call per log event.
    /// </summary>
    public interface ISerilogHub
    {
        Task SendLogAsync(DateTimeOffset timestamp, string level, string message);
    }
}

namespace Serilog.Sinks.SignalR.Core.Extensions
{
    public static class SignalRSinkExtensions
    {
        public const string DefaultOutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

        public static LoggerConfiguration SignalR<THub, T>(this LoggerSinkConfiguration loggerConfiguration, IHubContext<THub, T> hubContext,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum, string outputTemplate = DefaultOutputTemplate, IFormatProvider formatProvider = null)
            where THub : Hub<T>
            where T : class, ISerilogHub
        {
            if (hubContext == null)
            {
                throw new ArgumentNullException(nameof(hubContext));
            }

            return loggerConfiguration.Sink(new SignalRSink<THub, T>(hubContext, new MessageTemplateTextFormatter(outputTemplate, formatProvider)), restrictedToMinimumLevel);
        }
    }

    public sealed class SignalRSink<THub, T> : ILogEventSink
        where THub : Hub<T>
        where T : class, ISerilogHub
    {
        private readonly IHubContext<THub, T> _hubContext;
        private readonly ITextFormatter _formatter;

        public SignalRSink(IHubContext<THub, T> hubContext, ITextFormatter formatter)
        {
            _hubContext = hubContext;
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var writer = new StringWriter();
            _formatter.Format(logEvent, writer);
            // Sent without waiting: a slow or failed client must not hold up the log pipeline.
            _hubContext.Clients.All.SendLogAsync(logEvent.Timestamp, logEvent.Level.ToString(), writer.ToString())
                .ContinueWith(t => SelfLog.WriteLine("SignalR sink failed: {0}", t.Exception?.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
