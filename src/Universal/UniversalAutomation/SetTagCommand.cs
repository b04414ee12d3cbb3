/*
 * Updates a tag in three steps. It reloads the tag by id, taking the id from a piped Tag when one
 * is given. It then overwrites only the Name, Color and Description parameters that were
 * explicitly bound. Finally it saves the tag through the tag model service. Binding Color or
 * Description to null clears that field, while a null or empty name is rejected.
 */
using System;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Set, "PSUTag")]
    public class SetTagCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ParameterSetName = "Tag", Position = 0, ValueFromPipeline = true)]
        public Tag Tag { get; set; }

        [Parameter(Mandatory = false)]
        public string Name { get; set; }

        [Parameter(Mandatory = false)]
        public string Color { get; set; }

        [Parameter(Mandatory = false)]
        public string Description { get; set; }

        protected override void ProcessRecord()
        {
            var modelService = GetService<IModelService<Tag>>();

            if (ParameterSetName == "Tag")
            {
                // Only the Id of a piped tag is used. All other values come from the copy reloaded
                // from the service.
                Id = Tag.Id;
            }

            var tag = modelService.Get(Id).ToResult();

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Color)))
            {
                tag.Color = this.Color;
            }

            if (MyInvocation.BoundParameters.ContainsKey(nameof(Description)))
            {
                tag.Description = this.Description;
            }

			if (MyInvocation.BoundParameters.ContainsKey(nameof(Name)))
			{
				// The exception is thrown before UpdateAsync runs, so an empty name leaves the
				// stored tag unchanged, even when Color or Description were also given.
				if (string.IsNullOrEmpty(this.Name))
				{
					throw new Exception("Tag name must not be null");
				}
				tag.Name = Name;
			}

			modelService.UpdateAsync(tag).ToResult();
        }
    }
}
