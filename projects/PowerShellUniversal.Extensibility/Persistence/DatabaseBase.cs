using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// Base of the database providers (EFDatabase): keeps one table per model type and answers the
/// generic IDatabase members through those tables. The tables are registered by
/// InitializeDatabase on first use, after the derived constructors have run.
/// </summary>
public abstract class DatabaseBase : IDatabase
{
    /// <summary>
    /// Process-wide, so every instance of a provider database on this node shares them.
    /// </summary>
    private static readonly SemaphoreSlim MigrationLock = new(1, 1);
    private static readonly SemaphoreSlim ConfigurationFileLock = new(1, 1);

    private readonly ConcurrentDictionary<Type, object> _tables = new();
    private readonly Lazy<bool> _initialized;
    private bool _initializing;

    protected DatabaseBase(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        _initialized = new Lazy<bool>(() =>
        {
            _initializing = true;
            InitializeDatabase();
            _initializing = false;
            return true;
        });
    }

    public IServiceProvider ServiceProvider { get; }

    public abstract IDatabaseLogging Logging { get; }

    /// <summary>
    /// Registers the provider's tables with AddTable.
    /// </summary>
    protected virtual void InitializeDatabase()
    {
    }

    /// <summary>
    /// A table added from outside replaces the one InitializeDatabase registered for its type.
    /// </summary>
    public ITable<T> AddTable<T>(ITable<T> table) where T : IModel
    {
        if (!_initializing)
        {
            _ = _initialized.Value;
        }
        _tables[typeof(T)] = table;
        return table;
    }

    /// <summary>
    /// A type the provider stores nowhere (configuration only, e.g. access controls) is kept in
    /// the configuration-file database's memory table; null for a model type that has no table.
    /// </summary>
    public ITable<T> GetTable<T>() where T : IModel
    {
        _ = _initialized.Value;
        return _tables.TryGetValue(typeof(T), out var table) ? table as ITable<T> : (ServiceProvider?.GetService(typeof(IConfigurationFileDatabase)) as IConfigurationFileDatabase)?.GetTable<T>();
    }

    public void ClearCache()
    {
        _ = _initialized.Value;
        foreach (var table in _tables.Values.OfType<ICacheable>())
        {
            table.ClearCache();
        }
    }

    public abstract Task<IDatabaseTransaction> BeginTransactionAsync();

    public abstract Task ExecuteInTransactionAsync(Func<IDatabaseTransaction, Task> work);

    public abstract DataTable Query(string query, bool configuration = false);

    public abstract Task<int> ExecuteAsync(string command);

    public virtual Task<IAsyncDisposable> AcquireMigrationLockAsync() => AcquireAsync(MigrationLock, CancellationToken.None);

    public virtual Task<IAsyncDisposable> AcquireConfigurationFileLockAsync(CancellationToken cancellationToken = default) => AcquireAsync(ConfigurationFileLock, cancellationToken);

    private static async Task<IAsyncDisposable> AcquireAsync(SemaphoreSlim semaphore, CancellationToken cancellationToken)
    {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Release(semaphore);
    }

    /// <summary>
    /// Releases the semaphore once, however often it is disposed.
    /// </summary>
    private sealed class Release(SemaphoreSlim semaphore) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                semaphore.Release();
            }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// A computer counts as offline when it is not yet marked offline and its last heartbeat is
    /// older than the cutoff; the status check keeps a second caller from marking it again.
    /// </summary>
    protected virtual Expression<Func<Computer, bool>> GetOfflineComputerFilter(Computer computer, DateTime heartbeatCutoff)
    {
        var id = computer.Id;
        return current => current.Id == id && current.Status != ComputerStatus.Offline && current.HeartBeat < heartbeatCutoff;
    }

    /// <summary>
    /// Jobs of the computer that have not finished.
    /// </summary>
    protected virtual Expression<Func<Job, bool>> GetOrphanedJobsFilter(string computerName)
    {
        return job => job.ComputerName == computerName && (job.Status == JobStatus.Queued || job.Status == JobStatus.Running
            || job.Status == JobStatus.WaitingOnFeedback || job.Status == JobStatus.Canceling || job.Status == JobStatus.InBreakpoint);
    }

    public virtual Task FailOrphanedJobs()
    {
        return Jobs.SetPropertyAsync(job => job.Status == JobStatus.Queued || job.Status == JobStatus.Running
            || job.Status == JobStatus.WaitingOnFeedback || job.Status == JobStatus.Canceling || job.Status == JobStatus.InBreakpoint,
            job => job.Status, JobStatus.Failed);
    }

    public virtual Task<int> FailOrphanedJobsAsync(string computerName)
    {
        return Jobs.SetPropertyAsync(GetOrphanedJobsFilter(computerName), job => job.Status, JobStatus.Failed);
    }

    public abstract Task<int?> TryFailOrphanedJobsAsync(Computer computer, DateTime heartbeatCutoff, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes every row of the stored types that the predicate selects.
    /// </summary>
    public abstract Task DeleteAllAsync(Func<Type, bool> include, CancellationToken cancellationToken = default);

    public virtual Task GroomJobsAsync(int daysBack)
    {
        var cutoff = DateTime.UtcNow.AddDays(-daysBack);
        return Jobs.DeleteWhereAsync(job => job.CreatedTime < cutoff);
    }

    public void Insert<T>(T item) where T : IModel => GetTable<T>().Insert(item);

    public Task<T> InsertAsync<T>(T item) where T : IModel => GetTable<T>().InsertAsync(item);

    public void Delete<T>(T item) where T : IModel => GetTable<T>().Delete(item);

    public Task DeleteAsync<T>(T item) where T : IModel => GetTable<T>().DeleteAsync(item);

    public void Update<T>(T item) where T : IModel => GetTable<T>().Update(item);

    public Task UpdateAsync<T>(T item) where T : IModel => GetTable<T>().UpdateAsync(item);

    public IEnumerable<T> Get<T>() where T : IModel => GetTable<T>().Get();

    public T Get<T>(long id) where T : IModel => GetTable<T>().Get(id);

    public IEnumerable<T> Where<T>(Expression<Func<T, bool>> predicate) where T : IModel => GetTable<T>().Query(predicate);

    public T FirstOrDefault<T>(Expression<Func<T, bool>> predicate) where T : IModel => GetTable<T>().FirstOrDefault(predicate);

    public T First<T>(Expression<Func<T, bool>> predicate) where T : IModel => GetTable<T>().First(predicate);

    public bool Any<T>(Expression<Func<T, bool>> predicate) where T : IModel => GetTable<T>().Any(predicate);

    public ITable<AccessControl> AccessControls => GetTable<AccessControl>();
    public ITable<HotKey> HotKeys => GetTable<HotKey>();
    public ITable<FileAssociation> FileAssociations => GetTable<FileAssociation>();
    public ITable<ProtocolHandler> ProtocolHandlers => GetTable<ProtocolHandler>();
    public ITable<SystemEvent> SystemEvents => GetTable<SystemEvent>();
    public ITable<AppToken> AppTokens => GetTable<AppToken>();
    public ITable<AuthenticationMethod> AuthenticationMethods => GetTable<AuthenticationMethod>();
    public ITable<Computer> Computers => GetTable<Computer>();
    public ITable<Dashboard> Dashboards => GetTable<Dashboard>();
    public ITable<GitStatus> GitStatus => GetTable<GitStatus>();
    public ITable<ExecutionEnvironment> ExecutionEnvironments => GetTable<ExecutionEnvironment>();
    public ITable<Identity> Identities => GetTable<Identity>();
    public ITable<Job> Jobs => GetTable<Job>();
    public ITable<JobFeedback> JobFeedback => GetTable<JobFeedback>();
    public ITable<JobOutput> JobOutput => GetTable<JobOutput>();
    public ITable<Module> Modules => GetTable<Module>();
    public ITable<PublishedFolder> PublishedFolders => GetTable<PublishedFolder>();
    public ITable<Schedule> Schedules => GetTable<Schedule>();
    public ITable<Script> Scripts => GetTable<Script>();
    public ITable<Settings> Settings => GetTable<Settings>();
    public ITable<Tag> Tags => GetTable<Tag>();
    public ITable<Translation> Translations => GetTable<Translation>();
    public ITable<LoginPage> LoginPages => GetTable<LoginPage>();
    public ITable<Role> Roles => GetTable<Role>();
    public ITable<UserSession> UserSessions => GetTable<UserSession>();
    public ITable<Variable> Variables => GetTable<Variable>();
    public ITable<TerminalInstance> TerminalInstances => GetTable<TerminalInstance>();
    public ITable<Trigger> Triggers => GetTable<Trigger>();
    public ITable<VariableValue> VariableValues => GetTable<VariableValue>();
    public ITable<Models.Workflows.Workflow> Workflows => GetTable<Models.Workflows.Workflow>();
    public ITable<WorkflowParameter> WorkflowParameters => GetTable<WorkflowParameter>();
    public ITable<Endpoint> Endpoints => GetTable<Endpoint>();
    public ITable<EventHub> EventHubs => GetTable<EventHub>();
    public ITable<EventHubConnection> EventHubConnections => GetTable<EventHubConnection>();
    public ITable<Folder> Folders => GetTable<Folder>();
    public ITable<JobParameter> JobParameters => GetTable<JobParameter>();
    public ITable<JobPipelineOutput> JobPipelineOutput => GetTable<JobPipelineOutput>();
    public ITable<JobLog> JobLogs => GetTable<JobLog>();
    public ITable<PSUFile> Files => GetTable<PSUFile>();
    public ITable<Terminal> Terminals => GetTable<Terminal>();
    public ITable<TerminalHistory> TerminalHistories => GetTable<TerminalHistory>();
}
