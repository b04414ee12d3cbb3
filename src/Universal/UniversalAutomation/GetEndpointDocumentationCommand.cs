/*
 * Cmdlet that writes every endpoint documentation record from the model service, one pipeline
 * object each. It declares no parameters, so the All parameter set is the only one.
 */
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Cmdlets;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUEndpointDocumentation", DefaultParameterSetName = "All")]
    public class GetEndpointDocumentationCommand : GrpcCommand
    {
      
        protected override void EndProcessing()
        {
            var service = GetService<IModelService<EndpointDocumentation>>();

            WriteObject(service.GetAll().ToResult(), true);
          
        }
    }
}
