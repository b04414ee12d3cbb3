/*
 * Fills an OpenAPI operation from a dynamic help object: request-body examples and response
 * definitions. Examples copies one example's title, code and joined remarks into every media type
 * of the operation's request body. OutputTypes reads the return-value type name as YAML text,
 * turns each entry into a response, and builds content schemas through GetSchema. Both methods
 * change the operation they are given.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using YamlDotNet.Serialization;

namespace PowerShellUniversal.Api;

public partial class EndpointDocService : IEndpointDocService
{
    private void Examples(dynamic endpointHelp, OpenApiOperation apiOperation)
    {
        dynamic x = endpointHelp.examples;
        var example = x?.example;

        if (example == null)
            return;

        var title = example.title.ToString();
        var code = example.code.ToString();

        // When there are no remarks, nothing is added, even if a title and code exist.
        if (example.remarks == null) return;
        string remarks = string.Empty;

        // Remark lines are joined with no separator, so lines "A" and "B" become "AB".
        foreach (var line in example.remarks)
        {
            remarks += line.Text.ToString();
        }

        // The same example is added under its title to each request-body media type.
        foreach (KeyValuePair<string, OpenApiMediaType> keyValuePair in apiOperation.RequestBody.Content)
        {
            var examples = keyValuePair.Value.Examples;

            examples.Add(new KeyValuePair<string, OpenApiExample>(title, new OpenApiExample
            {
                Value = new OpenApiString(code),
                Description = remarks,
            }));
        }
    }
    private void OutputTypes(dynamic endpointHelp, OpenApiOperation apiOperation, OpenApiDocument document)
    {
        _logger.LogDebug("Processing output types");

        try
        {
            // The type name holds YAML text: a map whose keys become response keys.
            string returnValue = endpointHelp.returnValues?.returnValue?.type?.name?.ToString();
            // "System.Object" counts as having no response definitions.
            if (string.IsNullOrWhiteSpace(returnValue) || returnValue == "System.Object")
                return;

            // Replace tabs since they are not accepted in a YAML file.
            returnValue = returnValue.Replace("\t", "  ");
            var responses = _deserializer.Deserialize<Dictionary<string, OaResponse>>(returnValue);

            foreach (var response in responses)
            {
                var content = new OpenApiResponse { Description = response.Value.Description };
                // Adding a key that the operation already has throws, and the catch below reports
                // it.
                apiOperation.Responses.Add(response.Key, content);

                if (response.Value.Content is not null)
                {
                    foreach (var oaContent in response.Value.Content)
                    {
                        content.Content.Add(oaContent.Key, new OpenApiMediaType
                        {
                            Schema = GetSchema(oaContent.Value, response.Value.Example, document)
                        });
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The error appears in the generated document, and any responses added before the
            // failure stay.
            apiOperation.RequestBody.Description = "Error processing output types. " + e.Message;
            _logger.LogWarning(e, "Error processing output types");
        }
    }
}
