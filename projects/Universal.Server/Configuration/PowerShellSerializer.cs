using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;
using UniversalAutomation.Services;

namespace UniversalAutomation;

/// <summary>
/// Reads and writes the repository's configuration scripts. Reading runs a script in a runspace
/// that imports the Universal module in configuration mode ($PSUConfiguration set), where the
/// New-PSU* cmdlets only output the models they describe, and collects the models of type T.
/// Writing turns models back into calls of the cmdlets their [SerializerHint] attributes name.
/// </summary>
public class PowerShellSerializer<T> : IPowerShellSerializer<T>
{
    private readonly IServiceProvider _services;

    public PowerShellSerializer(IServiceProvider services)
    {
        _services = services;
    }

    public string Serialize(IEnumerable<T> model) => PowerShellSerializer.SerializeItems(model.Cast<object>());

    public string SerializeForRepositoryComparison(IEnumerable<T> model) => Serialize(model);

    public Task SerializeToFileAsync(IEnumerable<T> model)
    {
        var script = _services.GetServices<IConfigurationScript>().FirstOrDefault(m => m.Type == typeof(T) && !string.IsNullOrEmpty(m.FileName))
            ?? throw new InvalidOperationException($"No configuration file holds {typeof(T).Name}.");
        var repository = _services.GetRequiredService<IConfigurationService>().RepositoryDirectory;
        return ExportToFileAsync(model, Path.Combine(repository, ".universal", script.FileName));
    }

    /// <summary>
    /// Rewrites the file from the models. Items that came from the file's read-only header and
    /// footer regions (#region PSUHeader / PSUFooter) are kept as the file has them.
    /// </summary>
    public async Task ExportToFileAsync(IEnumerable<T> model, string fileName)
    {
        var existing = File.Exists(fileName) ? await File.ReadAllTextAsync(fileName) : string.Empty;
        var text = new StringBuilder();
        var header = PowerShellSerializer.GetRegion(existing, "PSUHeader");
        if (header != null)
        {
            text.AppendLine(header);
        }

        text.Append(Serialize(model));
        var footer = PowerShellSerializer.GetRegion(existing, "PSUFooter");
        if (footer != null)
        {
            text.AppendLine(footer);
        }

        await PowerShellSerializer.WriteConfigurationFileAsync(_services, fileName, text.ToString());
    }

    public ConfigurationResult<T> Deserialize(string script, string rootPath, bool notifyOnError = true, Runspace runspace = null, Func<bool> isCurrent = null, Func<Action, bool> tryCommit = null, bool failOnErrors = false)
    {
        var ownRunspace = runspace == null;
        runspace ??= GetRunspace(rootPath);
        try
        {
            using var shell = PowerShell.Create();
            shell.Runspace = runspace;
            if (!string.IsNullOrEmpty(rootPath))
            {
                shell.AddCommand("Set-Location").AddParameter("LiteralPath", rootPath).AddStatement();
            }

            // A file runs as a script file, so the cmdlets can tell its read-only regions; other
            // text runs as a script block.
            var path = File.Exists(script) ? Path.GetFullPath(script) : null;
            if (path != null)
            {
                shell.AddCommand(path);
            }
            else
            {
                shell.AddScript(script);
            }

            var output = shell.Invoke();
            var items = output.Select(m => m?.BaseObject).OfType<T>().ToArray();
            var errors = shell.Streams.Error.ToArray();

            if (isCurrent != null && !isCurrent())
            {
                return new ConfigurationResult<T> { Superseded = true };
            }

            if (errors.Length > 0 && failOnErrors)
            {
                return Failed(path ?? script, string.Join(Environment.NewLine, errors.Select(m => m.ToString())), notifyOnError);
            }

            var result = new ConfigurationResult<T>(items);
            if (tryCommit != null && !tryCommit(() => { }))
            {
                result.Superseded = true;
            }

            return result;
        }
        catch (Exception ex) when (ex is RuntimeException or InvalidOperationException or IOException)
        {
            return Failed(script, ex.Message, notifyOnError);
        }
        finally
        {
            if (ownRunspace)
            {
                runspace.Dispose();
            }
        }
    }

    public ConfigurationResult<T> Deserialize(string script, Runspace runspace, bool notifyOnError = true)
    {
        return Deserialize(script, null, notifyOnError, runspace);
    }

    public string SerializeHashtable(object obj, int depth = 0) => PowerShellSerializer.SerializeHashtable(obj, depth);

    public Runspace GetRunspace(string rootPath) => PowerShellSerializer.CreateRunspace(_services, rootPath);

    private ConfigurationResult<T> Failed(string script, string error, bool notify)
    {
        _services.GetService<ILogger<PowerShellSerializer<T>>>()?.LogWarning("Failed to read {Script}: {Error}", script, error);
        if (notify)
        {
            _services.GetService<INotificationService>()?.ConfigurationError(Path.GetFileName(script), error, null);
        }

        return new ConfigurationResult<T>(error);
    }
}

/// <summary>
/// The serializer for any model type: writes the whole table of T to its configuration file.
/// </summary>
[Service(typeof(IPowerShellSerializer), Microsoft.Extensions.DependencyInjection.ServiceLifetime.Transient)]
public class PowerShellSerializer : IPowerShellSerializer
{
    private readonly IServiceProvider _services;

    public PowerShellSerializer(IServiceProvider services)
    {
        _services = services;
    }

    public Task SerializeToFileAsync<T>(IEnumerable<T> model)
    {
        return _services.GetRequiredService<IPowerShellSerializer<T>>().SerializeToFileAsync(model);
    }

    public Task SerializeToFileAsync<T, TSelector>(IEnumerable<T> model, Func<T, TSelector> sort)
    {
        return SerializeToFileAsync(model.OrderBy(sort));
    }

    public Task SerializeToFileAsync<T>() where T : IModel
    {
        return SerializeToFileAsync(_services.GetRequiredService<IDatabase>().GetTable<T>().ToArray());
    }

    public Task SerializeToFileAsync<T, TSelector>(Func<T, TSelector> sort) where T : IModel
    {
        return SerializeToFileAsync(_services.GetRequiredService<IDatabase>().GetTable<T>().ToArray(), sort);
    }

    /// <summary>
    /// The Universal module beside the server binaries.
    /// </summary>
    public static string ModulePath => Path.Combine(AppContext.BaseDirectory, "Modules", "Universal", "Universal.psd1");

    internal static Runspace CreateRunspace(IServiceProvider services, string rootPath)
    {
        var state = InitialSessionState.CreateDefault2();
        if (OperatingSystem.IsWindows())
        {
            state.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
        }

        state.ImportPSModule(ModulePath);
        var database = services.GetService<IDatabase>();
        state.Variables.Add(new SessionStateVariableEntry("PSUConfiguration", true, "The server reads configuration scripts."));
        state.Variables.Add(new SessionStateVariableEntry(BuiltInVariables.Database, database, "The server's database."));
        state.Variables.Add(new SessionStateVariableEntry("RepositoryPath", rootPath, "The repository folder."));
        // New-PSUWorkflow/New-PSUWorkflowActivity build their definitions with the server's own services.
        state.Variables.Add(new SessionStateVariableEntry("ServiceProvider", services, "The server's services."));
        // Script paths stay relative to the script folder, as the server stores them.
        var scriptBase = database?.GetTable<Settings>().FirstOrDefault()?.ScriptBaseFolder ?? string.Empty;
        state.Variables.Add(new SessionStateVariableEntry(BuiltInVariables.ScriptBaseFolder, scriptBase, "The script folder."));
        var runspace = RunspaceFactory.CreateRunspace(state);
        runspace.Open();
        return runspace;
    }

    internal static async Task WriteConfigurationFileAsync(IServiceProvider services, string fileName, string text)
    {
        var watcher = services.GetService<IConfigurationSystemWatcher>();
        // The watcher skips the change event of this write.
        watcher?.CheckSum(fileName, text);
        await text.WriteToFileAsync(fileName);
    }

    /// <summary>
    /// The lines of a "#region name" ... "#endregion" block of the text, or null.
    /// </summary>
    internal static string GetRegion(string text, string name)
    {
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var start = Array.FindIndex(lines, m => m.Trim().Equals("#region " + name, StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            return null;
        }

        var end = Array.FindIndex(lines, start, m => m.Trim().StartsWith("#endregion", StringComparison.OrdinalIgnoreCase));
        return end < 0 ? null : string.Join(Environment.NewLine, lines[start..(end + 1)]);
    }

    internal static string SerializeItems(IEnumerable<object> items)
    {
        var text = new StringBuilder();
        foreach (var item in items)
        {
            // Items of read-only regions and of modules are not the file's own.
            if (item is IConfigurationModel { ReadOnly: true } || item is IConfigurationModel model && !string.IsNullOrEmpty(model.Module))
            {
                continue;
            }

            var hint = item.GetType().GetCustomAttribute<SerializerHintAttribute>();
            var parameters = GetParameters(item).ToList();
            if (hint?.Splat == true)
            {
                text.AppendLine("$Parameters = @{");
                foreach (var (name, value) in parameters)
                {
                    text.AppendLine($"    {name} = {(value ?? "$true")}");
                }

                text.AppendLine("}");
                text.AppendLine($"{hint.Name} @Parameters");
            }
            else
            {
                text.AppendLine(SerializeCommand(item));
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// One cmdlet call, e.g. New-PSUTag -Name 'nightly' -Color 'red'.
    /// </summary>
    internal static string SerializeCommand(object item)
    {
        var command = item.GetType().GetCustomAttribute<SerializerHintAttribute>()?.Name
            ?? throw new InvalidOperationException($"{item.GetType().Name} names no cmdlet to write it with.");
        var text = new StringBuilder(command);
        foreach (var (name, value) in GetParameters(item))
        {
            text.Append(" -").Append(name);
            if (value != null)
            {
                text.Append(' ').Append(value);
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// The parameter name and value text of each [SerializerHint] property that holds more than
    /// the cmdlet's default. A switch has no value text.
    /// </summary>
    private static IEnumerable<(string Name, string Value)> GetParameters(object item)
    {
        var variable = item as Variable;
        foreach (var property in item.GetType().GetProperties())
        {
            var hint = property.GetCustomAttribute<SerializerHintAttribute>();
            if (hint?.Name == null || property.GetCustomAttribute<SerializerIgnoreAttribute>() != null)
            {
                continue;
            }

            var value = property.GetValue(item);
            if (hint.Type == typeof(VariableValue) && variable != null && (variable.Database || !string.IsNullOrEmpty(variable.Vault)))
            {
                // A secret's value lives in its vault, a database variable's in the database.
                continue;
            }

            // A nullable enum is left out only when null: its first value (e.g. ObjectType Script) is a value.
            if (hint.DefaultValue != null ? ConfigurationValues.ValueEquals(value, hint.DefaultValue) : value == null || Nullable.GetUnderlyingType(property.PropertyType)?.IsEnum != true && ConfigurationValues.IsEmpty(value))
            {
                continue;
            }

            if (hint.Type == typeof(SwitchParameter))
            {
                if (value is true)
                {
                    yield return (hint.Name, null);
                }

                continue;
            }

            if (hint.Type == typeof(ScriptBlock))
            {
                yield return (hint.Name, "{" + value + "}");
                continue;
            }

            if (hint.Name == "Parameters" && value is IEnumerable<ScheduleParameter> parameters)
            {
                // New-PSUSchedule's and New-PSUTrigger's -Parameters take each name with its value; the
                // cmdlet builds the parameter list again.
                var values = parameters.GroupBy(m => m.Name).ToDictionary(m => m.Key, m => m.Last().Value is { } text ? PSSerializer.Deserialize(text) : null);
                if (item is Schedule or Trigger)
                {
                    yield return (hint.Name, SerializeHashtable(values, 1));
                    continue;
                }

                // The desktop items' cmdlets take the script's parameters as parameters of their own.
                foreach (var (name, parameterValue) in values)
                {
                    yield return (name, SerializeValue(parameterValue, 1));
                }

                continue;
            }

            if (hint.DontEscapeString && value is string raw)
            {
                yield return (hint.Name, raw);
                continue;
            }

            if (hint.SerializationType == SerializationType.Hashtable)
            {
                yield return (hint.Name, SerializeHashtable(value, 1));
                continue;
            }

            yield return (hint.Name, SerializeValue(value, 1));
        }
    }

    private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";

    internal static string SerializeValue(object value, int depth)
    {
        switch (value)
        {
            case null:
                return "$null";
            case string s:
                return Quote(s);
            case bool b:
                return b ? "$true" : "$false";
            case Enum e:
                return Quote(e.ToString());
            case DateTime d:
                return Quote(d.ToString("o", CultureInfo.InvariantCulture));
            case TimeSpan t:
                return Quote(t.ToString("c", CultureInfo.InvariantCulture));
            case IFormattable f when value.GetType().IsPrimitive || value is decimal:
                return f.ToString(null, CultureInfo.InvariantCulture);
            case UniversalDashboard.Models.Endpoint endpoint:
                return "{" + endpoint.ScriptBlock + "}";
            case IDictionary:
                return SerializeHashtable(value, depth);
            case PSObject { BaseObject: PSCustomObject } custom:
                return SerializeHashtable(custom.Properties.ToDictionary(m => m.Name, m => m.Value), depth);
            case PSObject wrapped:
                // A deserialized enum is its number under the enum's type names; its text is the name.
                return wrapped.TypeNames.Contains("Deserialized.System.Enum") ? Quote(wrapped.ToString()) : SerializeValue(wrapped.BaseObject, depth);
            case IEnumerable items:
                return "@(" + string.Join(", ", items.Cast<object>().Select(m => SerializeValue(m, depth + 1))) + ")";
        }

        if (value.GetType().GetCustomAttribute<SerializerHintAttribute>() != null)
        {
            return "(" + SerializeCommand(value) + ")";
        }

        return SerializeHashtable(value, depth);
    }

    /// <summary>
    /// A hashtable literal of a dictionary, or of an object's public properties.
    /// </summary>
    public static string SerializeHashtable(object obj, int depth = 0)
    {
        if (obj == null)
        {
            return "$null";
        }

        IEnumerable<(string Key, object Value)> entries = obj is IDictionary dictionary
            ? dictionary.Keys.Cast<object>().Select(key => (key.ToString(), dictionary[key]))
            : obj.GetType().GetProperties().Where(m => m.GetIndexParameters().Length == 0).Select(m => (m.Name, m.GetValue(obj)));
        var indent = new string(' ', 4 * (depth + 1));
        var text = new StringBuilder("@{");
        text.AppendLine();
        foreach (var (key, value) in entries)
        {
            text.Append(indent).Append(Quote(key)).Append(" = ").AppendLine(SerializeValue(value, depth + 1));
        }

        text.Append(new string(' ', 4 * depth)).Append('}');
        return text.ToString();
    }
}
