/*
 * Builds OpenAPI schema pieces for endpoint documentation. LoadComponents registers a schema for
 * each class in the loaded PowerShell class assemblies marked with DocumentationAttribute, built
 * by the Swashbuckle schema generator, and takes property defaults from the matching class in the
 * definition script. InputTypes reads YAML from an endpoint's help inputTypes, either one request
 * or a map keyed by HTTP method, and fills the operation's request body. It calls GetSchema for
 * each content type, which can only reference schemas already in the document's components at that
 * moment.
 */
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace PowerShellUniversal.Api
{
    public partial class EndpointDocService : IEndpointDocService
    {
        /// <summary>
        /// Returns one of three shapes: a reference to a registered component, an array, or a
        /// lowercased type. For example, "String" becomes type "string", and "Int[]" with no
        /// component named "int" becomes an array with items of type "int".
        /// </summary>
        private OpenApiSchema? GetSchema(string type, string? example, OpenApiDocument document)
        {
            _logger.LogDebug("Getting schema for {Type}", type);

            OpenApiSchema schema = new OpenApiSchema();
            // The lookup ignores case, and the reference Id uses the registered key's casing.
            var schemaKey = document.Components.Schemas.Keys.FirstOrDefault(m => m.EqualsIgnoreCase(type));
            if (schemaKey != null)
            {
                schema.Reference = new OpenApiReference()
                {
                    Type = ReferenceType.Schema,
                    Id = schemaKey
                };
            }
            else if (type.EndsWith("[]"))
            {
                schema.Type = "array";
                // Every "[]" is removed, so "int[][]" also yields a single-level array of "int".
                var typeName = type.Replace("[]", "");
                // Unlike the non-array branch, the item reference Id keeps the casing of the input
                // type rather than the registered key.
                if (document.Components.Schemas.Any(m => m.Key.EqualsIgnoreCase(typeName)))
                {
                    schema.Items = new OpenApiSchema()
                    {
                        Reference = new OpenApiReference()
                        {
                            Type = ReferenceType.Schema,
                            Id = typeName
                        }
                    };
                }
                else
                {
                    schema.Items = new OpenApiSchema()
                    {
                        Type = typeName.ToLower()
                    };
                }
            }
            else
            {
                schema.Type = type.ToLower();
            }

            if (example != null)
            {
                schema.Example = new OpenApiString(example);
            }

            return schema;
        }

        private void LoadComponents(OpenApiComponents components, string? definition)
        {
            _logger.LogDebug("Loading components");

            // Newest versions come first, so the newest definition of a class is added and the
            // ContainsKey check skips older copies with the same name.
            var powerShellAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(m => m.GetName().Name == "PowerShell Class Assembly")
                .OrderByDescending(m => m.GetName().Version);

            // Without a definition, no default values are applied to generated properties.
            Ast? astSource = definition == null ? null : ScriptBlock.Create(definition).Ast;
            // One repository is shared across all types, so schemas generated for nested or
            // referenced types build up here and are merged at the end.
            var generatedSchema = new SchemaRepository();
            foreach (var assembly in powerShellAssemblies)
            {
                foreach (var type in assembly.GetTypes().Where(m => m.CustomAttributes.Any(x => x.AttributeType == typeof(DocumentationAttribute))))
                {
                    if (!components.Schemas.ContainsKey(type.Name))
                    {
                        // The true argument also searches nested script blocks, and the first
                        // class with a case-insensitively matching name is used.
                        var matchingAst = astSource?.FindAll(m => m is TypeDefinitionAst ast && ast.Name.EqualsIgnoreCase(type.Name), true).FirstOrDefault();

                        _schemaGenerator.GenerateSchema(type, generatedSchema);

                        // Types whose generated schema is not stored under their plain class name
                        // are not added in this loop.
                        if (generatedSchema.Schemas.TryGetValue(type.Name, out var schema))
                        {
                            if (matchingAst != null)
                            {
                                foreach (var prop in schema.Properties)
                                {
                                    var match = matchingAst.FindAll(m => m is PropertyMemberAst ast && ast.Name.EqualsIgnoreCase(prop.Key), true).OfType<PropertyMemberAst>().FirstOrDefault();
                                    if (match?.InitialValue != null)
                                    {
                                        // String constants use their value. Other initializers use
                                        // their source text with surrounding double quotes trimmed,
                                        // so expressions stay unevaluated.
                                        prop.Value.Default = new OpenApiString(match.InitialValue is StringConstantExpressionAst stringConstant ? stringConstant.Value : match.InitialValue.ToString().Trim('"'));
                                    }
                                }
                            }

                            components.Schemas.Add(type.Name, schema);
                        }
                    }
                }
            }

            // TryAdd keeps entries that already exist and adds the dependent schemas produced
            // during generation.
            foreach (var schema in generatedSchema.Schemas)
            {
                components.Schemas.TryAdd(schema.Key, schema.Value);
            }
        }

        private void InputTypes(dynamic endpointHelp, OpenApiOperation apiOperation, OpenApiDocument document, string method)
        {
            _logger.LogDebug("Processing input types");

            try
            {
                // Each null-conditional step on the dynamic help object yields null when a level
                // is missing, which the next check treats as no input.
                var inputTypesString = (string)endpointHelp.inputTypes?.inputType?.type?.name?.ToString();

                // "None" means the endpoint takes no body.
                if (string.IsNullOrWhiteSpace(inputTypesString) || inputTypesString.TrimEnd().EqualsIgnoreCase("None")) return;

                // YAML does not allow tabs for indentation, so they become spaces before parsing.
                inputTypesString = inputTypesString.Replace("\t", "  ");

                var yaml = new YamlStream();
                yaml.Load(new StringReader(inputTypesString));
                var mapping = yaml.Documents.FirstOrDefault()?.RootNode as YamlMappingNode;

                OaRequest? oaRequest;
                // If any top-level key parses as an OperationType such as "post", the whole text
                // is read as a per-method map.
                if (mapping != null && mapping.Children.Keys.OfType<YamlScalarNode>().Any(key => Enum.TryParse(typeof(OperationType), key.Value, true, out _)))
                {
                    var requests = _deserializer.Deserialize<Dictionary<OperationType, OaRequest>>(inputTypesString);

                    // When the map has no entry for this method, oaRequest stays null and the
                    // method returns below. A method name that is not an OperationType throws and
                    // is handled by the catch.
                    requests.TryGetValue(Enum.Parse<OperationType>(method, true), out oaRequest);
                }
                else
                {
                    oaRequest = _deserializer.Deserialize<OaRequest>(inputTypesString);
                }

                if (oaRequest?.Content == null) return;

                foreach (var content in oaRequest.Content)
                {
                    // Required and Description get the same values on each pass, so they are set
                    // even when there is only one content entry.
                    apiOperation.RequestBody.Required = oaRequest.Required;
                    apiOperation.RequestBody.Description = oaRequest.Description;
                    apiOperation.RequestBody.Content.Add(content.Key, new OpenApiMediaType()
                    {
                        Schema = GetSchema(content.Value, oaRequest.Example, document)
                    });
                }
            }
            catch (Exception ex)
            {
                // The error text goes into the request body description so it appears in the
                // generated document, while the rest of the operation is still produced.
                apiOperation.RequestBody.Description = "Error processing input types. " + ex.Message;
                _logger.LogWarning(ex, "Error processing input types");
                return;
            }
        }
    }
}
