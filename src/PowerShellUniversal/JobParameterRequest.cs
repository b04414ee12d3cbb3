/*
 * Describes one job parameter as Name, Value and Type strings with an optional Vault, FileName and
 * FilePath. Every member is nullable, so readers must check each one before use.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobParameterRequest
    {
        [DataMember(Order = 1)] public string? Name { get; set; }
        [DataMember(Order = 2)]public string? Value { get; set; }
        [DataMember(Order = 3)]public string? Type { get; set; }
        [DataMember(Order = 4)]public string? Vault { get; set; }
        [DataMember(Order = 5)]public string? FileName { get; set; }
        [DataMember(Order = 6)]public string? FilePath { get; set; }
    }
}
