using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// A portal page made of widget instances (Component). Avalonia pages keep their layout in
    /// XAML and their code in PowerShell, either inline or in the files named by XamlPath and
    /// PowerShellPath.
    /// </summary>
    [DataContract, SerializerHint("New-PSUPortalPage")]
    [ModelDescription("A portal page for end users, made of widgets, shown to authenticated users in the given roles.")]
    public class PortalPage : IConfigurationNameModel, ITaggable
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 4), SerializerHint("Type")]
        public PortalContentType Type { get; set; }

        [DataMember(Order = 5), SerializerHint("Widget")]
        public IList<PortalComponentInstance> Component { get; set; } = new List<PortalComponentInstance>();

        [DataMember(Order = 6), SerializerHint("Authenticated", typeof(SwitchParameter))]
        public bool Authenticated { get; set; }

        [DataMember(Order = 7), SerializerHint("Role")]
        public IList<string> Role { get; set; }

        [DataMember(Order = 8)]
        public IList<string> Tags { get; set; }

        [DataMember(Order = 9)]
        public List<string> AvailableInBranch { get; set; }

        [DataMember(Order = 10)]
        public string XamlContent { get; set; }

        [DataMember(Order = 11)]
        public string XamlPath { get; set; }

        [DataMember(Order = 12)]
        public string PowerShellContent { get; set; }

        [DataMember(Order = 13)]
        public string PowerShellPath { get; set; }

        [DataMember(Order = 14)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 15)]
        public string Module { get; set; }

        [DataMember(Order = 16)]
        public string Command { get; set; }

        [DataMember(Order = 17)]
        public string SourceModule { get; set; }

        [DataMember(Order = 18)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Pages are equal by Name, ignoring case; a null Name equals no page.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PortalPage page && page.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
