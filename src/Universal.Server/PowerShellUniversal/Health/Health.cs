using System;
using System.Collections;
using System.IO;
using System.Management.Automation;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Health;

public class MissingEnvironment : IHealthCheck
{
    public bool Windows => true;

    public bool Unix => true;

    public string Name => "Missing Environment";

    public string Description => "Checks if the executable defined for an environment exists.";

    public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
    {
        // The database is resolved inside a scope so that any scoped services are disposed when
        // the check returns.
        using var scope = serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<PowerShellUniversal.IDatabase>();
        // Only standalone environments are checked. The built-in ones, matched by name or path,
        // are excluded because they have no separate executable to find.
        var environments = database.GetTable<ExecutionEnvironment>().Query(m => m.Type == EnvironmentType.Custom && m.Name != "Integrated" && m.Path != "PowerShell 7" && m.Name != "PowerShell 7" && m.Name != "Windows PowerShell 5.1" && m.Path != "Universal.Agent");

        foreach (var environment in environments)
        {
            var environmentPath = environment.Path?.Trim();

            if (environmentPath is not null && Path.IsPathFullyQualified(environmentPath))
            {
                if (File.Exists(environmentPath))
                {
                    continue;
                }

                // The first failing environment ends the check, so later failures stay unreported
                // until this one is resolved.
                return new HealthCheck()
                {
                    Status = HealthCheckLevel.Error,
                    Message = $"The executable for the environment {environment.Name} does not exist at {environment.Path}."
                };
            }

            // A relative or bare name is looked up on disk and then on PATH. A null Path is
            // skipped, so that environment passes.
            if (environment.Path is not null && !ExistsOnPath(environment.Path))
            {
                return new HealthCheck()
                {
                    Status = HealthCheckLevel.Error,
                    Message = $"The executable for the environment {environment.Name} does not exist on the path."
                };
            }
        }

        return new HealthCheck()
        {
            Status = HealthCheckLevel.Ok,
            Message = "All environments have valid executables."
        };
    }

    private static bool ExistsOnPath(string fileName)
    {
        return GetFullPath(fileName) != null;
    }

    private static string? GetFullPath(string fileName)
    {
        fileName = fileName.Trim();

        // On Windows ".exe" is appended unless it is already there, so "pwsh" is looked up as
        // "pwsh.exe". On Unix the name is used unchanged.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows) &&
            !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName += ".exe";
        }

        // The name is tried against the current working directory before the PATH entries.
        if (File.Exists(fileName))
        {
            return Path.GetFullPath(fileName);
        }

        var values = Environment.GetEnvironmentVariable("PATH");

        // If PATH is unset there are no candidates and the result is null.
        foreach (var path in values?.Split(Path.PathSeparator) ?? Array.Empty<string>())
        {
            var fullPath = Path.Combine(path, fileName);
            if (File.Exists(fullPath))
            {
                return fullPath;
            }
        }
        return null;
    }

    public bool ShouldCheck(IServiceProvider serviceProvider)
    {
        return true;
    }
}

public class PsScriptAnalyzerCheck : IHealthCheck
{
    public bool Windows => true;

    public bool Unix => true;

    public string Name => "PSScriptAnalyzer";

    public string Description => "Checks if the PSScriptAnalyzer module is installed.";

    public HealthCheck Check(IServiceProvider serviceProvider, Hashtable options)
    {
        // A new PowerShell instance is created for each run. ListAvailable searches the module
        // path, so an installed module counts even when it is not loaded.
        using var analyzer = System.Management.Automation.PowerShell.Create();
        analyzer.AddCommand("Get-Module")
            .AddParameter("Name", "PSScriptAnalyzer")
            .AddParameter("ListAvailable");

        if (analyzer.Invoke().Count > 0)
        {
            return new HealthCheck()
            {
                Status = HealthCheckLevel.Ok,
                Message = "PSScriptAnalyzer module is installed."
            };
        }

        // A missing analyzer only limits editor features, so it reports a Warning rather than an
        // Error.
        return new HealthCheck()
        {
            Status = HealthCheckLevel.Warning,
            Message = "PSScriptAnalyzer module is not installed. You will have limited features in the editor."
        };
    }

    public bool ShouldCheck(IServiceProvider serviceProvider)
    {
        return true;
    }
}

/// <summary>
/// Holds the warning and error utilization percentages used by health checks.
/// </summary>
/// <param name="Warning">The utilization percentage above which the check reports a warning.</param>
/// <param name="Error">The utilization percentage above which the check reports an error.</param>
public readonly record struct UtilizationThresholds(double Warning, double Error)
{
    /// <summary>Name of the option used to override the warning threshold.</summary>
    public const string WarningThresholdOption = "WarningThreshold";

    /// <summary>Name of the option used to override the error threshold.</summary>
    public const string ErrorThresholdOption = "ErrorThreshold";

    /// <summary>Warning percentage used when no override is supplied.</summary>
    public const double DefaultWarning = 80.0;

    /// <summary>Error percentage used when no override is supplied.</summary>
    public const double DefaultError = 90.0;

    /// <summary>
    /// Gets the default thresholds (<see cref="DefaultWarning" /> / <see cref="DefaultError" />).
    /// </summary>
    public static UtilizationThresholds Default => new(DefaultWarning, DefaultError);

    /// <summary>
    /// Builds thresholds from the options supplied to a health check, falling back to the
    /// defaults when an option is missing or null.
    /// </summary>
    /// <param name="options">The health check options. May be <c>null</c>.</param>
    /// <returns>The resolved thresholds.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when a supplied threshold is not a valid percentage (0-100).
    /// </exception>
    public static UtilizationThresholds FromOptions(Hashtable? options)
    {
        // Each option is resolved on its own. A valid warning value with an invalid error value
        // still throws.
        return new UtilizationThresholds(
            ReadPercentage(options, WarningThresholdOption, DefaultWarning),
            ReadPercentage(options, ErrorThresholdOption, DefaultError));
    }

    /// <summary>
    /// Evaluates a utilization percentage against the thresholds.
    /// </summary>
    /// <param name="utilizationPercentage">The utilization percentage to evaluate.</param>
    /// <returns>
    /// <see cref="HealthCheckLevel.Error" /> when above <see cref="Error" />,
    /// <see cref="HealthCheckLevel.Warning" /> when above <see cref="Warning" />,
    /// otherwise <see cref="HealthCheckLevel.Ok" />.
    /// </returns>
    public HealthCheckLevel Evaluate(double utilizationPercentage)
    {
        // Error is tested first so that a value above both thresholds reports Error. Both
        // comparisons are strict. With the defaults 80/90, a value of 80 is Ok, 85 and 90 are
        // Warning, and 90.1 is Error.
        if (utilizationPercentage > Error)
        {
            return HealthCheckLevel.Error;
        }

        if (utilizationPercentage > Warning)
        {
            return HealthCheckLevel.Warning;
        }

        return HealthCheckLevel.Ok;
    }

    /// <summary>
    /// Reads a percentage option from the health check options, accepting option names case-insensitively
    /// and values that are numbers or numeric strings potentially wrapped in a PSObject.
    /// </summary>
    private static double ReadPercentage(Hashtable? options, string name, double defaultValue)
    {
        var value = FindOption(options, name);
        // PowerShell callers may pass values wrapped in a PSObject. The value is unwrapped before
        // the null and type tests so the real value is seen.
        if (value is PSObject psValue)
        {
            value = psValue.BaseObject;
        }

        if (value is null)
        {
            return defaultValue;
        }

        // The range is inclusive, so 0 and 100 are accepted. Nothing here requires Warning to be
        // at most Error.
        if (TryConvertToDouble(value, out var result) && result >= 0 && result <= 100)
        {
            return result;
        }

        // Any value that is not a number, or is out of range, throws instead of falling back to
        // the default.
        throw new ArgumentException($"The {name} option must be a number between 0 and 100. Value: '{value}'.", nameof(options));
    }

    /// <summary>
    /// Finds an option by name, preferring an exact match and falling back to a case-insensitive comparison.
    /// </summary>
    private static object? FindOption(Hashtable? options, string name)
    {
        if (options is null)
        {
            return null;
        }

        // An exact key wins. Only without one is a case-insensitive match taken, and if several
        // keys differ only by case, the first one enumerated is used.
        if (options.ContainsKey(name))
        {
            return options[name];
        }

        foreach (DictionaryEntry entry in options)
        {
            if (entry.Key is string key && key.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Converts a value to a double using invariant culture, handling numbers, booleans and numeric strings.
    /// </summary>
    private static bool TryConvertToDouble(object value, out double result)
    {
        switch (value)
        {
            // Booleans are rejected explicitly. Otherwise the IConvertible branch would turn true
            // into 1.
            case bool:
                result = 0;
                return false;
            case string text:
                // Invariant culture makes "85.5" parse the same on every host. A comma decimal
                // such as "85,5" fails.
                return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
            case IConvertible:
                // Conversion failures become a false result, so the caller reports them as an
                // ArgumentException.
                try
                {
                    result = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                    return true;
                }
                catch (FormatException)
                {
                    result = 0;
                    return false;
                }
                catch (InvalidCastException)
                {
                    result = 0;
                    return false;
                }
                catch (OverflowException)
                {
                    result = 0;
                    return false;
                }
            // Values of other types are converted through their invariant string form and then
            // parsed.
            default:
                return double.TryParse(
                    Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out result);
        }
    }
}
