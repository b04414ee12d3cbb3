/*
 * Data contract for one server node, covering its heartbeat and status, gRPC port, maintenance,
 * deleted and read-only flags, Hangfire server id and worker counter, version, deployment details,
 * Git settings, type, edit mode and tags. A separate update request carries only a nullable
 * maintenance flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class Computer : IModel, INameModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public string Name { get; set; }
    [DataMember(Order = 3)]
    public DateTime HeartBeat { get; set; }
    [DataMember(Order = 4)]
    public ComputerStatus Status { get; set; }
    [DataMember(Order = 5)]
    public int GrpcPort { get; set; }
    [DataMember(Order = 6)]
    public string LoadingInfo { get; set; }
    [DataMember(Order = 7)]
    public bool Maintenance { get; set; }
    [DataMember(Order = 8)]
    public bool Deleted { get; set; }
    [DataMember(Order = 9)]
    public string LoginErrorMessage { get; set; }
    /// <summary>
    /// Each ComputerTag holds a Computer reference back to its owner, so a computer and its tags
    /// form a cycle that anything walking both must handle.
    /// </summary>
    [DataMember(Order = 10)]
    public List<ComputerTag> Tags { get; set; }

    [DataMember(Order = 11)]
    public string HangfireServerId { get; set; }
    [DataMember(Order = 12)]
    public int HangfireWorkerCounter { get; set; }
    [DataMember(Order = 13)]
    public string Version { get; set; }
    [DataMember(Order = 14)]
    public DateTime FileSyncTimestamp { get; set; }
    
    [DataMember(Order = 15)]
    public bool ReadOnly { get; set; }

    [DataMember(Order = 16)]
    public string DeploymentVersion { get; set; }

    [DataMember(Order = 17)]
    public string DeploymentName { get; set; }
    
    [DataMember(Order = 18)]
    public string? GitSettings { get; set; }
    
    [DataMember(Order = 19)]
    public string? GitBranch { get; set; }
    [DataMember(Order = 20)]
    public ComputerType Type { get; set; }
    [DataMember(Order = 21)]
    public string? GitSshKey { get; set; }

    [DataMember(Order = 22)]
    public EditMode EditMode { get; set; }

    /// <summary>
    /// DataItems has no DataMember attribute, so data contract serialization leaves it out.
    /// </summary>
    public List<DataItem> DataItems { get; set; }

    public override string ToString()
    {
        // Name has no initializer, so ToString can return null.
        return Name;
    }
}

public class ComputerUpdateRequest
{
    /// <summary>
    /// Nullable, so null can be told apart from an explicit false.
    /// </summary>
    public bool? Maintenance { get; set; }
}
