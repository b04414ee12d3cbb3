/*
 * Builds the "db" command tree of the command-line tool, with the option and handler classes
 * behind its convert, schema and migrate subcommands, and the option sets for encryption-key and
 * rotate-encryption-key, whose handlers are not in this document. Each subcommand pairs an options
 * class with a handler class through Command<TOptions, THandler>, and the option names mirror the
 * property names, as in --source-connection-string and SourceConnectionString. Handlers validate
 * their options, pick a database provider by a case-insensitive type name (SQL, PostgreSQL or
 * SQLite), do the work and return 0 or 1 as the exit code. They throw on missing or unsupported
 * input. The handlers share no fields, and any database context a handler creates is disposed
 * before it returns.
 */
using System;
using System.CommandLine;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Threading;
using PowerShellUniversal.Extensibility;
using PSUDatabase;
using PSUCLI.Migrators;

namespace PSUCLI
{
    /// <summary>
    /// Root "db" command; its constructor only declares subcommands and their options, and no
    /// database work happens while the tree is built.
    /// </summary>
    public class DatabaseCommand : System.CommandLine.Command
    {
        public DatabaseCommand() : base("db", "Interact with the PowerShell Universal database.")
        {
            // Required, so the parser rejects a convert call without it, yet
            // ConvertDatabaseHandler still checks Path for null on its own.
            var dbpathOption = new Option<string>("--path", "-p")
            {
                Description = "The path to the database to convert.",
                Required = true
            };

            // The convert subcommand has --path as its only option, read by ConvertDatabaseHandler
            // as Path.
            var convertOption = new Command<ConvertDatabaseOptions, ConvertDatabaseHandler>("convert", "Convert a LiteDB database to SQLite.");
            convertOption.Add(dbpathOption);
            Subcommands.Add(convertOption);

            // Required and added only to the schema subcommand; the encryption-key command
            // declares its own optional --connection-string below.
            var cnOption = new Option<string>("--connection-string", "-cn")
            {
                Description = "The database connection string.",
                Required = true
            };

            // Defaults to "Latest", and that value, compared case-insensitively, is also the only
            // one that makes the schema handler run the Elsa migrations.
            var schemaVersionOption = new Option<string>("--schema-version", "-sv")
            {
                Description = "The target schema version.",
                DefaultValueFactory = _ => "Latest"
            };

            // Handlers lowercase type names, so "SQLite", "sqlite" and "SQLITE" are equal; any
            // name other than SQL, PostgreSQL or SQLite is rejected by the handler at run time,
            // not by the parser.
            var databaseTypeOption = new Option<string>("--database-type", "-dt")
            {
                Description = "The type of database to interact with.",
                DefaultValueFactory = _ => "SQLite"
            };

            // The schema subcommand upgrades one database in place, where migrate below copies
            // data between two databases.
            var migrateSchemaOption = new Command<MigrateSchemaDatabaseOptions, MigrateSchemaDatabaseHandler>("schema", "Migrate from one schema version to another");
            migrateSchemaOption.Add(cnOption);
            migrateSchemaOption.Add(schemaVersionOption);
            migrateSchemaOption.Add(databaseTypeOption);

            Subcommands.Add(migrateSchemaOption);

            // Both connection strings of migrate are required, but both types default to SQLite,
            // so a call giving only the two connection strings copies SQLite to SQLite.
            var sourceCnOption = new Option<string>("--source-connection-string", "-scn")
            {
                Description = "The source database connection string.",
                Required = true
            };

            var sourceDatabaseTypeOption = new Option<string>("--source-database-type", "-sdt")
            {
                Description = "The type of the source database.",
                DefaultValueFactory = _ => "SQLite"
            };

            var targetCnOption = new Option<string>("--target-connection-string", "-tcn")
            {
                Description = "The target database connection string.",
                Required = true
            };

            var targetDatabaseTypeOption = new Option<string>("--target-database-type", "-tdt")
            {
                Description = "The type of the target database.",
                DefaultValueFactory = _ => "SQLite"
            };

            // Off unless given; when on, a SQL target is built through CreateForMigration, and
            // every target has its schema migrations applied before any data is copied.
            var createDatabaseOption = new Option<bool>("--create-database", "-cd")
            {
                Description = "Whether to create the database and schema."
            };

            var migrateOption = new Command<MigrateDatabaseOptions, MigrateDatabaseHandler>("migrate", "Migrate from one database to another");
            migrateOption.Add(sourceCnOption);
            migrateOption.Add(sourceDatabaseTypeOption);
            migrateOption.Add(targetCnOption);
            migrateOption.Add(targetDatabaseTypeOption);
            migrateOption.Add(createDatabaseOption);
            Subcommands.Add(migrateOption);

            // These encryption-key options are separate instances from those above and none is
            // Required, so the same --connection-string and -cn aliases carry no requirement here.
            var encryptionKeyCnOption = new Option<string>("--connection-string", "-cn")
            {
                Description = "The database connection string used to verify the key."
            };

            var encryptionKeyDatabaseTypeOption = new Option<string>("--database-type", "-dt")
            {
                Description = "The type of database used to verify the key."
            };

            var encryptionKeyFileOption = new Option<string>("--encryption-key-file", "-ekf")
            {
                Description = "The encryption key file."
            };

            var encryptionKeyOption = new Option<string>("--encryption-key", "-ec")
            {
                Description = "The encryption key."
            };

            var passwordOption = new Option<string>("--password", "-pw")
            {
                Description = "The password the encryption key is derived from."
            };

            // Key size is in bytes, so the default of 32 gives a 256-bit key.
            var keySizeOption = new Option<int>("--key-size", "-ks")
            {
                Description = "The size of the derived encryption key, in bytes.",
                DefaultValueFactory = _ => 32
            };

            // Registers the key-inspection subcommand; its --appsettings option is declared
            // inline, while the others were built above.
            var encryptionKeyOptions = new Command<EncryptionKeyOptions, EncryptionKeyHandler>("encryption-key", "Prints the database encryption key used by the server, as Base64, and checks it against the stored secrets.");
            encryptionKeyOptions.Add(new Option<string>("--appsettings", "-as")
            {
                Description = "The server's appsettings.json. Defaults to the installed server's configuration."
            });
            encryptionKeyOptions.Add(encryptionKeyCnOption);
            encryptionKeyOptions.Add(encryptionKeyDatabaseTypeOption);
            encryptionKeyOptions.Add(encryptionKeyFileOption);
            encryptionKeyOptions.Add(encryptionKeyOption);
            encryptionKeyOptions.Add(passwordOption);
            encryptionKeyOptions.Add(keySizeOption);

            Subcommands.Add(encryptionKeyOptions);

            // Declares all options inline; as with encryption-key, the current key can come from a
            // Base64 file, plain text, or a password with a key size, while --new-key-file is
            // optional.
            var rotateEncryptionKeyOptions = new Command<RotateEncryptionKeyOptions, RotateEncryptionKeyHandler>("rotate-encryption-key", "Re-encrypts the secrets stored in the database with a new encryption key and points the server at it.");
            rotateEncryptionKeyOptions.Add(new Option<string>("--appsettings", "-as")
            {
                Description = "The server's appsettings.json. Defaults to the installed server's configuration."
            });
            rotateEncryptionKeyOptions.Add(new Option<string>("--connection-string", "-cn")
            {
                Description = "The database connection string."
            });
            rotateEncryptionKeyOptions.Add(new Option<string>("--database-type", "-dt")
            {
                Description = "The type of database."
            });
            rotateEncryptionKeyOptions.Add(new Option<string>("--encryption-key-file", "-ekf")
            {
                Description = "A file that contains the current encryption key, as Base64."
            });
            rotateEncryptionKeyOptions.Add(new Option<string>("--encryption-key", "-ec")
            {
                Description = "The current encryption key, as plain text."
            });
            rotateEncryptionKeyOptions.Add(new Option<string>("--password", "-pw")
            {
                Description = "The password the current encryption key is derived from."
            });
            rotateEncryptionKeyOptions.Add(new Option<int>("--key-size", "-ks")
            {
                Description = "The size of the derived current encryption key, in bytes.",
                DefaultValueFactory = _ => 32
            });
            rotateEncryptionKeyOptions.Add(new Option<string>("--new-key-file", "-nkf")
            {
                Description = "A file that contains the new encryption key, as Base64. Defaults to a new random 256-bit key."
            });
            // Both --confirm-backup and --force are flags, false unless given.
            rotateEncryptionKeyOptions.Add(new Option<bool>("--confirm-backup")
            {
                Description = "Confirms that the database is backed up, instead of typing 'I CONFIRM'. Required when input is redirected."
            });
            rotateEncryptionKeyOptions.Add(new Option<bool>("--force")
            {
                Description = "Rotates the key even though PowerShell Universal is running."
            });

            Subcommands.Add(rotateEncryptionKeyOptions);
        }
    }

    /// <summary>
    /// Property bag for the migrate subcommand; its strings are validated again by the handler
    /// because an explicitly empty value still satisfies a Required option.
    /// </summary>
    public class MigrateDatabaseOptions : ICommandOptions
    {
        public string SourceConnectionString { get; set; }
        public string SourceDatabaseType { get; set; }
        public string TargetConnectionString { get; set; }
        public string TargetDatabaseType { get; set; }
        public bool CreateDatabase { get; set; }
    }

    /// <summary>
    /// Copies all data from one database to another, possibly of a different provider, through
    /// DataMigrator.
    /// </summary>
    public class MigrateDatabaseHandler : ICommandOptionsHandler<MigrateDatabaseOptions>
    {
        DataMigrator _dataMigrator;
        ILogger<MigrateDatabaseHandler> _logger;
        /// <summary>
        /// Both dependencies are supplied through the constructor; the handler keeps no other
        /// state.
        /// </summary>
        public MigrateDatabaseHandler(DataMigrator dataMigrator, ILogger<MigrateDatabaseHandler> logger) {
            _dataMigrator = dataMigrator;
            _logger = logger;
        }

        public async Task<int> HandleAsync(MigrateDatabaseOptions options, CancellationToken cancellationToken)
        {
            // Each check rejects null and empty alike, and all four run before any context is
            // opened, so a bad argument leaves nothing to dispose.
            if (string.IsNullOrEmpty(options.SourceConnectionString))
            {
                throw new Exception("Source connection string is required.");
            }

            if (string.IsNullOrEmpty(options.SourceDatabaseType))
            {
                throw new Exception("Source database type is required.");
            }

            if (string.IsNullOrEmpty(options.TargetConnectionString))
            {
                throw new Exception("Target connection string is required.");
            }

            if (string.IsNullOrEmpty(options.TargetDatabaseType))
            {
                throw new Exception("Target database type is required.");
            }

            // The source context is created outside both try blocks, so when this switch throws
            // for an unknown type there is nothing to dispose yet. SQL and PostgreSQL use a Create
            // factory, SQLite its constructor.
            PSUDataContext source = options.SourceDatabaseType.ToLower() switch
            {
                "sql" => PowerShellUniversal.SQL.PsuDbContext.Create(options.SourceConnectionString),
                "postgresql" => PowerShellUniversal.PostgreSQL.PsuDbContext.Create(options.SourceConnectionString),
                "sqlite" => new PowerShellUniversal.SQLite.PsuDbContext(options.SourceConnectionString),
                _ => throw new Exception("Source database type not supported. Supported types are SQL, PostgreSQL, and SQLite.")
            };

            // Nested try/finally blocks dispose the target first and the source last; if the
            // target type is unknown or its creation throws, the outer finally still disposes the
            // source.
            try
            {
                // Only SQL looks at CreateDatabase here, choosing CreateForMigration over Create;
                // the cast gives that conditional the common PSUDataContext type. PostgreSQL and
                // SQLite build the same context either way.
                var target = options.TargetDatabaseType.ToLower() switch
                {
                    "sql" =>  (PSUDataContext)(options.CreateDatabase ? PowerShellUniversal.SQL.PsuDbContext.CreateForMigration(options.TargetConnectionString) : PowerShellUniversal.SQL.PsuDbContext.Create(options.TargetConnectionString)),
                    "postgresql" => PowerShellUniversal.PostgreSQL.PsuDbContext.Create(options.TargetConnectionString),
                    "sqlite" => new PowerShellUniversal.SQLite.PsuDbContext(options.TargetConnectionString),
                    _ => throw new Exception("Target database type not supported. Supported types are SQL, PostgreSQL, and SQLite.")
                };


                try {
                    // Migrations are applied to the target only, and before Transfer, so the
                    // tables exist before any data is written.
                    if (options.CreateDatabase)
                    {
                        _logger.LogInformation("Creating database and applying schema migrations.");
                        await target.Database.MigrateAsync(cancellationToken);
                    }

                    // Transfer takes the two open contexts and no cancellation token; an exception
                    // from it skips the return and passes through both finally blocks.
                    await _dataMigrator.Transfer(source, target);

                    return 0;
                }
                finally {
                    if (target != null) {
                        await target.DisposeAsync();
                    }
                }

            }
            finally {
                if (source != null) {
                    await source.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Property bag for the schema subcommand; SchemaVersion and DatabaseType normally arrive with
    /// their defaults "Latest" and "SQLite".
    /// </summary>
    public class MigrateSchemaDatabaseOptions : ICommandOptions
    {
        public string ConnectionString { get; set; }
        public string SchemaVersion { get; set; }
        public string DatabaseType { get; set; }
    }

    /// <summary>
    /// Upgrades one database's core schema to a chosen version through a provider-specific static
    /// migrator, then the Elsa workflow schema when the target is the latest.
    /// </summary>
    public class MigrateSchemaDatabaseHandler : ICommandOptionsHandler<MigrateSchemaDatabaseOptions>
    {
        public MigrateSchemaDatabaseHandler() {
        }

        public async Task<int> HandleAsync(MigrateSchemaDatabaseOptions options, CancellationToken cancellationToken)
        {
            // Same null-or-empty checks as the migrate handler; given the option defaults,
            // SchemaVersion and DatabaseType are empty only when passed empty explicitly.
            if (string.IsNullOrEmpty(options.ConnectionString))
            {
                throw new Exception("Connection string is required.");
            }

            if (string.IsNullOrEmpty(options.SchemaVersion))
            {
                throw new Exception("Schema version is required.");
            }

            if (string.IsNullOrEmpty(options.DatabaseType))
            {
                throw new Exception("Database type is required.");
            }

            // The lowercased type chooses one of three static migrators, which each receive the
            // version and connection string unchanged; for example "PostgreSQL" becomes
            // "postgresql" and goes to PostgresMigrator.
            switch (options.DatabaseType.ToLower())
            {
                case "sql":
                    await SQLMigrator.Migrate(options.SchemaVersion, options.ConnectionString);
                    break;
                case "postgresql":
                    await PostgresMigrator.Migrate(options.SchemaVersion, options.ConnectionString);
                    break;
                case "sqlite":
                    await SQLLiteMigrator.Migrate(options.SchemaVersion, options.ConnectionString);
                    break;
                default:
                    throw new Exception("Database type not supported. Supported types are SQL, PostgreSQL, and SQLite.");
            }

            // Printed only when the core migrator returned without throwing, so the Elsa step
            // below always runs after a finished core migration.
            Console.WriteLine("Core PSU schema migration complete.");

            // Elsa workflow schema migrations only target the latest version; for any
            // other version they are left to run when the server starts.
            if (options.SchemaVersion.Equals("Latest", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Running Elsa workflow schema migrations...");
                // Receives the database type as typed, not lowercased.
                await ElsaMigrator.Migrate(options.DatabaseType, options.ConnectionString, default);
                Console.WriteLine("Elsa workflow schema migration complete.");
            }
            else
            {
                Console.WriteLine("Note: Elsa workflow schema migrations only support targeting the latest version and are applied automatically at server startup.");
            }

            return 0;
        }
    }

    public class ConvertDatabaseOptions : ICommandOptions
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// Converts a LiteDB file to SQLite at the same path and treats a file that already opens as
    /// SQLite as done.
    /// </summary>
    public class ConvertDatabaseHandler : ICommandOptionsHandler<ConvertDatabaseOptions>
    {
        public ConvertDatabaseHandler() {
        }

        public async Task<int> HandleAsync(ConvertDatabaseOptions options, CancellationToken cancellationToken)
        {

            // A completed task finishes at once, so the checks below run straight away.
            await Task.CompletedTask;

            // Only null is rejected; an empty path goes on to the converter.
            if (options.Path == null)
            {
                throw new Exception("Path is required.");
            }

            try
            {
                // The conversion runs synchronously, and only LiteDB's LiteException is caught, so
                // any other exception type passes to the caller.
                LiteDBConverter.Convert(options.Path);
            }
            catch (LiteDB.LiteException ex)
            {
                // Determine if the database is already in SQLite format
                var sqlitedb = new PowerShellUniversal.SQLite.PsuDbContext($"Data Source={options.Path}");

                // The probe context reads the same file through a SQLite connection string of the
                // form Data Source=<path>, and this finally disposes it on both outcomes.
                try
                {
                    // A successful connection counts as already converted: the message is printed
                    // and control falls through to the final return of 0. A failed connection
                    // prints the original LiteDB error, not the probe's, and returns 1.
                    if (await sqlitedb.Database.CanConnectAsync(cancellationToken))
                    {
                        Console.WriteLine("The database is already in SQLite format.");
                    }
                    else
                    {
                        Console.WriteLine($"Failed to convert LiteDB database at {options.Path}. Error: {ex.Message}");
                        return 1;
                    }
                }
                finally
                {
                    if (sqlitedb != null) {
                        await sqlitedb.DisposeAsync();
                    }
                }

            }

            // A converted or already converted database returns 0; a failed conversion returns a
            // non-zero exit code after its console message.
            return 0;
        }
    }
}
