/*
 * Runs configured AI tools as PowerShell script jobs and lists them, with JSON input schemas, to
 * AI and MCP clients. CallToolAsync finds the tool by its normalized name, checks that it is
 * exposed to MCP and that the caller is authorized, turns the JSON arguments into typed job
 * parameters, applies a shared rate limit to MCP calls, then starts the script and waits a bounded
 * time for the job. It returns only agent-visible output, and its finally block writes one audit
 * record per call, whether the call succeeded, failed or was rejected. ListToolsAsync uses the
 * same authorization check, so callers only see tools they are allowed to call.
 */
using System.ComponentModel;
using System.Management.Automation;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Intelligence.Agent;
using PowerShellUniversal.Intelligence.Mcp.Models;
using PowerShellUniversal.Models.Auditing;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Services;
using StackExchange.Profiling.Internal;
using UniversalAutomation;
using IJobService = UniversalAutomation.IJobService;

namespace PowerShellUniversal.Intelligence.Tools
{
    /// <summary>
    /// Depends on the database for tool, script, parameter and settings rows, and on the job
    /// services to start, wait for and read jobs. The one rate limiter held here is shared by every
    /// MCP call that goes through this instance.
    /// </summary>
    public class AiToolsService : IAiToolsService
    {
        private readonly IDatabase _database;
        private readonly IJobInvokerService _jobInvokerService;
        private readonly IJobDataService _jobDataService;
        private readonly IJobService _jobService;
        private readonly IAuditingService _auditingService;
        private readonly ILogger<AiToolsService> _logger;
        private readonly McpToolRateLimiter _mcpToolRateLimiter;
        /// <summary>
        /// Reserved argument that lets a caller set how long to wait for the job. It is stripped
        /// from the script's arguments, and it is the only argument whose value is written to the
        /// audit log in clear text.
        /// </summary>
        private const string WaitTimeoutArgumentName = "__waitTimeoutSeconds";
        /// <summary>
        /// Used when the tool's own default is zero or negative. Both it and the tool default are
        /// capped by MaxWaitTimeoutSeconds.
        /// </summary>
        private const int DefaultWaitTimeoutSeconds = 30;
        private const int MaxWaitTimeoutSeconds = 600;

        /// <summary>
        /// The shorter constructors chain into the full one and pass null for whichever of auditing
        /// or rate limiting they omit.
        /// </summary>
        public AiToolsService(IDatabase database,
            IJobInvokerService jobInvokerService,
            IJobDataService jobDataService,
            IJobService jobService,
            ILogger<AiToolsService> logger)
            : this(database, jobInvokerService, jobDataService, jobService, logger, null, null)
        {
        }

        public AiToolsService(IDatabase database,
            IJobInvokerService jobInvokerService,
            IJobDataService jobDataService,
            IJobService jobService,
            ILogger<AiToolsService> logger,
            IAuditingService auditingService)
            : this(database, jobInvokerService, jobDataService, jobService, logger, auditingService, null)
        {
        }

        public AiToolsService(IDatabase database,
            IJobInvokerService jobInvokerService,
            IJobDataService jobDataService,
            IJobService jobService,
            ILogger<AiToolsService> logger,
            McpToolRateLimiter mcpToolRateLimiter)
            : this(database, jobInvokerService, jobDataService, jobService, logger, null, mcpToolRateLimiter)
        {
        }

        public AiToolsService(IDatabase database,
            IJobInvokerService jobInvokerService,
            IJobDataService jobDataService,
            IJobService jobService,
            ILogger<AiToolsService> logger,
            IAuditingService auditingService,
            McpToolRateLimiter mcpToolRateLimiter)
        {
            _database = database;
            _jobInvokerService = jobInvokerService;
            _jobDataService = jobDataService;
            _jobService = jobService;
            _logger = logger;
            // A missing auditing service is replaced by a shared no-op, so TryWriteToolAuditAsync
            // never has to check for null.
            _auditingService = auditingService ?? NoOpAuditingService.Instance;
            // Without an injected limiter, this instance creates its own, and that limiter's count
            // covers only calls made through this instance.
            _mcpToolRateLimiter = mcpToolRateLimiter ?? new McpToolRateLimiter();
        }

        /// <summary>
        /// Each early return records the outcome in the audit variables above before the finally
        /// block writes the audit. A path that leaves auditOutcome unchanged is logged as
        /// "validation_failed".
        /// </summary>
        public async Task<CallToolResult> CallToolAsync(CallToolRequest request, CancellationToken cancellationToken)
        {
            AiTool? resolvedTool = null;
            Script? resolvedScript = null;
            Job? toolJob = null;
            // These start empty so the finally-block audit still has values when the call fails
            // before a tool, script or job is found.
            IReadOnlyCollection<JobOutput> visibleOutput = Array.Empty<JobOutput>();
            var scriptArguments = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            var auditOutcome = "validation_failed";
            string? auditErrorMessage = null;
            var auditSuccess = false;

            try
            {
                _logger.LogInformation("CallToolAsync called for tool: {ToolName}", request.ToolName);

                if (string.IsNullOrWhiteSpace(request.ToolName))
                {
                    _logger.LogWarning("Tool name is null or empty");
                    auditErrorMessage = "Tool name is required.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = "Tool name is required."
                            }
                        }
                    };
                }

                // Loads every tool row and normalizes each stored name, then compares it exactly
                // with the requested name. The names ListToolsAsync publishes are built the same
                // way, so a listed name resolves here. If two tools normalize to the same name,
                // the first row wins.
                var mcpTool = _database.GetTable<AiTool>().ToList().FirstOrDefault(x => LocalAiTool.NormalizeName(x.Name) == request.ToolName);
                resolvedTool = mcpTool;
                if (mcpTool == null)
                {
                    _logger.LogWarning("Tool not found: {ToolName}", request.ToolName);
                    auditErrorMessage = $"Tool '{request.ToolName}' not found.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"Tool '{request.ToolName}' not found."
                            }
                        }
                    };
                }

                // Only MCP requests are blocked. A tool that is not marked for MCP can still be
                // called through the plain AI-tool path.
                if (!mcpTool.Mcp && request.Mcp)
                {
                    _logger.LogWarning("Tool {ToolName} is not marked for MCP exposure", request.ToolName);
                    auditErrorMessage = $"Tool '{request.ToolName}' is not available for MCP.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"Tool '{request.ToolName}' is not available for MCP."
                            }
                        }
                    };
                }

                if (!IsUserAuthorizedForTool(mcpTool, request))
                {
                    _logger.LogWarning("User is not authorized to call tool: {ToolName}", request.ToolName);
                    auditErrorMessage = $"You are not authorized to call tool '{request.ToolName}'.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"You are not authorized to call tool '{request.ToolName}'."
                            }
                        }
                    };
                }

                _logger.LogDebug("Found MCP tool: {ToolName}, ScriptPath: {ScriptPath}",
                    mcpTool.Name, mcpTool.ScriptFullPath);

                // The script is matched by its exact full path. Finding the tool but not its
                // script is logged as an error, because the tool points at a script that no longer
                // exists.
                var script = _database.GetTable<Script>().ToList().FirstOrDefault(x => x.FullPath == mcpTool.ScriptFullPath);
                resolvedScript = script;
                if (script == null)
                {
                    _logger.LogError("Script not found for tool: {ToolName}, ScriptPath: {ScriptPath}",
                        mcpTool.Name, mcpTool.ScriptFullPath);
                    auditErrorMessage = $"Script not found for tool '{request.ToolName}'. Script path: {mcpTool.ScriptFullPath}";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"Script not found for tool '{request.ToolName}'. Script path: {mcpTool.ScriptFullPath}"
                            }
                        }
                    };
                }

                var parameters = (await _database.GetTable<ScriptParameter>()
                    .WhereAsync(x => x.ScriptId == script.Id)).ToList();
                // The wait timeout is read before the reserved argument is filtered out, because
                // the filtered dictionary no longer contains it.
                var waitTimeoutSeconds = ResolveWaitTimeoutSeconds(mcpTool, request.Arguments);
                scriptArguments = request.Arguments
                    .Where(x => !IsReservedMcpArgument(x.Key))
                    .ToDictionary(x => x.Key, x => x.Value);

                // Validate required parameters
                var requiredParameters = parameters.Where(x => x.Required).ToList();
                // This check fires only when no script arguments are left after filtering. For
                // example, a call that passes only __waitTimeoutSeconds to a script with a
                // required parameter is rejected. A call that passes any other argument goes on to
                // the invoke step.
                if (!scriptArguments.Any() && requiredParameters.Any())
                {
                    var requiredParamNames = string.Join(", ", requiredParameters.Select(p => p.Name));
                    _logger.LogWarning("No arguments provided for tool: {ToolName}, but required parameters exist: {RequiredParams}",
                        request.ToolName, requiredParamNames);
                    auditErrorMessage = $"Required parameters missing: {requiredParamNames}";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"Required parameters missing: {requiredParamNames}"
                            }
                        }
                    };
                }

                // Builds a case-insensitive map from parameter name to metadata. Rows with blank
                // names are dropped, and when two rows share a name in any casing, the first one
                // is used. An argument with no entry gets null metadata and is typed from its JSON
                // value alone.
                var parameterMetadata = parameters
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

                var jobParameters = scriptArguments
                    .Select(x =>
                    {
                        parameterMetadata.TryGetValue(x.Key, out var metadata);
                        return CreateJobParameter(x.Key, x.Value, metadata);
                    }).ToList();

                // The rate limit is checked only after all validation has passed, so calls that
                // are rejected earlier never reach the limiter. Non-MCP calls skip it entirely.
                if (request.Mcp && !TryAcquireMcpToolRateLimit())
                {
                    _logger.LogWarning("MCP tool call for {ToolName} was rejected because the global rate limit was reached.",
                        request.ToolName);
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = "MCP tool requests are rate limited. Please try again in a minute."
                            }
                        }
                    };
                }

                _logger.LogDebug("Invoking script: {ScriptPath} with {ParameterCount} parameters", 
                    script.FullPath, jobParameters.Count);

                var jobSource = request.Mcp ? JobSource.McpTool : JobSource.AiTool;
                InvokeScriptResponse response;
                // The job runs as the requesting user with that user's roles, and it is linked to
                // the parent job when one is given. Blank Environment or Computer values on the
                // tool are passed as null rather than as empty strings.
                response = await _jobInvokerService.InvokeScript(new JobContext()
                {
                    ScriptFullPath = script.FullPath,
                    JobParameters = jobParameters,
                    Source = jobSource,
                    Environment = string.IsNullOrWhiteSpace(mcpTool.Environment) ? null : mcpTool.Environment,
                    Computer = string.IsNullOrWhiteSpace(mcpTool.Computer) ? null : mcpTool.Computer,
                    ParentJobId = request.ParentJobId,
                    UserName = request.UserIdentityName,
                    Roles = request.UserRoles.ToArray() 
                });

                _logger.LogDebug("Script invoked successfully. JobId: {JobId}", response.JobId);

                // The job is read back by the ID the invoker returned. If that row cannot be
                // found, the call ends with an error, and no wait or output read takes place.
                var job = await _database.GetTable<Job>().GetMinimalJobAsync(response.JobId);
                toolJob = job;
                if (job == null)
                {
                    _logger.LogError("Failed to retrieve job: {JobId}", response.JobId);
                    auditErrorMessage = $"Failed to retrieve job {response.JobId}.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"Failed to retrieve job {response.JobId}."
                            }
                        }
                    };
                }

                _logger.LogDebug("Waiting for job to complete: {JobId}", job.Id);
                // Waits at most waitTimeoutSeconds. The job object that comes back is used for the
                // status checks below.
                job = await _jobService.WaitJobAsync(job, waitTimeoutSeconds);

                // A job that is still running is not an error of the job itself. The caller gets
                // the job ID so it can fetch the output later through the job output tool, and the
                // audit records "timeout".
                if (!IsTerminalJobStatus(job.Status))
                {
                    _logger.LogWarning(
                        "Job {JobId} is still running after wait timeout ({WaitTimeoutSeconds}s). Status: {JobStatus}",
                        job.Id,
                        waitTimeoutSeconds,
                        job.Status);
                    auditOutcome = "timeout";
                    auditErrorMessage = $"Tool job is still running after the wait timeout ({waitTimeoutSeconds}s). JobId: {job.Id}, Status: {job.Status}.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = $"Tool job is still running after the wait timeout ({waitTimeoutSeconds}s). JobId: {job.Id}, Status: {job.Status}. You can retrieve the output once the job completes with the built-in MCP job output tool."
                            }
                        }
                    };
                }

                var messages = (await _jobDataService.GetJobOutput(job.Id)).ToList();
                // Output is read only after the job has finished, so the result is final. Only
                // Information, Output and Warning messages are kept, both for the reply and for
                // the audit summary.
                visibleOutput = messages.Where(x => IsAgentVisibleOutputType(x.Type)).ToList();

                // A finished job whose status is not in the failure list counts as a success. The
                // failure reply still includes any visible output, which helps the agent see why
                // the tool failed.
                if (IsFailedJobStatus(job.Status))
                {
                    _logger.LogWarning(
                        "Tool job {JobId} for {ToolName} completed with failure status {Status}",
                        job.Id,
                        request.ToolName,
                        job.Status);
                    auditOutcome = "job_failed";
                    auditErrorMessage = $"Tool '{request.ToolName}' failed. JobId: {job.Id}, Status: {job.Status}.";
                    return new CallToolResult
                    {
                        IsError = true,
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = BuildFailedJobFeedback(request.ToolName, job, visibleOutput)
                            }
                        }
                    };
                }

                if (!visibleOutput.Any())
                {
                    _logger.LogWarning("Job {JobId} completed but produced no agent-visible output", job.Id);
                    auditSuccess = true;
                    auditOutcome = "completed_no_output";
                    // A successful job with no visible output is still a success, but the reply
                    // carries fixed text instead of an empty body.
                    return new CallToolResult
                    {
                        Content = new List<ContentBlock>
                        {
                            new TextContentBlock
                            {
                                Text = "Job completed successfully with no output."
                            }
                        }
                    };
                }

                // Each line has the form "Type - Message". For example, an Output message "42" and
                // a Warning message "disk low" become "Output - 42\nWarning - disk low".
                var consoleOutput = string.Join("\n", visibleOutput.Select(m => $"{m.Type} - {m.Message}"));
                _logger.LogInformation("Job {JobId} completed successfully with {OutputCount} agent-visible output messages", 
                    job.Id, visibleOutput.Count);
                auditSuccess = true;
                auditOutcome = "completed";

                return new CallToolResult
                {
                    Content = new List<ContentBlock>
                    {
                        new TextContentBlock
                        {
                            Text = consoleOutput
                        }
                    }
                };
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogWarning(ex, "Tool execution was cancelled: {ToolName}", request.ToolName);
                auditOutcome = "cancelled";
                auditErrorMessage = "Tool execution was cancelled.";
                return new CallToolResult
                {
                    IsError = true,
                    Content = new List<ContentBlock>
                    {
                        new TextContentBlock
                        {
                            Text = "Tool execution was cancelled."
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while executing tool: {ToolName}", request.ToolName);
                auditOutcome = "unexpected_error";
                auditErrorMessage = ex.Message;

                // The exception message goes both into the audit and into the reply returned to
                // the caller.
                return new CallToolResult
                {
                    IsError = true,
                    Content = new List<ContentBlock>
                    {
                        new TextContentBlock
                        {
                            Text = $"Tool '{request.ToolName}' failed with an unexpected server error: {ex.Message}"
                        }
                    }
                };
            }
            finally
            {
                // Runs on every path, including the early validation returns and both catch
                // blocks. TryWriteToolAuditAsync handles its own errors, so a failed audit write
                // cannot replace the result being returned.
                await TryWriteToolAuditAsync(
                    request,
                    resolvedTool,
                    resolvedScript,
                    toolJob,
                    scriptArguments,
                    visibleOutput,
                    auditSuccess,
                    auditOutcome,
                    auditErrorMessage).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds the tool list from the database. It applies the MCP-exposure filter only to MCP
        /// requests, and the authorization filter to every request.
        /// </summary>
        public async Task<ListToolsResult> ListToolsAsync(Mcp.Models.ListToolsRequest request, CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("ListToolsAsync called");
                
                var tools = new List<Tool>();
                var localTools = _database.GetTable<AiTool>().ToList();

                if (request.Mcp)
                {
                    localTools = localTools.Where(x => x.Mcp).ToList();
                }

                _logger.LogDebug("Found {ToolCount} MCP tools to process", localTools.Count);

                // Each tool is processed inside its own try block, so a broken tool is logged and
                // skipped without dropping the rest of the list.
                foreach (var mcpTool in localTools)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(mcpTool.Name))
                        {
                            _logger.LogWarning("Skipping MCP tool with null or empty name. ScriptPath: {ScriptPath}", mcpTool.ScriptFullPath);
                            continue;
                        }

                        if (!IsUserAuthorizedForTool(mcpTool, request))
                        {
                            _logger.LogDebug("User is not authorized to see tool: {ToolName}", mcpTool.Name);
                            continue;
                        }

                        _logger.LogDebug("Processing MCP tool: {ToolName}, ScriptPath: {ScriptPath}", 
                            mcpTool.Name, mcpTool.ScriptFullPath);

                        // Tools whose script no longer exists are left out of the list instead of
                        // being published with an empty schema.
                        var script = await _database.GetTable<Script>().FirstOrDefaultAsync(x => x.FullPath == mcpTool.ScriptFullPath);
                        if (script == null)
                        {
                            _logger.LogWarning("Script not found for MCP tool: {ToolName}, ScriptPath: {ScriptPath}", 
                                mcpTool.Name, mcpTool.ScriptFullPath);
                            continue;
                        }

                        var parameters = (await _database.GetTable<ScriptParameter>()
                            .WhereAsync(x => x.ScriptId == script.Id)).ToList();

                        // The schema is built from the script's parameters and the tool's default
                        // wait timeout.
                        var schemaBuilder = AiToolJsonSchemaBuilder.Create(parameters, mcpTool.DefaultMaxWaitTimeoutSeconds);

                        // The published name is the normalized form that CallToolAsync matches
                        // against. The description falls back to the script's description when the
                        // tool's own description is blank.
                        var tool = new Tool
                        {
                            Name = LocalAiTool.NormalizeName(mcpTool.Name),
                            Description = mcpTool.Description.IsNullOrWhiteSpace() ? script.Description : mcpTool.Description,
                            Title = script.Name,
                            InputSchema = schemaBuilder
                        };

                        tools.Add(tool);
                        _logger.LogDebug("Successfully processed MCP tool: {ToolName}", mcpTool.Name);
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogError(ex, "JSON serialization error while processing MCP tool: {ToolName}", mcpTool.Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error processing MCP tool: {ToolName}", mcpTool.Name);
                    }
                }

                _logger.LogInformation("Successfully processed {ToolCount} tools", tools.Count);
                return new ListToolsResult { Tools = tools };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in ListToolsAsync");
                return new ListToolsResult { Tools = new List<Tool>() };
            }
        }

        /// <summary>
        /// Tools not marked Authenticated are open to every caller. For authenticated tools, the
        /// caller must be authenticated, and when the tool lists roles, the caller needs at least
        /// one of them, compared ignoring case. A tool with an empty role list allows any
        /// authenticated user.
        /// </summary>
        private bool IsUserAuthorizedForTool(AiTool aiTool, IAuthenticatedRequest request)
        {
            if (aiTool.Authenticated)
            {
                if (!request.IsAuthenticated)
                {
                    _logger.LogDebug("Tool {ToolName} requires authentication, but user is not authenticated", aiTool.Name);
                    return false;
                }

                if (aiTool.Roles.Any() && !aiTool.Roles.Any(role => request.UserRoles.Contains(role, StringComparer.OrdinalIgnoreCase)))
                {
                    _logger.LogDebug("Tool {ToolName} requires roles [{Roles}], but user does not have any of them",
                        aiTool.Name, string.Join(", ", aiTool.Roles));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the per-minute limit from the first settings row on every call, so a change to the
        /// setting takes effect without a restart. When no settings row exists, 0 is passed to the
        /// limiter.
        /// </summary>
        private bool TryAcquireMcpToolRateLimit()
        {
            var limitPerMinute = _database.GetTable<Settings>()?.FirstOrDefault()?.McpToolRateLimitPerMinute ?? 0;
            return _mcpToolRateLimiter.TryAcquire(limitPerMinute);
        }

        /// <summary>
        /// The parameter's DisplayType and Type come from the script metadata, or default to String
        /// when there is none. A JSON null or undefined value keeps those defaults and leaves
        /// StringValue null. Otherwise the display type is tried first, and the JSON value kind is
        /// the fallback. For example, a value of 3.5 with Integer display goes through
        /// SetNumberValue as int: the Int32 and Int64 parses fail, so it is stored as a decimal.
        /// </summary>
        internal static JobParameter CreateJobParameter(string name, JsonElement value, ScriptParameter? metadata)
        {
            var parameter = new JobParameter
            {
                Name = name,
                DisplayType = metadata?.DisplayType ?? ParameterType.String,
                Type = metadata?.Type ?? typeof(string).FullName ?? "System.String"
            };

            if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                parameter.StringValue = null;
                return parameter;
            }

            if (TryMapKnownDisplayType(parameter, value, metadata?.DisplayType))
            {
                return parameter;
            }

            return value.ValueKind switch
            {
                JsonValueKind.String => SetStringValue(parameter, value.GetString()),
                JsonValueKind.True or JsonValueKind.False => SetBooleanValue(parameter, value.GetBoolean(), metadata?.Type),
                JsonValueKind.Number => SetNumberValue(parameter, value, metadata?.Type),
                JsonValueKind.Object or JsonValueKind.Array => SetStructuredValue(parameter, value),
                _ => SetStringValue(parameter, value.ToString())
            };
        }

        /// <summary>
        /// Returns true only when the JSON value has the shape the display type expects. A value
        /// with any other shape, such as an unparsable date string, returns false and is handled by
        /// the value-kind switch in CreateJobParameter.
        /// </summary>
        private static bool TryMapKnownDisplayType(JobParameter parameter, JsonElement value, ParameterType? displayType)
        {
            if (displayType.HasValue)
            {
                switch (displayType.GetValueOrDefault())
                {
                    case ParameterType.Boolean:
                        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        {
                            // parameter.Type already holds the metadata type at this point, so a
                            // switch parameter keeps its SwitchParameter type. Every other boolean
                            // is stored as System.Boolean.
                            SetBooleanValue(parameter, value.GetBoolean(), parameter.Type == typeof(SwitchParameter).FullName
                                ? parameter.Type
                                : typeof(bool).FullName ?? "System.Boolean");
                            return true;
                        }
                        break;
                    case ParameterType.Integer:
                        if (value.ValueKind == JsonValueKind.Number)
                        {
                            SetNumberValue(parameter, value, typeof(int).FullName);
                            return true;
                        }
                        break;
                    case ParameterType.StringArray:
                        if (value.ValueKind == JsonValueKind.Array)
                        {
                            // Each array element is converted with ToString, so a string element
                            // keeps its text and a number element becomes its JSON text. For
                            // example, ["a", 2] becomes "a" and "2".
                            parameter.StringArrayValue = value.EnumerateArray().Select(x => x.ToString()).ToArray();
                            parameter.Type = typeof(string[]).FullName ?? "System.String[]";
                            return true;
                        }
                        break;
                    case ParameterType.DateTime:
                        // Parsing uses DateTime.TryParse with the current culture's rules. A
                        // string that does not parse falls through and is stored as a plain
                        // string.
                        if (value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var dateTimeValue))
                        {
                            parameter.DateValue = dateTimeValue;
                            parameter.Type = typeof(DateTime).FullName ?? "System.DateTime";
                            return true;
                        }
                        break;
                    case ParameterType.DateOnly:
                        if (value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var dateOnlyValue))
                        {
                            parameter.DateOnly = dateOnlyValue;
                            parameter.Type = "System.DateOnly";
                            return true;
                        }
                        break;
                    case ParameterType.TimeOnly:
                        if (value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var timeOnlyValue))
                        {
                            parameter.TimeOnly = timeOnlyValue;
                            parameter.Type = "System.TimeOnly";
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

        private static JobParameter SetStringValue(JobParameter parameter, string? value)
        {
            parameter.StringValue = value;
            parameter.Type = typeof(string).FullName ?? "System.String";
            return parameter;
        }

        private static JobParameter SetBooleanValue(JobParameter parameter, bool value, string? targetType)
        {
            parameter.BoolValue = value;
            // A blank target type falls back to System.Boolean. Otherwise the given type name,
            // usually the script's declared type, is kept.
            parameter.Type = string.IsNullOrWhiteSpace(targetType) ? typeof(bool).FullName ?? "System.Boolean" : targetType;
            return parameter;
        }

        /// <summary>
        /// Matches keywords in the lowercased target type name, and the first keyword whose parse
        /// succeeds wins. "System.Decimal" hits the decimal branch and "System.Byte" the byte
        /// branch. "System.Int64" contains none of the keywords, so a value such as 5000000000
        /// fails the Int32 parse and is stored by the generic Int64 branch.
        /// </summary>
        private static JobParameter SetNumberValue(JobParameter parameter, JsonElement value, string? targetType)
        {
            var normalizedType = targetType?.ToLowerInvariant();

            if (normalizedType?.Contains("long") == true && value.TryGetInt64(out var longValue))
            {
                parameter.Value = PSSerializer.Serialize(longValue);
                parameter.Type = typeof(long).FullName ?? "System.Int64";
                return parameter;
            }

            if (normalizedType?.Contains("short") == true && value.TryGetInt16(out var shortValue))
            {
                parameter.Value = PSSerializer.Serialize(shortValue);
                parameter.Type = typeof(short).FullName ?? "System.Int16";
                return parameter;
            }

            if (normalizedType?.Contains("byte") == true && value.TryGetByte(out var byteValue))
            {
                parameter.Value = PSSerializer.Serialize(byteValue);
                parameter.Type = typeof(byte).FullName ?? "System.Byte";
                return parameter;
            }

            if (normalizedType?.Contains("decimal") == true && value.TryGetDecimal(out var decimalValue))
            {
                parameter.Value = PSSerializer.Serialize(decimalValue);
                parameter.Type = typeof(decimal).FullName ?? "System.Decimal";
                return parameter;
            }

            if ((normalizedType?.Contains("double") == true || normalizedType?.Contains("float") == true) && value.TryGetDouble(out var floatValue))
            {
                parameter.Value = PSSerializer.Serialize(floatValue);
                // One of the two keywords matched, so normalizedType is not null here. "float"
                // selects Single, and anything else in this branch selects Double.
                parameter.Type = normalizedType.Contains("float") == true
                    ? typeof(float).FullName ?? "System.Single"
                    : typeof(double).FullName ?? "System.Double";
                return parameter;
            }

            // Only Int32 values go into IntegerValue. Every other numeric type is stored as
            // PowerShell-serialized text in Value, with its type name set alongside.
            if (value.TryGetInt32(out var intValue))
            {
                parameter.IntegerValue = intValue;
                parameter.Type = typeof(int).FullName ?? "System.Int32";
                return parameter;
            }

            if (value.TryGetInt64(out var genericLongValue))
            {
                parameter.Value = PSSerializer.Serialize(genericLongValue);
                parameter.Type = typeof(long).FullName ?? "System.Int64";
                return parameter;
            }

            if (value.TryGetDecimal(out var genericDecimalValue))
            {
                parameter.Value = PSSerializer.Serialize(genericDecimalValue);
                parameter.Type = typeof(decimal).FullName ?? "System.Decimal";
                return parameter;
            }

            // This is the last fallback, reached only when the number does not fit Int32, Int64 or
            // decimal.
            parameter.Value = PSSerializer.Serialize(value.GetDouble());
            parameter.Type = typeof(double).FullName ?? "System.Double";
            return parameter;
        }

        private static JobParameter SetStructuredValue(JobParameter parameter, JsonElement value)
        {
            // Objects and arrays are passed through as their raw JSON text, with type "PSObject",
            // and are not converted here.
            parameter.Value = value.GetRawText();
            parameter.Type = "PSObject";
            return parameter;
        }

        private static bool IsAgentVisibleOutputType(JobOutputType outputType)
        {
            return outputType is JobOutputType.Information or JobOutputType.Output or JobOutputType.Warning;
        }

        /// <summary>
        /// A finished job has stopped, so its output is final.
        /// </summary>
        private static bool IsTerminalJobStatus(JobStatus status)
        {
            return status.IsFinished();
        }

        /// <summary>
        /// Failed, Canceled, TimedOut and SkippedLimit all count as failure. Any other finished
        /// status counts as success in CallToolAsync.
        /// </summary>
        private static bool IsFailedJobStatus(JobStatus status)
        {
            return status is JobStatus.Failed or JobStatus.Canceled or JobStatus.TimedOut or JobStatus.SkippedLimit;
        }

        /// <summary>
        /// Output lines use the same "Type - Message" format as a successful reply, and they follow
        /// a header that names the tool, the job ID and the status. With no visible output, a
        /// single sentence saying so replaces the lines.
        /// </summary>
        private static string BuildFailedJobFeedback(string requestedToolName, Job job, IReadOnlyCollection<JobOutput> visibleOutput)
        {
            var header = $"Tool '{requestedToolName}' failed. JobId: {job.Id}, Status: {job.Status}.";
            if (visibleOutput.Count == 0)
            {
                return $"{header} No tool output was produced.";
            }

            var output = string.Join("\n", visibleOutput.Select(x => $"{x.Type} - {x.Message}"));
            return $"{header}\n{output}";
        }

        /// <summary>
        /// Matched ignoring case, so "__WaitTimeoutSeconds" is also removed before arguments are
        /// passed to the script.
        /// </summary>
        private static bool IsReservedMcpArgument(string argumentName)
        {
            return argumentName.Equals(WaitTimeoutArgumentName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A tool default of zero or less becomes 30, and a larger default is capped at 600. A
        /// requested value above zero overrides the default and is also capped at 600, so it may
        /// exceed the tool's own default. For example, with a tool default of 900 and no request,
        /// the result is 600; a request of 45 gives 45; a request of -5 gives the default.
        /// </summary>
        private static int ResolveWaitTimeoutSeconds(AiTool tool, Dictionary<string, JsonElement> arguments)
        {
            var defaultWaitTimeout = tool.DefaultMaxWaitTimeoutSeconds <= 0
                ? DefaultWaitTimeoutSeconds
                : Math.Min(tool.DefaultMaxWaitTimeoutSeconds, MaxWaitTimeoutSeconds);

            if (!TryGetIntArgument(arguments, WaitTimeoutArgumentName, out var requestedWaitTimeout))
            {
                return defaultWaitTimeout;
            }

            if (requestedWaitTimeout <= 0)
            {
                return defaultWaitTimeout;
            }

            return Math.Min(requestedWaitTimeout, MaxWaitTimeoutSeconds);
        }

        /// <summary>
        /// Tries an exact key lookup first, then scans the keys ignoring case. When no key matches,
        /// the scan returns a default pair whose key is null, and the blank-key check turns that
        /// into false. The value is accepted as an in-range JSON integer or as a string such as
        /// "120" that parses as an int.
        /// </summary>
        private static bool TryGetIntArgument(Dictionary<string, JsonElement> arguments, string key, out int value)
        {
            value = 0;
            if (!arguments.TryGetValue(key, out var element))
            {
                var caseInsensitive = arguments.FirstOrDefault(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrWhiteSpace(caseInsensitive.Key))
                {
                    return false;
                }

                element = caseInsensitive.Value;
            }

            if (element.ValueKind == JsonValueKind.Number)
            {
                return element.TryGetInt32(out value);
            }

            return element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out value);
        }

        /// <summary>
        /// Builds one audit record from whatever the call managed to resolve. Tool, script and job
        /// may each be null, depending on where the call stopped. The script path prefers the
        /// resolved script and falls back to the tool's configured path.
        /// </summary>
        private async Task TryWriteToolAuditAsync(
            CallToolRequest request,
            AiTool? resolvedTool,
            Script? resolvedScript,
            Job? toolJob,
            IReadOnlyDictionary<string, JsonElement> scriptArguments,
            IReadOnlyCollection<JobOutput> visibleOutput,
            bool success,
            string outcome,
            string? errorMessage)
        {
            try
            {
                var scriptPath = resolvedScript?.FullPath ?? resolvedTool?.ScriptFullPath;
                var auditRecord = new AuditRecord
                {
                    Feature = request.Mcp ? "mcp-tool" : "ai-tool",
                    Action = AuditActionType.Execute,
                    Resource = new AuditResource
                    {
                        Type = request.Mcp ? "mcp-tool" : "ai-tool",
                        Name = resolvedTool?.Name ?? request.ToolName,
                        Identifier = resolvedTool?.Id.ToString(),
                        Path = scriptPath
                    },
                    UserName = request.UserIdentityName,
                    Success = success,
                    Outcome = outcome,
                    ErrorMessage = errorMessage,
                    Data = new Dictionary<string, object?>
                    {
                        ["transport"] = request.Mcp ? "mcp" : "ai-tool",
                        ["requestedToolName"] = request.ToolName,
                        ["resolvedToolName"] = resolvedTool?.Name,
                        ["scriptPath"] = scriptPath,
                        ["parentJobId"] = request.ParentJobId,
                        ["jobId"] = toolJob?.Id,
                        ["jobStatus"] = toolJob?.Status.ToString(),
                        ["requestArguments"] = SerializeAuditedArguments(request.Arguments),
                        ["scriptArguments"] = SerializeAuditedArguments(scriptArguments),
                        ["outputSummary"] = CreateOutputSummary(visibleOutput)
                    }
                };

                // The write is not tied to the request's token. Any exception from the write is
                // logged and swallowed, so an audit failure never changes the tool result.
                await _auditingService.WriteAsync(auditRecord, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to write tool audit event for {ToolName}", request.ToolName);
            }
        }

        /// <summary>
        /// Keys are kept and values are replaced. For example, { "__waitTimeoutSeconds": 60,
        /// "password": "x" } is recorded as { "__waitTimeoutSeconds": "60", "password":
        /// "[REDACTED]" }.
        /// </summary>
        private static Dictionary<string, object?> SerializeAuditedArguments(
            IReadOnlyDictionary<string, JsonElement> arguments)
        {
            return arguments.ToDictionary(
                x => x.Key,
                x => IsAllowlistedAuditArgument(x.Key) ? (object?)x.Value.GetRawText() : "[REDACTED]",
                StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsAllowlistedAuditArgument(string argumentName)
        {
            return argumentName.Equals(WaitTimeoutArgumentName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, three Output messages and one Warning give count 4 and types { Output: 3,
        /// Warning: 1 }, with the types sorted by name ignoring case.
        /// </summary>
        private static Dictionary<string, object?> CreateOutputSummary(
            IReadOnlyCollection<JobOutput> visibleOutput)
        {
            var outputTypes = visibleOutput
                .GroupBy(x => x.Type.ToString(), StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => (object?)x.Count(), StringComparer.OrdinalIgnoreCase);

            return new Dictionary<string, object?>
            {
                ["count"] = visibleOutput.Count,
                ["types"] = outputTypes
            };
        }

        /// <summary>
        /// Used when no auditing service is supplied. Writes are dropped and finish at once, so the
        /// finally-block audit call still completes.
        /// </summary>
        private sealed class NoOpAuditingService : IAuditingService
        {
            public static NoOpAuditingService Instance { get; } = new NoOpAuditingService();

            public Task WriteAsync(AuditRecord auditRecord, CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }
    }
}
