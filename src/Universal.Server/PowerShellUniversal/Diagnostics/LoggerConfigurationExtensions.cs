/*
 * Reads per-category minimum levels from the "Logging:LogLevel" configuration section and applies
 * them to a Serilog configuration in one of two ways. The "Default" key and any value that is not
 * a recognized level name are skipped. ApplyConfiguredCategoryLogLevels sets one global minimum
 * and registers each category as a Serilog override. FilterByConfiguredCategoryLogLevels instead
 * adds a filter that checks every event against the most specific category matching its
 * SourceContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;

namespace PowerShellUniversal.Diagnostics;

public static class LoggerConfigurationExtensions
{
    public static LoggerConfiguration ApplyConfiguredCategoryLogLevels(
        this LoggerConfiguration loggerConfiguration,
        IConfiguration configuration,
        LogEventLevel defaultLevel)
    {
        var categoryLevels = GetCategoryLevels(configuration);

        // The global minimum is set before the overrides, so categories without an entry fall back
        // to defaultLevel.
        loggerConfiguration.MinimumLevel.Is(defaultLevel);

        foreach (var (category, level) in categoryLevels)
        {
            loggerConfiguration.MinimumLevel.Override(category, level);
        }

        return loggerConfiguration;
    }

    public static LoggerConfiguration FilterByConfiguredCategoryLogLevels(
        this LoggerConfiguration loggerConfiguration,
        IConfiguration configuration,
        LogEventLevel defaultLevel)
    {
        var categoryLevels = GetCategoryLevels(configuration);

        // Each event passes only when its level reaches the minimum found for its source, so a
        // category set to Debug keeps Debug events that a stricter default would drop.
        return loggerConfiguration.Filter.ByIncludingOnly(logEvent =>
            logEvent.Level >= GetMinimumLevel(logEvent, categoryLevels, defaultLevel));
    }

    private static Dictionary<string, LogEventLevel> GetCategoryLevels(IConfiguration configuration)
    {
        var categoryLevels = new Dictionary<string, LogEventLevel>(StringComparer.Ordinal);

        foreach (var section in configuration.GetSection("Logging:LogLevel").GetChildren())
        {
            if (section.Key.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Values that cannot be parsed are dropped, so a bad entry falls back to whatever
            // broader category or default applies.
            if (TryParseLogLevel(section.Value, out var logLevel))
            {
                categoryLevels[section.Key] = logLevel;
            }
        }

        return categoryLevels;
    }

    private static LogEventLevel GetMinimumLevel(
        LogEvent logEvent,
        IReadOnlyDictionary<string, LogEventLevel> categoryLevels,
        LogEventLevel defaultLevel)
    {
        // Events without a string SourceContext, for example those not logged through a typed
        // logger, use the default level.
        if (!logEvent.Properties.TryGetValue("SourceContext", out var sourceContextValue)
            || sourceContextValue is not ScalarValue { Value: string sourceContext })
        {
            return defaultLevel;
        }

        // Longer keys are tried first so the most specific category wins: with "App" at Warning
        // and "App.Db" at Debug, the source "App.Db.Query" matches "App.Db" and gets Debug. The
        // added "." keeps "App" from matching "Application".
        foreach (var (category, level) in categoryLevels.OrderByDescending(x => x.Key.Length))
        {
            if (sourceContext.Equals(category, StringComparison.Ordinal)
                || sourceContext.StartsWith(category + ".", StringComparison.Ordinal))
            {
                return level;
            }
        }

        return defaultLevel;
    }

    private static bool TryParseLogLevel(string? value, out LogEventLevel level)
    {
        // Matching ignores case and surrounding spaces, and accepts both Microsoft names (trace,
        // critical) and Serilog names (verbose, fatal); null, blank or other text returns false.
        switch (value?.Trim().ToLowerInvariant())
        {
            case "trace":
            case "verbose":
                level = LogEventLevel.Verbose;
                return true;
            case "debug":
                level = LogEventLevel.Debug;
                return true;
            case "information":
                level = LogEventLevel.Information;
                return true;
            case "warning":
                level = LogEventLevel.Warning;
                return true;
            case "error":
                level = LogEventLevel.Error;
                return true;
            case "fatal":
            case "critical":
                level = LogEventLevel.Fatal;
                return true;
            default:
                level = LogEventLevel.Verbose;
                return false;
        }
    }
}
