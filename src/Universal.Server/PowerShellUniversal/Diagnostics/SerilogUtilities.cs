/*
 * Builds a separate Microsoft logger factory whose Serilog provider writes through the shared
 * DelegateLogEventSink instance, and returns a typed logger from it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting;
using PowerShellUniversal.Diagnostics;

namespace PowerShellUniversal.Diagnostics;

public static class SerilogUtilities
{
    public static ILogger<T> CreateLogger<T>()
    {
        var loggerFactory = new LoggerFactory();

        var factory = loggerFactory.AddSerilog(DelegateLogEventSink.Instance);

        return factory.CreateLogger<T>();
    }
}
