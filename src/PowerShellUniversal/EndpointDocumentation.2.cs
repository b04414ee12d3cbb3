/*
 * Holds the OpenAPI metadata (name, description, contact, licence, version, terms of service and
 * access rules) that documents a set of endpoints. Instances compare, hash and print by Name
 * alone, ignoring case, so two documents with the same name count as one in sets and dictionaries.
 */
using Microsoft.OpenApi.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using System.Management.Automation;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUEndpointDocumentation")]
    [ModelDescription("OpenAPI documentation metadata for a REST API endpoint, including operation summary, parameter descriptions, and response information.")]
    [DataContract]
    public class EndpointDocumentation : IConfigurationNameModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// Sole identity key: Equals, GetHashCode and ToString all use only this value.
        /// </summary>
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
        /// Copies the given sequence into a new list; null stays null.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Roles
        {
            get => Role;
            set => Role = value == null ? null : new List<string>(value);
        }

        [DataMember(Order = 7)]
        [SerializerHint("Definition", typeof(ScriptBlock))]
        public string Definition { get; set; }
        
        [DataMember(Order = 8)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 9)]
        [SerializerHint("Url")]
        public string Url { get; set; }
        
        [DataMember(Order = 10)]
        public string Module { get; set; }
        /// <summary>
        /// A public field with no DataMember, so this field and Endpoints are not part of the data
        /// contract.
        /// </summary>
        public OpenApiDocument OpenApiDocument;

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

        /// <summary>
        /// A null Name never matches, not even on the same instance, because the null-conditional
        /// chain yields null, which is not equal to true.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is EndpointDocumentation endpoint)
            {
                return endpoint?.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
            }

            return false;
        }

        /// <summary>
        /// Name must not be null here, because StringComparer.OrdinalIgnoreCase.GetHashCode throws
        /// ArgumentNullException on null.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
