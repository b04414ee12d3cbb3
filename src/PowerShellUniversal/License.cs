/*
 * Describes a product license as a configuration model whose identity is its license text. Equals
 * and GetHashCode both depend only on LicenseText, so all other fields are ignored when licenses
 * are compared.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal;

[SerializerHint("Set-PSULicense")]
[ModelDescription("The PowerShell Universal product license, defined by a license key that controls feature availability and seat count.")]
[DataContract]
public class License : IConfigurationModel
{
    [DataMember(Order = 1)]
    public long Id { get; set; }

    [DataMember(Order = 2)]
    [SerializerHint("Key")]
    public string LicenseText { get; set; }

    [DataMember(Order = 3)]
    public string Licensee { get; set; }

    [DataMember(Order = 4)]
    public DateTime StartDate { get; set; }

    [DataMember(Order = 5)]
    public DateTime EndDate { get; set; }

    [DataMember(Order = 6)]
    public int Seats { get; set; }

    [DataMember(Order = 7)]
    public string Product { get; set; }
    
    [DataMember(Order = 8)]
    public string Status { get; set; }
    
    [DataMember(Order = 9)]
    public bool Developer { get; set; }
    
    [DataMember(Order = 10)]
    public bool ReadOnly { get; set; }
    
    [DataMember(Order = 11)]
    public string Source { get; set; }

    [DataMember(Order = 12)]
    public string Module { get; set; }
    
    [DataMember(Order = 13)]
    public bool Online { get; set; }
    
    [DataMember(Order = 14)]
    public string ComputerName { get; set; }

    [DataMember(Order = 15)]
    public string Version { get; set; }
    
    [DataMember(Order = 16)]
    public string Site { get; set; }

    [DataMember(Order = 17)]
    public Models.LicenseType Type { get; set; }    
    
    [DataMember(Order = 18)]
    public string SourceModule { get; set; }
    
    [DataMember(Order = 19)]
    public string SourceModuleBase { get; set; }    
    
    [DataMember(Order = 20)]
    public string Command { get; set; }

    public override bool Equals(object obj)
    {
        if (obj is License license)
        {
            // Compares the texts with OrdinalIgnoreCase. If the other license has a null
            // LicenseText, the ?? operator returns false, so two licenses that both have null text
            // are unequal.
            return license?.LicenseText?.Equals(LicenseText, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        return false;
    }

    public override int GetHashCode()
    {
        // A null LicenseText hashes to 0.
        return LicenseText?.GetHashCode() ?? default;
    }
}
