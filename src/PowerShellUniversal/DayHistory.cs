/*
 * JobDayHistory pairs a day with a job count, and ScriptJobDayHistory adds a ScriptId so the
 * counts are kept per script and per day.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobDayHistory
    {
        [DataMember(Order = 1)]
        public DateTime JobDay;
        [DataMember(Order = 2)]
        public int Count;
    }

    [DataContract]
    public class ScriptJobDayHistory
    {
        [DataMember(Order = 1)]
        public long ScriptId;
        [DataMember(Order = 2)]
        public DateTime JobDay;
        [DataMember(Order = 3)]
        public int Count;
    }
}
