/*
 * Turns public instance methods of BuiltInTools into AITool functions for an agent editing
 * session, filling some parameters from the edit context and request instead of from model
 * arguments. Create finds the method by name and takes the tool name and description from its
 * McpServerTool and Description attributes. It also attaches a per-parameter binding callback and
 * MarshalResult, which reduces every result to text. The Create*Tool helpers supply those
 * callbacks. Hidden bindings remove a parameter from the schema and fill it from context or
 * identity. Defaulted bindings read one of several argument names with a fallback. Scoped-path
 * bindings send paths through AgentEditBuiltInToolsFactory.ResolveScopedPath.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.AI;
using PowerShellUniversal.Intelligence.Mcp;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Intelligence.Agent;

internal sealed class AgentEditBuiltInToolBuilder
{
    private const string UniversalModule = "Universal";

    private readonly BuiltInTools builtInTools;
    private readonly AgentEditContext context;
    private readonly AgentEditRequest request;

    public AgentEditBuiltInToolBuilder(BuiltInTools builtInTools, AgentEditContext context, AgentEditRequest request)
    {
        this.builtInTools = builtInTools;
        this.context = context;
        this.request = request;
    }

    /// <summary>
    /// An explicit name or description overrides the attribute-derived one. The result schema is
    /// excluded, and every return value goes through MarshalResult.
    /// </summary>
    public AITool Create(string methodName, Func<ParameterInfo, AIFunctionFactoryOptions.ParameterBindingOptions?>? configureParameterBinding = null, string? name = null, string? description = null)
    {
        var method = ResolveMethod(methodName);
        return AIFunctionFactory.Create(
            method,
            builtInTools,
            new AIFunctionFactoryOptions
            {
                Name = name ?? GetToolName(method),
                Description = description ?? GetToolDescription(method),
                ConfigureParameterBinding = configureParameterBinding == null ? null : parameter => configureParameterBinding(parameter) ?? default,
                ExcludeResultSchema = true,
                MarshalResult = MarshalResult
            });
    }

    public AITool CreateListResourcesTool()
    {
        // The "type" parameter accepts either "resourceType" or "type", with "resourceType" tried
        // first. When both are absent it uses the resource type being edited. The filter defaults
        // to an empty string.
        return Create(nameof(BuiltInTools.ListResourcesAsync), parameter =>
        {
            return parameter.Name switch
            {
                "type" => BindFromArgumentsOrDefault(context.ResourceType, "resourceType", "type"),
                "filter" => BindFromArgumentsOrDefault(string.Empty, "filter"),
                _ => null
            };
        });
    }

    public AITool CreateReloadResourceTool()
    {
        return Create(nameof(BuiltInTools.ReloadResourceAsync), parameter =>
        {
            if (parameter.Name != "resourceType")
                return null;

            // Hidden and forced to the context's reload type, so the model cannot choose which
            // resource type is reloaded.
            return BindHidden(_ => context.ReloadResourceType);
        });
    }

    /// <summary>
    /// All three path parameter names share the same defaultToPrimaryFile flag, so a missing
    /// sourcePath and a missing destinationPath fall back to the same location.
    /// </summary>
    public AITool CreateScopedPathTool(string methodName, bool defaultToPrimaryFile)
    {
        return Create(methodName, parameter =>
        {
            return parameter.Name switch
            {
                "path" => BindScopedPath(defaultToPrimaryFile, "path"),
                "sourcePath" => BindScopedPath(defaultToPrimaryFile, "sourcePath"),
                "destinationPath" => BindScopedPath(defaultToPrimaryFile, "destinationPath"),
                _ => null
            };
        });
    }

    public AITool CreateCommandHelpTool()
    {
        return Create(nameof(BuiltInTools.GetCommandHelp), parameter =>
        {
            return parameter.Name switch
            {
                "module" => BindHidden(_ => UniversalModule),
                "parameter" => BindFromArgumentsOrDefault(string.Empty, "parameter"),
                _ => null
            };
        });
    }

    public AITool CreateInvokeGetEndpointTool()
    {
        return Create(nameof(BuiltInTools.InvokeGetEndpointAsync), parameter =>
        {
            return parameter.Name switch
            {
                "userIdentityName" => BindHidden(_ => request.UserIdentityName),
                "userRoles" => BindHidden(_ => request.UserRoles),
                "isAuthenticated" => BindHidden(_ => request.IsAuthenticated),
                _ => null
            };
        }, name: "invoke_get_endpoint");
    }

    /// <summary>
    /// A missing argument arrives as null. ResolveScopedPath then falls back to the primary file or
    /// the scope root, and it throws for paths outside the scope.
    /// </summary>
    private AIFunctionFactoryOptions.ParameterBindingOptions BindScopedPath(bool defaultToPrimaryFile, params string[] argumentNames)
    {
        return new AIFunctionFactoryOptions.ParameterBindingOptions
        {
            BindParameter = (_, arguments) =>
            {
                return AgentEditBuiltInToolsFactory.ResolveScopedPath(
                    context,
                    GetArgumentValue(arguments, argumentNames)?.ToString(),
                    defaultToPrimaryFile);
            }
        };
    }

    /// <summary>
    /// The default is returned as given, without coercion, when no listed name has a non-null
    /// value.
    /// </summary>
    private static AIFunctionFactoryOptions.ParameterBindingOptions BindFromArgumentsOrDefault(object defaultValue, params string[] argumentNames)
    {
        return new AIFunctionFactoryOptions.ParameterBindingOptions
        {
            BindParameter = (parameter, arguments) =>
            {
                var value = GetArgumentValue(arguments, argumentNames);
                if (value is null)
                    return defaultValue;

                return CoerceArgumentValue(value, parameter.ParameterType);
            }
        };
    }

    private static AIFunctionFactoryOptions.ParameterBindingOptions BindHidden(Func<AIFunctionArguments, object?> bindValue)
    {
        return new AIFunctionFactoryOptions.ParameterBindingOptions
        {
            BindParameter = (_, arguments) => bindValue(arguments),
            ExcludeFromSchema = true
        };
    }

    /// <summary>
    /// The first name with a non-null value wins. A key that is present but null is skipped, so
    /// later names are still tried.
    /// </summary>
    private static object? GetArgumentValue(AIFunctionArguments arguments, params string[] argumentNames)
    {
        foreach (var argumentName in argumentNames)
        {
            if (arguments.TryGetValue(argumentName, out var value) && value is not null)
                return value;
        }

        return null;
    }

    /// <summary>
    /// Nullable targets are unwrapped first, so an int? parameter accepts an int. A JsonElement
    /// becomes a string or is deserialized into the target type. Other IConvertible values go
    /// through Convert.ChangeType, for example a long 3 to int. Anything else is returned
    /// unchanged.
    /// </summary>
    private static object? CoerceArgumentValue(object value, Type targetType)
    {
        var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (underlyingType.IsInstanceOfType(value))
            return value;

        if (value is JsonElement jsonElement)
        {
            if (underlyingType == typeof(string))
            {
                return jsonElement.ValueKind == JsonValueKind.String
                    ? jsonElement.GetString() ?? string.Empty
                    : jsonElement.ToString();
            }

            return JsonSerializer.Deserialize(jsonElement.GetRawText(), underlyingType);
        }

        if (underlyingType == typeof(string))
            return value.ToString() ?? string.Empty;

        if (value is IConvertible)
            return Convert.ChangeType(value, underlyingType);

        return value;
    }

    /// <summary>
    /// Null becomes an empty string, and strings pass through. A FileSystemItem with non-blank
    /// content yields only its content. Every other value is JSON-serialized.
    /// </summary>
    private static ValueTask<object?> MarshalResult(object? value, Type resultType, CancellationToken cancellationToken)
    {
        if (value is null)
            return ValueTask.FromResult<object?>(string.Empty);

        if (value is string stringValue)
            return ValueTask.FromResult<object?>(stringValue);

        if (value is FileSystemItem fileSystemItem && !string.IsNullOrWhiteSpace(fileSystemItem.Content))
            return ValueTask.FromResult<object?>(fileSystemItem.Content);

        return ValueTask.FromResult<object?>(JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Single throws when no public instance method, or more than one overload, has the given name.
    /// </summary>
    private static MethodInfo ResolveMethod(string methodName)
    {
        return typeof(BuiltInTools)
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Single(method => method.Name == methodName);
    }

    private static string GetToolName(MethodInfo method)
    {
        return method.GetCustomAttribute<ModelContextProtocol.Server.McpServerToolAttribute>()?.Name ?? method.Name;
    }

    private static string GetToolDescription(MethodInfo method)
    {
        return method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? method.Name;
    }
}
