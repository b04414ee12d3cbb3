using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    /// <summary>
    /// Creates an AI tool that runs a PowerShell script; with -Configuration the object is only
    /// returned, not saved.
    /// </summary>
    [Cmdlet("New", "PSUAiTool")]
    public class NewAiToolCommand : GrpcCommand
    {

        /// <summary>
        /// <para type="description">
        /// Name of the AI tool.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; } = null!;
        
        /// <summary>
        /// <para type="description">
        /// Description of the AI tool.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Description { get; set; }

        /// <summary>
        /// <para type="description">
        /// Set to true to require the user to be authenticated to use the AI tool.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Authenticated { get; set; }

        /// <summary>
        /// <para type="description">
        /// Role required to use this AI tool.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string[]? Role { get; set; }

        /// <summary>
        /// <para type="description">
        /// The PowerShell script to invoke.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = true)]
        public string ScriptFullPath { get; set; } = null!;

        /// <summary>
        /// <para type="description">
        /// Make the AI tool available to Assistant Mode runs.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Mcp { get; set; }

        /// <summary>
        /// <para type="description">
        /// Target environment for the tool.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Environment { get; set; }

        /// <summary>
        /// <para type="description">
        /// Target computer for the tool.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public string? Computer { get; set; }

        /// <summary>
        /// <para type="description">
        /// Default Max Wait Timeout in seconds.
        /// </para>
        /// </summary>
        [Parameter(Mandatory = false)]
        public int DefaultMaxWaitTimeoutSeconds { get; set; } = AiTool.DefaultMaxWaitTimeoutSecondsValue;

        protected override void ProcessRecord()
        {
           
            // Names are unique ignoring case, so "MyTool" clashes with "mytool". The check is
            // skipped with -Configuration because no server lookup is made.
            if (!Configuration && GetService<IModelService<AiTool>>().GetAll().ToResult().FirstOrDefault(m => m.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)) is not null)
            {
                throw new Exception($"A tool with the name '{Name}' already exists. Please provide a unique name.");
            }
            
            var tool = new AiTool
            {
                Name = Name,
                Description = Description ?? string.Empty,
                Authenticated = Authenticated.IsPresent,
                Role = Role,
                ScriptFullPath = ScriptFullPath,
                Mcp = Mcp.IsPresent,
                DefaultMaxWaitTimeoutSeconds = DefaultMaxWaitTimeoutSeconds,
                Environment = string.IsNullOrWhiteSpace(Environment) ? null : Environment,
                Computer = string.IsNullOrWhiteSpace(Computer) ? null : Computer
            };

            if(!Configuration)
            {
                tool = GetService<IModelService<AiTool>>().CreateAsync(tool).ToResult();
            }
                
            WriteObject(tool);
        }
    }
}
