using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets
{
    /// <summary>
    /// Defines an OpenAPI document for REST API endpoints (endpointDocumentation.ps1 writes one call
    /// per document; New-PSUEndpoint -Documentation names it). Read by the configuration it is
    /// returned as is; otherwise it is created on the server.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "PSUEndpointDocumentation")]
    public class NewEndpointDocumentationCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter]
        public SwitchParameter Authentication { get; set; }
        [Parameter]
        public string[] Role { get; set; }
        [Parameter]
        public ScriptBlock Definition { get; set; }
        [Parameter]
        public string Url { get; set; }
        [Parameter]
        public string ContactEmail { get; set; }
        [Parameter]
        public string ContactName { get; set; }
        [Parameter]
        public string ContactUrl { get; set; }
        [Parameter]
        public string Version { get; set; }
        [Parameter]
        public string LicenseUrl { get; set; }
        [Parameter]
        public string LicenseName { get; set; }
        [Parameter]
        public string TermsOfServiceUrl { get; set; }

        protected override void EndProcessing()
        {
            var documentation = new EndpointDocumentation
            {
                Name = Name,
                Description = Description,
                Authentication = Authentication,
                Role = Role,
                Definition = Definition?.ToString(),
                Url = Url,
                ContactEmail = ContactEmail,
                ContactName = ContactName,
                ContactUrl = ContactUrl,
                Version = Version,
                LicenseUrl = LicenseUrl,
                LicenseName = LicenseName,
                TermsOfServiceUrl = TermsOfServiceUrl,
                ReadOnly = InReadonlyRegion
            };

            if (!Configuration)
            {
                documentation = GetService<IModelService<EndpointDocumentation>>().CreateAsync(documentation).ToResult();
            }

            WriteObject(documentation);
        }
    }
}
