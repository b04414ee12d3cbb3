// Stand-in for the Elsa workflow library, written from this code base's calls: starting workflows and their run records.
using Elsa.Persistence.EFCore.Modules.Runtime;
using Elsa.Workflows.Management;
using Elsa.Workflows.Management.Contracts;
using Elsa.Workflows.Management.Entities;
using Elsa.Workflows.Models;
using Elsa.Workflows.Runtime.Entities;
using Elsa.Workflows.Runtime.Filters;
using Elsa.Workflows.State;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elsa.Workflows.State
{
    public class WorkflowState
    {
        public string Id { get; set; } = string.Empty;
        public string DefinitionId { get; set; } = string.Empty;
        public string? CorrelationId { get; set; }
        public WorkflowStatus Status { get; set; }
        public WorkflowSubStatus SubStatus { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }

        /// <summary>The activities scheduled or running at the time the state was saved.</summary>
        public ICollection<ActivityExecutionContextState> ActivityExecutionContexts { get; set; } = new List<ActivityExecutionContextState>();
    }

    public class ActivityExecutionContextState
    {
        public string Id { get; set; } = string.Empty;
        public string? ParentContextId { get; set; }
        public string? ScheduledActivityNodeId { get; set; }
        public ActivityStatus Status { get; set; }
    }

    public record ExceptionState(string Type, string Message, string? StackTrace, ExceptionState? InnerException)
    {
        public static ExceptionState From(Exception exception) => new(exception.GetType().FullName!, exception.Message, exception.StackTrace,
            exception.InnerException == null ? null : From(exception.InnerException));
    }
}

namespace Elsa.Workflows.Runtime.Entities
{
    /// <summary>One execution of one activity in a workflow instance.</summary>
    public class ActivityExecutionRecord
    {
        public string Id { get; set; } = string.Empty;
        public string WorkflowInstanceId { get; set; } = string.Empty;
        public string ActivityId { get; set; } = string.Empty;
        public string ActivityNodeId { get; set; } = string.Empty;
        public string ActivityType { get; set; } = string.Empty;
        public string? ActivityName { get; set; }
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset? CompletedAt { get; set; }
        public ActivityStatus Status { get; set; }
        public IDictionary<string, object>? ActivityState { get; set; }
        public IDictionary<string, object>? Properties { get; set; }
        public ExceptionState? Exception { get; set; }
    }
}

namespace Elsa.Workflows.Runtime.Filters
{
    public class ActivityExecutionRecordFilter
    {
        public string? WorkflowInstanceId { get; set; }
    }
}

namespace Elsa.Workflows.Runtime
{
    public class StartWorkflowRequest
    {
        public WorkflowDefinitionHandle WorkflowDefinitionHandle { get; set; }
        public IDictionary<string, object>? Input { get; set; }
        public string? CorrelationId { get; set; }
    }

    public class StartWorkflowResponse
    {
        public string WorkflowInstanceId { get; set; } = string.Empty;
        public WorkflowStatus Status { get; set; }
        public WorkflowSubStatus SubStatus { get; set; }
    }

    public interface IWorkflowStarter
    {
        Task<StartWorkflowResponse> StartWorkflowAsync(StartWorkflowRequest request, CancellationToken cancellationToken = default);
    }

    public interface IActivityExecutionStore
    {
        Task<IEnumerable<ActivityExecutionRecord>> FindManyAsync(ActivityExecutionRecordFilter filter, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Starts a new instance of the chosen definition version and runs it in a scope of its own
    /// until no activity can go on: the instance is then Finished (Finished or Faulted) or, when an
    /// activity did not complete, Running/Suspended.
    /// </summary>
    internal sealed class WorkflowStarter(
        IWorkflowDefinitionStore definitions,
        WorkflowInstanceManager instances,
        ActivityExecutionStore records,
        IActivityRegistry registry,
        IServiceScopeFactory scopeFactory) : IWorkflowStarter
    {
        public async Task<StartWorkflowResponse> StartWorkflowAsync(StartWorkflowRequest request, CancellationToken cancellationToken = default)
        {
            var handle = request.WorkflowDefinitionHandle;
            var definition = await definitions.FindAsync(handle.DefinitionId, handle.VersionOptions, cancellationToken)
                ?? throw new InvalidOperationException($"Workflow definition '{handle.DefinitionId}' was not found.");
            var workflow = definitions.Materialize(definition);

            var now = DateTimeOffset.UtcNow;
            var id = Guid.NewGuid().ToString("N");
            var instance = new WorkflowInstance
            {
                Id = id,
                DefinitionId = definition.DefinitionId,
                DefinitionVersionId = definition.Id,
                Version = definition.Version,
                Name = definition.Name,
                CorrelationId = request.CorrelationId,
                Status = WorkflowStatus.Running,
                SubStatus = WorkflowSubStatus.Executing,
                CreatedAt = now,
                UpdatedAt = now,
                WorkflowState = new WorkflowState { Id = id, DefinitionId = definition.DefinitionId, CorrelationId = request.CorrelationId, CreatedAt = now }
            };
            await instances.SaveAsync(instance, cancellationToken);

            await using var scope = scopeFactory.CreateAsyncScope();
            var context = new WorkflowExecutionContext(scope.ServiceProvider, workflow, instance,
                request.Input ?? new Dictionary<string, object>(), instances, records, registry);
            var root = await context.ExecuteActivityAsync(workflow, null, rethrowFault: false);
            await context.FinishAsync(root);

            return new StartWorkflowResponse { WorkflowInstanceId = id, Status = instance.Status, SubStatus = instance.SubStatus };
        }
    }

    /// <summary>Activity execution records in the runtime database.</summary>
    internal sealed class ActivityExecutionStore(IDbContextFactory<RuntimeElsaDbContext> dbContextFactory) : IActivityExecutionStore
    {
        public async Task<IEnumerable<ActivityExecutionRecord>> FindManyAsync(ActivityExecutionRecordFilter filter, CancellationToken cancellationToken = default)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            var query = db.ActivityExecutionRecords.AsNoTracking();
            if (filter.WorkflowInstanceId != null)
                query = query.Where(r => r.WorkflowInstanceId == filter.WorkflowInstanceId);
            return (await query.ToListAsync(cancellationToken)).OrderBy(r => r.StartedAt).ToList();
        }

        internal async Task SaveAsync(ActivityExecutionRecord record)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync();
            if (await db.ActivityExecutionRecords.AnyAsync(r => r.Id == record.Id))
                db.ActivityExecutionRecords.Update(record);
            else
                db.ActivityExecutionRecords.Add(record);
            await db.SaveChangesAsync();
        }
    }
}
