using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Asks to run a job again; the job is found by JobId or by its run id (a GUID as text).
    /// </summary>
    [DataContract]
    public class RetryJobRequest
    {
        [DataMember(Order = 1)]
        public long JobId { get; set; }

        [DataMember(Order = 2)]
        public string RunId { get; set; }
    }
}
