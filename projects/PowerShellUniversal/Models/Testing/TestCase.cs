using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Testing
{
    /// <summary>
    /// One test of a suite and its outcome. Success is true only for the result "success".
    /// </summary>
    [DataContract]
    public class TestCase : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Description { get; set; }

        [DataMember(Order = 4)]
        public string Result { get; set; }

        [DataMember(Order = 5)]
        public bool Success { get; set; }

        [DataMember(Order = 6)]
        public TimeSpan Time { get; set; }

        [DataMember(Order = 7)]
        public string FailureMessage { get; set; }

        [DataMember(Order = 8)]
        public string FailureStackTrace { get; set; }
    }
}
