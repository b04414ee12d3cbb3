/*
 * Five script cmdlets share one shape: resolve a script from either a piped Script object or a
 * numeric id, then make one server call per record. Tag add and remove go through RestService, and
 * so does history, while parameters and tags are read through Client. Each array result is
 * enumerated, so callers receive its items one by one.
 */
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Add, "UAScriptTag", DefaultParameterSetName = "All")]
    [Alias("Add-PSUScriptTag")]
    public class AddScriptTagCommand : RemoteCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0)]
        public global::PowerShellUniversal.Script Script { get; set; }
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public global::PowerShellUniversal.Tag Tag { get; set; }

        protected override void ProcessRecord()
        {
            // Runs once per piped script, pairing each one with the same Tag value.
            this.RestService.Post(Script, Tag);
        }
    }

    [Cmdlet(VerbsCommon.Get, "PSUScriptHistory")]
    public class GetScriptHistoryCommand : RemoteCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "ById")]
        public long ScriptId { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ByObject", ValueFromPipeline = true)]
        public global::PowerShellUniversal.Script Script { get; set; }

        protected override void ProcessRecord()
        {
            if (this.ParameterSetName == "ByObject")
            {
                // Only the piped script's Id is used; its path and other fields play no part in
                // the request.
                ScriptId = this.Script.Id;
            }

            // The id plus the "script" and "history" segments select the request; passing true
            // enumerates the returned array.
            WriteObject(RestService.Get<global::PowerShellUniversal.ScriptHistory[]>(ScriptId, "script", "history"), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "PSUScriptParameter")]
    public class GetScriptParameterCommand : RemoteCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "ById")]
        public long ScriptId { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ByObject", ValueFromPipeline = true)]
        public global::PowerShellUniversal.Script Script { get; set; }

        protected override void ProcessRecord()
        {
            if (this.ParameterSetName == "ById")
            {
                // The stub carries only the Id, with other Script fields left at their defaults.
                // This calls Client directly, so the path lookup in
                // RemoteCommand.GetScriptParameters does not run.
                this.Script = new global::PowerShellUniversal.Script() { Id = this.ScriptId };
            }

            WriteObject(Client.GetScriptParameters(this.Script).ToResult(), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "PSUScriptTag")]
    public class GetScriptTagCommand : RemoteCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "ById")]
        public long ScriptId { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "ByObject", ValueFromPipeline = true)]
        public global::PowerShellUniversal.Script Script { get; set; }

        protected override void ProcessRecord()
        {
            if (this.ParameterSetName == "ById")
            {
                // Same stub as in Get-PSUScriptParameter: only Id is set.
                this.Script = new global::PowerShellUniversal.Script() { Id = this.ScriptId };
            }

            WriteObject(Client.GetScriptTags(Script).ToResult(), true);
        }
    }

    [Cmdlet(VerbsCommon.Remove, "PSUScriptTag", DefaultParameterSetName = "All", ConfirmImpact = ConfirmImpact.High)]
    public class RemoveScriptTagCommand : RemoteCommand
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0)]
        public global::PowerShellUniversal.Script Script { get; set; }
        [Parameter(Mandatory = true, ValueFromPipeline = false, Position = 1)]
        public global::PowerShellUniversal.Tag Tag { get; set; }

        protected override void ProcessRecord()
        {
            // Removes the pairing through the transport's Delete, once per piped script.
            this.RestService.Delete(Script, Tag);
        }
    }
}
