/*
 * Describes a JSON Schema for tool input: an "object" type, named properties that default to type
 * "string", and a list of required property names.
 */
using System.Text.Json.Serialization;

namespace PowerShellUniversal.Intelligence.Tools;

public class InputSchema
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "object";

    [JsonPropertyName("properties")]
    public Dictionary<string, InputSchemaProperty> Properties { get; set; } = new();

    [JsonPropertyName("required")]
    public List<string> Required { get; set; } = new();
}

public class InputSchemaProperty
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "string";

    /// <summary>
    /// When null, Description is left out of the JSON entirely rather than written as null.
    /// </summary>
    [JsonPropertyName("description")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Description { get; set; }
}
