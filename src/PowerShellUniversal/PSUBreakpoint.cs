/*
 * Data contract for one debugger action aimed at a runspace in a process on a given computer, with
 * its command and output text.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[DataContract]
public class PSUBreakpoint : IModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }
    [DataMember(Order = 2)]
    public int ProcessId { get; set; }
    [DataMember(Order = 3)]
    public int RunspaceId { get; set; }
    [DataMember(Order = 4)]
    public string? Computer { get; set; }
    [DataMember(Order = 5)]
    public DebugActionType DebugActionType { get; set; }
    [DataMember(Order = 6)]
    public string? Command { get; set; }

    [DataMember(Order = 7)]
    public string? Output { get; set; }

    [DataMember(Order = 8)]
    public string? Identifier { get; set; }

    public override string ToString()
    {
        // For example, Id 3, computer web1, process 1200 and runspace 5 give "3 - web1 - 1200 - 5
        // - " followed by the action type name and the command.
        return $"{Id} - {Computer} - {ProcessId} - {RunspaceId} - {DebugActionType} - {Command}";
    }
}
