using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    /// <summary>
    /// Creates an AI agent. With -Configuration it returns the object without saving it to the
    /// server.
    /// </summary>
    [Cmdlet("New", "PSUAiAgent")]
    public class NewAiAgentCommand : GrpcCommand
    {

        /// <summary>
        /// <para type="description">
        /// Name of the AI agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; } = null!;
        
        /// <summary>
        /// <para type="description">
        /// Description of the AI agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Description { get; set; }

        /// <summary>
        /// <para type="description">
        /// Instructions for the AI agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Instructions { get; set; }

        /// <summary>
        /// <para type="description">
        /// Model name for the AI agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Model { get; set; }

        /// <summary>
        /// <para type="description">
        /// API key to use for this agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public Variable ApiKey { get; set; } = null!;

        /// <summary>
        /// <para type="description">
        /// AI provider for the AI agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public AiProvider Provider { get; set; }

        /// <summary>
        /// <para type="description">
        /// Optional endpoint for a custom AI provider.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Endpoint { get; set; }
        
        /// <summary>
        /// <para type="description">
        /// Tool names for the AI agent.
        /// </para>
        /// </summary>
        [Alias("Tools")]
        [Parameter(Mandatory = false)]
        public string[]? Tool { get; set; }

        /// <summary>
        /// <para type="description">
        /// Role required to access this AI agent.
        /// </para>
        /// </summary>
        [Alias("Roles")]
        [Parameter(Mandatory = false)]
        public string[]? Role { get; set; }

        /// <summary>
        /// <para type="description">
        /// Allow chat users to discover and invoke this agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter AvailableInChat { get; set; }

        protected override void ProcessRecord()
        {
            if (Provider == AiProvider.Custom && !Uri.TryCreate(Endpoint, UriKind.Absolute, out _))
            {
                throw new ArgumentException("A valid absolute endpoint is required when Provider is Custom.", nameof(Endpoint));
            }

            // Unset text fields are stored as empty strings rather than null; Role is left as
            // given and may be null.
            var agent = new AiAgent
            {
                Name = Name,
                Description = Description ?? string.Empty,
                Instructions = Instructions ?? string.Empty,
                Model = Model ?? string.Empty,
                Credential = ApiKey?.Name ?? string.Empty,
                Tools = Tool == null ? new List<string>() : Tool.ToList(),
                Role = Role,
                Provider = Provider,
                Uri = Endpoint ?? string.Empty,
                AvailableInChat = AvailableInChat
            };

            if(!Configuration)
            {
                agent = GetService<IModelService<AiAgent>>().CreateAsync(agent).ToResult();
            }
            
            WriteObject(agent);
        }
    }
}
