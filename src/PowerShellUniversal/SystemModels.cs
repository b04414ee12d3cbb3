/*
 * Data contracts describing child processes and the runspaces inside them. A process record holds
 * its id, name, arguments, user, memory, CPU, description, environment, type, computer and start
 * time; a runspace record holds its id, availability and state as strings, and the owning process
 * id.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using UniversalAutomation;

namespace PowerShellUniversal;

[DataContract]
public class ChildProcess: IModel
{
    /// <summary>
    /// Order starts at 0 here, while ChildRunspace starts at 1.
    /// </summary>
    [DataMember(Order = 0)]
    public long Id { get; set; }

    [DataMember(Order = 1)]
    public int ProcessId { get; set; }

    [DataMember(Order = 2)]
    public string ProcessName { get; set; }

    [DataMember(Order = 3)]
    public string ProcessArgs { get; set; }

    [DataMember(Order = 4)]
    public string ProcessUser { get; set; }

    [DataMember(Order = 5)]
    public long Memory { get; set; }

    [DataMember(Order = 6)]
    public int Cpu { get; set; }

    [DataMember(Order = 7)]
    public string Description { get; set; }

    [DataMember(Order = 8)]
    public string Environment { get; set; }

    [DataMember(Order = 9)]
    public ProcessType Type { get; set; }

    [DataMember(Order = 10)]
    public long VirtualMemory { get; set; }

    [DataMember(Order = 11)]
    public string Computer { get; set; }

    [DataMember(Order = 12)]
    public DateTime StartTime { get; set; }

    public override bool Equals(object obj)
    {
        // Equality compares Id alone, so two snapshots of the same record with different memory or
        // CPU readings are equal.
        return obj is ChildProcess p && Id == p.Id;
    }
}

[DataContract]
public class ChildRunspace: IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    public long RunspaceId { get; set; }

    [DataMember(Order = 3)]
    public string Availability { get; set; }

    [DataMember(Order = 4)]
    public string State { get; set; }

    /// <summary>
    /// ProcessId is long here, while ChildProcess.ProcessId is int.
    /// </summary>
    [DataMember(Order = 5)]
    public long ProcessId { get; set; }

    [DataMember(Order = 6)]
    public string Name { get; set; }
}
