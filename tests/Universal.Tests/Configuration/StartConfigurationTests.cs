using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using Xunit;

namespace Universal.Tests.Configuration;

public class StartConfigurationTests
{
    [Fact]
    public async Task ResourcesAfterBrandingAreCreatedToo()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>(),
            "--Resources:Branding:AdminConsoleTitle=Seeded console", "--Resources:Triggers:0:Name=Seeded", "--Resources:Triggers:0:Script=a.ps1");
        var services = server.App.Services;

        Assert.Equal("Seeded console", Assert.Single(await services.GetRequiredService<IModelService<Branding>>().GetAll()).AdminConsoleTitle);
        Assert.True(Assert.Single(await services.GetRequiredService<IModelService<Trigger>>().GetAll()).ReadOnly);
    }

    [Fact]
    public async Task FilesAfterTheFirstAreReadFromARelativeRepositoryPath()
    {
        // A folder under the working directory, so that the path holds no ".." (which a second
        // relative Set-Location could climb back out of).
        var folder = Path.Combine(Environment.CurrentDirectory, "psu-relative-" + Guid.NewGuid().ToString("N"));
        var universal = Directory.CreateDirectory(Path.Combine(folder, "Repository", ".universal")).FullName;
        File.WriteAllText(Path.Combine(universal, "tags.ps1"), "New-PSUTag -Name 'first'\n");
        File.WriteAllText(Path.Combine(universal, "ratelimits.ps1"), "New-PSURateLimit -Endpoint 'GET:/api/limited' -Limit 5 -Period ([TimeSpan]::FromSeconds(10))\n");
        try
        {
            await using var server = await ConfigurationServer.StartAsync(folder, $"--Data:RepositoryPath={Path.GetFileName(folder)}/Repository");

            Assert.True(server.App.Services.GetRequiredService<IUniversalConfigurationService>().GetStatus(nameof(RateLimitRule)).Success);
            Assert.Equal("GET:/api/limited", Assert.Single(server.App.Services.GetRequiredService<IDatabase>().GetTable<RateLimitRule>().Get()).Endpoint);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task TheParametersOfAScriptOfScriptsPs1AreStored()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string>
        {
            [".universal/scripts.ps1"] = "New-PSUScript -Name 'greet.ps1' -Path 'greet.ps1'\n",
            ["greet.ps1"] = "param([Parameter(Mandatory)][string]$Name)\n\"Hello $Name\"\n"
        });
        var database = server.App.Services.GetRequiredService<IDatabase>();

        var script = Assert.Single(database.GetTable<Script>().Get());
        Assert.Equal("Name", Assert.Single(database.GetTable<ScriptParameter>().Get(), m => m.ScriptId == script.Id).Name);
    }
}
