/*
 * Builds the "db" command tree and implements three of its handlers: copying data between two
 * database engines, upgrading a schema to a named version, and converting an embedded LiteDB file
 * to SQLite. The constructor declares each subcommand with its options and pairs it with an
 * options class and a handler class through generic arguments, and each options class has one
 * property per option name. Each handler checks its values first, then picks an engine-specific
 * context or migrator from a lower-cased type string. A handler returns 0 when it reaches its end,
 * and a missing or unsupported value ends it with an exception.
 */
using System.CommandLine;
using System.CommandLine.Parsing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence;
using PSUCLI.Migrators;
using PSUDatabase;

namespace PSUCLI
{
    /// <summary>
    /// Root of the db group: the constructor only declares options and subcommands and runs nothing
    /// itself.
    /// </summary>
    public class DatabaseCommand : Command
    {
        public DatabaseCommand() : base("db", "Interact with the PowerShell Universal database.")
        {
            // Marked Required, so the parser rejects convert without it; the handler still checks
            // for null on its own.
            var pathOption = new Option<string>("--path", "-p")
            {
                Description = "The path to the database to convert.",
                Required = true
            };

            var convertCommand = new Command<ConvertDatabaseOptions, ConvertDatabaseHandler>("convert", "Convert a LiteDB database to SQLite.")
            {
                pathOption
            };

            var connectionStringOption = new Option<string>("--connection-string", "-cn")
            {
                Description = "The database connection string.",
                Required = true
            };

            // Defaults to "Latest", which the schema handler compares case-insensitively to decide
            // whether Elsa migrations also run; any other value goes unchanged to the
            // engine-specific migrator.
            var schemaVersionOption = new Option<string>("--schema-version", "-sv")
            {
                Description = "The target schema version.",
                DefaultValueFactory = (result) => "Latest"
            };

            // The handlers lower-case this value, so "SQLite", "sqlite" and "SQLITE" all select
            // the same engine.
            var databaseTypeOption = new Option<string>("--database-type", "-dt")
            {
                Description = "The type of database to interact with.",
                DefaultValueFactory = (result) => "SQLite"
            };

            var migrateSchemaCommand = new Command<MigrateSchemaDatabaseOptions, MigrateSchemaDatabaseHandler>("schema", "Migrate from one schema version to another")
            {
                connectionStringOption,
                schemaVersionOption,
                databaseTypeOption
            };
            
            // Separate source and target options let migrate take two connections, unlike the
            // single connection-string option of the schema command.
            var sourceConnectionStringOption = new Option<string>("--source-connection-string", "-scn")
            {
                Description = "The source database connection string.",
                Required = true
            };

            // Both engine types default to SQLite, so a copy between two SQLite files needs only
            // the two connection strings.
            var sourceDatabaseTypeOption = new Option<string>("--source-database-type", "-sdt")
            {
                Description = "The type of the source database.",
                DefaultValueFactory = (result) => "SQLite"
            };

            var targetConnectionStringOption = new Option<string>("--target-connection-string", "-tcn")
            {
                Description = "The target database connection string.",
                Required = true
            };

            var targetDatabaseTypeOption = new Option<string>("--target-database-type", "-tdt")
            {
                Description = "The type of the target database.",
                DefaultValueFactory = (result) => "SQLite"
            };

            // With this flag set, a SQL target is built with the migration-aware factory, and any
            // target has its schema migrations applied before data is copied.
            var createDatabaseOption = new Option<bool>("--create-database", "-cd")
            {
                Description = "Whether to create the database and schema."
            };

            var migrateDatabaseCommand = new Command<MigrateDatabaseOptions, MigrateDatabaseHandler>("migrate", "Migrate from one database to another")
            {
                sourceConnectionStringOption,
                sourceDatabaseTypeOption,
                targetConnectionStringOption,
                targetDatabaseTypeOption,
                createDatabaseOption
            };

            Subcommands.Add(convertCommand);
            Subcommands.Add(migrateSchemaCommand);
            Subcommands.Add(migrateDatabaseCommand);

            // Used only by switch-to-repository; encryption-key and rotate-encryption-key declare
            // their own option objects with the same name and alias.
            var appSettingsOption = new Option<string>("--appsettings", "-as")
            {
                Description = "The server's appsettings.json. Defaults to the installed server's configuration."
            };

            // The --backup-path and --force options are created inline; per their descriptions,
            // the backup must sit outside the repository, and --force overrides the check for
            // servers that still appear online.
            var switchToRepositoryCommand = new Command<SwitchToRepositoryOptions, SwitchToRepositoryHandler>("switch-to-repository", "Moves the configuration from the database to the repository files and switches every server connected to the database to Repository mode.")
            {
                appSettingsOption,
                new Option<string>("--backup-path")
                {
                    Description = "Parent folder for the backup of the repository files. Must be outside the repository. Defaults to the system temp folder."
                },
                new Option<bool>("--force")
                {
                    Description = "Switches even though servers connected to the database still appear to be online."
                }
            };

            Subcommands.Add(switchToRepositoryCommand);

            // Three alternative sources for the key are offered: a Base64 file, the key as plain
            // text, or a password plus a derived key size; how they are combined is up to the
            // handler.
            var encryptionKeyOption = new Option<string>("--encryption-key-file", "-ekf")
            {
                Description = "The encryption key file."
            };

            var encryptionKeyPlainTextOption = new Option<string>("--encryption-key", "-ec")
            {
                Description = "The encryption key."
            };

            var passwordOption = new Option<string>("--password", "-pw")
            {
                Description = "The password the encryption key is derived from."
            };

            // Defaults to 32 bytes, which is 256 bits.
            var keySizeOption = new Option<int>("--key-size", "-ks")
            {
                Description = "The size of the derived encryption key, in bytes.",
                DefaultValueFactory = (result) => 32
            };

            // The connection-string and database-type options here are neither Required nor
            // defaulted, unlike those of the schema command, so checking the key against the
            // stored secrets is optional at parse time.
            var encryptionKeyCommand = new Command<EncryptionKeyOptions, EncryptionKeyHandler>("encryption-key", "Prints the database encryption key used by the server, as Base64, and checks it against the stored secrets.")
            {
                new Option<string>("--appsettings", "-as")
                {
                    Description = "The server's appsettings.json. Defaults to the installed server's configuration."
                },
                new Option<string>("--connection-string", "-cn")
                {
                    Description = "The database connection string used to verify the key."
                },
                new Option<string>("--database-type", "-dt")
                {
                    Description = "The type of database used to verify the key."
                },
                encryptionKeyOption,
                encryptionKeyPlainTextOption,
                passwordOption,
                keySizeOption
            };

            Subcommands.Add(encryptionKeyCommand);

            // Repeats the encryption-key options for the current key and adds the new key source,
            // a backup confirmation and --force; per the descriptions, omitting --new-key-file
            // means a random 256-bit key, and --confirm-backup replaces typing the confirmation
            // phrase and is needed when input is redirected.
            var rotateEncryptionKeyCommand = new Command<RotateEncryptionKeyOptions, RotateEncryptionKeyHandler>("rotate-encryption-key", "Re-encrypts the secrets stored in the database with a new encryption key and points the server at it.")
            {
                new Option<string>("--appsettings", "-as")
                {
                    Description = "The server's appsettings.json. Defaults to the installed server's configuration."
                },
                new Option<string>("--connection-string", "-cn")
                {
                    Description = "The database connection string."
                },
                new Option<string>("--database-type", "-dt")
                {
                    Description = "The type of database."
                },
                new Option<string>("--encryption-key-file", "-ekf")
                {
                    Description = "A file that contains the current encryption key, as Base64."
                },
                new Option<string>("--encryption-key", "-ec")
                {
                    Description = "The current encryption key, as plain text."
                },
                new Option<string>("--password", "-pw")
                {
                    Description = "The password the current encryption key is derived from."
                },
                new Option<int>("--key-size", "-ks")
                {
                    Description = "The size of the derived current encryption key, in bytes.",
                    DefaultValueFactory = (result) => 32
                },
                new Option<string>("--new-key-file", "-nkf")
                {
                    Description = "A file that contains the new encryption key, as Base64. Defaults to a new random 256-bit key."
                },
                new Option<bool>("--confirm-backup")
                {
                    Description = "Confirms that the database is backed up, instead of typing 'I CONFIRM'. Required when input is redirected."
                },
                new Option<bool>("--force")
                {
                    Description = "Rotates the key even though PowerShell Universal is running."
                }
            };

            Subcommands.Add(rotateEncryptionKeyCommand);
        }
    }

    /// <summary>
    /// All properties are nullable; the handler treats null and empty strings alike as missing.
    /// </summary>
    public class MigrateDatabaseOptions : ICommandOptions
    {
        public string? SourceConnectionString { get; set; }
        public string? SourceDatabaseType { get; set; }
        public string? TargetConnectionString { get; set; }
        public string? TargetDatabaseType { get; set; }
        public bool CreateDatabase { get; set; }
    }
    /// <summary>
    /// Copies all data from one database into another; the DataMigrator and logger come in through
    /// the constructor.
    /// </summary>
    public class MigrateDatabaseHandler : ICommandOptionsHandler<MigrateDatabaseOptions>
    {
        private DataMigrator _dataMigrator;
        private ILogger<MigrateDatabaseHandler> _logger;

        public MigrateDatabaseHandler(DataMigrator dataMigrator, ILogger<MigrateDatabaseHandler> logger)
        {
            _dataMigrator = dataMigrator;
            _logger = logger;
        }

        /// <summary>
        /// Validates all four values, opens the source context and then the target, optionally
        /// migrates the target schema, and passes both to the data migrator. The nested try/finally
        /// blocks dispose the target before the source, and they still dispose the source when the
        /// target switch throws.
        /// </summary>
        public async Task<int> HandleAsync(MigrateDatabaseOptions options, CancellationToken cancellationToken)
        {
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

            // The SQL factory gets a null logger and the literal arguments 200 and false. An
            // unknown type throws here, before any context exists, so nothing needs disposing.
            PSUDataContext source = options.SourceDatabaseType.ToLower() switch
            {
                "sql" => PowerShellUniversal.SQL.PsuDbContext.Create(options.SourceConnectionString, null, 200, false),
                "postgresql" => PowerShellUniversal.PostgreSQL.PsuDbContext.Create(options.SourceConnectionString, null),
                "sqlite" => new PowerShellUniversal.SQLite.PsuDbContext(options.SourceConnectionString, null),
                _ => throw new Exception("Source database type not supported. Supported types are SQL, PostgreSQL, and SQLite.")
            };

            // Opened only after the source exists, so the outer finally disposes the source even
            // if choosing the target throws for an unsupported type.
            try
            {
                // For SQL with --create-database, CreateForMigration is used instead of Create;
                // PostgreSQL and SQLite build the same context either way and depend on the
                // MigrateAsync call below to set up the schema.
                PSUDataContext target = options.TargetDatabaseType.ToLower() switch
                {
                    "sql" => options.CreateDatabase ? PowerShellUniversal.SQL.PsuDbContext.CreateForMigration(options.TargetConnectionString, null, 200, false, null) : PowerShellUniversal.SQL.PsuDbContext.Create(options.TargetConnectionString, null, 200, false),
                    "postgresql" => PowerShellUniversal.PostgreSQL.PsuDbContext.Create(options.TargetConnectionString, null),
                    "sqlite" => new PowerShellUniversal.SQLite.PsuDbContext(options.TargetConnectionString, null),
                    _ => throw new Exception("Target database type not supported. Supported types are SQL, PostgreSQL, and SQLite.")
                };

                try
                {
                    if (options.CreateDatabase)
                    {
                        _logger.LogInformation("Creating database and applying schema migrations.");
                        // A new database gets the schema with every migration recorded (as the
                        // SQLite seed), an existing one its pending migrations, so the tables
                        // exist before the copy. Without the flag the target schema is left untouched.
                        await target.Database.CreateOrMigrateAsync(cancellationToken);
                    }

                    // Transfer receives no cancellation token, so cancelling can stop the schema
                    // step but not the copy itself.
                    await _dataMigrator.Transfer(source, target);

                    return 0;
                }
                finally
                {
                    if (target != null)
                    {
                        await target.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (source != null)
                {
                    await source.DisposeAsync();
                }
            }
        }
    }
    /// <summary>
    /// The parser fills SchemaVersion with "Latest" and DatabaseType with "SQLite" when omitted, so
    /// only the connection string is normally missing.
    /// </summary>
    public class MigrateSchemaDatabaseOptions : ICommandOptions
    {
        public string? ConnectionString { get; set; }
        public string? SchemaVersion { get; set; }
        public string? DatabaseType { get; set; }
    }
    public class MigrateSchemaDatabaseHandler : ICommandOptionsHandler<MigrateSchemaDatabaseOptions>
    {
        public MigrateSchemaDatabaseHandler()
        {
        }

        /// <summary>
        /// Runs the core schema migration for the chosen engine, then the Elsa workflow migration
        /// only when the version is "Latest". Example: "--schema-version latest" matches under
        /// OrdinalIgnoreCase and runs both steps, while a specific version name runs the core step
        /// and only prints the note.
        /// </summary>
        public async Task<int> HandleAsync(MigrateSchemaDatabaseOptions options, CancellationToken cancellationToken)
        {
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

            // Matching uses the lower-cased copy, but the original string, with its casing, is
            // what the Elsa migrator receives further down.
            switch (options.DatabaseType.ToLower())
            {
                case "sql":
                    // Each engine-specific migrator is a static call that takes the version first
                    // and the connection string second.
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

            Console.WriteLine("Core PSU schema migration complete.");

            // Elsa workflow migrations only have one version, so they are always applied when
            // targeting the latest, and only logged otherwise
            if (options.SchemaVersion.Equals("Latest", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Running Elsa workflow schema migrations...");
                // Passes default as the cancellation token rather than the handler's token, so
                // this step cannot be cancelled from the command.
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
        public string? Path { get; set; }
    }
    /// <summary>
    /// Converts a LiteDB file in place and recognises a file that is already SQLite.
    /// </summary>
    public class ConvertDatabaseHandler : ICommandOptionsHandler<ConvertDatabaseOptions>
    {
        public ConvertDatabaseHandler()
        {
        }

        /// <summary>
        /// Tries the LiteDB conversion; if LiteDB rejects the file, it checks whether the same file
        /// opens as SQLite and prints which case applies. A converted or already converted
        /// database returns 0; a failed conversion returns 1 after its message.
        /// </summary>
        public async Task<int> HandleAsync(ConvertDatabaseOptions options, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Only null is rejected; an empty path is passed on to the converter.
            if (options.Path == null)
            {
                throw new Exception("Path is required.");
            }

            try
            {
                // Only LiteException is caught below; any other exception from the converter
                // reaches the caller unchanged.
                LiteDBConverter.Convert(options.Path);
            }
            catch (LiteDB.LiteException ex)
            {
                // Turns the file path into a SQLite connection string by prefixing "Data Source=";
                // for example, "psu.db" becomes "Data Source=psu.db".
                var sqlitedb = new PowerShellUniversal.SQLite.PsuDbContext("Data Source=" + options.Path, null);

                try
                {
                    // A successful connection is taken to mean the file was already converted;
                    // otherwise the original LiteDB error message is printed instead.
                    var canConnect = await sqlitedb.Database.CanConnectAsync(cancellationToken);
                    if (canConnect)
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
                    if (sqlitedb != null)
                    {
                        await sqlitedb.DisposeAsync();
                    }
                }
            }

            return 0;
        }
    }
}
