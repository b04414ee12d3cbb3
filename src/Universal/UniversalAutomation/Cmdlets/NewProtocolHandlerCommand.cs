/*
 * Builds a protocol handler definition that links a protocol name to a script and writes it to the
 * pipeline, with no client call in this cmdlet. Inherited helpers supply the dynamic parameters
 * and the script parameter list for the current Script. Bound values whose names match a script
 * parameter, other than the cmdlet's own, are serialized to CLIXML and attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using PowerShellUniversal;

namespace UniversalAutomation.Cmdlets
{
    [Cmdlet(VerbsCommon.New, "PSUProtocolHandler")]
    public class NewProtocolHandlerCommand : RemoteCommand, IDynamicParameters
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true, Position = 1)]
        public Script Script { get; set; }

        [Parameter]
        public Variable Credential { get; set; }

        [Parameter]
        public string Environment { get; set; }

        [Parameter]
        public string Protocol { get; set; }

        /// <summary>
        /// These names are never forwarded as script parameters. The check is case-sensitive
        /// against the bound names.
        /// </summary>
        private readonly string[] knownParameters = new[]
        {
            nameof(Script),
            nameof(ComputerName),
            nameof(AppToken),
            nameof(Credential),
            nameof(Environment),
            nameof(Integrated),
            nameof(Protocol) }
        ;

        
        /// <summary>
        /// PowerShell may call this before Script is bound, so the helper receives whatever Script
        /// holds at that moment.
        /// </summary>
        public object GetDynamicParameters()
        {
            return GetScriptDynamicParameters(Script);
        }

        protected override void ProcessRecord()
        {
            var result = new ProtocolHandler()
            {
                Script = Script.FullPath?.Replace('\\', Path.DirectorySeparatorChar),
                Credential = Credential?.Name,
                Environment = Environment,
                Protocol = Protocol
            };

            // Evaluated again here, once Script is bound, to get each parameter's declared type.
            var allParameters = GetScriptParameters(Script);

            var parameters = new List<ScheduleParameter>();

            if (allParameters.Any())
            {
                foreach (var boundParameterName in MyInvocation.BoundParameters.Keys.Where(m => !knownParameters.Contains(m) && allParameters.Any(p => p.Name.Equals(m, StringComparison.OrdinalIgnoreCase))))
                {
                    var value = MyInvocation.BoundParameters[boundParameterName];

                    var parameter = new ScheduleParameter()
                    {
                        Name = boundParameterName,
                        Value = PSSerializer.Serialize(value),
                        Type = allParameters.First(m => m.Name.Equals(boundParameterName, StringComparison.OrdinalIgnoreCase)).Type
                    };

                    parameters.Add(parameter);
                }

                // Parameters is set only when the script declares at least one parameter, even if
                // nothing matched.
                result.Parameters = parameters;
            }

            WriteObject(result);
        }
    }
}
