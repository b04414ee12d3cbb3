/*
 * Asks a fresh PowerShell instance for every module Get-Module -ListAvailable finds and sends them
 * to the client as a single Modules record under the given environment name.
 */
using PowerShellUniversal;
using System;
using System.Linq;
using System.Management.Automation;

namespace UniversalAutomation.Host
{
    public class ModuleService : IModuleService
    {
        private readonly IClient _universalClient;

        public ModuleService(IClient universalClient)
        {
            _universalClient = universalClient;
        }

        public void LoadModules(string environment)
        {
            using (var ps = PowerShell.Create())
            {
                ps.AddCommand("Get-Module").AddParameter("ListAvailable");
                var allModules = ps.Invoke<PSModuleInfo>();

                var modules = new Modules()
                {
                    Environment = environment,
                    InstalledModules = allModules.Select(m => new Module(m.Name, m.Version.ToString(), m.Path)).ToList()
                };

                _universalClient.SetModules(modules).ToResult();
            }
        }
    }
}
