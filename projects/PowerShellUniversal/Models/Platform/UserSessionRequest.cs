using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Filters user sessions; a blank field matches every session.
    /// </summary>
    [DataContract]
    public class UserSessionRequest
    {
        [DataMember(Order = 1)]
        public string UserName { get; set; }

        [DataMember(Order = 2)]
        public string ComputerName { get; set; }

        [DataMember(Order = 3)]
        public string Source { get; set; }
    }
}
