/*
 * Returns published folders, either all of them or one chosen by Id. An Id lookup that finds
 * nothing raises an error.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUPublishedFolder",DefaultParameterSetName ="All")]
    public class GetPublishedFolderCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "ById")]
        public long Id { get; set; }        

        protected override void ProcessRecord()
        {
            var client = GetService<IModelService<PublishedFolder>>();

            if(ParameterSetName == "ById")
            {
                var folder = client.Get(Id).ToResult();

                // A missing Id throws an exception instead of writing a null result. The exception
                // ends the cmdlet before anything is written.
                if (folder == null)
                {
                    throw new Exception($"Published folder with id {Id} was not found.");
                }

                WriteObject(folder, true);
            }
            else
            {
                WriteObject(client.GetAll().ToResult(), true);
            }
        }
    }
}
