using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using Xunit;

namespace Universal.Tests.Configuration;

public class DatabaseModeTests
{
    [Fact]
    public async Task TheDatabaseIsProjectedIntoTheRepositoryAndTheSwitchReturnsTheConfigurationToIt()
    {
        var folder = ConfigurationServer.CreateFolder(new Dictionary<string, string>());
        try
        {
            var tagsFile = Path.Combine(folder, "Repository", ".universal", "tags.ps1");
            await using (var server = await ConfigurationServer.StartAsync(folder, "--Data:Persistence=Database"))
            {
                Assert.True(server.App.Services.GetRequiredService<IConfigurationPersistencePolicy>().IsDatabaseMode);
                await server.App.Services.GetRequiredService<IModelService<Tag>>().CreateAsync(new ModelOperationContext<Tag>(new Tag("weekly")) { Serialize = false });
                await server.App.Services.GetRequiredService<IConfigurationFileSync>().SynchronizeAsync();

                Assert.Contains("New-PSUTag -Name 'weekly'", await File.ReadAllTextAsync(tagsFile));
                Assert.Contains(".universal/tags.ps1", await File.ReadAllTextAsync(Path.Combine(folder, "Repository", ".universal", ".database-files.json")));
            }

            // psu db switch-to-repository starts the server with these arguments.
            var backup = Path.Combine(folder, "Backup");
            Assert.Equal(0, Universal.Server.Program.Main(ConfigurationServer.Arguments(folder,
                "--switch-to-repository=true", "--switch-to-repository-backup-path", backup, "--switch-to-repository-force=true")));

            await using (var server = await ConfigurationServer.StartAsync(folder))
            {
                var database = server.App.Services.GetRequiredService<IDatabase>();
                Assert.Equal("Repository", database.GetTable<SystemSettings>().FirstOrDefault()?.ConfigurationPersistence);
                Assert.False(server.App.Services.GetRequiredService<IConfigurationPersistencePolicy>().IsDatabaseMode);
                Assert.Equal("weekly", Assert.Single(await server.App.Services.GetRequiredService<IModelService<Tag>>().GetAll()).Name);
            }
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
