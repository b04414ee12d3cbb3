/*
 * Creates a folder through the Folder model service and writes the created result. Unlike the
 * sibling cmdlets, this one does not check the Configuration flag.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.New, "PSUFolder")]
    public class NewFolderCommand : GrpcCommand
    {
        [Parameter(Mandatory = true)]
        public string Path { get; set; }

        [Parameter]
        public FolderType Type { get; set; }

        protected override void ProcessRecord()
        {
            IModelService<Folder> folderService = GetService<IModelService<Folder>>();

            // Name is set to the full Path, so -Path "Reports/Daily" gives both Path and Name
            // "Reports/Daily".
            Folder folder = new Folder
            {
                Type = this.Type,
                Path = this.Path,
                Name = this.Path
            };

            folder = folderService.CreateAsync(folder).ToResult();

            WriteObject(folder);
        }
    }
}
