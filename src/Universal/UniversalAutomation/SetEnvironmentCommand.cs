/*
 * Edits an execution environment with a read-modify-write pattern. It resolves the Id from the
 * parameter or a piped environment, fetches the current record, overwrites each property whose
 * parameter was bound, then sends the whole record through UpdateAsync. The fetched environment is
 * held in the variable computerGroup. All checks run before the update, so a thrown exception
 * leaves the stored environment unchanged.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUEnvironment")]
    public class SetEnvironmentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        /// <summary>
        /// Only the Id of a piped environment is used; its other values are ignored in favour of
        /// the fetched record.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Environment")]
        public ExecutionEnvironment Environment { get; set; }

        [Parameter]
        public string Name { get; set; }
        [Parameter]
        public string Path { get; set; }
        [Parameter]
        public string Arguments { get; set; }
        [Parameter]
        public EnvironmentType Type { get; set; }
        [Parameter]
        public string PowerShellVersion { get; set; }
        /// <summary>
        /// -Virtual:$false counts as bound and explicitly writes false. Leaving the switch off
        /// keeps the stored value; the same holds for ContainerPull.
        /// </summary>
        [Parameter]
        public SwitchParameter Virtual { get; set; }
        [Parameter]
        public string ContainerImageUrl { get; set; }
        [Parameter]
        public string ContainerImageTag { get; set; }
        [Parameter]
        public SwitchParameter ContainerPull { get; set; }

        [Parameter]
        public int RunspaceSaturationWarningThresholdPercent { get; set; }

        [Parameter]
        public int RunspaceSaturationWarningDurationSeconds { get; set; }

        [Parameter]
        public string RecycleSchedule { get; set; }



        protected override void ProcessRecord()
        {
            var client = GetService<IModelService<ExecutionEnvironment>>();

            if (ParameterSetName == "Environment")
            {
                Id = Environment.Id;
            }

            var computerGroup = client.Get(Id).ToResult();

            // Name and Path are the only properties rejected when bound to null or empty. The
            // exception aborts the call before UpdateAsync.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    throw new Exception("Name must not be null");
                }

                computerGroup.Name = Name;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Path)))
            {
                if (string.IsNullOrEmpty(Path))
                {
                    throw new Exception("Path must not be null");
                }

                computerGroup.Path = Path;
            }

            // Unlike Path, Arguments may be bound to null or an empty string, which clears it.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Arguments)))
            {
                computerGroup.Arguments = Arguments;
            }

            // Type is an enum, so without the bound check its default value would overwrite the
            // stored type on every call.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Type)))
            {
                computerGroup.Type = Type;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(PowerShellVersion)))
            {
                computerGroup.PowerShellVersion = PowerShellVersion;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Virtual)))
            {
                computerGroup.Virtual = Virtual;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ContainerImageUrl)))
            {
                computerGroup.ContainerImageUrl = ContainerImageUrl;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ContainerImageTag)))
            {
                computerGroup.ContainerImageTag = ContainerImageTag;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(ContainerPull)))
            {
                computerGroup.ContainerPull = ContainerPull;
            }

            // The bound check decides, not a nonzero test. For example,
            // -RunspaceSaturationWarningThresholdPercent 0 stores 0, while omitting the parameter
            // keeps the stored threshold.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(RunspaceSaturationWarningThresholdPercent)))
            {
                computerGroup.RunspaceSaturationWarningThresholdPercent = RunspaceSaturationWarningThresholdPercent;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(RunspaceSaturationWarningDurationSeconds)))
            {
                computerGroup.RunspaceSaturationWarningDurationSeconds = RunspaceSaturationWarningDurationSeconds;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(RecycleSchedule)))
            {
                // RecycleSchedule is stored as the given string and is not parsed here.
                computerGroup.RecycleSchedule = RecycleSchedule;
            }

            client.UpdateAsync(computerGroup).ToResult();
        }
    }
}
