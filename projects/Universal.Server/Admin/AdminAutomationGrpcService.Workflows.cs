using Daldevel.PowerShellUniversal.Admin.V1;
using WorkflowModel = PowerShellUniversal.Models.Workflows.Workflow;
using WorkflowParameterModel = PowerShellUniversal.WorkflowParameter;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminAutomationGrpcService
{
    /// <summary>
    /// The stored parameter of a workflow form entry. An id naming one of the workflow's
    /// parameters keeps that row; a blank, "0" or unknown id makes a new one.
    /// </summary>
    private static WorkflowParameterModel ToWorkflowParameter(WorkflowInputParameter parameter, WorkflowModel existing)
    {
        var id = long.TryParse(parameter.Id, out var value) ? value : 0;
        var stored = id == 0 ? null : existing?.WorkflowParameters?.FirstOrDefault(item => item.Id == id);
        return new WorkflowParameterModel
        {
            Id = stored?.Id ?? 0,
            WorkflowId = existing?.Id ?? 0,
            Name = parameter.Name.Trim(),
            DefaultValue = string.IsNullOrEmpty(parameter.DefaultValue) ? null : parameter.DefaultValue,
            Required = parameter.Required,
            HelpText = string.IsNullOrEmpty(parameter.HelpText) ? null : parameter.HelpText,
        };
    }
}
