/*
 * Tees pipeline objects: each non-null input is serialized to CLIXML with PSSerializer and
 * appended to the caller's Collection, then passed on unchanged.
 */
using System.Collections.Generic;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsData.Out, "PSUPipeline")]
    public class OutPipelineCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public ICollection<string> Collection { get; set; }

        [Parameter(ValueFromPipeline = true)]
        public PSObject InputObject { get; set; }

        protected override void ProcessRecord()
        {
            // Null input is neither recorded nor passed on.
            if (InputObject == null) return;

            Collection.Add(PSSerializer.Serialize(InputObject));

            WriteObject(InputObject);
        }
    }
}
