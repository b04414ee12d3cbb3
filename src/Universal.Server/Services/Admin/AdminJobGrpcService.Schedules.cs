/*
 * Validates and merges parameter values for schedules and triggers, authorizes uploaded files for
 * their File parameters, and builds run options for running a script manually.
 * MergeScheduleParametersAsync loads the parameter options and the schedule's current values. It
 * applies the changed values and any defaults through MergeEditableScheduleValues, checks
 * mandatory parameters, then overlays the result onto copies of the existing ScheduleParameter
 * rows. UploadScheduleParameterAsync stores an uploaded file and caches a one-hour grant keyed by
 * its id, which ScheduleFileAuthorized later accepts. The script-run methods resolve a job through
 * ManualJobAsync before adding script details.
 */
using System.Management.Automation;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.Caching.Memory;
using PowerShellUniversal;
using Universal.Server;
using Job = PowerShellUniversal.Job;
using Script = PowerShellUniversal.Script;
using Schedule = PowerShellUniversal.Schedule;
using Trigger = PowerShellUniversal.Trigger;
using Variable = PowerShellUniversal.Variable;

namespace Universal.Server.Services.Admin;

sealed partial class AdminJobGrpcService : Daldevel.PowerShellUniversal.Admin.V1.JobService.JobServiceBase
{
    /// <summary>
    /// Returns the ScheduleParameter rows to keep. Existing rows keep their Id, rows for newly
    /// saved names are appended without one, and invalid input throws InvalidArgument-style errors
    /// before anything is returned.
    /// </summary>
    internal async Task<List<ScheduleParameter>> MergeScheduleParametersAsync(Script script,
        Schedule? existing, IEnumerable<JobRunParameterValue> supplied, IEnumerable<string> changedNames,
        string parameterSet, CancellationToken cancellationToken, bool forTrigger = false)
    {
        // Materialized once because the supplied values are enumerated several times below.
        var values = supplied.ToArray();
        // Names are compared case-insensitively, so supplying both "Path" and "path" is rejected.
        if (values.Select(value => value.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Length)
        {
            throw AdminGrpc.Invalid("job.invalid_parameter");
        }
        var changed = changedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A new schedule has no stored values, so every supplied value is treated as changed and
        // goes through validation.
        if (existing == null)
        {
            changed.UnionWith(values.Select(parameter => parameter.Name));
        }
        var options = await GetScheduleParameterOptionsAsync(script, existing, values, changed, parameterSet, cancellationToken, forTrigger);
        // merged starts as the existing schedule's job parameters. MergeEditableScheduleValues
        // replaces entries in it in place, so the default and mandatory checks below see the
        // updated values.
        var merged = ScheduleJobParameters(script, existing).ToList();
        // Only changed names are applied. Unchanged supplied values leave the stored value as it
        // is.
        var saved = MergeEditableScheduleValues(merged, values.Where(value => changed.Contains(value.Name)),
            options.Parameters, script.Id, existing?.Id ?? 0, true, forTrigger);
        // Defaults cover definitions that have no entry in merged yet and carry a default value or
        // variable. SecureString, Credential and File types are excluded, so they are never filled
        // from defaults.
        var defaults = options.Parameters.Where(definition =>
            merged.All(parameter => !definition.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase)) &&
            definition.DisplayType is not "SecureString" and not "Credential" and not "File" &&
            (!string.IsNullOrWhiteSpace(definition.Value) || !string.IsNullOrWhiteSpace(definition.Variable)))
            .Select(definition => new JobRunParameterValue { Name = definition.Name, Value = definition.Value,
                Variable = definition.Variable, IsVariable = definition.IsVariable }).ToArray();
        saved.AddRange(MergeEditableScheduleValues(merged, defaults, options.Parameters,
            script.Id, existing?.Id ?? 0, true, forTrigger));
        // Every name marked as changed must also be supplied. A changed name with no value is
        // rejected rather than cleared.
        if (changed.Any(name => values.All(value => !name.Equals(value.Name, StringComparison.OrdinalIgnoreCase))))
        {
            throw AdminGrpc.Invalid("job.invalid_parameter");
        }
        // The mandatory check runs against merged, so a value may come from the existing schedule,
        // a changed value or a default. Whitespace-only values count as missing.
        foreach (var definition in options.Parameters.Where(definition => definition.Mandatory))
        {
            var parameter = merged.FirstOrDefault(parameter => definition.Name.Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
            if (parameter is null || string.IsNullOrWhiteSpace(parameter.Value))
            {
                throw AdminGrpc.Invalid("job.required_parameter");
            }
        }
        // For triggers, stored rows whose names match no definition in the current options are
        // dropped. Schedules keep all existing rows.
        var result = (existing?.Parameters ?? []).Where(parameter => !forTrigger ||
            options.Parameters.Any(definition => string.Equals(definition.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(parameter => new ScheduleParameter { Id = parameter.Id, Name = parameter.Name,
                Type = parameter.Type, Value = parameter.Value, Variable = parameter.Variable }).ToList();
        foreach (var parameter in saved)
        {
            var item = result.FirstOrDefault(item => string.Equals(item.Name, parameter.Name, StringComparison.OrdinalIgnoreCase));
            if (item is null)
            {
                item = new() { Name = parameter.Name };
                result.Add(item);
            }
            item.Type = parameter.Type;
            item.Variable = parameter.IsVariable;
            // Variable-backed values are stored as the PSSerializer serialization of the variable
            // name, falling back to StringValue. Other values are stored as-is.
            item.Value = parameter.IsVariable
                ? PSSerializer.Serialize(parameter.Variable?.Name ?? parameter.StringValue)
                : parameter.Value;
        }
        return result;
    }

    private IEnumerable<JobParameter> ScheduleJobParameters(Script script, Schedule? existing) => ToJobParameters(existing, script);

    /// <summary>
    /// Validates each value against its definition and builds a JobParameter. It replaces any
    /// same-named entry in saved and returns only the newly built parameters. A value with no
    /// matching definition throws.
    /// </summary>
    private List<JobParameter> MergeEditableScheduleValues(List<JobParameter> saved, IEnumerable<JobRunParameterValue> values,
        IEnumerable<JobRunParameter> definitions, long scriptId, long scheduleId, bool validateValues, bool forTrigger = false)
    {
        var result = new List<JobParameter>();
        foreach (var value in values)
        {
            var definition = definitions.FirstOrDefault(parameter => parameter.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw AdminGrpc.Invalid("job.invalid_parameter");
            // A SecureString parameter with any value must reference a secret System.String
            // variable stored in a vault. If that variable has roles, the caller must hold one of
            // them (case-insensitive). A plain value is rejected, while empty value and variable
            // skip this check.
            if (definition.DisplayType == "SecureString" && (!string.IsNullOrEmpty(value.Value) || !string.IsNullOrEmpty(value.Variable)))
            {
                var variable = Database.GetTable<Variable>().FirstOrDefault(item => item.Name == value.Variable);
                var roles = _requestAccessor?.Current?.Roles ?? [];
                if (!value.IsVariable || variable == null || !variable.Secret || variable.Type != "System.String" ||
                    string.IsNullOrWhiteSpace(variable.Vault) || (variable.Roles?.Any() == true &&
                    !variable.Roles.Any(role => roles.Contains(role, StringComparer.OrdinalIgnoreCase))))
                {
                    throw AdminGrpc.Invalid("ScheduleStringSecretRequired");
                }
            }
            JobParameter parameter;
            // A File parameter takes a file id as text. A blank value yields an empty File
            // parameter, and anything else must parse as a long and pass ScheduleFileAuthorized.
            if (!value.IsVariable && definition.DisplayType == "File")
            {
                if (string.IsNullOrWhiteSpace(value.Value))
                {
                    parameter = new() { Name = definition.Name, Type = definition.Type, DisplayType = ParameterType.File };
                }
                else if (!long.TryParse(value.Value, out var fileId) ||
                    !ScheduleFileAuthorized(fileId, scriptId, scheduleId, definition.Name, forTrigger))
                {
                    throw AdminGrpc.Invalid("job.invalid_file");
                }
                else
                {
                    parameter = new() { Name = definition.Name, Type = "PowerShellUniversal.PSUFile",
                        DisplayType = ParameterType.File, FileId = fileId, Value = fileId.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                }
            }
            else
            {
                // Other types go through BuildParameters with a single value. If that yields
                // nothing, a placeholder is built instead; Enum.Parse throws if the definition's
                // DisplayType is not a ParameterType name.
                parameter = BuildParameters([value], [definition], "", null, 0, false, validateValues).FirstOrDefault() ?? new()
                    { Name = definition.Name, Type = definition.Type, DisplayType = Enum.Parse<ParameterType>(definition.DisplayType) };
            }
            // Removing before adding keeps at most one entry per name in saved.
            saved.RemoveAll(previous => string.Equals(previous.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
            saved.Add(parameter);
            result.Add(parameter);
        }
        return result;
    }

    /// <summary>
    /// The tuple of the grant type and the file id keeps these entries apart from cache entries
    /// keyed by a bare id. Value tuples compare by value, so equal ids map to the same entry.
    /// </summary>
    private static object ScheduleUploadKey(long fileId) => (typeof(ScheduleUploadGrant), fileId);

    /// <summary>
    /// Accepts an existing file that the saved trigger or schedule already references for this
    /// script and parameter name as a non-variable value. Otherwise it falls back to a matching
    /// upload grant.
    /// </summary>
    private bool ScheduleFileAuthorized(long fileId, long scriptId, long scheduleId, string name, bool forTrigger = false)
    {
        if (fileId <= 0 || Database.GetTable<PSUFile>().Get(fileId) == null)
        {
            return false;
        }
        // Here scheduleId holds the trigger id. TriggerScript must equal the script path exactly,
        // whereas a schedule matches any of its script paths case-insensitively.
        if (scheduleId > 0 && forTrigger)
        {
            var trigger = Database.GetTable<Trigger>().Include(item => item.Parameters)
                .FirstOrDefault(item => item.Id == scheduleId);
            var script = Database.Scripts.FirstOrDefault(item => item.Id == scriptId);
            if (script?.FullPath != null && trigger?.TriggerScript == script.FullPath &&
                trigger.Parameters?.Any(parameter => !parameter.Variable && string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    parameter.Value == fileId.ToString(System.Globalization.CultureInfo.InvariantCulture)) == true)
            {
                return true;
            }
        }
        else if (scheduleId > 0)
        {
            var schedule = Database.GetTable<PowerShellUniversal.Schedule>().Include(item => item.Parameters)
                .FirstOrDefault(item => item.Id == scheduleId);
            var script = Database.Scripts.FirstOrDefault(item => item.Id == scriptId);
            if (script?.FullPath != null && schedule?.GetScriptPaths().Contains(script.FullPath, StringComparer.OrdinalIgnoreCase) == true &&
                schedule.Parameters?.Any(parameter => !parameter.Variable && string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    parameter.Value == fileId.ToString(System.Globalization.CultureInfo.InvariantCulture)) == true)
            {
                return true;
            }
        }
        // The grant must match the script, the schedule id (0 for a new one), the trigger flag,
        // the parameter name and the caller's identity. For example, a file uploaded for parameter
        // "Input" of a new schedule on script 5 is accepted only while merging script 5 with
        // scheduleId 0, by the same user, within the hour.
        return _cache != null && _cache.TryGetValue(ScheduleUploadKey(fileId), out ScheduleUploadGrant? grant) &&
            grant is { ScriptId: var grantScriptId, ScheduleId: var grantScheduleId, ForTrigger: var grantForTrigger, Name: var grantName }
            && grantScriptId == scriptId && grantScheduleId == scheduleId && grantForTrigger == forTrigger &&
            string.Equals(grantName, name, StringComparison.OrdinalIgnoreCase)
            && grant.Identity == _requestAccessor?.Current?.Identity?.Name;
    }

    internal async Task<UploadJobParameterResponse> UploadScheduleParameterAsync(Script script, Schedule? existing,
        UploadScheduleParameterRequest request, ServerCallContext context, bool forTrigger = false)
    {
        var form = request.Form ?? throw AdminGrpc.Invalid("ScheduleFormRequired");
        // Options are resolved from the submitted form, so the File parameter is checked against
        // the parameter set and values the user is currently editing.
        var options = await GetScheduleParameterOptionsAsync(script, existing, form.Parameters, form.ChangedParameterNames,
            form.ParameterSet, context.CancellationToken, forTrigger);
        var parameter = options.Parameters.FirstOrDefault(item => item.Name.Equals(request.Name, StringComparison.OrdinalIgnoreCase));
        if (parameter?.DisplayType != "File")
        {
            throw AdminGrpc.Invalid("job.invalid_file_parameter");
        }
        // File names must be 1 to 255 characters with no slash, backslash or NUL.
        if (string.IsNullOrWhiteSpace(request.FileName) || request.FileName.Length > 255 || request.FileName.IndexOfAny(['/', '\\', '\0']) >= 0)
        {
            throw AdminGrpc.Invalid("job.invalid_file_name");
        }
        if (request.Data.Length == 0)
        {
            throw AdminGrpc.Invalid("job.empty_upload");
        }
        // An oversized upload is reported as ResourceExhausted instead of as invalid input.
        if (request.Data.Length > MaximumParameterUploadBytes)
        {
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "job.invalid_upload_size"));
        }
        // The grant is tied to this identity, and the check runs before insertion so a rejected
        // call stores no file.
        var identity = _requestAccessor?.Current?.Identity?.Name;
        if (string.IsNullOrWhiteSpace(identity))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
        }
        if (_cache == null)
        {
            throw new InvalidOperationException("Upload authorization cache is unavailable.");
        }
        // The file is stored before the grant is cached. Once the grant expires, only a saved
        // schedule or trigger reference authorizes this id.
        var file = await Database.GetTable<PSUFile>().InsertAsync(new PSUFile { FileName = request.FileName, Content = request.Data.ToByteArray() });
        _cache.Set(ScheduleUploadKey(file.Id),
            new ScheduleUploadGrant(script.Id, existing?.Id ?? 0, parameter.Name, identity, forTrigger), TimeSpan.FromHours(1));
        return new() { FileId = file.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) };
    }

    private Task<Job> RequireScriptRunAsync(string scriptId, ServerCallContext context) => ManualJobAsync(scriptId, context);

    private JobRunOptions AddScriptDescription(JobRunOptions options, Job job)
    {
        // Throws NotFound if the job's script path no longer resolves, and falls back to default
        // Settings when no settings row exists.
        var script = Database.Scripts.GetScript(job.ScriptFullPath) ?? throw AdminGrpc.NotFound("Script");
        var settings = Database.GetTable<Settings>().FirstOrDefault() ?? new Settings();
        options.LongDescription = script.LongDescription ?? string.Empty;
        options.Links.Add(script.Links ?? []);
        // The dialog is skipped only when all three run options are hidden and the script has
        // exactly zero parameters. Null ScriptParameters compares unequal to 0, so it keeps the
        // dialog.
        options.SkipDialog = settings.HideRunAs && settings.HideRunLater && settings.HideRunOn &&
            script.ScriptParameters?.Count == 0;
        return options;
    }

    internal async Task<JobRunOptions> GetScriptRunOptionsAsync(string scriptId, ServerCallContext context)
    {
        var job = await RequireScriptRunAsync(scriptId, context);
        return AddScriptDescription(await GetJobRunOptionsAsync(job, context.CancellationToken), job);
    }

    internal async Task<JobRunOptions> ResolveScriptRunParametersAsync(ScriptRunParametersRequest request, ServerCallContext context)
    {
        var job = await RequireScriptRunAsync(request.ScriptId, context);
        return AddScriptDescription(await ResolveRunParametersAsync(job, request.Parameters, request.ParameterSet,
            context.CancellationToken), job);
    }

    internal async Task<UploadJobParameterResponse> UploadScriptParameterAsync(UploadScriptParameterRequest request,
        ServerCallContext context)
    {
        var job = await RequireScriptRunAsync(request.ScriptId, context);
        var upload = new UploadJobParameterRequest { Name = request.Name, FileName = request.FileName,
            Data = request.Data, ParameterSet = request.ParameterSet };
        // The repeated Parameters field is copied with Add because the request property itself is
        // not assigned.
        upload.Parameters.Add(request.Parameters);
        return await UploadParameterAsync(job, upload, context);
    }
}
