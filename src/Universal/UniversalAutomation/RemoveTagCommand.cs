/*
 * Deletes a tag given by object or by Id, with each deletion gated by ShouldProcess. ConfirmImpact
 * is High, so under the default confirm preference the user is prompted before each delete. For an
 * Id, the tag is first loaded, and a missing tag produces an error instead of a delete.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Collections.Generic;
using System.Management.Automation;
namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Remove, "PSUTag", DefaultParameterSetName = "All", SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class RemoveTagCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Tag", ValueFromPipeline = true, Position = 0)]
        public Tag Tag { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void ProcessRecord()
        {
            var serv = GetService<IModelService<Tag>>();

            if (ParameterSetName == "Id")
            {
                var tag = serv.Get(Id).ToResult();
                // A missing Id writes a non-terminating ObjectNotFound error and returns, so later
                // pipeline input is still processed.
                if (tag == null)
                {
                    WriteError(new ErrorRecord(new ItemNotFoundException($"Tag with ID {Id} was not found."), "TagNotFound", ErrorCategory.ObjectNotFound, Id));
                    return;
                }

                // The prompt names the fetched tag's Name, not the Id, and -WhatIf stops here
                // without deleting.
                if (ShouldProcess(tag.Name, "Remove tag"))
                {
                    serv.DeleteAsync(tag).ToResult();
                }
            }
            else
            {
                // Piped tags are confirmed and deleted directly, with no existence check.
                if (ShouldProcess(Tag.Name, "Remove tag"))
                {
                    serv.DeleteAsync(Tag).ToResult();
                }
            }
        }
    }
}
