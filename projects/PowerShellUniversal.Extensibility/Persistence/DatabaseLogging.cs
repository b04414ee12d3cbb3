using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// Log target "database" of the EF providers: the events of the target's scope, feature and
/// resource are written to the LogEntry table of the provider's context.
/// </summary>
public class DatabaseLogging<TContext> : IDatabaseLogging where TContext : PSUDataContext
{
    private readonly IServiceProvider _serviceProvider;

    public DatabaseLogging(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    private TContext CreateContext() => _serviceProvider.GetRequiredService<IDbContextFactory<TContext>>().CreateDbContext();

    public LoggerConfiguration ConfigureLogging(LoggerConfiguration loggerConfiguration, LoggingTarget target, IEnumerable<ILogEventEnricher> enrichers)
    {
        // The sink writes through contexts of its own, built without the application's logging,
        // so its writes are not logged again.
        string connectionString;
        using (var context = CreateContext())
        {
            connectionString = context.Database.GetConnectionString();
        }

        var minimumLevel = Enum.Parse<LogEventLevel>(target.Level, true);
        return loggerConfiguration.WriteTo.Logger(lc => lc.MinimumLevel.Is(minimumLevel)
            .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty<string>("Scope", p => p == target.Scope || (target.Scope == "System" && p == null)))
            .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty<string>("Feature", p => target.Feature == null || p == target.Feature))
            .Filter.ByIncludingOnly(Serilog.Filters.Matching.WithProperty<string>("Resource", p => target.Resource == null || p == target.Resource))
            .Enrich.With(enrichers.ToArray()).Enrich.FromLogContext()
            .WriteTo.Sink(new LogEntrySink(connectionString), minimumLevel));
    }

    public async Task TruncateAsync()
    {
        await using var context = CreateContext();
        await context.LogEntry.ExecuteDeleteAsync();
    }

    public async Task TruncateAsync(DateTime groomDate)
    {
        await using var context = CreateContext();
        await context.LogEntry.Where(m => m.TimeStamp < groomDate).ExecuteDeleteAsync();
    }

    private sealed class LogEntrySink(string connectionString) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var properties = new StringWriter();
            new JsonValueFormatter().Format(new StructureValue(logEvent.Properties.Select(p => new LogEventProperty(p.Key, p.Value))), properties);

            // The provider contexts take their connection string in the constructor.
            using var context = (TContext)Activator.CreateInstance(typeof(TContext), connectionString);
            context.LogEntry.Add(new LogEntry
            {
                EntryId = Property(logEvent, "EntryId"),
                TimeStamp = logEvent.Timestamp.UtcDateTime,
                Message = logEvent.RenderMessage(),
                MessageTemplate = logEvent.MessageTemplate.Text,
                Level = logEvent.Level.ToString(),
                Exception = logEvent.Exception?.ToString(),
                Scope = Property(logEvent, "Scope"),
                Feature = Property(logEvent, "Feature"),
                Resource = Property(logEvent, "Resource"),
                NodeName = Property(logEvent, "NodeName"),
                Properties = properties.ToString()
            });
            context.SaveChanges();
        }

        private static string Property(LogEvent logEvent, string name)
        {
            return logEvent.Properties.TryGetValue(name, out var value) && value is ScalarValue { Value: { } scalar } ? scalar.ToString() : null;
        }
    }
}
