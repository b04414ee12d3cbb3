/*
 * Edits an existing trigger. The id comes from the Id parameter or a piped Trigger, and the
 * trigger is fetched through the generic model service; the cmdlet fails if it does not exist.
 * Each bound parameter is copied onto the trigger, which is then saved with UpdateAsync. Script
 * and Scripts act as alternatives, so applying one clears the other. A Parameters hashtable is
 * turned into stored trigger parameters by ScheduleParameterBuilder, using the parameters declared
 * by the trigger's TriggerScript.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation.Cmdlets;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUTrigger")]
    public class SetTriggerValueCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Trigger", Position = 0, ValueFromPipeline = true)]
        public Trigger Trigger { get; set; }

        [Parameter(Mandatory = false)]
        public string Name { get; set; }

        [Parameter(Mandatory = false)]
        public EventType EventType { get; set; }

        [Parameter(Mandatory = false)]
        public string Script { get; set; }

        [Parameter(Mandatory = false)]
        public string[] Scripts { get; set; }

        [Parameter(Mandatory = false)]
        public string TriggerScript { get; set; }

        [Parameter(Mandatory = false)]
        public string Environment { get; set; }

        [Parameter(Mandatory = false)]
        public string Dashboard { get; set; }

        [Parameter(Mandatory = false)]
        public Hashtable Parameters { get; set; }

        /// <summary>
        /// ProcessRecord
        /// </summary>
        protected override void ProcessRecord()
        {
            var modelService = GetService<IModelService<Trigger>>();
            // From a piped Trigger only the Id is used; the fields that are kept come from the
            // stored copy fetched next.
            if (ParameterSetName == "Trigger")
            {
                Id = Trigger.Id;
            }

            var trigger = modelService.Get(Id).ToResult();
            // A missing trigger stops with an explicit error before any field is changed.
            if (trigger == null)
            {
                throw new Exception("Trigger not found");
            }

            if (MyInvocation.BoundParameters.ContainsKey("EventType"))
            {
                trigger.EventType = EventType;
            }
            // Setting a single Script clears the list of Scripts, so the two are not both left on
            // the trigger.
            if (MyInvocation.BoundParameters.ContainsKey("Script"))
            {
                trigger.Script = Script;
                trigger.Scripts = null;
            }

            // When Script and Scripts are both bound, this block runs last, so the trigger ends up
            // with the list and a null Script.
            if (MyInvocation.BoundParameters.ContainsKey("Scripts"))
            {
                // A bound null clears the list; otherwise the array is copied into a new List.
                trigger.Scripts = Scripts == null ? null : new List<string>(Scripts);
                trigger.Script = null;
            }
            if (MyInvocation.BoundParameters.ContainsKey("TriggerScript"))
            {
                trigger.TriggerScript = TriggerScript;
            }
            if (MyInvocation.BoundParameters.ContainsKey("Environment"))
            {
                trigger.Environment = Environment;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Dashboard"))
            {
                trigger.Dashboard = Dashboard;
            }

            // TriggerScript is read after the TriggerScript update above, so a script passed in
            // the same call is the one whose parameters are looked up.
            if (MyInvocation.BoundParameters.ContainsKey("Parameters"))
            {
                // A Script carrying only FullPath is built so that GetScriptParameters can be
                // asked about the trigger script.
                var script = new Script
                {
                    FullPath = trigger.TriggerScript
                };
                var parameters = this.GetScriptParameters(script);
                // The caller's hashtable and the declared parameter list go to the builder, with
                // WriteVerbose passed in as its logging callback.
                trigger.Parameters = ScheduleParameterBuilder.Build(Parameters, parameters, WriteVerbose, false);
            }

            // Name is applied last, but an empty bound name still throws before UpdateAsync, so
            // none of the changes made above are saved.
            if (MyInvocation.BoundParameters.ContainsKey("Name"))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    throw new Exception("Trigger name must not be null");
                }

                trigger.Name = Name;
            }

            modelService.UpdateAsync(trigger).ToResult();
        }
    }
}
