/*
 * Carries one agent log entry as an ordered data contract. When built with new, Message starts as
 * an empty string and TimeStamp as the current UTC time, so an entry created without them still
 * has both. Source, Feature, Resource, Scope, Properties and ClientId start null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Serilog.Events;

namespace PowerShellUniversal
{
    [DataContract]
    public class AgentLogMessage : IModel
    {
        [DataMember( Order = 1)]
        public long Id { get; set; }

        [DataMember( Order = 2)]
        public string Message { get; set; } = string.Empty;

        [DataMember( Order = 3)]
        public AgentLogLevel Level { get; set; }

        [DataMember( Order = 4)]
        public string Source { get; set; }

        [DataMember( Order = 5)]
        public bool Persist { get; set; }

        [DataMember( Order = 6)]
        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;

        [DataMember( Order = 7)]
        public string Feature { get; set; }

        [DataMember( Order = 8)]
        public string Resource { get; set; }

        [DataMember( Order = 9)]
        public string Scope { get; set; }
        
        [DataMember( Order = 10)]
        public List<KeyValue> Properties { get; set; }
        
        [DataMember( Order = 11)]
        public string ClientId { get; set; }
    }
}
