/*
 * Turns server-side workflow graphs and jobs into gRPC messages, converts job parameter values to
 * and from plain editable text, and limits which variables and credentials a script run or
 * parameter upload may refer to. EditableValue parses raw text through SetEditableValue before
 * formatting it, so both methods share one set of parsing rules. RunPortalScriptAsync and
 * UploadPortalParameterAsync each call GetPortalParametersAsync first. That method loads the
 * script's default run options, checks every variable or credential reference through
 * ValidatePortalVariables and PortalVariableAllowed, resolves the parameters, and strips the
 * environment, computer and variable choices from the result.
 */
using System.Globalization;
using System.Text.Json;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using PowerShellUniversal;
using ResourceRef = Daldevel.PowerShellUniversal.Admin.V1.ResourceRef;
using Job = Daldevel.PowerShellUniversal.Admin.V1.Job;
using Script = PowerShellUniversal.Script;
using JobService = Daldevel.PowerShellUniversal.Admin.V1.JobService;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminJobGrpcService : JobService.JobServiceBase
{
    /// <summary>
    /// Copies the workflow model field by field: statuses become their enum names, offsets are
    /// converted through UtcDateTime, and a missing finish time leaves FinishedAt unset. Null text
    /// becomes an empty string because generated protobuf string setters reject null.
    /// </summary>
    private static JobWorkflowVisualization MapWorkflow(PowerShellUniversal.Workflows.WorkflowVisualizationModel model)
    {
        var result = new JobWorkflowVisualization
        {
            WorkflowName = model.WorkflowName,
            InstanceId = model.InstanceId,
            Status = model.Status.ToString(),
            SubStatus = model.SubStatus.ToString(),
            ErrorMessage = model.ErrorMessage ?? string.Empty,
            CreatedAt = AdminGrpc.Timestamp(model.CreatedAt.UtcDateTime),
            FinishedAt = model.FinishedAt.HasValue ? AdminGrpc.Timestamp(model.FinishedAt.Value.UtcDateTime) : null
        };

        // Nodes are added in the model's order; a node with no child job gets an empty ChildJobId.
        foreach (var node in model.Nodes)
        {
            var mappedNode = new JobWorkflowNode
            {
                NodeId = node.NodeId,
                ActivityId = node.ActivityId,
                DisplayName = node.DisplayName,
                TypeName = node.TypeName,
                Status = node.Status.ToString(),
                X = node.X,
                Y = node.Y,
                IsContainer = node.IsContainer,
                Depth = node.Depth,
                PositionIndex = node.PositionIndex,
                Width = node.Width,
                Height = node.Height,
                StartedAt = node.StartedAt.HasValue ? AdminGrpc.Timestamp(node.StartedAt.Value.UtcDateTime) : null,
                CompletedAt = node.CompletedAt.HasValue ? AdminGrpc.Timestamp(node.CompletedAt.Value.UtcDateTime) : null,
                ErrorMessage = node.ErrorMessage ?? string.Empty,
                ScriptPath = node.ScriptPath ?? string.Empty,
                ChildJobId = node.ChildJobId?.ToString() ?? string.Empty
            };
            // Copies all of the node's activity properties into the message's collection before
            // the node joins the result.
            mappedNode.ActivityProperties.Add(node.ActivityProperties);
            result.Nodes.Add(mappedNode);
        }

        // Edges refer to nodes by their node ids; a null label is sent as an empty string.
        result.Edges.Add(model.Edges.Select(edge => new JobWorkflowEdge
        {
            Source = edge.SourceNodeId,
            Target = edge.TargetNodeId,
            Label = edge.Label ?? string.Empty
        }));
        return result;
    }

    /// <summary>
    /// Builds the text a client edits and later sends back through SetEditableValue. A parameter
    /// bound to a variable or judged secure always yields an empty string, so its stored value is
    /// never put into the editable form.
    /// </summary>
    private static string EditableValue(JobParameter parameter)
    {
        if (parameter.IsVariable || IsSecure(parameter))
        {
            return string.Empty;
        }

        // An unserialized script block is shown by reference: FileId first, then the attached
        // File's Id, then the raw Value.
        if (parameter.DisplayType == ParameterType.ScriptBlock && !IsSerializedValue(parameter.Value))
        {
            return parameter.FileId?.ToString(CultureInfo.InvariantCulture)
                ?? parameter.File?.Id.ToString(CultureInfo.InvariantCulture)
                ?? parameter.Value ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(parameter.Value))
        {
            return string.Empty;
        }

        // Text that does not begin with "<Objs" (after leading whitespace) is parsed into a fresh
        // parameter of the same types, so the switch below can read typed fields. For example, an
        // Integer with Value "42" gives IntegerValue 42 and the result "42". Text that cannot be
        // parsed throws here, and "<Objs" text keeps the original parameter's typed fields.
        if (!parameter.Value!.TrimStart().StartsWith("<Objs", StringComparison.Ordinal))
        {
            var converted = new JobParameter { DisplayType = parameter.DisplayType, Type = parameter.Type };
            SetEditableValue(converted, parameter.Value);
            parameter = converted;
        }

        // Booleans come out lowercase, DateTime in round-trip "O" form, and times with seven
        // fractional digits. String arrays come out as a JSON array such as ["a","b"]. DateOnly
        // and TimeOnly fall back to their typed properties when StringValue does not parse.
        return parameter.DisplayType switch
        {
            ParameterType.Boolean => parameter.BoolValue ? "true" : "false",
            ParameterType.Integer => parameter.IntegerValue.ToString(CultureInfo.InvariantCulture),
            ParameterType.DateTime => parameter.DateValue.ToString("O", CultureInfo.InvariantCulture),
            ParameterType.DateOnly => DateOnly.TryParseExact(parameter.StringValue, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
                ? value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : parameter.DateOnly?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty,
            ParameterType.TimeOnly => TimeOnly.TryParse(parameter.StringValue,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
                ? value.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
                : parameter.TimeOnly?.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture)
                  ?? string.Empty,
            ParameterType.StringArray => JsonSerializer.Serialize(parameter.StringArrayValue ?? Array.Empty<string>()),
            _ => parameter.StringValue ?? parameter.DisplayValue ?? string.Empty
        };
    }

    /// <summary>
    /// Parses client text into the typed property that matches DisplayType, throwing the
    /// AdminGrpc.Invalid error on bad input. Blank text clears Value only for String, ScriptBlock
    /// and StringArray. For Boolean, Integer and the date and time types, blank text fails parsing
    /// and throws.
    /// </summary>
    private static void SetEditableValue(JobParameter parameter, string value)
    {
        if (string.IsNullOrWhiteSpace(value) && parameter.DisplayType is ParameterType.String or ParameterType.ScriptBlock
            or ParameterType.StringArray)
        {
            parameter.Value = null;
            return;
        }

        switch (parameter.DisplayType)
        {
            // bool.TryParse accepts "true" or "false" in any letter case and rejects "1" and
            // "yes".
            case ParameterType.Boolean:
                if (!bool.TryParse(value, out var boolean))
                {
                    throw AdminGrpc.Invalid("job.invalid_parameter_value");
                }
                parameter.BoolValue = boolean;
                return;
            // NumberStyles.Integer allows a sign and surrounding whitespace but no group
            // separators, so "1,000" is rejected, as is any value outside the Int32 range.
            case ParameterType.Integer:
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
                {
                    throw AdminGrpc.Invalid("job.invalid_parameter_value");
                }
                parameter.IntegerValue = integer;
                return;
            // RoundtripKind keeps a trailing "Z" or offset as the value's Kind, so text produced
            // by the "O" format parses back to the same value.
            case ParameterType.DateTime:
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var dateTime))
                {
                    throw AdminGrpc.Invalid("job.invalid_parameter_value");
                }
                parameter.DateValue = dateTime;
                return;
            // Only the exact yyyy-MM-dd shape passes; the date is stored as normalized text in
            // StringValue.
            case ParameterType.DateOnly:
                if (!DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
                {
                    throw AdminGrpc.Invalid("job.invalid_parameter_value");
                }
                parameter.StringValue = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                return;
            // Time parsing is lenient: "9:05" is stored as "09:05:00.0000000".
            case ParameterType.TimeOnly:
                if (!TimeOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var time))
                {
                    throw AdminGrpc.Invalid("job.invalid_parameter_value");
                }
                parameter.StringValue = time.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                return;
            // The text must be a JSON array of non-null strings. The literal null and ["a",null]
            // are rejected, and malformed JSON is turned into the same invalid-value error.
            case ParameterType.StringArray:
                try
                {
                    var values = string.IsNullOrWhiteSpace(value)
                        ? Array.Empty<string>()
                        : JsonSerializer.Deserialize<string[]>(value);
                    if (values is null || values.Any(item => item is null))
                    {
                        throw AdminGrpc.Invalid("job.invalid_parameter_value");
                    }
                    parameter.StringArrayValue = values;
                }
                catch (JsonException)
                {
                    throw AdminGrpc.Invalid("job.invalid_parameter_value");
                }
                return;
            // Any other display type keeps the raw text unchanged in StringValue.
            default:
                parameter.StringValue = value;
                return;
        }
    }

    /// <summary>
    /// Maps a job to the admin message with Source fixed to "Portal". A job without a script gets
    /// an empty script id, and its state comes both as the mapped enum and as the status name.
    /// </summary>
    internal static Job MapPortalJob(PowerShellUniversal.Job job)
    {
        var result = new Job
        {
            Resource = new ResourceRef { Id = job.Id.ToString() },
            Script = new ResourceRef
            {
                Id = job.Script?.Id.ToString() ?? "",
                Name = job.ScriptFullPath ?? ""
            },
            State = Map(job.Status),
            Status = job.Status.ToString(),
            StatusDescription = job.StatusDescription ?? "",
            CreatedAt = AdminGrpc.Timestamp(job.CreatedTime),
            StartedAt = AdminGrpc.Timestamp(job.StartTime),
            CompletedAt = AdminGrpc.Timestamp(job.EndTime),
            Source = "Portal"
        };
        return result;
    }

    /// <summary>
    /// Only a job waiting on feedback can have a prompt. The prompt is built from the first
    /// feedback entry not yet marked complete, and null comes back when the lookup has no value or
    /// every entry is complete.
    /// </summary>
    internal async Task<JobDetailPrompt?> GetPortalPromptAsync(PowerShellUniversal.Job job)
    {
        if (job.Status != PowerShellUniversal.JobStatus.WaitingOnFeedback)
        {
            return null;
        }

        var pending = (await this._data.GetJobFeedback(new JobIdRequest(job.Id))).Value?
            .FirstOrDefault(entry => !entry.Complete);
        return pending is null ? null : MapPrompt(job, pending);
    }

    /// <summary>
    /// Defaults are loaded first so ValidatePortalVariables can tell which parameter names are
    /// Credential-typed. Client references are checked before resolution, and the resolved
    /// parameters are checked again afterward. Any reference that is not allowed throws
    /// PermissionDenied.
    /// </summary>
    internal async Task<JobRunOptions> GetPortalParametersAsync(Script script,
        IEnumerable<JobRunParameterValue> values, string parameterSet, ServerCallContext context)
    {
        var defaults = await this.GetJobRunOptionsAsync(new PowerShellUniversal.Job
        {
            ScriptFullPath = script.FullPath
        }, context.CancellationToken);
        this.ValidatePortalVariables(values, defaults, context);
        var options = await this.ResolveRunParametersAsync(new PowerShellUniversal.Job
        {
            ScriptFullPath = script.FullPath
        }, values, parameterSet, context.CancellationToken);
        foreach (var parameter in options.Parameters.Where(parameter =>
                     parameter.IsVariable || parameter.DisplayType == nameof(ParameterType.Credential)))
        {
            if (!string.IsNullOrWhiteSpace(parameter.Variable) && !this.PortalVariableAllowed(parameter.Variable, context))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
        }
        // The filtered names are copied to an array before Clear so the query finishes enumerating
        // before the collection is emptied. The lists and flags cleared below leave the client no
        // environment, computer, variable or run-later choice.
        var credentials = options.Credentials.Where(name =>
            this.PortalVariableAllowed(name, context)).ToArray();
        options.Credentials.Clear();
        options.Credentials.Add(credentials);
        options.Variables.Clear();
        options.Environments.Clear();
        options.Computers.Clear();
        options.Environment = "";
        options.Credential = "";
        options.Computer = "";
        options.ShowEnvironment = false;
        options.ShowCredential = false;
        options.ShowComputer = false;
        options.ShowRunLater = false;
        return options;
    }

    /// <summary>
    /// An unknown variable name is never allowed, and the name must match exactly. A variable with
    /// no roles is open to every caller. Otherwise one of its roles must match the caller, using
    /// the request accessor's roles when present. For example, roles ["Admin"] against accessor
    /// roles ["Operator"] give false with no fallback. IsInRole on the HTTP user is used only when
    /// the accessor, its Current or its Roles is null.
    /// </summary>
    private bool PortalVariableAllowed(string name, ServerCallContext context)
    {
        var variable = this.Database.GetTable<PowerShellUniversal.Variable>().FirstOrDefault(entry => entry.Name == name);
        return variable is not null && (variable.Role is null || !variable.Role.Any() ||
               variable.Role.Any(role => this._requestAccessor?.Current?.Roles?.Contains(role)
                   ?? context.GetHttpContext().User.IsInRole(role)));
    }

    /// <summary>
    /// Checks submitted values that are marked as variables, name a variable, or match a
    /// Credential-typed default parameter by name, ignoring case. The reference is the Variable
    /// field, or the Value when that is blank, since a credential value carries the variable name.
    /// A blank reference is skipped.
    /// </summary>
    private void ValidatePortalVariables(IEnumerable<JobRunParameterValue> values, JobRunOptions options, ServerCallContext context)
    {
        foreach (var value in values.Where(value =>
                     value.IsVariable || !string.IsNullOrWhiteSpace(value.Variable)
                     || options.Parameters.Any(parameter => parameter.Name.Equals(value.Name, StringComparison.OrdinalIgnoreCase)
                         && parameter.DisplayType == nameof(ParameterType.Credential))))
        {
            var reference = string.IsNullOrWhiteSpace(value.Variable) ? value.Value : value.Variable;
            if (!string.IsNullOrWhiteSpace(reference) && !this.PortalVariableAllowed(reference, context))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
        }
    }

    /// <summary>
    /// The call to GetPortalParametersAsync is used only for its permission checks, and its result
    /// is discarded. The upload then goes through UploadParameterAsync for a job that carries only
    /// the script path.
    /// </summary>
    internal async Task<UploadJobParameterResponse> UploadPortalParameterAsync(
        Script script, UploadScriptParameterRequest request, ServerCallContext context)
    {
        await this.GetPortalParametersAsync(script, request.Parameters, request.ParameterSet, context);
        var upload = new UploadJobParameterRequest
        {
            Name = request.Name,
            FileName = request.FileName,
            Data = request.Data,
            ParameterSet = request.ParameterSet
        };
        upload.Parameters.Add(request.Parameters);
        return await this.UploadParameterAsync(new PowerShellUniversal.Job
        {
            ScriptFullPath = script.FullPath
        }, upload, context);
    }

    /// <summary>
    /// Scripts with manual invocation disabled fail with FailedPrecondition before any lookup. Only
    /// parameter names, values and variable references are taken from the client's options.
    /// Environment, credential and every preference come from the script's defaults, after
    /// GetPortalParametersAsync has checked the references.
    /// </summary>
    internal async Task<RerunJobResponse> RunPortalScriptAsync(
        Script script, JobRunOptions options, ServerCallContext context)
    {
        if (script.DisableManualInvocation)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition,
                "job.manual_execution_disabled"));
        }
        var values = options.Parameters.Select(parameter => new JobRunParameterValue
        {
            Name = parameter.Name,
            Value = parameter.Value,
            Variable = parameter.Variable,
            IsVariable = parameter.IsVariable
        }).ToArray();
        var job = new PowerShellUniversal.Job
        {
            ScriptFullPath = script.FullPath
        };
        var defaults = await this.GetJobRunOptionsAsync(job, context.CancellationToken);
        await this.GetPortalParametersAsync(script, values, options.ParameterSet, context);
        var request = new RerunJobRequest
        {
            ParameterSet = options.ParameterSet,
            Environment = defaults.Environment,
            Credential = defaults.Credential,
            DebugPreference = defaults.DebugPreference,
            VerbosePreference = defaults.VerbosePreference,
            InformationPreference = defaults.InformationPreference,
            WarningPreference = defaults.WarningPreference,
            ErrorPreference = defaults.ErrorPreference,
            ProgressPreference = defaults.ProgressPreference
        };
        request.Parameters.Add(values);
        return await this.RunJobAsync(job, request, context, true);
    }

    /// <summary>
    /// Looks up the stored job by id and runs the RequireRerunAsync check before resolving the
    /// submitted parameters against that job.
    /// </summary>
    public override async Task<JobRunOptions> ResolveJobRunParameters(
        ResolveJobRunParametersRequest request, ServerCallContext context)
    {
        var job = await this.FindJobAsync(request.JobId);
        await this.RequireRerunAsync(job, context);
        return await this.ResolveRunParametersAsync(job, request.Parameters, request.ParameterSet, context.CancellationToken);
    }
}
