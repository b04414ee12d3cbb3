/*
 * Serializable record of one log event: timestamp, message, level, source context, template,
 * exception text and properties as strings.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class LogEntry : IModel
    {
        [DataMember(Order = 1)]
        public string EntryId { get; set; }

        [DataMember(Order = 2)]
        public DateTime TimeStamp { get; set; }

        [DataMember(Order = 3)]
        public string Message { get; set; }

        [DataMember(Order = 4)]
        public string Level { get; set; }

        [DataMember(Order = 5)]
        public string Resource { get; set; }
        
        [DataMember(Order = 6)]
        public string Scope { get; set; }

        [DataMember(Order = 7)]
        public string Feature { get; set; }

        [DataMember(Order = 8)]
        public string NodeName { get; set; }

        [DataMember(Order = 9)]
        public string MessageTemplate { get; set; }

        [DataMember(Order = 10)]
        public string Exception { get; set; }                

        [DataMember(Order = 11)]
        public string Properties { get; set; }

        [DataMember(Order = 12)]
        public long LogId { get; set; }

        /// <summary>
        /// Id satisfies IModel but is NotMapped and outside the data contract, so it is neither
        /// stored by the mapping nor serialized. LogId is the numeric identifier that is
        /// serialized.
        /// </summary>
        [NotMapped]
        public long Id { get; set; }
    }
}
