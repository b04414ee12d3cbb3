using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Testing
{
    /// <summary>
    /// Serialized as a data contract. Members are written in ascending Order, so Id (21) comes last
    /// even though it is declared first. Keep the existing Order numbers and give new members
    /// numbers above 21, so data and remote callers that already use this layout still line up.
    /// TestSuite is NotMapped, so it is not stored with the run, but it still travels when the run
    /// is serialized and may be null. The three filter lists have no initializer and stay null
    /// until set. The count fields are independent values, and nothing here makes them add up to
    /// Total.
    /// </summary>
    [DataContract]
    public class TestRun : IModel
    {
        /// <summary>
        /// The id of the test run
        /// </summary>
        [DataMember(Order = 21)] 
        public long Id { get; set; }

        /// <summary>
        /// The start time of the run
        /// </summary>
        [DataMember(Order = 1)] 
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The end time of the run
        /// </summary>
        [DataMember(Order = 2)] 
        public DateTime EndTime { get; set; }

        /// <summary>
        /// The result status of the run
        /// </summary>
        [DataMember(Order = 3)] 
        public TestResultStatus Status { get; set; }

        /// <summary>
        /// The total number of tests
        /// </summary>
        [DataMember(Order = 4)] 
        public int Total { get; set; }

        /// <summary>
        /// The number of errored tests
        /// </summary>
        [DataMember(Order = 5)] 
        public int ErrorCount { get; set; }

        /// <summary>
        /// The number of failed tests
        /// </summary>
        [DataMember(Order = 6)] 
        public int FailureCount { get; set; }

        /// <summary>
        /// The number of skipped tests
        /// </summary>
        [DataMember(Order = 7)] 
        public int SkippedCount { get; set; }

        /// <summary>
        /// The number of ignored counts
        /// </summary>
        [DataMember(Order = 8)] 
        public int IgnoredCount { get; set; }

        /// <summary>
        /// The number of tests that did not run
        /// </summary>
        [DataMember(Order = 9)] 
        public int NotRunCount { get; set; }

        /// <summary>
        /// The count of invalid tests
        /// </summary>
        [DataMember(Order = 10)] 
        public int InvalidCount { get; set; }

        /// <summary>
        /// The id of the test suite that was ran
        /// </summary>
        [DataMember(Order = 11)] 
        public long? TestSuiteId { get; set; }

        /// <summary>
        /// The name of the computer the tests ran on
        /// </summary>
        [DataMember(Order = 12)] 
        public string Computer { get; set; }

        /// <summary>
        /// The environment the tests ran on (Used with Pester)
        /// </summary>
        [DataMember(Order = 13)] 
        public string Environment { get; set; }

        /// <summary>
        /// The credential used to run the tests.
        /// </summary>
        [DataMember(Order = 14)] 
        public string Credential { get; set; }

        /// <summary>
        /// The path of the tests.
        /// </summary>
        [DataMember(Order = 15)]
        public string Path { get; set; }

        /// <summary>
        /// The error message of the ran. Can be user defined.
        /// </summary>
        [DataMember(Order = 16)] 
        public string Error { get; set; }

        /// <summary>
        /// The test suite that was ran. 
        /// This will not always be populated.
        /// </summary>
        [NotMapped]
        [DataMember(Order = 17)]
        public TestSuite TestSuite { get; set; }

        /// <summary>
        /// Any tags used to filter the test run
        /// </summary>
        [DataMember(Order = 18)]
        public List<string> TagFilter { get; set; }

        /// <summary>
        /// Any tags used to exclude tests from the run
        /// </summary>
        [DataMember(Order = 19)]
        public List<string> ExcludeTagFilter { get; set; }

        /// <summary>
        /// Any names used to exclude tests from the run
        /// </summary>
        [DataMember(Order = 20)]
        public List<string> FullNameFilter { get; set; }
    }
}
