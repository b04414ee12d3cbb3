using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// An activation record for a license, stored in the Activations table.
    /// </summary>
    [DataContract]
    public class Activation : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string License { get; set; }

        [DataMember(Order = 3)]
        public string ActivationLicense { get; set; }
    }

    /// <summary>
    /// A product version installed against this database, with the time it was installed.
    /// </summary>
    [DataContract]
    public class ProductVersion : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Version { get; set; }

        [DataMember(Order = 3)]
        public DateTime InstallDate { get; set; }
    }

    /// <summary>
    /// What the license service reports about the server's licensing.
    /// </summary>
    public class LicenseState
    {
        public bool Licensed { get; set; }
    }
}
