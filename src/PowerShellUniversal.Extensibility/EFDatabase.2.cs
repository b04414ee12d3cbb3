/*
 * Gives the rest of the program Entity Framework Core data access over the context type T.
 * InitializeDatabase registers one EFTable wrapper per model type. Transactions come in two forms.
 * BeginTransactionAsync hands the caller an open transaction that owns its own service scope and
 * context. ExecuteInTransactionAsync runs caller work inside the provider's execution strategy and
 * saves and commits on the caller's behalf. TryFailOrphanedJobsAsync marks a computer failed and
 * then fails its matching jobs in a single transaction, and the exclusive flag given at
 * construction reaches every context request and every table.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static System.StringComparison;
using PowerShellUniversal.Models.Auditing;
using Microsoft.EntityFrameworkCore.Storage;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Models.Automation;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Models.Workflows;

namespace PowerShellUniversal.Extensibility
{
    /// <summary>
    /// Provides a strongly-typed interface for database operations using Entity Framework Core.
    /// </summary>
    /// <typeparam name="T">The type of the DbContext to use for database operations.</typeparam>
    public abstract class EFDatabase<T> : DatabaseBase where T : PSUDataContext
    {
        /// <summary>
        /// Set once in the constructor and passed unchanged as the second argument to every
        /// GetContextAsync call and to each EFTable created by AddTable.
        /// </summary>
        private readonly bool exclusive;

        /// <summary>
        /// Gets the logging interface for the database.
        /// </summary>
        /// <value>The logging interface for the database.</value>
        public abstract override IDatabaseLogging Logging { get; }

        /// <summary>
        /// Initializes a new instance of the EFDatabase class.
        /// </summary>
        /// <param name="serviceProvider">The service provider for dependency injection.</param>
        /// <param name="exclusive">A value indicating whether the database connection is exclusive.</param>
        protected EFDatabase(IServiceProvider serviceProvider, bool exclusive) : base(serviceProvider)
        {
            this.exclusive = exclusive;
        }

        /// <summary>
        /// Creates a new DbContext instance for database operations.
        /// </summary>
        /// <returns>A new DbContext instance of type T.</returns>
        public T GetContext()
        {
            // Resolved from the root provider on every call, and GetRequiredService throws if no
            // factory for T is registered. Each call returns a new context that the caller owns
            // and must dispose.
            var factory = ServiceProvider.GetRequiredService<IDbContextFactory<T>>();
            return factory.CreateDbContext();
        }

        /// <inheritdoc />
        public override async Task<IDatabaseTransaction> BeginTransactionAsync()
        {
            // The scope is created before the try so the catch block can dispose it. On success,
            // the scope, context and transaction all pass to the returned EFDatabaseTransaction,
            // and its DisposeAsync releases them because the scope is non-null.
            var scope = ServiceProvider.CreateScope();
            PSUDataContext context = null;
            try
            {
            var contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
            context = await contextFactory.GetContextAsync<T>(false, this.exclusive);

            IDbContextTransaction transaction = null;
            
            transaction = await context.Database.BeginTransactionAsync();
            
            return new EFDatabaseTransaction(context, transaction, scope);
            }
            catch
            {
                // The context is still null if resolving the factory or GetContextAsync threw, so
                // it is disposed only when set. The scope is always disposed and the original
                // exception is rethrown.
                if (context != null)
                {
                    await context.DisposeAsync();
                }
                scope.Dispose();
                throw;
            }
        }
        /// <inheritdoc />
        public override async Task ExecuteInTransactionAsync(Func<IDatabaseTransaction, Task> work)
        {
            // Unlike BeginTransactionAsync, this method owns the scope and context and disposes
            // both when it returns or throws.
            using (var scope = ServiceProvider.CreateScope())
            {
                var contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
                await using var context = await contextFactory.GetContextAsync<T>(false, this.exclusive);

                // The strategy can run the lambda again after a failure, so everything inside it,
                // including the caller's work delegate, must be safe to repeat.
                var strategy = context.Database.CreateExecutionStrategy();
                
                await strategy.ExecuteAsync(async () =>
                {
                    // Drops entities still tracked from a failed earlier attempt, so a retry does
                    // not save them a second time.
                    context.ChangeTracker.Clear();
                    
                    // BeginTransaction must be INSIDE this lambda so it gets
                    // a fresh transaction context on every retry attempt.
                    await using var transaction = await context.Database.BeginTransactionAsync();
                    
                    // The wrapper gets a null transaction and a null scope. Its CommitAsync
                    // therefore only saves, its DisposeAsync does nothing, and commit stays with
                    // this lambda.
                    var txWrapper = new EFDatabaseTransaction(context, null, null);
                    await work(txWrapper);
                    // Flushes any changes the work left unsaved before the commit. Saves made by
                    // the wrapper's Insert, Update and Delete methods already ran inside the same
                    // transaction, so they are rolled back if anything here throws before
                    // CommitAsync.
                    await context.SaveChangesAsync();
                    
                    await transaction.CommitAsync();
                });
            }
        }

        /// <inheritdoc />
        public override async Task<int?> TryFailOrphanedJobsAsync(Computer computer, DateTime heartbeatCutoff, CancellationToken cancellationToken = default)
        {
            // Both filters are built before any database access and are used below as Where
            // predicates for set-based updates.
            var computerFilter = GetOfflineComputerFilter(computer, heartbeatCutoff);
            var jobFilter = GetOrphanedJobsFilter(computer.Name);

            using var scope = ServiceProvider.CreateScope();
            var contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
            await using var context = await contextFactory.GetContextAsync<T>(false, this.exclusive).ConfigureAwait(false);

            var strategy = context.Database.CreateExecutionStrategy();
            // The execution strategy may repeat this lambda. Each attempt opens its own
            // transaction, and ExecuteUpdateAsync issues an UPDATE in the database without loading
            // entities into the change tracker.
            return await strategy.ExecuteAsync<int?>(async () =>
            {
                await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

                var updatedComputers = await context.Set<Computer>()
                    .Where(computerFilter)
                    .ExecuteUpdateAsync(update =>
                    {
                        update.SetProperty(current => current.Status, ComputerStatus.Failed);
                    }, cancellationToken)
                    .ConfigureAwait(false);

                // When no computer row matches, the method returns null and the transaction is
                // disposed without a commit. That lets callers tell "computer not failed" (null)
                // apart from "computer failed but no matching jobs" (0).
                if (updatedComputers == 0)
                {
                    return null;
                }

                var updatedJobs = await context.Set<Job>()
                    .Where(jobFilter)
                    .ExecuteUpdateAsync(update =>
                    {
                        update.SetProperty(job => job.Status, JobStatus.Failed);
                    }, cancellationToken)
                    .ConfigureAwait(false);

                // The computer and job updates commit together. If the job update throws,
                // disposing the uncommitted transaction rolls back the computer status change as
                // well.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

                // This is the number of job rows set to Failed, so a computer with three matching
                // jobs returns 3.
                return updatedJobs;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Every table is built with the same arguments, and only the exclusive flag differs
        /// between EFDatabase instances.
        /// </summary>
        private void AddTable<TItem>() where TItem : class, IModel => AddTable(new EFTable<T, TItem>(ServiceProvider, false, this.exclusive, false));

        /// <inheritdoc />
        protected override void InitializeDatabase()
        {            
            // Each model type that needs table access through this database must be registered
            // here with one AddTable call.
            AddTable<AppToken>();
            AddTable<Computer>();
            AddTable<Deployment>();
            AddTable<DeploymentContent>();
            AddTable<PSUFile>();
            AddTable<ConfigurationFile>();
            AddTable<Module>();
            AddTable<GitStatus>();
            AddTable<GitSettings>();
            AddTable<HealthCheck>();
            AddTable<HealthActivityCount>();
            AddTable<Identity>();
            AddTable<Job>(); 
            AddTable<JobLog>();
            AddTable<JobFeedback>();
            AddTable<JobOutput>();
            AddTable<JobPipelineOutput>();
            AddTable<JobParameter>();
            AddTable<Notification>();
            AddTable<Upload>();
            AddTable<TerminalInstance>();
            AddTable<TerminalHistory>();
            AddTable<Activation>();
            AddTable<License>();
            AddTable<SecretVariable>();
            AddTable<UserSession>();
            AddTable<EventHubConnection>();
            AddTable<LogExport>();
            AddTable<AuditLogEntry>();
            AddTable<VariableValue>();
            AddTable<VariableSecretRevision>();
            AddTable<GitBundle>();
            AddTable<ProductVersion>();
            AddTable<ComputerTag>();
            AddTable<DataItem>();
            AddTable<AuthenticationMethod>();
            AddTable<Vault>();
            AddTable<LoggingTarget>();
            AddTable<Role>();
            AddTable<Tag>();
            AddTable<Translation>();
            AddTable<PowerShellMiddleware>();
            AddTable<Branding>();
            AddTable<PublishedFolder>();
            AddTable<PortalComponent>();
            AddTable<PortalComponentProperty>();
            AddTable<PortalComponentInstance>();
            AddTable<PortalPage>();
            AddTable<EventHub>();
            AddTable<Terminal>();
            AddTable<Notebook>();            
            AddTable<ComputerGroup>();
            AddTable<Settings>();
            AddTable<ExecutionEnvironment>();
            AddTable<Schedule>();
            AddTable<ScheduleParameter>();
            AddTable<OneTimeSchedule>();
            AddTable<OneTimeScheduleParameter>();
            AddTable<Trigger>();
            AddTable<EndpointDocumentation>();
            AddTable<Endpoint>();
            AddTable<Variable>();
            AddTable<Dashboard>();
            AddTable<DashboardRuntime>();
            AddTable<DashboardPage>();
            AddTable<Script>();
            AddTable<ScriptParameter>();
            AddTable<Folder>();
            AddTable<CustomHealthCheck>();
            AddTable<PSUBreakpoint>();
            AddTable<Permission>();
            AddTable<LogEntry>();
            AddTable<SystemSettings>();
            AddTable<RateLimitRule>();
            AddTable<ChildProcess>();
            AddTable<ChildProcessAssembly>();
            AddTable<ChildRunspace>();
            AddTable<TestSuite>();
            AddTable<TestCase>();
            AddTable<TestRun>();
            AddTable<TestFile>();
            AddTable<EndpointTestRequest>();
            AddTable<JobQueue>();
            AddTable<ScheduleKey>();
            AddTable<SshKey>();
            AddTable<AiTool>();
            AddTable<McpServer>();
            AddTable<Workflow>();
            AddTable<WorkflowParameter>();
            AddTable<AiAgent>();
            AddTable<AiAgentChat>();
            AddTable<AiAgentChatMessage>();
            AddTable<AiAgentChatAction>();
        }

    }
}
