/*
 * Creates a throwaway named SQLite in-memory database, wires a service container around it, seeds
 * a default Settings row, then parses the arguments and runs the chosen command. SetupDatabase
 * must run first, because the context registrations read _datasource and need the schema it
 * creates. A shared-cache in-memory SQLite database exists only while some connection to it is
 * open, so one connection stays open for the whole process.
 */
using System;
using System.CommandLine;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using PowerShellUniversal;
using PowerShellUniversal.SQLite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server;
using PowerShellUniversal.Secrets;
#if SERVER_GIT
using PowerShellUniversal.Git;
#endif
using UniversalAutomation;
using PowerShellUniversal.Extensibility;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace PSUCLI
{

    public class Program
    {
        /// <summary>
        /// This connection is opened once and kept for the process lifetime, so the shared
        /// in-memory database outlives each short-lived context.
        /// </summary>
        private static SqliteConnection? _connection;
        private static string? _datasource;

        static async Task<int> Main(string[] args)
        {
            await SetupDatabase();

            // The same provider instance goes into the configuration and into the container, so
            // values a handler adds are read through IConfiguration.
            var provider = new DynamicConfigurationProvider();

            var configuration = new ConfigurationBuilder()
                .AddEnvironmentVariables("PSUCLI_")
                .Add(provider)
                .Build();

            var serviceCollection = new ServiceCollection();
            serviceCollection.AddSingleton<IConfiguration>(configuration);
            serviceCollection.AddSingleton<DynamicConfigurationProvider>(provider);
            // Both the transient context and the context factory use the same named shared-cache
            // database, so every context sees the schema and rows written by the others.
            serviceCollection.AddTransient<PsuDbContext>((_) => new PsuDbContext($"Data Source={_datasource};Mode=Memory;Cache=Shared"));
            serviceCollection.AddDbContextFactory<PsuDbContext>(options => options.UseSqlite($"Data Source={_datasource};Mode=Memory;Cache=Shared"));
            serviceCollection.AddSingleton<IDatabase, PowerShellUniversal.SQLite.Database>();
#if SERVER_GIT // GitService and GitSettingsService come with the server's git part, SecretManagerService with its secrets part
            serviceCollection.AddTransient<IGitService, GitService>();
            serviceCollection.AddTransient<IGitSettingsService, GitSettingsService>();
#endif
            serviceCollection.AddTransient<IServer, Mocks.MockServer>();
            serviceCollection.AddTransient<IHttpContextAccessor, Mocks.MockHttpContextAccessor>();
#if SERVER_SECRETS
            serviceCollection.AddTransient<ISecretManagerService, SecretManagerService>();
#endif
            serviceCollection.AddSingleton<LocalConfigurationFileDatabase>();
            // Resolving IConfigurationFileDatabase returns the LocalConfigurationFileDatabase
            // singleton, so both service types share one instance and data source.
            serviceCollection.AddSingleton<IConfigurationFileDatabase>(provider => provider.GetRequiredService<LocalConfigurationFileDatabase>());
            serviceCollection.AddTransient<IEFContextFactory, EFContextFactory>();
            serviceCollection.AddTransient<DataMigrator>();
            serviceCollection.AddMemoryCache();
            serviceCollection.AddLogging(x => x.AddConsole());

            var serviceProvider = serviceCollection.BuildServiceProvider();

            // One default Settings row is seeded into the configuration-file database before any
            // command runs.
            var configFileDb = serviceProvider.GetRequiredService<LocalConfigurationFileDatabase>();
            await using (var seedDatabase = new PsuDbContext($"Data Source={configFileDb.DataSource};Mode=Memory;Cache=Shared"))
            {
                seedDatabase.Settings.Add(new Settings());
                await seedDatabase.SaveChangesAsync();
            }

            // Configure the root command
            var rootCommand = new RootCommand("PowerShell Universal CLI");

            // Register subcommands
            rootCommand.Add(new GitCommand());
            rootCommand.Add(new DatabaseCommand());
            rootCommand.Add(new AdminCommand());

            // This assignment has to happen before InvokeAsync, because that call is when the
            // command handlers run.
            CommandServices.ServiceProvider = serviceProvider;

            // Parse and invoke
            var parseResult = rootCommand.Parse(args);
            // The handler's return value becomes the process exit code, and the provider and its
            // singletons are disposed once the command finishes.
            await using (serviceProvider)
            {               
                return await parseResult.InvokeAsync();
            }
        }

        private static async Task SetupDatabase()
        {
            // A GUID with its dashes removed gives a 32-character hex name that is unique to this
            // run.
            _datasource = $"{Guid.NewGuid().ToString().Replace("-", "")}";
            // The context is disposed after the schema is created, but the database survives
            // because _connection stays open.
            await using (var tempMigration = new PsuDbContext($"Data Source={_datasource};Mode=Memory;Cache=Shared"))
            {
                _connection = new SqliteConnection($"Data Source={_datasource};Mode=Memory;Cache=Shared");
                _connection.Open();

                // EnsureCreatedAsync builds the schema straight from the model, without running
                // migrations.
                await tempMigration.Database.EnsureCreatedAsync();
            }
        }
    }

    /// <summary>
    /// Holds the settings for rotating an encryption key: where the current key and database are,
    /// the new key's size and file, and the backup confirmation and force flags.
    /// </summary>
    public class RotateEncryptionKeyOptions : ICommandOptions
    {
        public string AppSettings { get; set; }
        public string ConnectionString { get; set; }
        public string DatabaseType { get; set; }
        public string EncryptionKey { get; set; }
        public string EncryptionKeyFile { get; set; }
        public string Password { get; set; }
        public int KeySize { get; set; }
        public string NewKeyFile { get; set; }
        public bool ConfirmBackup { get; set; }
        public bool Force { get; set; }
    }
}
