/*
 * Uploads a template file and then posts an import request. Both steps sit behind a ShouldProcess
 * check, and the high ConfirmImpact makes it prompt under the default confirmation preference.
 */
using PowerShellUniversal;
using System.Management.Automation;
using System.Net.Http;
using System.Diagnostics.CodeAnalysis;

namespace UniversalAutomation
{
    [Cmdlet(VerbsData.Import, "PSUTemplate", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class ImportTemplateCommand : RemoteCommand
    {
        [Parameter(Mandatory = true)]
        public string Path { get; set; }

        protected override void ProcessRecord()
        {
            Path = GetUnresolvedProviderPathFromPSPath(Path); 
            // Under -WhatIf, or when the user declines the prompt, this returns before either REST
            // call is sent.
            if (!ShouldProcess(Path, "Import template")) return;
            RestService.PostFile("template", Path, new[] { "read" });
            RestService.Post("template", new [] { "import" }); 
        }
    }
}
