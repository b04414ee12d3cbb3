/*
 * Cmdlet that loads app pages for the dashboard named by the DashboardId session variable. It
 * loads either one page by Name or every page marked AutoInclude, and writes each page's
 * definition object. ReadPage takes the content from the database definition when
 * PSUAppUsesDatabaseContent is true; otherwise it dot-sources a .ps1 file.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Universal.Cmdlets;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "UDPage")]
    public class GetDashboardPageCommand : GrpcCommand
    {
        [Parameter(Mandatory=true, ParameterSetName= "Name")]
        public string Name { get; set; }

        [Parameter(Mandatory=true, ParameterSetName = "AutoInclude")]
        public SwitchParameter AutoInclude { get; set; }

        protected override void BeginProcessing()
        {
            // DashboardId must be set in the session as a long; a missing variable or a
            // differently typed number makes this cast throw.
            var dashboardId = (long)GetVariableValue("DashboardId");
            // Without an in-process Client, the pages come from the dashboard gRPC service.
            var pages = Client == null ? GetService<IDashboardGrpcClient>().GetPagesAsync(dashboardId).ToResult() : Client.GetDashboardPages(dashboardId).ToResult();

            if (AutoInclude)
            {
                foreach (var page in pages.Where(m => m.AutoInclude))
                {
                    ReadPage(page);
                }
            }
            else
            {
                // A name with no case-insensitive match writes nothing and raises no error.
                var result = pages.FirstOrDefault(m => m.Name.EqualsIgnoreCase(Name));

                if (result != null)
                {
                    ReadPage(result);
                }
            }
        }

        private void ReadPage(DashboardPage page)
        {
            var usesDatabase = GetVariableValue("PSUAppUsesDatabaseContent");

            // Only a boxed bool true takes the database path; a string "true" or a missing
            // variable falls through to file loading.
            if (usesDatabase is true)
            {
                if (page.Definition == null)
                {
                    ThrowTerminatingError(new ErrorRecord(new InvalidDataException($"Page {page.Name} has no database definition."), "MissingDatabasePageDefinition", ErrorCategory.InvalidData, page));   
                }

                // The stored definition runs as script in the current session, and only its first
                // output is kept.
                var result = InvokeCommand.InvokeScript(page.Definition).FirstOrDefault();

                if (result == null)
                {
                    WriteWarning($"{page.Name} is an invalid page.");
                    return;
                }


                WriteObject(result);

                return;
            }

            var psScriptRoot = GetVariableValue("PSScriptRoot");

            // Without PSScriptRoot no page file can be located, so nothing is written.
            if (psScriptRoot == null) { return; }

            // The page's own FileName is preferred. The pages/<Name>.ps1 fallback under
            // PSScriptRoot uses the page's name.
            var pagePath = page?.FileName ?? Path.Combine(psScriptRoot.ToString(), "pages", page.Name + ".ps1");

            // For a page named Home with no FileName, the path checked is
            // <PSScriptRoot>/pages/Home.ps1; a missing file only raises a warning.
            if (!File.Exists(pagePath))
            {
                WriteWarning("Page " + page.Name + " not found");
                return;
            }

            // Single quotes are doubled so that a path like C:\it's\page.ps1 stays one quoted
            // literal when dot-sourced; the first output is taken as the page.
            var pageScript = InvokeCommand.InvokeScript($". '{pagePath.Replace("'", "''")}'").FirstOrDefault();

            if (pageScript == null)
            {
                WriteWarning($"{page.Name} is an invalid page.");
                return;
            }

            WriteObject(pageScript);
        }
    }
}
