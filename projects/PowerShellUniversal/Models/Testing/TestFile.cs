using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Testing
{
    /// <summary>
    /// A test script found in the repository, with the tags its tests use.
    /// </summary>
    [DataContract]
    public class TestFile : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Path { get; set; }

        [DataMember(Order = 3)]
        public List<string> Tags { get; set; } = new List<string>();
    }
}
