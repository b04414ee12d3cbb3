using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    /// <summary>
    /// Creates an MCP server. Name, URL format and URL uniqueness are only checked when it is saved
    /// to the server.
    /// </summary>
    [Cmdlet("New", "PSUMcpServer")]
    public class NewMcpServerCommand : GrpcCommand
    {

        /// <summary>
        /// <para type="description">
        /// Name of the MCP server.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; } = null!;
        
        /// <summary>
        /// <para type="description">
        /// Description of the MCP server.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Description { get; set; }

        /// <summary>
        /// <para type="description">
        /// URL that clients and AI agents use to call the MCP endpoint.
        /// Use letters, numbers, '.', '_', '-' and '~', and separate segments
        /// with '/' to create nested routes (for example 'ops' or 'team/ops').
        /// </para>
        /// </summary>
        [Parameter(Mandatory = true)]
        public string Url { get; set; } = null!;

        /// <summary>
        /// <para type="description">
        /// Tool names exposed by the MCP server.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [Alias("Tools")]
        public string[]? Tool { get; set; }

        /// <summary>
        /// <para type="description">
        /// Set to true to require authentication for this MCP server.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Authenticated { get; set; }

        /// <summary>
        /// <para type="description">
        /// Role required to access this MCP server.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        [Alias("Roles")]
        public string[]? Role { get; set; }
        
        protected override void ProcessRecord()
        {
            // Stays null under -Configuration; that null later decides whether the server is saved
            // at all.
            IModelService<McpServer>? modelService = null;

			if (!Configuration)
			{
				modelService = GetService<IModelService<McpServer>>();
				// Materialized once so the name check and the URL check use the same server list.
				var servers = modelService.GetAll().ToResult().ToArray();

				if (servers.Any(m => m.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)))
				{
					throw new Exception($"An MCP server with the name '{Name}' already exists. Please provide a unique name.");
				}

				if (!McpServerUrl.IsValid(Url))
				{
					throw new Exception($"The URL '{Url}' is not valid. Use letters, numbers, '.', '_', '-' or '~', with segments separated by '/' (for example 'ops' or 'team/ops').");
				}

				// URLs are compared with McpServerUrl.AreEqual, not plain string equality.
				if (servers.Any(m => McpServerUrl.AreEqual(m.Url, Url)))
				{
					throw new Exception($"An MCP server with the URL '{Url}' already exists. Please provide a unique URL.");
				}
			}

			var server = new McpServer
			{
				Name = Name,
				Description = Description ?? string.Empty,
				Url = Url,
				Tool = Tool,
				Authenticated = Authenticated.IsPresent,
				Role = Role
			};

			if (modelService is not null)
			{
				server = modelService.CreateAsync(server).ToResult();
			}

            WriteObject(server);
        }
    }
}
