/*
 * One terminal history entry: the input, its output, when it ran and how long it took. It is
 * linked to the TerminalInstance it ran in, and that instance's equality depends only on its Id.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class TerminalHistory : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Input { get; set; }

        [DataMember(Order = 3)]
        public string Output { get; set; }

        [DataMember(Order = 4)]
        public DateTime Timestamp { get; set; }

        [DataMember(Order = 5)]
        public TimeSpan ExecutionTime { get; set; }

        [DataMember(Order = 6)]
        public TerminalInstance TerminalInstance { get; set; }
    }
}
