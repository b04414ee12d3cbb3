/*
 * Describes one form field of a resource; in ResourceFieldType, String and Boolean are aliases
 * equal to Input and Switch.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Extensibility;

public class ResourceField
{
    public string DisplayName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public ResourceFieldType Type { get; set; }
    public bool Required { get; set; }
    public bool DisplayInTable { get; set; }
    public string ResourceCategory { get; set; }
    public string ResourceType { get; set; }
    public bool MultiSelect { get; set; }
    /// <summary>
    /// Maps enum numeric values to labels; AddField fills in the missing ones.
    /// </summary>
    public Dictionary<int, string> EnumValues { get; set; } = new Dictionary<int, string>();
}

public enum ResourceFieldType
{
    Input,
    Switch,
    Resource,
    Date,
    Enum,
    Tags,
    String = 0,
    Boolean = 1
}
