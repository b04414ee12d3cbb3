/*
 * Builds the paths and tags of an OpenAPI document from the endpoints registered under the
 * document's title. Endpoints are grouped by URL, and each HTTP method of each endpoint in a group
 * the user may see becomes an operation, but only when help is found for it. Each operation's
 * parameters start from the URL's path variables and are then extended from a module command or a
 * script block. Its summary, description, request and response bodies and examples come from that
 * help, which is read through one runspace opened for the whole call. Tags come from the endpoints
 * and the tag table.
 */
using System.Management.Automation;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Security.Claims;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Services;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace PowerShellUniversal.Api;

public partial class EndpointDocService : IEndpointDocService
{
    private void ProcessDocument(OpenApiDocument document, ClaimsPrincipal? user)
{
    ArgumentNullException.ThrowIfNull(document);

    using (var runspace = RunspaceFactory.CreateRunspace())
    {
        runspace.Name = "EndpointDocService";
        runspace.Open();

        // Paths and Tags are replaced rather than merged, so each call rebuilds them from scratch.
        document.Paths = new OpenApiPaths();
        document.Tags = new List<OpenApiTag>();

        // A "default" tag is added when at least one endpoint has a null or empty Tag list.
        if (GetEndpointsForDocument(document.Info.Title).Any(m => m.Tag == null || !m.Tag.Any()))
        {
            document.Tags.Add(new OpenApiTag()
            {
                Name = "default"
            });
        }

        // The documentation row is matched by name to the document title and may be null; it is
        // passed on to GetEndpointHelp as is.
        var endpointDocumentation = _database.GetTable<EndpointDocumentation>().Where(m => m.Name == document.Info.Title).FirstOrDefault();

        // Endpoints sharing a URL become one path item, and the group's first endpoint alone
        // decides the path text, the access check and the tags.
        foreach (var endpoint in GetEndpointsForDocument(document.Info.Title).GroupBy(m => m.Url))
        {
            var pathItem = new OpenApiPathItem();
            var firstEndpoint = endpoint.First();

            // Literal parts are kept and variable parts lose their leading colon and are wrapped
            // in braces, so parts "user" and ":id" give "/user/{id}".
            var url = "/" + firstEndpoint.GetParts().Select(m =>
            {
                if (!m.IsVariable)
                {
                    return m.Value;
                }

                return "{" + m.Value?.TrimStart(':') + "}";
            }).Aggregate((a, b) => a + "/" + b);

            // A group is documented when its first endpoint needs no authentication, has no roles,
            // no user is given, or the user is in any listed role.
            if (firstEndpoint is null || !firstEndpoint.Authentication || (firstEndpoint.Role is null || user is null || firstEndpoint.Role.Any(user.IsInRole)))
            {
                foreach (var ep in endpoint)
                {
                    if (ep.Method is not null)
                    {
                        foreach (var method in ep.Method)
                        {
                            var parameters = new Dictionary<string, OpenApiParameter>();

                            // Path variables are keyed by their lower-cased name, so parameters
                            // found later in the command or script can be matched against them.
                            foreach (var pathVariable in ep.GetParts().Where(m => m.IsVariable))
                            {
                                if (pathVariable.Value is not null)
                                {
                                    var parameterName = pathVariable.Value.TrimStart(':');
                                    parameters.Add(parameterName.ToLower(), new OpenApiParameter()
                                    {
                                        Name = parameterName,
                                        In = ParameterLocation.Path
                                    });
                                }
                            }

                            // Help is dynamic; when it is null no operation is added for this
                            // method.
                            dynamic help = GetEndpointHelp(ep, endpointDocumentation, runspace);

                            if (help != null)
                            {
                                // A module command takes precedence over a script block when both
                                // are set.
                                if (ep != null && ep.Module != null && ep.Module.Length > 0 && ep.Command != null && ep.Command.Length > 0)
                                {
                                    ParseParametersFromCommand(parameters, help, ep.Module, ep.Command, runspace);
                                }
                                else if (StringExtensions.IsNotNullOrEmpty(ep.ScriptBlock))
                                {
                                    var ast = ScriptBlock.Create(ep.ScriptBlock).Ast as ScriptBlockAst;
                                    ParserParameters(parameters, help, ast, method);
                                }

                                // The endpoint Description replaces the synopsis when the synopsis
                                // starts with a newline followed by "Xyz". It is also used when
                                // help has no description; otherwise the first description entry's
                                // text is used.
                                var operation = new OpenApiOperation()
                                {
                                    Summary = help.Synopsis.StartsWith(System.Environment.NewLine + "Xyz") ? ep.Description : help.Synopsis,
                                    Description = help.description == null ? ep.Description : help.description[0].Text.ToString()
                                };

                                // An empty request body is set up first so that InputTypes and
                                // Examples have content to fill.
                                operation.RequestBody = new OpenApiRequestBody()
                                {
                                    Content = new Dictionary<string, OpenApiMediaType>()
                                };

                                InputTypes(help, operation, document, method);
                                OutputTypes(help, operation, document);

                                Examples(help, operation);

                                // A request body that got neither content nor a description is
                                // dropped from the operation.
                                if (operation.RequestBody.Content.Count == 0 && string.IsNullOrEmpty(operation.RequestBody.Description))
                                {
                                    operation.RequestBody = null;
                                }

                                if (firstEndpoint.Tag != null)
                                {
                                    foreach (var tag in firstEndpoint.Tag)
                                    {
                                        // A tag is added to the document only once, compared
                                        // without case, and only if the tag table has a row with
                                        // that exact name; the operation gets the tag either way.
                                        if (!document.Tags.Any(m => m.Name.EqualsIgnoreCase(tag)))
                                        {
                                            var tagObject = _database.GetTable<Tag>().FirstOrDefault(m => m.Name == tag);

                                            if (tagObject is not null)
                                            {
                                                document.Tags.Add(new OpenApiTag()
                                                {
                                                    Name = tagObject.Name,
                                                    Description = tagObject.Description
                                                });
                                            }
                                        }

                                        operation.Tags.Add(new OpenApiTag()
                                        {
                                            Name = tag
                                        });
                                    }
                                }

                                foreach (var parameter in parameters)
                                {
                                    operation.Parameters.Add(parameter.Value);
                                }

                                // The method string is parsed case-insensitively, so "get" gives
                                // OperationType.Get.
                                var type = (OperationType)Enum.Parse(typeof(OperationType), method, true);
                                pathItem.AddOperation(type, operation);
                            }
                        }
                    }
                }

                // The path is added after all of the group's operations, and tags are re-sorted by
                // name after each group.
                document.Paths.Add(url, pathItem);
                document.Tags = document.Tags.OrderBy(m => m.Name).ToList();
            }
        }
    }
}
}
