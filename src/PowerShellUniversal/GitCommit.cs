/*
 * Describes one commit by SHA, author, message and timestamp, plus its GitChange entries. Changes
 * has no initializer, so it is null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class GitCommit
    {
        [DataMember( Order = 1)]
        public string Sha { get; set; }
        [DataMember( Order = 2)]
        public string Author { get; set; }
        [DataMember( Order = 3)]
        public string Message { get; set; }
        [DataMember( Order = 4)]
        public DateTime Timestamp { get; set; }
        [DataMember( Order = 5)]
        public List<GitChange> Changes { get; set; }
    }
}
