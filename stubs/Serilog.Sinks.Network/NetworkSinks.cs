// Stand-in for Serilog.Sinks.Network (not served on NuGet), written from LogConfigService's
// calls only: WriteTo.TCPSink(host, port, restrictedToMinimumLevel) and WriteTo.UDPSink(...).
// Each event is rendered as one line of JSON and sent over a real socket: one TCP connection per
// sink (opened on the first event and again after a failure), one UDP datagram per event.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Json;

namespace Serilog.Sinks.Network
{
    public static class NetworkLoggerConfigurationExtensions
    {
        public static LoggerConfiguration TCPSink(this LoggerSinkConfiguration loggerConfiguration, string hostName, int port,
            ITextFormatter textFormatter = null, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            return loggerConfiguration.Sink(new TcpSink(hostName, port, textFormatter ?? new JsonFormatter(renderMessage: true)), restrictedToMinimumLevel);
        }

        public static LoggerConfiguration UDPSink(this LoggerSinkConfiguration loggerConfiguration, string hostName, int port,
            ITextFormatter textFormatter = null, LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            return loggerConfiguration.Sink(new UdpSink(hostName, port, textFormatter ?? new JsonFormatter(renderMessage: true)), restrictedToMinimumLevel);
        }

        internal static byte[] Render(ITextFormatter formatter, LogEvent logEvent)
        {
            var writer = new StringWriter();
            formatter.Format(logEvent, writer);
            var text = writer.ToString();
            if (!text.EndsWith('\n'))
            {
                text += "\n";
            }
            return Encoding.UTF8.GetBytes(text);
        }
    }

    public sealed class TcpSink : ILogEventSink, IDisposable
    {
        private readonly string _hostName;
        private readonly int _port;
        private readonly ITextFormatter _formatter;
        private readonly object _sync = new();
        private TcpClient _client;

        public TcpSink(string hostName, int port, ITextFormatter formatter)
        {
            _hostName = hostName;
            _port = port;
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var bytes = NetworkLoggerConfigurationExtensions.Render(_formatter, logEvent);
            lock (_sync)
            {
                try
                {
                    if (_client is not { Connected: true })
                    {
                        _client?.Dispose();
                        _client = new TcpClient(_hostName, _port);
                    }
                    _client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch (Exception ex)
                {
                    // A failed send drops the event; the next one opens a new connection.
                    SelfLog.WriteLine("TCP sink {0}:{1} failed: {2}", _hostName, _port, ex.Message);
                    _client?.Dispose();
                    _client = null;
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _client?.Dispose();
                _client = null;
            }
        }
    }

    public sealed class UdpSink : ILogEventSink, IDisposable
    {
        private readonly string _hostName;
        private readonly int _port;
        private readonly ITextFormatter _formatter;
        private readonly UdpClient _client = new();

        public UdpSink(string hostName, int port, ITextFormatter formatter)
        {
            _hostName = hostName;
            _port = port;
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var bytes = NetworkLoggerConfigurationExtensions.Render(_formatter, logEvent);
            try
            {
                _client.Send(bytes, bytes.Length, _hostName, _port);
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("UDP sink {0}:{1} failed: {2}", _hostName, _port, ex.Message);
            }
        }

        public void Dispose() => _client.Dispose();
    }
}
