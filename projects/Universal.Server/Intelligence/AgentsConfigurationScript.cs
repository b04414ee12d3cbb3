using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Models.Intelligence;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Intelligence;

/// <summary>
/// agents.ps1: the AI agents, each with its instructions in the file its InstructionsFilePath
/// names (.universal/agents/&lt;Name&gt;.md), which agents.ps1 itself does not carry.
/// </summary>
public class AgentsConfigurationScript : ResourceConfigurationScript<AiAgent>
{
    public AgentsConfigurationScript(IServiceProvider serviceProvider) : base(serviceProvider, "agents.ps1")
    {
    }

    /// <summary>
    /// A change of an instructions file reads the agents again.
    /// </summary>
    public override bool ShouldRead(string relativePath) => base.ShouldRead(relativePath) ||
        (Path.GetDirectoryName(relativePath)?.Equals(Path.Combine(".universal", "agents"), StringComparison.OrdinalIgnoreCase) == true && Path.GetExtension(relativePath).Equals(".md", StringComparison.OrdinalIgnoreCase));

    protected override async Task<IEnumerable<AiAgent>> OnReadItemsAsync(SyncContext syncContext, IEnumerable<AiAgent> items)
    {
        var rootPath = syncContext.RootPath ?? RepositoryPath;
        var agents = items.ToList();
        foreach (var agent in agents)
        {
            var path = Path.Combine(rootPath, agent.InstructionsFilePath);
            agent.Instructions = File.Exists(path) ? await File.ReadAllTextAsync(path) : string.Empty;
        }

        return agents;
    }

    protected override bool RepositoryContentEquals(AiAgent item, AiAgent existingItem) =>
        base.RepositoryContentEquals(item, existingItem) && (item.Instructions ?? string.Empty) == (existingItem.Instructions ?? string.Empty);

    protected override Task<bool> OnReadBeforeUpdateAsync(AiAgent item, AiAgent existingItem)
    {
        existingItem.Instructions = item.Instructions;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Writes the agent's instructions file (removes it when the agent has none).
    /// </summary>
    public static async Task WriteInstructionsAsync(string repositoryPath, AiAgent agent)
    {
        if (string.IsNullOrEmpty(agent.Instructions))
        {
            DeleteInstructions(repositoryPath, agent);
            return;
        }

        await agent.Instructions.WriteToFileAsync(Path.Combine(repositoryPath, agent.InstructionsFilePath));
    }

    public static void DeleteInstructions(string repositoryPath, AiAgent agent)
    {
        var path = Path.Combine(repositoryPath, agent.InstructionsFilePath);
        if (!string.IsNullOrEmpty(agent.InstructionsFilePath) && File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
