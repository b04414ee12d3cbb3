using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// A portal widget definition. Its Properties describe the settings each placed instance
    /// fills in. The body is Razor, or XAML with PowerShell for Avalonia widgets, inline or in the
    /// files named by the *Path members.
    /// </summary>
    [DataContract, SerializerHint("New-PSUPortalComponent")]
    [ModelDescription("A portal widget that can be placed on portal pages, with the properties each placement sets.")]
    public class PortalComponent : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 4), SerializerHint("Title")]
        public string Title { get; set; }

        [DataMember(Order = 5), SerializerHint("Type")]
        public PortalContentType Type { get; set; }

        [DataMember(Order = 6)]
        public int Width { get; set; }

        [DataMember(Order = 7)]
        public int Height { get; set; }

        [DataMember(Order = 8)]
        public IList<PortalComponentProperty> Properties { get; set; } = new List<PortalComponentProperty>();

        [DataMember(Order = 9), SerializerHint("AvailableInBranch")]
        public List<string> AvailableInBranch { get; set; }

        [DataMember(Order = 10)]
        public string RazorContent { get; set; }

        [DataMember(Order = 11)]
        public string RazorPath { get; set; }

        [DataMember(Order = 12)]
        public string XamlContent { get; set; }

        [DataMember(Order = 13)]
        public string XamlPath { get; set; }

        [DataMember(Order = 14)]
        public string PowerShellContent { get; set; }

        [DataMember(Order = 15)]
        public string PowerShellPath { get; set; }

        [DataMember(Order = 16)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 17)]
        public string Module { get; set; }

        [DataMember(Order = 18)]
        public string Command { get; set; }

        [DataMember(Order = 19)]
        public string SourceModule { get; set; }

        [DataMember(Order = 20)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Widgets are equal by Name, ignoring case; a null Name equals no widget.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PortalComponent component && component.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }

    /// <summary>
    /// One widget placed on a page: which widget (Name), where it sits on the grid and the
    /// property values set for this placement.
    /// </summary>
    [DataContract]
    public class PortalComponentInstance : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public int Row { get; set; }

        [DataMember(Order = 4)]
        public int Column { get; set; }

        [DataMember(Order = 5)]
        public int Width { get; set; }

        [DataMember(Order = 6)]
        public int Height { get; set; }

        [DataMember(Order = 7)]
        public int Offset { get; set; }

        /// <summary>
        /// The module file that defines the widget, for widgets that come from a module.
        /// </summary>
        [DataMember(Order = 8)]
        public string ModulePath { get; set; }

        [DataMember(Order = 9)]
        public IList<PortalComponentProperty> Properties { get; set; } = new List<PortalComponentProperty>();
    }

    /// <summary>
    /// A widget property: its name, type name (such as "string" or "PowerShellUniversal.Script"),
    /// help text, whether it must be set, its default and, on an instance, its value.
    /// </summary>
    [DataContract]
    public class PortalComponentProperty : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Type { get; set; }

        [DataMember(Order = 4)]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        public string Value { get; set; }

        [DataMember(Order = 6)]
        public string DefaultValue { get; set; }

        [DataMember(Order = 7)]
        public bool Required { get; set; }
    }

    /// <summary>
    /// An item listed in the portal, such as a script, API, page or tag, with the link that opens
    /// it. Tag names the kind of item.
    /// </summary>
    public class PortalResource
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public string Link { get; set; }

        public string Icon { get; set; }

        public string Tag { get; set; }

        public bool NewWindow { get; set; }

        public IEnumerable<string> Roles { get; set; }

        public IEnumerable<string> Tags { get; set; }
    }
}
