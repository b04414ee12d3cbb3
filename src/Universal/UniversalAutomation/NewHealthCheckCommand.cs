/*
 * Builds a custom health check from the parameters. When the inherited Configuration flag is off,
 * the check is created through its model service, and the returned object is written. With the
 * flag on, the local object is written unchanged.
 */
using System.Collections;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUHealthCheck")]
    public class NewHealthCheckCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public SwitchParameter DisableUnix { get; set; }

        [Parameter]
        public SwitchParameter DisableWindows { get; set; }

        [Parameter]
        public ScriptBlock ScriptBlock { get; set; }

        [Parameter]
        public SwitchParameter Disabled { get; set; }

        [Parameter]
        public Hashtable Options { get; set; }

        protected override void ProcessRecord()
        {
            // The script block is stored as its source text. BuiltIn is true exactly when no
            // -ScriptBlock was given, so a check without a script is marked as built in.
            var healthCheck = new CustomHealthCheck
            {
                Name = Name,
                Description = Description,
                DisableUnix = this.DisableUnix,
                DisableWindows = this.DisableWindows,
                ScriptBlock = this.ScriptBlock?.ToString(),
                Disabled = this.Disabled,
                Options = this.Options,
                BuiltIn = ScriptBlock == null
            };

            // Skipping creation in configuration mode still writes the locally built health check.
            if (!Configuration)
            {
                healthCheck = GetService<IModelService<CustomHealthCheck>>().CreateAsync(healthCheck).ToResult();
            }

            WriteObject(healthCheck);
        }
    }
}
