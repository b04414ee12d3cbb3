/*
 * Fetches folders by Id, by case-insensitive name, by parent, or all of them. Only the Id lookup
 * asks the service for a single record. The name and parent lookups load every folder and filter
 * the list locally with LINQ.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Linq;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUFolder", DefaultParameterSetName = "All")]
    public class GetFolderCommand : GrpcCommand
    {
        [Parameter(ParameterSetName = "Children")]
        public Folder? Parent { get; set; }

        [Parameter(ParameterSetName = "Id")]
        public long Id { get; set; }

        [Parameter(ParameterSetName = "Name")]
        public string? Name { get; set; }        

        protected override void EndProcessing()
        {
            var client = GetService<IModelService<Folder>>();

            // Parent is tested before the set name. Folders without a parent never match, because
            // m.Parent?.Id yields null.
            if(Parent != null)
            {
                // Filtering happens client-side after fetching every folder.
                WriteObject(client.GetAll().ToResult().Where(m => m.Parent?.Id == Parent.Id), true);
            }
            else if(ParameterSetName == "Id")
            {
                WriteObject(client.Get(Id).ToResult(), true);
            }
            else if(ParameterSetName == "Name")
            {
                // Several folders can share a name, so every match is written.
                WriteObject(client.GetAll().ToResult().Where(m => m.Name.EqualsIgnoreCase(Name)), true);
            }
            else
            {

                // Reached for the default "All" set.
                WriteObject(client.GetAll().ToResult(), true);
            }
        }
    }
}
