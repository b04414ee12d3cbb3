/*
 * A Tag is a named label with color, font color, icon, description and a role list, plus fields
 * that record the module and command that defined it. Its identity is the name alone: Equals
 * compares Name ignoring case, and GetHashCode hashes Name with the same case-insensitive
 * comparer, so tags act as set or dictionary keys by name. Roles is an unmapped view over Role
 * that copies any sequence assigned to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUTag")]
    [DataContract]
    [ModelDescription("A named label that can be attached to scripts and endpoints for grouping, filtering, and role-based access control.")]
    public class Tag : IConfigurationNameModel, IDescriptionModel
    {
        /// <summary>
        /// Sets only Name, and every other property keeps its default.
        /// </summary>
        public Tag(string name)
        {
            Name = name;
        }

        public Tag() { }

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Name")]
        [DisplayName("Name")]
        [System.ComponentModel.DataAnnotations.Required]
        [DataMember(Order = 2)]
        public string Name { get; set; }

        [SerializerHint("Color")]
        [DisplayName("Color")]
        [DataMember(Order = 3)]
        public string Color { get; set; }

        [SerializerHint("Description")]
        [DisplayName("Description")]
        [DataMember(Order = 4)]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        public bool Editable { get; set; }

        [DataMember(Order = 6)]
        public bool ReadOnly { get; set; }

        [SerializerHint("FontColor")]
        [DataMember(Order = 7)]
        public string FontColor { get; set; }

        [SerializerHint("DisplayInPortal", typeof(System.Management.Automation.SwitchParameter))]
        [DataMember(Order = 8)]
        public bool DisplayInPortal { get; set; }


        [SerializerHint("Role")]
        [DataMember(Order = 9)]
        public IList<string> Role { get; set; }

        [NotMapped]
        public IEnumerable<string> Roles
        {
            get
            {
                // Returns the same list object held in Role, not a copy.
                return Role;
            }
            set
            {
                // A null assignment clears Role. Any other sequence is copied into a new List, so
                // later changes to the source do not reach Role.
                Role = value == null ? null : new List<string>(value);
            }
        }

        [DataMember(Order = 10)]
        public string Module { get; set; }

        [SerializerHint("Icon")]
        [DataMember(Order = 11)]
        public string Icon { get; set; }

        [DataMember(Order = 12)]
        public string SourceModule { get; set; }

        [DataMember(Order = 13)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 14)]
        public string Command { get; set; }

        public override string ToString()
        {
            // Returns null when Name is not set.
            return Name;
        }

        public override bool Equals(object obj)
        {
            // For example, tags named "Prod" and "PROD" are equal. When the other tag's Name is
            // null the result is false, even when a tag is compared with itself.
            return obj is Tag tag && tag?.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            // This uses the same case-insensitive comparer as Equals, so equal tags get equal
            // hashes, and a null Name hashes to 0.
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
