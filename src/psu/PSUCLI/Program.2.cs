/*
 * Starts the CLI against a throwaway in-memory SQLite database. It creates that database and its
 * schema first, then registers services that connect to it, seeds one Settings row, publishes the
 * service provider through CommandServices and finally parses the arguments into the git, database
 * or admin command. The exit code is whatever the chosen command returns.
 */
using System.CommandLine;
using System.Threading.Tasks;
using UniversalAutomation;
using PowerShellUniversal.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;
using PowerShellUniversal.SQLite;
using Microsoft.Extensions.Configuration;
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using PowerShellUniversal.Git;
using PowerShellUniversal.Secrets;
using PSUCLI.Mocks;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;

namespace PSUCLI
{
    public class Program
    {
        /// <summary>
        /// Held open for the whole run: SQLite drops a shared-cache in-memory database once its
        /// last connection closes, so without this the schema would vanish.
        /// </summary>
        private static SqliteConnection _connection;
        private static string _datasource;

        static async Task<int> Main(string[] args)
        {
            await SetupDatabase();

            // Environment variables prefixed PSUCLI_ load first and the dynamic provider is added
            // after them, so a key the handlers add at runtime, such as Data:RepositoryPath,
            // overrides an environment value for the same key.
            var configurationProvider = new DynamicConfigurationProvider();
            var configurationRoot = new ConfigurationBuilder()
            .AddEnvironmentVariables("PSUCLI_")
            .Add(configurationProvider)
            .Build();

            // A services container that contains the
            // database on the current machine.
            var currentServices = new ServiceCollection();
            currentServices.AddSingleton<IConfiguration>(configurationRoot);
            currentServices.AddSingleton(configurationProvider);
            // The transient context and the pooled factory below use the same connection string,
            // so both reach the database created in SetupDatabase.
            currentServices.AddTransient<PsuDbContext>(_ => new PsuDbContext($"Data Source={_datasource};Mode=Memory;Cache=Shared", null));
            currentServices.AddPooledDbContextFactory<PsuDbContext>(options => options.UseSqlite($"Data Source={_datasource};Mode=Memory;Cache=Shared"));
            currentServices.AddSingleton<PowerShellUniversal.IDatabase, PowerShellUniversal.SQLite.Database>();
            currentServices.AddTransient<IGitService, GitService>();
            currentServices.AddTransient<IGitSettingsService, GitSettingsService>();
            currentServices.AddTransient<IServer, MockServer>();
            currentServices.AddTransient<IHttpContextAccessor, MockHttpContextAccessor>();
            currentServices.AddTransient<ISecretManagerService, SecretManagerService>();

            currentServices.AddSingleton<LocalConfigurationFileDatabase>();
            // Resolving the interface returns the single LocalConfigurationFileDatabase instance,
            // not a second one.
            currentServices.AddSingleton<IConfigurationFileDatabase>(provider => provider.GetRequiredService<LocalConfigurationFileDatabase>());

            currentServices.AddTransient<PowerShellUniversal.IEFContextFactory, PowerShellUniversal.EFContextFactory>();
            currentServices.AddTransient<DataMigrator>();
            currentServices.AddMemoryCache();
            currentServices.AddLogging(x => x.AddConsole());

            await using var sp = currentServices.BuildServiceProvider();

            // Get the config file for the current database
            var databaseConfig = sp.GetRequiredService<LocalConfigurationFileDatabase>();

            // Seed the local database in memory
            await using (var seedDatabase = new PsuDbContext($"Data Source={databaseConfig.DataSource};Mode=Memory;Cache=Shared", null))
            {
                // One Settings row with default values is stored before any command runs.
                seedDatabase.Settings.Add(new Settings());
                await seedDatabase.SaveChangesAsync();
            }

            // Assigned before parsing, so anything that reads CommandServices.ServiceProvider
            // during command invocation finds the container built above.
            CommandServices.ServiceProvider = sp;

            var root = new RootCommand("PowerShell Universal CLI");
            
            root.Add(new GitCommand());
            root.Add(new DatabaseCommand());
            root.Add(new AdminCommand());

            return await root.Parse(args).InvokeAsync();
        }

        private static async Task SetupDatabase()
        {
            // A GUID string with hyphens removed gives 32 hex characters, a fresh database name
            // each run, so two CLI processes never share one.
            _datasource = Guid.NewGuid().ToString().Replace("-", "");

            // The migration context is disposed when this method returns, but the open _connection
            // keeps the created schema alive.
            await using var tempMigration = new PsuDbContext($"Data Source={_datasource};Mode=Memory;Cache=Shared", null);

            _connection = new SqliteConnection($"Data Source={_datasource};Mode=Memory;Cache=Shared");
            _connection.Open();
            await tempMigration.Database.EnsureCreatedAsync();
        }
    }
}
