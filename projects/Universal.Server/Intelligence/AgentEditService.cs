using System.Text.Json;
using Microsoft.Extensions.AI;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Services;
using Universal.Server.Services.Admin;
using UniversalAutomation;

namespace PowerShellUniversal.Intelligence.Agent;

/// <summary>
/// The admin console's chat: one prompt of a user to an agent offered in chat, about the resource
/// the chat was opened on. The agent gets the resource's briefing (IAgentEditContextFactory) on top
/// of its instructions and the built-in tools the user's roles and chat permissions allow
/// (IAgentEditBuiltInToolsFactory); each tool call and result is reported as it happens.
/// </summary>
internal sealed class AgentEditService(
    IDatabase database,
    ISecretManagerService secrets,
    IPermissionHandler permissions,
    IAgentEditContextFactory contextFactory,
    IAgentEditBuiltInToolsFactory toolsFactory,
    IHttpService httpService = null) : IAgentEditService
{
    public Task<AgentEditResponse> SendAsync(AgentEditRequest request, CancellationToken cancellationToken = default) =>
        SendStreamingAsync(request, (_, _) => Task.CompletedTask, cancellationToken);

    public async Task<AgentEditResponse> SendStreamingAsync(AgentEditRequest request, Func<AgentEditUpdate, CancellationToken, Task> onUpdate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Prompt))
            throw new ArgumentException("A prompt is required.", nameof(request));

        var agent = database.GetTable<AiAgent>().ToList().FirstOrDefault(m => string.Equals(m.Name, request.AgentName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (agent == null || !AgentEditChatAvailability.IsAvailable(agent, permissions, request.UserIdentityName, request.UserPermissions.ToArray(), request.UserRoles.ToArray()))
            throw new InvalidOperationException($"The agent '{request.AgentName}' is not available in chat.");

        var context = await contextFactory.CreateAsync(request.ResourceType ?? string.Empty, request.ResourceIdentifier, agent.Name, cancellationToken);
        var tools = toolsFactory.CreateTools(context, request).OfType<AIFunction>().Select(m => (AITool)new ReportingFunction(m, onUpdate)).ToList();
        await onUpdate(new AgentEditUpdate { Kind = AgentEditUpdateKind.Status, Text = $"{agent.Name} is working on {context.DisplayName}." }, cancellationToken);

        using var httpClient = httpService?.GetClient();
        await using var client = AgentClientFactory.CreateConfiguredAgent(agent, ResolveApiKey(agent, request.UserRoles), tools, context.SystemContext, httpClient);
        await client.StartAsync(cancellationToken);
        var session = await client.Agent.CreateSessionAsync(cancellationToken);
        var response = await client.Agent.RunAsync(request.Prompt, session, cancellationToken: cancellationToken);

        await onUpdate(new AgentEditUpdate { Kind = AgentEditUpdateKind.ResponseChunk, Text = response.Text }, cancellationToken);
        return new AgentEditResponse { Text = response.Text };
    }

    /// <summary>
    /// The key in the agent's credential variable, which may be restricted to roles the user must
    /// hold (as for an AI prompt job). A Custom provider may run without a credential.
    /// </summary>
    private string ResolveApiKey(AiAgent agent, IReadOnlyList<string> roles)
    {
        if (string.IsNullOrWhiteSpace(agent.Credential))
            return null;

        var variable = database.Variables.FirstOrDefault(m => m.Name == agent.Credential)
            ?? throw new InvalidOperationException($"Credential '{agent.Credential}' not found in database variables.");
        if (variable.Role is { Count: > 0 } && !variable.Role.Intersect(roles, StringComparer.OrdinalIgnoreCase).Any())
            throw new InvalidOperationException($"The credential '{variable.Name}' can not be used for the roles '{string.Join(",", roles)}'.");

        var key = secrets.GetSecret<string>(variable.Vault, variable.Name);
        return string.IsNullOrEmpty(key) ? throw new InvalidOperationException($"Secret for credential '{agent.Credential}' not found in secret manager.") : key;
    }

    /// <summary>A tool that reports its call and its result (or failure) before handing either on.</summary>
    private sealed class ReportingFunction(AIFunction inner, Func<AgentEditUpdate, CancellationToken, Task> onUpdate) : DelegatingAIFunction(inner)
    {
        protected override async ValueTask<object> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
        {
            var callId = FunctionInvokingChatClient.CurrentContext?.CallContent.CallId;
            await onUpdate(new AgentEditUpdate { Kind = AgentEditUpdateKind.ToolCall, ToolCallId = callId, ToolName = Name, ArgumentsJson = JsonSerializer.Serialize(arguments.ToDictionary(m => m.Key, m => m.Value)) }, cancellationToken);
            object result;
            try
            {
                result = await base.InvokeCoreAsync(arguments, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await onUpdate(new AgentEditUpdate { Kind = AgentEditUpdateKind.ToolResult, ToolCallId = callId, ToolName = Name, Text = ex.Message }, cancellationToken);
                throw;
            }

            await onUpdate(new AgentEditUpdate { Kind = AgentEditUpdateKind.ToolResult, ToolCallId = callId, ToolName = Name, Text = result as string ?? JsonSerializer.Serialize(result) }, cancellationToken);
            return result;
        }
    }
}
