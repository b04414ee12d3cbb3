using System.Globalization;
using System.Management.Automation;
using System.Text;
using Elsa.Workflows;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Workflows.Activities;

namespace PowerShellUniversal.Workflows;

/// <summary>
/// The activity tools of New-PSUWorkflowActivity and New-PSUWorkflow -Definition, over the
/// designer's activity registry: an activity type's parameters (a script's activity when a script
/// path is given), a workflow definition built from an activity tree the way the designer builds
/// one from its steps (a container's Activities are its child steps, a decision's True and False
/// its branches), and a definition rendered back as New-PSUWorkflowActivity calls.
/// </summary>
[Service(typeof(IWorkflowActivityService), ServiceLifetime.Transient, true)]
public class WorkflowActivityService : IWorkflowActivityService
{
    private const string ActivitiesProperty = "Activities";
    private readonly WorkflowDesignerService _designer;
    private readonly IActivityRegistry _registry;

    public WorkflowActivityService(WorkflowDesignerService designer, IActivityRegistry registry)
    {
        _designer = designer;
        _registry = registry;
    }

    [Permission("automation.workflows", "read")]
    public async ValueTask<Response<WorkflowActivityMetadata>> GetMetadata(WorkflowActivityMetadataRequest request)
    {
        await _designer.EnsureScriptDescriptorsAsync();
        var descriptor = string.IsNullOrWhiteSpace(request.ScriptFullPath)
            ? _registry.Find(request.Type) ?? _registry.ListAll().FirstOrDefault(m => string.Equals(m.Name, request.Type, StringComparison.OrdinalIgnoreCase) || string.Equals(m.DisplayName, request.Type, StringComparison.OrdinalIgnoreCase))
            : _registry.Find("PSU.Script." + request.ScriptFullPath.Replace('\\', '.').Replace('/', '.').TrimStart('.'));
        if (descriptor == null)
        {
            return new Response<WorkflowActivityMetadata>();
        }

        var parameters = descriptor.Inputs.Select(m => new WorkflowActivityParameterMetadata
        {
            Name = ScriptParameterInputNames.ToStepInputName(m),
            TypeName = m.Type.FullName,
            IsBrowsable = m.IsBrowsable == true,
            IsWrapped = m.IsWrapped,
            IsSynthetic = m.IsSynthetic
        }).ToList();
        var collections = descriptor.TypeName == WorkflowDesignerService.FlowDecisionTypeName ? new[] { "True", "False" } : descriptor.IsContainer ? new[] { ActivitiesProperty } : Array.Empty<string>();
        parameters.AddRange(collections.Select(m => new WorkflowActivityParameterMetadata { Name = m, TypeName = typeof(WorkflowActivityDefinition[]).FullName, IsActivityCollection = true }));
        return new Response<WorkflowActivityMetadata>(new WorkflowActivityMetadata { PreferredTypeName = descriptor.TypeName, Parameters = parameters });
    }

    [Permission("automation.workflows", "create")]
    public async ValueTask<Response<string>> BuildWorkflowDefinition(WorkflowActivityDefinitionBuildRequest request)
    {
        await _designer.EnsureScriptDescriptorsAsync();
        var root = request.Root ?? throw new ArgumentException("A root activity is required.");
        var steps = _registry.Find(root.Type)?.IsContainer == true && root.Type != WorkflowDesignerService.ParallelTypeName
            ? Children(root, ActivitiesProperty)
            : new List<DesignerStep> { ToStep(root) };
        return new Response<string>(_designer.BuildDefinitionJson(request.WorkflowName, steps));
    }

    [Permission("automation.workflows", "read")]
    public ValueTask<Response<string>> RenderWorkflowDefinition(StringRequest definition)
    {
        var text = new StringBuilder();
        foreach (var step in _designer.LoadDesignerSteps(definition.Value))
        {
            var parameters = string.Join("; ", step.InputValues.Select(m => $"'{m.Key}' = '{m.Value?.Replace("'", "''")}'"));
            text.AppendLine($"New-PSUWorkflowActivity -Type '{step.TypeName}' -Name '{step.DisplayName?.Replace("'", "''")}'" + (parameters.Length > 0 ? $" -Parameters @{{ {parameters} }}" : string.Empty));
        }

        return ValueTask.FromResult(new Response<string>(text.ToString()));
    }

    private static List<DesignerStep> Children(WorkflowActivityDefinition activity, string property) =>
        (activity.Properties?.FirstOrDefault(m => m.Name == property)?.Activities ?? new List<WorkflowActivityDefinition>()).Select(ToStep).ToList();

    private static DesignerStep ToStep(WorkflowActivityDefinition activity)
    {
        var step = new DesignerStep { TypeName = activity.Type, DisplayName = activity.Name ?? string.Empty };
        if (Guid.TryParse(activity.Id, out var id))
        {
            step.Id = id;
        }

        foreach (var property in activity.Properties ?? new List<WorkflowActivityPropertyValue>())
        {
            if (property.Activities != null || (property.ExpressionValue ?? property.SerializedValue) == null)
            {
                continue;
            }

            var expression = property.ExpressionValue != null;
            step.InputValues[property.Name] = expression ? property.ExpressionValue : Convert.ToString(PSSerializer.Deserialize(property.SerializedValue), CultureInfo.InvariantCulture);
            if (expression)
            {
                step.InputModes[property.Name] = property.ExpressionType;
            }
        }

        step.ChildSteps.AddRange(Children(activity, ActivitiesProperty));
        if (activity.Type == WorkflowDesignerService.FlowDecisionTypeName)
        {
            step.Branches.Add(new DesignerBranch { Outcome = "True", Steps = Children(activity, "True"), ContinueAfterDecision = activity.TrueContinueAfterDecision });
            step.Branches.Add(new DesignerBranch { Outcome = "False", Steps = Children(activity, "False"), ContinueAfterDecision = activity.FalseContinueAfterDecision });
        }

        return step;
    }
}
