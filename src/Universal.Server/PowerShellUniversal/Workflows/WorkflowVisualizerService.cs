/*
 * Builds a display model of one workflow run for a job. It loads the stored definition by workflow
 * name, maps it to an activity graph, finds the instance whose correlation id is the job id, and
 * merges that instance's latest execution records and scheduled contexts into per-node statuses. A
 * depth-first walk flattens the graph into visible nodes stacked in one column; Flowchart and
 * Sequence nodes act only as structure and are never shown. Child jobs of the job then override
 * the status and times of the nodes they match. Edges are derived from flowchart connections and
 * child order, and they drive the later steps: inferring control-node statuses, laying out
 * parallel and decision lanes, and inferring container statuses. Any exception is logged and
 * returned as an error message on the model rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elsa.Workflows;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Activities.Flowchart.Activities;
using Elsa.Workflows.Activities.Flowchart.Models;
using Elsa.Workflows.Management;
using Elsa.Workflows.Management.Entities;
using Elsa.Workflows.Management.Filters;
using Elsa.Workflows.Management.Mappers;
using Elsa.Workflows.Management.Models;
using Elsa.Workflows.Models;
using Elsa.Workflows.Runtime;
using Elsa.Workflows.Runtime.Entities;
using Elsa.Workflows.Runtime.Filters;
using Elsa.Workflows.State;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Utilities;
using PowerShellUniversal.Workflows.Activities;

namespace PowerShellUniversal.Workflows;

public class WorkflowVisualizerService : IWorkflowVisualizerService
{
    private readonly IDatabase _database;
    private readonly IActivitySerializer _activitySerializer;
    private readonly WorkflowDefinitionMapper _workflowDefinitionMapper;
    private readonly IWorkflowGraphBuilder _workflowGraphBuilder;
    private readonly IWorkflowInstanceManager _workflowInstanceManager;
    private readonly IActivityRegistry _activityRegistry;
    private readonly IActivityExecutionStore _activityExecutionStore;
    private readonly ILogger<WorkflowVisualizerService> _logger;

    /// <summary>
    /// NodeWidth and NodeHeight are the assumed box size used to centre lanes. VerticalSpacing is
    /// the Y step between consecutive nodes in a lane.
    /// </summary>
    private const double NodeWidth = 200;
    private const double NodeHeight = 72;
    /// <summary>
    /// Used as the top Y offset of the initial column, so node 3 sits at 20 + 3 * 122 = 386.
    /// </summary>
    private const double HorizontalPadding = 20;
    private const double VerticalSpacing = 122;
    /// <summary>
    /// BranchLaneSpacing is the distance between the centres of a decision's True and False lanes.
    /// ParallelLaneSpacing is the distance between neighbouring parallel branch lanes.
    /// </summary>
    private const double BranchLaneSpacing = 440;
    private const double ParallelLaneSpacing = 260;
    /// <summary>
    /// Vertical gap between a fork node (decision or parallel) and the first row of its branches.
    /// </summary>
    private const double BranchTopSpacing = 150;
    /// <summary>
    /// X of the single column every node starts in, before the parallel and branch layouts move
    /// some nodes.
    /// </summary>
    private const double RootLaneX = 240;

    public WorkflowVisualizerService(IDatabase database, IActivitySerializer activitySerializer,
        WorkflowDefinitionMapper workflowDefinitionMapper, IWorkflowGraphBuilder workflowGraphBuilder,
        IWorkflowInstanceManager workflowInstanceManager, IActivityRegistry activityRegistry,
        IActivityExecutionStore activityExecutionStore, ILogger<WorkflowVisualizerService> logger)
    {
        _database = database;
        _activitySerializer = activitySerializer;
        _workflowDefinitionMapper = workflowDefinitionMapper;
        _workflowGraphBuilder = workflowGraphBuilder;
        _workflowInstanceManager = workflowInstanceManager;
        _activityRegistry = activityRegistry;
        _activityExecutionStore = activityExecutionStore;
        _logger = logger;
    }

    /// <summary>
    /// Always returns a model and never throws: a missing workflow returns early with only
    /// ErrorMessage set, and any later failure is caught. The jobId is used twice, as the instance
    /// correlation id in string form and as the ParentJobId of child jobs.
    /// </summary>
    public async Task<WorkflowVisualizationModel> GetVisualizationAsync(
        string workflowName, long jobId, CancellationToken cancellationToken = default)
    {
        var model = new WorkflowVisualizationModel { WorkflowName = workflowName };

        try
        {
            // Matches on exact name equality and takes the first matching row.
            var workflowModel = await _database.Workflows
                .FirstOrDefaultAsync(w => w.Name == workflowName);

            if (workflowModel is null)
            {
                model.ErrorMessage = $"Workflow '{workflowName}' not found in the database.";
                return model;
            }

            // The definition is stored serialized. It is deserialized, mapped to a workflow, and
            // expanded into a graph whose Root tree supplies the NodeIds used everywhere below.
            var definition = _activitySerializer.Deserialize<WorkflowDefinitionModel>(workflowModel.Definition);
            var workflow = _workflowDefinitionMapper.Map(definition);
            var graph = await _workflowGraphBuilder.BuildAsync(workflow, cancellationToken);

            // Job 42 is looked up as correlation id "42". With no instance found, the instance
            // fields stay unset and no records are loaded, so every node starts Pending unless a
            // child job matches it.
            var instance = await _workflowInstanceManager.FindAsync(
                new WorkflowInstanceFilter { CorrelationId = jobId.ToString() },
                cancellationToken);

            if (instance is not null)
            {
                model.InstanceId = instance.Id;
                model.Status = instance.Status;
                model.SubStatus = instance.SubStatus;
                model.CreatedAt = instance.CreatedAt;
                model.FinishedAt = instance.WorkflowState.FinishedAt;
            }

            // An empty array keeps the grouping below valid when there is no instance.
            var records = instance is null
                ? Array.Empty<ActivityExecutionRecord>()
                : await _activityExecutionStore.FindManyAsync(new ActivityExecutionRecordFilter
                {
                    WorkflowInstanceId = instance.Id
                }, cancellationToken);

            // A node can have several records. Only the one with the latest StartedAt is kept, so
            // the display reflects the most recent run of that node.
            var recordsByNodeId = records
                .GroupBy(record => record.ActivityNodeId)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderByDescending(record => record.StartedAt).First());

            // Fallback index by ActivityId, used in WalkGraph when a record is not found by
            // NodeId. Blank ids are skipped so they cannot collide under one key.
            var recordsByActivityId = records
                .Where(record => !string.IsNullOrWhiteSpace(record.ActivityId))
                .GroupBy(record => record.ActivityId!)
                .ToDictionary(
                    group => group.Key,
                    group => group.OrderByDescending(record => record.StartedAt).First());

            // Seeded from the latest records, then adjusted by the scheduled contexts below. This
            // map takes precedence over record status in WalkGraph.
            var statusesByNodeId = recordsByNodeId.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Status);

            if (instance is not null)
            {
                // A node scheduled by any execution context is shown as Running if it has no
                // record or only a Pending one. Completed, Faulted and other recorded statuses are
                // kept. Null and empty ids are filtered out first.
                var scheduledActivityNodeIds = instance.WorkflowState.ActivityExecutionContexts
                    .Select(c => c.ScheduledActivityNodeId)
                    .Where(id => !string.IsNullOrEmpty(id))
                    .ToHashSet()!;

                foreach (var nodeId in scheduledActivityNodeIds)
                {
                    if (!statusesByNodeId.TryGetValue(nodeId!, out var existingStatus) ||
                        existingStatus is ActivityStatus.Pending)
                    {
                        statusesByNodeId[nodeId!] = ActivityStatus.Running;
                    }
                }
            }

            var nodes = new List<ActivityVisualizationNode>();
            // skipSelf keeps the graph root itself out of the list; depth counting starts at zero
            // below it.
            WalkGraph(graph.Root, skipSelf: true, depth: 0,
                statusesByNodeId, recordsByNodeId, recordsByActivityId, nodes);

            // Initial layout puts every node in one column in walk order, for example index 2 at Y
            // = 20 + 2 * 122 = 264. The same node objects go into model.Nodes, so later changes
            // through either list show in both.
            for (var index = 0; index < nodes.Count; index++)
            {
                nodes[index].X = RootLaneX;
                nodes[index].Y = HorizontalPadding + index * VerticalSpacing;
                model.Nodes.Add(nodes[index]);
            }

            // Ordering by start time, then id, decides which job claims a node first when several
            // jobs match the same script path in ApplyChildJobProgress.
            var childJobs = (await _database.Jobs.WhereAsync(job => job.ParentJobId == jobId))
                .ToEnumerable()
                .OrderBy(job => job.StartTime)
                .ThenBy(job => job.Id)
                .ToList();

            ApplyChildJobProgress(model.Nodes, childJobs);

            // ToDictionary throws on a duplicate NodeId; the catch below turns that into an
            // ErrorMessage.
            var nodeLookup = nodes.ToDictionary(n => n.NodeId);
            // Covers every graph node, including hidden Flowchart and Sequence nodes, keyed
            // case-insensitively by activity id so connections can be resolved.
            var activityNodeLookup = BuildActivityNodeLookup(graph.Root);

            // The order matters. Status inference and both layouts read the edges built here. The
            // parallel layout runs before the branch layout, which positions lanes relative to a
            // decision's possibly moved X and Y. Container inference runs last so it sees statuses
            // already inferred for control nodes.
            BuildEdges(graph.Root, skipSelf: true, nodeLookup, activityNodeLookup, model.Edges);
            InferControlActivityStatuses(model.Nodes, model.Edges);
            ApplyParallelLayout(model.Nodes, model.Edges);
            ApplyBranchLayout(model.Nodes, model.Edges);
            InferContainerActivityStatuses(model.Nodes);
        }
        catch (Exception ex)
        {
            // The model keeps whatever nodes and edges were added before the failure, alongside
            // the message.
            _logger.LogError(ex, "Failed to build workflow visualization for job {JobId}", jobId);
            model.ErrorMessage = $"Could not build visualization: {ex.Message}";
        }

        return model;
    }

    /// <summary>
    /// Depth-first pre-order walk, so each visible node is appended before its descendants.
    /// Flowchart and Sequence nodes are never appended at any level and do not raise the depth of
    /// their children. For Flowchart, Sequence, Script, the script is at depth 0. For Parallel,
    /// Script, the script is one deeper than the parallel.
    /// </summary>
    private void WalkGraph(
        ActivityNode node,
        bool skipSelf,
        int depth,
        IReadOnlyDictionary<string, ActivityStatus> statusLookup,
        IReadOnlyDictionary<string, ActivityExecutionRecord> recordLookup,
        IReadOnlyDictionary<string, ActivityExecutionRecord> recordByActivityId,
        List<ActivityVisualizationNode> result)
    {
        var isStructuralRoot = node.Activity is Flowchart or Sequence;
        var skipThisNode = skipSelf || isStructuralRoot;

        if (!skipThisNode)
        {
            var activity = node.Activity;
            // The descriptor may be null; it is used only for the display name.
            var descriptor = _activityRegistry.Find(activity.Type);
            // The NodeId match is tried first; the ActivityId index is the fallback.
            recordLookup.TryGetValue(node.NodeId, out var record);
            if (record is null)
                recordByActivityId.TryGetValue(activity.Id, out record);

            // Starting properties are the activity's custom properties with non-null values,
            // rendered as strings.
            var properties = activity.CustomProperties
                .Where(kv => kv.Value is not null)
                .ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty);

            // Values from the latest record's activity state overwrite custom properties of the
            // same key. JSON strings are unwrapped so they show without quotes, other JSON kinds
            // show as raw JSON text, and empty results never overwrite.
            if (record?.ActivityState is not null)
            {
                foreach (var prop in record.ActivityState)
                {
                    if (prop.Value is null)
                        continue;

                    var raw = prop.Value is System.Text.Json.JsonElement jsonEl
                        ? (jsonEl.ValueKind == System.Text.Json.JsonValueKind.String
                            ? jsonEl.GetString() ?? string.Empty
                            : jsonEl.ToString())
                        : prop.Value.ToString() ?? string.Empty;

                    if (!string.IsNullOrEmpty(raw))
                        properties[prop.Key] = raw;
                }
            }

            string? scriptPath = null;
            // Script path resolution order: the activity's own ScriptFullPath, then a "Path" or
            // "ScriptFullPath" property (first key found, any case), then the record's persisted
            // "Path", then its persisted "ScriptFullPath".
            if (activity is ScriptActivity scriptActivity)
            {
                scriptPath = scriptActivity.ScriptFullPath;

                var pathKey = properties.Keys
                    .FirstOrDefault(k => k.Equals("Path", StringComparison.OrdinalIgnoreCase) ||
                                        k.Equals("ScriptFullPath", StringComparison.OrdinalIgnoreCase));

                if (string.IsNullOrWhiteSpace(scriptPath))
                    scriptPath = pathKey is not null ? properties[pathKey] : null;

                if (string.IsNullOrWhiteSpace(scriptPath) &&
                    record?.Properties?.TryGetValue("Path", out var persistedPath) == true)
                    scriptPath = persistedPath?.ToString();

                if (string.IsNullOrWhiteSpace(scriptPath) &&
                    record?.Properties?.TryGetValue("ScriptFullPath", out var persistedFullPath) == true)
                    scriptPath = persistedFullPath?.ToString();
            }

            // ChildJobId comes from the record's properties via its string form. A missing or
            // unparsable value leaves it null, and ApplyChildJobProgress may fill it later.
            long? childJobId = null;
            if (record is not null)
            {
                if (record.Properties?.TryGetValue("ChildJobId", out var childJobIdObj) == true &&
                    long.TryParse(childJobIdObj?.ToString(), out var parsedChildJobId))
                    childJobId = parsedChildJobId;
            }

            // These keys are shown as dedicated fields, not as generic properties. Path keys are
            // removed only when a script path was resolved.
            properties.Remove("ChildJobId");

            if (scriptPath is not null)
            {
                properties.Remove("Path");
                properties.Remove("ScriptFullPath");
            }

            // With an inner exception the message reads "outer: inner", otherwise just the outer
            // message.
            var errorMessage = (string?)null;
            var exception = record?.Exception;
            if (exception is not null)
            {
                errorMessage = exception.InnerException is not null
                    ? $"{exception.Message}: {exception.InnerException.Message}"
                    : exception.Message;
            }

            // Status precedence is the merged status map (latest record, or Running when
            // scheduled), then the record's own status, then Pending. IsContainer is true for any
            // node with children, Parallel included. PositionIndex equals the node's index in the
            // result list.
            result.Add(new ActivityVisualizationNode
            {
                NodeId = node.NodeId,
                ActivityId = activity.Id,
                TypeName = activity.Type,
                DisplayName = ResolveDisplayName(activity, descriptor),
                IsContainer = node.Children.Any(),
                Depth = depth,
                PositionIndex = result.Count,
                Status = statusLookup.TryGetValue(node.NodeId, out var status) ? status : record?.Status ?? ActivityStatus.Pending,
                ScriptPath = scriptPath,
                StartedAt = record?.StartedAt,
                CompletedAt = record?.CompletedAt,
                ChildJobId = childJobId,
                ActivityProperties = properties,
                ErrorMessage = errorMessage
            });
        }

        var nextDepth = skipThisNode ? depth : depth + 1;
        foreach (var child in node.Children)
            WalkGraph(child, skipSelf: false, depth: nextDepth, statusLookup, recordLookup, recordByActivityId, result);
    }

    /// <summary>
    /// Derives edges in three ways. For a Flowchart, its connections are mapped onto visible nodes
    /// and a port label is kept unless it is blank or "Done". For a Parallel, the node is linked to
    /// the entry of every child. Any other node is linked to its first child, and consecutive
    /// children are chained. Every case then recurses into all children.
    /// </summary>
    private static void BuildEdges(
        ActivityNode node,
        bool skipSelf,
        IReadOnlyDictionary<string, ActivityVisualizationNode> nodeLookup,
        IReadOnlyDictionary<string, ActivityNode> activityNodeLookup,
        List<ActivityVisualizationEdge> edges)
    {
        var children = node.Children.ToList();

        if (node.Activity is Flowchart flowchart)
        {
            foreach (var connection in flowchart.Connections)
            {
                // Connections with a missing activity, or whose ids are not in the graph, are
                // skipped.
                var sourceActivityId = connection.Source.Activity?.Id;
                var targetActivityId = connection.Target.Activity?.Id;
                if (string.IsNullOrWhiteSpace(sourceActivityId) ||
                    string.IsNullOrWhiteSpace(targetActivityId) ||
                    !activityNodeLookup.TryGetValue(sourceActivityId, out var sourceNode) ||
                    !activityNodeLookup.TryGetValue(targetActivityId, out var targetNode))
                    continue;

                // Hidden endpoints are expanded: the exit side can yield several nodes (for
                // example, all terminal nodes of a nested flowchart) and the entry side at most
                // one, so a connection yields one edge per exit node.
                foreach (var source in GetVisibleExitNodes(sourceNode, nodeLookup, activityNodeLookup))
                {
                    foreach (var target in GetVisibleEntryNodes(targetNode, nodeLookup, activityNodeLookup))
                    {
                        AddEdge(
                            edges,
                            source.NodeId,
                            target.NodeId,
                            string.IsNullOrWhiteSpace(connection.Source.Port) || string.Equals(connection.Source.Port, "Done", StringComparison.OrdinalIgnoreCase)
                                ? null
                                : connection.Source.Port);
                    }
                }
            }

            foreach (var child in children)
                BuildEdges(child, skipSelf: false, nodeLookup, activityNodeLookup, edges);

            return;
        }

        if (node.Activity is Elsa.Workflows.Activities.Parallel)
        {
            // Only a visible Parallel gets fan-out edges, which ApplyParallelLayout and
            // InferControlActivityStatuses recognise as branches by their greater Depth.
            if (!skipSelf && nodeLookup.ContainsKey(node.NodeId))
            {
                foreach (var child in children)
                {
                    foreach (var entryNode in GetVisibleEntryNodes(child, nodeLookup, activityNodeLookup))
                        AddEdge(edges, node.NodeId, entryNode.NodeId);
                }
            }

            foreach (var child in children)
                BuildEdges(child, skipSelf: false, nodeLookup, activityNodeLookup, edges);

            return;
        }

        // A hidden Sequence is absent from nodeLookup, so it gets no edge of its own; only its
        // children are chained.
        if (!skipSelf && nodeLookup.ContainsKey(node.NodeId) && children.Count > 0)
        {
            foreach (var entryNode in GetVisibleEntryNodes(children[0], nodeLookup, activityNodeLookup))
                AddEdge(edges, node.NodeId, entryNode.NodeId);
        }

        // Children A, B, C yield A→B and B→C, each through the visible exit of one child and the
        // visible entry of the next.
        for (var index = 0; index < children.Count; index++)
        {
            if (index < children.Count - 1)
            {
                foreach (var sourceNode in GetVisibleExitNodes(children[index], nodeLookup, activityNodeLookup))
                {
                    foreach (var targetNode in GetVisibleEntryNodes(children[index + 1], nodeLookup, activityNodeLookup))
                        AddEdge(edges, sourceNode.NodeId, targetNode.NodeId);
                }
            }

            BuildEdges(children[index], skipSelf: false, nodeLookup, activityNodeLookup, edges);
        }
    }

    /// <summary>
    /// Case-insensitive. If two graph nodes share an activity id, the one visited later in
    /// depth-first order wins.
    /// </summary>
    private static IReadOnlyDictionary<string, ActivityNode> BuildActivityNodeLookup(ActivityNode root)
    {
        var lookup = new Dictionary<string, ActivityNode>(StringComparer.OrdinalIgnoreCase);
        AddActivityNodes(root, lookup);
        return lookup;
    }

    private static void AddActivityNodes(ActivityNode node, IDictionary<string, ActivityNode> lookup)
    {
        lookup[node.Activity.Id] = node;
        foreach (var child in node.Children)
            AddActivityNodes(child, lookup);
    }

    /// <summary>
    /// Returns at most one node: the node itself if visible, nothing for a hidden leaf, the
    /// flowchart's start for a hidden Flowchart, and otherwise the first child's entry, resolved
    /// recursively.
    /// </summary>
    private static IReadOnlyList<ActivityVisualizationNode> GetVisibleEntryNodes(
        ActivityNode node,
        IReadOnlyDictionary<string, ActivityVisualizationNode> nodeLookup,
        IReadOnlyDictionary<string, ActivityNode> activityNodeLookup)
    {
        if (nodeLookup.TryGetValue(node.NodeId, out var visibleNode))
            return [visibleNode];

        var children = node.Children.ToList();
        if (children.Count == 0)
            return [];

        if (node.Activity is Flowchart flowchart)
        {
            var startId = flowchart.Start?.Id;
            if (string.IsNullOrWhiteSpace(startId))
            {
                // With no explicit Start, the first activity with no incoming connection is used.
                // For activities A, B, C with A→B and B→C, the targets are {B, C}, so A is the
                // start.
                var targetActivityIds = flowchart.Connections
                    .Select(connection => connection.Target.Activity?.Id)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                startId = flowchart.Activities
                    .FirstOrDefault(activity => !targetActivityIds.Contains(activity.Id))?.Id;
            }

            // If no start id resolves to a graph node, control falls through to the first child.
            if (!string.IsNullOrWhiteSpace(startId) && activityNodeLookup.TryGetValue(startId, out var startNode))
                return GetVisibleEntryNodes(startNode, nodeLookup, activityNodeLookup);
        }

        return GetVisibleEntryNodes(children[0], nodeLookup, activityNodeLookup);
    }

    /// <summary>
    /// A visible node is its own exit. For a hidden Flowchart, the exits are the visible exits of
    /// every activity that is not the source of any connection, de-duplicated. With A→B and A→C,
    /// the sources are {A}, so both B and C are exits. Otherwise, or when no terminal activity
    /// resolves, the last child's exits are used.
    /// </summary>
    private static IReadOnlyList<ActivityVisualizationNode> GetVisibleExitNodes(
        ActivityNode node,
        IReadOnlyDictionary<string, ActivityVisualizationNode> nodeLookup,
        IReadOnlyDictionary<string, ActivityNode> activityNodeLookup)
    {
        if (nodeLookup.TryGetValue(node.NodeId, out var visibleNode))
            return [visibleNode];

        var children = node.Children.ToList();
        if (children.Count == 0)
            return [];

        if (node.Activity is Flowchart flowchart)
        {
            var sourceIds = flowchart.Connections
                .Select(connection => connection.Source.Activity?.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var terminalNodes = flowchart.Activities
                .Where(activity => !sourceIds.Contains(activity.Id))
                .SelectMany(activity =>
                    activityNodeLookup.TryGetValue(activity.Id, out var childNode)
                        ? GetVisibleExitNodes(childNode, nodeLookup, activityNodeLookup)
                        : Array.Empty<ActivityVisualizationNode>())
                .DistinctBy(activity => activity.NodeId)
                .ToList();

            if (terminalNodes.Count > 0)
                return terminalNodes;
        }

        return GetVisibleExitNodes(children[^1], nodeLookup, activityNodeLookup);
    }

    /// <summary>
    /// An edge is skipped when one with the same source, target and label already exists; a null
    /// label matches only a null label. Each add scans the whole list.
    /// </summary>
    private static void AddEdge(
        ICollection<ActivityVisualizationEdge> edges,
        string sourceNodeId,
        string targetNodeId,
        string? label = null)
    {
        if (edges.Any(edge =>
                edge.SourceNodeId == sourceNodeId &&
                edge.TargetNodeId == targetNodeId &&
                edge.Label == label))
        {
            return;
        }

        edges.Add(new ActivityVisualizationEdge
        {
            SourceNodeId = sourceNodeId,
            TargetNodeId = targetNodeId,
            Label = label
        });
    }

    /// <summary>
    /// For each FlowDecision with a True or False edge, the True path goes in a left lane and the
    /// False path in a right lane, BranchTopSpacing below the decision. The join and everything
    /// after it is centred back under the decision, below the longer lane.
    /// </summary>
    private static void ApplyBranchLayout(
        IReadOnlyList<ActivityVisualizationNode> nodes,
        IReadOnlyList<ActivityVisualizationEdge> edges)
    {
        var nodeLookup = nodes.ToDictionary(node => node.NodeId);
        var outgoing = edges
            .GroupBy(edge => edge.SourceNodeId)
            .ToDictionary(group => group.Key, group => group.ToList());

        var decisionNodes = nodes
            .Where(node => node.TypeName.Equals("Elsa.FlowDecision", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var decision in decisionNodes)
        {
            if (!outgoing.TryGetValue(decision.NodeId, out var decisionEdges))
                continue;

            var trueEdge = decisionEdges.FirstOrDefault(edge => edge.Label?.Equals("True", StringComparison.OrdinalIgnoreCase) == true);
            var falseEdge = decisionEdges.FirstOrDefault(edge => edge.Label?.Equals("False", StringComparison.OrdinalIgnoreCase) == true);

            if (trueEdge is null && falseEdge is null)
                continue;

            // The join is the first node on the True path that is also reachable on the False
            // path; it is null when the paths never meet.
            var join = FindBranchJoin(trueEdge?.TargetNodeId, falseEdge?.TargetNodeId, nodeLookup, outgoing);

            // The join is a stop node so that neither lane includes it or anything after it.
            var stopNodeIds = join is null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>([join.NodeId], StringComparer.OrdinalIgnoreCase);

            var truePath = GetLinearPath(trueEdge?.TargetNodeId, nodeLookup, outgoing, stopNodeIds);
            var falsePath = GetLinearPath(falseEdge?.TargetNodeId, nodeLookup, outgoing, stopNodeIds);

            // With the decision at X = 240, the centre is 340, the True lane is at 340 - 220 - 100
            // = 20 and the False lane at 340 + 220 - 100 = 460.
            var decisionCenterX = decision.X + NodeWidth / 2;
            var trueLaneX = decisionCenterX - BranchLaneSpacing / 2 - NodeWidth / 2;
            var falseLaneX = decisionCenterX + BranchLaneSpacing / 2 - NodeWidth / 2;
            var startY = decision.Y + BranchTopSpacing;

            PositionPath(truePath, trueLaneX, startY);
            PositionPath(falsePath, falseLaneX, startY);

            if (join is not null)
            {
                // The join goes one VerticalSpacing below the lowest bottom edge of either lane.
                // When both lanes are empty, the decision's own bottom is used.
                var joinY = truePath.Concat(falsePath)
                    .Select(node => node.Y + node.Height)
                    .DefaultIfEmpty(decision.Y + decision.Height)
                    .Max() + VerticalSpacing;

                // The continuation follows unlabeled or "Done" edges from the join with no stop
                // nodes, ending at a dead end or a revisited node.
                PositionPath(GetLinearPath(join.NodeId, nodeLookup, outgoing, new HashSet<string>(StringComparer.OrdinalIgnoreCase)), decision.X, joinY);
            }
        }
    }

    /// <summary>
    /// For each Parallel, edge targets deeper than the parallel are its branches and are spread in
    /// one row centred under it. Targets at the same or a shallower depth are what follows the
    /// parallel, and that path is stacked below the branch row at the parallel's X. Only the direct
    /// edge targets are moved as branches.
    /// </summary>
    private static void ApplyParallelLayout(
        IReadOnlyList<ActivityVisualizationNode> nodes,
        IReadOnlyList<ActivityVisualizationEdge> edges)
    {
        var nodeLookup = nodes.ToDictionary(node => node.NodeId);
        var outgoing = edges
            .GroupBy(edge => edge.SourceNodeId)
            .ToDictionary(group => group.Key, group => group.ToList());

        var parallelNodes = nodes
            .Where(node => node.TypeName.Equals("Elsa.Parallel", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var parallel in parallelNodes)
        {
            if (!outgoing.TryGetValue(parallel.NodeId, out var parallelEdges))
                continue;

            var branches = parallelEdges
                .Select(edge => nodeLookup.TryGetValue(edge.TargetNodeId, out var branch) && branch is not null
                    ? branch
                    : null)
                .Where(branch => branch is not null && branch.Depth > parallel.Depth)
                .Cast<ActivityVisualizationNode>()
                .ToList();

            if (branches.Count is 0)
                continue;

            // Three branches give a total width of 200 + 2 * 260 = 720. With the parallel at X =
            // 240, the centre is 340, so the branches land at -20, 240 and 500.
            var totalWidth = NodeWidth + (branches.Count - 1) * ParallelLaneSpacing;
            var startX = parallel.X + NodeWidth / 2 - totalWidth / 2;
            var branchY = parallel.Y + BranchTopSpacing;

            for (var index = 0; index < branches.Count; index++)
            {
                branches[index].X = startX + index * ParallelLaneSpacing;
                branches[index].Y = branchY;
            }

            // The continuation starts one node height plus one VerticalSpacing below the branch
            // row, that is branchY + 194.
            var continuationY = branchY + NodeHeight + VerticalSpacing;

            var continuationStartNodes = parallelEdges
                .Select(edge => nodeLookup.TryGetValue(edge.TargetNodeId, out var target) && target is not null
                    ? target
                    : null)
                .Where(target => target is not null && target.Depth <= parallel.Depth)
                .Cast<ActivityVisualizationNode>()
                .DistinctBy(target => target.NodeId)
                .ToList();

            foreach (var start in continuationStartNodes)
            {
                PositionPath(GetLinearPath(
                    start.NodeId,
                    nodeLookup,
                    outgoing,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase)),
                    parallel.X,
                    continuationY);
            }
        }
    }

    /// <summary>
    /// Each child job is matched to at most one node, in this priority: a node already carrying
    /// that ChildJobId, then the activity id parsed from the job's resource, then the script path.
    /// Setting ChildJobId on a node marks it as claimed for later script-path matches.
    /// </summary>
    private static void ApplyChildJobProgress(
        IReadOnlyList<ActivityVisualizationNode> nodes,
        IReadOnlyList<Job> childJobs)
    {
        if (childJobs.Count == 0)
            return;

        // Two nodes with the same ChildJobId, or two with the same ActivityId in any case, make
        // ToDictionary throw. The caller's catch turns that into an ErrorMessage.
        var nodesByChildJobId = nodes
            .Where(node => node.ChildJobId.HasValue)
            .ToDictionary(node => node.ChildJobId!.Value, node => node);

        var nodesByActivityId = nodes.ToDictionary(node => node.ActivityId, StringComparer.OrdinalIgnoreCase);

        foreach (var job in childJobs)
        {
            if (nodesByChildJobId.TryGetValue(job.Id, out var childNode))
            {
                ApplyJobStatus(childNode, job);
                continue;
            }

            if (WorkflowActivityJobResource.TryParse(job.Resource, out var activityId) &&
                nodesByActivityId.TryGetValue(activityId, out var matchingNode))
            {
                matchingNode.ChildJobId = job.Id;
                ApplyJobStatus(matchingNode, job);
                nodesByChildJobId[job.Id] = matchingNode;
                continue;
            }

            if (!string.IsNullOrWhiteSpace(job.ScriptFullPath))
            {
                // With exactly one path match, the node is taken only if it is unclaimed. With
                // several matches, the first unclaimed, non-Pending node in walk order is taken,
                // so earlier jobs claim earlier nodes.
                var matchingNodes = nodes.Where(candidate => candidate.ScriptPath.MatchesPath(job.ScriptFullPath)).ToList();
                var matchingNodeByScript = matchingNodes.Count == 1
                    ? matchingNodes.SingleOrDefault(candidate => !candidate.ChildJobId.HasValue)
                    : matchingNodes.FirstOrDefault(candidate => !candidate.ChildJobId.HasValue && candidate.Status is not ActivityStatus.Pending);

                if (matchingNodeByScript is not null)
                {
                    matchingNodeByScript.ChildJobId = job.Id;
                    ApplyJobStatus(matchingNodeByScript, job);
                    nodesByChildJobId[job.Id] = matchingNodeByScript;
                }
            }
        }
    }

    /// <summary>
    /// The job's status and times replace whatever came from the execution records. CompletedAt is
    /// set only when the job status counts as finished.
    /// </summary>
    private static void ApplyJobStatus(ActivityVisualizationNode node, Job job)
    {
        node.Status = ToActivityStatus(job.Status);
        node.StartedAt = ToDateTimeOffset(job.StartTime);
        node.CompletedAt = job.Status.IsFinished() ? ToDateTimeOffset(job.EndTime) : null;
    }

    /// <summary>
    /// Values before the year 2000, such as DateTime.MinValue, count as unset and give null. Other
    /// values have their kind set to UTC without converting the clock time.
    /// </summary>
    private static DateTimeOffset? ToDateTimeOffset(DateTime value)
    {
        return value.Year >= 2000
            ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
            : null;
    }

    /// <summary>
    /// Warning counts as Completed. Queued, waiting, canceling and suspended jobs all show as
    /// Running. Any status not listed maps to Pending.
    /// </summary>
    private static ActivityStatus ToActivityStatus(JobStatus status)
    {
        return status switch
        {
            JobStatus.Completed or JobStatus.Warning => ActivityStatus.Completed,
            JobStatus.Failed or JobStatus.TimedOut or JobStatus.Error => ActivityStatus.Faulted,
            JobStatus.Canceled => ActivityStatus.Canceled,
            JobStatus.Queued or JobStatus.Running or JobStatus.WaitingOnFeedback or JobStatus.Canceling or JobStatus.Active or JobStatus.Suspended => ActivityStatus.Running,
            _ => ActivityStatus.Pending
        };
    }

    /// <summary>
    /// Only Pending Parallel and FlowDecision nodes with outgoing edges are updated. A parallel
    /// takes its status from its deeper branch targets. A decision stays Pending while all its
    /// targets are Pending, and otherwise becomes Running if any target is Running, else Completed.
    /// Candidates are handled in list order and see their targets' statuses as they stand at that
    /// point.
    /// </summary>
    private static void InferControlActivityStatuses(
        IReadOnlyList<ActivityVisualizationNode> nodes,
        IReadOnlyList<ActivityVisualizationEdge> edges)
    {
        var nodeLookup = nodes.ToDictionary(node => node.NodeId);
        var outgoing = edges
            .GroupBy(edge => edge.SourceNodeId)
            .ToDictionary(group => group.Key, group => group.ToList());

        var candidates = nodes.Where(node => node.Status == ActivityStatus.Pending && (IsParallel(node) || IsDecision(node)));

        foreach (var node in candidates)
        {
            if (!outgoing.TryGetValue(node.NodeId, out var childEdges))
                continue;

            var targets = childEdges
                .Select(edge => nodeLookup.TryGetValue(edge.TargetNodeId, out var target) ? target : null)
                .Where(target => target is not null)
                .ToList();

            if (IsParallel(node))
            {
                var branchStatuses = targets
                    .Where(target => target.Depth > node.Depth)
                    .Select(target => target.Status)
                    .ToList();

                node.Status = InferParallelStatus(branchStatuses);
                continue;
            }

            var flowStatuses = targets.Select(target => target.Status).ToList();
            if (flowStatuses.All(status => status == ActivityStatus.Pending))
                continue;

            // Decision targets [Completed, Pending] give Completed; [Running, Pending] give
            // Running.
            node.Status = flowStatuses.Any(status => status == ActivityStatus.Running)
                ? ActivityStatus.Running
                : ActivityStatus.Completed;
        }
    }

    /// <summary>
    /// Only Pending containers are updated. Descendants are recognised by a NodeId that starts with
    /// the container's NodeId and a greater Depth. Containers with no descendants, or only Pending
    /// ones, stay Pending.
    /// </summary>
    private static void InferContainerActivityStatuses(IReadOnlyList<ActivityVisualizationNode> nodes)
    {
        var containers = nodes.Where(node => node.Status == ActivityStatus.Pending && node.IsContainer);
        foreach (var container in containers)
        {
            var childStatuses = nodes
                .Where(node =>
                    node.NodeId != container.NodeId &&
                    node.Depth > container.Depth &&
                    node.NodeId.StartsWith(container.NodeId, StringComparison.OrdinalIgnoreCase))
                .Select(node => node.Status)
                .ToList();

            if (childStatuses.Count == 0 || childStatuses.All(status => status == ActivityStatus.Pending))
                continue;

            container.Status = InferContainedStatus(childStatuses);
        }
    }

    private static bool IsParallel(ActivityVisualizationNode node) =>
        node.TypeName.Equals("Elsa.Parallel", StringComparison.OrdinalIgnoreCase);

    private static bool IsDecision(ActivityVisualizationNode node) =>
        node.TypeName.Equals("Elsa.FlowDecision", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Precedence is Faulted, then Canceled, then Running. A mix of Completed and Pending counts as
    /// Running because some branches have not finished. [Faulted, Running] gives Faulted,
    /// [Completed, Pending] gives Running, and [Completed, Completed] gives Completed.
    /// </summary>
    private static ActivityStatus InferParallelStatus(IReadOnlyList<ActivityStatus> targetStatuses)
    {
        if (targetStatuses.Count == 0 || targetStatuses.All(status => status == ActivityStatus.Pending))
            return ActivityStatus.Pending;

        if (targetStatuses.Any(status => status == ActivityStatus.Faulted))
            return ActivityStatus.Faulted;

        if (targetStatuses.Any(status => status == ActivityStatus.Canceled))
            return ActivityStatus.Canceled;

        if (targetStatuses.Any(status => status == ActivityStatus.Running))
            return ActivityStatus.Running;

        return targetStatuses.Any(status => status == ActivityStatus.Pending)
            ? ActivityStatus.Running
            : ActivityStatus.Completed;
    }

    /// <summary>
    /// Same precedence as InferParallelStatus, except that a leftover mix of Completed and Pending
    /// gives Completed. The caller has already excluded the all-Pending case.
    /// </summary>
    private static ActivityStatus InferContainedStatus(IReadOnlyList<ActivityStatus> targetStatuses)
    {
        if (targetStatuses.Any(status => status == ActivityStatus.Faulted))
            return ActivityStatus.Faulted;

        if (targetStatuses.Any(status => status == ActivityStatus.Canceled))
            return ActivityStatus.Canceled;

        if (targetStatuses.Any(status => status == ActivityStatus.Running))
            return ActivityStatus.Running;

        return ActivityStatus.Completed;
    }

    /// <summary>
    /// With True path A→C→D and False path B→C→D, the join is C, the first True-path node also on
    /// the False path. A null start on either side gives an empty path and so no join.
    /// </summary>
    private static ActivityVisualizationNode? FindBranchJoin(
        string? trueStartNodeId,
        string? falseStartNodeId,
        IReadOnlyDictionary<string, ActivityVisualizationNode> nodeLookup,
        IReadOnlyDictionary<string, List<ActivityVisualizationEdge>> outgoing)
    {
        var trueReachable = GetLinearPath(trueStartNodeId, nodeLookup, outgoing, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var falseReachableIds = GetLinearPath(falseStartNodeId, nodeLookup, outgoing, new HashSet<string>(StringComparer.OrdinalIgnoreCase))
            .Select(node => node.NodeId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return trueReachable.FirstOrDefault(node => falseReachableIds.Contains(node.NodeId));
    }

    /// <summary>
    /// Follows only the first unlabeled or "Done" edge from each node, so labeled ports such as
    /// True or False are not followed. The walk stops at a blank id, a stop id, an unknown id, a
    /// node without outgoing edges, or a node seen before, which ends cycles.
    /// </summary>
    private static List<ActivityVisualizationNode> GetLinearPath(
        string? startNodeId,
        IReadOnlyDictionary<string, ActivityVisualizationNode> nodeLookup,
        IReadOnlyDictionary<string, List<ActivityVisualizationEdge>> outgoing,
        IReadOnlySet<string> stopNodeIds)
    {
        var result = new List<ActivityVisualizationNode>();
        var visited = new HashSet<string>();
        var current = startNodeId;

        while (!string.IsNullOrWhiteSpace(current) && !stopNodeIds.Contains(current) && visited.Add(current))
        {
            if (!nodeLookup.TryGetValue(current, out var node))
                break;

            result.Add(node);

            if (!outgoing.TryGetValue(current, out var edgesForNode))
                break;

            current = edgesForNode
                .Where(edge => string.IsNullOrWhiteSpace(edge.Label) || edge.Label.Equals("Done", StringComparison.OrdinalIgnoreCase))
                .Select(edge => edge.TargetNodeId)
                .FirstOrDefault();
        }

        return result;
    }

    /// <summary>
    /// Stacks the path in one column at x, one VerticalSpacing apart, starting at y.
    /// </summary>
    private static void PositionPath(IReadOnlyList<ActivityVisualizationNode> path, double x, double y)
    {
        for (var index = 0; index < path.Count; index++)
        {
            path[index].X = x;
            path[index].Y = y + (index * VerticalSpacing);
        }
    }

    /// <summary>
    /// Uses the activity's name, then the descriptor's display name, then the last dot-separated
    /// segment of the type, so "Elsa.FlowDecision" becomes "FlowDecision".
    /// </summary>
    private static string ResolveDisplayName(IActivity activity, Elsa.Workflows.Models.ActivityDescriptor? descriptor)
    {
        if (!string.IsNullOrWhiteSpace(activity.Name))
            return activity.Name!;
        if (!string.IsNullOrWhiteSpace(descriptor?.DisplayName))
            return descriptor.DisplayName;

        var type = activity.Type;
        var separatorIndex = type.LastIndexOf('.');
        return separatorIndex >= 0 ? type[(separatorIndex + 1)..] : type;
    }
}
