/*
 * Data contract for one cache entry. It carries a string key and value, expiration settings held
 * as strings, flags for persisting and encrypting, roles and a security context id, read, create
 * and update times, an id and a size. The DataMember Order values fix the order in which members
 * are serialized.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class CacheItem : IModel
    {
        [DataMember(Order = 1)]
        public string? Key { get; set; }
        [DataMember(Order = 2)]
        public string? Value { get; set; }
        /// <summary>
        /// The three expiration members are strings, not DateTime or TimeSpan, so any parsing into
        /// times happens in the code that reads them.
        /// </summary>
        [DataMember(Order = 3)]
        public string? AbsoluteExpiration { get; set; }
        [DataMember(Order = 4)]
        public string? AbsoluteExpirationRelativeToNow { get; set; }
        [DataMember(Order = 5)]
        public string? SlidingExpiration { get; set; }
        [DataMember(Order = 6)]
        public bool Persist { get; set; }
        [DataMember(Order = 7)]
        public string[]? Roles { get; set; }
        [DataMember(Order = 8)]
        public Guid SecurityContextId { get; set; }
        [DataMember(Order = 9)]
        public DateTime LastRead { get; set; }
        [DataMember(Order = 10)]
        public DateTime Created { get; set; }
        [DataMember(Order = 11)]
        public DateTime Updated { get; set; }
        [DataMember(Order = 12)]
        public bool Encrypt { get; set; }
        [DataMember(Order = 13)]
        public long Id { get; set; }
        [DataMember(Order = 14)]
        public long Size { get; set; }
    }
}
