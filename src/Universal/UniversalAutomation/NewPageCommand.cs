/*
 * Loads each JSON file in the repository's pages folder as a page and emits them one by one, or
 * wraps them all in a single page dashboard when the session holds an endpoint-service variable.
 */
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using Newtonsoft.Json;
using UniversalAutomation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUPage")]
    public class NewPageCommand : RemoteCommand
    {
        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public SwitchParameter Authenticated { get; set; }

        [Parameter]
        public string[] Roles { get; set; }

        protected override void ProcessRecord()
        {
            var repoPath = GetVariableValue("RepositoryPath") as string;
            var folder = new DirectoryInfo(Path.Combine(repoPath, "pages"));

            var pages = new List<PowerShellUniversal.Page>();
            // Only top-level *.json files are read, and an empty folder yields an empty list.
            foreach (var file in folder.GetFiles("*.json"))
            {
                var contents = File.ReadAllText(file.FullName);
                pages.Add(JsonConvert.DeserializeObject<PowerShellUniversal.Page>(contents));
            }

            if (SessionState.PSVariable.Get(UniversalDashboard.Constants.EndpointService) == null)
            {
                // Passing true enumerates the list, so each page goes down the pipeline separately
                // and an empty list writes nothing.
                WriteObject(pages, true);
            }
            else
            {
                var dashboard = new PowerShellUniversal.PageDashboard();
                dashboard.Pages = pages.ToArray();
                WriteObject(dashboard);
            }
        }
    }
}
