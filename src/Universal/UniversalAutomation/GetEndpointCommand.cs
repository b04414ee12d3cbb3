/*
 * Cmdlet that lists API endpoints from the model service, chosen by parameter set: one by Id,
 * those whose Url equals the given text ignoring case, or all of them. It runs once, in
 * EndProcessing.
 */
using System;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using Universal.Cmdlets;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUEndpoint", DefaultParameterSetName = "All")]
    public class GetEndpointCommand : GrpcCommand
    {
        [Parameter(ParameterSetName = "Id")]
        public long Id { get; set; }
        [Parameter(ParameterSetName = "Url")]
        public string Url { get; set; }

        protected override void EndProcessing()
        {
            var service = GetService<IModelService<Endpoint>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(service.Get(Id).ToResult(), true);
            }
            else if (ParameterSetName == "Url")
            {
                // Matching compares whole strings rather than patterns, so '/user' does not match
                // '/user/:id'.
                WriteObject(service.GetAll().ToResult().Where(m => m.Url.Equals(Url, StringComparison.OrdinalIgnoreCase)), true);
            }
            else
            {
                WriteObject(service.GetAll().ToResult(), true);
            }
        }
    }
}
