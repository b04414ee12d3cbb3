/*
 * Builds a terminal definition from the cmdlet's parameters. Unless Configuration is true, it
 * creates the terminal through IModelService<Terminal> and writes the object that service returns.
 * With Configuration true, the built object is written without being sent.
 */
using PowerShellUniversal;
using PowerShellUniversal.Models;
using PowerShellUniversal.Platform;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUTerminal")]
    public class NewTerminalCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter]
        public string? Description { get; set; }
        [Parameter]
        public string? Environment { get; set; }
        [Parameter]
        public int IdleTimeout { get; set; } = 5;
        [Parameter]
        public Variable? Credential { get; set; }
        [Parameter]
        public string[] Role { get; set; }
        [Parameter]
        public SwitchParameter KeepHistory { get; set; }
        protected override void ProcessRecord()
        {
            // Credential keeps only the variable's Name, and ReadOnly comes from InReadonlyRegion
            // rather than from a parameter.
            Terminal terminal = new()
            {
                Name = this.Name,
                Description = this.Description,
                Environment = this.Environment,
                Credential = this.Credential?.Name,
                Role = this.Role,
                IdleTimeout = this.IdleTimeout,
                KeepHistory = this.KeepHistory,
                ReadOnly = this.InReadonlyRegion
            };

            if (Configuration == false)
            {
                terminal = GetService<IModelService<Terminal>>().CreateAsync(terminal).ToResult();
            }

            WriteObject(terminal);
        }
    }
}
