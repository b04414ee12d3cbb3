using System;
using System.Linq;

namespace PowerShellUniversal
{
    /// <summary>
    /// One cache entry. Roles limits who may read it; RolesHash holds the same roles upper-cased so
    /// queries can match them without regard to case. Expiration is absolute; SlidingExpiration
    /// moves it forward on each read.
    /// </summary>
    public class DataItem : IModel
    {
        private string[] _roles;

        public long Id { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// The value serialized as text; may be encrypted.
        /// </summary>
        public string Value { get; set; }

        public string Identity { get; set; }

        public string Role { get; set; }

        public string[] Roles
        {
            get => _roles;
            set
            {
                _roles = value;
                RolesHash = value?.Where(role => role != null).Select(role => role.ToUpperInvariant()).ToArray();
            }
        }

        public string[] RolesHash { get; set; }

        /// <summary>
        /// The node the entry belongs to when it is not shared.
        /// </summary>
        public Computer Computer { get; set; }

        public DateTimeOffset Created { get; set; }

        public DateTimeOffset Updated { get; set; }

        public DateTimeOffset? LastRead { get; set; }

        public DateTimeOffset? Expiration { get; set; }

        public TimeSpan? SlidingExpiration { get; set; }

        public TimeSpan? AbsoluteExpirationRelativeToNow { get; set; }

        /// <summary>
        /// Persistent entries are kept in the database; others live only in memory.
        /// </summary>
        public bool Persistent { get; set; }

        /// <summary>
        /// The size of Value in bytes.
        /// </summary>
        public long Size { get; set; }
    }
}
