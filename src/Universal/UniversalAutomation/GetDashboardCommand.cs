/*
 * Cmdlet, also aliased Get-PSUDashboard, that fetches every app from the dashboard gRPC client in
 * BeginProcessing. It writes either all of them or the first whose name matches Name, ignoring
 * case.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using System.Linq;
using Universal.Cmdlets;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUApp")]
    [Alias("Get-PSUDashboard")]
    public class GetDashboardCommand : GrpcCommand
    {
        [Parameter]
        public string Name { get; set; }

        protected override void BeginProcessing()
        {
            var dashboards = GetService<IDashboardGrpcClient>().GetAllAsync().ToResult();

            if (Name.IsNotNullOrEmpty())
            {
                WriteObject(dashboards.FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name)), true);
            }
            else
            {
                WriteObject(dashboards, true);
            }
        }
    }
}
