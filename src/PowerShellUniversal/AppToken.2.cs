/*
 * Serializable record of an issued token, carrying its owner identity, role, creation and expiry
 * times, revocation state, description and last use. The DataMember orders fix the data-contract
 * field sequence, so Identity serializes third even though it is declared later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class AppToken : IModel
    {
        public AppToken()
        {
           
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Token { get; set; }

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

        /// <summary>
        /// Starts as an empty Identity rather than null, unlike CreatedBy.
        /// </summary>
        [DataMember(Order = 3)]
        public Identity Identity { get; set; } = new Identity();

        [DataMember(Order = 9)]
        public Identity CreatedBy { get; set; }

        [DataMember(Order = 10)]
        public string Description { get; set; }

        [DataMember(Order = 11)]
        public DateTime? LastUsed { get; set; }

        /// <summary>
        /// Serialized with the contract, but NotMapped keeps it out of database mapping, so it is
        /// not read from or written to the store.
        /// </summary>
        [DataMember(Order = 12)]
        [NotMapped]
        public List<string> Permissions { get; set; }
    }
}
