using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Represents a grouped set of configuration changes pending or previously synchronized.
    /// </summary>
    [DataContract]
    public class ConfigurationChangeGroup : IModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for this group.
        /// </summary>
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the external key used to identify a conflicting change group.
        /// </summary>
        [DataMember(Order = 2)]
        public string GroupKey { get; set; }

        /// <summary>
        /// Gets or sets the human friendly name derived from the configuration file grouping.
        /// </summary>
        [DataMember(Order = 3)]
        public string GroupName { get; set; }

        /// <summary>
        /// Gets or sets the logical resource type for the group.
        /// </summary>
        [DataMember(Order = 4)]
        public string ResourceType { get; set; }

        /// <summary>
        /// Gets or sets the resource types affected by the grouped configuration files.
        /// </summary>
        [DataMember(Order = 9)]
        public List<string> AffectedResourceTypes { get; set; } = new List<string>();

        /// <summary>
        /// Gets or sets the timestamp when the group was first detected.
        /// </summary>
        [DataMember(Order = 5)]
        public DateTime FirstDetected { get; set; }

        /// <summary>
        /// Gets or sets the timestamp for the most recent change contributing to this group.
        /// </summary>
        [DataMember(Order = 6)]
        public DateTime LastDetected { get; set; }

        /// <summary>
        /// Gets or sets the number of individual change records rolled up into this group.
        /// </summary>
        [DataMember(Order = 7)]
        public int ChangeCount { get; set; }

        /// <summary>
        /// Gets or sets the number of files contributing to this group.
        /// </summary>
        [DataMember(Order = 8)]
        public int FileCount { get; set; }

        /// <summary>
        /// Gets or sets the source of the change that created or last updated the group.
        /// </summary>
        [DataMember(Order = 10)]
        public ConfigurationChangeSource Source { get; set; }

        /// <summary>
        /// Gets or sets the representative file paths for this group.
        /// </summary>
        [DataMember(Order = 11)]
        public List<string> Paths { get; set; } = new List<string>();

        /// <summary>
        /// Convenience display value containing the first three representative paths.
        /// </summary>
        public string PathSummary => string.Join(", ", Paths.Take(3));

        /// <summary>
        /// Convenience display value containing the affected resource types.
        /// </summary>
        public string AffectedResourceSummary => string.Join(", ", AffectedResourceTypes.Distinct(StringComparer.OrdinalIgnoreCase));
    }
}
