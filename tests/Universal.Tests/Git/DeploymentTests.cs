using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Tests.Configuration;
using Xunit;
using IDeploymentService = PowerShellUniversal.Platform.IDeploymentService;

namespace Universal.Tests.Git;

public class DeploymentTests
{
    [Fact]
    public async Task AGeneratedVersionIsDeployedBackAndPinned()
    {
        await using var server = await ConfigurationServer.StartAsync(new Dictionary<string, string> { ["hello.ps1"] = "'hello'" });
        var deployments = server.App.Services.GetRequiredService<IDeploymentService>();

        var content = await deployments.Generate(new Deployment { Name = "app", Version = "1.0.0", Storage = DeploymentStorage.Database });
        Assert.NotEmpty(content.Content);
        await Assert.ThrowsAnyAsync<Exception>(() => deployments.Generate(new Deployment { Name = "app", Version = "0.9.0", Storage = DeploymentStorage.Database }));

        File.WriteAllText(Path.Combine(server.Repository, "hello.ps1"), "'changed'");
        await deployments.DeployVersion("app", "1.0.0", pin: true, synchronous: true);

        Assert.Equal("'hello'", File.ReadAllText(Path.Combine(server.Repository, "hello.ps1")));
        Assert.True(Assert.Single(await deployments.GetAsync()).Pinned);
        Assert.Equal("1.0.0", (await server.App.Services.GetRequiredService<IComputerService>().GetThisComputerAsync()).DeploymentVersion);
    }
}
