/*
 * Turns the parameters declared in a PowerShell script's param block into OpenAPI query parameters
 * for one HTTP method. Entries are added to or updated in a caller-supplied dictionary keyed by
 * lower-cased name. Each parameter gets a required flag, a boolean or string schema, and a
 * description taken from the script's help object. A parameter that uses ParameterSetName is kept
 * only when one of its Parameter attributes has no set name or names the given method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Models;
using File = System.IO.File;

namespace PowerShellUniversal.Api
{
    public partial class EndpointDocService : IEndpointDocService
    {
        private void ParserParameters(Dictionary<string, OpenApiParameter> parameters, dynamic endpointHelp, ScriptBlockAst ast, string method)
        {
            // Scripts without a param block contribute nothing, and the dictionary is left
            // unchanged.
            if (ast.ParamBlock == null)
            {
                return;
            }
                
            _logger.LogDebug("Parsing parameters");
            foreach(var parameter in ast.ParamBlock.Parameters)
            {
                var name = parameter.Name.VariablePath.UserPath;

                // A parameter whose name equals the method (for example $GET when the method is
                // GET) is never documented.
                if (!name.Equals(method, StringComparison.OrdinalIgnoreCase))
                {
                    var parameterAttributes = parameter.Attributes.OfType<AttributeAst>().Where(m => m.TypeName.Name.EqualsIgnoreCase("Parameter")).ToList();
                    bool hasParameterSetNames = parameterAttributes.Any(attr => attr.NamedArguments.Any(a => a.ArgumentName.EqualsIgnoreCase("ParameterSetName")));
                    // For example, with [Parameter(ParameterSetName='GET', Mandatory)] $Id, method
                    // GET keeps the attribute. With method POST the list is empty, so $Id is
                    // skipped.
                    var parameterAttrs = hasParameterSetNames ? parameterAttributes.Where(attr =>
                    {
                        var setName = attr.NamedArguments.FirstOrDefault(a => a.ArgumentName.EqualsIgnoreCase("ParameterSetName"));

                        if (setName == null)
                        {
                            return true;
                        }

                        if (setName.Argument is StringConstantExpressionAst socnt)
                        {
                            return socnt.Value.EqualsIgnoreCase(method);
                        }
                        else
                        {
                            // Non-constant set names are compared by their source text with
                            // surrounding quotes trimmed. For example, "GET" written as an
                            // expandable string still matches GET.
                            return setName.Argument.ToString().Trim('\'', '"').EqualsIgnoreCase(method);
                        }                        
                    }).ToList() : parameterAttributes;

                    // If we are not in a parameter set, or we're in the parameter set the attribute applies to
                    if (!hasParameterSetNames || parameterAttrs.Any())
                    {
                        OpenApiParameter restParameter = null;

                        // An existing entry is reused, so its location is kept while its Required
                        // flag and Schema are overwritten below.
                        if (parameters.ContainsKey(name.ToLower()))
                        {
                            restParameter = parameters[name.ToLower()];
                        }
                        else
                        {
                            restParameter = new OpenApiParameter { Name = name, In = ParameterLocation.Query };
                            parameters.Add(name.ToLower(), restParameter);
                        }

                        // Required is true only if a kept attribute has Mandatory written bare or
                        // as $true, in any letter case. Mandatory=1 yields false.
                        restParameter.Required = parameterAttrs.Any(attr => attr.NamedArguments.Any(x => x.ArgumentName.EqualsIgnoreCase("Mandatory") && (x.ExpressionOmitted || x.Argument.ToString().EqualsIgnoreCase("$true"))));

                        // Only a [bool] parameter maps to boolean. A [switch] has type
                        // SwitchParameter and falls through to string, like every other type.
                        if (parameter.StaticType.Name is "Boolean")
                        {
                            restParameter.Schema = new OpenApiSchema { Type = "boolean" };
                        }
                        else
                        {
                            restParameter.Schema = new OpenApiSchema { Type = "string" };
                        }

                        // Add the description if it is available
                        if (endpointHelp.Parameters.parameter is IEnumerable)
                        {
                            foreach (var paramHelp in endpointHelp.Parameters.parameter)
                            {
                                // The comparison uses the parameter's declared name, ignoring
                                // case.
                                if (!restParameter.Name.Equals(paramHelp.name.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    continue;
                                }

                                if (paramHelp.description != null)
                                {
                                    try
                                    {
                                        restParameter.Description = paramHelp.description[0].Text.ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Failed to load parameter help for {Parameter}", restParameter.Name);
                                    }
                                }
                                // The loop stops at the first entry whose name matches, whether or
                                // not that entry has a description.
                                break;
                            }
                        }
                        else if (endpointHelp.Parameters.parameter is PSObject singleParameterHelp)
                        {
                            dynamic paramHelp = singleParameterHelp;
                            if (restParameter.Name.Equals(paramHelp.name.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                if (paramHelp.description != null)
                                {
                                    // Only the first description paragraph's Text is used, the
                                    // same as in the collection branch above.
                                    restParameter.Description = paramHelp.description[0].Text.ToString();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
