using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace PowerShellUniversal.Intelligence;

/// <summary>
/// The AI agents (agents.ps1; each agent's instructions in .universal/agents/&lt;Name&gt;.md),
/// gated by the intelligence.agents permissions.
/// </summary>
[Service(typeof(IModelService<AiAgent>), ServiceLifetime.Transient, true)]
public class AiAgentService : IModelService<AiAgent>
{
    private readonly IDatabase _database;
    private readonly IPowerShellSerializer _serializer;
    private readonly IConfigurationService _configurationService;

    public AiAgentService(IDatabase database, IPowerShellSerializer serializer, IConfigurationService configurationService)
    {
        _database = database;
        _serializer = serializer;
        _configurationService = configurationService;
    }

    [Permission("intelligence.agents", "create")]
    public async Task<AiAgent> CreateAsync(ModelOperationContext<AiAgent> context)
    {
        var model = await _database.GetTable<AiAgent>().InsertAsync(context.Item);
        await SerializeAsync(context, model);
        return model;
    }

    [Permission("intelligence.agents", "delete")]
    public async Task DeleteAsync(ModelOperationContext<AiAgent> context)
    {
        await _database.GetTable<AiAgent>().DeleteAsync(context.Item);
        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<AiAgent, string>(m => m.Name);
            AgentsConfigurationScript.DeleteInstructions(_configurationService.RepositoryDirectory, context.Item);
        }
    }

    [Permission("intelligence.agents", "update")]
    public async Task<AiAgent> UpdateAsync(ModelOperationContext<AiAgent> context)
    {
        var model = context.Item;
        await _database.GetTable<AiAgent>().UpdateAsync(model);
        await SerializeAsync(context, model);
        return model;
    }

    private async Task SerializeAsync(ModelOperationContext<AiAgent> context, AiAgent model)
    {
        if (context.Serialize)
        {
            await AgentsConfigurationScript.WriteInstructionsAsync(_configurationService.RepositoryDirectory, model);
            await _serializer.SerializeToFileAsync<AiAgent, string>(m => m.Name);
        }
    }

    [Permission("intelligence.agents", "read")]
    public async Task<AiAgent> Get(LongRequest id) => await _database.GetTable<AiAgent>().GetAsync((long)id);

    [Permission("intelligence.agents", "read")]
    public async Task<IEnumerable<AiAgent>> GetAll() => await _database.GetTable<AiAgent>().GetAsync();
}

/// <summary>
/// The script-backed AI tools (tools.ps1), gated by the intelligence.tools permissions.
/// </summary>
[Service(typeof(IModelService<AiTool>), ServiceLifetime.Transient, true)]
public class AiToolService : IModelService<AiTool>
{
    private readonly IDatabase _database;
    private readonly IPowerShellSerializer _serializer;

    public AiToolService(IDatabase database, IPowerShellSerializer serializer)
    {
        _database = database;
        _serializer = serializer;
    }

    [Permission("intelligence.tools", "create")]
    public async Task<AiTool> CreateAsync(ModelOperationContext<AiTool> context)
    {
        var model = await _database.GetTable<AiTool>().InsertAsync(context.Item);
        await SerializeAsync(context);
        return model;
    }

    [Permission("intelligence.tools", "delete")]
    public async Task DeleteAsync(ModelOperationContext<AiTool> context)
    {
        await _database.GetTable<AiTool>().DeleteAsync(context.Item);
        await SerializeAsync(context);
    }

    [Permission("intelligence.tools", "update")]
    public async Task<AiTool> UpdateAsync(ModelOperationContext<AiTool> context)
    {
        await _database.GetTable<AiTool>().UpdateAsync(context.Item);
        await SerializeAsync(context);
        return context.Item;
    }

    private async Task SerializeAsync(ModelOperationContext<AiTool> context)
    {
        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<AiTool, string>(m => m.Name);
        }
    }

    [Permission("intelligence.tools", "read")]
    public async Task<AiTool> Get(LongRequest id) => await _database.GetTable<AiTool>().GetAsync((long)id);

    [Permission("intelligence.tools", "read")]
    public async Task<IEnumerable<AiTool>> GetAll() => await _database.GetTable<AiTool>().GetAsync();
}

/// <summary>
/// The MCP servers served at /api/v1/mcp/{url} (mcpServers.ps1), gated by the
/// intelligence.mcpservers permissions.
/// </summary>
[Service(typeof(IModelService<McpServer>), ServiceLifetime.Transient, true)]
public class McpServerService : IModelService<McpServer>
{
    private readonly IDatabase _database;
    private readonly IPowerShellSerializer _serializer;

    public McpServerService(IDatabase database, IPowerShellSerializer serializer)
    {
        _database = database;
        _serializer = serializer;
    }

    [Permission("intelligence.mcpservers", "create")]
    public async Task<McpServer> CreateAsync(ModelOperationContext<McpServer> context)
    {
        var model = await _database.GetTable<McpServer>().InsertAsync(context.Item);
        await SerializeAsync(context);
        return model;
    }

    [Permission("intelligence.mcpservers", "delete")]
    public async Task DeleteAsync(ModelOperationContext<McpServer> context)
    {
        await _database.GetTable<McpServer>().DeleteAsync(context.Item);
        await SerializeAsync(context);
    }

    [Permission("intelligence.mcpservers", "update")]
    public async Task<McpServer> UpdateAsync(ModelOperationContext<McpServer> context)
    {
        await _database.GetTable<McpServer>().UpdateAsync(context.Item);
        await SerializeAsync(context);
        return context.Item;
    }

    private async Task SerializeAsync(ModelOperationContext<McpServer> context)
    {
        if (context.Serialize)
        {
            await _serializer.SerializeToFileAsync<McpServer, string>(m => m.Name);
        }
    }

    [Permission("intelligence.mcpservers", "read")]
    public async Task<McpServer> Get(LongRequest id) => await _database.GetTable<McpServer>().GetAsync((long)id);

    [Permission("intelligence.mcpservers", "read")]
    public async Task<IEnumerable<McpServer>> GetAll() => await _database.GetTable<McpServer>().GetAsync();
}
