/*
 * Captures a middleware's name, type, timeout, script text and inspected parameters, and wraps the
 * continuation callback that middleware scripts call to pass control onward.
 */
using System.Management.Automation.Language;
using CronExpressionDescriptor;

namespace PowerShellUniversal.Automation.Middleware;

internal sealed class MiddlewareScript(PowerShellMiddleware middleware)
{
    public string Name { get; } = middleware.Name ?? string.Empty;
    public MiddlewareType Type { get; } = middleware.Type;
    public TimeSpan Timeout { get; } = middleware.GetTimeout();
    public string ScriptBlock { get; } = middleware.ScriptBlock ?? string.Empty;
    public MiddlewareScriptParameters Parameters { get; } = MiddlewareScriptParameters.Inspect(middleware.ScriptBlock);
    /// <summary>
    /// Http middleware counts as legacy when its script declares no next parameter or fails to
    /// parse.
    /// </summary>
    public bool IsLegacyHttp => Type == MiddlewareType.Http && (!Parameters.HasNext || Parameters.ParseError != null);
}

public sealed class MiddlewareNext
{
    internal const string VariableName = "__PSUMiddlewareNext";
    /// <summary>
    /// The script invokes the object stored under VariableName, so the two names must match.
    /// </summary>
    internal const string Script = "$__PSUMiddlewareNext.Invoke()";
    private readonly Action _next;

    internal MiddlewareNext(Action next) => _next = next;
    public void Invoke() => _next();
}
