using System.Data;
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Server;

public class ServerStartTests
{
    [Fact]
    public async Task StartCreatesTheDatabaseAndRepositoryAndAnswersHttp()
    {
        var folder = Directory.CreateTempSubdirectory("psu-server-").FullName;
        var databasePath = Path.Combine(folder, "psu.db");
        var repositoryPath = Path.Combine(folder, "Repository");

        var app = Universal.Server.Program.CreateApplication(new[]
        {
            "--urls", "http://127.0.0.1:0",
            $"--Data:ConnectionString=Data Source={databasePath}",
            $"--Data:RepositoryPath={repositoryPath}"
        });
        await app.StartAsync();
        try
        {
            using var client = new HttpClient();
            var response = await client.GetAsync(app.Urls.Single());
            Assert.Equal("Kestrel", response.Headers.Server.ToString());
            Assert.True(Directory.Exists(repositoryPath));

            // The tables, read through the database the plugin registered.
            var tables = app.Services.GetRequiredService<IDatabase>().Query("SELECT name FROM sqlite_master WHERE type = 'table'")
                .Rows.Cast<DataRow>().Select(m => (string)m[0]).ToList();
            Assert.Subset(tables.ToHashSet(), new HashSet<string> { "Job", "Identity", "Scripts", "Schedules", "Settings", "Roles" });
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
            Directory.Delete(folder, true);
        }
    }
}
