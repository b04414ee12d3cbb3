/*
 * Builds a logging target and flattens its Properties hashtable into a string-to-string
 * dictionary. When the Configuration flag is off, it sends the target through the public client's
 * NewLoggingTarget call. The target written afterwards is always the local object, never a result
 * from the client.
 */
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSULoggingTarget")]
    [OutputType(typeof(LoggingTarget))]
    public class NewLoggingTargetCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        [ValidateSetAttribute("File", "Database", "PowerShell", "TCP", "UDP", "HTTP")]
        public string Type { get; set; }

        [Parameter]
        public Hashtable Properties { get; set; }

        [Parameter]
        [ValidateSetAttribute("Verbose", "Debug", "Information", "Warning", "Error", "Fatal")]
        public string Level { get; set; } = "Information";

        [Parameter]
        [ValidateSetAttribute("User", "System")]
        public string Scope { get; set; } = "User";

        [Parameter]
        [ValidateSetAttribute("Configuration", "App", "Automation", "API")]
        public string Feature { get; set; }

        [Parameter]
        public string Resource { get; set; }

        [Parameter]
        public ScriptBlock ScriptBlock { get; set; }

        protected override void ProcessRecord()
        {
            // Stays null when -Properties is omitted, so the target then carries no property
            // dictionary at all rather than an empty one.
            Dictionary<string, string> propertyHashtable = null;

            if (Properties != null)
            {
                propertyHashtable = new Dictionary<string, string>();

                foreach (var key in Properties.Keys)
                {
                    // Keys and values are converted with ToString. Two distinct hashtable keys
                    // with the same string form, such as 1 and "1", would make Add throw an
                    // ArgumentException.
                    propertyHashtable.Add(key.ToString(), Properties[key].ToString());
                }
            }

            LoggingTarget target = new LoggingTarget
            {
                Type = Type,
                Properties = propertyHashtable,
                Level = Level,
                Feature = Feature,
                Resource = Resource,
                Scope = Scope,
                ScriptBlock = ScriptBlock == null ? null : ScriptBlock.ToString()
            };

            // Whatever NewLoggingTarget returns is discarded after ToResult, so any values the
            // server assigns are not in the written object.
            if (!this.Configuration)
            {
                GetService<IPublicClient>()
                    .NewLoggingTarget(target)
                    .ToResult();
            }

            WriteObject(target);
        }
    }
}
