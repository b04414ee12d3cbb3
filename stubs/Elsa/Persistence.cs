// Stand-in for the Elsa workflow library, written from this code base's calls: EF Core persistence on SQLite, SQL Server and PostgreSQL.
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Persistence.EFCore.Modules.Runtime;
using Elsa.Workflows.Management.Entities;
using Elsa.Workflows.Management.Features;
using Elsa.Workflows.Runtime.Entities;
using Elsa.Workflows.Runtime.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Elsa.Persistence.EFCore
{
    public class ElsaDbContextOptions
    {
        public string? MigrationsHistoryTableName { get; set; }
        public string? SchemaName { get; set; }
    }

    /// <summary>How a feature stores its data: the database provider, and whether the schema is created on first use.</summary>
    public class EFCorePersistenceOptions
    {
        public bool RunMigrations { get; set; } = true;

        internal Action<DbContextOptionsBuilder>? ConfigureProvider { get; private set; }
        internal string? Schema { get; private set; }

        public EFCorePersistenceOptions UseSqlite(string connectionString, ElsaDbContextOptions? options = null) =>
            Use(builder => Sqlite.SqliteProvider.Configure(builder, connectionString, options), null);

        public EFCorePersistenceOptions UseSqlServer(string connectionString, ElsaDbContextOptions? options = null) =>
            Use(builder => SqlServer.SqlServerProvider.Configure(builder, connectionString, options), options?.SchemaName);

        public EFCorePersistenceOptions UsePostgreSql(string connectionString, ElsaDbContextOptions? options = null) =>
            Use(builder => PostgreSql.PostgreSqlProvider.Configure(builder, connectionString, options), options?.SchemaName);

        private EFCorePersistenceOptions Use(Action<DbContextOptionsBuilder> configure, string? schema)
        {
            ConfigureProvider = configure;
            Schema = schema;
            return this;
        }

        internal static string HistoryTable(ElsaDbContextOptions? options) => options?.MigrationsHistoryTableName ?? "__EFMigrationsHistory";
    }

    internal interface ISchemaAware
    {
        string? Schema { get; }
    }

    /// <summary>
    /// Creates the contexts of one feature. With RunMigrations on, the first context created
    /// brings the database schema up to date.
    /// </summary>
    internal sealed class ElsaDbContextFactory<TContext> : IDbContextFactory<TContext> where TContext : DbContext
    {
        private readonly Func<DbContextOptions<TContext>, string?, TContext> _create;
        private readonly DbContextOptions<TContext> _options;
        private readonly string? _schema;
        private readonly object _gate = new();
        private bool _migrate;

        public ElsaDbContextFactory(EFCorePersistenceOptions persistence, Func<DbContextOptions<TContext>, string?, TContext> create)
        {
            var builder = new DbContextOptionsBuilder<TContext>();
            (persistence.ConfigureProvider ?? throw new InvalidOperationException("No database provider was chosen for the workflow persistence."))(builder);
            builder.ReplaceService<IMigrator, SchemaMigrator>().ReplaceService<IModelCacheKeyFactory, SchemaModelCacheKeyFactory>();
            _options = builder.Options;
            _schema = persistence.Schema;
            _create = create;
            _migrate = persistence.RunMigrations;
        }

        public TContext CreateDbContext()
        {
            var context = _create(_options, _schema);
            lock (_gate)
            {
                if (_migrate)
                {
                    context.Database.Migrate();
                    _migrate = false;
                }
            }

            return context;
        }
    }

    internal sealed class SchemaModelCacheKeyFactory : IModelCacheKeyFactory
    {
        public object Create(DbContext context, bool designTime) => (context.GetType(), (context as ISchemaAware)?.Schema, designTime);
    }

    /// <summary>
    /// There are no migration files: "migrating" creates this context's tables from its model once,
    /// and records that in the migrations history table.
    /// </summary>
    internal sealed class SchemaMigrator(
        ICurrentDbContext currentContext,
        IRelationalDatabaseCreator databaseCreator,
        IHistoryRepository historyRepository,
        IMigrationsModelDiffer modelDiffer,
        IMigrationsSqlGenerator sqlGenerator,
        IMigrationCommandExecutor commandExecutor,
        IRelationalConnection connection,
        IDesignTimeModel designTimeModel) : IMigrator
    {
        private string MigrationId => "00000000000000_" + currentContext.Context.GetType().Name;

        public void Migrate(string? targetMigration = null) => MigrateAsync(targetMigration).GetAwaiter().GetResult();

        public async Task MigrateAsync(string? targetMigration = null, CancellationToken cancellationToken = default)
        {
            if (!await databaseCreator.ExistsAsync(cancellationToken))
                await databaseCreator.CreateAsync(cancellationToken);
            await historyRepository.CreateIfNotExistsAsync(cancellationToken);
            if ((await historyRepository.GetAppliedMigrationsAsync(cancellationToken)).Any(row => row.MigrationId == MigrationId))
                return;

            var model = designTimeModel.Model;
            var commands = sqlGenerator.Generate(modelDiffer.GetDifferences(null, model.GetRelationalModel()), model).ToList();
            await commandExecutor.ExecuteNonQueryAsync((IEnumerable<MigrationCommand>)commands, connection, cancellationToken);
            await currentContext.Context.Database.ExecuteSqlRawAsync(
                historyRepository.GetInsertScript(new HistoryRow(MigrationId, ProductInfo.GetVersion())), cancellationToken);
        }

        public string GenerateScript(string? fromMigration = null, string? toMigration = null, MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default) =>
            throw new NotSupportedException("The workflow schema has no migration scripts.");

        public bool HasPendingModelChanges() => false;
    }

    internal static class ModelBuilding
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string ToJson<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions)!;

        /// <summary>Stores a complex property as JSON text.</summary>
        public static PropertyBuilder<T> AsJson<T>(this PropertyBuilder<T> property) => property.HasConversion(
            new ValueConverter<T, string>(v => ToJson(v), s => FromJson<T>(s)),
            new ValueComparer<T>((a, b) => ToJson(a) == ToJson(b), v => ToJson(v).GetHashCode(), v => FromJson<T>(ToJson(v))));
    }
}

namespace Elsa.Persistence.EFCore.Sqlite
{
    internal static class SqliteProvider
    {
        public static void Configure(DbContextOptionsBuilder builder, string connectionString, ElsaDbContextOptions? options) =>
            builder.UseSqlite(connectionString, sqlite => sqlite.MigrationsHistoryTable(EFCorePersistenceOptions.HistoryTable(options)));
    }
}

namespace Elsa.Persistence.EFCore.SqlServer
{
    internal static class SqlServerProvider
    {
        public static void Configure(DbContextOptionsBuilder builder, string connectionString, ElsaDbContextOptions? options) =>
            builder.UseSqlServer(connectionString, sql => sql.MigrationsHistoryTable(EFCorePersistenceOptions.HistoryTable(options), options?.SchemaName));
    }
}

namespace Elsa.Persistence.EFCore.PostgreSql
{
    internal static class PostgreSqlProvider
    {
        public static void Configure(DbContextOptionsBuilder builder, string connectionString, ElsaDbContextOptions? options) =>
            builder.UseNpgsql(connectionString, npgsql => npgsql.MigrationsHistoryTable(EFCorePersistenceOptions.HistoryTable(options), options?.SchemaName));
    }
}

namespace Elsa.Persistence.EFCore.Modules.Management
{
    /// <summary>Workflow definitions and instances.</summary>
    public class ManagementElsaDbContext : DbContext, ISchemaAware
    {
        private readonly string? _schema;

        internal ManagementElsaDbContext(DbContextOptions<ManagementElsaDbContext> options, string? schema) : base(options) => _schema = schema;

        string? ISchemaAware.Schema => _schema;

        public DbSet<WorkflowDefinition> WorkflowDefinitions => Set<WorkflowDefinition>();
        public DbSet<WorkflowInstance> WorkflowInstances => Set<WorkflowInstance>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            if (_schema != null)
                modelBuilder.HasDefaultSchema(_schema);

            var definition = modelBuilder.Entity<WorkflowDefinition>();
            definition.HasIndex(d => d.DefinitionId);
            definition.Property(d => d.Variables).AsJson();
            definition.Property(d => d.Inputs).AsJson();
            definition.Property(d => d.Outputs).AsJson();
            definition.Property(d => d.Outcomes).AsJson();

            var instance = modelBuilder.Entity<WorkflowInstance>();
            instance.HasIndex(i => i.CorrelationId);
            instance.Property(i => i.Status).HasConversion<string>();
            instance.Property(i => i.SubStatus).HasConversion<string>();
            instance.Property(i => i.WorkflowState).AsJson();
        }
    }
}

namespace Elsa.Persistence.EFCore.Modules.Runtime
{
    /// <summary>Activity execution records.</summary>
    public class RuntimeElsaDbContext : DbContext, ISchemaAware
    {
        private readonly string? _schema;

        internal RuntimeElsaDbContext(DbContextOptions<RuntimeElsaDbContext> options, string? schema) : base(options) => _schema = schema;

        string? ISchemaAware.Schema => _schema;

        public DbSet<ActivityExecutionRecord> ActivityExecutionRecords => Set<ActivityExecutionRecord>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            if (_schema != null)
                modelBuilder.HasDefaultSchema(_schema);

            var record = modelBuilder.Entity<ActivityExecutionRecord>();
            record.HasIndex(r => r.WorkflowInstanceId);
            record.Property(r => r.Status).HasConversion<string>();
            record.Property(r => r.ActivityState).AsJson();
            record.Property(r => r.Properties).AsJson();
            record.Property(r => r.Exception).AsJson();
        }
    }
}

namespace Elsa.Persistence.EFCore.Extensions
{
    public static class ManagementPersistenceExtensions
    {
        public static WorkflowManagementFeature UseEntityFrameworkCore(this WorkflowManagementFeature feature, Action<EFCorePersistenceOptions>? configure = null)
        {
            feature.Persistence = new EFCorePersistenceOptions();
            configure?.Invoke(feature.Persistence);
            return feature;
        }
    }

    public static class RuntimePersistenceExtensions
    {
        public static WorkflowRuntimeFeature UseEntityFrameworkCore(this WorkflowRuntimeFeature feature, Action<EFCorePersistenceOptions>? configure = null)
        {
            feature.Persistence = new EFCorePersistenceOptions();
            configure?.Invoke(feature.Persistence);
            return feature;
        }
    }
}
