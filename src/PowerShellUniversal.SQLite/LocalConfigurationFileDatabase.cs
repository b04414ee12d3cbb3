/*
 * Keeps configuration in a SQLite in-memory database that is named by a random GUID and opened
 * with a shared cache, so every connection that uses ConnectionString sees the same data. The
 * constructor opens a long-lived connection first, builds the schema through PsuDbContext, and
 * then registers two sets of tables keyed by model type: plain in-memory tables and EF-backed
 * tables. GetTable checks the in-memory set before the EF set. CreateInMemoryDatabase and its
 * async form empty the SQLite tables over the held connection. Dispose releases that connection
 * and the pooled ones that share its connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQLite;

public class LocalConfigurationFileDatabase : IConfigurationFileDatabase, ICacheable, IDisposable, ILocalDatabase
{
    /// <summary>
    /// A "Main" connection to the database to keep the in-memory database open as long as we are running. 
    /// </summary>
    private readonly SqliteConnection _connection;

    /// <summary>
    /// In Memory Database
    /// </summary>
    internal string ConnectionString => $"Data Source={DataSource};Mode=Memory;Cache=Shared";

    /// <summary>
    /// Exposes the same shared-cache connection string through the interface, so callers can open
    /// their own connections to this instance's in-memory data.
    /// </summary>
    string ILocalDatabase.ConnectionString => ConnectionString;

    /// <summary>
    /// Truncates the table
    /// </summary>
    /// <param name="name">Table name to be truncated</param>
    /// <param name="cancellationToken">Thread cancellation token</param>
    /// <returns></returns>
    private async Task TruncateTableAsync(string name, CancellationToken cancellationToken)
    {
        // The table name is placed into the SQL text rather than passed as a parameter, because
        // SQLite cannot bind identifiers. A DELETE with no WHERE clause removes every row, since
        // SQLite has no TRUNCATE statement.
        await using var sqlCommand = new SqliteCommand($"DELETE FROM {name}", _connection);
        await sqlCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Truncates the database tables
    /// </summary>
    /// <param name="cancellationToken">Thread cancellation token</param>
    /// <returns>Task</returns>
    private async Task TruncateTablesAsync(CancellationToken cancellationToken)
    {
        await using var sqlCommand = new SqliteCommand("PRAGMA foreign_keys = false;", _connection);
        await sqlCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The finally block turns enforcement back on even when a delete throws or the token is
        // cancelled partway through.
        try
        {
            // Each delete is awaited in turn with the caller's token. If the token is cancelled
            // midway, the tables already emptied stay empty and the later ones keep their rows.
            await TruncateTableAsync("Apps", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("AiAgents", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("AiTools", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("McpServers", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("AuthenticationMethods", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Branding", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("ComputerGroups", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("CustomHealthChecks", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("DashboardPage", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("EndpointDocumentation", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Endpoints", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("EventHubs", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("ExecutionEnvironments", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Folders", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Modules", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("PortalComponents", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("PortalComponentInstance", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("PortalComponentProperty", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("PowerShellMiddlewares", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("PublishedFolders", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("RateLimitRules", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Roles", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Scripts", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("ScriptParameter", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Settings", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Schedules", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("ScheduleParameter", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Tags", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Terminals", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Notebooks", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Triggers", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Variable", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("WorkflowParameters", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await TruncateTableAsync("Workflows", cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // The integrity check runs after every listed table has been emptied and while
            // enforcement is still off.
            await using var sqlCommand2 = new SqliteCommand("PRAGMA foreign_key_check;", _connection);
            await sqlCommand2.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            ((MemoryTable<CustomHealthCheck>)MemoryTables[typeof(CustomHealthCheck)]).Items.Clear();
        }
        finally
        {
            // Uses CancellationToken.None so that a token that has already been cancelled cannot
            // stop foreign keys from being switched back on.
            await using var sqlCommand2 = new SqliteCommand("PRAGMA foreign_keys = true;", _connection);
            await sqlCommand2.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    /// <summary>
    /// Truncates the database tables
    /// </summary>
    public void CreateInMemoryDatabase()
    {
        // Blocks the caller until truncation finishes. Despite the name, no database is created
        // here: the schema is built in the constructor, and this only empties it.
        TruncateTablesAsync(CancellationToken.None).GetAwaiter().GetResult();
    }
    
    /// <summary>
    /// Truncates the database tables
    /// </summary>
    public Task CreateInMemoryDatabaseAsync(CancellationToken cancellationToken = default)
    {
        // Passes the caller's token straight through to the sequential deletes.
        return TruncateTablesAsync(cancellationToken);
    }

    /// <summary>
    /// These model types live only in process memory, not in SQLite. The table map is cleared first
    /// because Dictionary.Add throws on a key that is already present, which would happen if this
    /// ran twice.
    /// </summary>
    private void SetupMemoryTables()
    {
        MemoryTables.Clear();

        MemoryTables.Add(typeof(DashboardComponent), new MemoryTable<DashboardComponent>());
        MemoryTables.Add(typeof(DashboardFramework), new MemoryTable<DashboardFramework>());
        MemoryTables.Add(typeof(Translation), new MemoryTable<Translation>());
        MemoryTables.Add(typeof(LoggingTarget), new MemoryTable<LoggingTarget>());
        MemoryTables.Add(typeof(ConfigError), new MemoryTable<ConfigError>());
        MemoryTables.Add(typeof(CustomHealthCheck), new MemoryTable<CustomHealthCheck>());
        MemoryTables.Add(typeof(Vault), new MemoryTable<Vault>());
    }

    /// <summary>
    /// Both maps are keyed by model type and hold their values as object. GetTable casts a value
    /// back to ITable&lt;T&gt; when it is read.
    /// </summary>
    private readonly Dictionary<Type, object> _tables = new Dictionary<Type, object>();
    private readonly Dictionary<Type, object> MemoryTables = new Dictionary<Type, object>();
    /// <summary>
    /// A new 32-hex-digit GUID is created for each instance. Each instance therefore gets its own
    /// in-memory database, while connections within one instance share it by name.
    /// </summary>
    public string DataSource { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// The order of steps matters: open the keeper connection, create the schema, set up the memory
    /// tables, then register the EF tables.
    /// </summary>
    public LocalConfigurationFileDatabase(IServiceProvider serviceProvider)
    {
        // This connection holds the in memory database open so any other connections are able to see the data.
        _connection = new SqliteConnection(ConnectionString);
        // SQLite drops a shared in-memory database when its last connection closes. Without this
        // open connection, disposing the context below would throw away the schema it just
        // created.
        _connection.Open();

        // The context is disposed at the end of the constructor. The schema survives because
        // _connection is still open.
        using var context = new PsuDbContext(ConnectionString, null);

        // Builds the tables straight from the model, without migrations, because the in-memory
        // database is always new at this point.
        context.Database.EnsureCreated();

        // Runs before the EF tables are added, and GetTable checks this map first. If a type
        // appears in both maps, the in-memory table is the one returned.
        SetupMemoryTables();

        // Each model type gets one EF-backed table. AddTable ignores a type that is already
        // registered, so the first registration for a type wins.
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Script>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, AuthenticationMethod>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Role>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Tag>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PowerShellMiddleware>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Branding>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PublishedFolder>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PortalPage>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PortalComponent>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, EventHub>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Terminal>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Notebook>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, ComputerGroup>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Settings>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, ExecutionEnvironment>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Schedule>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, ScheduleParameter>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Trigger>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, EndpointDocumentation>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Endpoint>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Dashboard>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, DashboardPage>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Folder>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Variable>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, ScriptParameter>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, Module>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PSUBreakpoint>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PortalComponentInstance>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PortalComponentProperty>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PowerShellUniversal.Models.Testing.TestFile>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, WorkflowParameter>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PowerShellUniversal.Models.Workflows.Workflow>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PowerShellUniversal.Models.Intelligence.AiTool>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PowerShellUniversal.Models.Intelligence.AiAgent>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, PowerShellUniversal.Models.Intelligence.McpServer>(serviceProvider, true, false, false));
        AddTable(new PowerShellUniversal.Extensibility.EFTable<PsuDbContext, RateLimitRule>(serviceProvider, true, false, false));
    }

    /// <summary>
    /// Returns the in-memory table if one exists, otherwise the EF table, otherwise null for an
    /// unregistered type. Because the cast uses "as", a stored object that does not implement
    /// ITable&lt;T&gt; also comes back as null.
    /// </summary>
    public ITable<T> GetTable<T>() where T : IModel
    {
        if (MemoryTables.ContainsKey(typeof(T)))
        {
            return MemoryTables[typeof(T)] as ITable<T>;
        }
        else if (_tables.ContainsKey(typeof(T)))
        {
            return _tables[typeof(T)] as ITable<T>;
        }

        return null;
    }

    /// <summary>
    /// Checks the same two maps as GetTable, so it is true exactly when GetTable finds an entry for
    /// the type.
    /// </summary>
    public bool Contains(Type type) => MemoryTables.ContainsKey(type) || _tables.ContainsKey(type);

    private void AddTable<T>(ITable<T> table) where T : IModel
    {
        // Guards against the exception Dictionary.Add throws on a duplicate key. A later table for
        // the same type is silently dropped.
        if (!_tables.ContainsKey(typeof(T)))
        {
            _tables.Add(typeof(T), table);
        }
    }

    /// <summary>
    /// Only the EF tables that implement ICacheable are cleared. The in-memory tables are left
    /// untouched.
    /// </summary>
    public void ClearCache()
    {
        foreach (var table in _tables.Values.OfType<ICacheable>())
        {
            table.ClearCache();
        }
    }

    /// <summary>
    /// Clearing the pool closes idle pooled connections that share this connection string. Together
    /// with disposing _connection, this leaves no connection from this instance's pool holding the
    /// in-memory database open.
    /// </summary>
    public void Dispose()
    {
        SqliteConnection.ClearPool(_connection);
        _connection.Dispose();
    }
}
