/*
 * Describes a configured AI agent: its model, provider, endpoint, credential, instructions, tools
 * and roles, plus fields for its module origin. Because the class is a [DataContract], only
 * DataMember members are serialized, in their Order. The NotMapped members are helpers kept out of
 * database mapping. Equality and hashing rest on Name alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using PowerShellUniversal.Components;
using PowerShellUniversal.Components.Services;
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Models.Intelligence
{
    [SerializerHint("New-PSUAiAgent")]
    [ModelDescription("An AI agent powered by a large language model that can use MCP tools and PowerShell scripts to complete natural language tasks.")]
    [DataContract]
    public class AiAgent : IConfigurationRequiredNameModel, IConfigurationModel, IModel, IRequiredNameModel, IDescriptionModel, IPermissible
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        [SerializerHint("Name")]
        public string Name { get; set; } = string.Empty;

        [DataMember(Order = 3)]
        [SerializerHint("Description")]
        public string Description { get; set; } = string.Empty;

        [DataMember(Order = 4)]
        [ModelUpdate]
        public string Instructions { get; set; } = string.Empty;

        [DataMember(Order = 5)]
        [SerializerHint("Model")]
        public string Model { get; set; } = string.Empty;

        [DataMember(Order = 6)]
        [SerializerHint("ApiKey")]
        public string? Credential { get; set; }

        [NotMapped]
        public string InstructionsFilePath => string.IsNullOrEmpty( Name ) ? string.Empty : ".universal/agents/" + $"{Name}.md";

        [DataMember(Order = 7)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 8)]
        public string? Module { get; set; }
        
        [DataMember(Order = 9)]
        public string? SourceModule { get; set; }
        
        [DataMember(Order = 10)]
        public string? SourceModuleBase { get; set; }
        
        [DataMember(Order = 11)]
        [SerializerHint("Tool")]
        public List<string> Tools { get; set; } = new List<string>();

        [NotMapped]
        public IEnumerable<string> Tool { get => this.Tools ?? new List<string>(); set => this.Tools = value is List<string> lst ? lst : (value == null ? new List<string>() : value.ToList()); }

        [DataMember(Order = 12)]
        [SerializerHint("Role")]
        public List<string> Roles { get; set; } = new List<string>();

        /// <summary>
        /// Unlike Tool, the getter returns Roles directly and the setter always copies into a new
        /// list.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Role { get => this.Roles; set => this.Roles = value == null ? new List<string>() : new List<string>( value ); }

        [NotMapped]
        public string ReadPermission { get; set; }

        [DataMember(Order = 13)]
        [DefaultValue( AI.AiProvider.OpenAI )]
        [SerializerHint("Provider")]
        public AI.AiProvider Provider { get; set; }

        [DataMember(Order = 14)]
        [SerializerHint("Endpoint")]
        public string Uri { get; set; } = string.Empty;

        [DataMember(Order = 15)]
        [SerializerHint("AvailableInChat", typeof(System.Management.Automation.SwitchParameter))]
        public bool AvailableInChat { get; set; }

        [DataMember(Order = 16)]
        public string? Command { get; set; }

        /// <summary>
        /// Defaults to "intelligence.agents". It has no DataMember, so it is not serialized.
        /// </summary>
        [NotMapped]
        public string Resource { get; set; } = "intelligence.agents";

        public override bool Equals(object? obj)
        {
            // Only Name is compared, so two agents with different Ids but matching names are
            // equal. GetHashCode below must stay consistent with this comparison.
            if (obj is AiAgent other)
                return this.Name.EqualsIgnoreCase(other.Name);

            return false;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
