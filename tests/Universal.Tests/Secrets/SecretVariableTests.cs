using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Platform;
using Universal.Tests.Cli;
using Universal.Tests.Configuration;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Secrets;

public class SecretVariableTests
{
    private static readonly Dictionary<string, string> Repository = new()
    {
        [".universal/variables.ps1"] = "New-PSUVariable -Name 'Greeting' -Value 'hello'\n",
        [".universal/scripts.ps1"] = "New-PSUScript -Name 'secret.ps1' -Path 'secret.ps1'\nNew-PSUScript -Name 'drive.ps1' -Path 'drive.ps1'\n",
        ["secret.ps1"] = "param($Key) \"Length: $($Key.Length)\"",
        ["drive.ps1"] = "\"Drive: $($Secret:ApiKey.Length)\""
    };

    /// <summary>
    /// A secret variable in the Database vault, created as New-PSUVariable -Vault creates it, once
    /// this node's computer row is there (the start registers it in the background).
    /// </summary>
    private static async Task<Variable> CreateSecretAsync(ConfigurationServer server, string name, string value)
    {
        await server.App.Services.GetRequiredService<IComputerService>().GetThisComputerAsync();
        return await server.App.Services.GetRequiredService<IModelService<Variable>>().CreateAsync(new ModelOperationContext<Variable>(new Variable { Name = name, Value = value, Vault = "Database" }) { Serialize = true });
    }

    [Fact]
    public async Task VariablesAreReadAndASecretIsStoredEncryptedWrittenWithoutItsValueAndReadAfterARestart()
    {
        var folder = ConfigurationServer.CreateFolder(Repository);
        try
        {
            await using (var server = await ConfigurationServer.StartAsync(folder))
            {
                var variables = await server.App.Services.GetRequiredService<IModelService<Variable>>().GetAll();
                Assert.Contains(variables, m => m.Name == "Greeting" && m.Value.Contains("hello"));

                await CreateSecretAsync(server, "ApiKey", "TopSecret123");
                await server.App.Services.GetRequiredService<IModelService<Variable>>().CreateAsync(new ModelOperationContext<Variable>(new Variable { Name = "Color", Value = "blue" }) { Serialize = true });

                var file = await File.ReadAllTextAsync(Path.Combine(server.Repository, ".universal", "variables.ps1"));
                Assert.Contains("New-PSUVariable -Name 'ApiKey' -Vault 'Database'", file);
                Assert.DoesNotContain("TopSecret123", file);
                Assert.Contains("New-PSUVariable -Name 'Color' -Value 'blue'", file);
                var stored = server.App.Services.GetRequiredService<IDatabase>().GetTable<SecretVariable>().Get().Single(m => m.Name == "ApiKey");
                Assert.DoesNotContain("TopSecret123", stored.Value);
                Assert.NotEmpty(server.App.Services.GetRequiredService<IDatabase>().GetTable<VariableSecretRevision>().Get());
            }

            await using (var server = await ConfigurationServer.StartAsync(folder))
            {
                Assert.Equal("TopSecret123", server.App.Services.GetRequiredService<ISecretManagerService>().GetSecret<string>("Database", "ApiKey"));
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task AVaultedArrayListIsWrittenToTheVault()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);
        await server.App.Services.GetRequiredService<IComputerService>().GetThisComputerAsync();

        await server.App.Services.GetRequiredService<IModelService<Variable>>().CreateAsync(new ModelOperationContext<Variable>(new Variable { Name = "Colors", Type = "System.Collections.ArrayList", Value = "[\"red\",\"blue\"]", Vault = "Database" }) { Serialize = true });

        var stored = server.App.Services.GetRequiredService<ISecretManagerService>().GetSecret<object>("Database", "Colors");
        Assert.Equal(new object[] { "red", "blue" }, ((stored as System.Management.Automation.PSObject)?.BaseObject as System.Collections.ArrayList)?.ToArray());
    }

    [Fact]
    public async Task TheCliReadsTheSecretsTheServerEncrypts()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);
        await CreateSecretAsync(server, "ApiKey", "TopSecret123");
        using var psu = new Psu();

        var result = psu.Run("db", "encryption-key", "-pw", server.App.Configuration["Secrets:Database:Password"], "-cn", $"Data Source={Path.Combine(server.Folder, "psu.db")}", "-dt", "SQLite");

        Assert.True(result.ExitCode == 0, result.Error);
        Assert.Contains("The key decrypts the stored secrets", result.Error);
    }

    [Fact]
    public async Task AJobReadsItsSecretAndImportListsIt()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);
        await CreateSecretAsync(server, "ApiKey", "TopSecret123");
        var database = server.App.Services.GetRequiredService<IDatabase>();

        var job = await database.GetTable<Job>().InsertAsync(new Job { ScriptFullPath = "secret.ps1", Environment = "PowerShell 7", CreatedTime = DateTime.UtcNow, Type = JobType.Script });
        // A parameter naming a secret variable (as a script's secret parameter is given) is read from its vault.
        await database.GetTable<JobParameter>().InsertAsync(new JobParameter { Job = job, Name = "Key", Value = "ApiKey", IsVariable = true });
        using (var scope = server.App.Services.CreateScope()) await scope.ServiceProvider.GetRequiredService<JobDispatcher>().Execute(job.Id);
        for (var i = 0; i < 240 && !(await database.GetTable<Job>().GetAsync(job.Id)).Status.IsFinished(); i++) await Task.Delay(250);

        var output = database.GetTable<JobOutput>().Where(m => m.JobId == job.Id).ToArray();
        Assert.Contains(output, m => m.Message.Contains("Length: 12"));
        var imported = await server.App.Services.GetRequiredService<IPublicSecretManagerService>().ImportSecrets();
        Assert.Contains(imported, m => m.Name == "ApiKey" && m.Vault == "Database");
    }

    [Fact]
    public async Task AJobReadsASecretVariableFromTheSecretDrive()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);
        await CreateSecretAsync(server, "ApiKey", "TopSecret123");
        var database = server.App.Services.GetRequiredService<IDatabase>();

        var job = await database.GetTable<Job>().InsertAsync(new Job { ScriptFullPath = "drive.ps1", Environment = "PowerShell 7", CreatedTime = DateTime.UtcNow, Type = JobType.Script });
        using (var scope = server.App.Services.CreateScope()) await scope.ServiceProvider.GetRequiredService<JobDispatcher>().Execute(job.Id);
        for (var i = 0; i < 240 && !(await database.GetTable<Job>().GetAsync(job.Id)).Status.IsFinished(); i++) await Task.Delay(250);

        Assert.Contains(database.GetTable<JobOutput>().Where(m => m.JobId == job.Id).ToArray(), m => m.Message.Contains("Drive: 12"));
    }

    /// <summary>
    /// A secret of a SecretManagement vault goes through the host's --secretManagement runspace;
    /// with no SecretManagement module here the vault refuses it and no variable is left behind.
    /// </summary>
    [Fact]
    public async Task ASecretTheSecretManagementVaultRefusesLeavesNoVariable()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository, "--Secrets:SecretManagement:OutOfProcess=true");
        await server.App.Services.GetRequiredService<IComputerService>().GetThisComputerAsync();
        var variables = server.App.Services.GetRequiredService<IModelService<Variable>>();

        var refused = await Assert.ThrowsAsync<Exception>(() => variables.CreateAsync(new ModelOperationContext<Variable>(new Variable { Name = "StoreKey", Value = "abc", Vault = "PowerShell Secret Store" }) { Serialize = true }));
        Assert.Equal("Failed to set variable in secret management.", refused.Message);
        Assert.DoesNotContain(await variables.GetAll(), m => m.Name == "StoreKey");
    }
}
