/*
 * Updates a computer's maintenance flag by read-modify-write: fetch the computer by Id, change it,
 * then send it back with UpdateAsync. A piped Computer contributes only its Id, because the
 * current record is fetched again.
 */
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUComputer")]
    public class SetComputerCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Computer")]
        public Computer Computer { get; set; }

        [Parameter]
        public bool Maintenance { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IComputerClient>();

            if (ParameterSetName == "Computer")
            {
                Id = Computer.Id;
            }

            var computer = client.GetAsync(Id).ToResult();

            // Checking BoundParameters separates an omitted -Maintenance from -Maintenance $false.
            // Without it, the bool's default false would clear the flag on every call.
            if (MyInvocation.BoundParameters.ContainsKey(nameof(Maintenance)))
            {
                computer.Maintenance = Maintenance;
            }

            client.UpdateAsync(computer).ToResult();
        }
    }
}
