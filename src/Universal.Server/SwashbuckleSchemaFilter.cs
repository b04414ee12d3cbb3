/*
 * Rebuilds the "v2" OpenAPI document on each request from the endpoints stored in the database,
 * replacing whatever paths and tags it held. Endpoints that share a URL are grouped into one path
 * item, colon-prefixed route segments become braced path parameters, and each HTTP method gets its
 * own operation. Each endpoint's script is wrapped in a temporary PowerShell function so Get-Help
 * can read its comment-based help. That help supplies summaries, descriptions, parameter notes,
 * and YAML text in the input and output type fields, which is turned into request bodies and
 * responses. Schemas come from PowerShell class types marked with DocumentationAttribute, and
 * request and response content refers to them by type name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
using System.Management.Automation;
using System.Management.Automation.Language;
using YamlDotNet.Serialization.NamingConventions;
using PowerShellUniversal;
using YamlDotNet.Serialization;

namespace Universal.Server
{
    public class SwashbuckleSchemaFilter
    {
        /// <summary>
        /// Shared by all calls and built once. Its PascalCase convention means YAML keys are
        /// expected in forms such as Description, Content and Required.
        /// </summary>
        private static IDeserializer _deserializer;

        static SwashbuckleSchemaFilter()
        {
            _deserializer = new DeserializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build();
        }
        /// <summary>
        /// Services are resolved before the version check, so both must be registered even for
        /// documents this method leaves untouched.
        /// </summary>
        public static void PreSerializeFilter(OpenApiDocument document, HttpRequest request)
        {
            var database = request.HttpContext.RequestServices.GetRequiredService<IDatabase>();
            var configService = request.HttpContext.RequestServices.GetRequiredService<IConfigurationService>();

            // Only enable this for the V2 docs
            if(document.Info.Version != "v2")
            {
                return;   
            }

            // Existing paths and tags are discarded, so the output reflects only the endpoints
            // currently in the database.
            document.Paths.Clear();
            document.Tags.Clear();

            // Adds a "default" tag whenever at least one endpoint has a null or empty tag list.
            if(database.Endpoints.ToList().Any(m => m.Tag == null || !m.Tag.Any()))
            {
                document.Tags.Add(new OpenApiTag() { Name = "default"});
            }

            LoadComponents(document);

            // All endpoints in a group share one path string, and that string is built from the
            // group's first endpoint.
            foreach(var endpointObject in database.Endpoints.ToList().GroupBy(m => m.Url))
            {
                var pathItem = new OpenApiPathItem();
                var firstMatch = endpointObject.First();

                // Variable parts lose their leading colon and are braced. For example, the parts
                // "api", "user" and ":id" give "/api/user/{id}".
                string path = "/" + firstMatch.GetParts().Select(m => {

                    if (m.IsVariable)
                    {
                        var param = m.Value.TrimStart(':');
                        return "{" + param + "}";
                    }

                    return m.Value;
                    
                }).Aggregate((a, b) => a + "/" + b );

                foreach(var endpoint in endpointObject)
                {
                    foreach (string method in endpoint.Method)
                    {
                        // Keys are lowercased so that a script parameter named $ID merges with the
                        // route variable ":id" instead of being listed twice. Route variables are
                        // entered first, as path parameters.
                        var parameters = new Dictionary<string, OpenApiParameter>();

                        foreach (var part in endpoint.GetParts().Where(m => m.IsVariable))
                        {
                            var param = part.Value.TrimStart(':');
                            parameters.Add(param.ToLower(), new OpenApiParameter()
                            {
                                Name = param,
                                In = ParameterLocation.Path
                            });
                        }

                        dynamic endpointHelp = GetEndpointHelp(endpoint, configService);

                        // Only inline script blocks are parsed for a param block. A file-backed
                        // endpoint with no ScriptBlock still gets help from its file, but only its
                        // route parameters.
                        if (endpoint.ScriptBlock != null)
                        {
                            var psScriptBlock = ScriptBlock.Create(endpoint.ScriptBlock);
                            var ast = psScriptBlock.Ast as ScriptBlockAst;

                            ParserParameters(parameters, endpointHelp, ast);
                        }

                        // When a function has no help synopsis, Get-Help falls back to its syntax,
                        // which begins with a newline and the wrapper name "Xyz". In that case the
                        // endpoint's own Description is used instead.
                        var apiOperation = new OpenApiOperation
                        {
                            Summary = endpointHelp.Synopsis.StartsWith("\r\nXyz") ? endpoint.Description : endpointHelp.Synopsis
                        };

                        // Help descriptions are arrays of text paragraphs, and only the first
                        // paragraph is used.
                        apiOperation.Description =  endpointHelp.description == null ? endpoint.Description : endpointHelp.description[0].Text.ToString();

                        // Every operation gets a request body with empty content, which InputTypes
                        // fills only when the help declares input types.
                        apiOperation.RequestBody = new OpenApiRequestBody()
                        {
                            Content = new Dictionary<string, OpenApiMediaType>()
                        };

                        InputTypes(endpointHelp, apiOperation);
                        OutputTypes(endpointHelp, apiOperation);

                        // Tags come from the group's first endpoint, so every operation under one
                        // path carries the same tags. A tag name is added to the document only
                        // once, compared case-insensitively.
                        if (firstMatch.Tag != null)
                        {
                            foreach (var tag in firstMatch.Tag)
                            {
                                if (!document.Tags.Any(m => m.Name.EqualsIgnoreCase(tag.Name)))
                                {
                                    document.Tags.Add(new OpenApiTag() { Name = tag.Name, Description = tag.Description });
                                }
                                
                                apiOperation.Tags.Add(new OpenApiTag() { Name = tag.Name });
                            }
                        }


                        foreach (var param in parameters)
                        {
                            apiOperation.Parameters.Add(param.Value);
                        }

                        // Method strings are parsed case-insensitively, so "get" and "GET" both
                        // map to OperationType.Get. A name that is not in the enum makes
                        // Enum.Parse throw.
                        var operation = (OperationType)Enum.Parse(typeof(OperationType), method, true);

                        pathItem.AddOperation(operation, apiOperation);
                    }
                }

                document.Paths.Add(path, pathItem);

                document.Tags = document.Tags.OrderBy(m => m.Name).ToList();
            }

        }

        /// <summary>
        /// Reads the help's OUTPUTS type name as YAML that maps status codes to responses, each
        /// with a Description and an optional Content map from media type to schema name. For
        /// example, "200: {Description: OK, Content: {application/json: User}}" yields a 200
        /// response whose JSON content refers to the User schema. Any exception ends processing
        /// quietly, and responses added before the failure remain.
        /// </summary>
        private static void OutputTypes(dynamic endpointHelp, OpenApiOperation apiOperation)
        {
            try
            {
                var outputTypes = (string)endpointHelp.returnValues.returnValue.type.name.ToString();

                // The type name "System.Object" is treated as declaring no responses.
                if (outputTypes == "System.Object")
                {
                    return;
                }

                var responseList = _deserializer.Deserialize<Dictionary<string, OAResponse>>(outputTypes);

                foreach (var response in responseList)
                {
                    var oaResponse = new OpenApiResponse()
                    {
                        Description = response.Value.Description
                    };

                    apiOperation.Responses.Add(response.Key, oaResponse);

                    if (response.Value.Content != null)
                    {
                        foreach (var content in response.Value.Content)
                        {
                            oaResponse.Content.Add(content.Key, new OpenApiMediaType()
                            {
                                Schema = new OpenApiSchema()
                                {
                                    Reference = new OpenApiReference()
                                    {
                                        Type = ReferenceType.Schema,
                                        Id = content.Value
                                    }
                                }
                            });
                        }
                    }
                }
            }
            catch
            {
                return;
            }
            

        }

        /// <summary>
        /// Replaces the document's components on every call. Assemblies are sorted newest version
        /// first, and later duplicates are skipped by the ContainsKey check, so the newest
        /// definition of a class name is the one that wins.
        /// </summary>
        private static void LoadComponents(OpenApiDocument document)
        {
            var components = new OpenApiComponents();
            document.Components = components;

            var powerShellClassAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(m => m.GetName().Name == "PowerShell Class Assembly").OrderByDescending(m => m.GetName().Version);

            foreach(var assembly in powerShellClassAssemblies)
            {
                foreach(var type in assembly.GetTypes().Where(m => m.CustomAttributes.Any(a => a.AttributeType == typeof(DocumentationAttribute))))
                {
                    if (!components.Schemas.ContainsKey(type.Name))
                    {
                        var schema = new OpenApiSchema();

                        // Each public property becomes a schema property whose type and format are
                        // derived from its CLR type.
                        foreach (var property in type.GetProperties())
                        {
                            schema.Properties.Add(property.Name, new OpenApiSchema()
                            {
                                Type = GetSchemaType(property.PropertyType),
                                Format = GetSchemaFormat(property.PropertyType)
                            });
                        }

                        components.Schemas.Add(type.Name, schema);
                    }
                }
            }
        }

        /// <summary>
        /// Maps int and long to "integer" and string to "string". Any other type falls back to its
        /// CLR name, so a DateTime property gets the type "DateTime".
        /// </summary>
        private static string GetSchemaType(Type type)
        {
            if(type == typeof(int) || type == typeof(long))
            {
                return "integer";
            }
            else if(type == typeof(string))
            {
                return "string";
            }

            return type.Name;
        }

        /// <summary>
        /// Only long receives a format, "int64". An int gets "integer" with no format.
        /// </summary>
        private static string GetSchemaFormat(Type type)
        {
            if(type == typeof(long))
            {
                return "int64";
            }

            return null;
        }

        /// <summary>
        /// Reads the help's INPUTS type name as YAML for an OARequest whose Content maps media
        /// types to schema names. Required and Description are copied inside the loop, so they are
        /// set only when at least one content entry exists. Failures are swallowed, and the request
        /// body keeps its empty content.
        /// </summary>
        private static void InputTypes(dynamic endpointHelp, OpenApiOperation apiOperation)
        {
            try
            {
                var inputType = (string)endpointHelp.inputTypes.inputType.type.name.ToString();

                var request = _deserializer.Deserialize<OARequest>(inputType);

                foreach (var content in request.Content)
                {
                    apiOperation.RequestBody.Required = request.Required;
                    apiOperation.RequestBody.Description = request.Description;

                    apiOperation.RequestBody.Content.Add(content.Key, new OpenApiMediaType()
                    {
                        Schema = new OpenApiSchema()
                        {
                            Reference = new OpenApiReference()
                            {
                                Type = ReferenceType.Schema,
                                Id = content.Value
                            }
                        }
                    });
                }
            }
            catch
            {
                return;
            }
            
        }

        /// <summary>
        /// Every param-block parameter either reuses the route parameter with the same lowercased
        /// name or is added as a new query parameter. Its description is then looked up in the help
        /// by a case-insensitive name match.
        /// </summary>
        private static void ParserParameters(Dictionary<string, OpenApiParameter> parameters, dynamic endpointHelp, ScriptBlockAst ast)
        {
            if (ast.ParamBlock != null)
            {
                foreach (var param in ast.ParamBlock.Parameters)
                {
                    var userPath = param.Name.VariablePath.UserPath;

                    OpenApiParameter openApiParameter;

                    if (parameters.ContainsKey(userPath.ToLower()))
                    {
                        openApiParameter = parameters[userPath.ToLower()];
                    }
                    else
                    {
                        openApiParameter = new OpenApiParameter()
                        {
                            Name = userPath,
                            In = ParameterLocation.Query
                        };

                        parameters.Add(userPath.ToLower(), openApiParameter);
                    }

                    // The help's parameter entry is checked in two shapes: as an enumerable of
                    // entries here, and as a single PSObject below. Only the branch that matches
                    // the entry's actual shape fills in the description.
                    if (endpointHelp.Parameters.parameter is System.Collections.IEnumerable)
                    {                      
                        foreach (var helpParameter in endpointHelp.Parameters.parameter)
                        {
                            if(String.Equals(openApiParameter.Name, helpParameter.name.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                if(helpParameter.description != null)
                                    openApiParameter.Description = helpParameter.description[0].Text.ToString();

                                break;
                            }
                        }
                    }

                    if (endpointHelp.Parameters.parameter is PSObject psObject)
                    {
                        dynamic ps = psObject;

                        if (String.Equals(openApiParameter.Name, ps.name.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            if(ps.description != null)
                                openApiParameter.Description = ps.description[0].Text.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When Path is set, the script text is read from that file instead of ScriptBlock. A
        /// relative path is resolved under the configured location's ".universal" folder, so
        /// "api.ps1" under root "data" becomes "data/.universal/api.ps1".
        /// </summary>
        private static dynamic GetEndpointHelp(Endpoint endpoint, IConfigurationService configService)
        {
            var scriptBlock = endpoint.ScriptBlock;

            if (endpoint.Path.IsNotNullOrEmpty())
            {
                var filePath = endpoint.Path;

                if(endpoint.Path != null && !Path.IsPathRooted(endpoint.Path))
                {
                    var locationPath = configService.GetSetting(ConfigurationSetting.LocationPath);
                    filePath = Path.Combine(locationPath, ".universal", endpoint.Path);
                }

                scriptBlock = File.ReadAllText(filePath);
            }

            using var ps = PowerShell.Create();

            // The newlines keep a help comment block at the very start of the function body, and
            // they stop a trailing line comment in the script from swallowing the closing brace.
            ps.AddScript("function Xyz { " + Environment.NewLine + scriptBlock + Environment.NewLine + " }");
            ps.AddStatement().AddScript(
                "Get-Command 'Xyz' -ErrorAction SilentlyContinue | Get-Help"
            );

            // The first pipeline output is the help object. It is returned as dynamic, so callers
            // read properties such as Synopsis and Parameters by name at run time.
            var members = ps.Invoke<object>().ToList();
            var member = members.First();

            return member;
        }
    }
}
