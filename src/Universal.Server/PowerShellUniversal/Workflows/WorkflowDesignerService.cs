/*
 * Converts a designer's ordered list of steps into a serialized Elsa workflow definition and reads
 * such definitions back into steps. BuildDefinitionJson emits a plain Sequence when no step
 * branches, otherwise a Flowchart whose activities are linked by Connection objects. Decision
 * activities carry a join target and per-outcome continuation flags in CustomProperties, so
 * LoadDesignerSteps can later rebuild the nested branches from the flowchart graph. Script
 * descriptors from the script model service are registered into the shared activity registry
 * before palette queries. BuildActivity and BuildTypeDescriptorLookup both rely on their
 * "RootType" and "ScriptFullPath" custom properties.
 */
using System.Text.Json;
using Elsa.Workflows;
using Elsa.Workflows.Activities;
using Elsa.Workflows.Activities.Flowchart.Activities;
using Elsa.Workflows.Activities.Flowchart.Models;
using Elsa.Workflows.Management.Models;
using Elsa.Workflows.Models;
using PowerShellUniversal.Workflows.Activities;
using Elsa.Expressions.Models;
using Elsa.Workflows.Memory;
using Parallel = Elsa.Workflows.Activities.Parallel;

namespace PowerShellUniversal.Workflows;

using Endpoint = Elsa.Workflows.Activities.Flowchart.Models.Endpoint;

/// <summary>
/// Builds and loads workflow definitions (sequences or flowcharts) from designer steps
/// against Elsa's activity model, so the workflow designer page can render a list
/// of steps and persist them as a workflow definition.
/// </summary>
public class WorkflowDesignerService
{
    /// <summary>
    /// Registry lookups drive both building (Find by step type name) and loading (ListAll in
    /// BuildTypeDescriptorLookup), and script descriptors are added to it by
    /// EnsureScriptDescriptorsAsync.
    /// </summary>
    private Elsa.Workflows.IActivityRegistry _activityRegistry;
    private Elsa.Workflows.IActivitySerializer _activitySerializer;
    private Elsa.Workflows.IActivityFactory _activityFactory;
    /// <summary>
    /// Optional; when null, EnsureScriptDescriptorsAsync returns without registering anything, so
    /// no script activities reach the palette from this class.
    /// </summary>
    private PowerShellUniversal.Platform.IModelService<Script> _scriptService;

    /// <summary>
    /// Joined with the normalized script path in ScriptTypeNameFor to form each script descriptor's
    /// TypeName.
    /// </summary>
    private const string ScriptTypePrefix = "PSU.Script.";
    public const string FlowDecisionTypeName = "Elsa.FlowDecision";
    public const string FlowDecisionConditionInput = "Condition";
    public const string ParallelTypeName = "Elsa.Parallel";
    /// <summary>
    /// Key on a FlowDecision's CustomProperties holding the Id of the activity that follows the
    /// decision in its enclosing path; FindDecisionJoin reads it back as the join point.
    /// </summary>
    internal const string DecisionContinuationTargetProperty = "PSU.Designer.ContinuationTarget";
    /// <summary>
    /// Keys for the per-outcome boolean telling whether that branch's end is wired on to the
    /// continuation target; GetDecisionContinuationProperty maps an outcome to one of them.
    /// </summary>
    internal const string DecisionTrueContinuationProperty = "PSU.Designer.TrueContinuation";
    internal const string DecisionFalseContinuationProperty = "PSU.Designer.FalseContinuation";

    private readonly string[] _disabledActivityCategories = ["Branching", "Looping"];
    private readonly string[] _disabledActivityTypeNames = ["PowerShellUniversal.Workflows.Activities.ScriptActivity", "Elsa.FlowNode"];
    /// <summary>
    /// Used by GetPaletteActivitiesAsync: a descriptor must be in one of these categories or named
    /// in _enabledActivityTypeNames to appear.
    /// </summary>
    private readonly string[] _enabledActivityCategories = ["Scripts"];
    private readonly string[] _enabledActivityTypeNames = ["PowerShellUniversal.Workflows.Activities.AiPromptActivity", FlowDecisionTypeName, ParallelTypeName];

    public WorkflowDesignerService(IActivityRegistry activityRegistry, IActivitySerializer activitySerializer,
        IActivityFactory activityFactory, PowerShellUniversal.Platform.IModelService<Script>? scriptService = null)
    {
        _activityRegistry = activityRegistry;
        _activitySerializer = activitySerializer;
        _activityFactory = activityFactory;
        _scriptService = scriptService;
    }

    /// <summary>
    /// Returns browsable activities grouped by category for the designer palette.
    /// Also ensures all scripts are registered as descriptors.
    /// </summary>
    public async Task<ILookup<string, ActivityDescriptor>> GetPaletteActivitiesAsync()
    {
        // Registering first makes the script descriptors part of the ListAll result below.
        await EnsureScriptDescriptorsAsync();

        // A descriptor passes when it is browsable or explicitly enabled, is not a container
        // unless explicitly enabled, and is in an enabled category or explicitly enabled. For
        // example Elsa.Parallel is a container but is listed in _enabledActivityTypeNames, so it
        // passes all three tests. Results are sorted case-insensitively by display name, and a
        // blank category is grouped under "Miscellaneous".
        return _activityRegistry.ListAll()
        .Where(d => (d.IsBrowsable || _enabledActivityTypeNames.Contains(d.TypeName))
            && (!d.IsContainer || _enabledActivityTypeNames.Contains(d.TypeName))
            && ((_enabledActivityCategories.Contains(d.Category) || _enabledActivityTypeNames.Contains(d.TypeName))))
        .OrderBy(d => d.DisplayName ?? d.Name, StringComparer.OrdinalIgnoreCase)
        .ToLookup(d => string.IsNullOrWhiteSpace(d.Category) ? "Miscellaneous" : d.Category);
    }

    /// <summary>
    /// Returns browsable activities grouped by category for the designer palette.
    /// </summary>
    public ILookup<string, ActivityDescriptor> GetPaletteActivities()
    {
        // Unlike the async variant, this neither registers scripts nor filters by category or
        // sorts; it returns every browsable non-container descriptor.
        return _activityRegistry.ListAll()
            .Where(d => d.IsBrowsable && !d.IsContainer)
            .ToLookup(d => string.IsNullOrWhiteSpace(d.Category) ? "Miscellaneous" : d.Category);
    }

    /// <summary>
    /// Builds a workflow definition JSON (Elsa serialized form) for the given steps.
    /// </summary>
    public string BuildDefinitionJson(string workflowName, IReadOnlyList<DesignerStep> steps)
    {
        // HasBranches is checked recursively, so a decision nested inside a branch or a Parallel
        // child also forces the Flowchart form.
        IActivity root = steps.Any(HasBranches) ? BuildFlowchart(steps) : BuildSequence(steps);

        // Id and DefinitionId are fresh GUIDs on every call, so building the same steps twice
        // yields two distinct definitions.
        var definition = new WorkflowDefinitionModel
        {
            Id = Guid.NewGuid().ToString("N"),
            DefinitionId = Guid.NewGuid().ToString("N"),
            Name = workflowName,
            CreatedAt = DateTimeOffset.UtcNow,
            Version = 1,
            IsLatest = true,
            IsPublished = true,
            IsReadonly = false,
            IsSystem = false,
            Variables = new List<VariableDefinition>(),
            Inputs = new List<InputDefinition>(),
            Outputs = new List<OutputDefinition>(),
            Outcomes = new List<string>(),
            CustomProperties = new Dictionary<string, object>(),
            Root = root
        };

        // The Elsa serializer output is parsed and rewritten only to produce indented JSON; the
        // content is unchanged.
        var json = _activitySerializer.Serialize(definition);
        using var doc = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Reads a workflow definition JSON and returns a flat list of DesignerSteps so the
    /// designer can rebuild its step list on an existing workflow.
    /// </summary>
    public List<DesignerStep> LoadDesignerSteps(string definition)
    {
        // Null, empty or whitespace input yields an empty step list without touching the
        // serializer.
        if (string.IsNullOrWhiteSpace(definition))
            return new List<DesignerStep>();

        try
        {
            // Any exception from deserialization or from the step walk below is caught and turned
            // into an empty list.
            var wfModel = _activitySerializer.Deserialize<WorkflowDefinitionModel>(definition);
            var typeToDescriptor = BuildTypeDescriptorLookup();

            // A Sequence root gives one flat step per child with no branches; a Flowchart root is
            // walked through its connections; any other root type gives no steps.
            return wfModel.Root switch
            {
                Sequence root => root.Activities.Select(activity => ToDesignerStep(activity, typeToDescriptor)).ToList(),
                Flowchart root => LoadFlowchartSteps(root, typeToDescriptor),
                _ => new List<DesignerStep>()
            };
        }
        catch
        {
            return new List<DesignerStep>();
        }
    }

    /// <summary>
    /// True when the step is a decision, has a branch with at least one step, or has such a step
    /// anywhere in its branch steps or Parallel child steps.
    /// </summary>
    private static bool HasBranches(DesignerStep step)
    {
        return step.TypeName == FlowDecisionTypeName ||
               step.Branches.Any(branch => branch.Steps.Count > 0) ||
               step.Branches.SelectMany(branch => branch.Steps).Any(HasBranches) ||
               step.ChildSteps.Any(HasBranches);
    }

    /// <summary>
    /// Steps whose type is not registered make BuildActivity return null and are dropped rather
    /// than failing the build.
    /// </summary>
    private Sequence BuildSequence(IReadOnlyList<DesignerStep> steps)
    {
        return new Sequence
        {
            Id = Guid.NewGuid().ToString("N"),
            Activities = steps.Select(BuildActivity).Where(activity => activity != null).Cast<IActivity>().ToList()
        };
    }

    /// <summary>
    /// The activities and connections lists are shared by every recursion level, so branch
    /// activities end up in the same flat flowchart; Start is the first top-level activity that was
    /// built.
    /// </summary>
    private Flowchart BuildFlowchart(IReadOnlyList<DesignerStep> steps)
    {
        var activities = new List<IActivity>();
        var connections = new List<Connection>();
        var orderedActivities = BuildFlowchartActivities(steps, activities, connections);

        return new Flowchart
        {
            Id = Guid.NewGuid().ToString("N"),
            Activities = activities,
            Start = orderedActivities.FirstOrDefault(),
            Connections = connections
        };
    }

    /// <summary>
    /// For each step at this level, the activity is added, its branches are built recursively into
    /// the shared lists and linked from the branch outcome port, and only then are this level's
    /// activities chained in order. The chaining must come last because
    /// ConnectDecisionOutcomeCompletionTo looks up the branch connections added here to find where
    /// each branch path ends.
    /// </summary>
    private List<IActivity> BuildFlowchartActivities(IReadOnlyList<DesignerStep> steps, List<IActivity> activities, List<Connection> connections)
    {
        var orderedActivities = new List<IActivity>();

        foreach (var step in steps)
        {
            var activity = BuildActivity(step);
            if (activity == null)
                continue;

            activities.Add(activity);
            orderedActivities.Add(activity);

            // Continuation flags are written before any chaining, since
            // ConnectActivityCompletionTo reads them through GetDecisionContinuation.
            if (activity is FlowDecision)
            {
                SetDecisionContinuation(activity, step, "True");
                SetDecisionContinuation(activity, step, "False");
            }

            foreach (var branch in step.Branches.Where(branch => branch.Steps.Count > 0))
            {
                // The recursive call also chains the branch's own steps; an empty result, such as
                // when every branch step is unregistered, adds no connection.
                var branchStart = BuildFlowchartActivities(branch.Steps, activities, connections).FirstOrDefault();
                if (branchStart == null)
                    continue;

                // The source port is the branch outcome (for a decision "True" or "False"), so
                // IsMainPathOutcome treats this link as a branch when loading.
                connections.Add(new Connection(
                    new Endpoint { Activity = activity, Port = branch.GetEffectiveOutcome() },
                    new Endpoint { Activity = branchStart, Port = "Done" }));
            }
        }

        // Example: steps A, D (decision), B give A Done→D, then D is joined to B through
        // ConnectActivityCompletionTo, which follows each D outcome to its path end.
        for (var index = 0; index < orderedActivities.Count - 1; index++)
        {
            ConnectActivityCompletionTo(orderedActivities[index], orderedActivities[index + 1], connections);
        }

        return orderedActivities;
    }

    /// <summary>
    /// A decision has no plain Done link; instead the next activity is recorded as its join and
    /// each outcome path is wired to it. Other activities get a single Done connection.
    /// </summary>
    private static void ConnectActivityCompletionTo(
        IActivity source,
        IActivity target,
        List<Connection> connections)
    {
        if (source is FlowDecision)
        {
            source.CustomProperties[DecisionContinuationTargetProperty] = target.Id!;
            ConnectDecisionOutcomeCompletionTo(source, target, "True", connections);
            ConnectDecisionOutcomeCompletionTo(source, target, "False", connections);
            return;
        }

        AddConnection(source, "Done", target, connections);
    }

    /// <summary>
    /// When the outcome's continuation flag is false the branch path ends without reaching target.
    /// With no branch for the outcome, the outcome port links straight to target; otherwise the end
    /// of the branch path is found and linked.
    /// </summary>
    private static void ConnectDecisionOutcomeCompletionTo(
        IActivity decision,
        IActivity target,
        string outcome,
        List<Connection> connections)
    {
        if (!GetDecisionContinuation(decision, outcome))
        {
            return;
        }

        // Finds the first activity on this outcome, which BuildFlowchartActivities connected when
        // it built the branch.
        var firstOutcomeTarget = connections.FirstOrDefault(connection =>
                connection.Source.Activity?.Id == decision.Id &&
                connection.Source.Port.Equals(outcome, StringComparison.OrdinalIgnoreCase))
            ?.Target.Activity;

        if (firstOutcomeTarget is null)
        {
            AddConnection(decision, outcome, target, connections);
            return;
        }

        // A new visited set per outcome keeps the True walk from blocking activities the False
        // walk must also reach.
        ConnectPathCompletionTo(firstOutcomeTarget, target, connections, new HashSet<string>());
    }

    /// <summary>
    /// A decision with no branch for the outcome continues by default, so a missing branch still
    /// flows into the next step.
    /// </summary>
    private static void SetDecisionContinuation(IActivity decision, DesignerStep step, string outcome)
    {
        var branch = step.Branches.FirstOrDefault(candidate =>
            candidate.Outcome.Equals(outcome, StringComparison.OrdinalIgnoreCase));
        decision.CustomProperties[GetDecisionContinuationProperty(outcome)] = branch?.ContinueAfterDecision ?? true;
    }

    /// <summary>
    /// Reads the flag stored by SetDecisionContinuation: a bool while building, a JsonElement after
    /// deserialization, or a string. A missing or unreadable value means true.
    /// </summary>
    private static bool GetDecisionContinuation(IActivity decision, string outcome)
    {
        if (!decision.CustomProperties.TryGetValue(GetDecisionContinuationProperty(outcome), out var value))
        {
            return true;
        }

        return value switch
        {
            bool boolValue => boolValue,
            JsonElement { ValueKind: JsonValueKind.True } => true,
            JsonElement { ValueKind: JsonValueKind.False } => false,
            JsonElement jsonValue when jsonValue.ValueKind == JsonValueKind.String
                && bool.TryParse(jsonValue.GetString(), out var parsed) => parsed,
            string stringValue when bool.TryParse(stringValue, out var parsed) => parsed,
            _ => true
        };
    }

    /// <summary>
    /// Any outcome other than "False", compared case-insensitively, maps to the True key; for
    /// example "Done" reads the True flag.
    /// </summary>
    private static string GetDecisionContinuationProperty(string outcome)
    {
        return outcome.Equals("False", StringComparison.OrdinalIgnoreCase)
            ? DecisionFalseContinuationProperty
            : DecisionTrueContinuationProperty;
    }

    /// <summary>
    /// Follows main-path connections (blank or "Done" ports) from source until an activity with no
    /// outgoing main connection, then adds a Done link to target. A nested decision delegates to
    /// its two outcome paths, and the visited set of activity ids ends the walk on a cycle.
    /// </summary>
    private static void ConnectPathCompletionTo(
        IActivity source,
        IActivity target,
        List<Connection> connections,
        HashSet<string> visited)
    {
        if (!visited.Add(source.Id))
        {
            return;
        }

        if (source is FlowDecision)
        {
            ConnectDecisionOutcomeCompletionTo(source, target, "True", connections);
            ConnectDecisionOutcomeCompletionTo(source, target, "False", connections);
            return;
        }

        // Branch ports are ignored here; only main-path links are followed.
        var nextActivity = connections.FirstOrDefault(connection =>
                connection.Source.Activity?.Id == source.Id &&
                IsMainPathOutcome(connection.Source.Port))
            ?.Target.Activity;

        if (nextActivity is null)
        {
            AddConnection(source, "Done", target, connections);
            return;
        }

        ConnectPathCompletionTo(nextActivity, target, connections, visited);
    }

    /// <summary>
    /// Skips a connection that already exists with the same source id, target id and
    /// case-insensitive port, since several path walks can arrive at the same end activity.
    /// </summary>
    private static void AddConnection(
        IActivity source,
        string outcome,
        IActivity target,
        List<Connection> connections)
    {
        if (connections.Any(connection =>
                connection.Source.Activity?.Id == source.Id &&
                connection.Target.Activity?.Id == target.Id &&
                connection.Source.Port.Equals(outcome, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        // Every target endpoint uses the "Done" port, matching the branch links built in
        // BuildFlowchartActivities.
        connections.Add(new Connection(
            new Endpoint { Activity = source, Port = outcome },
            new Endpoint { Activity = target, Port = "Done" }));
    }

    /// <summary>
    /// Ensures all scripts from the model service are registered as activity descriptors.
    /// Called before palette queries so scripts appear in the palette.
    /// </summary>
    public async Task EnsureScriptDescriptorsAsync()
    {
        if (_scriptService == null) return;

        IEnumerable<Script> scripts;
        // A failure while loading scripts leaves the registry as it was and returns normally.
        try { scripts = await _scriptService.GetAll(); }
        catch { return; }

        foreach (var script in scripts)
        {
            // Scripts without a path are skipped because the path is the basis of the type name
            // and of ScriptFullPath.
            if (string.IsNullOrEmpty(script.FullPath))
                continue;

            var descriptor = BuildScriptDescriptor(script);
            _activityRegistry.Register(descriptor);
        }
    }

    /// <summary>
    /// Creates two fixed inputs shared by all scripts, then one synthetic input per named script
    /// parameter, and stamps the custom properties that BuildActivity uses to recognize script
    /// descriptors.
    /// </summary>
    private ActivityDescriptor BuildScriptDescriptor(Script script)
    {
        var scriptPath = script.FullPath;
        // Falls back to the file name without extension when the script has no name.
        var displayName = script.Name ?? Path.GetFileNameWithoutExtension(scriptPath);
        var typeName = ScriptTypeNameFor(scriptPath);
        var descriptorInputs = new List<InputDescriptor>();

        // Wrapped, so its value is an Input<bool>; the setter casts directly and needs the caller
        // to supply that type.
        descriptorInputs.Add(new InputDescriptor
        {
            Name = "FailOnScriptError",
            DisplayName = "Fail On Script Error",
            Description = "Fault the workflow when the script ends with a failed, error, or timed-out status.",
            Type = typeof(bool),
            IsWrapped = true,
            IsSynthetic = false,
            IsBrowsable = true,
            DefaultValue = true,
            ValueGetter = a => ((ScriptActivity)a).FailOnScriptError,
            ValueSetter = (a, v) => ((ScriptActivity)a).FailOnScriptError = (Input<bool>)v
        });

        // Not wrapped; the setter accepts a bool, or any value whose text parses as a boolean, and
        // anything else becomes false.
        descriptorInputs.Add(new InputDescriptor
        {
            Name = "DeconstructHashtableOutput",
            DisplayName = "Deconstruct Hashtable Output",
            Description = "When true, hashtable output from the script is deconstructed into individual workflow outputs.",
            Type = typeof(bool),
            IsWrapped = false,
            IsSynthetic = false,
            IsBrowsable = true,
            DefaultValue = true,
            ValueGetter = a => ((ScriptActivity)a).DeconstructHashtableOutput,
            ValueSetter = (a, v) =>
            {
                var sa = (ScriptActivity)a;
                sa.DeconstructHashtableOutput = v switch
                {
                    bool boolValue => boolValue,
                    _ => bool.TryParse(v?.ToString(), out var parsedValue) && parsedValue
                };
            }
        });

        // inputs is the same list instance as descriptorInputs, so the fixed inputs come first and
        // parameter inputs are appended after them.
        var inputs = descriptorInputs;
        if (script.ScriptParameters != null)
        {
            // Order starts at 1 and only advances for parameters that have a name.
            int order = 1;
            foreach (var param in script.ScriptParameters)
            {
                if (string.IsNullOrEmpty(param.Name)) continue;
                var pName = param.Name!;
                // The derived input name is the key the getter and setter use in
                // SyntheticProperties, and each iteration's lambdas capture their own inputName.
                var inputName = pName.ToInputName();
                inputs.Add(new InputDescriptor
                {
                    Name = inputName,
                    DisplayName = param.DisplayName ?? pName,
                    Description = param.HelpText,
                    Type = ResolveParameterType(param),
                    UIHint = GetUIHint(param),
                    IsWrapped = true,
                    IsSynthetic = true,
                    AutoEvaluate = true,
                    IsBrowsable = true,
                    DefaultValue = param.DefaultValue,
                    Order = order++,
                    ValueGetter = a => a.SyntheticProperties.TryGetValue(inputName, out var value) ? value : null,
                    ValueSetter = (a, v) => a.SyntheticProperties[inputName] = v,
                });
            }
        }

        // The "RootType" and "ScriptFullPath" custom properties are what BuildActivity and
        // BuildTypeDescriptorLookup check to treat this descriptor as a script.
        return new ActivityDescriptor
        {
            TypeName = typeName,
            Namespace = "PSU.Scripts",
            Version = 1,
            Name = displayName,
            DisplayName = displayName,
            Description = script.Description,
            Category = "Scripts",
            Kind = ActivityKind.Action,
            IsBrowsable = true,
            Inputs = inputs,
            CustomProperties =
            {
                ["RootType"] = "ScriptActivity",
                ["ScriptFullPath"] = scriptPath
            },
            Constructor = context =>
            {
                // Used when Elsa constructs the activity from this descriptor; the path comes from
                // the closure, and RestoreLegacyInputs gets the same inputs list as the
                // descriptor.
                var instance = (ScriptActivity)_activityFactory.Create(typeof(ScriptActivity), context);
                instance.ScriptFullPath = scriptPath;
                ScriptParameterInputNames.RestoreLegacyInputs(instance, inputs);
                return new ActivityConstructionResult(instance);
            }
        };
    }

    /// <summary>
    /// Example: "Folder\\Sub/Job.ps1" becomes "PSU.Script.Folder.Sub.Job.ps1", and "/Job.ps1"
    /// becomes "PSU.Script.Job.ps1".
    /// </summary>
    private static string ScriptTypeNameFor(string fullPath)
    {
        // Strip leading separators and replace path separators with '.'
        var normalized = fullPath.Replace('\\', '.').Replace('/', '.').TrimStart('.');
        return ScriptTypePrefix + normalized;
    }

    /// <summary>
    /// Returns null when the step's type is not registered, or when its descriptor has neither the
    /// script markers nor a CLR "Type" custom property.
    /// </summary>
    private IActivity? BuildActivity(DesignerStep step)
    {
        var descriptor = _activityRegistry.Find(step.TypeName);
        if (descriptor == null)
            return null;

        // Script activities — create ScriptActivity with script parameters
        if (descriptor.CustomProperties.TryGetValue("RootType", out var rootTypeVal)
            && rootTypeVal is string rootType && rootType == "ScriptActivity"
            && descriptor.CustomProperties.TryGetValue("ScriptFullPath", out var scriptPathVal)
            && scriptPathVal is string scriptPath)
        {
            // The Id uses the step GUID in "N" format, which ToDesignerStep parses back to keep
            // step identity. A present FailOnScriptError that does not parse becomes false and an
            // absent one true, while DeconstructHashtableOutput is true when absent or unparsable.
            var scriptActivity = new ScriptActivity
            {
                Type = descriptor.TypeName,
                Id = step.Id.ToString("N"),
                Name = string.IsNullOrWhiteSpace(step.DisplayName) ? descriptor.DisplayName : step.DisplayName,
                ScriptFullPath = scriptPath,
                FailOnScriptError = step.InputValues.TryGetValue("FailOnScriptError", out var failOnScriptError)
                    ? new Elsa.Workflows.Models.Input<bool>(bool.TryParse(failOnScriptError, out var parsedFailOnScriptError) && parsedFailOnScriptError)
                    : new Elsa.Workflows.Models.Input<bool>(true),
                DeconstructHashtableOutput = step.InputValues.TryGetValue("DeconstructHashtableOutput", out var deconstructOutput)
                    ? bool.TryParse(deconstructOutput, out var parsedDeconstructOutput)
                        ? parsedDeconstructOutput
                        : true
                    : true
            };

            // Only parameter inputs are read here; ToStepInputName gives the key the designer used
            // for the value.
            foreach (var inputDesc in descriptor.Inputs.Where(i => i.IsSynthetic))
            {
                var rawName = ScriptParameterInputNames.ToStepInputName(inputDesc);
                if (step.InputValues.TryGetValue(rawName, out var rawVal) && rawVal != null)
                {
                    step.InputModes.TryGetValue(rawName, out var mode);
                    Input<object?> input;
                    // In PowerShell mode the raw text becomes a PowerShell expression, evaluated
                    // later; otherwise it is converted to the descriptor's type as a literal.
                    if (mode == "PowerShell")
                    {
                        input = new Input<object?>(new Elsa.Expressions.Models.Expression { Type = "PowerShell", Value = rawVal });
                    }
                    else
                    {
                        input = new Input<object?>(ConvertValue(rawVal, inputDesc.Type));
                    }

                    // Write synthetic property
                    scriptActivity.SyntheticProperties[inputDesc.Name] = input;
                    // The same Input instance is stored under the synthetic input name and under
                    // the derived parameter name in ScriptInputs.
                    var parameterName = inputDesc.Name.ToParameterName();
                    scriptActivity.ScriptInputs[parameterName] = input;
                }
            }

            return scriptActivity;
        }

        // Built-in Elsa activity types
        if (descriptor.CustomProperties.TryGetValue("Type", out var typeObj) && typeObj is Type activityType)
        {
            // Built by reflection from the CLR type in the descriptor; see CreateActivityInstance
            // for the fallback order.
            var activity = CreateActivityInstance(activityType);
            activity.Type = descriptor.TypeName;
            activity.Id = step.Id.ToString("N");
            if (!string.IsNullOrWhiteSpace(step.DisplayName))
                activity.Name = step.DisplayName;

            // Only browsable, serializable, non-synthetic inputs with a non-null value in the step
            // are applied.
            foreach (var inputDesc in descriptor.Inputs.Where(i => i.IsBrowsable == true && i.IsSerializable != false && !i.IsSynthetic))
            {
                if (step.InputValues.TryGetValue(inputDesc.Name, out var rawVal) && rawVal != null)
                {
                    step.InputModes.TryGetValue(inputDesc.Name, out var mode);
                    SetInputValue(activity, inputDesc, rawVal, mode);
                }
            }

            // Runs after inputs are set, so it can replace a Condition that was left empty or set
            // to a PowerShell "false".
            ApplyDefaultFlowDecisionCondition(activity, step);

            if (activity is Parallel parallel)
            {
                // Children are built recursively, unregistered ones are dropped, and each
                // remaining child is flagged to run asynchronously.
                parallel.Activities = step.ChildSteps
                    .Select(BuildActivity)
                    .Where(child => child != null)
                    .Cast<IActivity>()
                    .ToList();
                MarkParallelChildrenAsAsynchronous(parallel.Activities);
            }

            return activity;
        }

        return null;
    }

    /// <summary>
    /// Gives a decision with no usable condition a PowerShell condition taking the first output
    /// item of the previous activity.
    /// </summary>
    private static void ApplyDefaultFlowDecisionCondition(IActivity activity, DesignerStep step)
    {
        if (activity is not FlowDecision flowDecision || !IsFlowDecisionConditionUnconfigured(step))
        {
            return;
        }

        flowDecision.Condition = new Input<bool>(new Expression
        {
            Type = "PowerShell",
            Value = "$PreviousActivity.Output | Select-Object -First 1"
        });
    }

    /// <summary>
    /// Example: Condition "false" with mode "PowerShell" counts as unconfigured and gets the
    /// default; the same text in literal mode is kept as configured.
    /// </summary>
    private static bool IsFlowDecisionConditionUnconfigured(DesignerStep step)
    {
        if (!step.InputValues.TryGetValue(FlowDecisionConditionInput, out var rawValue) ||
            string.IsNullOrWhiteSpace(rawValue))
        {
            return true;
        }

        step.InputModes.TryGetValue(FlowDecisionConditionInput, out var mode);
        return mode == "PowerShell" && rawValue.Equals(bool.FalseString, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A switch parameter maps to bool; any other type name is resolved by reflection, and when
    /// that fails the parameter's DisplayType picks a type, with string as the last fallback.
    /// </summary>
    private static Type ResolveParameterType(ScriptParameter parameter)
    {
        if (!string.IsNullOrWhiteSpace(parameter.Type))
        {
            if (parameter.Type == typeof(System.Management.Automation.SwitchParameter).FullName)
            {
                return typeof(bool);
            }

            var type = ResolveType(parameter.Type);
            if (type != null)
            {
                return type;
            }
        }

        return parameter.DisplayType switch
        {
            ParameterType.Boolean => typeof(bool),
            ParameterType.Integer => typeof(int),
            ParameterType.Date => typeof(DateTime),
            ParameterType.DateOnly => typeof(DateOnly),
            ParameterType.TimeOnly => typeof(TimeOnly),
            _ => typeof(string)
        };
    }

    /// <summary>
    /// Tries Type.GetType first, then each loaded assembly in turn, returning the first match or
    /// null.
    /// </summary>
    private static Type? ResolveType(string typeName)
    {
        var type = Type.GetType(typeName, throwOnError: false);
        if (type != null)
        {
            return type;
        }

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = assembly.GetType(typeName, throwOnError: false);
            if (type != null)
            {
                return type;
            }
        }

        return null;
    }

    private static string? GetUIHint(ScriptParameter parameter) =>
        parameter.DisplayType == ParameterType.Boolean ? "checkbox" : "singleline";

    /// <summary>
    /// Only activities deriving from Elsa's Activity class have the flag set; other IActivity
    /// implementations are left unchanged.
    /// </summary>
    private static void MarkParallelChildrenAsAsynchronous(IEnumerable<IActivity> activities)
    {
        foreach (var activity in activities.OfType<Elsa.Workflows.Activity>())
        {
            activity.RunAsynchronously = true;
        }
    }

    /// <summary>
    /// Starts at the flowchart's Start, or the first activity with no incoming connection.
    /// Connections lacking either endpoint are dropped, and lookups are keyed by activity Id
    /// case-insensitively. ToDictionary throws on duplicate Ids, which LoadDesignerSteps turns into
    /// an empty result.
    /// </summary>
    private static List<DesignerStep> LoadFlowchartSteps(Flowchart flowchart, IReadOnlyDictionary<string, ActivityDescriptor> typeToDescriptor)
    {
        var start = flowchart.Start ?? FindImplicitStart(flowchart);
        if (start == null)
            return new List<DesignerStep>();

        var activitiesById = flowchart.Activities
            .Where(activity => !string.IsNullOrWhiteSpace(activity.Id))
            .ToDictionary(activity => activity.Id!, activity => activity, StringComparer.OrdinalIgnoreCase);
        var connectionsBySource = flowchart.Connections
            .Where(connection => connection.Source.Activity != null && connection.Target.Activity != null)
            .GroupBy(connection => connection.Source.Activity!.Id!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);

        return LoadFlowchartPath(start, connectionsBySource, activitiesById, typeToDescriptor, new HashSet<string>(), new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns null when every activity is the target of some connection, which makes the load
    /// produce no steps.
    /// </summary>
    private static IActivity? FindImplicitStart(Flowchart flowchart)
    {
        var targetActivityIds = flowchart.Connections
            .Select(connection => connection.Target.Activity?.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return flowchart.Activities.FirstOrDefault(activity =>
            !targetActivityIds.Contains(activity.Id!));
    }

    /// <summary>
    /// Walks one path, turning each activity into a step. Non-main connections become branches
    /// loaded recursively and bounded by the decision's join, and a decision then resumes at that
    /// join. Other activities follow their first main-path connection.
    /// </summary>
    private static List<DesignerStep> LoadFlowchartPath(
        IActivity start,
        IReadOnlyDictionary<string, List<Connection>> connectionsBySource,
        IReadOnlyDictionary<string, IActivity> activitiesById,
        IReadOnlyDictionary<string, ActivityDescriptor> typeToDescriptor,
        HashSet<string> visited,
        IReadOnlySet<string> stopActivityIds)
    {
        var steps = new List<DesignerStep>();
        var current = start;

        // Stops at a null activity, at any stop id (such as an enclosing decision's join), or on
        // revisiting an activity, which ends cycles.
        while (current != null && !stopActivityIds.Contains(current.Id!) && visited.Add(current.Id!))
        {
            var step = ToDesignerStep(current, typeToDescriptor);
            steps.Add(step);

            if (!connectionsBySource.TryGetValue(current.Id!, out var connections))
            {
                connections = new List<Connection>();
            }

            var decisionJoin = current is FlowDecision
                ? FindDecisionJoin(current, connectionsBySource, activitiesById)
                : null;
            IReadOnlySet<string> branchStopActivityIds = decisionJoin == null
                ? stopActivityIds
                : stopActivityIds.Concat([decisionJoin.Id!]).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var connection in connections.Where(connection => !IsMainPathOutcome(connection.Source.Port)))
            {
                var branchTarget = ResolveTargetActivity(connection, activitiesById);
                if (branchTarget == null)
                    continue;

                step.Branches.Add(new DesignerBranch
                {
                    Outcome = NormalizeLoadedOutcome(connection.Source.Port),
                    Steps = LoadFlowchartPath(branchTarget, connectionsBySource, activitiesById, typeToDescriptor, new HashSet<string>(visited), branchStopActivityIds),
                    ContinueAfterDecision = GetDecisionContinuation(current, connection.Source.Port)
                });
            }

            // A decision always comes back with both True and False branches, empty ones added for
            // missing outcomes, so the designer can show both.
            if (current is FlowDecision)
            {
                if (!step.Branches.Any(b => b.Outcome.Equals("True", StringComparison.OrdinalIgnoreCase)))
                    step.Branches.Add(new DesignerBranch { Outcome = "True", ContinueAfterDecision = GetDecisionContinuation(current, "True") });
                if (!step.Branches.Any(b => b.Outcome.Equals("False", StringComparison.OrdinalIgnoreCase)))
                    step.Branches.Add(new DesignerBranch { Outcome = "False", ContinueAfterDecision = GetDecisionContinuation(current, "False") });
            }

            // A decision's own main-path connections are not followed; the walk jumps to the join,
            // and ends when none is found.
            if (current is FlowDecision)
            {
                current = decisionJoin;
                continue;
            }

            var mainConnection = connections.FirstOrDefault(connection => IsMainPathOutcome(connection.Source.Port));
            current = ResolveTargetActivity(mainConnection, activitiesById);
        }

        return steps;
    }

    /// <summary>
    /// Uses the saved continuation target when it names a known activity. Otherwise it returns the
    /// first activity, in depth-first order from the True start, that is also reachable from the
    /// False start. It returns null when either outcome has no connection.
    /// </summary>
    private static IActivity? FindDecisionJoin(
        IActivity decision,
        IReadOnlyDictionary<string, List<Connection>> connectionsBySource,
        IReadOnlyDictionary<string, IActivity> activitiesById)
    {
        if (decision.CustomProperties.TryGetValue(DecisionContinuationTargetProperty, out var savedTarget))
        {
            var savedTargetId = savedTarget switch
            {
                string stringValue => stringValue,
                JsonElement { ValueKind: JsonValueKind.String } jsonValue => jsonValue.GetString(),
                _ => null
            };

            if (!string.IsNullOrWhiteSpace(savedTargetId) &&
                activitiesById.TryGetValue(savedTargetId, out var savedJoin))
            {
                return savedJoin;
            }
        }

        if (!connectionsBySource.TryGetValue(decision.Id!, out var connections))
        {
            return null;
        }

        var trueStart = ResolveTargetActivity(connections.FirstOrDefault(connection => connection.Source.Port.Equals("True", StringComparison.OrdinalIgnoreCase)), activitiesById);
        var falseStart = ResolveTargetActivity(connections.FirstOrDefault(connection => connection.Source.Port.Equals("False", StringComparison.OrdinalIgnoreCase)), activitiesById);
        if (trueStart == null || falseStart == null)
        {
            return null;
        }

        var trueReachable = GetReachableActivities(trueStart, connectionsBySource, activitiesById);
        var falseReachableIds = GetReachableActivities(falseStart, connectionsBySource, activitiesById)
            .Select(activity => activity.Id!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: True→A→C and False→B→C give True reachable [A, C] and False reachable {B, C},
        // so C is the join.
        return trueReachable.FirstOrDefault(activity => falseReachableIds.Contains(activity.Id!));
    }

    private static List<IActivity> GetReachableActivities(
        IActivity start,
        IReadOnlyDictionary<string, List<Connection>> connectionsBySource,
        IReadOnlyDictionary<string, IActivity> activitiesById)
    {
        var reachable = new List<IActivity>();
        WalkReachable(start, connectionsBySource, activitiesById, reachable, new HashSet<string>());
        return reachable;
    }

    /// <summary>
    /// Depth-first preorder over every outgoing connection, including branch ports; the visited set
    /// stops cycles.
    /// </summary>
    private static void WalkReachable(
        IActivity activity,
        IReadOnlyDictionary<string, List<Connection>> connectionsBySource,
        IReadOnlyDictionary<string, IActivity> activitiesById,
        List<IActivity> reachable,
        HashSet<string> visited)
    {
        if (!visited.Add(activity.Id!))
        {
            return;
        }

        reachable.Add(activity);
        if (!connectionsBySource.TryGetValue(activity.Id!, out var connections))
        {
            return;
        }

        foreach (var connection in connections)
        {
            var target = ResolveTargetActivity(connection, activitiesById);
            if (target != null)
            {
                WalkReachable(target, connectionsBySource, activitiesById, reachable, visited);
            }
        }
    }

    /// <summary>
    /// Prefers the instance held in the flowchart's Activities with the same Id, and falls back to
    /// the instance on the connection itself.
    /// </summary>
    private static IActivity? ResolveTargetActivity(Connection? connection, IReadOnlyDictionary<string, IActivity> activitiesById)
    {
        var target = connection?.Target.Activity;
        if (target == null)
            return null;

        return !activitiesById.TryGetValue(target.Id!, out var resolved)
            ? target
            : resolved;
    }

    /// <summary>
    /// Inspects a runtime IActivity instance and produces a DesignerStep with its
    /// current input values extracted, so the designer can display editable fields.
    /// </summary>
    private static DesignerStep ToDesignerStep(IActivity activity, IReadOnlyDictionary<string, ActivityDescriptor> typeToDescriptor)
    {
        // Looks up the descriptor by the activity's Type string first, then by its CLR full name,
        // matching the keys built in BuildTypeDescriptorLookup.
        typeToDescriptor.TryGetValue(activity.Type, out var descriptor);

        descriptor ??= typeToDescriptor.GetValueOrDefault(activity.GetType().FullName ?? activity.GetType().Name);
        // A non-GUID Id gets a new GUID. Parallel always maps to ParallelTypeName, and other
        // activities use their Type when non-empty.
        var step = new DesignerStep
        {
            Id = Guid.TryParse(activity.Id, out var guid) ? guid : Guid.NewGuid(),
            TypeName = activity is Parallel ? ParallelTypeName : activity.Type.Length > 0 ? activity.Type : descriptor?.TypeName ?? activity.GetType().FullName ?? activity.GetType().Name,
            DisplayName = activity.Name ?? descriptor?.DisplayName ?? string.Empty
        };

        if (descriptor != null)
            ExtractInputValues(activity, descriptor, step);

        if (activity is Parallel parallel)
        {
            step.ChildSteps = parallel.Activities
                .Select(child => ToDesignerStep(child, typeToDescriptor))
                .ToList();
        }

        return step;
    }

    /// <summary>
    /// A blank port or "Done" (case-insensitive) is the main path; every other port is treated as a
    /// branch outcome.
    /// </summary>
    private static bool IsMainPathOutcome(string port)
    {
        return string.IsNullOrWhiteSpace(port) ||
               port.Equals("Done", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeLoadedOutcome(string? outcome)
    {
        // A blank loaded port becomes "Done".
        return string.IsNullOrWhiteSpace(outcome) ? "Done" : outcome!;
    }

    /// <summary>
    /// Sets an input on an activity using the descriptor's ValueSetter.
    /// Wraps value in Input&lt;T&gt; when the descriptor is marked wrapped.
    /// </summary>
    private static void SetInputValue(IActivity activity, InputDescriptor inputDesc, string rawValue, string? mode = null)
    {
        // Three cases: a wrapped input in PowerShell mode gets an Input holding a PowerShell
        // expression, a wrapped input gets an Input around the converted value, and an unwrapped
        // input gets the converted value directly. Any exception is swallowed, leaving that input
        // unset.
        try
        {
            object? value;
            if (inputDesc.IsWrapped && mode == "PowerShell")
            {
                var inputType = typeof(Input<>).MakeGenericType(inputDesc.Type);
                value = Activator.CreateInstance(inputType, new Elsa.Expressions.Models.Expression { Type = "PowerShell", Value = rawValue });
            }
            else if (inputDesc.IsWrapped)
            {
                var inputType = typeof(Input<>).MakeGenericType(inputDesc.Type);
                var converted = ConvertValue(rawValue, inputDesc.Type);
                // The converted value and null are passed to Input<T>'s two-argument constructor.
                value = Activator.CreateInstance(inputType, converted, null);
            }
            else
            {
                value = ConvertValue(rawValue, inputDesc.Type);
            }
            inputDesc.ValueSetter(activity, value!);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Extracts the effective value of each serializable input on the activity into the step's InputValues,
    /// so the designer can pre-populate editable fields for previously-saved workflows.
    /// </summary>
    private static void ExtractInputValues(IActivity activity, ActivityDescriptor descriptor, DesignerStep step)
    {
        // Uses ToStepInputName for the key, the same one BuildActivity reads, so values
        // round-trip. Synthetic inputs come from SyntheticProperties and others from the
        // descriptor getter. An Input yields its expression text, a Variable its name, and
        // anything else ToString. Failures skip only that input.
        foreach (var inputDesc in descriptor.Inputs.Where(i => i.IsBrowsable == true && i.IsSerializable != false))
        {
            var stepInputName = ScriptParameterInputNames.ToStepInputName(inputDesc);

            try
            {
                object? rawObj;
                if (inputDesc.IsSynthetic)
                {
                    activity.SyntheticProperties.TryGetValue(inputDesc.Name, out rawObj);
                }
                else
                {
                    rawObj = inputDesc.ValueGetter(activity);
                }

                if (rawObj == null)
                {
                    continue;
                }

                string? displayValue;
                if (rawObj is Input inputObj)
                {
                    // Skip the designer's implicit default for flow decision conditions
                    // so the editor still shows the placeholder hint.
                    if (activity is FlowDecision && inputDesc.Name == FlowDecisionConditionInput
                        && inputObj.Expression?.Type == "PowerShell"
                        && inputObj.Expression.Value?.ToString() == "$PreviousActivity.Output | Select-Object -First 1")
                    {
                        continue;
                    }

                    displayValue = inputObj.Expression?.Value?.ToString();

                    var mode = inputObj.Expression?.Type;
                    // Only non-literal modes are recorded; an absent mode means literal in
                    // BuildActivity and SetInputValue.
                    if (!string.IsNullOrEmpty(mode) && mode != "Literal")
                        step.InputModes[stepInputName] = mode;
                }
                else if (rawObj is Variable v)
                    displayValue = v.Name;
                else
                    displayValue = rawObj.ToString();

                // Empty values are left out of InputValues so the field shows as blank.
                if (!string.IsNullOrEmpty(displayValue))
                    step.InputValues[stepInputName] = displayValue;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Built-in activities are keyed by CLR full name, while script and AI prompt descriptors are
    /// keyed by their TypeName. TryAdd keeps the first descriptor for a key, and keys are
    /// case-sensitive.
    /// </summary>
    private Dictionary<string, ActivityDescriptor> BuildTypeDescriptorLookup()
    {
        var lookup = new Dictionary<string, ActivityDescriptor>(StringComparer.Ordinal);

        foreach (var descriptor in _activityRegistry.ListAll())
        {
            if (descriptor.CustomProperties.TryGetValue("Type", out var typeObj) && typeObj is Type type)
            {
                var key = type.FullName ?? type.Name;
                lookup.TryAdd(key, descriptor);
            }

            if (descriptor.CustomProperties.TryGetValue("RootType", out var rootTypeObj)
                && rootTypeObj is string rootType && rootType == "ScriptActivity")
            {
                lookup.TryAdd(descriptor.TypeName, descriptor);
            }

            if (descriptor.CustomProperties.TryGetValue("RootType", out var promptRootType)
                && promptRootType is string promptRootTypeValue
                && promptRootTypeValue == "AiPromptActivity")
            {
                lookup.TryAdd(descriptor.TypeName, descriptor);
            }
        }

        return lookup;
    }

    /// <summary>
    /// Prefers a public parameterless constructor. Next is the first public constructor whose
    /// parameters are all optional, called with their defaults. Last resort is an uninitialized
    /// object with no constructor run and fields left at their defaults.
    /// </summary>
    private static IActivity CreateActivityInstance(Type activityType)
    {
        var parameterlessConstructor = activityType.GetConstructor(
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);

        if (parameterlessConstructor != null)
        {
            return (IActivity)parameterlessConstructor.Invoke(null);
        }

        var constructor = activityType.GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .FirstOrDefault(c => c.GetParameters().All(p => p.IsOptional));

        if (constructor != null)
        {
            var parameters = constructor.GetParameters()
                .Select(p => p.DefaultValue)
                .ToArray();
            return (IActivity)constructor.Invoke(parameters);
        }

        return (IActivity)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(activityType);
    }

    /// <summary>
    /// Converts a raw string value to a strongly-typed value for descriptor-driven inputs.
    /// </summary>
    private static object? ConvertValue(string raw, Type targetType)
    {
        // Nullable targets are converted as their underlying type, so int? behaves like int.
        var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

        if (underlying == typeof(string))
            return raw;

        if (underlying == typeof(object))
            return raw;

        if (underlying == typeof(Variable))
            return new Variable(raw);

        // Unparsable input falls back instead of failing: false for bool, zero for numbers and
        // TimeSpan, default for DateOnly and TimeOnly, Guid.Empty for Guid; for example "abc" as
        // int gives 0.
        if (underlying == typeof(bool))
            return bool.TryParse(raw, out var b) && b;

        if (underlying == typeof(int))
            return int.TryParse(raw, out var i) ? i : 0;

        if (underlying == typeof(long))
            return long.TryParse(raw, out var l) ? l : 0L;

        if (underlying == typeof(double))
            return double.TryParse(raw, out var d) ? d : 0.0;

        if (underlying == typeof(float))
            return float.TryParse(raw, out var f) ? f : 0f;

        if (underlying == typeof(decimal))
            return decimal.TryParse(raw, out var dec) ? dec : 0m;

        if (underlying == typeof(TimeSpan))
            return TimeSpan.TryParse(raw, out var ts) ? ts : TimeSpan.Zero;

        if (underlying == typeof(DateOnly))
            return DateOnly.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var dateOnly) ? dateOnly : default;

        if (underlying == typeof(TimeOnly))
            return TimeOnly.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var timeOnly) ? timeOnly : default;

        if (underlying == typeof(Guid))
            return Guid.TryParse(raw, out var g) ? g : Guid.Empty;

        // try deserializing from JSON
        try { return JsonSerializer.Deserialize(raw, targetType); }
        catch { return null; }
    }
}
