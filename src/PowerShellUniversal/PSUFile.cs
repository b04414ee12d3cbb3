/*
 * Stores a named file's raw bytes as a model and data contract, with references to a JobParameter
 * and a JobPipelineOutput that are null unless assigned.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class PSUFile : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string FileName { get; set; }

        [DataMember(Order = 3)]
        public byte[] Content { get; set; }

        [DataMember(Order = 4)]
        public JobParameter JobParameter { get; set; }

        [DataMember(Order = 5)]
        public JobPipelineOutput JobPipelineOutput { get; set; }
    }
}
