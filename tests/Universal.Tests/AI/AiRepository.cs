using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;
using UniversalAutomation;

namespace Universal.Tests.AI;

/// <summary>
/// The script greet.ps1 (saved as New-PSUScript saves it), the AI tool "Greet" over it (open to MCP clients) and the
/// agent "Helper" of the Custom provider at the chat model stand-in, whose API key is the secret
/// ModelKey in the Database vault.
/// </summary>
internal static class AiRepository
{
    public static async Task AddAgentAsync(IServiceProvider services, string modelAddress)
    {
        var database = services.GetRequiredService<IDatabase>();
        using (var scope = services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IModelService<Script>>().CreateAsync(new Script { Name = "greet.ps1", FullPath = "greet.ps1", Content = "param([Parameter(Mandatory)][string]$Name)\n\"Hello $Name\"\n" });
        services.GetRequiredService<ISecretManagerService>().SetSecret("ModelKey", "local-key", "Database");
        database.GetTable<Variable>().Insert(new Variable { Name = "ModelKey", Vault = "Database", Secret = true });
        database.GetTable<AiTool>().Insert(new AiTool { Name = "Greet", Description = "Greets someone by name.", ScriptFullPath = "greet.ps1", Mcp = true });
        database.GetTable<AiAgent>().Insert(new AiAgent { Name = "Helper", Provider = AiProvider.Custom, Uri = modelAddress + "/v1", Model = "local", Credential = "ModelKey", Tools = new List<string> { "Greet" } });
    }
}
