using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Cmdlets
{
    /// <summary>
    /// Defines a REST API endpoint (endpoints.ps1 writes one call per endpoint). Read by the
    /// configuration it is returned as is; otherwise it is created on the server. -ErrorAction is
    /// the common parameter: its value becomes the endpoint's error action.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "PSUEndpoint")]
    public class NewEndpointCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Url { get; set; }
        [Parameter(Position = 1)]
        public string[] Method { get; set; } = new[] { "GET" };
        [Parameter(Position = 2)]
        public ScriptBlock Endpoint { get; set; }
        [Parameter]
        public string Description { get; set; }
        [Parameter]
        public SwitchParameter Authentication { get; set; }
        [Parameter]
        public string[] Role { get; set; }
        [Parameter]
        public SwitchParameter RegEx { get; set; }
        [Parameter]
        public int Timeout { get; set; }
        [Parameter]
        public string Path { get; set; }
        [Parameter]
        public string Environment { get; set; }
        [Parameter]
        public SwitchParameter PersistentLog { get; set; }
        [Parameter]
        public string[] Tag { get; set; }
        [Parameter]
        public string Documentation { get; set; }
        [Parameter]
        public string Module { get; set; }
        [Parameter]
        public string Command { get; set; }
        [Parameter]
        public string[] ComputerGroup { get; set; }
        [Parameter]
        public string[] AvailableInBranch { get; set; }
        [Parameter]
        public SwitchParameter Disabled { get; set; }
        [Parameter]
        public string[] ExecutionRole { get; set; }

        protected override void EndProcessing()
        {
            var endpoint = new PowerShellUniversal.Endpoint
            {
                Url = Url,
                Method = Method.Select(m => m.ToUpperInvariant()).ToList(),
                ScriptBlock = Endpoint?.ToString(),
                Description = Description,
                Authentication = Authentication,
                Role = Role,
                RegEx = RegEx,
                Timeout = Timeout,
                Path = Path,
                Environment = Environment,
                PersistentLog = PersistentLog,
                Tags = Tag?.ToList() ?? new System.Collections.Generic.List<string>(),
                Documentation = Documentation == null ? null : new EndpointDocumentation { Name = Documentation },
                Module = Module,
                Command = Command,
                ComputerGroup = ComputerGroup,
                AvailableInBranch = AvailableInBranch?.ToList() ?? new System.Collections.Generic.List<string>(),
                Disabled = Disabled,
                ExecutionRole = ExecutionRole?.ToList() ?? new System.Collections.Generic.List<string>(),
                ReadOnly = InReadonlyRegion
            };

            if (MyInvocation.BoundParameters.TryGetValue("ErrorAction", out var errorAction))
            {
                endpoint.ErrorAction = LanguagePrimitives.ConvertTo<ActionPreference>(errorAction);
            }

            endpoint.ValidateMethods();

            if (!Configuration)
            {
                endpoint = GetService<IModelService<PowerShellUniversal.Endpoint>>().CreateAsync(endpoint).ToResult();
            }

            WriteObject(endpoint);
        }
    }
}
