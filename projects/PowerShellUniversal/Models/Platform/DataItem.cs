using System;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// One cache entry. Roles limits who may read it; RolesHash holds the same roles upper-cased so
    /// queries can match them without regard to case. Expiration is absolute; SlidingExpiration
    /// moves it forward on each read.
    /// </summary>
    [DataContract]
    public class DataItem : IModel
    {
        private string[] _roles;

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Key { get; set; }

        /// <summary>
        /// The value serialized as text; may be encrypted.
        /// </summary>
        [DataMember(Order = 3)]
        public string Value { get; set; }

        [DataMember(Order = 4)]
        public string Identity { get; set; }

        [DataMember(Order = 5)]
        public string Role { get; set; }

        [DataMember(Order = 6)]
        public string[] Roles
        {
            get => _roles;
            set
            {
                _roles = value;
                RolesHash = value?.Where(role => role != null).Select(role => role.ToUpperInvariant()).ToArray();
            }
        }

        [DataMember(Order = 7)]
        public string[] RolesHash { get; set; }

        /// <summary>
        /// The node the entry belongs to when it is not shared.
        /// </summary>
        [DataMember(Order = 8)]
        public Computer Computer { get; set; }

        [DataMember(Order = 9)]
        public DateTimeOffset Created { get; set; }

        [DataMember(Order = 10)]
        public DateTimeOffset Updated { get; set; }

        [DataMember(Order = 11)]
        public DateTimeOffset? LastRead { get; set; }

        [DataMember(Order = 12)]
        public DateTimeOffset? Expiration { get; set; }

        [DataMember(Order = 13)]
        public TimeSpan? SlidingExpiration { get; set; }

        [DataMember(Order = 14)]
        public TimeSpan? AbsoluteExpirationRelativeToNow { get; set; }

        /// <summary>
        /// Persistent entries are kept in the database; others live only in memory.
        /// </summary>
        [DataMember(Order = 15)]
        public bool Persistent { get; set; }

        /// <summary>
        /// The size of Value in bytes.
        /// </summary>
        [DataMember(Order = 16)]
        public long Size { get; set; }
    }
}
