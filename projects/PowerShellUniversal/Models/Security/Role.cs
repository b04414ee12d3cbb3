using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace PowerShellUniversal
{
    /// <summary>
    /// A role is granted by its policy script, or by a claim type and value when the role is a
    /// claim role. Permissions hold "resource/access" identifiers and ChildRoles names the roles a
    /// member of this role also gets.
    /// </summary>
    [DataContract, SerializerHint("New-PSURole")]
    [ModelDescription("A role that grants permissions to identities by a policy script or by a claim.")]
    public class Role : IConfigurationNameModel
    {
        /// <summary>
        /// The roles every server has (seeded as built in), whose permissions are restored when
        /// they are found empty.
        /// </summary>
        public static readonly IReadOnlyList<string> BuiltInRoles = new[] { "Administrator", "Operator", "Reader", "Execute" };

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 4), SerializerHint("Policy", typeof(ScriptBlock))]
        public string Policy { get; set; }

        [DataMember(Order = 5), SerializerHint("ClaimType")]
        public string ClaimType { get; set; }

        [DataMember(Order = 6), SerializerHint("ClaimValue")]
        public string ClaimValue { get; set; }

        [DataMember(Order = 7), SerializerHint("DefaultRoute")]
        public string DefaultRoute { get; set; }

        [DataMember(Order = 8), SerializerHint("Disabled", typeof(SwitchParameter))]
        public bool Disabled { get; set; }

        [DataMember(Order = 9), SerializerHint("Priority", 0)]
        public int Priority { get; set; }

        [DataMember(Order = 10), SerializerHint("Roles")]
        public List<string> ChildRoles { get; set; }

        [DataMember(Order = 11), SerializerHint("Permissions")]
        public List<string> Permissions { get; set; } = new List<string>();

        /// <summary>
        /// Built-in roles are created by the server and cannot be renamed.
        /// </summary>
        [DataMember(Order = 12)]
        public bool BuiltIn { get; set; }

        [DataMember(Order = 13)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 14)]
        public string Module { get; set; }

        [DataMember(Order = 15)]
        public string Command { get; set; }

        [DataMember(Order = 16)]
        public string SourceModule { get; set; }

        [DataMember(Order = 17)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Unmapped alias over ChildRoles; writes copy the input and keep null as null.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public IEnumerable<string> ChildRole
        {
            get => ChildRoles;
            set => ChildRoles = value?.ToList();
        }

        /// <summary>
        /// Roles are equal by Name, ignoring case; a null Name equals no role.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Role role && role.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
