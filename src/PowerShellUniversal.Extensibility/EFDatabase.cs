/*
 * Provides a database layer over Entity Framework Core contexts of type T. Each operation here
 * resolves its context from a fresh dependency-injection scope through IEFContextFactory, and
 * passes the exclusive flag as the request for a new connection. Transactions are either handed to
 * the caller, who then owns the context and scope, or run inside an execution strategy that can
 * re-run the whole unit of work. The bulk operations use set-based updates and raw SQL inside one
 * transaction, and InitializeDatabase registers one EFTable per model type through AddTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// Provides a specialized implementation of the DatabaseBase class that enables interaction with data using Entity Framework Core (EF Core).
/// </summary>
public abstract partial class EFDatabase<T> : DatabaseBase where T : PSUDataContext
{
    /// <summary>
    /// Passed as newConnection on every scoped context request in this class and as the third
    /// constructor argument of each EFTable, so one setting governs connection use for both paths.
    /// </summary>
    private readonly bool exclusive;

    public abstract override IDatabaseLogging Logging { get; }

    protected EFDatabase(IServiceProvider serviceProvider, bool exclusive) : base(serviceProvider)
    {
        this.exclusive = exclusive;
    }

    /// <summary>
    /// Retrieves the database context.
    /// </summary>
    public T GetContext()
    {
        // Every call creates a new context from the registered factory, outside any scope, so the
        // caller owns it and must dispose it.
        return ServiceProvider.GetRequiredService<IDbContextFactory<T>>().CreateDbContext();
    }

    /// <summary>
    /// Overrides - begins a new transaction, needs to be disposed after use.
    /// </summary>
    public override async Task<IDatabaseTransaction> BeginTransactionAsync()
    {
        // The scope is not disposed here. It passes to the returned transaction together with the
        // context, so the caller's dispose has to release them. If the transaction cannot be
        // started, they are released here.
        var scope = ServiceProvider.CreateScope();
        // Declared outside the try block so the catch can tell whether a context was created
        // before the failure.
        PSUDataContext context = null;
        try
        {
            var scopedFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
            context = await scopedFactory.GetContextAsync<T>(local: false, newConnection: this.exclusive);

            var transaction = await context.Database.BeginTransactionAsync();

            // Ownership of the context, the transaction and the scope moves to the returned
            // wrapper; from here on, disposing the wrapper is the only way they are released.
            return new EFDatabaseTransaction(context, transaction, scope);
        }
        catch
        {
            // The context is still null when GetContextAsync itself threw, and then only the scope
            // needs releasing.
            if (context != null)
            {
                await context.DisposeAsync();
            }
            scope.Dispose();
            throw;
        }
    }

    public override async Task ExecuteInTransactionAsync(Func<IDatabaseTransaction, Task> work)
    {
        // The scope lives until the method returns; the context it produced is disposed separately
        // in the finally block.
        using var scope = ServiceProvider.CreateScope();

        var scopedFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
        var context = await scopedFactory.GetContextAsync<T>(local: false, newConnection: this.exclusive);

        try
        {
            // The strategy may run the delegate again after a transient failure, so each attempt
            // must start from a clean state and open its own transaction.
            var executionStrategy = context.Database.CreateExecutionStrategy();

            await executionStrategy.ExecuteAsync(async () =>
            {
                // Drops entities tracked by an earlier failed attempt, so a retry does not save
                // them a second time along with the new changes.
                context.ChangeTracker.Clear();

                await using var transaction = await context.Database.BeginTransactionAsync();

                // No transaction or scope is given to the wrapper because this method owns both:
                // the transaction through the await using and the scope through the outer using.
                var databaseTransaction = new EFDatabaseTransaction(context, null, null);

                await work(databaseTransaction);
                // Changes that work left in the change tracker are saved inside the transaction.
                // If work or the save throws, CommitAsync is never reached and disposing the
                // transaction rolls it back.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();
            });
        }
        finally
        {
            await context.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs two set-based updates in one transaction: the first marks the computer offline where
    /// the offline filter matches, the second cancels its orphaned jobs. Returns null when no
    /// computer row was updated, otherwise the number of jobs canceled.
    /// </summary>
    public override async Task<int?> TryFailOrphanedJobsAsync(Computer computer, DateTime heartbeatCutoff, CancellationToken cancellationToken = default)
    {
        var computerFilter = GetOfflineComputerFilter(computer, heartbeatCutoff);
        var jobFilter = GetOrphanedJobsFilter(computer.Name);

        using var scope = ServiceProvider.CreateScope();
        var scopedFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
        await using var context = await scopedFactory.GetContextAsync<T>(local: false, newConnection: exclusive).ConfigureAwait(false);

        var executionStrategy = context.Database.CreateExecutionStrategy();

        return await executionStrategy.ExecuteAsync(async () =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            // ExecuteUpdateAsync sends a single UPDATE without loading any entities and returns
            // the number of affected rows.
            var markedOfflineCount = await context.Set<Computer>()
                .Where(computerFilter)
                .ExecuteUpdateAsync(update => update.SetProperty(current => current.Status, ComputerStatus.Offline), cancellationToken)
                .ConfigureAwait(false);

            // A count of zero means no computer was taken offline. Jobs are then left alone, and
            // null tells this case apart from 0, which means the computer went offline but no jobs
            // were canceled. The uncommitted transaction is disposed, but nothing had changed.
            if (markedOfflineCount == 0)
            {
                return (int?)null;
            }

            var canceledJobCount = await context.Set<Job>()
                .Where(jobFilter)
                .ExecuteUpdateAsync(update => update.SetProperty(job => job.Status, JobStatus.Canceled), cancellationToken)
                .ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

            return canceledJobCount;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes all rows of the table-mapped types that include accepts, together with any dependent
    /// types that would otherwise block the delete. The whole run happens in one transaction and
    /// throws before any SQL when a table cannot be cleared safely.
    /// </summary>
    public override async Task DeleteAllAsync(Func<Type, bool> include, CancellationToken cancellationToken = default)
    {
        using var scope = ServiceProvider.CreateScope();
        var scopedFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
        await using var context = await scopedFactory.GetContextAsync<T>(local: false, newConnection: exclusive).ConfigureAwait(false);

        var model = context.Model;
        var selected = model.GetEntityTypes()
            .Where(entity => !entity.IsOwned()
                             && entity.GetTableName() is not null
                             && include(entity.ClrType))
            .ToHashSet();

        // Breadth-first closure over blocking dependents. If type A is selected and type B has a
        // required, non-cascading key to A, then B is added and B's own dependents are examined
        // next. Cascading keys are left for the database to handle.
        var queue = new Queue<IEntityType>(selected);

        while (queue.TryDequeue(out var entity))
        {
            foreach (var dependent in entity.GetReferencingForeignKeys()
                         .Where(key => key.IsRequired && key.DeleteBehavior != DeleteBehavior.Cascade)
                         .Select(key => key.DeclaringEntityType)
                         .Where(entity => entity.GetTableName() is not null))
            {
                // Add returns false for types already present, so each type is queued at most once
                // and reference cycles still end.
                if (selected.Add(dependent))
                {
                    queue.Enqueue(dependent);
                }
            }
        }

        // Entity types that share their table with types not being cleared; only their own rows
        // can be deleted. Owned types stored in the table go with their owner's rows.
        var partial = new HashSet<IEntityType>();

        foreach (var entity in selected)
        {
            var cotenants = model.GetEntityTypes()
                .Where(other => !other.IsOwned() && other.GetTableName() == entity.GetTableName() && other.GetSchema() == entity.GetSchema());

            // When every type stored in this table is being cleared, the whole table can go and
            // the type needs no special handling.
            if (cotenants.All(selected.Contains))
            {
                continue;
            }

            // A partial clear works only when this type and its co-tenants share one discriminator
            // hierarchy, so rows can be picked by discriminator value. Any other sharing of the
            // table stops the operation.
            if (entity.FindDiscriminatorProperty() is null || cotenants.Any(other => other.GetRootType() != entity.GetRootType()))
            {
                throw new InvalidOperationException($"Table {entity.GetTableName()} also stores types that must be kept.");
            }

            partial.Add(entity);
        }

        var ordered = new List<IEntityType>();
        var remaining = selected.ToHashSet();

        while (remaining.Count > 0)
        {
            // A type is ready once no other remaining type references it; self-references are
            // ignored. With B referencing A, the first round takes B and the second takes A, so
            // dependents are always deleted before their principals.
            var ready = remaining
                .Where(entity => !entity.GetReferencingForeignKeys()
                    .Any(key => key.DeclaringEntityType != entity && remaining.Contains(key.DeclaringEntityType)))
                .ToArray();

            // An empty round means every remaining type is referenced by another remaining type,
            // so the loop would never finish.
            if (ready.Length == 0)
            {
                throw new InvalidOperationException("Configuration tables reference each other in a cycle.");
            }

            ordered.AddRange(ready);
            remaining.ExceptWith(ready);
        }

        // The provider's helper quotes identifiers in its own dialect, including the schema
        // prefix.
        var sql = context.GetService<ISqlGenerationHelper>();

        string Table(IEntityType entity) => sql.DelimitIdentifier(entity.GetTableName()!, entity.GetSchema());
        string Column(IEntityType entity, IProperty property) =>
            sql.DelimitIdentifier(property.GetColumnName(StoreObjectIdentifier.Table(entity.GetTableName()!, entity.GetSchema()))!);
        string Discriminator(IEntityType entity) => Column(entity, entity.FindDiscriminatorProperty()!);

        // Optional keys held by types that are kept point into tables about to be emptied; these
        // columns are set to NULL first so the deletes do not break the constraints.
        var nullable = selected.SelectMany(entity => entity.GetReferencingForeignKeys())
            .Where(key => !key.IsRequired && !selected.Contains(key.DeclaringEntityType) && key.DeclaringEntityType.GetTableName() is not null)
            .ToArray();

        var executionStrategy = context.Database.CreateExecutionStrategy();

        // All the nulling and deleting runs as one transaction inside the execution strategy, so a
        // failure leaves every table unchanged.
        await executionStrategy.ExecuteAsync(async () =>
        {
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            foreach (var key in nullable)
            {
                var dependent = key.DeclaringEntityType;
                var columns = key.Properties.Select(property => Column(dependent, property)).ToArray();
                // The trailing space lets either WHERE clause below be appended directly.
                var update = $"UPDATE {Table(dependent)} SET {string.Join(", ", columns.Select(column => $"{column} = NULL"))} ";

                var principal = key.PrincipalEntityType;

                // When the principal is only partly cleared, only references to rows carrying its
                // discriminator value are nulled. The IN subquery compares a single column, so
                // composite keys are refused.
                if (partial.Contains(principal))
                {
                    if (columns.Length != 1)
                    {
                        throw new InvalidOperationException(
                            $"Table {principal.GetTableName()} is partly cleared through a composite key.");
                    }

                    // The doubled braces produce a literal {0} placeholder, which
                    // ExecuteSqlRawAsync binds to the discriminator value as a parameter.
                    await context.Database.ExecuteSqlRawAsync(
                        $"{update}WHERE {columns[0]} IN (SELECT {Column(principal, key.PrincipalKey.Properties[0])} " +
                        $"FROM {Table(principal)} WHERE {Discriminator(principal)} = {{0}})",
                        new object[] { principal.GetDiscriminatorValue()! }, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // The principal table is emptied entirely, so every non-null reference is
                    // cleared; for a composite key the OR matches rows where any part of the key
                    // is set.
                    await context.Database.ExecuteSqlRawAsync(
                        update + "WHERE " + string.Join(" OR ", columns.Select(column => $"{column} IS NOT NULL")), cancellationToken).ConfigureAwait(false);
                }
            }

            // Several fully cleared types can share one table, and this set makes sure that table
            // is deleted only once.
            var cleared = new HashSet<string>();

            foreach (var entity in ordered)
            {
                if (partial.Contains(entity))
                {
                    await context.Database.ExecuteSqlRawAsync($"DELETE FROM {Table(entity)} WHERE {Discriminator(entity)} = {{0}}",
                        new object[] { entity.GetDiscriminatorValue()! }, cancellationToken).ConfigureAwait(false);
                }
                else if (cleared.Add(Table(entity)))
                {
                    await context.Database.ExecuteSqlRawAsync("DELETE FROM " + Table(entity), cancellationToken).ConfigureAwait(false);
                }
            }

            // Commits only after every update and delete has succeeded; any exception leaves the
            // transaction uncommitted.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // Reached only after a successful commit, because a throw inside the strategy skips this
        // call.
        ClearCache();
    }

    /// <summary>
    /// Registers one table wrapper for each model type, in the order listed.
    /// </summary>
    protected override void InitializeDatabase()
    {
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
        AddTable<Models.Auditing.AuditLogEntry>();
        AddTable<VariableValue>();
        AddTable<VariableSecretRevision>();
        AddTable<GitBundle>();
        AddTable<ProductVersion>();
        AddTable<ComputerTag>();
        AddTable<DataItem>();
        AddTable<PersistenceSetting>();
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
        AddTable<Models.Testing.TestSuite>();
        AddTable<Models.Testing.TestCase>();
        AddTable<Models.Testing.TestRun>();
        AddTable<Models.Testing.TestFile>();
        AddTable<EndpointTestRequest>();
        AddTable<Models.Automation.JobQueue>();
        AddTable<Models.Automation.ScheduleKey>();
        AddTable<Models.SshKey>();
        AddTable<Models.Intelligence.AiTool>();
        AddTable<Models.Intelligence.McpServer>();
        AddTable<Models.Workflows.Workflow>();
        AddTable<WorkflowParameter>();
        AddTable<Models.Intelligence.AiAgent>();
        AddTable<Models.Intelligence.AiAgentChat>();
        AddTable<Models.Intelligence.AiAgentChatMessage>();
        AddTable<Models.Intelligence.AiAgentChatAction>();
    }

    private void AddTable<TItem>() where TItem : class, IModel
    {
        // Every wrapper receives the same service provider and the exclusive flag, and the other
        // two flags are false.
        AddTable<TItem>(new EFTable<T, TItem>(ServiceProvider, false, exclusive, false));
    }
}
