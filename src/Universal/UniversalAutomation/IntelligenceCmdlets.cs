/*
 * Three read-only cmdlets list AI agents, AI tools and MCP servers through the matching model
 * service obtained from GrpcCommand. Each one picks its query by parameter set. The Id set asks
 * the service for a single item. The Name set, and the Url set for servers, fetch the full list
 * and filter it locally. With no selector the whole list is written.
 */
using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUAiAgent", DefaultParameterSetName = "All")]
    public class GetAiAgentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; }

        /// <summary>
        /// Runs once after all input is bound. Output is enumerated, so a list is written item by
        /// item. A name query writes every case-insensitive match, which may be none or several.
        /// </summary>
        protected override void EndProcessing()
        {
            var agents = this.GetService<IModelService<AiAgent>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(agents.Get(Id).ToResult(), true);
            }
            else if (ParameterSetName == "Name")
            {
                // The service has no lookup by name here, so all agents are fetched and compared
                // ignoring case.
                WriteObject(agents.GetAll().ToResult().Where(m => m.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)), true);
            }
            else
            {
                WriteObject(agents.GetAll().ToResult(), true);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "PSUAiTool", DefaultParameterSetName = "All")]
    public class GetAiToolCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; }

        /// <summary>
        /// Uses the same selection as the agent cmdlet, but over the AI tool service.
        /// </summary>
        protected override void EndProcessing()
        {
            var tools = this.GetService<IModelService<AiTool>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(tools.Get(Id).ToResult(), true);
            }
            else if (ParameterSetName == "Name")
            {
                WriteObject(tools.GetAll().ToResult().Where(m => m.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)), true);
            }
            else
            {
                WriteObject(tools.GetAll().ToResult(), true);
            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "PSUMcpServer", DefaultParameterSetName = "All")]
    public class GetMcpServerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Name", Position = 0)]
        public string Name { get; set; }

        /// <summary>
        /// Url has no Position, so it must be passed by name.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "Url")]
        public string Url { get; set; }

        /// <summary>
        /// Adds a Url branch to the same Id, Name and All selection used by the other two cmdlets.
        /// </summary>
        protected override void EndProcessing()
        {
            var servers = this.GetService<IModelService<McpServer>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(servers.Get(Id).ToResult(), true);
            }
            else if (ParameterSetName == "Name")
            {
                WriteObject(servers.GetAll().ToResult().Where(m => m.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)), true);
            }
            else if (ParameterSetName == "Url")
            {
                // URL matching is handed to McpServerUrl.AreEqual rather than to plain string
                // equality.
                WriteObject(servers.GetAll().ToResult().Where(m => McpServerUrl.AreEqual(m.Url, Url)), true);
            }
            else
            {
                WriteObject(servers.GetAll().ToResult(), true);
            }
        }
    }
}
