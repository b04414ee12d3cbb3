/*
 * Data shapes for health reporting. HealthCheck is a serializable record whose DataMember Order
 * values fix its wire layout. HealthActivityCount holds counts of API requests, session starts and
 * app events, tied to a minute timestamp, a writer id and a node name. HealthCheckQuery carries
 * name, excluded-name and computer arrays for selecting checks.
 */
using System;
using System.Management.Automation;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Carries no DataContract attribute, unlike HealthCheck, and NodeName starts as an empty
    /// string rather than null.
    /// </summary>
    public sealed class HealthActivityCount : IModel
    {
        public long Id { get; set; }
        public DateTime MinuteUtc { get; set; }
        public Guid WriterId { get; set; }
        public string NodeName { get; set; } = string.Empty;
        public long ApiRequests { get; set; }
        public long SessionStarts { get; set; }
        public long AppEvents { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }

    [DataContract]
    public class HealthCheck : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public DateTime TimeStamp { get; set; }
        [DataMember(Order = 3)]
        public string Name { get; set; }
        [DataMember(Order = 4)]
        public HealthCheckLevel Status { get; set; }
        [DataMember(Order = 5)]
        public string Message { get; set; }
        [DataMember(Order = 6)]
        public string Computer { get; set; }
        [DataMember(Order = 7)]
        public bool Current { get; set; }
    }

    public class HealthCheckQuery
    {
        /// <summary>
        /// All three arrays stay null until assigned.
        /// </summary>
        public string[] Name { get;set; }
        public string[] ExcludeName { get;set; }
        public string[] Computer { get;set; }
    }
}
