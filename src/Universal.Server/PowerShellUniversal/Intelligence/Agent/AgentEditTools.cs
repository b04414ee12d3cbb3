/*
 * Declares two factories for agent edits: one builds an AgentEditContext for a resource type,
 * resource identifier and agent name, and the other turns that context and an AgentEditRequest
 * into AI tools.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using PowerShellUniversal.Services;
using UniversalAutomation;

namespace PowerShellUniversal.Intelligence.Agent;

internal interface IAgentEditContextFactory
{
    /// <summary>
    /// The cancellation token defaults to none, so callers can omit it.
    /// </summary>
    Task<AgentEditContext> CreateAsync(string resourceType, string resourceIdentifier, string agentName, CancellationToken cancellationToken = default);
}

internal interface IAgentEditBuiltInToolsFactory
{
    IReadOnlyCollection<AITool> CreateTools(AgentEditContext context, AgentEditRequest request);
}
