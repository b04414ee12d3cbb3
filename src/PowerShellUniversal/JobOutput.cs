/*
 * Serializable output entry of a job, with a type, data, a timestamp and a section that defaults
 * to DefaultSection; ToString gives only Data.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobOutput : IModel
    {
        public const string DefaultSection = "Job Output";

        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public string Message { get; set; }
        [DataMember(Order = 3)]
        public JobOutputType Type { get; set; }
        [DataMember(Order = 4)]
        public string Data { get; set; }
        [DataMember(Order = 5)]
        public Job Job { get; set; }
        [DataMember(Order = 6)]
        public DateTime Timestamp { get;set; }
        [DataMember(Order = 7)]
        public string Section { get;set; } = DefaultSection;

        /// <summary>
        /// Not a DataMember, so only the Job object at Order 5 is serialized.
        /// </summary>
        public long JobId { get;set; }

        /// <summary>
        /// Returns null when Data is unset.
        /// </summary>
        public override string ToString()
        {
            return Data;
        }
    }
}
