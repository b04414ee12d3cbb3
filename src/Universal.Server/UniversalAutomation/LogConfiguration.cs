/*
 * Builds the process-wide Serilog logger from the app configuration and a settings object.
 * Configure fills any empty log path and level fields of the settings from configuration, parses
 * the levels into two static level switches, and installs a logger that writes to the console, a
 * SignalR hub and a daily rolling file. Because the switches are static and referenced by the
 * logger, later changes to their MinimumLevel alter filtering without rebuilding the logger.
 */
using PowerShellUniversal;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SignalR.Core.Extensions;
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Sinks.SignalR.Core.Interfaces;

namespace UniversalAutomation
{
    public class LogConfiguration : ILogConfiguration
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IConfiguration _configuration;
        private readonly IHubContext<SystemLogHub, ISerilogHub> _logHub;
        /// <summary>
        /// When this constructor is used, _logger stays null and the final debug message in
        /// Configure is skipped.
        /// </summary>
        public LogConfiguration()
        {

        }

        public LogConfiguration(ILogger<LogConfiguration> logger, IConfiguration configuration, IHubContext<SystemLogHub, ISerilogHub> logHub)
        {
            _logger = logger;
            _configuration = configuration;
            _logHub = logHub;
        }

        public void Configure(PowerShellUniversal.Settings settings)
        {
            var serilog = new LoggerConfiguration();

            var path = _configuration["Logging:Path"];
            path = Environment.ExpandEnvironmentVariables(path);
            var logLevel = _configuration["Logging:LogLevel:Default"];
            var microsoftLogLevel = _configuration["Logging:LogLevel:Microsoft"];
            var retained = _configuration["Logging:RetainedFileCountLimit"];

            // 31 retained files are kept when the setting is missing or empty; a non-numeric value
            // makes int.Parse throw.
            int retainedFileCountLimit = 31;
            if (!string.IsNullOrEmpty(retained))
            {
                retainedFileCountLimit = int.Parse(retained);
            }

            // Values already on settings win and configuration only fills gaps; settings is
            // updated in place, so the caller sees the effective values afterwards.
            if (string.IsNullOrEmpty(settings.LoggingFilePath))
            {
                settings.LoggingFilePath = path;
            }

            if (string.IsNullOrEmpty(settings.LogLevel))
            {
                settings.LogLevel = logLevel;
            }

            if (string.IsNullOrEmpty(settings.MicrosoftLogLevel))
            {
                settings.MicrosoftLogLevel = microsoftLogLevel;
            }

            // Enum.TryParse here is case-sensitive, so "Debug" gives Debug, while "debug" or an
            // empty value falls back to Information.
            if (!Enum.TryParse<LogEventLevel>(settings.LogLevel, out var currentLogLevel))
            {
                currentLogLevel = LogEventLevel.Information;
            }

            if (!Enum.TryParse<LogEventLevel>(settings.MicrosoftLogLevel, out var microsoftCurrentLogLevel))
            {
                microsoftCurrentLogLevel = LogEventLevel.Information;
            }

            // Both switches must be assigned before Configure runs, since only their level is set
            // here.
            DefaultLevelSwitch.MinimumLevel = currentLogLevel;
            MicrosoftLevelSwitch.MinimumLevel = microsoftCurrentLogLevel;

            // Both the Microsoft and Microsoft.Hosting.Lifetime sources follow the Microsoft
            // switch and every other source follows the default switch; the file sink rolls daily,
            // caps each file at 1073741824 bytes (1 GiB) and keeps retainedFileCountLimit files.
            Log.Logger = serilog
                    .MinimumLevel.ControlledBy(DefaultLevelSwitch)
                    .MinimumLevel.Override("Microsoft", MicrosoftLevelSwitch)
                    .MinimumLevel.Override("Microsoft.Hosting.Lifetime", MicrosoftLevelSwitch)
                    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .WriteTo.SignalR(_logHub)
                    .WriteTo.File(settings.LoggingFilePath, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, rollingInterval: RollingInterval.Day, retainedFileCountLimit: retainedFileCountLimit)
                    .Enrich.FromLogContext()
                    .CreateLogger();
            _logger?.LogDebug("Configured logging.");
        }

        /// <summary>
        /// Shared by every instance and by the logger built in Configure.
        /// </summary>
        public static Serilog.Core.LoggingLevelSwitch DefaultLevelSwitch { get; set; }
        public static Serilog.Core.LoggingLevelSwitch MicrosoftLevelSwitch { get; set; }
    }
}
