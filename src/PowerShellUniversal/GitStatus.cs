/*
 * Records one Git status snapshot: commit ID, timestamp, a SyncTime duration, a change count,
 * location, remote, a result value with its message and the computer name, all as ordered data
 * contract members.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class GitStatus : IModel
    {
        [DataMember( Order = 1)]
        public long Id { get; set; }

        [DataMember( Order = 2)]
        public string CommitId { get; set; }

        [DataMember( Order = 3)]
        public DateTime Timestamp { get; set; }

        [DataMember( Order = 4)]
        public TimeSpan SyncTime { get; set; }

        [DataMember( Order = 5)]
        public int Changes { get; set; }

        [DataMember( Order = 6)]
        public string Location { get; set; }

        [DataMember( Order = 7)]
        public string Remote { get; set; }

        [DataMember( Order = 8)]
        public GitStatusResult Result { get; set; }

        [DataMember( Order = 9)]
        public string ResultMessage { get; set; }
        
        [DataMember( Order = 10)]
        public string ComputerName { get; set; }
    }
}
