using System.Text.Json;

namespace PowerShellUniversal.Intelligence.Tools;

/// <summary>
/// The JSON schema of a script-backed tool's arguments: one property per script parameter (typed
/// by its display type, described by its help text; required ones listed), plus the reserved
/// "__waitTimeoutSeconds" argument that sets how long the call waits for the tool's job.
/// </summary>
public static class AiToolJsonSchemaBuilder
{
    public const string WaitTimeoutArgumentName = "__waitTimeoutSeconds";

    public static JsonElement Create(List<ScriptParameter> parameters, int defaultWaitTimeoutSeconds)
    {
        var schema = new InputSchema();
        foreach (var parameter in parameters.Where(m => !string.IsNullOrWhiteSpace(m.Name)))
        {
            if (schema.Properties.ContainsKey(parameter.Name))
                continue;
            schema.Properties[parameter.Name] = new InputSchemaProperty
            {
                Type = GetJsonType(parameter.DisplayType),
                Description = string.IsNullOrWhiteSpace(parameter.HelpText) ? null : parameter.HelpText
            };
            if (parameter.Required)
                schema.Required.Add(parameter.Name);
        }

        var wait = defaultWaitTimeoutSeconds <= 0 ? 30 : Math.Min(defaultWaitTimeoutSeconds, 600);
        schema.Properties[WaitTimeoutArgumentName] = new InputSchemaProperty
        {
            Type = "integer",
            Description = $"Seconds to wait for the tool's job to finish (default {wait}, at most 600)."
        };
        return JsonSerializer.SerializeToElement(schema);
    }

    private static string GetJsonType(ParameterType type) => type switch
    {
        ParameterType.Integer => "integer",
        ParameterType.Boolean => "boolean",
        ParameterType.StringArray or ParameterType.MultiSelect => "array",
        _ => "string"
    };
}
