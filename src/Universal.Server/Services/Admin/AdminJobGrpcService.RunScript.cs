/*
 * Starts a script run for an admin request. It loads the script's run record, confirms the script
 * still exists, then builds a rerun request from stored run options for a quick run or from
 * caller-supplied options otherwise. A quick run adds no parameter values, so scripts with any
 * required parameter are refused, and it passes no RunAt time. The two private records at the end
 * are not used in this method.
 */
using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using PowerShellUniversal;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
    internal async Task<RerunJobResponse> RunScriptAsync(RunScriptRequest request, ServerCallContext context)
    {
        var job = await RequireScriptRunAsync(request.ScriptId, context);
        var script = Database.Scripts.GetScript(job.ScriptFullPath) ??
            throw AdminGrpc.NotFound("Script");
        // The comparison with true treats a null parameter list as having no required parameters,
        // so such scripts may still be quick-run.
        if (request.QuickRun && script.ScriptParameters?.Any(parameter => parameter.Required) == true)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "job.required_parameter"));
        }
        // For a normal run, missing Options fails with AdminGrpc.Invalid before any job is built.
        var options = request.QuickRun
            ? await GetJobRunOptionsAsync(job, context.CancellationToken)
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
        if (!request.QuickRun)
        {
            // Each supplied parameter is copied field by field, keeping both literal values and
            // variable references.
            rerun.Parameters.Add(options.Parameters.Select(parameter => new JobRunParameterValue
            {
                Name = parameter.Name,
                Value = parameter.Value,
                Variable = parameter.Variable,
                IsVariable = parameter.IsVariable
            }));
        }
        return await RunJobAsync(job, rerun, context, false);
    }

    private sealed record UploadGrant(long JobId, long ScriptId, string Name, string Identity);

    private sealed record ScheduleUploadGrant(long ScriptId, long ScheduleId, string Name, string Identity, bool ForTrigger);
}
