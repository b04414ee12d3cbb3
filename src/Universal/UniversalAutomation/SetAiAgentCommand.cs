using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    /// <summary>
    /// Updates an existing AI agent. Only parameters actually passed are changed, so passing $null
    /// can clear a field while omitting it leaves that field alone.
    /// </summary>
    [Cmdlet("Set", "PSUAiAgent")]
    public class SetAiAgentCommand : GrpcCommand
    {

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "AiAgent", Position = 0, ValueFromPipeline = true)]
        public PowerShellUniversal.Models.Intelligence.AiAgent AiAgent { get; set; } = null!;

        /// <summary>
        /// <para type="description">
        /// Name of the agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Name { get; set; }

        /// <summary>
        /// <para type="description">
        /// Description of the agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Description { get; set; } = null!;

        /// <summary>
        /// <para type="description">
        /// Instructions for the agent.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Instructions { get; set; }

        /// <summary>
        /// <para type="description">
        /// Model to use for this agent.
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
        public Variable? ApiKey { get; set; }

        /// <summary>
        /// <para type="description">
        /// AI provider for the agent.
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
        public string? Endpoint { get; set; } = null!;

        /// <summary>
        /// <para type="description">
        /// Tool names for the agent.
        /// </para>
        /// </summary>
        [Alias("Tools")]
        [Parameter(Mandatory = false)]
        public string[]? Tool { get; set; }

        /// <summary>
        /// <para type="description">
        /// Role required to access this agent.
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
            var modelService = GetService<IModelService<AiAgent>>();

            if (ParameterSetName == "AiAgent")
            {
                // Even with an agent object, the stored copy is reloaded by its id, so other
                // properties on the piped object are ignored.
                Id = AiAgent.Id;
            }

            var agent = modelService.Get(Id).ToResult();

            if(agent is null)
            {
                throw new Exception("AiAgent not found");
            }
            
            // Each field is updated only if its parameter was bound. Instructions, ApiKey,
            // Endpoint and Tool turn null into empty, while the other fields take null as given.
            if(this.MyInvocation.BoundParameters.ContainsKey("Name")) agent.Name = Name;
            if(this.MyInvocation.BoundParameters.ContainsKey(nameof(Description))) agent.Description = Description;
            if(this.MyInvocation.BoundParameters.ContainsKey(nameof(Instructions))) agent.Instructions = Instructions is null ? string.Empty : Instructions;
            if(this.MyInvocation.BoundParameters.ContainsKey("Model")) agent.Model = Model;
            if (this.MyInvocation.BoundParameters.ContainsKey("ApiKey")) agent.Credential = ApiKey?.Name ?? string.Empty;
            if (this.MyInvocation.BoundParameters.ContainsKey(nameof(Provider))) agent.Provider = Provider;
            if (this.MyInvocation.BoundParameters.ContainsKey(nameof(Endpoint))) agent.Uri = Endpoint ?? string.Empty;
            if(this.MyInvocation.BoundParameters.ContainsKey(nameof(Tool))) agent.Tools = Tool is null ? new List<string>() : Tool.ToList();
            if (this.MyInvocation.BoundParameters.ContainsKey(nameof(Role))) agent.Role = Role;
            if (this.MyInvocation.BoundParameters.ContainsKey(nameof(AvailableInChat))) agent.AvailableInChat = AvailableInChat;
            
            // The check runs on the merged result, so changing only Provider to Custom fails
            // unless the stored endpoint is already a valid absolute URI.
            if (agent.Provider == AiProvider.Custom && !Uri.TryCreate(agent.Uri, UriKind.Absolute, out _))
            {
                throw new ArgumentException("A valid absolute endpoint is required when Provider is Custom.", nameof(Endpoint));
            }

            // The agent is saved but not written to the pipeline.
            modelService.UpdateAsync(agent).ToResult();
        }
    }
}
