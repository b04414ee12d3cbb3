using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Serves a folder of static files under RequestPath, optionally only to signed-in users in
    /// the given roles, and optionally reading the files as the signed-in Windows user.
    /// </summary>
    [DataContract, SerializerHint("New-PSUPublishedFolder")]
    [ModelDescription("A folder of static files served by the web server under a request path.")]
    public class PublishedFolder : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        /// <summary>
        /// The folder on disk.
        /// </summary>
        [DataMember(Order = 3), SerializerHint("Path")]
        public string Path { get; set; }

        /// <summary>
        /// The URL path the folder is served under, such as "/files".
        /// </summary>
        [DataMember(Order = 4), SerializerHint("RequestPath")]
        public string RequestPath { get; set; }

        [DataMember(Order = 5), SerializerHint("DefaultDocument")]
        public IList<string> DefaultDocument { get; set; }

        [DataMember(Order = 6), SerializerHint("Authentication", typeof(SwitchParameter))]
        public bool Authentication { get; set; }

        [DataMember(Order = 7), SerializerHint("Role")]
        public IList<string> Role { get; set; }

        [DataMember(Order = 8), SerializerHint("Impersonation", typeof(SwitchParameter))]
        public bool Impersonation { get; set; }

        [DataMember(Order = 9)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 10)]
        public string Module { get; set; }

        [DataMember(Order = 11)]
        public string Command { get; set; }

        [DataMember(Order = 12)]
        public string SourceModule { get; set; }

        [DataMember(Order = 13)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Folders are equal by Name, ignoring case; a null Name equals no folder.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is PublishedFolder folder && folder.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
