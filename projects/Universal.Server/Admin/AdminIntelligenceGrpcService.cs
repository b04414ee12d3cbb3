using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using static Universal.Server.Services.Admin.AdminResourceAccess;
using AgentModel = PowerShellUniversal.Models.Intelligence.AiAgent;
using ToolModel = PowerShellUniversal.Models.Intelligence.AiTool;
using McpServerModel = PowerShellUniversal.Models.Intelligence.McpServer;
using Script = PowerShellUniversal.Script;
using Variable = PowerShellUniversal.Variable;
using Role = PowerShellUniversal.Role;
using ExecutionEnvironment = PowerShellUniversal.ExecutionEnvironment;
using Computer = PowerShellUniversal.Computer;

namespace Universal.Server.Services.Admin;

/// <summary>
/// IntelligenceService over the AI model services: agents ("intelligence.agents"), tools
/// ("intelligence.tools") and MCP servers ("intelligence.mcpservers") are listed, read, created,
/// updated and deleted, and the options of their forms given. Every call is refused while the AI
/// features are switched off in the settings. The console's chat goes to IAgentEditService, about
/// the resource of the console page it was opened on; stored conversations and prompts answer
/// Unimplemented.
/// </summary>
internal sealed class AdminIntelligenceGrpcService(
    IModelService<AgentModel> agents,
    IModelService<ToolModel> tools,
    IModelService<McpServerModel> servers,
    IDatabase database,
    IPermissionHandler permissions,
    IConfigurationService configuration,
    IGitSyncService gitSync,
    IGitSettingsService gitSettings,
    INodeNameService nodeName,
    IAgentEditService agentEdit) : IntelligenceService.IntelligenceServiceBase
{
    private const string Agents = "intelligence.agents";
    private const string Tools = "intelligence.tools";
    private const string Servers = "intelligence.mcpservers";
    private readonly AdminResourceAccess access = new(database, permissions, configuration, gitSync, gitSettings, nodeName);

    public override async Task<AiAdministrationOptions> GetOptions(GetAiOptionsRequest request, ServerCallContext context)
    {
        RequireEnabled();
        var result = new AiAdministrationOptions
        {
            CanReadAgents = await access.AuthorizedAsync(context, Agents, "read"),
            CanReadTools = await access.AuthorizedAsync(context, Tools, "read"),
            CanReadMcpServers = await access.AuthorizedAsync(context, Servers, "read"),
            CanCreateAgents = await access.AuthorizedAsync(context, Agents, "create"),
            CanCreateTools = await access.AuthorizedAsync(context, Tools, "create"),
            CanCreateMcpServers = await access.AuthorizedAsync(context, Servers, "create"),
            PageSize = 20,
        };
        result.Providers.Add(Enum.GetNames(typeof(AgentModel).GetProperty(nameof(AgentModel.Provider))!.PropertyType));
        result.Credentials.Add(database.Get<Variable>().Select(item => item.Name).OfType<string>());
        result.Tools.Add((await tools.GetAll()).Select(tool => tool.Name));
        result.Roles.Add(database.Get<Role>().Select(item => item.Name).OfType<string>());
        result.Scripts.Add(database.Get<Script>().Select(item => item.FullPath).OfType<string>());
        result.Environments.Add(database.Get<ExecutionEnvironment>().Where(item => !item.Disabled).Select(item => item.Name).OfType<string>());
        result.Computers.Add(database.Get<Computer>().Select(item => item.Name).OfType<string>());
        result.McpTools.Add((await tools.GetAll()).Select(tool => new McpToolOption { Name = tool.Name, Description = tool.Description ?? "", RequiresAuthentication = tool.Authenticated, McpEnabled = tool.Mcp, Roles = { tool.Roles ?? [] } }));
        return result;
    }

    public override async Task<ListAiAgentsResponse> ListAiAgents(ListAiAgentsRequest request, ServerCallContext context)
    {
        await ReadAsync(context, Agents);
        var query = request.Query ?? new AiPageQuery();
        var (items, page) = Paged(await agents.GetAll(), agent => agent.Name, agent => agent.Description, request.Page, query.PageIndex, query.PageSize, query.Search, query.Descending);
        var response = new ListAiAgentsResponse { Page = page, PageIndex = query.PageIndex };
        foreach (var agent in items) response.Agents.Add(await MapAsync(agent, context));
        return response;
    }

    public override async Task<AiAgent> GetAiAgent(GetAiAgentRequest request, ServerCallContext context)
    {
        await ReadAsync(context, Agents);
        return await MapAsync(await FindAsync(agents, request.Id, request.Name, agent => agent.Name, "AiAgent"), context);
    }

    public override async Task<AiAgent> SaveAiAgent(SaveAiAgentRequest request, ServerCallContext context)
    {
        var input = request.Agent ?? throw AdminGrpc.Invalid();
        var existing = await BeginSaveAsync(agents, input.Resource, Agents, request.ExpectedRevision, agent => agent.ReadOnly, context);
        var agent = existing ?? new AgentModel();
        bool Changed(string path) => Changes(existing, request.UpdateMask, path);
        if (Changed("resource.name")) agent.Name = RequireName(input.Resource?.Name);
        if (Changed("description")) agent.Description = input.Description;
        if (Changed("model")) agent.Model = input.Model;
        if (Changed("system_prompt")) agent.Instructions = input.SystemPrompt;
        if (Changed("tool_ids")) agent.Tools = input.ToolIds.ToList();
        if (Changed("provider") && !string.IsNullOrWhiteSpace(input.Provider))
        {
            var providerType = typeof(AgentModel).GetProperty(nameof(AgentModel.Provider))!.PropertyType;
            typeof(AgentModel).GetProperty(nameof(AgentModel.Provider))!.SetValue(agent,
                Enum.TryParse(providerType, input.Provider, true, out var provider) ? provider : throw AdminGrpc.Invalid("AiAgent.InvalidProvider"));
        }
        if (Changed("uri")) agent.Uri = input.Uri;
        if (Changed("credential")) agent.Credential = string.IsNullOrWhiteSpace(input.Credential) ? null : input.Credential;
        if (Changed("roles")) agent.Roles = input.Roles.ToList();
        if (Changed("available_in_chat")) agent.AvailableInChat = input.AvailableInChat;
        await RequireUniqueAsync(agents, agent, item => item.Name);
        return await MapAsync(existing is null ? await agents.CreateAsync(agent) : await agents.UpdateAsync(agent), context);
    }

    public override Task<DeleteResourceResponse> DeleteAiAgent(DeleteResourceRequest request, ServerCallContext context) =>
        DeleteAsync(agents, request, Agents, agent => agent.ReadOnly, context);

    public override async Task<ListAiToolsResponse> ListAiTools(ListAiToolsRequest request, ServerCallContext context)
    {
        await ReadAsync(context, Tools);
        var query = request.Query ?? new AiPageQuery();
        var (items, page) = Paged(await tools.GetAll(), tool => tool.Name, tool => tool.Description, request.Page, query.PageIndex, query.PageSize, query.Search, query.Descending);
        var response = new ListAiToolsResponse { Page = page, PageIndex = query.PageIndex };
        foreach (var tool in items) response.Tools.Add(await MapAsync(tool, context));
        return response;
    }

    public override async Task<AiTool> GetAiTool(GetAiAgentRequest request, ServerCallContext context)
    {
        await ReadAsync(context, Tools);
        return await MapAsync(await FindAsync(tools, request.Id, request.Name, tool => tool.Name, "AiTool"), context);
    }

    public override async Task<AiTool> SaveAiTool(SaveAiToolRequest request, ServerCallContext context)
    {
        var input = request.Tool ?? throw AdminGrpc.Invalid();
        var existing = await BeginSaveAsync(tools, input.Resource, Tools, request.ExpectedRevision, tool => tool.ReadOnly, context);
        var tool = existing ?? new ToolModel();
        bool Changed(string path) => Changes(existing, request.UpdateMask, path);
        if (Changed("resource.name")) tool.Name = RequireName(input.Resource?.Name);
        if (Changed("description")) tool.Description = input.Description;
        if (Changed("script_full_path"))
        {
            // A tool runs a script, which must exist.
            if (!database.Get<Script>().Any(script => string.Equals(script.FullPath, input.ScriptFullPath, StringComparison.OrdinalIgnoreCase)))
                throw AdminGrpc.Invalid("AiTool.ScriptNotFound");
            tool.ScriptFullPath = input.ScriptFullPath;
        }
        if (Changed("environment")) tool.Environment = string.IsNullOrWhiteSpace(input.Environment) ? null : input.Environment;
        if (Changed("computer")) tool.Computer = string.IsNullOrWhiteSpace(input.Computer) ? null : input.Computer;
        if (Changed("default_max_wait_timeout_seconds")) tool.DefaultMaxWaitTimeoutSeconds = input.DefaultMaxWaitTimeoutSeconds > 0 ? input.DefaultMaxWaitTimeoutSeconds : throw AdminGrpc.Invalid("AiTool.InvalidTimeout");
        if (Changed("mcp")) tool.Mcp = input.Mcp;
        if (Changed("authenticated")) tool.Authenticated = input.Authenticated;
        if (Changed("roles")) tool.Roles = input.Roles.ToList();
        await RequireUniqueAsync(tools, tool, item => item.Name);
        return await MapAsync(existing is null ? await tools.CreateAsync(tool) : await tools.UpdateAsync(tool), context);
    }

    public override Task<DeleteResourceResponse> DeleteAiTool(DeleteResourceRequest request, ServerCallContext context) =>
        DeleteAsync(tools, request, Tools, tool => tool.ReadOnly, context);

    public override async Task<ListMcpServersResponse> ListMcpServers(ListMcpServersRequest request, ServerCallContext context)
    {
        await ReadAsync(context, Servers);
        var query = request.Query ?? new AiPageQuery();
        var (items, page) = Paged(await servers.GetAll(), server => server.Name, server => server.Description, request.Page, query.PageIndex, query.PageSize, query.Search, query.Descending);
        var response = new ListMcpServersResponse { Page = page, PageIndex = query.PageIndex };
        foreach (var server in items) response.Servers.Add(await MapAsync(server, context));
        return response;
    }

    public override async Task<McpServer> GetMcpServer(GetAiAgentRequest request, ServerCallContext context)
    {
        await ReadAsync(context, Servers);
        return await MapAsync(await FindAsync(servers, request.Id, request.Name, server => server.Name, "McpServer"), context);
    }

    public override async Task<McpServer> SaveMcpServer(SaveMcpServerRequest request, ServerCallContext context)
    {
        var input = request.Server ?? throw AdminGrpc.Invalid();
        var existing = await BeginSaveAsync(servers, input.Resource, Servers, request.ExpectedRevision, server => server.ReadOnly, context);
        var server = existing ?? new McpServerModel();
        bool Changed(string path) => Changes(existing, request.UpdateMask, path);
        if (Changed("resource.name")) server.Name = RequireName(input.Resource?.Name);
        if (Changed("description")) server.Description = input.Description;
        if (Changed("url")) server.Url = input.Url;
        if (Changed("tools")) server.Tools = input.Tools.ToList();
        if (Changed("authenticated")) server.Authenticated = input.Authenticated;
        if (Changed("roles")) server.Roles = input.Roles.ToList();
        await RequireUniqueAsync(servers, server, item => item.Name);
        return await MapAsync(existing is null ? await servers.CreateAsync(server) : await servers.UpdateAsync(server), context);
    }

    public override Task<DeleteResourceResponse> DeleteMcpServer(DeleteResourceRequest request, ServerCallContext context) =>
        DeleteAsync(servers, request, Servers, server => server.ReadOnly, context);

    public override Task<AdminChatOptions> GetChatOptions(AdminChatRequest request, ServerCallContext context) =>
        Task.FromResult(ChatOptions(request, context, false));

    public override Task<AdminChatOptions> SelectChatAgent(AdminChatRequest request, ServerCallContext context) =>
        Task.FromResult(ChatOptions(request, context, true));

    /// <summary>
    /// Sends the prompt to the chosen agent and streams what it does: a status, each tool call and
    /// result, then its answer ("ResponseChunk"); a failure ends the stream with an "Error" update.
    /// </summary>
    public override async Task SendChat(AdminChatRequest request, IServerStreamWriter<AdminChatUpdate> responseStream, ServerCallContext context)
    {
        var options = ChatOptions(request, context, !string.IsNullOrWhiteSpace(request.AgentName));
        if (!options.Enabled) throw new RpcException(new Status(StatusCode.FailedPrecondition, options.DisabledMessage));
        if (string.IsNullOrWhiteSpace(request.Prompt)) throw AdminGrpc.Invalid();
        var user = context.GetHttpContext().User;
        var conversationId = string.IsNullOrWhiteSpace(request.ConversationId) ? Guid.NewGuid().ToString("N") : request.ConversationId;
        var edit = new AgentEditRequest
        {
            UserIdentityName = user.Identity?.Name,
            UserRoles = user.GetRoles().ToList(),
            UserPermissions = user.FindAll("PSUPermission").Select(claim => claim.Value).ToList(),
            IsAuthenticated = true,
            AgentName = options.SelectedAgent,
            ResourceType = options.ResourceType,
            ResourceIdentifier = options.ResourceIdentifier,
            Prompt = request.Prompt,
        };
        Task Write(AdminChatUpdate update, CancellationToken cancellationToken)
        {
            update.ConversationId = conversationId;
            update.Timestamp = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTime(DateTime.UtcNow);
            return responseStream.WriteAsync(update, cancellationToken);
        }

        try
        {
            await agentEdit.SendStreamingAsync(edit, (update, cancellationToken) => Write(new AdminChatUpdate
            {
                Kind = update.Kind.ToString(),
                Message = update.Text ?? "",
                ToolCallId = update.ToolCallId ?? "",
                ToolName = update.ToolName ?? "",
                ArgumentsJson = update.ArgumentsJson ?? "",
                ReloadedResource = update.Kind == AgentEditUpdateKind.ToolResult && update.ToolName == "reload_resource" && update.Text?.StartsWith("Reloaded") == true,
            }, cancellationToken), context.CancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await Write(new AdminChatUpdate { Kind = "Error", ErrorMessage = ex.Message }, context.CancellationToken);
        }
    }

    /// <summary>
    /// The agents offered in chat to the caller, the one chosen (the asked one, else the first)
    /// and the resource of the console page at the request's path: the catalog page whose route
    /// the path starts with gives the type, the rest of the path the identifier
    /// ("/admin/portal/components/Clock" is "portal.components" "Clock").
    /// </summary>
    private AdminChatOptions ChatOptions(AdminChatRequest request, ServerCallContext context, bool requireAgent)
    {
        RequireEnabled();
        var user = context.GetHttpContext().User;
        if (user.Identity?.IsAuthenticated != true) throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        var userPermissions = user.FindAll("PSUPermission").Select(claim => claim.Value).ToArray();
        var roles = user.GetRoles().ToArray();
        var available = database.Get<AgentModel>().Where(agent => AgentEditChatAvailability.IsAvailable(agent, permissions, user.Identity.Name, userPermissions, roles)).Select(agent => agent.Name).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        var selected = available.FirstOrDefault(name => string.Equals(name, request.AgentName?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (requireAgent && selected is null) throw AdminGrpc.Invalid("AiAgent.NotAvailableInChat");

        var path = (request.Path ?? "").Split('?', '#')[0].Trim().TrimStart('.', '/').TrimEnd('/');
        var page = PinnedMenuCatalog.All.Where(item => item.RouterLink is not null)
            .Select(item => (Item: item, Route: item.RouterLink.TrimStart('.', '/').TrimEnd('/')))
            .Where(item => path.Equals(item.Route, StringComparison.OrdinalIgnoreCase) || path.StartsWith(item.Route + "/", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Route.Length).FirstOrDefault();
        var options = new AdminChatOptions
        {
            SelectedAgent = selected ?? available.FirstOrDefault() ?? "",
            ResourceType = page.Item?.Resource ?? "",
            ResourceIdentifier = page.Item is null ? "" : Uri.UnescapeDataString(path[page.Route.Length..].Trim('/')),
            PageContext = page.Item?.Label ?? "",
            Enabled = available.Count > 0,
            DisabledMessage = available.Count > 0 ? "" : "NoChatAgents",
        };
        options.Agents.Add(available);
        foreach (var icon in new[] { "robot", "send", "tool" }) if (AdminMenuIcons.TryGetPath(icon, out var iconPath)) options.Icons[icon] = iconPath;
        return options;
    }

    private void RequireEnabled()
    {
        if (database.Get<Settings>().FirstOrDefault()?.DisabledFeatures.HasFlag(Features.Intelligence) == true)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "FeatureDisabled"));
        }
    }

    private async Task ReadAsync(ServerCallContext context, string resource)
    {
        RequireEnabled();
        await access.RequireAsync(context, resource, "read");
    }

    private static string RequireName(string name) => string.IsNullOrWhiteSpace(name) ? throw AdminGrpc.Invalid() : name.Trim();

    private static async Task<T> FindAsync<T>(IModelService<T> service, string id, string name, Func<T, string> nameOf, string kind) where T : class, IModel =>
        (!string.IsNullOrWhiteSpace(id)
            ? await service.Get(new LongRequest(AdminGrpc.ParseId(id)))
            : (await service.GetAll()).FirstOrDefault(item => string.Equals(nameOf(item), name, StringComparison.OrdinalIgnoreCase)))
        ?? throw AdminGrpc.NotFound(kind);

    /// <summary>The stored item of an update (null for a create), after the permission, editability and revision checks.</summary>
    private async Task<T> BeginSaveAsync<T>(IModelService<T> service, ResourceRef resource, string family, string expectedRevision, Func<T, bool> readOnly, ServerCallContext context) where T : class, IModel
    {
        RequireEnabled();
        var existing = OptionalId(resource?.Id) is long id ? await service.Get(new LongRequest(id)) ?? throw AdminGrpc.NotFound(family) : null;
        await access.RequireAsync(context, family, existing is null ? "create" : "update");
        await access.RequireEditableAsync(existing is not null && readOnly(existing));
        CheckRevision(existing, expectedRevision);
        return existing;
    }

    private static async Task RequireUniqueAsync<T>(IModelService<T> service, T item, Func<T, string> nameOf) where T : IModel
    {
        if ((await service.GetAll()).Any(other => other.Id != item.Id && string.Equals(nameOf(other), nameOf(item), StringComparison.OrdinalIgnoreCase)))
        {
            throw new RpcException(new Status(StatusCode.AlreadyExists, "NameExists"));
        }
    }

    private async Task<DeleteResourceResponse> DeleteAsync<T>(IModelService<T> service, DeleteResourceRequest request, string family, Func<T, bool> readOnly, ServerCallContext context) where T : class, IModel
    {
        RequireEnabled();
        await access.RequireAsync(context, family, "delete");
        var item = await service.Get(new LongRequest(AdminGrpc.ParseId(request.Id))) ?? throw AdminGrpc.NotFound(family);
        await access.RequireEditableAsync(readOnly(item));
        CheckRevision(item, request.ExpectedRevision);
        await service.DeleteAsync(item);
        return new DeleteResourceResponse { Deleted = true };
    }

    private async Task<(bool Update, bool Delete)> CapabilitiesAsync(string family, bool readOnly, ServerCallContext context)
    {
        var editable = !readOnly && await access.CanEditAsync();
        return (editable && await access.AuthorizedAsync(context, family, "update"), editable && await access.AuthorizedAsync(context, family, "delete"));
    }

    private async Task<AiAgent> MapAsync(AgentModel agent, ServerCallContext context)
    {
        var (update, delete) = await CapabilitiesAsync(Agents, agent.ReadOnly, context);
        var revision = Revision(agent);
        var result = new AiAgent
        {
            Resource = new ResourceRef { Id = agent.Id.ToString(), Name = agent.Name ?? "", Revision = revision },
            Description = agent.Description ?? "",
            Model = agent.Model ?? "",
            SystemPrompt = agent.Instructions ?? "",
            Enabled = true,
            Version = new ResourceVersion { Revision = revision },
            Provider = agent.Provider.ToString(),
            Uri = agent.Uri ?? "",
            Credential = agent.Credential ?? "",
            AvailableInChat = agent.AvailableInChat,
            ReadOnly = agent.ReadOnly,
            SourceModule = agent.SourceModule ?? "",
            CanUpdate = update,
            CanDelete = delete,
            CanExecute = await access.AuthorizedAsync(context, Agents, "execute"),
            CanEditCode = update,
        };
        result.ToolIds.Add(agent.Tools ?? []);
        result.Roles.Add(agent.Roles ?? []);
        return result;
    }

    private async Task<AiTool> MapAsync(ToolModel tool, ServerCallContext context)
    {
        var (update, delete) = await CapabilitiesAsync(Tools, tool.ReadOnly, context);
        var revision = Revision(tool);
        var result = new AiTool
        {
            Resource = new ResourceRef { Id = tool.Id.ToString(), Name = tool.Name ?? "", Revision = revision },
            Description = tool.Description ?? "",
            ToolType = string.IsNullOrWhiteSpace(tool.Command) ? "Script" : "Command",
            Enabled = true,
            Version = new ResourceVersion { Revision = revision },
            ScriptFullPath = tool.ScriptFullPath ?? "",
            Environment = tool.Environment ?? "",
            Computer = tool.Computer ?? "",
            DefaultMaxWaitTimeoutSeconds = tool.DefaultMaxWaitTimeoutSeconds,
            Mcp = tool.Mcp,
            Authenticated = tool.Authenticated,
            BuiltIn = !string.IsNullOrWhiteSpace(tool.Module),
            ReadOnly = tool.ReadOnly,
            SourceModule = tool.SourceModule ?? "",
            CanUpdate = update,
            CanDelete = delete,
        };
        result.Roles.Add(tool.Roles ?? []);
        return result;
    }

    private async Task<McpServer> MapAsync(McpServerModel server, ServerCallContext context)
    {
        var (update, delete) = await CapabilitiesAsync(Servers, server.ReadOnly, context);
        var revision = Revision(server);
        var result = new McpServer
        {
            Resource = new ResourceRef { Id = server.Id.ToString(), Name = server.Name ?? "", Revision = revision },
            Description = server.Description ?? "",
            Url = server.Url ?? "",
            Authenticated = server.Authenticated,
            Version = new ResourceVersion { Revision = revision },
            ReadOnly = server.ReadOnly,
            SourceModule = server.SourceModule ?? "",
            CanUpdate = update,
            CanDelete = delete,
        };
        result.Tools.Add(server.Tools ?? []);
        result.Roles.Add(server.Roles ?? []);
        return result;
    }
}
