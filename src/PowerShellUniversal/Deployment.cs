/*
 * Data contract for a versioned deployment record with name, version, description, date, storage,
 * pinned flag and repository, plus a separate entity holding the deployment's content bytes linked
 * to it by DeploymentId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class Deployment : IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public string Version { get; set; }
    [DataMember(Order = 3)]
    public string? Description { get; set; }
    [DataMember(Order = 4)]
    public DateTime Date { get; set; }

    [DataMember(Order = 5)]
    public DeploymentStorage Storage { get; set; }

    [DataMember(Order = 6)]
    public bool Pinned { get; set; }

    [DataMember(Order = 7)]
    public string Name { get; set; }

    [DataMember(Order = 8)]
    public string? Repository { get; set; }

    public override string ToString()
    {
        // For example, Name "web" and Version "1.2" give "web - 1.2".
        return $"{Name} - {Version}";
    }
}

[DataContract]
public class DeploymentContent : IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public byte[] Content { get; set; }

    /// <summary>
    /// DeploymentId and Deployment have no DataMember, so serialized content carries only Id and
    /// the bytes.
    /// </summary>
    public long DeploymentId { get; set; }
    public Deployment Deployment { get; set; }
}
