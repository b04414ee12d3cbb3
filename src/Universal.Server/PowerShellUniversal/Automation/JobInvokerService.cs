/*
 * Creates job records for workflows, scripts and AI prompts and hands them to a background
 * dispatcher. Each invoke method first looks up its target and resolves the caller's security
 * context, identity, roles and permissions, then builds a Job in memory. It then runs, through the
 * optional job-invoke middleware, a step that inserts the job and its parameters, persists the
 * protected security context under the new job id and enqueues JobDispatcher.Execute with the
 * requested delay. RetryJob copies a stored job and its parameters into a new job that shares the
 * original's parent, and ResolveScriptVersion pins the script's commit id or module version to a
 * job.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Claims;
using System.Threading.Tasks;
using Hangfire;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.Extensibility.Persistence.Extensions;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Models.Intelligence;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;
using Hangfire.Storage;
using Google.Protobuf.WellKnownTypes;
using Hangfire.Common;
using System.Runtime.CompilerServices;
using PowerShellUniversal.Models.Workflows;
using PowerShellUniversal.Services;

namespace PowerShellUniversal.Automation
{
    /// <summary>
    /// Registered as the IJobInvokerService implementation with a transient lifetime, so each
    /// resolution gets a fresh instance over the injected services.
    /// </summary>
    [Service(typeof(IJobInvokerService), ServiceLifetime.Transient)]
    public class JobInvokerService : IJobInvokerService
    {
        readonly IIdentityService _identityService;
        readonly IDatabase _database;
        readonly IJobService _jobService;
        readonly ILogger<JobInvokerService> _logger;
        /// <summary>
        /// Creates security contexts, which receive an Id stored on the job, and looks up existing
        /// ones by a supplied SecurityContextId.
        /// </summary>
        readonly IIntegratedAuthCache _authCache;
        /// <summary>
        /// When its Current is set, that context takes precedence over the HTTP user and any id in
        /// the payload.
        /// </summary>
        readonly IIntegratedRequestContextAccessor _integratedRequestContextAccessor;
        /// <summary>
        /// Turns ordinary job parameter values into the stored serialized form before insertion.
        /// </summary>
        readonly ScriptParameterParser _scriptParameterParser;
        readonly IHttpContextAccessor _accessor;
        readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Used with _dataProtectionProvider only by JobSecurityContextProtection.Persist, which
        /// stores each job's security context under its job id.
        /// </summary>
        readonly JobStorage _jobStorage;
        readonly IDataProtectionProvider _dataProtectionProvider;
        /// <summary>
        /// Optional. When null, or when it has no job-invoke middleware, jobs are created directly
        /// with no middleware step.
        /// </summary>
        readonly IMiddlewarePipeline? _middlewarePipeline;

        /// <summary>
        /// The middleware pipeline parameter defaults to null, so the service can be built where no
        /// pipeline is registered.
        /// </summary>
        public JobInvokerService(IIdentityService identityService, IDatabase database, IJobService jobService, ILogger<JobInvokerService> logger, IIntegratedAuthCache authCache, IIntegratedRequestContextAccessor integratedRequestContextAccessor, ScriptParameterParser scriptParameterParser, IHttpContextAccessor accessor, IServiceProvider serviceProvider, JobStorage jobStorage, IDataProtectionProvider dataProtectionProvider, IMiddlewarePipeline? middlewarePipeline = null)
        {
            _identityService = identityService;
            _database = database;
            _jobService = jobService;
            _logger = logger;
            _authCache = authCache;
            _integratedRequestContextAccessor = integratedRequestContextAccessor;
            _scriptParameterParser = scriptParameterParser;
            _accessor = accessor;
            _serviceProvider = serviceProvider;
            _jobStorage = jobStorage;
            _dataProtectionProvider = dataProtectionProvider;
            _middlewarePipeline = middlewarePipeline;
        }

        /// <summary>
        /// Returns NotFound when no workflow has the name given in ScriptFullPath, NotAuthorized
        /// when a supplied security context id can't be resolved, and otherwise the result of the
        /// middleware-wrapped creation step.
        /// </summary>
        [Permission("automation.workflows", "execute")]
        public async ValueTask<InvokeScriptResponse> InvokeWorkflow(JobContext jobContext)
        {
            // A null request is replaced by a default context, so the property reads below need no
            // null checks.
            jobContext ??= new JobContext();
            var workflow = await _database.GetTable<Workflow>().FirstOrDefaultAsync(m => m.Name == jobContext.ScriptFullPath);

            if (workflow == null)
                return new InvokeScriptResponse { ResultType = ResponseType.NotFound };

            // The flag is set only when no request context or authenticated HTTP user exists and a
            // SecurityContextId was given that the cache could not resolve.
            var trustedSecurityContext = ResolveTrustedSecurityContext(jobContext, out var invalidSecurityContextId);

            if (invalidSecurityContextId)
                return new InvokeScriptResponse { ResultType = ResponseType.NotAuthorized };

            var (identity, appToken) = ResolveIdentity(jobContext, trustedSecurityContext);

            var batch = false;
            var computerName = jobContext.Computer;

            // "any", in any letter case, means no particular computer, leaving the choice to the
            // default run-on setting further down.
            if (computerName.EqualsIgnoreCase("any"))
                computerName = null;
            else if (computerName?.EndsWith("(All)", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // Strips the suffix plus the preceding space: 6 characters, " (All)". For "Web
                // (All)" (9 chars) the group name is "Web". A value of exactly "(All)" is 5
                // characters and yields an empty group name.
                var computerGroupName = computerName.Substring(0, Math.Max(0, computerName.Length - 6));
                // Only the "(All)" form marks the job as a batch. "(Any)" names a group without
                // batching.
                batch = true;
                jobContext.ComputerGroup = computerGroupName;
                jobContext.ComputerGroupInvocationType = ComputerGroupInvocationType.All;
                computerName = null;
            }
            else if (computerName?.EndsWith("(Any)", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // Strips " (Any)". For "Linux (Any)" (11 characters) the group name is "Linux" and
                // the invocation type is Any.
                var computerGroupName = computerName.Substring(0, computerName.Length - 6);
                jobContext.ComputerGroup = computerGroupName;
                jobContext.ComputerGroupInvocationType = ComputerGroupInvocationType.Any;
                computerName = null;
            }

            // Entity for the named computer, or null when none matches. Both group forms clear
            // computerName first.
            var computer = _database.GetTable<Computer>().Where(x => x.Name == computerName).FirstOrDefault();
            // Workflows get no delegation roles. The roles string is split on commas only to build
            // the context.
            var (roles, permissions) = ResolveRolesAndPermissions(jobContext, identity, trustedSecurityContext);
            var securityContext = _authCache.CreateContext(identity, roles?.Split(","), permissions, null);

            // Schedule holds the schedule's name looked up by ScheduleId, or null when that lookup
            // finds nothing.
            var job = new Job
            {
                Identity = identity,
                AppToken = appToken,
                ScriptFullPath = workflow.Name,
                ReadPermission = workflow.ReadPermission,
                CreatedTime = DateTime.UtcNow,
                Debug = jobContext.Debug,
                Computer = computer,
                AccessToken = jobContext.AccessToken,
                RefreshToken = jobContext.RefreshToken,
                IdToken = jobContext.IdToken,
                ComputerName = computerName,
                Triggered = jobContext.Triggered,
                Trigger = jobContext.TriggerName,
                Roles = roles,
                Notes = jobContext.Notes,
                Resource = jobContext.Resource,
                SecurityContextId = securityContext.Id,
                Tags = jobContext.Tags,
                Schedule = (await _database.GetTable<Schedule>().GetAsync(jobContext.ScheduleId))?.Name,
                ScheduleId = jobContext.ScheduleId,
                Batch = batch,
                ComputerGroup = jobContext.ComputerGroup,
                ComputerGroupInvocationType = jobContext.ComputerGroupInvocationType,
                Source = jobContext.Source,
                ArchiveJobAfterCompletion = jobContext.ArchiveJobAfterCompletion,
                Type = JobType.Workflow
            };

            var settings = _database.GetTable<Settings>().FirstOrDefault();
            // A RunId is generated only when the settings row enables it. Otherwise the job keeps
            // its default RunId, which is also what the response returns.
            if (settings?.JobRunId == true)
            {
                job.RunId = Guid.NewGuid();
            }

            if (!string.IsNullOrEmpty(jobContext.Credential))
            {
                job.Credential = jobContext.Credential;
            }

            // -1 means no parent job. Any other value links the new job to the parent and the line
            // that started it.
            if (jobContext.ParentJobId != -1)
            {
                _logger.LogDebug($"ParentJobId: {jobContext.ParentJobId}");
                job.ParentJobId = jobContext.ParentJobId;
                job.ParentLineNumber = jobContext.LineNumber;
            }

            // All database writes happen inside this step, so a middleware rejection leaves no
            // job, parameters or stored security context behind.
            return await InvokeWithMiddlewareAsync(CreateJobInvokeContext(job, jobContext), async () =>
            {
                // The job is inserted before its parameters so each parameter can reference it.
                // The returned entity supplies the Id used below.
                var result = await _database.GetTable<Job>().InsertAsync(job);

                if (jobContext.JobParameters != null)
                {
                    foreach (var parameter in jobContext.JobParameters)
                    {
                        parameter.Job = job;

                        // Variable parameters are flagged and stored as given. A File parameter
                        // whose value parses as a number is resolved to that file. Any other
                        // parameter, including a File parameter with a non-numeric value, is
                        // serialized by the parser.
                        if (parameter.DisplayType == ParameterType.Variable)
                        {
                            parameter.IsVariable = true;
                        }
                        else if (parameter.DisplayType == ParameterType.File && long.TryParse(parameter.Value, out var id))
                        {
                            await SetFileParameterAsync(parameter, id, jobContext.Triggered);
                        }
                        else
                        {
                            parameter.Value = _scriptParameterParser.SerializeParameter(parameter);
                        }

                        await _database.GetTable<JobParameter>().InsertAsync(parameter);
                    }
                }

                // Extra key/value inputs become System.Object parameters serialized with
                // PSSerializer, unlike the typed parameters above.
                foreach (var parameter in jobContext.AdditionalParameters)
                {
                    var jobParameter = new JobParameter
                    {
                        Job = job,
                        Name = parameter.Key,
                        Type = "System.Object",
                        Value = PSSerializer.Serialize(parameter.Value)
                    };

                    await _database.GetTable<JobParameter>().InsertAsync(jobParameter);
                }

                // The default run-on setting applies only when the caller chose neither a computer
                // nor a group. "any" and both group forms clear the computer name, but the group
                // forms set a group, so only "any" or no computer reaches this branch.
                if (result.ComputerName == null && result.ComputerGroup == null)
                {
                    if (settings?.DefaultRunOn != null)
                    {
                        var computerNameOrGroup = settings.DefaultRunOn;

                        // Same suffix handling as for caller input. A DefaultRunOn of "Web (All)"
                        // gives group "Web" with invocation type All, and a plain name such as
                        // "SRV01" becomes the computer name.
                        if (computerNameOrGroup?.EndsWith("(All)", System.StringComparison.OrdinalIgnoreCase) == true)
                        {
                            var computerGroupName = computerNameOrGroup.Substring(0, computerNameOrGroup.Length - 6);
                            result.ComputerGroup = computerGroupName;
                            result.ComputerGroupInvocationType = ComputerGroupInvocationType.All;
                        }
                        else if (computerNameOrGroup?.EndsWith("(Any)", System.StringComparison.OrdinalIgnoreCase) == true)
                        {
                            var computerGroupName = computerNameOrGroup.Substring(0, computerNameOrGroup.Length - 6);
                            result.ComputerGroup = computerGroupName;
                            result.ComputerGroupInvocationType = ComputerGroupInvocationType.Any;
                        }
                        else
                        {
                            result.ComputerName = computerNameOrGroup;
                        }

                        // Each column is written with its own update call, so all three are saved
                        // whichever branch ran.
                        await _database.GetTable<Job>().UpdateAsync(result, x => x.ComputerGroup);
                        await _database.GetTable<Job>().UpdateAsync(result, x => x.ComputerName);
                        await _database.GetTable<Job>().UpdateAsync(result, x => x.ComputerGroupInvocationType);
                    }
                }

                // The context is stored under the job id before the job is enqueued. The
                // dispatcher call carries only the id.
                JobSecurityContextProtection.Persist(_jobStorage, _dataProtectionProvider, result.Id, securityContext);
                // Delay is read as seconds, so a Delay of 30 schedules execution 30 seconds after
                // enqueueing.
                _jobService.Enqueue<JobDispatcher>(x => x.Execute(result.Id), TimeSpan.FromSeconds(jobContext.Delay));

                return new InvokeScriptResponse
                {
                    ResultType = ResponseType.Success,
                    JobId = result.Id,
                    RunId = result.RunId
                };
            });
        }

        /// <summary>
        /// Same flow as InvokeWorkflow, with script-specific steps added: execution-role merging,
        /// delegation roles, version pinning, environment and preference resolution, and the
        /// manual-invocation check.
        /// </summary>
        [Permission("automation.scripts", "execute")]
        public async ValueTask<InvokeScriptResponse> InvokeScript(JobContext jobContext)
        {
            jobContext ??= new JobContext();
            Script? script;

            // A path, when given, takes precedence over ScriptId.
            if (jobContext.ScriptFullPath != null)
            {
                script = _database.Scripts.GetScript(jobContext.ScriptFullPath);
            }
            else
            {
                script = await _database.Scripts.GetAsync(jobContext.ScriptId);
            }

            if (script == null)
                return new InvokeScriptResponse { ResultType = ResponseType.NotFound };

            var trustedSecurityContext = ResolveTrustedSecurityContext(jobContext, out var invalidSecurityContextId);

            if (invalidSecurityContextId)
                return new InvokeScriptResponse { ResultType = ResponseType.NotAuthorized };

            var (identity, appToken) = ResolveIdentity(jobContext, trustedSecurityContext);

            var batch = false;
            var computerName = jobContext.Computer;

            if (computerName.EqualsIgnoreCase("any"))
                computerName = null;
            else if (computerName?.EndsWith("(All)", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                var computerGroupName = computerName.Substring(0, computerName.Length - 6);
                batch = true;
                jobContext.ComputerGroup = computerGroupName;
                jobContext.ComputerGroupInvocationType = ComputerGroupInvocationType.All;
                computerName = null;
            }
            else if (computerName?.EndsWith("(Any)", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                var computerGroupName = computerName.Substring(0, computerName.Length - 6);
                jobContext.ComputerGroup = computerGroupName;
                jobContext.ComputerGroupInvocationType = ComputerGroupInvocationType.Any;
                computerName = null;
            }

            var computer = _database.GetTable<Computer>().Where(x => x.Name == computerName).FirstOrDefault();

            var (roles, permissions) = ResolveRolesAndPermissions(jobContext, identity, trustedSecurityContext);
            // Delegation roles come from the resolved context's DelegationRoles, else from the
            // caller's roles, else none. They are computed before the script's execution roles are
            // merged in, so those never become delegation roles.
            var delegationRoles = trustedSecurityContext?.DelegationRoles?.ToArray()
                ?? roles?.Split(",")
                ?? Array.Empty<string>();

            if (script.ExecutionRoles != null && script.ExecutionRoles.Any())
            {
                // Example: roles "Operator" and ExecutionRoles ["Reader", "Operator"] give
                // "Operator,Reader". The union is never empty here because ExecutionRoles has at
                // least one entry, so Aggregate has a seed.
                roles = (roles ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Union(script.ExecutionRoles)
                    .Distinct()
                    .Aggregate((x, y) => $"{x},{y}");
            }

            if (roles != null)
            {
                permissions = permissions ?? new List<string>();
                // Appends the regexes granted by every role, execution roles included, to the
                // permission list. A list taken from a security context was copied with ToList, so
                // appending does not alter that context.
                permissions = ProcessPermissions(roles, permissions);
            }

            var securityContext = _authCache.CreateContext(identity, roles?.Split(","), permissions, delegationRoles);
            // Credential starts from the script and is replaced below when the caller supplies
            // one. Archiving happens when either the caller or the script asks for it.
            var job = new Job
            {
                Identity = identity,
                AppToken = appToken,
                ScriptFullPath = script.FullPath,
                ReadPermission = script.ReadPermission,
                CreatedTime = DateTime.UtcNow,
                Debug = jobContext.Debug,
                ScriptCommitId = ResolveScriptVersion(script, computer),
                Computer = computer,
                Credential = script.Credential,
                AccessToken = jobContext.AccessToken,
                RefreshToken = jobContext.RefreshToken,
                IdToken = jobContext.IdToken,
                ComputerName = computerName,
                Triggered = jobContext.Triggered,
                Trigger = jobContext.TriggerName,
                Roles = roles,
                Notes = jobContext.Notes,
                Resource = jobContext.Resource,
                SecurityContextId = securityContext.Id,
                Tags = jobContext.Tags,
                Schedule = (await _database.GetTable<Schedule>().GetAsync(jobContext.ScheduleId))?.Name,
                ScheduleId = jobContext.ScheduleId,
                Batch = batch,
                ComputerGroup = jobContext.ComputerGroup,
                ComputerGroupInvocationType = jobContext.ComputerGroupInvocationType,
                Source = jobContext.Source,
                ArchiveJobAfterCompletion = jobContext.ArchiveJobAfterCompletion || script.ArchiveJobAfterCompletion
            };

            var settings = _database.GetTable<Settings>().FirstOrDefault();
            if (settings?.JobRunId == true)
            {
                job.RunId = Guid.NewGuid();
            }

            if (!string.IsNullOrEmpty(jobContext.Credential))
            {
                job.Credential = jobContext.Credential;
            }

            // Checked before anything is stored, so a script with neither content nor a module
            // returns BadRequest and leaves no job record.
            if (string.IsNullOrEmpty(script.Content) && script.Module.IsNullOrEmpty())
                return new InvokeScriptResponse { ResultType = ResponseType.BadRequest };

            // Environment precedence: the script's own, then the caller's unless it is "default";
            // otherwise it stays unset on the job.
            if (!string.IsNullOrWhiteSpace(script.Environment))
            {
                job.Environment = script.Environment;
            }
            else if (jobContext.Environment != null && !jobContext.Environment.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                job.Environment = jobContext.Environment;
            }

            // Each preference comes from the request first, then from settings, then from a fixed
            // value or the script's own action. Information and error use the script's action,
            // while warning and progress fall back to Continue.
            job.DebugPreference = jobContext.DebugPreference ?? settings?.DebugPreference ?? default;
            job.VerbosePreference = jobContext.VerbosePreference ?? settings?.VerbosePreference ?? default;
            job.InformationPreference = jobContext.InformationPreference ?? settings?.InformationPreference ?? script.InformationAction;
            job.WarningPreference = jobContext.WarningPreference ?? settings?.WarningPreference ?? ActionPreference.Continue;
            job.ErrorPreference = jobContext.ErrorAction ?? settings?.ErrorPreference ?? script.ErrorAction;
            job.ProgressPreference = jobContext.ProgressPreference ?? settings?.ProgressPreference ?? ActionPreference.Continue;

            if (jobContext.ParentJobId != -1)
            {
                _logger.LogDebug($"ParentJobId: {jobContext.ParentJobId}");
                job.ParentJobId = jobContext.ParentJobId;
                job.ParentLineNumber = jobContext.LineNumber;
            }

            return await InvokeWithMiddlewareAsync(CreateJobInvokeContext(job, jobContext), async () =>
            {
                var result = await _database.GetTable<Job>().InsertAsync(job);

                if (jobContext.JobParameters != null)
                {
                    foreach (var parameter in jobContext.JobParameters)
                    {
                        parameter.Job = job;

                        if (parameter.DisplayType == ParameterType.Variable)
                        {
                            parameter.IsVariable = true;
                        }
                        else if (parameter.DisplayType == ParameterType.File
                            && long.TryParse(parameter.Value, out var id))
                        {
                            await SetFileParameterAsync(parameter, id, jobContext.Triggered);
                        }
                        else
                        {
                            parameter.Value = _scriptParameterParser.SerializeParameter(parameter);
                        }

                        await _database.GetTable<JobParameter>().InsertAsync(parameter);
                    }
                }

                foreach (var parameter in jobContext.AdditionalParameters)
                {
                    var jobParameter = new JobParameter
                    {
                        Job = job,
                        Name = parameter.Key,
                        Type = "System.Object",
                        Value = PSSerializer.Serialize(parameter.Value)
                    };

                    await _database.GetTable<JobParameter>().InsertAsync(jobParameter);
                }

                // The job and its parameters are already stored. The job is marked Failed and
                // Success is returned with its id but no RunId, and it is neither enqueued nor
                // given a persisted security context.
                if (script.DisableManualInvocation && !jobContext.Triggered)
                {
                    result.Status = JobStatus.Failed;
                    result.StatusDescription = "Script does not allow manual execution.";
                    await _database.GetTable<Job>().UpdateAsync(result, x => x.Status);
                    await _database.GetTable<Job>().UpdateAsync(result, x => x.StatusDescription);

                    return new InvokeScriptResponse
                    {
                        ResultType = ResponseType.Success,
                        JobId = result.Id
                    };
                }

                if (result.ComputerName == null && result.ComputerGroup == null)
                {
                    if (settings?.DefaultRunOn != null)
                    {
                        var computerNameOrGroup = settings.DefaultRunOn;

                        if (computerNameOrGroup?.EndsWith("(All)", System.StringComparison.OrdinalIgnoreCase) == true)
                        {
                            var computerGroupName = computerNameOrGroup.Substring(0, computerNameOrGroup.Length - 6);
                            result.ComputerGroup = computerGroupName;
                            result.ComputerGroupInvocationType = ComputerGroupInvocationType.All;
                        }
                        else if (computerNameOrGroup?.EndsWith("(Any)", System.StringComparison.OrdinalIgnoreCase) == true)
                        {
                            var computerGroupName = computerNameOrGroup.Substring(0, computerNameOrGroup.Length - 6);
                            result.ComputerGroup = computerGroupName;
                            result.ComputerGroupInvocationType = ComputerGroupInvocationType.Any;
                        }
                        else
                        {
                            result.ComputerName = computerNameOrGroup;
                        }

                        await _database.GetTable<Job>().UpdateAsync(result, x => x.ComputerGroup);
                        await _database.GetTable<Job>().UpdateAsync(result, x => x.ComputerName);
                        await _database.GetTable<Job>().UpdateAsync(result, x => x.ComputerGroupInvocationType);
                    }
                }

                JobSecurityContextProtection.Persist(_jobStorage, _dataProtectionProvider, result.Id, securityContext);
                _jobService.Enqueue<JobDispatcher>(x => x.Execute(result.Id), TimeSpan.FromSeconds(jobContext.Delay));

                return new InvokeScriptResponse
                {
                    ResultType = ResponseType.Success,
                    JobId = result.Id,
                    RunId = result.RunId
                };
            });
        }

        /// <summary>
        /// Points a File parameter at the stored file by id. For triggered jobs the file is
        /// duplicated so the job refers to its own copy. When the id matches no file, File is null
        /// and Value keeps the original id.
        /// </summary>
        private async Task SetFileParameterAsync(JobParameter parameter, long id, bool triggered)
        {
            parameter.File = await _database.GetTable<PSUFile>().GetAsync(id);

            if (!triggered || parameter.File == null)
                return;

            var originalFile = parameter.File;
            var copiedFile = await _database.GetTable<PSUFile>().InsertAsync(new PSUFile
            {
                FileName = originalFile.FileName,
                Content = originalFile.Content?.ToArray()
            });

            parameter.File = copiedFile;
            parameter.FileId = copiedFile.Id;
            // The value is rewritten to the copy's id in invariant culture, so it parses back the
            // same way on any locale.
            parameter.Value = copiedFile.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Appends permission regexes for each comma-separated role to the given list and returns
        /// that same list. Built-in roles use their fixed permissions. Other roles use the role
        /// record's own permissions plus Permission rows linked to the role. Duplicates are not
        /// removed.
        /// </summary>
        private List<string> ProcessPermissions(string roles, List<string> permissions)
        {
            foreach (var role in roles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (RolePermissions.IsDefaultRole(role))
                {
                    var rolePermissions = RolePermissions.GetPermissions(role);

                    if (rolePermissions != null)
                    {
                        foreach (var perm in rolePermissions.ToArray())
                        {
                            var regex = Permission.GetRegexIdentifier(perm);

                            if (regex != null)
                            {
                                permissions.Add(regex);
                            }
                        }
                    }
                }
                else
                {
                    // A role name that matches neither a built-in role nor a stored role is logged
                    // and skipped rather than failing the job.
                    var dbRole = _database.GetTable<Role>().GetByName(role);
                    if (dbRole == null)
                    {
                        _logger.LogWarning(
                            "Execution role {RoleName} could not be resolved; the job will continue without permissions from that role.",
                            role);
                        continue;
                    }

                    if (dbRole.Permissions != null)
                    {
                        foreach (var rolePerm in dbRole.Permissions)
                        {
                            var regex = Permission.GetRegexIdentifier(rolePerm);

                            if (regex != null)
                            {
                                permissions.Add(regex);
                            }
                        }
                    }

                    foreach (var perm in _database.GetTable<Permission>().GetByRole(dbRole.Name).ToArray())
                    {
                        // Only non-blank identifier regexes are added.
                        if (!string.IsNullOrWhiteSpace(perm.IdentifierRegex))
                        {
                            permissions.Add(perm.IdentifierRegex);
                        }
                    }
                }
            }

            return permissions;
        }

        /// <summary>
        /// Creates a new job from an existing one and enqueues it, returning NotFound when no job
        /// matches and NotAuthorized when the caller lacks access.
        /// </summary>
        [Permission("automation.scripts", "execute")]
        public async ValueTask<InvokeScriptResponse> RetryJob(RetryJobRequest retryRequest)
        {
            await Task.CompletedTask;

            // A RunId that is not a valid GUID becomes null, so the lookup then matches by JobId
            // alone.
            Guid? runId = Guid.TryParse(retryRequest.RunId, out var guid) ? guid : null;

            var job = await _database.Jobs.FirstOrDefaultAsync(m => m.Id == retryRequest.JobId || (runId != null && m.RunId == runId));

            if (job == null)
                return new InvokeScriptResponse { ResultType = ResponseType.NotFound };

            // A caller needs read access to the job, as for its other operations by id, and create
            // access to jobs, since the retry runs under the job's own identity and tokens. A retry
            // the server starts itself has no caller and is not checked.
            var caller = ResolveTrustedSecurityContext(new JobContext(), out _);
            var permissionHandler = _serviceProvider.GetRequiredService<IPermissionHandler>();
            // A missing caller, or one without both a name and a permission list, counts as
            // authorized. Otherwise the permission handler checks the name against the caller's
            // granted permissions.
            bool IsAuthorized(string permission) => caller is not { Identity.Name: { } name, Permissions: { } granted } || permissionHandler.IsAuthorized(name, granted, permission);
            // Example for job 42 with no ReadPermission: the caller needs "automation.jobs/read"
            // or "automation.jobs.42/read", and also "automation.jobs/create" or
            // "automation.jobs.42/create".
            if (!(string.IsNullOrWhiteSpace(job.ReadPermission) ? IsAuthorized("automation.jobs/read") || IsAuthorized($"automation.jobs.{job.Id}/read") : IsAuthorized(job.ReadPermission))
                || !(IsAuthorized("automation.jobs/create") || IsAuthorized($"automation.jobs.{job.Id}/create")))
                return new InvokeScriptResponse { ResultType = ResponseType.NotAuthorized };

            // The script may no longer exist. Its path then falls back to the original job's, its
            // read permission becomes null, and the commit id falls back to the original job's.
            var script = _database.Scripts.GetScript(job.ScriptFullPath);

            var parent = job;

            // A retry of a retry attaches to the original's parent. Retrying job 11, whose parent
            // is 10, gives a new job whose parent is also 10, while RetryCount keeps counting up
            // from 11's.
            if (job.ParentJob != null)
            {
                parent = await _database.Jobs.GetAsync(job.ParentJob.Id);
            }

            // The context is rebuilt from the roles stored on the job rather than from the caller,
            // with permissions only from ProcessPermissions. It is null when the job has no roles.
            var securityContext = _authCache.CreateContext(job.Identity, job.Roles?.Split(","), job.Roles != null ? ProcessPermissions(job.Roles, new List<string>()) : null, null);

            // Create a copy of the job
            var newJob = new Job
            {
                Identity = job.Identity,
                AppToken = job.AppToken,
                ScriptFullPath = script?.FullPath ?? job.ScriptFullPath,
                ReadPermission = script?.ReadPermission,
                Type = job.Type,
                Roles = job.Roles,
                SecurityContextId = securityContext.Id,
                CreatedTime = DateTime.UtcNow,
                Debug = job.Debug,
                ScriptCommitId = ResolveScriptVersion(script, job.Computer) ?? job.ScriptCommitId,
                Computer = job.Computer,
                ComputerName = job.ComputerName,
                AccessToken = job.AccessToken,
                RefreshToken = job.RefreshToken,
                IdToken = job.IdToken,
                Credential = job.Credential,
                Environment = job.Environment,
                DebugPreference = job.DebugPreference,
                VerbosePreference = job.VerbosePreference,
                InformationPreference = job.InformationPreference,
                WarningPreference = job.WarningPreference,
                ErrorPreference = job.ErrorPreference,
                ProgressPreference = job.ProgressPreference,
                Resource = job.Resource,
                ParentJob = parent,
                RetryCount = job.RetryCount + 1,
                ComputerGroup = job.ComputerGroup,
                ComputerGroupInvocationType = job.ComputerGroupInvocationType,
                ArchiveJobAfterCompletion = job.ArchiveJobAfterCompletion
            };

            // The retry is not checked by middleware, unlike the invoke paths. It is enqueued with
            // no delay.
            var result = await _database.GetTable<Job>().InsertAsync(newJob);

            // Parameter values are copied as stored, already serialized, so they are not passed
            // through the parser again.
            foreach (var parameter in _database.GetTable<JobParameter>().Where(m => m.Job.Id == job.Id).ToArray())
            {
                var newParameter = new JobParameter
                {
                    Job = newJob,
                    Name = parameter.Name,
                    Value = parameter.Value,
                    DisplayName = parameter.DisplayName,
                    DisplayType = parameter.DisplayType,
                    Type = parameter.Type,
                    Variable = parameter.Variable
                };

                await _database.GetTable<JobParameter>().InsertAsync(newParameter);
            }

            JobSecurityContextProtection.Persist(_jobStorage, _dataProtectionProvider, result.Id, securityContext);
            _jobService.Enqueue<JobDispatcher>(x => x.Execute(result.Id));

            return new InvokeScriptResponse
            {
                ResultType = ResponseType.Success,
                JobId = result.Id
            };
        }

        /// <summary>
        /// Returns the version to pin for a script: its CommitId when set, otherwise the version of
        /// its module from the inventory, otherwise the module version reported by Get-Command.
        /// Null when no script, no module name, or no version is found.
        /// </summary>
        private string ResolveScriptVersion(Script script, Computer computer)
        {
            if (script == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(script.CommitId))
            {
                return script.CommitId;
            }

            // Module takes precedence over SourceModule.
            var moduleName = script.Module ?? script.SourceModule;

            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return null;
            }

            // Uses the local inventory when no computer is set, otherwise that computer's
            // inventory.
            var modules = (computer == null
                ? ModuleInventory.GetLocal(_serviceProvider)
                : ModuleInventory.GetForComputer(_serviceProvider, computer.Id))
                .Where(m => m.Name == moduleName)
                .ToArray();

            // Preference order among versioned entries: one whose environment matches the script's
            // (case-insensitive), then one with no environment, then any.
            var inventoryModule = modules.FirstOrDefault(m =>
                    !string.IsNullOrWhiteSpace(m.Version)
                    && string.Equals(m.Environment, script.Environment, StringComparison.OrdinalIgnoreCase))
                ?? modules.FirstOrDefault(m =>
                    !string.IsNullOrWhiteSpace(m.Version)
                    && string.IsNullOrWhiteSpace(m.Environment))
                ?? modules.FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Version));

            if (!string.IsNullOrWhiteSpace(inventoryModule?.Version))
            {
                return inventoryModule.Version;
            }

            // && binds tighter than ||, so this returns null when the script has no Command, or
            // when a computer is given, configuration file sync is enabled, and that computer is
            // not this one.
            if (string.IsNullOrWhiteSpace(script.Command)
                || computer != null && _serviceProvider.GetRequiredService<IConfigurationFileSync>().Enabled
                && computer.Id != ModuleInventory.GetComputerId(_serviceProvider))
            {
                return null;
            }

            // Runs Get-Command in a new in-process PowerShell instance, disposed when the method
            // returns.
            using var powerShell = PowerShell.Create();

            powerShell
                .AddCommand("Get-Command")
                .AddParameter("Module", moduleName)
                .AddParameter("Name", script.Command);

            var command = powerShell.Invoke<CommandInfo>().FirstOrDefault();

            // Errors are logged as warnings and not thrown, so a failed lookup gives a null
            // version and job creation continues.
            if (powerShell.HadErrors)
            {
                foreach (var error in powerShell.Streams.Error)
                {
                    _logger.LogWarning("Failed to resolve module version for script {Script}: {Error}", script.FullPath, error.ToString());
                }
            }

            return command?.Module?.Version?.ToString();
        }

        /// <summary>
        /// The agent is found by the name passed in jobContext.Environment. Parameters are stored
        /// as given, with no parser serialization, file resolution or default run-on.
        /// </summary>
        [Permission("intelligence.agents", "execute")]
        public async ValueTask<InvokeScriptResponse> InvokeAiPrompt(JobContext jobContext)
        {
            var aiAgent = await _database.GetTable<Models.Intelligence.AiAgent>().FirstOrDefaultAsync(m => m.Name == jobContext.Environment);

            if (aiAgent == null)
                return new InvokeScriptResponse { ResultType = ResponseType.NotFound };

            var trustedSecurityContext = ResolveTrustedSecurityContext(jobContext, out var invalidSecurityContextId);

            if (invalidSecurityContextId)
                return new InvokeScriptResponse { ResultType = ResponseType.NotAuthorized };

            var (identity, appToken) = ResolveIdentity(jobContext, trustedSecurityContext);

            var (roles, permissions) = ResolveRolesAndPermissions(jobContext, identity, trustedSecurityContext);

            // An agent with roles requires the caller to hold at least one of them. An agent with
            // no roles accepts any caller who passes the checks above.
            if (aiAgent.Roles.Count > 0 && !HasRequiredRole(aiAgent.Roles, roles))
            {
                return new InvokeScriptResponse { ResultType = ResponseType.NotAuthorized };
            }

            var securityContext = _authCache.CreateContext(identity, roles?.Split(","), permissions, null);
            var job = new Job
            {
                Identity = identity,
                AppToken = appToken,
                CreatedTime = DateTime.UtcNow,
                Environment = jobContext.Environment,
                AccessToken = jobContext.AccessToken,
                RefreshToken = jobContext.RefreshToken,
                IdToken = jobContext.IdToken,
                Triggered = jobContext.Triggered,
                Trigger = jobContext.TriggerName,
                Roles = roles,
                Notes = jobContext.Notes,
                Resource = jobContext.Resource,
                SecurityContextId = securityContext.Id,
                Tags = jobContext.Tags,
                Source = jobContext.Source,
                Type = JobType.Prompt
            };

            var settings = _database.GetTable<Settings>().FirstOrDefault();
            if (settings?.JobRunId == true)
            {
                job.RunId = Guid.NewGuid();
            }

            if (jobContext.ParentJobId != -1)
            {
                job.ParentJobId = jobContext.ParentJobId;
                job.ParentLineNumber = jobContext.LineNumber;
            }

            return await InvokeWithMiddlewareAsync(CreateJobInvokeContext(job, jobContext), async () =>
            {
                var result = await _database.GetTable<Job>().InsertAsync(job);

                if (jobContext.JobParameters != null)
                {
                    foreach (var parameter in jobContext.JobParameters)
                    {
                        parameter.Job = job;
                        await _database.GetTable<JobParameter>().InsertAsync(parameter);
                    }
                }

                JobSecurityContextProtection.Persist(_jobStorage, _dataProtectionProvider, result.Id, securityContext);
                _jobService.Enqueue<JobDispatcher>(x => x.Execute(result.Id), TimeSpan.FromSeconds(jobContext.Delay));

                return new InvokeScriptResponse
                {
                    ResultType = ResponseType.Success,
                    JobId = result.Id,
                    RunId = result.RunId
                };
            });
        }

        /// <summary>
        /// Without job-invoke middleware, createJob runs directly and the context factory is never
        /// called. Otherwise the pipeline receives the context and runs createJob as its final
        /// step. A rejection maps to NotAuthorized and a failure to InternalServerError, both
        /// carrying the exception message. Other exceptions propagate to the caller.
        /// </summary>
        private async Task<InvokeScriptResponse> InvokeWithMiddlewareAsync(Func<JobInvokeMiddlewareContext> createContext, Func<Task<InvokeScriptResponse>> createJob)
        {
            if (_middlewarePipeline?.HasMiddleware(MiddlewareType.JobInvoke) != true)
            {
                return await createJob().ConfigureAwait(false);
            }

            try
            {
                return await _middlewarePipeline.InvokeAsync(createContext(), _ => createJob()).ConfigureAwait(false);
            }
            catch (MiddlewareRejectedException ex) when (ex.Type == MiddlewareType.JobInvoke)
            {
                _logger.LogWarning("Middleware {Middleware} rejected the job: {Message}", ex.MiddlewareName, ex.Message);
                return new InvokeScriptResponse { ResultType = ResponseType.NotAuthorized, Message = ex.Message };
            }
            catch (MiddlewareFailedException ex) when (ex.Type == MiddlewareType.JobInvoke)
            {
                _logger.LogError(ex, "Middleware {Middleware} failed while creating the job.", ex.MiddlewareName);
                return new InvokeScriptResponse { ResultType = ResponseType.InternalServerError, Message = ex.Message };
            }
        }

        /// <summary>
        /// Returns a factory rather than a context, so the job is read only when middleware runs
        /// and no context is built when there is none.
        /// </summary>
        private static Func<JobInvokeMiddlewareContext> CreateJobInvokeContext(Job job, JobContext jobContext)
        {
            return () =>
            {
                // Parameters are redacted first. Additional parameters are then added as given,
                // replacing any redacted entry with the same key.
                var parameters = MiddlewareRedaction.RedactParameters(jobContext.JobParameters);

                foreach (var parameter in jobContext.AdditionalParameters)
                {
                    parameters[parameter.Key] = parameter.Value;
                }

                return new JobInvokeMiddlewareContext
                {
                    Identity = job.Identity?.Name,
                    Script = job.Type == JobType.Script ? job.ScriptFullPath : null,
                    Workflow = job.Type == JobType.Workflow ? job.ScriptFullPath : null,
                    Source = job.Source,
                    JobType = job.Type,
                    Schedule = job.Schedule,
                    Trigger = job.Trigger,
                    Computer = job.ComputerName,
                    ComputerGroup = job.ComputerGroup,
                    Environment = job.Environment,
                    Credential = job.Credential,
                    ParentJobId = job.ParentJobId,
                    Parameters = parameters
                };
            };
        }

        /// <summary>
        /// Case-insensitive overlap test. Required ["Admin"] with assigned "operator, ADMIN" is
        /// true. Blank assigned roles are false.
        /// </summary>
        private static bool HasRequiredRole(IEnumerable<string> requiredRoles, string assignedRoles)
        {
            if (string.IsNullOrWhiteSpace(assignedRoles))
            {
                return false;
            }

            var assigned = assignedRoles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return requiredRoles.Any(assigned.Contains);
        }

        /// <summary>
        /// Precedence: the integrated request context, then a context built from an authenticated
        /// HTTP user, then a cached context looked up by the payload's SecurityContextId. Returns
        /// null when none applies.
        /// </summary>
        private SecurityContext ResolveTrustedSecurityContext(JobContext jobContext, out bool invalidSecurityContextId)
        {
            invalidSecurityContextId = false;

            if (_integratedRequestContextAccessor.Current != null)
            {
                return _integratedRequestContextAccessor.Current;
            }

            if (_accessor.HttpContext?.User?.Identity?.IsAuthenticated ?? false)
            {
                return _authCache.CreateContext(_accessor.HttpContext.User);
            }

            if (!jobContext.SecurityContextId.HasValue)
            {
                return null;
            }

            var securityContext = _authCache.Get(jobContext.SecurityContextId.Value);
            // Only this last path can set the flag, since earlier paths return a context or
            // nothing without an id.
            invalidSecurityContextId = securityContext == null;

            return securityContext;
        }

        /// <summary>
        /// Returns the job's identity and app token. Order: the resolved context's identity, with
        /// an app token only under an HTTP request; then a named user; then the parent job's
        /// identity with no app token; then the System identity.
        /// </summary>
        private (Identity Identity, AppToken AppToken) ResolveIdentity(JobContext jobContext, SecurityContext trustedSecurityContext)
        {
            if (_accessor.HttpContext != null)
            {
                // Under an HTTP request the payload's UserName is always replaced by the request
                // user's name, which may be null.
                jobContext.UserName = _accessor.HttpContext.User.Identity?.Name;
            }

            if (trustedSecurityContext?.Identity != null)
            {
                return (
                    trustedSecurityContext.Identity,
                    _accessor.HttpContext != null ? _identityService.GetAppToken() : null
                );
            }

            if (!string.IsNullOrEmpty(jobContext.UserName))
            {
                return (
                    _identityService.GetOrCreateIdentity(jobContext.UserName, IdentitySource.Internal),
                    _identityService.GetAppToken()
                );
            }

            if (jobContext.ParentJobId != -1)
            {
                var identity = _database.GetTable<Job>().GetParentJobIdentityAsync(jobContext.ParentJobId).ToResult();
                if (identity != null)
                {
                    return (identity, null);
                }

            }

            return (
                _identityService.GetOrCreateIdentity("System", IdentitySource.Internal),
                _identityService.GetAppToken()
            );
        }

        /// <summary>
        /// Picks roles and permissions for the job. Payload-supplied roles and security data are
        /// used only when no security context was resolved, and a warning is logged when they are
        /// sent and ignored.
        /// </summary>
        private (string Roles, List<string> Permissions) ResolveRolesAndPermissions(JobContext jobContext, Identity identity, SecurityContext trustedSecurityContext)
        {
            if (trustedSecurityContext != null && (jobContext.Roles?.Any() == true || jobContext.SecurityContext != null))
            {
                _logger.LogWarning("Ignoring payload-supplied security data for remote job invocation.");
            }

            if (jobContext.Roles != null && !jobContext.Roles.Any())
                jobContext.Roles = null;

            IEnumerable<string> rolesToUse = null;

            // Roles on the identity record win over every other source. Then come the context's
            // roles, then payload roles, then the payload security context's roles.
            if (identity.RoleName.IsNotNullOrEmpty())
            {
                rolesToUse = identity.RoleName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            else if (trustedSecurityContext?.Roles?.Any() == true)
            {
                rolesToUse = trustedSecurityContext.Roles;
            }
            else if (trustedSecurityContext == null && jobContext.Roles?.Any() == true)
            {
                rolesToUse = jobContext.Roles;
            }
            else if (trustedSecurityContext == null && jobContext.SecurityContext?.Roles?.Any() == true)
            {
                rolesToUse = jobContext.SecurityContext.Roles;
            }

            // ToList copies the context's permissions, so later additions to this list stay local
            // to the job.
            var permissions = trustedSecurityContext?.Permissions?.ToList();

            if (permissions == null && trustedSecurityContext == null && jobContext.SecurityContext?.Permissions != null)
            {
                permissions = jobContext.SecurityContext.Permissions.ToList();
            }

            // A System identity with no resolved context and no HTTP request gets the match-all
            // pattern "(.*)" when no other permissions were found.
            if (permissions == null && trustedSecurityContext == null && _accessor.HttpContext == null && identity.Name.Equals("System", StringComparison.OrdinalIgnoreCase))
            {
                permissions = new List<string>() { "(.*)" };
            }

            return (CombineRoles(rolesToUse), permissions);
        }

        /// <summary>
        /// Example: ["Admin", "admin", " ", "Reader"] gives "Admin,Reader". Blank entries are
        /// dropped, the first spelling of case-insensitive duplicates is kept, and null or an
        /// all-blank input gives null.
        /// </summary>
        private static string CombineRoles(IEnumerable<string> roles)
        {
            if (roles == null)
            {
                return null;
            }

            var uniqueRoles = roles
                .Where(role => !string.IsNullOrWhiteSpace(role))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return uniqueRoles.Length > 0 ? string.Join(',', uniqueRoles) : null;
        }
    }
}
