/*
 * Stores a file uploaded for a script job's File-typed parameter and converts a schedule's saved
 * parameters into job parameters. The upload path validates the job, parameter, file name,
 * payload, caller and cache in that order before writing anything. It then inserts a PSUFile row
 * and caches a one-hour grant keyed by the new file id, recording the job, script, parameter name
 * and requester.
 */
using System.Runtime.Loader;
using System.Globalization;
using System.Management.Automation;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Hangfire;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using Enum = System.Enum;
using File = System.IO.File;
using Job = PowerShellUniversal.Job;
using Path = System.IO.Path;
using Script = PowerShellUniversal.Script;
using Computer = PowerShellUniversal.Computer;
using Exception = System.Exception;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
    private async Task<UploadJobParameterResponse> UploadParameterAsync(
        Job job,
        UploadJobParameterRequest request,
        ServerCallContext context
    )
    {
        if (job.Type != JobType.Script)
        {
            throw AdminGrpc.Invalid("job.file_parameter_requires_script");
        }

        var options = await ResolveRunParametersAsync(job, request.Parameters, request.ParameterSet, context.CancellationToken);
        // Parameter names match case-sensitively here; an unknown name leaves parameter null, so
        // the File check below rejects it.
        var parameter = options.Parameters.FirstOrDefault(x => string.Equals(x.Name, request.Name, StringComparison.Ordinal));
        if (parameter?.DisplayType != "File")
        {
            throw AdminGrpc.Invalid("job.invalid_file_parameter");
        }
        // A valid name is non-blank, at most 255 characters, and has no slash, backslash or NUL.
        // For example, "report.csv" passes and "a/b.csv" is rejected.
        if (
            string.IsNullOrWhiteSpace(request.FileName)
            || request.FileName.Length > 255
            || request.FileName.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0
        )
        {
            throw AdminGrpc.Invalid("job.invalid_file_name");
        }
        if (request.Data.Length == 0)
        {
            throw AdminGrpc.Invalid("job.empty_upload");
        }
        // Oversized payloads get ResourceExhausted instead of the InvalidArgument used by the
        // other checks.
        if (request.Data.Length > MaximumParameterUploadBytes)
        {
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "job.invalid_upload_size"));
        }
        // A null at any link from accessor to identity name counts as unauthenticated.
        var requester = _requestAccessor?.Current?.Identity?.Name;
        if (string.IsNullOrWhiteSpace(requester))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        }
        // The cache is checked before the insert, so no file row is written when no grant can be
        // recorded for it.
        if (_cache == null)
        {
            throw new InvalidOperationException("Upload authorization cache is unavailable.");
        }

        // The insert must come before the grant, because the grant's cache key needs the generated
        // file id.
        var file = await Database.GetTable<PSUFile>().InsertAsync(new PSUFile
        {
            FileName = request.FileName,
            Content = request.Data.ToByteArray()
        });
        // The script id is only looked up for an unsaved job (Id 0); otherwise, or when no script
        // matches the path, it stays 0.
        var scriptId = job.Id == 0 ? Database.Scripts.GetScript(job.ScriptFullPath)?.Id ?? 0 : 0;
        _cache.Set(UploadKey(file.Id), new UploadGrant(job.Id, scriptId, parameter.Name, requester), TimeSpan.FromHours(1));
        context.CancellationToken.ThrowIfCancellationRequested();
        // The id is returned as an invariant-culture string, e.g. 1234 becomes "1234".
        return new UploadJobParameterResponse { FileId = file.Id.ToString(CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// Lazily yields one JobParameter per schedule parameter; a null schedule yields an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<PowerShellUniversal.JobParameter> ToJobParameters(
        PowerShellUniversal.Schedule existing,
        Script script
    )
    {
        foreach (var parameter in existing?.Parameters ?? new List<PowerShellUniversal.ScheduleParameter>())
        {
            // Unlike the upload lookup, this match ignores case; a null ScriptParameters list
            // falls through to the type-name mapping.
            var scriptParameter = script.ScriptParameters?.FirstOrDefault(
                item => string.Equals(item.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)
            );
            // A matching script parameter's display type wins. Otherwise the CLR type name is
            // mapped, e.g. "System.Int32" gives Integer and an unlisted "System.Int64" gives
            // String.
            var displayType = scriptParameter != null
                ? scriptParameter.DisplayType
                : parameter.Type switch
                {
                    "System.Boolean" or "System.Management.Automation.SwitchParameter" => PowerShellUniversal.ParameterType.Boolean,
                    "System.Int32" => PowerShellUniversal.ParameterType.Integer,
                    "System.DateTime" => PowerShellUniversal.ParameterType.DateTime,
                    "System.String[]" => PowerShellUniversal.ParameterType.StringArray,
                    "System.Security.SecureString" => PowerShellUniversal.ParameterType.SecureString,
                    "System.Management.Automation.PSCredential" => PowerShellUniversal.ParameterType.Credential,
                    "PowerShellUniversal.PSUFile" or "File" => PowerShellUniversal.ParameterType.File,
                    _ => PowerShellUniversal.ParameterType.String,
                };

            var jobParameter = new PowerShellUniversal.JobParameter
            {
                Name = parameter.Name,
                Type = parameter.Type,
                DisplayType = displayType,
                Value = parameter.Value,
                IsVariable = parameter.Variable,
            };
            // FileId is set only for a non-variable File parameter whose value parses as a long.
            // For example, "42" gives 42, while "abc" or a variable gives null.
            jobParameter.FileId =
                displayType != PowerShellUniversal.ParameterType.File
                || parameter.Variable
                || !long.TryParse(parameter.Value, out var fileId)
                    ? null
                    : fileId;
            yield return jobParameter;
        }
    }
}
