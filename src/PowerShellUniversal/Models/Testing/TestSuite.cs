using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Testing
{
    /// <summary>
    /// Serialized as a data contract, with Id (13) written last. ParentSuiteId has no DataMember,
    /// so only the ParentSuite object crosses the wire and the id has to be rebuilt from it. A
    /// suite listed in a parent's ChildSuites whose ParentSuite points back forms a cycle, which a
    /// serializer walking both members has to handle. TestCases and ChildSuites start as null, not
    /// empty.
    /// </summary>
    [DataContract]
    public class TestSuite : IModel
    {
        /// <summary>
        /// The id of the test
        /// </summary>
        [DataMember(Order = 13)] 
        public long Id { get; set; }

        /// <summary>
        /// The name of the test suite.
        /// </summary>
        [DataMember(Order = 1)] 
        public string Name { get; set; }

        /// <summary>
        /// The type of test suite.
        /// </summary>
        [DataMember(Order = 2)] 
        public string Type { get; set; }

        /// <summary>
        /// The description of the test suite.
        /// </summary>
        [DataMember(Order = 3)] 
        public string Description { get; set; }

        /// <summary>
        /// Specifies if the test was executed.
        /// </summary>
        [DataMember(Order = 4)] 
        public bool Executed { get; set; }

        /// <summary>
        /// The result of the test suite.
        /// </summary>
        [DataMember(Order = 5)] 
        public string Result { get; set; }

        /// <summary>
        /// The result of the test suite.
        /// </summary>
        [DataMember(Order = 6)] 
        public bool Success { get; set; }

        /// <summary>
        /// The time to execute the test
        /// </summary>
        [DataMember(Order = 7)] 
        public TimeSpan Time { get; set; }

        /// <summary>
        /// The number of asserts checked.
        /// </summary>
        [DataMember(Order = 8)] 
        public int Asserts { get; set; }

        /// <summary>
        /// The test cases in the suite.
        /// </summary>
        [DataMember(Order = 9)] 
        public List<TestCase> TestCases { get; set; }

        /// <summary>
        /// Child suites.
        /// </summary>
        [DataMember(Order = 10)] 
        public List<TestSuite> ChildSuites { get; set; }

        /// <summary>
        /// The parent test suite.
        /// </summary>
        [DataMember(Order = 11)] 
        public TestSuite ParentSuite { get; set; }

        /// <summary>
        /// The parent test suite Id.
        /// </summary>
        public long? ParentSuiteId { get; set; }

        /// <summary>
        /// The id of the test run this is associated with.
        /// </summary>
        [DataMember(Order = 12)] 
        public long? TestRunId { get; set; }
    }
}
