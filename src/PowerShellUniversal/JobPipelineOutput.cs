/*
 * Stores one pipeline output record of a job: its serialized Data, a JSON form, and an optional
 * file link. JobId is left outside the data contract.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class JobPipelineOutput : IModel
{    
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    public string Data { get; set; }

    [DataMember(Order = 3)]
    public string JsonData { get; set; }

    [DataMember(Order = 4)]
    public Job Job { get; set; }

    public long JobId { get; set; }

    [DataMember(Order = 5)]
    public PSUFile File { get; set; }

    [DataMember(Order = 6)]
    public long? FileId { get; set; }
}
