using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation.Services;
using Xunit;

namespace Universal.Tests.Configuration;

public class ConfigurationRepositoryTests
{
    private static readonly Dictionary<string, string> Repository = new()
    {
        [".universal/scripts.ps1"] = "New-PSUScript -Name 'first.ps1' -Path 'first.ps1' -Description 'The first'\nNew-PSUScript -Name 'second.ps1' -Path 'second.ps1' -Tag 'nightly'\n",
        [".universal/tags.ps1"] = "New-PSUTag -Name 'nightly' -Color 'blue'\n",
        ["first.ps1"] = "Get-Date",
        ["second.ps1"] = "'second'"
    };

    [Fact]
    public async Task StartReadsTheConfigurationFiles()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);

        var scripts = server.App.Services.GetRequiredService<IDatabase>().Scripts.Get().OrderBy(m => m.Name).ToList();
        var tags = await server.App.Services.GetRequiredService<IModelService<Tag>>().GetAll();

        Assert.Equal(new[] { "first.ps1", "second.ps1" }, scripts.Select(m => m.Name));
        Assert.Equal("The first", scripts[0].Description);
        Assert.Equal(new[] { "nightly" }, scripts[1].Tags);
        Assert.Equal("blue", Assert.Single(tags).Color);
    }

    [Fact]
    public async Task ModelChangesAreWrittenBackAndFileEditsReadBack()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);
        var tags = server.App.Services.GetRequiredService<IModelService<Tag>>();

        await tags.CreateAsync(new Tag("weekly") { Color = "red" });
        var tagsFile = await File.ReadAllTextAsync(Path.Combine(server.Repository, ".universal", "tags.ps1"));
        Assert.Contains("New-PSUTag -Name 'weekly' -Color 'red'", tagsFile);
        Assert.Contains("New-PSUTag -Name 'nightly' -Color 'blue'", tagsFile);

        await File.WriteAllTextAsync(Path.Combine(server.Repository, ".universal", "scripts.ps1"), "New-PSUScript -Name 'first.ps1' -Path 'first.ps1' -Description 'Edited'\n");
        var database = server.App.Services.GetRequiredService<IDatabase>();
        for (var i = 0; i < 100 && database.Scripts.Get().Single(m => m.Name == "first.ps1").Description != "Edited"; i++)
        {
            await Task.Delay(100);
        }

        Assert.Equal("Edited", Assert.Single(database.Scripts.Get()).Description);
    }

    [Fact]
    public async Task AnEnvironmentsFileReadAgainWhileRunningIsReadToTheEnd()
    {
        await using var server = await ConfigurationServer.StartAsync(Repository);
        await File.WriteAllTextAsync(Path.Combine(server.Repository, ".universal", "environments.ps1"), "New-PSUEnvironment -Name 'Second' -Path 'PowerShell 7'\n");

        using var scope = server.App.Services.CreateScope();
        var script = scope.ServiceProvider.GetServices<IConfigurationScript>().Single(m => m.FileName == "environments.ps1");
        var result = await script.ReadAsync(new SyncContext());

        Assert.True(result.Success, result.Error);
        Assert.Contains(await server.App.Services.GetRequiredService<IDatabase>().GetTable<ExecutionEnvironment>().GetAsync(), m => m.Name == "Second");
    }
}
