/*
 * Data-contract model for a child process: a record Id, the OS process id, name, arguments and
 * user, memory and CPU figures, environment, process type, computer and start time.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ChildProcess : IModel
    {
        /// <summary>
        /// Order starts at 0 here, while the other members go on from 1 upward.
        /// </summary>
        [DataMember(Order =0)]
        public long Id { get; set; }

        [DataMember(Order=1)]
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
        public UniversalAutomation.ProcessType Type { get; set; }

        [DataMember(Order = 10)]
        public long VirtualMemory { get; set; }

        [DataMember(Order = 11)]
        public string Computer { get; set; }

        [DataMember(Order = 12)]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Two instances are equal only when the argument is a ChildProcess with the same Id. Every
        /// other field, ProcessId included, is ignored, and null or any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var process = obj as ChildProcess;
            return process != null &&
                   Id == process.Id;
        }
    }
}
