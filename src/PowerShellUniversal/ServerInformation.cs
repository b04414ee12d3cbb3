/*
 * ServerInformation is a serializable pair of version strings, and AuthenticationStatus is a plain
 * class with no DataContract holding default scheme names and an enabled flag.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ServerInformation
    {
        [DataMember(Order = 1)]
        public string Version { get; set; }
        [DataMember(Order = 2)]
        public string BuildVersion { get; set; }
    }

    public class AuthenticationStatus
    {
        public string DefaultScheme { get; set; }
        public string DefaultChallengeScheme { get; set; }
        public string DefaultSigninScheme { get; set; }
        public bool Enabled { get; set; }
    }
}
