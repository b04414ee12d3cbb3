/*
 * Serializable record of an issued application token: its value, owning identity, role, lifecycle
 * dates, revocation state and permissions, with DataMember orders fixing the data contract
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class AppToken : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Token { get; set; }

        /// <summary>
        /// Starts as an empty Identity, so a newly constructed token never has a null Identity
        /// until something assigns one.
        /// </summary>
        [DataMember(Order = 3)]
        public Identity Identity { get; set; } = new Identity();

        [DataMember(Order = 4)]
        public bool Revoked { get; set; }

        [DataMember(Order = 5)]
        public string Role { get; set; }

        [DataMember(Order = 6)]
        public DateTime Created { get; set; }

        [DataMember(Order = 7)]
        public DateTime Expiration { get; set; }

        [DataMember(Order = 8)]
        public DateTime RevokedDate { get; set; }

        [DataMember(Order = 9)]
        public Identity CreatedBy { get; set; }

        [DataMember(Order = 10)]
        public string Description { get; set; }

        /// <summary>
        /// Nullable, unlike the other dates, so a token that was never used can carry no value at
        /// all.
        /// </summary>
        [DataMember(Order = 11)]
        public DateTime? LastUsed { get; set; }

        /// <summary>
        /// NotMapped keeps this list out of database mapping, while DataMember still includes it
        /// when the token is serialized.
        /// </summary>
        [DataMember(Order = 12)]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public List<string> Permissions { get; set; }
    }
}
