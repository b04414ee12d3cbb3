using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PowerShellUniversal;
using Xunit;

namespace Universal.Tests.Cli;

public class DatabaseCommandTests
{
    [Fact]
    public void MigrateCopiesIdentitiesAndSecretsToAnotherSqliteDatabase()
    {
        using var psu = new Psu();
        using (var context = psu.Open())
        {
            context.Identity.Add(new Identity { Name = "admin", RoleName = "Administrator", LocalAccount = true });
            context.SecretVariables.Add(new SecretVariable { Name = "PSUIdentity_admin", Vault = "Database", Value = "cipher" });
            context.SaveChanges();
        }
        var target = Path.Combine(psu.Folder, "target.db");
        Psu.CreateDatabase(target);

        var migrate = psu.Run("db", "migrate", "-scn", psu.ConnectionString, "-tcn", $"Data Source={target}");

        Assert.Equal(0, migrate.ExitCode);
        using var copy = new PowerShellUniversal.SQLite.PsuDbContext($"Data Source={target}");
        Assert.Equal("Administrator", copy.Identity.Single(m => m.Name == "admin").RoleName);
        Assert.Equal("cipher", copy.SecretVariables.Single(m => m.Name == "PSUIdentity_admin").Value);
    }

    [Fact]
    public async Task MigrateCopiesSqliteRowsWithTheirTimesToPostgreSql()
    {
        using var psu = new Psu();
        var passwordLastSet = new DateTime(2026, 3, 4, 5, 6, 7);
        using (var context = psu.Open())
        {
            context.Identity.Add(new Identity { Name = "admin", RoleName = "Administrator", LocalAccount = true, PasswordLastSet = passwordLastSet });
            context.SaveChanges();
        }
        var target = new Npgsql.NpgsqlConnectionStringBuilder(Persistence.PostgreSqlServerStartTests.Server) { Database = $"psu_test_{Guid.NewGuid():N}" }.ToString();
        await using (var created = PowerShellUniversal.PostgreSQL.PsuDbContext.Create(target))
        {
            // The schema as the server's PostgreSQL plug-in makes it (no migration chain from an empty database).
            await created.Database.EnsureCreatedAsync();
        }
        try
        {
            var migrate = psu.Run("db", "migrate", "-scn", psu.ConnectionString, "-tdt", "PostgreSQL", "-tcn", target);

            Assert.Equal(0, migrate.ExitCode);
            await using var copy = PowerShellUniversal.PostgreSQL.PsuDbContext.Create(target);
            Assert.Equal(DateTime.SpecifyKind(passwordLastSet, DateTimeKind.Utc), copy.Identity.Single(m => m.Name == "admin").PasswordLastSet);
        }
        finally
        {
            await using var copy = PowerShellUniversal.PostgreSQL.PsuDbContext.Create(target);
            await copy.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public async Task MigrateWithCreateDatabaseMakesANewPostgreSqlDatabaseWithItsSchemaAndMigrationHistory()
    {
        using var psu = new Psu();
        using (var context = psu.Open())
        {
            context.Identity.Add(new Identity { Name = "admin", RoleName = "Administrator", LocalAccount = true });
            context.SaveChanges();
        }
        var target = new Npgsql.NpgsqlConnectionStringBuilder(Persistence.PostgreSqlServerStartTests.Server) { Database = $"psu_test_{Guid.NewGuid():N}" }.ToString();
        try
        {
            var migrate = psu.Run("db", "migrate", "-scn", psu.ConnectionString, "-tdt", "PostgreSQL", "-tcn", target, "-cd");

            Assert.True(migrate.ExitCode == 0, migrate.Error);
            await using var copy = PowerShellUniversal.PostgreSQL.PsuDbContext.Create(target);
            Assert.Equal("Administrator", copy.Identity.Single(m => m.Name == "admin").RoleName);
            Assert.Empty(await Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetPendingMigrationsAsync(copy.Database));
        }
        finally
        {
            await using var copy = PowerShellUniversal.PostgreSQL.PsuDbContext.Create(target);
            await copy.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public void SchemaAddsTheWorkflowTablesForTheDefaultDatabaseType()
    {
        using var psu = new Psu();

        Assert.Equal(0, psu.Run("db", "schema", "-cn", psu.ConnectionString).ExitCode);

        using var connection = new SqliteConnection(psu.ConnectionString);
        connection.Open();
        using var command = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE name IN ('WorkflowDefinitions', 'WorkflowInstances')", connection);
        Assert.Equal(2L, command.ExecuteScalar());
    }

    [Fact]
    public void RotateMovesSecretsFromTheStaticKeyToANewKeyFileThatEncryptionKeyVerifies()
    {
        using var psu = new Psu();
        var appSettings = psu.WriteAppSettings(psu.ConnectionString);
        Assert.Equal(0, psu.Run("admin", "reset", "-as", appSettings).ExitCode);

        var rotate = psu.Run("db", "rotate-encryption-key", "-as", appSettings, "--confirm-backup");
        Assert.Equal(0, rotate.ExitCode);

        var keyFile = (string)JsonNode.Parse(File.ReadAllText(appSettings))["Secrets"]["Database"]["EncryptionKey_File"];
        Assert.Equal(Path.Combine(psu.Folder, "encryption.key"), keyFile);
        var key = Convert.FromBase64String(File.ReadAllText(keyFile));
        Assert.StartsWith("<Objs", psu.ReadSecret("PSUIdentity_admin", key));

        var encryptionKey = psu.Run("db", "encryption-key", "-as", appSettings);
        Assert.Equal(0, encryptionKey.ExitCode);
        Assert.Equal(Convert.ToBase64String(key), encryptionKey.Output.Trim());
    }

    [Fact]
    public void ConvertTurnsALiteDbFileIntoSqliteWithItsRows()
    {
        using var psu = new Psu();
        var path = Path.Combine(psu.Folder, "database.db");
        using (var liteDb = new UniversalAutomation.LiteDBv5Database(path))
        {
            liteDb.Identities.Insert(new Identity { Name = "admin", RoleName = "Administrator" });
            liteDb.Secrets.Insert(new SecretVariable { Name = "PSUIdentity_admin", Vault = "Database", Value = "cipher" });
        }

        Assert.Equal(0, psu.Run("db", "convert", "--path", path).ExitCode);

        using var converted = new PowerShellUniversal.SQLite.PsuDbContext($"Data Source={path}");
        Assert.Equal("Administrator", converted.Identity.Single(m => m.Name == "admin").RoleName);
        Assert.Equal("cipher", converted.SecretVariables.Single(m => m.Name == "PSUIdentity_admin").Value);
        Assert.True(File.Exists(Path.Combine(psu.Folder, "database.bak")));
    }
}
