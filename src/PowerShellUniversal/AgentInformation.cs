using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// ProcessId is a long here but an int on BreakpointHit, so copying it across needs an explicit
    /// narrowing cast.
    /// </summary>
    [DataContract]
    public class AgentInformation
    {
        /// <summary>
        /// The port the agent is running on
        /// </summary>
        [DataMember( Order = 1)]
        public int Port { get; set; }

        /// <summary>
        /// The agent type
        /// </summary>
        [DataMember( Order = 2)]
        public AgentType AgentType { get; set; }

        /// <summary>
        /// The agent process ID
        /// </summary>
        [DataMember( Order = 3)]
        public long ProcessId { get; set; }

        /// <summary>
        /// The agent runspace ID.
        /// </summary>
        [DataMember( Order = 4)]
        public int RunspaceId { get; set; }

        /// <summary>
        /// The agent job ID.
        /// </summary>
        [DataMember( Order = 5)]
        public long JobId { get; set; }
    }
}
