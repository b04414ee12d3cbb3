/*
 * Adds a name/value tag to a computer through the computer client. It takes the ID from either
 * parameter set, fetches the stored computer, appends the tag and sends the whole record back as
 * an update, then writes the new tag.
 */
using System.Management.Automation;
using PowerShellUniversal;


namespace Universal.Cmdlets.Platform
{


    [Cmdlet(VerbsCommon.Add, "PSUComputerTag")]
    public class AddComputerTagCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(Mandatory = true, ValueFromPipeline = true, Position =0, ParameterSetName = "Computer")]
        public global::PowerShellUniversal.Computer Computer { get; set; }

        [Parameter()]
        public string Name { get; set; }
        [Parameter()]
        public string Value { get; set; }
        protected override void ProcessRecord()
        {
            // Only the piped object's Id is used, and the record is fetched again.
            if (ParameterSetName == "Computer")
            {
                Id = Computer.Id;
            }

            var client = GetService<IComputerClient>();
            var computer = client.GetAsync((LongRequest)Id).ToResult();

            if (computer == null)
            {
                throw new ItemNotFoundException($"Computer with ID {Id} not found.");
            }

            var tag = new global::PowerShellUniversal.ComputerTag()
            {
                Name = Name,
                Value = Value
            };
            // A computer with no tag list gets a new one; existing tags, even one with the same
            // name, are kept.
            computer.Tags ??= new System.Collections.Generic.List<ComputerTag>();
            computer.Tags.Add(tag);
            client.UpdateAsync(computer).ToResult();
            
            WriteObject(tag);
        }
    }

}
