using Microsoft.EntityFrameworkCore;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence;
using System;
using Microsoft.Extensions.Logging;

namespace PowerShellUniversal.SQL;

/// <summary>
/// The migration factories build their own options. The parameterless constructor falls back to the
/// LocalDB connection in OnConfiguring.
/// </summary>
public class PsuDbContext : PSUDataContext 
{

    // Schema of tables created by this context's migrations.
    internal string MigrationSchema { get; set; }

    // A parameterless constructor for the EF Core tooling
    public PsuDbContext()
    {
    }

    public PsuDbContext(DbContextOptions<PsuDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// A runtime context on the given connection string, with the options of Create.
    /// </summary>
    public PsuDbContext(string connectionString)
        : this(CreateOptions(connectionString, null, 200, false, null, null).Options)
    {
    }

    /// <summary>
    /// Creates a PSU SQL database context for the specified connection string
    /// and logger
    /// </summary>
    /// <param name="connectionString">Connection string</param>
    /// <param name="logger">Logger to indicate where logs are written</param>
    /// <param name="slowQueryLimit">Limit for query response times</param>
    public static PsuDbContext Create(string connectionString, ILogger logger = default, int slowQueryLimit = 200, bool logSlowQueryParameters = false)
    {
        // Expand environment variables (e.g., %SQLSERVER_HOST%) at the raw
        // connection string boundary.
        connectionString = Environment.ExpandEnvironmentVariables(connectionString);
        var optionsBuilder = CreateOptions(connectionString, logger, slowQueryLimit, logSlowQueryParameters, null, null);
        return new PsuDbContext(optionsBuilder.Options);
    }

    /// <summary>
    /// Creates a PSU SQL database context for migration against an
    /// already-prepared database. Resolves the destination schema, records a
    /// redirected schema in that schema's history table, and qualifies
    /// generated migration SQL. Existing normal-schema databases keep the
    /// default history table and default-schema SQL.
    /// </summary>
    public static PsuDbContext CreateForMigration(string connectionString, ILogger logger = default, int slowQueryLimit = 200, bool logSlowQueryParameters = false, string configuredSchema = null)
        => CreateForMigration(connectionString, logger, slowQueryLimit, logSlowQueryParameters, configuredSchema, null);

    internal static PsuDbContext CreateForMigration(string connectionString, ILogger logger, int slowQueryLimit, bool logSlowQueryParameters, string configuredSchema, Action<DbContextOptionsBuilder<PsuDbContext>> configure)
    {
        // Expansion happens before both contexts are built, so the resolution context and the
        // returned context connect to the same server.
        connectionString = Environment.ExpandEnvironmentVariables(connectionString);
        SqlSchemaSelection schema;
        // A throwaway context with no logger and no schema is used only to resolve the schema, so
        // resolution queries are never logged as slow queries and never use the redirected history
        // table.
        using (var resolutionContext = new PsuDbContext(
                   CreateOptions(connectionString, null, slowQueryLimit, false, null,
                                 configure).Options))
        {
            schema = SqlSchemaResolver.Resolve(resolutionContext, configuredSchema);
        }

        // The chosen schema is logged once, on the returned context's logger only.
        if (logger is not null)
        {
            logger.LogInformation(
                "New database tables are created in the {Schema} schema ({Source}).",
                schema.TableSchema, schema.Source);
        }

        // The connection string is already expanded here, and CreateForSchema does not expand it
        // again.
        return CreateForSchema(connectionString, schema, logger, slowQueryLimit,
                               logSlowQueryParameters, configure);
    }

    internal static PsuDbContext CreateForSchema(
        string connectionString,
        SqlSchemaSelection schema,
        ILogger logger = default,
        int slowQueryLimit = 200,
        bool logSlowQueryParameters = false,
        Action<DbContextOptionsBuilder<PsuDbContext>> configure = null)
    {
        // A null schema would quietly build a plain runtime context with no history-table
        // redirect, so it is rejected here.
        ArgumentNullException.ThrowIfNull(schema);

        var optionsBuilder = CreateOptions(connectionString, logger, slowQueryLimit,
                                           logSlowQueryParameters, schema, configure);
        // MigrationSchema holds the table schema, which can differ from the history schema that
        // CreateOptions uses.
        return new PsuDbContext(optionsBuilder.Options)
        {
            MigrationSchema = schema.TableSchema
        };
    }

    /// <summary>
    /// Builds the SQL Server options shared by the runtime and migration
    /// context factories. When <paramref name="schema"/> is non-null the
    /// history table is recorded in that exact schema; the migration SQL
    /// generator replacement is installed.
    /// </summary>
    private static DbContextOptionsBuilder<PsuDbContext> CreateOptions(
        string connectionString,
        ILogger logger,
        int slowQueryLimit,
        bool logSlowQueryParameters,
        SqlSchemaSelection schema,
        Action<DbContextOptionsBuilder<PsuDbContext>> configure)
    {
        var optionsBuilder = new DbContextOptionsBuilder<PsuDbContext>();
        optionsBuilder.UseSqlServer(connectionString, opts =>
        {
            // Retries on transient SQL Server failures. The retrying execution strategy does not
            // allow user-started transactions unless they are wrapped in the strategy.
            opts.EnableRetryOnFailure();

            if (schema is not null)
            {
                // The history table keeps its default name and only its schema moves, so each
                // schema has its own migration history.
                opts.MigrationsHistoryTable("__EFMigrationsHistory", schema.HistorySchema);
            }
        });

        if (schema is not null)
        {
            // The SQL generator is replaced only for schema-aware contexts; runtime contexts from
            // Create keep the provider's default generator.
            optionsBuilder.ReplaceService<Microsoft.EntityFrameworkCore.Migrations.IMigrationsSqlGenerator,
                SchemaQualifyingMigrationsSqlGenerator>();
        }

        if (logger is not null)
        {
            optionsBuilder.AddInterceptors(new SlowQueryInterceptor(logger, slowQueryLimit,
                                                                   logSlowQueryParameters));
        }

        // The caller's configure callback runs last, so it can override any option set above,
        // including the interceptor and the generator replacement.
        configure?.Invoke(optionsBuilder);
        return optionsBuilder;
    }


    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Only configure with default connection string if OnConfiguring will not be overriden,
        // this is needed for Database.SetConnectionString to work correctly
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlServer("Server=(localdb)\\MSSQLLocalDB;Database=universal;Trusted_Connection=True;TrustServerCertificate=True;", opts =>
            {
                opts.EnableRetryOnFailure();
            });
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The model default is case-sensitive. Only the columns overridden below compare without
        // regard to case, so lookups on other string columns must match case exactly.
        modelBuilder.UseCollation("SQL_Latin1_General_CP1_CS_AS");

        // Override case insensitive property
        modelBuilder.Entity<Identity>()
            .Property(m => m.Name)
            .UseCollation("SQL_Latin1_General_CP1_CI_AS");

        modelBuilder.Entity<Job>()
            .Property(m => m.ScriptFullPath)
            .UseCollation("SQL_Latin1_General_CP1_CI_AS");

        modelBuilder.Entity<Job>()
            .Property(m => m.Environment)
            .UseCollation("SQL_Latin1_General_CP1_CI_AS");

        base.OnModelCreating(modelBuilder);

        // Ensure all DateTime properties are treated as UTC
        var dateTimeConverter = new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTime, DateTime>(
            v => v,
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

        // This loop runs after base.OnModelCreating so it also reaches DateTime properties that
        // the base model adds. Entities registered after this point would not get the UTC kind.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                {
                    // The converter is shared by DateTime and DateTime? properties; EF Core
                    // applies it to the underlying value of nullable columns, so nulls stay null.
                    property.SetValueConverter(dateTimeConverter);
                }
            }
        }
    }
}
