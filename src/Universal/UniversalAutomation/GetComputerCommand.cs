/*
 * Lists computers through the IComputerClient service, or fetches one computer by Id. Results are
 * unrolled onto the pipeline one object at a time.
 */
using PowerShellUniversal;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUComputer", DefaultParameterSetName = "All")]
    public class GetComputerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void EndProcessing()
        {
            var client = GetService<IComputerClient>();

            // Any set other than "All" is treated as the Id set, because only these two sets
            // exist.
            if (ParameterSetName == "All")
                WriteObject(client.GetAllAsync().ToResult(), true);
            else
                WriteObject(client.GetAsync(Id).ToResult(), true);
        }
    }
}
