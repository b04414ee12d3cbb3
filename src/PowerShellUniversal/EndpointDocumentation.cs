/*
 * OpenAPI documentation settings for a group of REST endpoints: name, description, access rules,
 * contact, license, version, terms URL and a script definition. Equals and GetHashCode both
 * identify an instance by Name alone, ignoring case. Two instances whose names differ only in case
 * are therefore interchangeable as set or dictionary keys.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;
using Microsoft.OpenApi.Models;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUEndpointDocumentation")]
    [ModelDescription("OpenAPI documentation metadata for a REST API endpoint, including operation summary, parameter descriptions, and response information.")]
    [DataContract]
    public class EndpointDocumentation : IConfigurationNameModel
    {
        /// <summary>
        /// Public field without DataMember, so data contract serialization skips it; its type is
        /// the OpenAPI.NET document model.
        /// </summary>
        public OpenApiDocument OpenApiDocument;

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        [SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        [SerializerHint("Description")]
        public string Description { get; set; }

        [DataMember(Order = 5)]
        [SerializerHint("Authentication", typeof(SwitchParameter))]
        public bool Authentication { get; set; }

        [DataMember(Order = 6)]
        [SerializerHint("Role")]
        public IList<string> Role { get; set; }

        /// <summary>
        /// Unmapped alias over Role. Assigned sequences are copied into a new list, and null sets
        /// Role to null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public IEnumerable<string> Roles
        {
            get => Role;
            set
            {
                Role = value == null ? null : new List<string>(value);
            }
        }

        [DataMember(Order = 7)]
        [SerializerHint("Definition", typeof(System.Management.Automation.ScriptBlock))]
        public string Definition { get; set; }

        [DataMember(Order = 8)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 9)]
        [SerializerHint("Url")]
        public string Url { get; set; }

        [DataMember(Order = 10)]
        public string Module { get; set; }

        /// <summary>
        /// No DataMember, so the related endpoint list is not part of the serialized contract.
        /// </summary>
        public List<Endpoint> Endpoints { get; set; }

        [DataMember(Order = 11)]
        [SerializerHint("ContactEmail")]
        public string ContactEmail { get; set; }

        [DataMember(Order = 12)]
        [SerializerHint("ContactName")]
        public string ContactName { get; set; }

        [DataMember(Order = 13)]
        [SerializerHint("ContactUrl")]
        public string ContactUrl { get; set; }

        [DataMember(Order = 14)]
        [SerializerHint("Version")]
        public string Version { get; set; }

        [DataMember(Order = 15)]
        [SerializerHint("LicenseUrl")]
        public string LicenseUrl { get; set; }

        [DataMember(Order = 16)]
        [SerializerHint("LicenseName")]
        public string LicenseName { get; set; }

        [DataMember(Order = 17)]
        [SerializerHint("TermsOfServiceUrl")]
        public string TermsOfServiceUrl { get; set; }

        [DataMember(Order = 18)]
        public string SourceModule { get; set; }

        [DataMember(Order = 19)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 20)]
        public string Command { get; set; }

        public override bool Equals(object obj)
        {
            // An instance with a null Name never equals anything, including another instance with
            // a null Name, because the comparison below requires a non-null result.
            if (obj is EndpointDocumentation endpoint)
            {
                if (endpoint == null)
                {
                    return false;
                }

                // Endpoint names are case-insensitive
                return endpoint.Name?.Equals(this.Name, System.StringComparison.OrdinalIgnoreCase) == true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // A null Name hashes to 0. Otherwise it uses the same case-insensitive comparison as
            // Equals, so equal names always give equal hashes.
            return Name == null ? 0 : System.StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            // Returns null when Name is unset.
            return Name;
        }
    }
}
