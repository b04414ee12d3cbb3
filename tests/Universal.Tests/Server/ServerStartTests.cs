using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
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

            using var connection = new SqliteConnection($"Data Source={databasePath};Pooling=false");
            connection.Open();
            using var command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", connection);
            var tables = new List<string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read()) tables.Add(reader.GetString(0));
            }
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
