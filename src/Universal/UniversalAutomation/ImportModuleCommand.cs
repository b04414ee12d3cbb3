/*
 * Asks the server to import a module by name, optional version and repository, then writes the
 * module object the server returns.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsData.Import, "PSUModule")]
    public class ImportModuleCommand : RemoteCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Version { get; set; }

        [Parameter]
        public string Repository { get; set; }

        protected override void EndProcessing()
        {
            var module = new global::PowerShellUniversal.Module
            {
                Name = this.Name,
                Version = this.Version,
                Repository = this.Repository
            };

            // Inside a configuration script no call is made, and the unsent local object is
            // written instead.
            if (!Configuration)
            {
                module = Client.ImportModule(module).ToResult();
            }

            WriteObject(module);
        }
    }
}
