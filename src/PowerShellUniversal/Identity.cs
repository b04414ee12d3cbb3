/*
 * Serializable user record whose DataMember Order values set the wire sequence. Roles and
 * LocalAccount hold no state of their own. Roles reads and writes the comma-joined RoleName, and
 * LocalAccount reads and writes CredentialVault, so each pair changes together through these
 * accessors. ToString gives Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class Identity : IModel, INameModel
    {
        public Identity()
        {

        }

        public Identity(string name)
        {
            Name = name;
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public IdentitySource Source { get; set; }
        [DataMember(Order = 4)]
        public string RoleName { get; set; }
        /// <summary>
        /// Wire order follows the Order numbers, not declaration order. Password is 7, and
        /// DaldevelAccount is last at 18.
        /// </summary>
        [DataMember(Order = 7)]
        public string Password { get;set; }
        [DataMember(Order = 18)]
        public bool DaldevelAccount { get; set; }

        [DataMember(Order = 5)]
        public IEnumerable<string> Roles {
            // Splits RoleName on commas without trimming, so "admin, user" yields "admin" and "
            // user"; a null RoleName gives null.
            get => RoleName?.Split(',')?.ToList();
            // Distinct: gRPC reads RoleName (4) before Roles (5) and appends Roles to the list
            // RoleName already gave, which doubled the roles on every call.
            set => RoleName = value is null ? null : string.Join(",", value.Distinct());
        }
        [DataMember(Order = 6)]
        public string CredentialVault { get;set; }

        [DataMember(Order = 9)]
        public string OldPassword { get; set; }

        [DataMember(Order = 10)]
        public string Settings { get;set; }
        [DataMember(Order = 11)]
        public string Theme { get;set; }
        [DataMember(Order = 12)]
        public string[] JobColumns { get;set; }
        [DataMember(Order = 13)]
        public string[] JobStatuses { get;set; }
        [DataMember(Order = 14)]
        public DateTime? PasswordLastSet { get; set; }

        [DataMember(Order = 15)]
        public bool System { get;set; }

        [DataMember(Order = 16)]
        public string[] ExcludedScripts { get;set; }
        [DataMember(Order = 17)]
        public string[] SelectedScripts { get;set; }

        /// <summary>
        /// CredentialVault is Order 6 and this is 8, so a reader applying members in Order sets the
        /// vault first. True then keeps that vault, or writes "Database" only when it is null or
        /// empty, and false clears it.
        /// </summary>
        [DataMember(Order = 8)]
        public bool LocalAccount {
            get => CredentialVault.IsNotNullOrEmpty();
            set 
            {
                if(!value)
                {
                    CredentialVault = null;
                    return;
                }

                if(string.IsNullOrEmpty(CredentialVault))
                {
                    CredentialVault = "Database";
                }
            }
        }

        /// <summary>
        /// Returns null when Name is unset.
        /// </summary>
        public override string ToString() => Name;
    }
}
