/*
 * Builds a ready-to-use chat agent from a stored AI agent record, choosing a provider-specific
 * client and wrapping the result in ConfiguredAgentClient. CreateConfiguredAgent validates the
 * model and key, then takes one of two paths. The GitHub Copilot path builds a CopilotClient and a
 * SessionConfig and hands the client and its StartAsync to the wrapper. The other path builds an
 * IChatClient for OpenAI, Anthropic or a custom OpenAI-compatible endpoint and turns it into an
 * agent with the tools. Both paths share CombineInstructions, so blank agent instructions fall
 * back to DefaultInstructions and extra instructions are appended after a blank line.
 */
using System.ClientModel;
using System.ClientModel.Primitives;
using Anthropic;
using Anthropic.Core;
using GitHub.Copilot;
using GitHub.Copilot.Rpc;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using OpenAI;
using PowerShellUniversal.Models.Intelligence;
using LibClientOptions = OpenAI.OpenAIClientOptions;

namespace PowerShellUniversal.Intelligence.Agent;

internal static class AgentClientFactory
{
    /// <summary>
    /// One shared instance, used only when CreateOpenAiChatClient gets a blank key, which only the
    /// Custom provider can pass through validation.
    /// </summary>
    private static readonly AuthenticationPolicy NoAuthenticationPolicy = new AnonymousAuthenticationPolicy();

    /// <summary>
    /// Substituted by CombineInstructions whenever the agent's own instructions are null or
    /// whitespace.
    /// </summary>
    internal const string DefaultInstructions = "You are a helpful AI assistant running in PowerShell Universal. Use the tools available to you when they help complete the user's request, and answer clearly and concisely.";

    /// <summary>
    /// The tools sequence is enumerated once into a list, so both provider paths see the same
    /// tools. The httpClient reaches only the OpenAI, Anthropic and Custom clients, never the
    /// Copilot path.
    /// </summary>
    public static ConfiguredAgentClient CreateConfiguredAgent(AiAgent agent, string apiKey, IEnumerable<AITool> tools, string? additionalInstructions = null, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(tools);

        if (string.IsNullOrWhiteSpace(agent.Model))
        {
            var agentName = string.IsNullOrWhiteSpace(agent.Name) ? "(unnamed)" : agent.Name;
            throw new InvalidOperationException($"AI agent '{agentName}' must specify a model.");
        }

        // Custom is the only known provider that may have a blank key. The message names a GitHub
        // user token for Copilot and an API key for the rest.
        if (ProviderRequiresApiKey(agent.Provider) && string.IsNullOrWhiteSpace(apiKey))
        {
            var provider = agent.Provider == AiProvider.GitHubCopilot ? "GitHub user token" : "API key";
            throw new InvalidOperationException($"AI provider '{agent.Provider}' requires a {provider}.");
        }

        var aiTools = tools.ToList();

        // Copilot returns early because it is built on CopilotClient rather than an IChatClient. A
        // null or blank token was already rejected by the check above.
        if (agent.Provider == AiProvider.GitHubCopilot)
            return CreateGitHubCopilotAgent(agent, apiKey ?? throw new InvalidOperationException("GitHub user token is required."), aiTools, additionalInstructions);

        // For Custom the key may be null or blank. CreateOpenAiChatClient then sends requests
        // without credentials. Provider values outside the three listed throw
        // NotSupportedException.
        var client = agent.Provider switch
        {
            AiProvider.OpenAI => CreateOpenAiChatClient(agent.Model, apiKey!, null, httpClient),
            AiProvider.Anthropic => CreateAnthropicChatClient(agent.Model, apiKey!, httpClient),
            AiProvider.Custom => CreateOpenAiChatClient(agent.Model, apiKey!, GetCustomProviderUri(agent), httpClient),
            _ => throw new NotSupportedException($"AI provider '{agent.Provider}' is not supported.")
        };

        // A blank name or description is passed as null rather than as an empty or whitespace
        // string.
        var aiAgent = client.AsAIAgent(
            instructions: CombineInstructions(agent.Instructions, additionalInstructions),
            name: string.IsNullOrWhiteSpace(agent.Name) ? null : agent.Name,
            description: string.IsNullOrWhiteSpace(agent.Description) ? null : agent.Description,
            tools: aiTools);

        return new ConfiguredAgentClient(aiAgent);
    }

    /// <summary>
    /// The agent is told it does not own the client. The client itself and its StartAsync delegate
    /// go to ConfiguredAgentClient, which therefore holds both.
    /// </summary>
    private static ConfiguredAgentClient CreateGitHubCopilotAgent(AiAgent agent, string token, IReadOnlyCollection<AITool> tools, string? additionalInstructions)
    {
        var copilotClient = new CopilotClient(new CopilotClientOptions
        {
            GitHubToken = token,
            UseLoggedInUser = false
        });

        var sessionConfig = CreateGitHubCopilotSessionConfig(agent, tools, additionalInstructions);

        var aiAgent = copilotClient.AsAIAgent(
            sessionConfig: sessionConfig,
            ownsClient: false,
            name: string.IsNullOrWhiteSpace(agent.Name) ? null : agent.Name,
            description: string.IsNullOrWhiteSpace(agent.Description) ? null : agent.Description);

        return new ConfiguredAgentClient(aiAgent, copilotClient.StartAsync, copilotClient);
    }

    /// <summary>
    /// Every tool must be an AIFunctionDeclaration; any other kind makes ToList throw
    /// NotSupportedException while the config is built. The agent's combined instructions are
    /// appended to the system message rather than replacing it. Config discovery, skills and custom
    /// instructions are switched off.
    /// </summary>
    internal static SessionConfig CreateGitHubCopilotSessionConfig(AiAgent agent, IEnumerable<AITool> tools, string? additionalInstructions = null)
    {
        ArgumentNullException.ThrowIfNull(agent);
        ArgumentNullException.ThrowIfNull(tools);

        var agentInstructions = CombineInstructions(agent.Instructions, additionalInstructions);

        var sessionConfig = new SessionConfig
        {
            Model = agent.Model,
            Tools = tools.Select(tool =>
                tool is AIFunctionDeclaration declaration
                    ? declaration
                    : throw new NotSupportedException($"AI tool '{tool.Name}' is not supported by GitHub Copilot.")).ToList(),
            AvailableTools = new ToolSet().AddCustom("*"),
            OnPermissionRequest = delegate { return Task.FromResult(PermissionDecision.Reject()); },
            EnableConfigDiscovery = false,
            EnableSkills = false,
            SkipCustomInstructions = true,
            SystemMessage = new SystemMessageConfig
            {
                Mode = SystemMessageMode.Append,
                Content = agentInstructions
            }
        };
        return sessionConfig;
    }

    /// <summary>
    /// Unknown providers return false, so they fall through to the NotSupportedException in the
    /// provider switch rather than failing with a key error.
    /// </summary>
    private static bool ProviderRequiresApiKey(AiProvider provider)
    {
        return provider switch
        {
            AiProvider.OpenAI => true,
            AiProvider.Anthropic => true,
            AiProvider.Custom => false,
            AiProvider.GitHubCopilot => true,
            _ => false
        };
    }

    /// <summary>
    /// Two separate failures, a blank URI and one that does not parse as absolute, each give their
    /// own message naming the agent or "(unnamed)".
    /// </summary>
    private static Uri GetCustomProviderUri(AiAgent agent)
    {
        if (string.IsNullOrWhiteSpace(agent.Uri))
        {
            var agentName = string.IsNullOrWhiteSpace(agent.Name) ? "(unnamed)" : agent.Name;
            throw new InvalidOperationException($"AI agent '{agentName}' must specify a URI when using the custom provider.");
        }

        if (!Uri.TryCreate(agent.Uri, UriKind.Absolute, out var uri))
        {
            var agentName = string.IsNullOrWhiteSpace(agent.Name) ? "(unnamed)" : agent.Name;
            throw new InvalidOperationException($"AI agent '{agentName}' must specify a valid absolute URI when using the custom provider.");
        }

        return uri;
    }

    private static IChatClient CreateOpenAiChatClient(
        string model,
        string apiKey,
        Uri? endpoint,
        HttpClient? httpClient)
    {
        // The Endpoint is set only for Custom; OpenAI keeps the library's default endpoint.
        var options = new LibClientOptions();
        if (endpoint is not null)
        {
            options.Endpoint = endpoint;
        }

        if (httpClient is not null)
        {
            // A caller-supplied HttpClient becomes the pipeline transport, so requests go through
            // it.
            options.Transport = new HttpClientPipelineTransport(httpClient);
        }

        // A blank key selects the pass-through policy, so no credential is attached to requests.
        OpenAIClient client = string.IsNullOrWhiteSpace(apiKey)
            ? new OpenAIClient(NoAuthenticationPolicy, options)
            : new OpenAIClient(new ApiKeyCredential(apiKey), options);

        return client.GetChatClient(model).AsIChatClient();
    }

    private static IChatClient CreateAnthropicChatClient(string model, string apiKey, HttpClient? httpClient)
    {
        var options = new ClientOptions
        {
            ApiKey = apiKey
        };

        if (httpClient is not null)
        {
            options.HttpClient = httpClient;
        }

        IAnthropicClient client = new AnthropicClient(options);
        return client.AsIChatClient(model);
    }


    /// <summary>
    /// Blank sections are dropped and the rest trimmed. For example, " Be brief. " and "Use tables"
    /// give "Be brief.", a blank line, then "Use tables". The base is never blank, so the result is
    /// never empty.
    /// </summary>
    private static string CombineInstructions(string? agentInstructions, string? additionalInstructions)
    {
        var baseInstructions = string.IsNullOrWhiteSpace(agentInstructions) ? DefaultInstructions : agentInstructions;
        var sections = new[] { baseInstructions, additionalInstructions }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim());

        return string.Join(Environment.NewLine + Environment.NewLine, sections);
    }

    /// <summary>
    /// Adds nothing to the message and simply forwards it to the next policy in the pipeline, in
    /// both the sync and async paths.
    /// </summary>
    private sealed class AnonymousAuthenticationPolicy : AuthenticationPolicy
    {
        public override void Process(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
        {
            ProcessNext(message, pipeline, currentIndex);
        }

        public override ValueTask ProcessAsync(PipelineMessage message, IReadOnlyList<PipelinePolicy> pipeline, int currentIndex)
        {
            return ProcessNextAsync(message, pipeline, currentIndex);
        }
    }
}
