using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Api
{
    public partial class EndpointDocService : IEndpointDocService
    {
        private void ParseParametersFromCommand(
            Dictionary<string, OpenApiParameter> parameters,
            dynamic endpointHelp,
            string module,
            string command,
            Runspace runspace)
        {
            // Common parameters are added to every cmdlet and are not endpoint inputs.
            var skipCommonParams = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Verbose",
                "Debug",
                "ErrorAction",
                "WarningAction",
                "InformationAction",
                "ErrorVariable",
                "WarningVariable",
                "InformationVariable",
                "OutVariable",
                "OutBuffer",
                "PipelineVariable",
                "ProgressAction"
            };

            using var psInstance = PowerShell.Create();
            psInstance.Runspace = runspace;

            // The module-qualified name keeps a same-named command from another module from being
            // picked.
            psInstance.AddCommand("Get-Command").AddParameter("Name", $"{module}\\{command}");
            var result = psInstance.Invoke<CommandInfo>();

            // An unknown command leaves the dictionary unchanged.
            if (result.Count == 0)
            {
                return;
            }

            foreach (var parameter in result[0].Parameters)
            {
                var parameterName = parameter.Key;

                if (skipCommonParams.Contains(parameterName))
                {
                    continue;
                }

                var parameterMetadata = parameter.Value;

                OpenApiParameter apiParameter;
                // Keys are lower-cased, so an entry added earlier under any casing is reused and
                // its required flag, schema and description are overwritten here, while its Name
                // keeps the earlier casing.
                if (parameters.ContainsKey(parameterName.ToLower()))
                {
                    apiParameter = parameters[parameterName.ToLower()];
                } 
                else
                {
                    apiParameter = new OpenApiParameter
                    {
                        Name = parameterName,
                        In = ParameterLocation.Query,
                    };

                    parameters.Add(parameterName.ToLower(), apiParameter);
                }

                // With several parameter sets only the first ParameterAttribute decides Required;
                // with none, Required keeps its prior value.
                var paramAttribute = parameterMetadata.Attributes.OfType<ParameterAttribute>().FirstOrDefault();
                if (paramAttribute is not null)
                {
                    apiParameter.Required = paramAttribute.Mandatory;
                }

                // Only Boolean becomes "boolean"; numbers, switches and every other type are
                // documented as strings.
                if (parameterMetadata.ParameterType?.Name.Equals("Boolean", StringComparison.OrdinalIgnoreCase) == true)
                {
                    apiParameter.Schema = new OpenApiSchema()
                    {
                        Type = "boolean"
                    };
                }
                else
                {
                    apiParameter.Schema = new OpenApiSchema()
                    {
                        Type = "string"
                    };
                }

                var helpParameters = endpointHelp?.Parameters?.parameter;

                // Help lists several parameters as a collection but may give a single parameter as
                // one PSObject, so both shapes are handled.
                if (helpParameters is IEnumerable)
                {
                    foreach (dynamic paramHelp in (IEnumerable)endpointHelp.Parameters.parameter)
                    {
                        if (!apiParameter.Name.Equals(paramHelp?.name?.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (paramHelp?.description != null)
                        {
                            // Help text of an unexpected shape is logged and the description left
                            // unset rather than failing the whole document.
                            try
                            {
                                apiParameter.Description = paramHelp.description[0].Text.ToString();
                            }
                            catch (Exception exc)
                            {
                                _logger.LogWarning(exc, "Failed to load parameter help for {Parameter}", apiParameter.Name);
                            }
                        }

                        // Only the first help entry with a matching name is used.
                        break;
                    }
                }
                else if (helpParameters is PSObject singleHelp)
                {
                    dynamic paramHelp = singleHelp;
                    if (apiParameter.Name.Equals(paramHelp.name.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (paramHelp.description != null)
                        {
                            apiParameter.Description = paramHelp.description[0].Text.ToString();
                        }
                    }
                }
            }
        }
    }
}
