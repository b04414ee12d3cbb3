using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using PowerShellUniversal.Models.Workflows;

namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the interface for a PowerShell Universal database
    /// </summary>
    public interface IDatabase
    {
        /// <summary>
        /// Begins a database transaction.
        /// </summary>
        Task<IDatabaseTransaction> BeginTransactionAsync();

        /// <summary>
        /// Executes the provided work within a database transaction.
        /// </summary>
        Task ExecuteInTransactionAsync(System.Func<IDatabaseTransaction, Task> work);

        /// <summary>
        /// Takes the migration lock; the lock is held until the returned value is disposed, so
        /// callers should dispose it with await using.
        /// </summary>
        Task<System.IAsyncDisposable> AcquireMigrationLockAsync();
        /// <summary>
        /// Takes the configuration file lock and holds it until the returned value is disposed.
        /// Waiting can be cancelled through the token.
        /// </summary>
        Task<System.IAsyncDisposable> AcquireConfigurationFileLockAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes a query against the database
        /// </summary>
        DataTable Query(string query, bool configuration = false);

        /// <summary>
        /// Executes a command against the database.
        /// </summary>
        Task<int> ExecuteAsync(string command);

        /// <summary>
        /// Inserts an item into the database
        /// </summary>
        /// <param name="item">An item that implements <see cref="IModel"/></param>
        void Insert<T>(T item) where T : IModel;

        /// <summary>
        /// Inserts an item into the database
        /// </summary>
        /// <param name="item">An item that implements <see cref="IModel"/></param>
        Task<T> InsertAsync<T>(T item) where T : IModel;

        /// <summary>
        /// Deletes an item from the database
        /// </summary>
        /// <param name="item">An item that implements <see cref="IModel"/></param>
        void Delete<T>(T item) where T : IModel;

        /// <summary>
        /// Deletes an item from the database
        /// </summary>
        /// <param name="item">An item that implements <see cref="IModel"/></param>
        Task DeleteAsync<T>(T item) where T : IModel;
        
        /// <summary>
        /// Updates an item in the database
        /// </summary>
        /// <param name="item">An item that implements <see cref="IModel"/></param>
        void Update<T>(T item) where T : IModel;

        /// <summary>
        /// Updates an item in the database
        /// </summary>
        /// <param name="item">An item that implements <see cref="IModel"/></param>
        Task UpdateAsync<T>(T item) where T : IModel;

        /// <summary>
        /// Gets a list of items in the database
        /// </summary>
        IEnumerable<T> Get<T>() where T : IModel;

        /// <summary>
        /// Gets an item by the unique id
        /// </summary>
        /// <param name="id">The id of the record to fetch</param>
        T Get<T>(long id) where T : IModel;

        /// <summary>
        /// Defines a filter in the database to select certain items
        /// </summary>
        /// <param name="predicate">A Linq predicate that returns a boolean value</param>
        IEnumerable<T> Where<T>(Expression<System.Func<T, bool>> predicate) where T : IModel;

        /// <summary>
        /// Defines a filter in the database to select certain items. If no items are found,
        /// the default value is returned.
        /// </summary>
        /// <param name="predicate">A Linq predicate that returns a boolean value</param>
        T FirstOrDefault<T>(Expression<System.Func<T, bool>> predicate) where T : IModel;

        /// <summary>
        /// Defines a filter in the database to select the first matching item.
        /// </summary>
        /// <param name="predicate">A Linq predicate that returns a boolean value</param>
        T First<T>(Expression<System.Func<T, bool>> predicate) where T : IModel;

        /// <summary>
        /// Checks whether any of the model exists and return the result.
        /// </summary>
        /// <param name="predicate">A Linq predicate that returns a boolean value</param>
        bool Any<T>(Expression<System.Func<T, bool>> predicate) where T : IModel;

        /// <summary>
        /// Fails any jobs that were in progress and are considered orphaned. This is only called
        /// when a node is manually started.
        /// </summary>
        Task FailOrphanedJobs();

        /// <summary>
        /// Fail any jobs for specified node that were in progress and are considered orphaned. This is only called
        /// when a node is manually started.
        /// </summary>
        /// <param name="computerName">The node to fail jobs for</param>
        Task<int> FailOrphanedJobsAsync(string computerName);
        /// <summary>
        /// Fails orphaned jobs for the computer using the heartbeat cutoff. The result is nullable,
        /// so callers must handle a null count separately from zero.
        /// </summary>
        Task<int?> TryFailOrphanedJobsAsync(Computer computer, System.DateTime heartbeatCutoff, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Grooms the database and removes old jobs created before a certain amount
        /// of days.
        /// </summary>
        /// <param name="daysBack">How many days back should be kept</param>
        Task GroomJobsAsync(int daysBack);

        /// <summary>
        /// Deletes every row of the tables whose model type passes include, together with the
        /// tables that must go first because they point at them.
        /// </summary>
        Task DeleteAllAsync(System.Func<System.Type, bool> include, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Clears the database cache. Should only be called by test components.
        /// </summary>
        void ClearCache();

        /// <summary>
        /// Gets a database table of the specified type to perform custom LINQ operations. Use this to perform
        /// create, read, update, and delete operations on your database.
        /// </summary>
        ITable<T> GetTable<T>() where T : IModel;

        /// <summary>
        /// Gets the access controls (configuration, accessControls.ps1)
        /// </summary>
        ITable<AccessControl> AccessControls { get; }

        /// <summary>
        /// Gets the desktop configuration (hotkeys.ps1, fileAssociations.ps1, protocolHandlers.ps1, systemEvents.ps1)
        /// </summary>
        ITable<HotKey> HotKeys { get; }
        ITable<FileAssociation> FileAssociations { get; }
        ITable<ProtocolHandler> ProtocolHandlers { get; }
        ITable<SystemEvent> SystemEvents { get; }

        /// <summary>
        /// Gets the current API keys
        /// </summary>
        ITable<AppToken> AppTokens { get; }

        /// <summary>
        /// Gets the current authentication method settings
        /// </summary>
        ITable<AuthenticationMethod> AuthenticationMethods { get; }

        /// <summary>
        /// Gets the current list of computers
        /// </summary>
        ITable<Computer> Computers { get; }

        /// <summary>
        /// Gets the current dashboards
        /// </summary>
        ITable<Dashboard> Dashboards { get; }

        /// <summary>
        /// Gets a list of the last time the current content in the database was synced with the physical disk.
        /// </summary>
        ITable<GitStatus> GitStatus { get; }

        /// <summary>
        /// Gets the list of PowerShell execution environments
        /// </summary>
        ITable<ExecutionEnvironment> ExecutionEnvironments { get; }

        /// <summary>
        /// Gets all of the users.
        /// </summary>
        ITable<Identity> Identities { get; }

        /// <summary>
        /// Gets all of the jobs and their current status and metadata.
        /// </summary>
        ITable<Job> Jobs { get; }

        /// <summary>
        /// Gets all of the JobFeedback for running jobs
        /// </summary>
        ITable<JobFeedback> JobFeedback { get; }

        /// <summary>
        /// Gets all of the output from jobs
        /// </summary>
        ITable<JobOutput> JobOutput { get; }

        /// <summary>
        /// Gets all of the PowerShell modules referenced by scripts.
        /// </summary>
        ITable<Module> Modules { get; }

        /// <summary>
        /// Gets all of the folders in this PowerShell Universal install
        /// </summary>
        ITable<PublishedFolder> PublishedFolders { get; }

        /// <summary>
        /// Gets the list of PowerShell schedules
        /// </summary>
        ITable<Schedule> Schedules { get; }

        /// <summary>
        /// Gets the list of PowerShell scripts
        /// </summary>
        ITable<Script> Scripts { get; }
        
        /// <summary>
        /// Gets the list of settings
        /// </summary>
        ITable<Settings> Settings { get; }

        /// <summary>
        /// Gets the list of tags
        /// </summary>
        ITable<Tag> Tags { get; }

        /// <summary>
        /// Gets the list of translations
        /// </summary>
        ITable<Translation> Translations { get; }

        /// <summary>
        /// Gets the login page
        /// </summary>
        ITable<LoginPage> LoginPages { get; }

        /// <summary>
        /// Gets all PowerShell Universal user roles
        /// </summary>
        ITable<Role> Roles { get; }

        /// <summary>
        /// Gets the list of user sessions
        /// </summary>
        ITable<UserSession> UserSessions { get; }

        /// <summary>
        /// Gets all variables
        /// </summary>
        ITable<Variable> Variables { get; }

        /// <summary>
        /// Gets all running terminal instances
        /// </summary>
        ITable<TerminalInstance> TerminalInstances { get; }

        /// <summary>
        /// Gets all triggers
        /// </summary>
        ITable<Trigger> Triggers { get; }

        /// <summary>
        /// Gets the database-backed logging configuration and grooming operations.
        /// </summary>
        IDatabaseLogging Logging { get; }

        /// <summary>
        /// Gets the list of variable values
        /// </summary>
        ITable<VariableValue> VariableValues { get; }

        /// <summary>
        /// Gets all workflows
        /// </summary>
        ITable<Models.Workflows.Workflow> Workflows { get; }

        /// <summary>
        /// Gets all workflow parameters
        /// </summary>
        ITable<WorkflowParameter> WorkflowParameters { get; }

        ITable<Endpoint> Endpoints { get; }

        ITable<EventHub> EventHubs { get; }

        ITable<EventHubConnection> EventHubConnections { get; }

        ITable<Folder> Folders { get; }

        ITable<JobParameter> JobParameters { get; }

        ITable<JobPipelineOutput> JobPipelineOutput { get; }

        ITable<JobLog> JobLogs { get; }

        ITable<PSUFile> Files { get; }

        ITable<Terminal> Terminals { get; }

        ITable<TerminalHistory> TerminalHistories { get; }
        /// <summary>
        /// Adds a new ITable instance to the module and registers object type to context
        /// </summary>
        ITable<T> AddTable<T>(ITable<T> table) where T : IModel;
    }
}
