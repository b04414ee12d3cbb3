/*
 * Stops an existing app named either directly or by a piped app object. It looks the app up by a
 * case-insensitive name match among all apps on the server and throws ItemNotFoundException when
 * none matches.
 */
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;

namespace UniversalAutomation 
{
    [Cmdlet(VerbsLifecycle.Stop, "PSUApp")]
    [Alias("Stop-PSUDashboard")]
    public class StopDashboardCommand : GrpcCommand
    {

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "App")]
        [Alias("Dashboard")]
        public Dashboard App { get; set; } = null!;

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 0, ParameterSetName = "Name")]
        public string Name { get; set; } = null!;
      
        protected override void ProcessRecord()
        {
            var dashboardClient = GetService<IDashboardGrpcClient>();

            // In the App parameter set Name is unbound, so the piped object's name is used, and
            // the server's copy then replaces App before StopAsync.
            if (Name == null)
            {
                Name = App.Name;
            }
            
            App = dashboardClient.GetAllAsync()
                .ToResult()
                .FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name));

            if (App == null)
            {
                throw new ItemNotFoundException("No dashboard found with name '" + Name + "'");
            }

            dashboardClient.StopAsync(App).ToResult();
        }
    }
}
