using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Allows at most Limit requests to Endpoint in each Period. Endpoint has the form
    /// "METHOD:URL", and "*" alone stands for every method and URL.
    /// </summary>
    [DataContract, SerializerHint("New-PSURateLimit")]
    [ModelDescription("A rate limit that caps how many requests an API endpoint accepts in a period.")]
    public class RateLimitRule : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Endpoint")]
        public string Endpoint { get; set; }

        [DataMember(Order = 4), SerializerHint("Limit", 0)]
        public int Limit { get; set; }

        [DataMember(Order = 5), SerializerHint("Period")]
        public TimeSpan Period { get; set; }

        [DataMember(Order = 6)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 7)]
        public string Module { get; set; }

        [DataMember(Order = 8)]
        public string Command { get; set; }

        [DataMember(Order = 9)]
        public string SourceModule { get; set; }

        [DataMember(Order = 10)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Rules are equal by Name, ignoring case; a null Name equals no rule.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is RateLimitRule rule && rule.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
