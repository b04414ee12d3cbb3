/*
 * Reports which process and runspace hit a breakpoint, as two ordered data contract members.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class BreakpointHit
    {
        [DataMember( Order = 1)]
        public int ProcessId { get; set; }
        [DataMember( Order = 2)]
        public int RunspaceId { get; set; }
    }
}
