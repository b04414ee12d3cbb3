/*
 * Fills a schedule or job parameter's typed value from a script parameter's default value
 * expression by running it as PowerShell on one runspace pool, opened when the service is built
 * and shared by every call until Dispose. Both SetDefaultValue overloads follow the same steps,
 * picking the value field by display type and, for select types, also filling allowed values
 * through the matching SetValidValues overload. Errors while evaluating a default are logged and
 * rethrown, while errors while listing allowed values are only logged.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerShellUniversal.Automation;

public class DefaultParameterValueService : IDisposable
{
    private readonly RunspacePool _runspacePool;
    private readonly ILogger _logger;

    public DefaultParameterValueService(ILogger<DefaultParameterValueService> logger)
    {
        _runspacePool = RunspaceFactory.CreateRunspacePool();
        _runspacePool.Open();
        _logger = logger;
    }

    public void SetDefaultValue(ScheduleParameter jobParameter, ScriptParameter scriptParameter)
    {
        var defaultValue = scriptParameter.DefaultValue;

        // An empty default leaves every field untouched except the boolean one, which gets false
        // so that field is set even without an expression.
        if (defaultValue.IsNullOrEmpty())
        {
            if (scriptParameter.DisplayType == ParameterType.Boolean)
            {
                jobParameter.BoolValue = false;
            }

            return;
        }


        using var ps = PowerShell.Create();

        ps.RunspacePool = _runspacePool;
        // The default is wrapped in a script block and run with the call operator, so the
        // expression's pipeline output is what Invoke returns.
        ps.AddScript("& $Args[0]");
        ps.AddArgument(ScriptBlock.Create(defaultValue));

        try
        {
            switch (scriptParameter.DisplayType)
            {
                case ParameterType.Boolean:
                    // FirstOrDefault takes the first output object; with no output the field gets
                    // the type's default, such as false, DateTime.MinValue, null or 0.
                    jobParameter.BoolValue = ps.Invoke<bool>().FirstOrDefault();
                    break;
                case ParameterType.DateTime:
                    jobParameter.DateValue = ps.Invoke<DateTime>().FirstOrDefault();
                    break;
                case ParameterType.String:
                    jobParameter.StringValue = ps.Invoke<string>().FirstOrDefault();
                    break;
                case ParameterType.MultiSelect:
                    SetValidValues(jobParameter, scriptParameter);

                    // Null outputs are dropped and the rest become strings from their base
                    // objects, so output 'a', $null, 3 gives ['a', '3'].
                    jobParameter.StringArrayValue = ps.Invoke().Where(value => value != null).Select(value => value.BaseObject?.ToString() ?? string.Empty).ToArray();
                    break;
                case ParameterType.Select:
                    // Select only gets its allowed values; the script is never invoked, so no
                    // default is written into a value field.
                    SetValidValues(jobParameter, scriptParameter);
                    break;

                case ParameterType.Integer:
                    jobParameter.IntegerValue = ps.Invoke<int>().FirstOrDefault();
                    break;
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting default value for parameter {name}", scriptParameter.Name);
            // The failure is rethrown after logging; fields already assigned before the error keep
            // their new values.
            throw;
        }
    }


    public void SetDefaultValue(JobParameter jobParameter, ScriptParameter scriptParameter)
    {
        var defaultValue = scriptParameter.DefaultValue;

        if (defaultValue.IsNullOrEmpty())
        {
            if (scriptParameter.DisplayType == ParameterType.Boolean)
            {
                jobParameter.BoolValue = false;
            }

            return;
        }


        using var ps = PowerShell.Create();

        ps.RunspacePool = _runspacePool;
        ps.AddScript("& $Args[0]");
        ps.AddArgument(ScriptBlock.Create(defaultValue));

        try
        {
            switch (scriptParameter.DisplayType)
            {
                case ParameterType.Boolean:
                    jobParameter.BoolValue = ps.Invoke<bool>().FirstOrDefault();
                    break;
                case ParameterType.DateTime:
                    jobParameter.DateValue = ps.Invoke<DateTime>().FirstOrDefault();
                    break;
                case ParameterType.String:
                    jobParameter.StringValue = ps.Invoke<string>().FirstOrDefault();
                    break;
                case ParameterType.MultiSelect:
                    SetValidValues(jobParameter, scriptParameter);

                    var values = ps.Invoke();
                    jobParameter.StringArrayValue = values.Where(value => value != null).Select(value => value.BaseObject?.ToString() ?? string.Empty).ToArray();

                    // When neither the script parameter nor its generator supplied allowed values,
                    // the computed defaults become the choices, so defaults 'x', 'y' give choices
                    // 'x', 'y'.
                    if (jobParameter.ValidValues?.Any() != true)
                    {
                        jobParameter.ValidValues = jobParameter.StringArrayValue;
                    }
                    break;
                case ParameterType.Select:
                    SetValidValues(jobParameter, scriptParameter);
                    break;

                case ParameterType.Integer:
                    jobParameter.IntegerValue = ps.Invoke<int>().FirstOrDefault();
                    break;
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting default value for parameter {name}", scriptParameter.Name);
            throw;
        }
    }

    private void SetValidValues(ScheduleParameter parameter, ScriptParameter scriptParameter)
    {
        // Without a generator type name, the static list from the script parameter is copied as
        // is.
        if (scriptParameter.IValidateSetValuesGenerator == null)
        {
            parameter.ValidValues = scriptParameter.ValidValues;
            return;
        }

        using var validValuesPs = PowerShell.Create();
        validValuesPs.RunspacePool = _runspacePool;
        // The script is the parameter's using text followed by the generator type name; it creates
        // that type and calls GetValidValues, taking each output as a string.
        validValuesPs.AddScript($"{scriptParameter.Using}[{scriptParameter.IValidateSetValuesGenerator}]::new().GetValidValues()");

        try
        {
            parameter.ValidValues = validValuesPs.Invoke<string>().ToArray();
        }
        catch (Exception ex)
        {
            // A failure here is logged but not rethrown, so ValidValues keeps whatever it held
            // before the call.
            _logger.LogError(ex, "Error generating valid values for parameter {ParameterName}", scriptParameter.Name);
        }

        if (validValuesPs.HadErrors)
        {
            // Non-terminating errors do not make Invoke throw, so the first one on the error
            // stream is logged here.
            _logger.LogError(validValuesPs.Streams.Error.FirstOrDefault()?.ToString());
        }
    }

    private void SetValidValues(JobParameter parameter, ScriptParameter scriptParameter)
    {
        if (scriptParameter.IValidateSetValuesGenerator == null)
        {
            parameter.ValidValues = scriptParameter.ValidValues;
            return;
        }

        using var validValuesPs = PowerShell.Create();
        validValuesPs.RunspacePool = _runspacePool;
        validValuesPs.AddScript($"{scriptParameter.Using}[{scriptParameter.IValidateSetValuesGenerator}]::new().GetValidValues()");

        try
        {
            parameter.ValidValues = validValuesPs.Invoke<string>().ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating valid values for parameter {ParameterName}", scriptParameter.Name);
        }

        if (validValuesPs.HadErrors)
        {
            _logger.LogError(validValuesPs.Streams.Error.FirstOrDefault()?.ToString());
        }
    }

    public void Dispose()
    {
        _runspacePool.Dispose();
    }
}
