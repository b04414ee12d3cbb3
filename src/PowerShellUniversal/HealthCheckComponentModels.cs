/*
 * An attribute giving a component a display name, description and optional icon, and a parameter
 * description listing name, type and allowed values.
 */
using System;
using System.Collections.Generic;

namespace PowerShellUniversal;

public class ComponentAttribute : Attribute
{
    public ComponentAttribute(string displayName, string icon, string description)
    {
        DisplayName = displayName;
        Icon = icon;
        Description = description;
    }

    /// <summary>
    /// This constructor leaves Icon at its empty-string default rather than null.
    /// </summary>
    public ComponentAttribute(string displayName, string description)
    {
        DisplayName = displayName;
        Description = description;
    }

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    public string Icon { get; set; } = string.Empty;
}

public class ComponentParameter
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public IEnumerable<string> ValidValues { get; set; } = [];
}
