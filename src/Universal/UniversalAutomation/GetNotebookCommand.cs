/*
 * Gets notebooks through the notebook model service, either one notebook by Id or all of them by
 * default.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUNotebook", DefaultParameterSetName = "All")]
    [OutputType(typeof(Notebook))]
    public class GetNotebookCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        protected override void EndProcessing()
        {
            var service = GetService<IModelService<Notebook>>();

            // The Id branch writes its result without enumeration, so a single notebook is emitted
            // as one object. The default branch unrolls the collection.
            if (ParameterSetName == "Id")
                WriteObject(service.Get(Id).ToResult());
            else
                WriteObject(service.GetAll().ToResult(), true);
        }

    }
}
