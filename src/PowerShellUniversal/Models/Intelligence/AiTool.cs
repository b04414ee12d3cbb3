using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Intelligence
{
    /// <summary>
    /// Serialized as a data contract. Role is NotMapped and only fills Roles. Mcp chooses between
    /// an MCP tool and the PowerShell script at ScriptFullPath. Equality and hashing use the name
    /// alone.
    /// </summary>
    [DataContract]
    [ModelDescription("A tool that can be used by AI agents to execute PowerShell scripts or connect to MCP servers.")]
    [SerializerHint("New-PSUAiTool")]
    public class AiTool : IConfigurationRequiredNameModel, IConfigurationModel
    {
        /// <summary>
        /// This is the initial value of DefaultMaxWaitTimeoutSeconds, in seconds. Being a public
        /// const, it is copied into the assemblies that use it, so they keep the old value until
        /// they are rebuilt after a change.
        /// </summary>
        public const int DefaultMaxWaitTimeoutSecondsValue = 30;

        /// <summary>
        /// Gets or sets the id of the script
        /// </summary>
        [DataMember(Order = 01)] 
        public long Id { get; set; }

        /// <summary>
        /// Gets or sets the identifier for the script
        /// </summary>
        [DataMember(Order = 02)] 
        [SerializerHint("Name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the description of the tool
        /// </summary>
        [DataMember(Order = 03)] 
        [SerializerHint("Description")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a boolean value if the tool requires authentication.
        /// </summary>
        [DataMember(Order = 04)] 
        [SerializerHint("Authenticated", typeof(SwitchParameter))]
        public bool Authenticated { get; set; }

        /// <summary>
        /// The roles that can use the tool.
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
        /// The roles that can use the tool.
        /// </summary>
        [DataMember(Order = 05)] 
        [SerializerHint("Role")]
        public List<string> Roles { get; set; } = new List<string>();

        /// <summary>
        /// The path to the script that should be run.
        /// </summary>
        [DataMember(Order = 06)] 
        [SerializerHint("ScriptFullPath")]
        public string ScriptFullPath { get; set; } = string.Empty;

        /// <summary>
        /// Specifies that the tool is an MCP tool. When this is false, the tool is a PowerShell script.
        /// </summary>
        [DataMember(Order = 07)] 
        [SerializerHint("Mcp", typeof(SwitchParameter))]
        public bool Mcp { get; set; }

        /// <summary>
        /// The default amount of seconds to wait before returning control to the user when invoking the script.
        /// </summary>
        [DataMember(Order = 08)]
        [SerializerHint("DefaultMaxWaitTimeoutSeconds")] 
        public int DefaultMaxWaitTimeoutSeconds { get; set; } = DefaultMaxWaitTimeoutSecondsValue;

        /// <summary>
        /// The environment used to run the tool.
        /// </summary>
        [DataMember(Order = 09)]
        [SerializerHint("Environment")]
        public string Environment { get; set; }
        
        /// <summary>
        /// The computer used to run the tool.
        /// </summary>
        [DataMember(Order = 10)]
        [SerializerHint("Computer")]
        public string Computer { get; set; }

        /// <summary>
        /// Specifies whether modifications can be tracked.
        /// </summary>
        [DataMember(Order = 11)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// The name of the source module.
        /// </summary>
        [DataMember(Order = 12)]
        public string Module { get; set; }

        /// <summary>
        /// The source module.
        /// </summary>
        [DataMember(Order = 13)]
        public string SourceModule { get; set; }

        /// <summary>
        /// The source module base.
        /// </summary>
        [DataMember(Order = 14)]
        public string SourceModuleBase { get; set; }
        
        /// <summary>
        /// The script that produced the tool.
        /// </summary>
        [DataMember(Order = 15)]
        public string Command { get; set; }
        
        /// <summary>
        /// Identity is the name alone, compared ordinally without case. Id, Mcp and the other
        /// members are ignored.
        /// </summary>
        public override bool Equals(object obj) => obj is AiTool tool && 
                                                   string.Equals(Name, tool.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same comparer as Equals, so equal tools hash alike. The comparer throws on a
        /// null Name.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    }
}
