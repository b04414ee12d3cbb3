using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation.Cmdlets;

namespace UniversalAutomation
{
    /// <summary>
    /// Creates a trigger (the command triggers.ps1 describes triggers with), or only writes it out
    /// when building a configuration file.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "PSUTrigger")]
    public class NewTriggerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        /// <summary>
        /// Not mandatory: triggers.ps1 leaves out the first event type (JobCanceled), as it does
        /// every default value.
        /// </summary>
        [Parameter]
        public EventType EventType { get; set; }

        [Parameter]
        public string Script { get; set; }

        [Parameter]
        public string[] Scripts { get; set; }

        [Parameter]
        public string TriggerScript { get; set; }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        public string Dashboard { get; set; }

        [Parameter]
        public int Delay { get; set; }

        [Parameter]
        public string Computer { get; set; }

        [Parameter]
        public ScriptBlock Condition { get; set; }

        [Parameter]
        public SwitchParameter ArchiveJobAfterCompletion { get; set; }

        [Parameter]
        public Hashtable Parameters { get; set; }

        protected override void ProcessRecord()
        {
            var trigger = new Trigger
            {
                Name = Name,
                EventType = EventType,
                Script = Script,
                Scripts = Scripts == null ? null : new List<string>(Scripts),
                TriggerScript = TriggerScript,
                Environment = Environment,
                Dashboard = Dashboard,
                Delay = Delay,
                Computer = Computer,
                Condition = Condition?.ToString(),
                ArchiveJobAfterCompletion = ArchiveJobAfterCompletion,
                ReadOnly = InReadonlyRegion
            };

            // Parameters are checked against the parameters of the script the trigger runs, as
            // Set-PSUTrigger does.
            if (Parameters != null)
            {
                var parameters = GetScriptParameters(new Script { FullPath = TriggerScript ?? Script });
                trigger.Parameters = ScheduleParameterBuilder.Build(Parameters, parameters, WriteVerbose, false);
            }

            if (!Configuration)
            {
                trigger = GetService<IModelService<Trigger>>().CreateAsync(trigger).ToResult();
            }

            WriteObject(trigger);
        }
    }
}
