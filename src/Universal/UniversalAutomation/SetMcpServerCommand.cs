/*
 * Updates an existing MCP server record, chosen by Id or by a piped McpServer whose Id is used.
 * The record is reloaded from the server, and each bound parameter overwrites its field. The full
 * record is then saved with UpdateAsync. Parameters the caller did not bind keep their current
 * values.
 */
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUMcpServer")]
    public class SetMcpServerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = nameof(Id), Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = nameof(McpServer), Position = 0, ValueFromPipeline = true)]
        public McpServer? McpServer { get; set; }

        [Parameter(Mandatory = false)]
        public string? Name { get; set; }

        [Parameter(Mandatory = false)]
        public string? Description { get; set; }

        [Parameter(Mandatory = false)]
        public string? Url { get; set; }

        [Parameter(Mandatory = false)]        
        [Alias("Tools")]
        public string[]? Tool { get; set; }

        [Parameter(Mandatory = false)]
        public SwitchParameter Authenticated { get; set; }

        [Parameter(Mandatory = false)]
        [Alias("Roles")]
        public string[]? Role { get; set; }

        protected override void ProcessRecord()
        {
            var service = GetService<IModelService<McpServer>>();

            if(ParameterSetName == nameof(McpServer))
            {
                // Only the Id of the piped object matters. Local edits made to that object are not
                // sent.
                Id = McpServer!.Id;
            }                       

            var item = service.Get(Id).ToResult();

            // A missing record throws before any field is changed or any update is sent.
            if(item == null)
            {
                throw new Exception("McpServer not found");
            }

            if(MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
            {
                item!.Name = Name;
            }

            if(MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                item!.Description = Description;
            }

            if(MyInvocation.BoundParameters.ContainsKey(nameof(Url)))
            {
                item!.Url = Url;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Tool)))
            {
                // Tool, also accepted as Tools, replaces the whole tool list. Binding it to null
                // clears the list to empty.
                item!.Tools = Tool != null ? new List<string>(Tool) : new List<string>();
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Authenticated)))
            {
                // Because presence is checked through bound parameters, -Authenticated:$false
                // stores false, and omitting the switch keeps the current setting.
                item!.Authenticated = Authenticated.IsPresent;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Role)))
            {
                // Roles are replaced as a whole in the same way. Binding null leaves an empty
                // list.
                item!.Roles = Role != null ? new List<string>(Role) : new List<string>();
            }

            // Nothing is written to the pipeline after the update.
            service.UpdateAsync(item).ToResult();
        }
    }
}
