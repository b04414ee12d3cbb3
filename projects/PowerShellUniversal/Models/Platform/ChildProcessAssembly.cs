using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// An assembly loaded in a child process, as reported by that process.
    /// </summary>
    [DataContract]
    public class ChildProcessAssembly : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Version { get; set; }

        [DataMember(Order = 4)]
        public string Path { get; set; }

        [DataMember(Order = 5)]
        public int ProcessId { get; set; }
    }
}
