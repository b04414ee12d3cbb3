/*
 * A Terminal configuration holds a name, description, environment, credential name, allowed roles,
 * history and idle-timeout settings, and the module and command it came from. It overrides neither
 * Equals nor GetHashCode, so two Terminal objects compare by reference. Roles gives an unmapped
 * IEnumerable view over Role and copies any sequence assigned to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUTerminal")]
    [DataContract]
    [ModelDescription("An interactive PowerShell terminal accessible through the browser, with optional role-based access and execution environment selection.")]
    public class Terminal : IConfigurationNameModel, IDescriptionModel, IEnvironmental
    {
        [SerializerHint("Name")]
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [SerializerHint("Description")]
        [DataMember(Order = 2)]
        public string Description { get; set; }

        [SerializerHint("Environment")]
        [DataMember(Order = 3)]
        public string Environment { get; set; }

        [SerializerHint("Credential")]
        [DataMember(Order = 4)]
        public string Credential { get; set; }

        [SerializerHint("Role")]
        [DataMember(Order = 5)]
        public IList<string> Role { get; set; }

        [NotMapped]
        public IEnumerable<string> Roles
        {
            get
            {
                // Returns the Role list itself rather than a copy.
                return Role;
            }
            set
            {
                // Null clears Role. Any other sequence is copied into a new List, so the caller's
                // collection stays separate.
                Role = value == null ? null : new List<string>(value);
            }
        }

        [SerializerHint("KeepHistory", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 6)]
        public bool KeepHistory { get; set; }

        /// <summary>
        /// The value 5 is passed only to the hint attribute. The property itself starts at 0 when a
        /// Terminal is constructed.
        /// </summary>
        [SerializerHint("IdleTimeout", 5)]
        [DataMember(Order = 7)]
        public int IdleTimeout { get; set; }

        [DataMember(Order = 8)]
        public long Id { get; set; }

        [DataMember(Order = 9)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 10)]
        public string Module { get; set; }

        [DataMember(Order = 11)]
        public string SourceModule { get; set; }

        [DataMember(Order = 12)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 13)]
        public string Command { get; set; }
    }
}
