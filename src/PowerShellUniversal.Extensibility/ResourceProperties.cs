/*
 * Metadata for a resource: display text, menu flags, access controls and fields; FriendlyNameField
 * defaults to name.
 */
using System.Collections.Generic;

namespace PowerShellUniversal.Extensibility;

public class ResourceProperties
{
    public string Category { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    public string Name { get; set; }
    public string Icon { get; set; }
    public bool DisplayInMenu { get; set; }
    public bool ReadOnly { get; set; }
    public string FriendlyNameField { get; set; } = "name";
    /// <summary>
    /// A public field, not a property; the ResourceFeature constructor adds the default role
    /// entries.
    /// </summary>
    public List<AccessControl> AccessControls = new List<AccessControl>();
    public List<ResourceField> Fields { get; set; } = new List<ResourceField>();
}
