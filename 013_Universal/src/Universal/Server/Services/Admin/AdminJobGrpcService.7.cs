using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
    internal async Task<RerunJobResponse> RunScriptAsync(RunScriptRequest request, ServerCallContext context)
    {
        var job = await RequireScriptRunAsync(request.ScriptId, context);
        var script = Database.Scripts.GetScript(job.ScriptFullPath) ??
            throw AdminGrpc.NotFound("Script");
        // A quick run sends no parameter values, so any script with a required parameter is
        // rejected here instead of starting a job that could not bind it.
        if (request.QuickRun && script.ScriptParameters?.Any(parameter => parameter.Required) == true)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "job.required_parameter"));
        }
        // Quick run rebuilds options from the stored job's defaults; otherwise the caller must
        // supply options, and a null value is rejected as invalid.
        var options = request.QuickRun
            ? await BuildRunOptionsAsync(job, context.CancellationToken)
            : request.Options ?? throw AdminGrpc.Invalid("job.missing_run_options");
        var rerun = new RerunJobRequest
        {
            Environment = options.Environment,
            Credential = options.Credential,
            Computer = options.Computer,
            ParameterSet = options.ParameterSet,
            DebugPreference = options.DebugPreference,
            VerbosePreference = options.VerbosePreference,
            InformationPreference = options.InformationPreference,
            WarningPreference = options.WarningPreference,
            ErrorPreference = options.ErrorPreference,
            ArchiveJobAfterCompletion = options.ArchiveJobAfterCompletion,
            ProgressPreference = options.ProgressPreference,
            RunAt = request.QuickRun ? null : options.RunAt
        };
        // Quick-run rerun requests carry no parameter values; only a run with supplied options
        // copies them.
        if (!request.QuickRun)
        {
            rerun.Parameters.Add(options.Parameters.Select(parameter => new JobRunParameterValue
            {
                Name = parameter.Name,
                Value = parameter.Value,
                Variable = parameter.Variable,
                IsVariable = parameter.IsVariable
            }));
        }
        var response = await RunJobAsync(job, rerun, context, false);
        return response;
    }

    private async Task<JobRunOptions> BuildRunOptionsAsync(
        PowerShellUniversal.Job job,
        CancellationToken cancellationToken)
    {
        var settings = Database.Settings.GetSettings().FirstOrDefault();
        var script = Database.Scripts.GetScript(job.ScriptFullPath);
        if (script is null)
        {
            throw AdminGrpc.NotFound("Script");
        }
        var workflow = job.WorkflowId is { } workflowId
            ? await Database.Workflows.GetWorkflowForHostFolder(workflowId, job.FolderId)
            : null;
        var parameterQuery = await Database.Jobs.GetJobParameters(job.Id, cancellationToken);
        var parameters = parameterQuery.ToList();
        var activePrompt = await Database.Jobs.GetActivePrompt(job.Id, cancellationToken);
        // Parameter set names are deduplicated and sorted without regard to case, and blank names
        // are dropped. For example, "Default", "default" and "Other" become two entries. The first
        // sorted name becomes the selected set, or an empty string when there are none.
        var parameterSets = script.ScriptParameters?
            .Select(parameter => parameter.ParameterSetName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToArray() ?? [];
        // Workflow parameters are always shown as string values, and their default also fills the
        // initial value. Entries without a name are skipped.
        var workflowParameters = workflow?.Parameters?
            .Where(parameter => parameter.Name is not null)
            .Select(parameter => new JobRunParameter
            {
                Name = parameter.Name ?? string.Empty,
                DisplayName = parameter.Name ?? string.Empty,
                Type = "System.String",
                DisplayType = PowerShellUniversal.ParameterType.String.ToString(),
                Mandatory = parameter.Required,
                Help = parameter.HelpText ?? string.Empty,
                DefaultValue = parameter.DefaultValue ?? string.Empty,
                Value = parameter.DefaultValue ?? string.Empty
            })
            .ToArray();
        // Workflow parameters take priority over script parameters whenever the workflow defines
        // any; script parameters are used only when none exist, and an empty array results if
        // neither has entries.
        var parameterValues = (workflow?.Parameters is { Count: > 0 }) ? workflowParameters ?? [] :
            script.ScriptParameters is { Count: > 0 } ?
                await GetParameters(script.VisibleScriptParameters ?? script.ScriptParameters, parameters, cancellationToken) :
                [];
        // Missing stored preferences fall back to the default value of each field, and a missing
        // job timeout setting becomes 0.
        return new JobRunOptions
        {
            Action = JobRunAction.ModifyAndRun,
            Type = job.InvocationType,
            WorkflowId = job.WorkflowId ?? 0,
            ParameterSet = parameterSets.FirstOrDefault() ?? string.Empty,
            ParameterSets = { parameterSets },
            HasParameters = parameterValues.Length > 0,
            WebPromptActive = activePrompt is not null,
            Timeout = settings?.JobTimeout ?? 0,
            ActivePrompt = activePrompt is null ? null : new JobPrompt
            {
                Id = activePrompt.Id,
                Parameter = activePrompt.Portal ?? false,
                ParameterName = script.ScriptParameters?
                    .FirstOrDefault(parameter => string.Equals(parameter.Name, activePrompt.Message, StringComparison.OrdinalIgnoreCase))?.Name ??
                    ((activePrompt.Message ?? string.Empty).Length <= 50 ? activePrompt.Message ?? string.Empty : "Message"),
                ParameterType = activePrompt.ParameterType ?? PowerShellUniversal.ParameterType.String.ToString(),
                ParameterDescription = activePrompt.ParameterDescription ?? string.Empty,
                ParameterHelpMessage = activePrompt.ParameterHelpMessage ?? string.Empty,
                ParameterValidateSet = activePrompt.ParameterValidateSet ?? string.Empty,
                ParameterPattern = activePrompt.ParameterValidationPattern ?? string.Empty,
            },
            Parameters = { parameterValues },
            Environments =
            {
                (await Database.Environments.GetItems())
                    .AsEnumerable()
                    .Select(environment => new JobRunEnvironment
                    {
                        Name = environment.Name ?? string.Empty,
                        Type = environment.Type.ToString()
                    })
            },
            Computers = { (await Database.Computers.GetComputers()).Select(computer => computer.Name ?? string.Empty) },
            Groups = { (await Database.Computers.GetComputerGroups()).Select(group => group.Name ?? string.Empty) },
            Credentials =
            {
                (await Database.Variables.GetVariables()).Where(variable => !variable.DisableRunAsSupport && variable.Type == "PSCredential")
                    .Select(variable => variable.Name ?? string.Empty)
            },
            CredentialRefs =
            {
                (await Database.Variables.GetVariables()).Where(variable => !variable.DisableRunAsSupport && variable.Type == "PSCredential")
                    .Select(variable => new ResourceRef { Id = variable.Id.ToString(), Name = variable.Name ?? string.Empty })
            },
            DebugPreference = job.DebugPreference ?? default,
            VerbosePreference = job.VerbosePreference ?? default,
            InformationPreference = job.InformationPreference ?? default,
            WarningPreference = job.WarningPreference ?? default,
            ErrorPreference = job.ErrorPreference ?? default,
            ArchiveJobAfterCompletion = job.ArchiveJobAfterCompletion ?? default,
            ProgressPreference = job.ProgressPreference ?? default
        };
    }

    private sealed record UploadGrant(long JobId, long ScriptId, string Name, string Identity);

    private sealed record ScheduleUploadGrant(long ScriptId, long ScheduleId, string Name, string Identity, bool ForTrigger);
}
