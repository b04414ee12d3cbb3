using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Persistence;

public class PostgreSqlServerStartTests
{
    /// <summary>
    /// The PostgreSQL server to test on: .ci/run starts a private cluster and sets it.
    /// </summary>
    internal static string Server => Environment.GetEnvironmentVariable("PSU_TEST_POSTGRES")
        ?? throw new InvalidOperationException("PSU_TEST_POSTGRES is not set: run the tests through .ci/run, which starts a PostgreSQL cluster on 127.0.0.1, or set it to a connection string such as Host=127.0.0.1;Port=5433;Username=postgres.");

    private static async Task<WebApplication> StartAsync(string[] args)
    {
        var app = Universal.Server.Program.CreateApplication(args);
        await app.StartAsync();
        return app;
    }

    private static List<string> Column(IDatabase database, string query) => database.Query(query).Rows.Cast<DataRow>().Select(m => (string)m[0]).ToList();

    [Fact]
    public async Task TheServerCreatesItsTablesOnPostgreSqlAndTheNextStartReusesThem()
    {
        var name = $"psu_test_{Guid.NewGuid():N}";
        var folder = Directory.CreateTempSubdirectory("psu-pg-").FullName;
        var args = new[]
        {
            "--urls", "http://127.0.0.1:0",
            "--Plugins:0=PostgreSQL",
            $"--Data:ConnectionString={new NpgsqlConnectionStringBuilder(Server) { Database = name }}",
            $"--Data:RepositoryPath={Path.Combine(folder, "Repository")}"
        };
        try
        {
            await using (var app = await StartAsync(args))
            {
                var database = app.Services.GetRequiredService<IDatabase>();
                Assert.Equal("PowerShellUniversal.PostgreSQL", database.GetType().Namespace);
                var tables = Column(database, "SELECT table_name::text FROM information_schema.tables WHERE table_schema = 'public'");
                Assert.Subset(tables.ToHashSet(), new HashSet<string> { "Job", "Identity", "Scripts", "Schedules", "Settings", "Roles", "DataProtectionKeys" });
                database.Computers.Insert(new Computer { Name = "first-start" });
            }

            await using (var app = await StartAsync(args))
            {
                var database = app.Services.GetRequiredService<IDatabase>();
                Assert.Contains("first-start", Column(database, "SELECT \"Name\" FROM \"Computer\""));
            }
        }
        finally
        {
            await using var connection = new NpgsqlConnection(Server);
            await connection.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
            Directory.Delete(folder, true);
        }
    }
}
