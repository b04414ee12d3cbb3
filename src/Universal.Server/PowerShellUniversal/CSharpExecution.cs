/*
 * Compiles a C# snippet read from a file into an in-memory assembly and runs it later by id.
 * CompileFunction wraps the snippet in a generated class, compiles and loads it, and stores a
 * reflection-based delegate plus its kind under a new Guid. InvokeFunction looks the delegate up
 * by that Guid and maps missing ids, null results and exceptions to ApiResponse status codes. The
 * two dictionaries share the same keys, so CompileFunction must run before InvokeFunction for a
 * given id.
 */
using System.Collections.Immutable;
using System.Runtime.Loader;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal;

/// <summary>
/// Api is the only kind; GetFileContents throws for any other value.
/// </summary>
public enum FunctionType
{
    Api
}

public class CSharpExecutionService
{
    /// <summary>
    /// Holds delegates that call each generated Execute method; _functionsTypes records the kind
    /// for the same id and decides whether results are wrapped in ApiResponse.
    /// </summary>
    Dictionary<Guid, Func<object,object>> _functions;
    Dictionary<Guid, FunctionType> _functionsTypes;
    ILogger _logger;
    IServiceProvider _serviceProvider;
    public CSharpExecutionService(ILogger<CSharpExecutionService> logger, IServiceProvider serviceProvider)
    {
        _functions = new Dictionary<Guid, Func<object,object>>();
        _functionsTypes = new  Dictionary<Guid, FunctionType>();
        _logger = logger;
        _serviceProvider = serviceProvider;
    }
    public Guid CompileFunction(FunctionType type, string path)
    {
        MethodInfo method = null;
        var fileContents = File.ReadAllText(path);
        // The "N" format gives 32 hex digits with no hyphens, so "c" plus the id is a valid and
        // unique class name; the lookup below rebuilds the same name.
        var id = Guid.NewGuid();
        var fileContents2 = GetFileContents(type, id.ToString("N"), fileContents);
        var syntaxTree = CSharpSyntaxTree.ParseText(fileContents2);
        
        // The runtime's reference assemblies stand beside System.Private.CoreLib (the shared framework).
        var assemblyPath = Path.GetDirectoryName(typeof(object).Assembly.Location);
        // Besides the core library and Linq, this references the assemblies defining
        // ExecutionClass and ApiRequest so the generated class compiles against them.
        var references = new MetadataReference[] { 
            MetadataReference.CreateFromFile(typeof(object).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(System.Linq.Enumerable).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(CSharpExecutionService).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(ExecutionClass).Assembly.Location),
            MetadataReference.CreateFromFile(typeof(ApiRequest).Assembly.Location),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath, "System.Runtime.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath, "System.ComponentModel.dll")),
            MetadataReference.CreateFromFile(Path.Combine(assemblyPath, "netstandard.dll"))
        };
        // The random assembly name keeps repeated compilations distinct.
        var compilation = CSharpCompilation.Create(Path.GetRandomFileName(), new[] { syntaxTree }, references,           
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary));

        using (var ms = new MemoryStream())
        {
            var result = compilation.Emit(ms);
            if (!result.Success)
            {
                var failures = result.Diagnostics.Where(diagnostic =>
                    diagnostic.IsWarningAsError ||
                    diagnostic.Severity == DiagnosticSeverity.Error);

                // The throw sits inside the loop, so only the first error is logged and its
                // message becomes the exception text.
                foreach (var diagnostic in failures)
                {
                    _logger.LogError("{0}: {1}", diagnostic.Id, diagnostic.GetMessage());
                    throw new Exception(diagnostic.GetMessage());
                }
            }

            ms.Seek(0, SeekOrigin.Begin);

            var assemblyBinary = ms.ToArray();
            var dynamicAssembly = System.Reflection.Assembly.Load(assemblyBinary);

            // The generated class has no namespace, so its simple name is enough.
            Type? type2 = dynamicAssembly.GetType($"c{id:N}");
            method = type2?.GetMethod("Execute");
            if (method == null)
                throw new Exception();

            // Sets the public static ServiceProvider property, found through the class hierarchy,
            // before the delegate is registered, so every invocation can use it.
            type2.GetProperty("ServiceProvider", BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).SetValue(null, _serviceProvider);
            // MethodInfo.Invoke wraps exceptions thrown by Execute in TargetInvocationException,
            // so InvokeFunction catches that wrapper.
            _functions.Add(id, (object obj) => method.Invoke(null, new object[] { obj }));
            _functionsTypes.Add(id, FunctionType.Api);
            return id;
        }
    }

    /// <summary>
    /// An unknown id yields 404, a null result from an Api function yields 200, and an exception
    /// yields 500 with the message as plain text.
    /// </summary>
    public object InvokeFunction(Guid funcId, object input)
    {
        try
        {
            if (!_functions.ContainsKey(funcId))
                if (!_functionsTypes.ContainsKey(funcId) || _functionsTypes[funcId] == FunctionType.Api)
#pragma warning disable IDE0017 // Simplify object initialization
                    return new ApiResponse()
                    {
                        StatusCode = 404
                    };
            // Without an explicit return, the snippet falls through to the template's "return new
            // ApiResponse()", so null arises only when the snippet itself returns null.
            var result = _functions[funcId](input);
            // Api response is null = all good
            if (result == null && _functionsTypes[funcId] == FunctionType.Api)
                return new ApiResponse()
                {
                    StatusCode = 200                        
                };
            return result;
        }
        catch (Exception ex)
        {            
            if (_functionsTypes[funcId] == FunctionType.Api)
                return new ApiResponse()
                {
                    StatusCode = 500,
                    ContentType = "text/plain",
                    Body = ex.Message
                };
            throw;
        }
    }

    string GetFileContents(FunctionType type, string id, string fileContents)
    {
        if (type == FunctionType.Api)
        {
            // The snippet becomes the body of Execute and can use the request parameter; doubled
            // braces produce literal braces in this interpolated string.
            return $@"
                using PowerShellUniversal;
                
                public class c{id} : ExecutionClass {{ 
                    public static ApiResponse Execute(ApiRequest request) 
                    {{ 
                        {fileContents} 

                        return new ApiResponse();
                    }} 
                }}";
        }
        throw new Exception("Unknown content type");
    }
}
