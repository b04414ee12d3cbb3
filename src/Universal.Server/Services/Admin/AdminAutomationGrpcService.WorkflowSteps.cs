/*
 * Converts automation workflows between stored models and gRPC messages. ProjectWorkflowAsync
 * builds the outgoing Workflow with permission flags, parameters and a content revision, and can
 * add designer steps that MapWorkflowStep maps recursively. ReadWorkflowStep goes the other way:
 * it checks an incoming step tree against the activity descriptors in the options and passes one
 * id set through the recursion, so ids must be unique across the whole tree. WorkflowRevision
 * hashes a JSON projection of the workflow, so a change to any projected field changes the
 * revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using System.Security.Cryptography;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService : AutomationService.AutomationServiceBase
{
private async Task<Workflow> ProjectWorkflowAsync(PowerShellUniversal.Models.Workflows.Workflow item, ServerCallContext context, bool includeSteps)
{
    // Update and delete need the workflow to be writable and the console to allow edits, while
    // execute and the job and schedule read flags depend only on the caller's permissions.
    var editable = !item.ReadOnly && await AdminConsoleEditability.CanEditAsync(
        configurationService, gitSyncService, gitSettingsService, nodeNameService, database);
    var result = new Workflow
    {
        Resource = new() { Id = item.Id.ToString(), Name = item.Name },
        Description = item.Description ?? "",
        ReadOnly = item.ReadOnly,
        SourceModule = item.SourceModule ?? "",
        Module = item.Module ?? "",
        Version = new() { Revision = WorkflowRevision(item) },
        CanUpdate = editable && await WorkflowAuthorizedAsync("update", context),
        CanDelete = editable && await WorkflowAuthorizedAsync("delete", context),
        CanExecute = await WorkflowAuthorizedAsync("execute", context),
        CanReadJobs = await permissionHandler.IsAuthorized(context.GetHttpContext().User, "automation.jobs/read", null),
        CanReadSchedules = await ScheduleAuthorizedAsync(context.GetHttpContext().User, "read", null),
    };
    // A null parameter list gives no parameters, and null text becomes "" because protobuf string
    // fields do not accept null.
    result.Parameters.Add((item.WorkflowParameters ?? []).Select(value => new WorkflowInputParameter
    {
        Id = value.Id.ToString(),
        Name = value.Name,
        DefaultValue = value.DefaultValue ?? "",
        Required = value.Required,
        HelpText = value.HelpText ?? "",
    }));
    // Without steps the raw Definition is left out as well.
    if (!includeSteps) return result;
    result.Definition = item.Definition;
    if (string.IsNullOrWhiteSpace(item.Definition)) return result;
    // The definition is deserialized only to check its root: a Sequence or Flowchart root gives
    // the activity count, and any other root is rejected.
    var model = context.GetHttpContext().RequestServices.GetRequiredService<Elsa.Workflows.IActivitySerializer>()
        .Deserialize<Elsa.Workflows.Management.Models.WorkflowDefinitionModel>(item.Definition);
    var activityCount = model.Root is Elsa.Workflows.Activities.Sequence sequence ? sequence.Activities.Count :
        model.Root is Elsa.Workflows.Activities.Flowchart.Activities.Flowchart flowchart ? flowchart.Activities.Count :
        throw new RpcException(new Status(StatusCode.FailedPrecondition, "WorkflowInvalidDefinition"));
    await WorkflowDesigner(context).GetPaletteActivitiesAsync();
    var steps = WorkflowDesigner(context).LoadDesignerSteps(item.Definition);
    // A root with activities that produces no designer steps cannot be shown in the designer, so
    // it is rejected. An empty root returns an empty step list.
    if (steps.Count == 0 && activityCount > 0)
    {
        throw new RpcException(new Status(StatusCode.FailedPrecondition, "WorkflowInvalidDefinition"));
    }
    result.Steps.Add(steps.Select(MapWorkflowStep));
    return result;
}

/// <summary>
/// Child steps and branch steps reuse this method, so nesting of any depth is kept.
/// </summary>
private static WorkflowDesignerStep MapWorkflowStep(PowerShellUniversal.Workflows.DesignerStep step)
{
    var result = new WorkflowDesignerStep
    {
        Id = step.Id.ToString(),
        TypeName = step.TypeName,
        DisplayName = step.DisplayName,
    };
    result.InputValues.Add(step.InputValues);
    result.InputModes.Add(step.InputModes);
    result.ChildSteps.Add(step.ChildSteps.Select(MapWorkflowStep));
    result.Branches.Add(step.Branches.Select(branch =>
    {
        var value = new WorkflowDesignerBranch
        {
            Id = branch.Id.ToString(),
            Outcome = branch.Outcome,
            ContinueAfterDecision = branch.ContinueAfterDecision,
        };
        value.Steps.Add(branch.Steps.Select(MapWorkflowStep));
        return value;
    }));
    return result;
}

private static PowerShellUniversal.Workflows.DesignerStep ReadWorkflowStep(
    WorkflowDesignerStep input,
    WorkflowDesignerOptions options,
    HashSet<Guid> ids,
    int depth)
{
    // The root is called at depth 0, so levels 0 to 16 are allowed. The 500 limit is checked
    // before this step's id is added. Branch ids go into the same set, so they count toward the
    // limit, and any id repeated anywhere in the tree fails here.
    if (depth > 16 || ids.Count >= 500 || !Guid.TryParse(input.Id, out var id) || !ids.Add(id))
    {
        throw AdminGrpc.Invalid("WorkflowInvalidDefinition");
    }
    // An unknown TypeName is rejected before any input is checked.
    var descriptor = options.Activities.FirstOrDefault(item => item.TypeName == input.TypeName)
        ?? throw AdminGrpc.Invalid("WorkflowActivityUnavailable");
    // Every key in InputValues or InputModes must name one of the descriptor's inputs, and only
    // the modes Literal and PowerShell are accepted.
    if (input.InputValues.Keys.Concat(input.InputModes.Keys).Any(name => !descriptor.Inputs.Any(item => item.Name == name)) ||
        input.InputModes.Values.Any(mode => mode is not ("Literal" or "PowerShell")))
    {
        throw AdminGrpc.Invalid("WorkflowInvalidInputs");
    }
    foreach (var inputDescriptor in descriptor.Inputs)
    {
        // PowerShell mode is allowed only on synthetic inputs and on the Condition input of
        // Elsa.FlowDecision.
        var powerShell = input.InputModes.TryGetValue(inputDescriptor.Name, out var mode) && mode is "PowerShell";
        if (powerShell && !inputDescriptor.Synthetic &&
            !(input.TypeName == "Elsa.FlowDecision" && inputDescriptor.Name == "Condition"))
        {
            throw AdminGrpc.Invalid("WorkflowInvalidInputs");
        }
        // Blank literals and PowerShell inputs are not type-checked. Only bool, int and long
        // inputs are parsed: for an Int32 input "12" passes and "1.5" fails, and bool accepts
        // "true" or "False".
        if (powerShell || !input.InputValues.TryGetValue(inputDescriptor.Name, out var literal) || string.IsNullOrWhiteSpace(literal)) continue;
        if ((inputDescriptor.Type == typeof(bool).FullName && !bool.TryParse(literal, out _)) ||
            (inputDescriptor.Type == typeof(int).FullName && !int.TryParse(literal, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)) ||
            (inputDescriptor.Type == typeof(long).FullName && !long.TryParse(literal, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)))
        {
            throw AdminGrpc.Invalid("WorkflowInvalidInputs");
        }
    }
    var branched = input.TypeName == "Elsa.FlowDecision";
    // A FlowDecision needs exactly two branches whose outcomes are True and False in either order.
    // Other types may have no branches, and only Elsa.Parallel may have child steps.
    if (branched && (input.Branches.Count != 2 || !input.Branches.Select(branch => branch.Outcome).Order().SequenceEqual(["False", "True"])) ||
        !branched && input.Branches.Count > 0 || input.TypeName != "Elsa.Parallel" && input.ChildSteps.Count > 0)
    {
        throw AdminGrpc.Invalid("WorkflowInvalidDefinition");
    }
    var result = new PowerShellUniversal.Workflows.DesignerStep
    {
        Id = id,
        TypeName = input.TypeName,
        DisplayName = input.DisplayName,
        InputValues = input.InputValues.ToDictionary(),
        InputModes = input.InputModes.ToDictionary(),
        ChildSteps = input.ChildSteps.Select(child => ReadWorkflowStep(child, options, ids, depth + 1)).ToList(),
    };
    // Branch steps are read at depth + 1 with the same shared id set as the child steps.
    foreach (var branch in input.Branches)
    {
        if (!Guid.TryParse(branch.Id, out var branchId) || !ids.Add(branchId))
        {
            throw AdminGrpc.Invalid("WorkflowInvalidDefinition");
        }
        result.Branches.Add(new PowerShellUniversal.Workflows.DesignerBranch
        {
            Id = branchId,
            Outcome = branch.Outcome,
            ContinueAfterDecision = branch.ContinueAfterDecision,
            Steps = branch.Steps.Select(child => ReadWorkflowStep(child, options, ids, depth + 1)).ToList(),
        });
    }
    return result;
}

/// <summary>
/// A null item still hashes a projection whose fields are all null. The anonymous type's property
/// order sets the JSON order, so the result is a stable 64-character uppercase hex string.
/// </summary>
private static string WorkflowRevision(PowerShellUniversal.Models.Workflows.Workflow? item)
{
    var canonical = new
    {
        item?.Name,
        item?.Description,
        item?.Definition,
        item?.ReadOnly,
        item?.SourceModule,
        item?.SourceModuleBase,
        item?.Module,
        item?.Command,
        item?.ReadPermission,
        Parameters = item?.WorkflowParameters?.Select(parameter => new
        {
            parameter.Id,
            parameter.Name,
            parameter.DefaultValue,
            parameter.Required,
            parameter.HelpText,
        }),
    };
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(canonical))));
}

/// <summary>
/// Static, so at most one holder at a time across every instance of the service.
/// </summary>
private static readonly SemaphoreSlim WorkflowWrites = new(1, 1);
/// <summary>
/// The default string comparer makes these field-path matches case-sensitive.
/// </summary>
private static readonly HashSet<string> WorkflowFields = ["resource.name", "description", "parameters", "steps"];
}
