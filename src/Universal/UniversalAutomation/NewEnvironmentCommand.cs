/*
 * Creates one execution environment per call from the cmdlet's parameters. Each parameter is
 * copied into a new ExecutionEnvironment. Arrays become lists, the credential is reduced to its
 * name, and the inherited read-only region flag becomes the ReadOnly value. When the inherited
 * Configuration flag is off, the model goes to the ExecutionEnvironment model service to be
 * created, and the object that service returns is what gets written. When the flag is on, the
 * object built here is written as is and nothing is sent.
 */
using PowerShellUniversal;
using System;
using System.Linq;
using System.Management.Automation;
namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUEnvironment")]
    public class NewEnvironmentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Version { get; set; }

        [Parameter]
        public EnvironmentType Type { get; set; }

        [Parameter]
        public string Path { get; set; }

        [Parameter]
        public string Arguments { get; set; }

        [Parameter]
        public string[] Modules { get; set; }

        /// <summary>
        /// Defaults to a single "*" entry, so the environment gets that value unless the caller
        /// passes a list.
        /// </summary>
        [Parameter]
        public string[] Variables { get; set; } = new[] { "*" };

        [Parameter]
        public string[] PSModulePath { get; set; }

        [Parameter]
        public string[] StartupScript { get; set; }

        [Parameter]
        public SwitchParameter PersistentRunspace { get; set; }

        [Parameter]
        public SwitchParameter RunspaceRecycling { get; set; }

        /// <summary>
        /// Defaults to 25 when -MaxRunspaces is not given.
        /// </summary>
        [Parameter]
        public int MaxRunspaces { get; set; } = 25;

        [Parameter]
        public long MaxVirtualMemory { get; set; }

        /// <summary>
        /// Defaults to 80 and 30 seconds when these two parameters are not given.
        /// </summary>
        [Parameter]
        public int RunspaceSaturationWarningThresholdPercent { get; set; } = 80;

        [Parameter]
        public int RunspaceSaturationWarningDurationSeconds { get; set; } = 30;

        [Parameter]
        public string RecycleSchedule { get; set; }

        [Parameter]
        public Variable Credential { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public SwitchParameter DisableImplicitWinCompat { get; set; }

        [Parameter]
        public SwitchParameter Minimal { get; set; }

        [Parameter]
        public SwitchParameter Disabled { get; set; }

        [Parameter]
        public string ProcessStartupScript { get; set; }

        [Parameter]
        public SwitchParameter EnableDebugger { get; set; }

        [Parameter]
        public string Verb { get; set; }

        [Parameter]
        public string PowerShellVersion { get; set; }

        [Parameter]
        public SwitchParameter Virtual { get; set; }

        [Parameter]
        public string ContainerImageUrl { get; set; }

        [Parameter]
        public string ContainerImageTag { get; set; }

        [Parameter]
        public SwitchParameter ContainerPull { get; set; }

        protected override void ProcessRecord()
        {
            // This switch only produces a warning and is never copied into the environment model.
            if (EnableDebugger)
            {
                WriteWarning("-EnableDebugger is no longer required.");
            }

            // A null or empty -Version falls back to Name, so -Name "pwsh7" with no -Version
            // yields Version "pwsh7". The null-conditional ToList calls leave omitted arrays null
            // rather than empty. Only the credential variable's Name is stored.
            var environment = new ExecutionEnvironment()
            {
                Name = Name,
                Version = string.IsNullOrEmpty(Version) ? Name : Version,
                Path = Path,
                Arguments = Arguments,
                Modules = Modules?.ToList(),
                Variables = Variables?.ToList(),
                PersistentRunspace = PersistentRunspace,
                PSModulePath = PSModulePath?.ToList(),
                StartupScript = StartupScript?.ToList(),
                RunspaceRecycling = RunspaceRecycling,
                MaxRunspaces = MaxRunspaces,
                MaxVirtualMemory = MaxVirtualMemory,
                RunspaceSaturationWarningThresholdPercent = RunspaceSaturationWarningThresholdPercent,
                RunspaceSaturationWarningDurationSeconds = RunspaceSaturationWarningDurationSeconds,
                RecycleSchedule = RecycleSchedule,
                Credential = Credential?.Name,
                ReadOnly = InReadonlyRegion,
                Description = Description,
                DisableImplicitWinCompat = DisableImplicitWinCompat,
                Minimal = Minimal,
                Disabled = Disabled,
                ProcessStartupScript = ProcessStartupScript,
                Verb = Verb,
                Type = Type,
                PowerShellVersion = PowerShellVersion,
                Virtual = Virtual,
                ContainerImageUrl = ContainerImageUrl,
                ContainerImageTag = ContainerImageTag,
                ContainerPull = ContainerPull
            };

            // With Configuration set, the unsaved model is written; otherwise the service result
            // replaces it.
            if (!this.Configuration)
            {
                environment = GetService<PowerShellUniversal.Platform.IModelService<ExecutionEnvironment>>().CreateAsync(environment).ToResult();
            }

            WriteObject(environment);
        }
    }
}
