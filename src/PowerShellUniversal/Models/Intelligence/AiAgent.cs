using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Intelligence
{
    /// <summary>
    /// Serialized as a data contract. InstructionsFilePath, Tool, Role, ReadPermission and Resource
    /// carry no DataMember, so they are not serialized. Two agents are equal when their names
    /// match, ignoring case.
    /// </summary>
    [DataContract]
    [ModelDescription("An AI agent powered by a large language model that can use MCP tools and PowerShell scripts to complete natural language tasks.")]
    [SerializerHint("New-PSUAiAgent")]
    public class AiAgent : IConfigurationRequiredNameModel, IConfigurationModel, IPermissible
    {
        /// <summary>
        /// The id of the AI agent.
        /// </summary>
        [DataMember(Order = 01)]
        public long Id { get; set; }

        /// <summary>
        /// The name of the AI agent.
        /// </summary>
        [DataMember(Order = 02)]
        [SerializerHint("Name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// A description of what the AI agent does.
        /// </summary>
        [DataMember(Order = 03)]
        [SerializerHint("Description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// The full instructions used to build the agent. This includes the agent definition, any MCP tools, and any PowerShell scripts.
        /// </summary>
        [DataMember(Order = 04)]
        [ModelUpdate]
        public string Instructions { get; set; } = string.Empty;

        /// <summary>
        /// The large language model used by the agent.
        /// </summary>
        [DataMember(Order = 05)]
        [SerializerHint("Model")]
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// The credential used to authenticate against the AI endpoint.
        /// </summary>
        [DataMember(Order = 06)]
        [SerializerHint("ApiKey")]
        public string Credential { get; set; }

        /// <summary>
        /// The AI provider used for the agent.
        /// </summary>
        [DataMember(Order = 13)]
        [DefaultValue(AiProvider.OpenAI)]
        [SerializerHint("Provider")]
        public AiProvider Provider { get; set; }

        /// <summary>
        /// Specifies whether the agent is available in universal dashboard chat.
        /// </summary>
        [DataMember(Order = 15)]
        [SerializerHint("AvailableInChat", typeof(SwitchParameter))]
        public bool AvailableInChat { get; set; }

        /// <summary>
        /// The path of the instructions file for the agent.
        /// </summary>
        [NotMapped]
        public string InstructionsFilePath
        {
            get
            {
                // Name is inserted as given, so the name Helper gives .universal/agents/Helper.md.
                if (!string.IsNullOrEmpty(Name))
                    return $".universal/agents/{Name}.md";

                // Without a name there is no file, so callers get an empty string, never a bare
                // .md path.
                return string.Empty;
            }
        }

        /// <summary>
        /// The MCP tools that the agent can use.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Tool
        {
            // Never returns null: if Tools was set to null directly, an empty list is returned but
            // not stored.
            get => Tools ?? new List<string>();
            // A List<string> is kept by reference, so later changes to the caller's list show up
            // in Tools. Any other sequence is copied, and null becomes an empty list.
            set => Tools = value as List<string> ?? value?.ToList() ?? new List<string>();
        }

        /// <summary>
        /// The roles that can use the agent.
        /// </summary>
        [NotMapped]
        public IEnumerable<string> Role
        {
            // Returns Roles as stored, which is null only if Roles itself was set to null.
            get => Roles;
            // Always stores a copy of the sequence, and null becomes an empty list.
            set => Roles = (value == null ? null : new List<string>(value)) ?? new List<string>();
        }

        /// <summary>
        /// The roles that can use the agent.
        /// </summary>
        [DataMember(Order = 12)]
        [SerializerHint("Role")]
        public List<string> Roles { get; set; } = new List<string>();

        /// <summary>
        /// The MCP tools that the agent can use.
        /// </summary>
        [DataMember(Order = 11)]
        [SerializerHint("Tool")]
        public List<string> Tools { get; set; } = new List<string>();

        /// <summary>
        /// The  role permission required to use the object.
        /// </summary>
        [NotMapped]
        public string ReadPermission { get; set; }

        /// <summary>
        /// Specifies whether modifications can be tracked.
        /// </summary>
        [DataMember(Order = 7)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// The name of the source module.
        /// </summary>
        [DataMember(Order = 8)]
        public string Module { get; set; }

        /// <summary>
        /// The source module.
        /// </summary>
        [DataMember(Order = 9)]
        public string SourceModule { get; set; }

        /// <summary>
        /// The source module base.
        /// </summary>
        [DataMember(Order = 10)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Specifies the endpoint for the Ai endpoint.
        /// </summary>
        [DataMember(Order = 14)]
        [SerializerHint("Endpoint")]
        public string Uri { get; set; } = string.Empty;
        
        /// <summary>
        /// The script that produced the agent.
        /// </summary>
        [DataMember(Order = 16)]
        public string Command { get; set; }
        
        /// <summary>
        /// The resource type for permissions.
        /// </summary>
        [NotMapped]
        public string Resource { get; set; } = "intelligence.agents";

        /// <summary>
        /// Identity is the name alone. Id and every other member are ignored, so agents with the
        /// same name but different ids are equal.
        /// </summary>
        public override bool Equals(object obj) => obj is AiAgent agent && 
                                                   Name.EqualsIgnoreCase(agent.Name);

        /// <summary>
        /// Must agree with Equals, so Agent and AGENT hash alike. The comparer throws on a null
        /// Name, so Name must be set before the agent is hashed.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    }
}
