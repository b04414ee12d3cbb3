/*
 * Updates a stored script in place. The id comes from the Id parameter or from a piped Script
 * object, and the current script is fetched from the script service. Only the parameters the
 * caller actually bound are copied onto it, and the modified object is then sent back with
 * UpdateAsync along with commit notes. Checking BoundParameters rather than default values lets
 * callers set a field to false, zero or null on purpose while leaving every field they did not
 * mention as it is.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUScript")]
    public class SetScriptCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }
        
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Script")]
        public Script Script { get; set; }
        [Parameter]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter]
        public double ManualTime { get; set; }
        [Parameter]
        public double TimeOut { get; set; }
        [Parameter]
        public string Content { get; set; }
        [Parameter(ParameterSetName = "Id")]
        [Parameter(ParameterSetName = "Script")]
        public ScriptBlock ScriptBlock { get; set; }
        [Parameter]
        public string Notes { get; set; }
        [Parameter]
        public string Environment { get; set; }
        [Parameter]
        public bool DisableManualInvocation { get; set; }
        [Parameter]
        public ActionPreference ScriptErrorAction { get; set; }
        [Parameter]
        public int MaxHistory { get; set; }
        [Parameter]
        public Tag[] Tag { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IScriptService>();

            // From a piped Script only its Id is taken, so all unchanged fields come from the
            // freshly fetched copy, not from the piped object.
            if (ParameterSetName == "Script")
            {
                Id = Script.Id;
            }

            var script = client.Get(Id).ToResult();

            if (MyInvocation.BoundParameters.ContainsKey("Name"))
            {
                // A bound empty or null name throws before anything is sent, so no other bound
                // change from this call is saved either.
                if (string.IsNullOrEmpty(Name))
                {
                    throw new Exception("Script Name must not be null");
                }
                
                // The previous name is kept in OldName next to the new one, so the update call
                // receives both values.
                script.OldName = script.Name;
                script.Name = Name;
            }

            if (MyInvocation.BoundParameters.ContainsKey("DisableManualInvocation"))
            {
                script.DisableManualInvocation = DisableManualInvocation;
            }

            if (MyInvocation.BoundParameters.ContainsKey("Description"))
            {
                script.Description = Description;
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("ManualTime"))
            {
                script.ManualTime = ManualTime;
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("TimeOut"))
            {
                script.TimeOut = TimeOut;
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("ScriptErrorAction"))
            {
                script.ErrorAction = ScriptErrorAction;
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("MaxHistory"))
            {
                script.MaxHistory = MaxHistory;
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("Tag"))
            {
                // Only tag names are stored: two Tag objects named "a" and "b" become the string
                // array ["a", "b"].
                script.Tag = Tag.Select(m => m.Name).ToArray();
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("Content"))
            {
                script.Content = Content;
            }

            // This check comes after Content, so when both Content and ScriptBlock are bound, the
            // script block's text overwrites the content.
            if (MyInvocation.BoundParameters.ContainsKey("ScriptBlock"))
            {
                script.Content = ScriptBlock.ToString();
            }
            
            if (MyInvocation.BoundParameters.ContainsKey("Environment"))
            {
                script.Environment = Environment;
            }

            // Notes is not checked against BoundParameters. An absent or empty value is replaced,
            // so every update carries commit notes, with "None Specified" as the default.
            if (Notes == null || Notes == "")
            {
                Notes = "None Specified";
            }

            script.CommitNotes = Notes;
            client.UpdateAsync(script).ToResult();
        }
    }
}
