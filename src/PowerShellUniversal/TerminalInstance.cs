/*
 * Describes a terminal session: terminal name, process id, port, identity, status, start and idle
 * times, and archived and pty flags. Equality and hashing use only Id, so two objects with the
 * same Id, for example 7, are equal whatever their other fields hold.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class TerminalInstance : IModel
    {
        [DataMember(Order = 1)]
        public string Terminal { get; set; }

        [DataMember(Order = 2)]
        public int ProcessId { get; set; }

        [DataMember(Order = 3)]
        public Identity Identity { get; set; }

        [DataMember(Order = 4)]
        public TerminalStatus Status { get; set; }

        [DataMember(Order = 5)]
        public DateTime IdleTime { get; set; }

        [DataMember(Order = 6)]
        public DateTime StartTime { get; set; }

        [DataMember(Order = 7)]
        public long Id { get; set; }

        [DataMember(Order = 8)]
        public int Port { get; set; }

        [DataMember(Order = 9)]
        public bool Archived { get; set; }

        [DataMember(Order = 10)]
        public bool IsPty { get; set; }

        public override bool Equals(object obj)
        {
            return obj is TerminalInstance instance ? instance.Id == Id : base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // This is a seed-and-multiply hash over Id alone. The multiplication overflows and
            // wraps in the default unchecked context.
            var hashCode = -676719764;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            return hashCode;
        }
    }
}
