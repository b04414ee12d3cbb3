// Stand-in for the Elsa workflow library, written from this code base's calls: definitions (drafts, publishing, cache) and instances.
using System.Collections.Concurrent;
using Elsa.Common.Models;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Management.Contracts;
using Elsa.Workflows.Management.Entities;
using Elsa.Workflows.Management.Filters;
using Elsa.Workflows.Management.Models;
using Elsa.Workflows.Memory;
using Elsa.Workflows.Models;
using Elsa.Workflows.State;
using Medallion.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elsa.Workflows.Management.Models
{
    /// <summary>The serialized form of a whole workflow definition.</summary>
    public class WorkflowDefinitionModel
    {
        public string Id { get; set; } = string.Empty;
        public string DefinitionId { get; set; } = string.Empty;
        public string? Name { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public int Version { get; set; }
        public bool IsLatest { get; set; }
        public bool IsPublished { get; set; }
        public bool IsReadonly { get; set; }
        public bool IsSystem { get; set; }
        public ICollection<VariableDefinition>? Variables { get; set; }
        public ICollection<InputDefinition>? Inputs { get; set; }
        public ICollection<OutputDefinition>? Outputs { get; set; }
        public ICollection<string>? Outcomes { get; set; }
        public IDictionary<string, object>? CustomProperties { get; set; }
        public IActivity? Root { get; set; }
    }

    public class VariableDefinition
    {
        public string Name { get; set; } = string.Empty;
        public string? TypeName { get; set; }
        public string? Value { get; set; }
    }
}

namespace Elsa.Workflows.Management.Entities
{
    /// <summary>One version of a workflow definition; its root activity is kept as JSON in StringData.</summary>
    public class WorkflowDefinition
    {
        public string Id { get; set; } = string.Empty;
        public string DefinitionId { get; set; } = string.Empty;
        public int Version { get; set; } = 1;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public bool IsLatest { get; set; }
        public bool IsPublished { get; set; }
        public string MaterializerName { get; set; } = "Json";
        public string? StringData { get; set; }
        public ICollection<Variable> Variables { get; set; } = new List<Variable>();
        public ICollection<InputDefinition> Inputs { get; set; } = new List<InputDefinition>();
        public ICollection<OutputDefinition> Outputs { get; set; } = new List<OutputDefinition>();
        public ICollection<string> Outcomes { get; set; } = new List<string>();
    }

    public class WorkflowInstance
    {
        public string Id { get; set; } = string.Empty;
        public string DefinitionId { get; set; } = string.Empty;
        public string DefinitionVersionId { get; set; } = string.Empty;
        public int Version { get; set; }
        public string? Name { get; set; }
        public string? CorrelationId { get; set; }
        public WorkflowStatus Status { get; set; }
        public WorkflowSubStatus SubStatus { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        public WorkflowState WorkflowState { get; set; } = new();
    }
}

namespace Elsa.Workflows.Management.Filters
{
    public class WorkflowInstanceFilter
    {
        public string? CorrelationId { get; set; }
    }
}

namespace Elsa.Workflows.Management.Mappers
{
    public class VariableDefinitionMapper
    {
        /// <summary>
        /// This stub ignores TypeName and makes untyped variables, skipping any with a blank name;
        /// the library's mapper resolves TypeName through its type registry and builds a variable
        /// of that type.
        /// </summary>
        public IEnumerable<Variable> Map(IEnumerable<VariableDefinition>? source) =>
            (source ?? []).Where(d => !string.IsNullOrWhiteSpace(d.Name)).Select(d => new Variable(d.Name) { Value = d.Value });
    }

    public class WorkflowDefinitionMapper
    {
        /// <summary>The fixed id of a workflow's root node, so that every mapping of one definition gives the same node ids.</summary>
        internal const string WorkflowId = "Workflow";

        /// <summary>
        /// Only the name and root activity are carried over here. The library's mapper also copies
        /// the model's identity, publication flags, variables, inputs, outputs, outcomes and custom
        /// properties into the workflow.
        /// </summary>
        public Workflow Map(WorkflowDefinitionModel source) => new() { Id = WorkflowId, Name = source.Name, Root = source.Root! };
    }
}

namespace Elsa.Workflows.Management.Contracts
{
    /// <summary>What the runtime needs from the definition store: find a version and materialize it.</summary>
    internal interface IWorkflowDefinitionStore
    {
        Task<WorkflowDefinition?> FindAsync(string definitionId, VersionOptions versionOptions, CancellationToken cancellationToken);
        Workflow Materialize(WorkflowDefinition definition);
    }
}

namespace Elsa.Workflows.Management
{
    public interface IWorkflowDefinitionPublisher
    {
        Task<WorkflowDefinition?> GetDraftAsync(string definitionId, VersionOptions versionOptions, CancellationToken cancellationToken = default);
        Task<WorkflowDefinition> NewAsync(Workflow? workflow = null, CancellationToken cancellationToken = default);
        Task<WorkflowDefinition> PublishAsync(WorkflowDefinition definition, CancellationToken cancellationToken = default);
    }

    public interface IWorkflowDefinitionManager
    {
        Task<long> DeleteByDefinitionIdAsync(string definitionId, CancellationToken cancellationToken = default);
    }

    public interface IWorkflowDefinitionCacheManager
    {
        ValueTask EvictWorkflowDefinitionAsync(string definitionId, CancellationToken cancellationToken = default);
    }

    public interface IWorkflowInstanceManager
    {
        Task<WorkflowInstance?> FindAsync(WorkflowInstanceFilter filter, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Definition versions in the management database. A draft is the latest unpublished version,
    /// or a new version copied from a published one; publishing makes one version the only
    /// published and latest one. Materialized workflows are cached by version until evicted.
    /// </summary>
    internal sealed class WorkflowDefinitionService(
        IDbContextFactory<ManagementElsaDbContext> dbContextFactory,
        IActivitySerializer serializer,
        IServiceProvider serviceProvider)
        : IWorkflowDefinitionPublisher, IWorkflowDefinitionManager, IWorkflowDefinitionCacheManager, IWorkflowDefinitionStore
    {
        private readonly ConcurrentDictionary<string, (string DefinitionId, Workflow Workflow)> _cache = new();

        public async Task<WorkflowDefinition?> GetDraftAsync(string definitionId, VersionOptions versionOptions, CancellationToken cancellationToken = default)
        {
            var definition = await FindAsync(definitionId, versionOptions, cancellationToken);
            if (definition is not { IsPublished: true })
                return definition;

            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            var lastVersion = await db.WorkflowDefinitions.Where(d => d.DefinitionId == definitionId).MaxAsync(d => d.Version, cancellationToken);
            return new WorkflowDefinition
            {
                Id = Guid.NewGuid().ToString("N"),
                DefinitionId = definition.DefinitionId,
                Version = lastVersion + 1,
                Name = definition.Name,
                Description = definition.Description,
                CreatedAt = DateTimeOffset.UtcNow,
                IsLatest = true,
                MaterializerName = definition.MaterializerName,
                StringData = definition.StringData,
                Variables = definition.Variables.ToList(),
                Inputs = definition.Inputs.ToList(),
                Outputs = definition.Outputs.ToList(),
                Outcomes = definition.Outcomes.ToList()
            };
        }

        public Task<WorkflowDefinition> NewAsync(Workflow? workflow = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WorkflowDefinition
            {
                Id = Guid.NewGuid().ToString("N"),
                DefinitionId = Guid.NewGuid().ToString("N"),
                Name = workflow?.Name,
                CreatedAt = DateTimeOffset.UtcNow,
                IsLatest = true,
                StringData = workflow?.Root == null ? null : serializer.Serialize(workflow.Root)
            });

        /// <summary>
        /// No publishing or published notifications are sent here, unlike the library's publisher,
        /// which notifies handlers before and after it saves the definition.
        /// </summary>
        public async Task<WorkflowDefinition> PublishAsync(WorkflowDefinition definition, CancellationToken cancellationToken = default)
        {
            // Nodes sharing the database publish one definition at a time when a lock provider is configured.
            var lockProvider = serviceProvider.GetService<IDistributedLockProvider>();
            await using var handle = lockProvider == null ? null : await lockProvider.CreateLock("elsa-publish-" + definition.DefinitionId).AcquireAsync(cancellationToken: cancellationToken);

            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            var others = await db.WorkflowDefinitions.Where(d => d.DefinitionId == definition.DefinitionId && d.Id != definition.Id).ToListAsync(cancellationToken);
            foreach (var other in others)
                other.IsLatest = other.IsPublished = false;
            if (others.Any(o => o.Version >= definition.Version))
                definition.Version = others.Max(o => o.Version) + 1;

            definition.IsLatest = definition.IsPublished = true;
            if (await db.WorkflowDefinitions.AnyAsync(d => d.Id == definition.Id, cancellationToken))
                db.WorkflowDefinitions.Update(definition);
            else
                db.WorkflowDefinitions.Add(definition);
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            await EvictWorkflowDefinitionAsync(definition.DefinitionId, cancellationToken);
            return definition;
        }

        public async Task<long> DeleteByDefinitionIdAsync(string definitionId, CancellationToken cancellationToken = default)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            var count = await db.WorkflowDefinitions.Where(d => d.DefinitionId == definitionId).ExecuteDeleteAsync(cancellationToken);
            await EvictWorkflowDefinitionAsync(definitionId, cancellationToken);
            return count;
        }

        public ValueTask EvictWorkflowDefinitionAsync(string definitionId, CancellationToken cancellationToken = default)
        {
            foreach (var entry in _cache.Where(e => e.Value.DefinitionId == definitionId).ToList())
                _cache.TryRemove(entry.Key, out _);
            return ValueTask.CompletedTask;
        }

        public async Task<WorkflowDefinition?> FindAsync(string definitionId, VersionOptions versionOptions, CancellationToken cancellationToken)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            var query = db.WorkflowDefinitions.AsNoTracking().Where(d => d.DefinitionId == definitionId);
            query = versionOptions.IsPublished ? query.Where(d => d.IsPublished) : query.Where(d => d.IsLatest);
            return (await query.ToListAsync(cancellationToken)).MaxBy(d => d.Version);
        }

        public Workflow Materialize(WorkflowDefinition definition) => _cache.GetOrAdd(definition.Id, _ => (definition.DefinitionId, new Workflow
        {
            Id = Mappers.WorkflowDefinitionMapper.WorkflowId,
            Name = definition.Name,
            Root = serializer.Deserialize<IActivity>(definition.StringData ?? throw new InvalidOperationException($"Workflow definition '{definition.DefinitionId}' has no data."))
        })).Workflow;
    }

    /// <summary>Workflow instances in the management database.</summary>
    internal sealed class WorkflowInstanceManager(IDbContextFactory<ManagementElsaDbContext> dbContextFactory) : IWorkflowInstanceManager
    {
        public async Task<WorkflowInstance?> FindAsync(WorkflowInstanceFilter filter, CancellationToken cancellationToken = default)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            var query = db.WorkflowInstances.AsNoTracking();
            if (filter.CorrelationId != null)
                query = query.Where(i => i.CorrelationId == filter.CorrelationId);
            return (await query.ToListAsync(cancellationToken)).MaxBy(i => i.CreatedAt);
        }

        internal async Task SaveAsync(WorkflowInstance instance, CancellationToken cancellationToken = default)
        {
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken);
            if (await db.WorkflowInstances.AnyAsync(i => i.Id == instance.Id, cancellationToken))
                db.WorkflowInstances.Update(instance);
            else
                db.WorkflowInstances.Add(instance);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
