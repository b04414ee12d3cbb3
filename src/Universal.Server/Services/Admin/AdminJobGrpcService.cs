/*
 * Serves the admin gRPC calls that show the run options of an existing job and run it again,
 * either at once through the job invoker or later as a one-time schedule. Both public calls find
 * the job, check rerun permission, and only then build options or start anything. RunJobAsync
 * resolves options for the chosen parameter set, turns the caller's submitted values into
 * validated JobParameter objects through BuildParameters, and builds a JobContext from them.
 * AddParameterDescriptors goes the other way: it merges script parameter definitions with a
 * previous job's values into descriptors, blanking anything secure. The injected services in these
 * fields are shared by every method of the partial class.
 */
#nullable enable annotations

using Grpc.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using PowerShellUniversal.Workflows;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : Daldevel.PowerShellUniversal.Admin.V1.JobService.JobServiceBase
{
  private readonly IJobDataService _data;
  private readonly UniversalAutomation.IJobService _jobs;
  private readonly ILogger<AdminJobGrpcService> _logger;
  private readonly IDatabase _database;
  private readonly IJobInvokerService _jobInvoker;
  private readonly IModelService<Schedule> _scheduleService;
  private readonly IDebuggerService _debuggerService;
  private readonly IWorkflowVisualizerService _workflowVisualizerService;
  private readonly DefaultParameterValueService _parameterValues;
  private readonly ScriptParameterParser _parameterParser;
  private readonly IPermissionHandler _pipelinePermissionHandler;
  private readonly IIntegratedRequestContextAccessor _requestAccessor;
  private readonly IMemoryCache _cache;
  /// <summary>
  /// Equals 3,145,728 bytes.
  /// </summary>
  private const int MaximumParameterUploadBytes = 3 * 1024 * 1024;

  public override async Task<Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions> GetJobRunOptions(
    Daldevel.PowerShellUniversal.Admin.V1.GetJobRequest request,
    ServerCallContext context)
  {
    // The job is looked up and rerun permission enforced before any parameter descriptors or
    // values are built and returned.
    var job = await FindJobAsync(request.Id);
    await RequireRerunAsync(job, context);
    return await GetJobRunOptionsAsync(job, context.CancellationToken);
  }

  /// <summary>
  /// Emits one descriptor per distinct parameter name, compared case-insensitively. If a name is
  /// declared in sets "A" and "B" and options.ParameterSet is "B", B's definition is used and
  /// ParameterSets lists both "A" and "B". A null set is listed as "Default".
  /// </summary>
  private void AddParameterDescriptors(
    Daldevel.PowerShellUniversal.Admin.V1.JobRunOptions options,
    IEnumerable<ScriptParameter> definitions,
    IReadOnlyList<JobParameter> oldParameters,
    bool evaluateDefaults = true)
  {
    // Nameless definitions are dropped because grouping needs a key.
    foreach (var definitionGroup in definitions
      .Where(parameter => parameter.Name is not null)
      .GroupBy(parameter => parameter.Name!, StringComparer.OrdinalIgnoreCase))
    {
      var definition = definitionGroup.FirstOrDefault(parameter => parameter.ParameterSet == options.ParameterSet) ??
        definitionGroup.First();
      var oldParameter = oldParameters.FirstOrDefault(parameter => string.Equals(parameter.Name, definition.Name, StringComparison.OrdinalIgnoreCase));
      // Without a previous value, the parameter starts from the resolved default, and Credential
      // parameters are treated as variable references. With a previous value, its value and
      // variable are kept, but type, display type and valid values come from the current
      // definition.
      var parameter = oldParameter is null
        ? new JobParameter
        {
          Name = definition.Name,
          Type = definition.Type,
          DisplayType = definition.DisplayType,
          Value = definition.ResolvedDefaultValue,
          ValidValues = definition.ValidValues,
          IsVariable = definition.DisplayType == ParameterType.Credential
        }
        : new JobParameter
        {
          Name = definition.Name,
          Type = definition.Type,
          DisplayType = definition.DisplayType,
          Value = oldParameter.Value,
          Variable = oldParameter.Variable,
          IsVariable = oldParameter.IsVariable,
          ValidValues = definition.ValidValues
        };
      // Defaults are evaluated only for parameters with no previous value, and never for secure
      // ones, so a rerun keeps what the earlier job used.
      if (evaluateDefaults && oldParameter is null && !IsSecure(parameter, definition))
      {
        _parameterValues?.SetDefaultValue(parameter, definition);
      }
      parameter.FileId = oldParameter?.FileId;
      parameter.File = oldParameter?.File;
      // A parameter counts as secure if either the current definition or the old value is secure.
      // Its value, default and resolved default are then sent as empty strings.
      var secure = IsSecure(parameter, definition) || oldParameter is not null && IsSecure(oldParameter, null);

      var result = new Daldevel.PowerShellUniversal.Admin.V1.JobRunParameter
      {
        Name = definition.Name ?? string.Empty,
        DisplayName = oldParameter?.DisplayName ?? definition.DisplayName ?? string.Empty,
        Type = definition.Type ?? string.Empty,
        DisplayType = definition.DisplayType.ToString(),
        Mandatory = definition.Required,
        Help = definition.HelpText ?? string.Empty,
        Value = secure ? string.Empty : EditableValue(parameter),
        Variable = parameter.Variable?.Name ?? string.Empty,
        IsVariable = parameter.IsVariable,
        DefaultValue = secure ? string.Empty : definition.DefaultValue ?? string.Empty,
        ResolvedDefaultValue = secure ? string.Empty : definition.ResolvedDefaultValue ?? string.Empty
      };
      // When no variable object is attached, the variable name may be held in StringValue instead.
      if (parameter.IsVariable && string.IsNullOrWhiteSpace(result.Variable))
      {
        result.Variable = parameter.StringValue ?? string.Empty;
      }

      if (!secure)
      {
        // Offers the definition's valid values. Failing that, a StringArray offers its current
        // items, and otherwise the list is empty.
        result.ValidValues.Add(parameter.ValidValues ??
          (definition.DisplayType == ParameterType.StringArray ? parameter.StringArrayValue : null) ??
          []);
      }

      result.ParameterSets.Add(definitionGroup.Select(entry => entry.ParameterSet ?? "Default").Distinct());
      options.Parameters.Add(result);
    }
  }

  public override async Task<Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse> RerunJob(
    Daldevel.PowerShellUniversal.Admin.V1.RerunJobRequest request,
    ServerCallContext context)
  {
    // Stops before any database lookup if the call is already cancelled.
    context.CancellationToken.ThrowIfCancellationRequested();
    var job = await FindJobAsync(request.JobId);
    await RequireRerunAsync(job, context);
    return await RunJobAsync(job, request, context);
  }

  /// <summary>
  /// The portal flag only changes the recorded job source. A request with RunAt creates a schedule
  /// and returns ScheduleCreated; otherwise the job is invoked and its id is returned.
  /// </summary>
  private async Task<Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse> RunJobAsync(
    Job job,
    Daldevel.PowerShellUniversal.Admin.V1.RerunJobRequest request,
    ServerCallContext context,
    bool portal = false)
  {
    if (_jobInvoker is null)
    {
      throw new InvalidOperationException("Job invoker is unavailable.");
    }

    // The resolved options supply the allowed parameter definitions and the fallback value for
    // each preference.
    var options = await ResolveRunParametersAsync(job, request.Parameters, request.ParameterSet, context.CancellationToken);
    var security = _requestAccessor?.Current;
    // A named identity is required because the name is recorded as the job's user and the
    // schedule's identity.
    if (security?.Identity is null || string.IsNullOrWhiteSpace(security.Identity.Name))
    {
      throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.Unauthenticated, "Unauthenticated"));
    }

    // Workflows are not looked up as scripts, so for them every script-derived setting falls back
    // to the request.
    var script = job.Type == JobType.Workflow ? null : Database.Scripts.GetScript(job.ScriptFullPath);
    var parameterSet = options.ParameterSet;
    // sourceScriptId is set only when the job id is 0. For example, job 0 with script 7 gives
    // sourceScriptId 7, while job 42 gives 0, so file access is then checked against the job.
    var parameters = BuildParameters(
      request.Parameters,
      options.Parameters,
      parameterSet,
      sourceJobId: job.Id,
      sourceScriptId: job.Id == 0 ? script?.Id ?? 0L : 0);

    // The script's environment and credential take precedence over the request's. Blank request
    // preferences fall back to the resolved options.
    PowerShellUniversal.JobContext execution = new PowerShellUniversal.JobContext
    {
      ScriptFullPath = job.ScriptFullPath,
      ScriptId = script?.Id ?? 0,
      Type = job.Type,
      ParameterSet = parameterSet,
      Source = portal ? PowerShellUniversal.JobSource.Portal : PowerShellUniversal.JobSource.Api,
      JobParameters = parameters,
      UserName = security.Identity.Name,
      SecurityContext = security,
      Environment = NullIfEmpty(script?.Environment) ?? NullIfEmpty(request.Environment),
      Credential = script?.Credential ?? NullIfEmpty(request.Credential),
      Computer = NullIfEmpty(request.Computer),
      DebugPreference = ParsePreference(request.DebugPreference, options.DebugPreference),
      VerbosePreference = ParsePreference(request.VerbosePreference, options.VerbosePreference),
      InformationPreference = ParsePreference(request.InformationPreference, options.InformationPreference),
      WarningPreference = ParsePreference(request.WarningPreference, options.WarningPreference),
      ErrorAction = ParsePreference(request.ErrorPreference, options.ErrorPreference),
      ProgressPreference = ParsePreference(request.ProgressPreference, options.ProgressPreference),
      ArchiveJobAfterCompletion = request.ArchiveJobAfterCompletion
    };
    // Validation runs before branching, so scheduled and immediate runs pass the same checks.
    ValidateExecution(execution, options, script);

    // Running later needs schedule-creation permission on top of rerun permission, and the options
    // must allow run-later.
    if (request.RunAt != null)
    {
      await RequirePermissionAsync(context, "automation.schedules/create");
      if (!options.ShowRunLater)
      {
        throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.FailedPrecondition, "job.run_later_disabled"));
      }

      DateTime runAt;
      try
      {
        runAt = request.RunAt.ToDateTime();
      }
      catch (InvalidOperationException)
      {
        // A timestamp that cannot be converted becomes an invalid-argument error rather than an
        // internal failure.
        throw AdminGrpc.Invalid("job.invalid_run_at");
      }

      // An instant equal to the current UTC time is rejected as well.
      if (runAt <= DateTime.UtcNow)
      {
        throw AdminGrpc.Invalid("job.run_at_must_be_future");
      }

      if (_scheduleService is null)
      {
        throw new InvalidOperationException("Schedule service is unavailable.");
      }

      // File parameters are prepared in both branches after validation and before the schedule or
      // job is created.
      await PrepareFileParametersAsync(parameters, context.CancellationToken);

      // The name gets a 32-hex-digit GUID suffix so that one-time schedules do not collide. An
      // environment of "Default" is stored as null. Variable parameters store the PSSerializer
      // form of the variable name with Variable set, and all other parameters store their raw
      // Value.
      var schedule = new Schedule
      {
        Name = "One Time " + Guid.NewGuid().ToString("N"),
        Script = job.Type == JobType.Workflow ? null : job.ScriptFullPath,
        Workflow = job.Type == JobType.Workflow ? job.ScriptFullPath : null,
        OneTime = runAt,
        Identity = security.Identity.Name,
        Computer = execution.Computer,
        ArchiveJobAfterCompletion = execution.ArchiveJobAfterCompletion,
        Environment = execution.Environment == "Default" ? null : execution.Environment,
        Credential = execution.Credential,
        Parameters = parameters.Select(parameter => new ScheduleParameter
        {
          Name = parameter.Name,
          Type = parameter.Type,
          Value = parameter.IsVariable
            ? System.Management.Automation.PSSerializer.Serialize(parameter.Variable?.Name ?? parameter.StringValue)
            : parameter.Value,
          Variable = parameter.IsVariable
        }).ToList()
      };

      await _scheduleService.CreateAsync(schedule);
      // Cancellation is checked only after creation, so a cancelled call may still leave the
      // schedule in place.
      context.CancellationToken.ThrowIfCancellationRequested();
      return new Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse { ScheduleCreated = true };
    }

    await PrepareFileParametersAsync(parameters, context.CancellationToken);

    PowerShellUniversal.InvokeScriptResponse response = job.Type == JobType.Workflow
      ? await _jobInvoker.InvokeWorkflow(execution)
      : await _jobInvoker.InvokeScript(execution);
    context.CancellationToken.ThrowIfCancellationRequested();
    // NotAuthorized maps to PermissionDenied. Any other non-success result, or a non-positive job
    // id, maps to FailedPrecondition.
    if (response.ResultType == PowerShellUniversal.ResponseType.NotAuthorized)
    {
      throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied"));
    }

    if (response.ResultType != PowerShellUniversal.ResponseType.Success || response.JobId <= 0)
    {
      throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.FailedPrecondition, "job.rerun_failed"));
    }

    // A run id, when present, is returned in place of the numeric job id.
    return new Daldevel.PowerShellUniversal.Admin.V1.RerunJobResponse { JobId = response.RunId?.ToString() ?? response.JobId.ToString() };
  }

  /// <summary>
  /// Whitespace-only strings count as empty.
  /// </summary>
  private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

  /// <summary>
  /// Parsing is case-sensitive. "Continue" parses, "continue" fails, and a blank value uses the
  /// fallback, which must parse too. Enum.IsDefined rejects numeric strings such as "99", which
  /// TryParse alone would accept.
  /// </summary>
  private static System.Management.Automation.ActionPreference ParsePreference(string? value, string fallback)
  {
    if (!Enum.TryParse<System.Management.Automation.ActionPreference>(
      string.IsNullOrWhiteSpace(value) ? fallback : value,
      ignoreCase: false,
      out var preference) || !Enum.IsDefined(preference))
    {
      throw AdminGrpc.Invalid("job.invalid_action_preference");
    }

    return preference;
  }

  /// <summary>
  /// Turns submitted values into JobParameter objects, accepting only names whose definitions
  /// belong to the parameter set. Duplicate or unknown names, unusable variables or files, and
  /// malformed values throw invalid-argument errors. Mandatory parameters are checked after all
  /// submitted values are processed.
  /// </summary>
  private List<JobParameter> BuildParameters(
    IEnumerable<Daldevel.PowerShellUniversal.Admin.V1.JobRunParameterValue> values,
    IEnumerable<Daldevel.PowerShellUniversal.Admin.V1.JobRunParameter> definitions,
    string? parameterSet,
    IEnumerable<ScriptParameter>? metadata = null,
    long sourceJobId = 0,
    bool validateRequired = true,
    bool validateValues = true,
    long sourceScriptId = 0)
  {
    // A blank set keeps every definition. Otherwise a definition is kept if it lists no sets,
    // lists "Default", or lists the chosen set. Definitions are cloned so the metadata overrides
    // below do not change the caller's objects.
    var editableDefinitions = definitions
      .Where(parameter => string.IsNullOrWhiteSpace(parameterSet) || parameter.ParameterSets.Count == 0 || parameter.ParameterSets.Contains("Default") || parameter.ParameterSets.Contains(parameterSet))
      .ToDictionary(parameter => parameter.Name, parameter => parameter.Clone(), StringComparer.OrdinalIgnoreCase);
    if (metadata is not null)
    {
      // Script metadata, when given, overrides mandatory, type and display type, preferring the
      // declaration for the exact chosen set.
      var declaredDefinitions = metadata
        .Where(parameter => string.IsNullOrWhiteSpace(parameterSet) || string.IsNullOrWhiteSpace(parameter.ParameterSet) || parameter.ParameterSet == "Default" || parameter.ParameterSet == parameterSet)
        .GroupBy(parameter => parameter.Name!, StringComparer.OrdinalIgnoreCase);
      foreach (var declaredGroup in declaredDefinitions)
      {
        var declared = declaredGroup.FirstOrDefault(parameter => parameter.ParameterSet == parameterSet) ?? declaredGroup.First();
        if (declared.Name is not null && editableDefinitions.TryGetValue(declared.Name, out var editable))
        {
          editable.Mandatory = declared.Required;
          editable.Type = declared.Type ?? editable.Type;
          editable.DisplayType = declared.DisplayType.ToString();
        }
      }
    }
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var parameters = new List<JobParameter>();

    foreach (var submitted in values)
    {
      // Names are compared case-insensitively, so submitting both "Name" and "name" fails on the
      // second.
      if (!seen.Add(submitted.Name) || !editableDefinitions.TryGetValue(submitted.Name, out var definition))
      {
        throw AdminGrpc.Invalid("job.invalid_parameter");
      }

      var parameter = new JobParameter
      {
        Name = definition.Name,
        Type = definition.Type,
        DisplayType = Enum.Parse<ParameterType>(definition.DisplayType),
        IsVariable = submitted.IsVariable || definition.DisplayType == "Credential"
      };

      // The variable name comes from the Variable field, or from Value when Variable is blank. The
      // variable must exist and the caller's roles must allow it, and a Credential parameter must
      // point to a PSCredential variable.
      if (parameter.IsVariable)
      {
        var variableName = !string.IsNullOrWhiteSpace(submitted.Variable)
          ? submitted.Variable
          : ReadVariableName(submitted.Value);
        // A blank variable is skipped only when it is optional or required checks are off.
        if (string.IsNullOrWhiteSpace(variableName) && (!definition.Mandatory || !validateRequired))
        {
          continue;
        }

        // Variable names match exactly, including case.
        var variable = Database.GetTable<PowerShellUniversal.Variable>().FirstOrDefault(variable => variable.Name == variableName);
        if (variable is null || !CallerMayUseVariable(variable))
        {
          throw AdminGrpc.Invalid("job.invalid_variable");
        }
        parameter.Variable = variable;
        if (parameter.DisplayType == ParameterType.Credential && parameter.Variable!.Type != "PSCredential")
        {
          throw AdminGrpc.Invalid("job.invalid_credential");
        }
        parameter.StringValue = variableName;
      }
      else if (parameter.DisplayType == ParameterType.SecureString)
      {
        // Secure strings are stored as given, with blank stored as null, and are not deserialized
        // or type-checked.
        parameter.SecureStringValue = NullIfEmpty(submitted.Value);
      }
      else if (parameter.DisplayType == ParameterType.File)
      {
        if (string.IsNullOrWhiteSpace(submitted.Value) && (!definition.Mandatory || !validateRequired))
        {
          continue;
        }

        // File values must parse as a numeric id that is authorized for this parameter and source,
        // and that exists.
        if (!long.TryParse(submitted.Value, out var fileId) || !IsFileAuthorized(fileId, sourceJobId, definition.Name, sourceScriptId))
        {
          throw AdminGrpc.Invalid("job.invalid_file");
        }

        var file = Database.GetTable<PowerShellUniversal.PSUFile>().Get(fileId);
        if (file is null)
        {
          throw AdminGrpc.Invalid("job.invalid_file");
        }

        parameter.FileId = fileId;
        parameter.File = file;
        parameter.Value = fileId.ToString();
      }
      else
      {
        // Other kinds go through SetEditableValue and are then checked by deserializing the stored
        // value.
        SetEditableValue(parameter, submitted.Value);
        ValidateParameterValue(parameter, definition, validateValues);
      }

      parameters.Add(parameter);
    }

    foreach (var definition in editableDefinitions.Values)
    {
      var submitted = parameters.FirstOrDefault(parameter => parameter.Name == definition.Name);
      // A mandatory parameter must be submitted. Unless it is a variable, it must also have a
      // non-blank Value.
      if (validateRequired && definition.Mandatory && (submitted is null || (!submitted.IsVariable && string.IsNullOrWhiteSpace(submitted.Value))))
      {
        throw AdminGrpc.Invalid("job.required_parameter");
      }
    }

    return parameters;
  }

  /// <summary>
  /// A variable with no roles is open to every caller. Otherwise the caller needs Administrator or
  /// a shared role, compared case-insensitively, so allowed role "Operator" matches caller role
  /// "operator".
  /// </summary>
  private bool CallerMayUseVariable(Variable variable)
  {
    ArgumentNullException.ThrowIfNull(variable);
    if (variable.Roles is not { } allowedRoles || !allowedRoles.Any())
    {
      return true;
    }

    // Without a request context the caller has no roles and may use only unrestricted variables.
    var currentRoles = _requestAccessor?.Current?.Roles is { } roles
      ? roles
      : new List<string>();
    return currentRoles.Contains("Administrator", StringComparer.OrdinalIgnoreCase) ||
      allowedRoles.Any(role => currentRoles.Contains(role, StringComparer.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Returns the value unchanged unless it is blank, in which case it returns an empty string.
  /// </summary>
  private static string ReadVariableName(string? value) => string.IsNullOrWhiteSpace(value)
    ? string.Empty
    : value;

  private static void ValidateParameterValue(
    JobParameter parameter,
    Daldevel.PowerShellUniversal.Admin.V1.JobRunParameter definition,
    bool validateValues = true)
  {
    // A null value has nothing to check, so it passes.
    if (parameter.Value is null)
    {
      return;
    }

    object? deserialized;
    try
    {
      // Value holds PSSerializer text, and any failure except cancellation becomes an
      // invalid-value error.
      deserialized = System.Management.Automation.PSSerializer.Deserialize(parameter.Value);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      throw AdminGrpc.Invalid("job.invalid_parameter_value");
    }

    var value = deserialized is System.Management.Automation.PSObject psObject
      ? psObject.BaseObject
      : deserialized;

    // Integer needs a boxed int, so a long fails. Date and TimeOnly must be parseable strings.
    // File values are always rejected here because files are handled in BuildParameters.
    var valid = parameter.DisplayType switch
    {
      ParameterType.Integer => value is int,
      ParameterType.Boolean => value is bool or System.Management.Automation.SwitchParameter,
      ParameterType.DateTime => value is DateTime,
      ParameterType.Date => value is string text && DateOnly.TryParse(text, out _),
      ParameterType.TimeOnly => value is string text && TimeOnly.TryParse(text, out _),
      ParameterType.StringArray => value is System.Collections.IEnumerable and not string,
      ParameterType.File => false,
      _ => value is string
    };

    // The type check always applies. Empty strings and empty collections are rejected only for
    // mandatory parameters, and only when value validation is on.
    if (!valid || (validateValues && definition.Mandatory &&
      ((value is string requiredText && string.IsNullOrWhiteSpace(requiredText)) || value is System.Collections.ICollection { Count: 0 })))
    {
      throw AdminGrpc.Invalid("job.invalid_parameter_value");
    }

    // Every item, or the single value, must appear in ValidValues, compared case-insensitively.
    // With ["Red","Blue"], submitting @("red","Green") fails on "Green".
    if (validateValues && definition.ValidValues.Count > 0)
    {
      var submittedValues = value is System.Collections.IEnumerable enumerable and not string
        ? enumerable.Cast<object?>().Select(item => item?.ToString() ?? string.Empty)
        : new[] { value?.ToString() ?? string.Empty };
      if (submittedValues.Any(item => !definition.ValidValues.Contains(item, StringComparer.OrdinalIgnoreCase)))
      {
        throw AdminGrpc.Invalid("job.invalid_parameter_value");
      }
    }
  }
}
