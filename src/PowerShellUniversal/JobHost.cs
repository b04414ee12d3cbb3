/*
 * Two serializable messages. JobProgress carries activity, operation, percent, seconds-remaining
 * and status text, and JobWriteHost carries a host message with an output type, data and a newline
 * flag.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobProgress
    {
        [DataMember(Order = 1)]
        public string Activity { get; set; }
        [DataMember(Order = 2)]
        public string CurrentOperation { get; set; }
        [DataMember(Order = 3)]
        public int PercentComplete { get; set; }
        [DataMember(Order = 4)]
        public int SecondsRemaining { get; set; }
        [DataMember(Order = 5)]
        public string StatusDescription { get; set; }
    }

    [DataContract]
    public class JobWriteHost
    {
        /// <summary>
        /// Starts empty rather than null, unlike Data.
        /// </summary>
        [DataMember(Order = 1)]
        public string Message { get; set; } = string.Empty;
        [DataMember(Order = 2)]
        public JobOutputType Type { get; set; }
        [DataMember(Order = 3)]
        public string Data { get; set; }
        [DataMember(Order = 4)]
        public bool NewLine { get; set; }
    }
}
