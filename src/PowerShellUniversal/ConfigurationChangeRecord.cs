/*
 * Holds one detected configuration file change with its hash, grouping keys, source and state. The
 * serialized members carry explicit order numbers, while the flags and summaries below them are
 * computed or runtime-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ConfigurationChangeRecord : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public DateTime Timestamp { get; set; }

        [DataMember(Order = 3)]
        public DateTime? ResolvedTime { get; set; }

        [DataMember(Order = 4)]
        public string Path { get; set; }

        [DataMember(Order = 5)]
        public string Sha { get; set; }

        [DataMember(Order = 6)]
        public string ResourceType { get; set; }

        [DataMember(Order = 7)]
        public string GroupKey { get; set; }

        [DataMember(Order = 8)]
        public string GroupName { get; set; }

        [DataMember(Order = 9)]
        public List<string> AffectedResourceTypes { get; set; } = new List<string>();

        [DataMember(Order = 10)]
        public ConfigurationChangeSource Source { get; set; }

        [DataMember(Order = 11)]
        public ConfigurationChangeState State { get; set; }

        /// <summary>
        /// CanReload and MatchAnySha carry no DataMember attribute, so the data contract leaves
        /// them out of serialization.
        /// </summary>
        public bool CanReload { get; set; }

        public bool MatchAnySha { get; set; }

        /// <summary>
        /// Joins distinct types ignoring case, keeping the first spelling seen, so ["Script",
        /// "script", "Endpoint"] yields "Script, Endpoint"; an empty list gives an empty string.
        /// </summary>
        public string AffectedResourceSummary => string.Join(", ", AffectedResourceTypes.Distinct(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Resolved and Ignored each test one state, while Completed below is true for any state
        /// other than Pending.
        /// </summary>
        public bool Resolved => State == ConfigurationChangeState.Resolved;

        public bool Ignored => State == ConfigurationChangeState.Ignored;

        /// <summary>
        /// Both Resolved and Ignored count as completed; only Pending does not.
        /// </summary>
        public bool Completed => State != ConfigurationChangeState.Pending;
    }
}
