/*
 * Reads execution environments through the generic model service. With no arguments it returns all
 * of them, and with Id it returns a single record.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUEnvironment", DefaultParameterSetName = "All")]
    public class GetEnvironmentCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void EndProcessing()
        {
            var client = GetService<IModelService<ExecutionEnvironment>>();

            // Both set names are checked explicitly, so a set name other than "All" or "Id" writes
            // nothing.
            if (ParameterSetName == "All")
                WriteObject(client.GetAll().ToResult(), true);
            else if (ParameterSetName == "Id")
                WriteObject(client.Get(Id).ToResult(), true);
        }
    }
}
