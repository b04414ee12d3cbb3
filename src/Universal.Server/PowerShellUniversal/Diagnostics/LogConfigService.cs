/*
 * Builds the Serilog logging pipeline from the LoggingTarget rows in the database plus a fixed
 * system log. Configure reads every row and turns each recognised type into a sub-logger. That
 * sub-logger filters events by their Scope, Feature and Resource properties and writes to one
 * sink. It then adds a system log sub-logger that writes to the console, a daily rolling file and,
 * when a hub context was injected, SignalR. The finished logger is handed to
 * DelegateLogEventSink.Instance through SetInner.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Services;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Sinks.Network;
using Serilog.Sinks.File;
using Serilog.Formatting.Json;
using Serilog.Formatting.Display;
using Serilog.Sinks.Http;
using Serilog.Sinks.SignalR.Core.Extensions;
using Serilog.Sinks.SignalR.Core.Interfaces;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace PowerShellUniversal.Diagnostics
{
    [Service(typeof(ILogConfigService), ServiceLifetime.Transient, false)]
    public class LogConfigService : ILogConfigService
    {
        private IDatabase _database;
        private INodeNameService _nodeNameService;
        private IConfiguration _configuration;
        // The live system log (SystemLogHub) receives what the system log file receives.
        private IHubContext<UniversalAutomation.SystemLogHub, ISerilogHub> _logHub;

        /// <summary>
        /// logHub defaults to null so the class can be built where no SignalR hub context is
        /// registered; Configure then leaves out the SignalR sink.
        /// </summary>
        public LogConfigService(IDatabase database, INodeNameService nodeNameService, IConfiguration configuration, IHubContext<UniversalAutomation.SystemLogHub, ISerilogHub> logHub = null)
        {
            _database = database;
            _nodeNameService = nodeNameService;
            _configuration = configuration;
            _logHub = logHub;
        }

        public void Configure()
        {
            // One pair of enrichers is shared by every target sub-logger built below, and the
            // database case receives the same array.
            var enrichers = new ILogEventEnricher[] {new NodeNameEnricher(_nodeNameService), new GuidEnricher()};
            var config = new LoggerConfiguration();
            
            // Rows are materialised up front with ToArray. A type that matches no case, including
            // a null Type, adds no sink and is skipped without error. Each lambda captures its own
            // target, since the foreach variable is fresh per iteration.
            foreach (var target in _database.GetTable<LoggingTarget>().ToArray())
            {
                switch (target.Type?.ToLower())
                {
                    case "file":
                        var retentionPeriod = target.Properties.GetValue("RetentionPeriod");

                        // A missing or non-numeric RetentionPeriod falls back to 30; with daily
                        // rolling, a value of 7 keeps the seven newest files.
                        if (!int.TryParse(retentionPeriod, out var retention))
                        {
                            retention = 30;
                        }
                        
                        // A target without a Format property uses a template that prints the
                        // Feature and Resource properties next to the level.
                        var customFormat = target.Properties.GetValue("Format") ?? "[{Timestamp:HH:mm:ss} {Level:u3}][{Feature}][{Resource}] {Message:lj}{NewLine}{Exception}";
                        var path = target.GetFilePath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

                        // Matching.WithProperty only matches events that carry the property as a
                        // string. An event without Scope, Feature or Resource therefore never
                        // reaches this sink, even when the target leaves Feature or Resource null;
                        // a null there only lets any value pass. Level names parse
                        // case-insensitively, so "warning" gives Warning, and an unknown name
                        // throws, stopping Configure. The same filter and enricher chain repeats
                        // in the cases below.
                        config = config.WriteTo.Logger(lc => lc
                            .Exclude()
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Scope", p => p.EqualsIgnoreCase(target.Scope)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Feature", p => target.Feature == null || p.EqualsIgnoreCase(target.Feature)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Resource", p => target.Resource == null || p.EqualsIgnoreCase(target.Resource)))
                            .Enrich.With(enrichers)
                            .Enrich.FromLogContext()
                            .WriteTo.File(path, outputTemplate: customFormat, retainedFileCountLimit: retention,
                                rollingInterval: RollingInterval.Day,
                                restrictedToMinimumLevel: Enum.Parse<LogEventLevel>(target.Level, true)
                            )
                        );
                        break;
                    // Events that pass the filters are handed to the target's script block at the
                    // target's level.
                    case "powershell":
                        config = config.WriteTo.Logger(lc => lc
                            .Exclude()
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Scope", p => p.EqualsIgnoreCase(target.Scope)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Feature", p => target.Feature == null || p.EqualsIgnoreCase(target.Feature)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Resource", p => target.Resource == null || p.EqualsIgnoreCase(target.Resource)))
                            .Enrich.With(enrichers)
                            .Enrich.FromLogContext()
                            .WriteTo.PowerShellSink(target.ScriptBlock!, null,
                                Enum.Parse<LogEventLevel>(target.Level, true)
                            )
                       );
                        break;
                    case "database":
                        // The database layer builds this sink itself and returns the extended
                        // configuration, so the result is reassigned like the other cases.
                        config = _database.Logging.ConfigureLogging(config, target, enrichers);
                        break;
                    // hostName and port come from the target properties; a missing or non-numeric
                    // port makes int.Parse throw, which stops the whole Configure call.
                    case "tcp":
                        config = config.WriteTo.Logger(lc => lc
                            .Exclude()
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Scope", p => p.EqualsIgnoreCase(target.Scope)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Feature", p => target.Feature == null || p.EqualsIgnoreCase(target.Feature)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Resource", p => target.Resource == null || p.EqualsIgnoreCase(target.Resource)))
                            .Enrich.With(enrichers)
                            .Enrich.FromLogContext()
                            .WriteTo.TCPSink(target.Properties.GetValue("hostName")!, int.Parse(target.Properties.GetValue("port")!),
                                restrictedToMinimumLevel: Enum.Parse<LogEventLevel>(target.Level, true)
                               )
                       );
                        break;
                    // Same as tcp but over UDP, with the same property names and parse rules.
                    case "udp":
                        config = config.WriteTo.Logger(lc => lc
                            .Exclude()
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Scope", p => p.EqualsIgnoreCase(target.Scope)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Feature", p => target.Feature == null || p.EqualsIgnoreCase(target.Feature)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Resource", p => target.Resource == null || p.EqualsIgnoreCase(target.Resource)))
                            .Enrich.With(enrichers)
                            .Enrich.FromLogContext()
                            .WriteTo.UDPSink(target.Properties.GetValue("hostName")!, int.Parse(target.Properties.GetValue("port")!),
                                restrictedToMinimumLevel: Enum.Parse<LogEventLevel>(target.Level, true)
                            )
                        );
                        break;
                    // Events are sent to the Url property in batches of up to 1000, with no queue
                    // byte limit passed.
                    case "http":
                        config = config.WriteTo.Logger(lc => lc
                            .Exclude()
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Scope", p => p.EqualsIgnoreCase(target.Scope)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Feature", p => target.Feature == null || p.EqualsIgnoreCase(target.Feature)))
                            .Filter.ByIncludingOnly(Matching.WithProperty<string>("Resource", p => target.Resource == null || p.EqualsIgnoreCase(target.Resource)))
                            .Enrich.With(enrichers)
                            .Enrich.FromLogContext()
                            .WriteTo.Http(target.Properties.GetValue("Url"),
                                queueLimitBytes: null,
                                logEventsInBatchLimit: 1000,
                                restrictedToMinimumLevel: Enum.Parse<LogEventLevel>(target.Level, true))
                            );
                        break;
                }

            }
            
            // SystemLogPath from configuration overrides the default under the common application
            // data folder; %VAR% references in it are expanded when the file sink is created
            // below.
            var systemLogPath = _configuration["SystemLogPath"];
            if (systemLogPath.IsNullOrEmpty())
            {
                systemLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", "Logs", "System", "systemLog.txt");
            }
            // Level precedence is the first Settings row's LogLevel, then the SystemLogLevel
            // configuration key, then Information; with no settings row and no key the result is
            // Information.
            var logLevel = _database.Settings.FirstOrDefault()?.LogLevel ?? _configuration["SystemLogLevel"] ?? "Information";
            var minSystemLogLevel = Enum.Parse<LogEventLevel>(logLevel, true);
                
            // Configures the system log sub-logger. Filters on a Serilog LoggerConfiguration apply
            // to the whole sub-logger whatever their position. The EntityFrameworkCore command
            // exclusion therefore also covers the console and SignalR output.
            void ApplySystemLogTarget(LoggerConfiguration lc)
            {
                // The comparison is ordinal, so only the exact string "true" disables the console;
                // "True" or "1" leave it on.
                if (_configuration["Logging:DisableConsole"] != "true")
                {
                    lc = lc
                        .FilterByConfiguredCategoryLogLevels(_configuration, minSystemLogLevel)
                        .Exclude()
                        .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}");
                }

                lc.Filter.ByExcluding(Matching.WithProperty<string>("SourceContext", p => p.StartsWith("Microsoft.EntityFrameworkCore.Database.Command")));

                // fileSizeLimitBytes 1073741824 is 1 GiB (1024 × 1024 × 1024); with daily rolling,
                // 30 retained files keep about a month of system log.
                lc = lc.FilterByConfiguredCategoryLogLevels(_configuration, minSystemLogLevel)
                    .Exclude()
                    .WriteTo.File(Environment.ExpandEnvironmentVariables(systemLogPath), 
                        outputTemplate:"{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}][{SourceContext}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1073741824,
                        rollingInterval: RollingInterval.Day,
                        retainedFileCountLimit: 30);
                // Without an injected hub context the system log goes only to the console and
                // file.
                if (_logHub != null)
                {
                    lc.WriteTo.SignalR(_logHub);
                }
            }
            
            // Serilog's root minimum defaults to Information; raising it to Verbose lets Debug and
            // Verbose events reach sub-loggers whose own levels allow them.
            config = config
                .WriteTo.Logger(ApplySystemLogTarget)
                .MinimumLevel.Is(LogEventLevel.Verbose);

            // Each call builds a new logger from the current rows and settings and hands it to
            // SetInner, so target changes take effect when Configure runs again. FromLogContext at
            // the root adds ambient context properties to every event.
            DelegateLogEventSink.Instance.SetInner(
                config
                    .Enrich.FromLogContext()
                    .CreateLogger()
                );
        }
    }
}
