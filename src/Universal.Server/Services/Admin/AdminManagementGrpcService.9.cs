/*
 * Serves the administrative gRPC calls that read management options, create and edit roles, users
 * and permissions, start and list script jobs, publish or unpublish discovered scripts, and delete
 * rate-limit rules and portal components. Each call first checks the caller's policies through
 * AdminGrpc, then loads its target from the database, cache or settings store, applies the change,
 * and sends a notification or clears cached claims so other parts of the server see the result.
 * Edits of existing records compare the caller's expected revision with the stored record before
 * changing anything, and a mismatch ends in an error. Job starts go from CreateScriptJobRun into
 * CreateStartedJob, which picks the execution environment and resolves secret parameters before
 * handing the run to the background job manager.
 */
using System.Security.Claims;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminManagementGrpcService : ManagementService.ManagementServiceBase
{
    private readonly UniversalServerOptions options;
    /// <summary>
    /// Supplies the content root that PublishDiscoveredScript uses to bound incoming paths and to
    /// derive relative paths and routes.
    /// </summary>
    private readonly IWebHostEnvironment environment;
    /// <summary>
    /// Records rate-limit rule deletions and is passed to publish preparation.
    /// </summary>
    private readonly ILogger<AdminManagementGrpcService> logger;

    /// <summary>
    /// Builds the lists a management client needs: named references to variables and sequences,
    /// sorted choice lists, and, for callers in the CanManageSettings role only, system-state
    /// choices and execution-environment providers with their saved parameter values.
    /// </summary>
    public override async Task<ManagementOptions> GetOptions(Empty request, ServerCallContext context)
    {
        // Any one of these five policies is enough, so job readers and runners can also fetch the
        // reference and role lists.
        await AdminGrpc.RequireAnyAsync(context, Policy.CanManageSettings, Policy.CanViewSettings, Policy.ReadJobs, Policy.WriteJobs, Policy.ExecuteJobs);
        // This role test decides whether the settings-only block further down runs; the other four
        // policies never reach it.
        bool load = context.GetHttpContext().User.IsInRole(Policy.CanManageSettings);
        ManagementOptions result = new ManagementOptions
        {
            OfflineMode = systemCache.Get<SystemInformation>().OfflineMode
        };
        // A variable is listed when it has no roles or the caller holds one of them. Its key is
        // the description, or the name when the description is blank, and its value is
        // "Variables[" plus the JSON-encoded name plus "]". Named sequences follow as
        // "Sequences[...]". The dictionary indexer overwrites, so a sequence whose name equals an
        // earlier key replaces that entry.
        Variables().Where(item => item.Role == null || item.Role.Count == 0 || item.Role.Any(context.GetHttpContext().User.IsInRole)).Select(item => new KeyValuePair<string, string>(string.IsNullOrWhiteSpace(item.Description) ? item.Name! : item.Description, "Variables[" + ProtoEncoding.EncodeJson(item.Name!) + "]")).Concat(cache.Get<Sequence>().Where(static item => !string.IsNullOrWhiteSpace(item.Name)).Select(static item => new KeyValuePair<string, string>(item.Name!, "Sequences[" + ProtoEncoding.EncodeJson(item.Name) + "]"))).ToList().ForEach(item => result.References[item.Key] = item.Value);
        void Add(string key, IEnumerable<string> values)
        {
            // Each call builds a fresh list and replaces any list already stored under the same
            // key.
            ManagementChoiceList list = new ManagementChoiceList();
            // Nulls are dropped by OfType, blank entries by the filter, duplicates by a
            // case-sensitive Distinct, and the rest is sorted, so "Admin" and "admin" both stay.
            list.Values.Add(values.OfType<string>().Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().Order());
            result.Choices[key] = list;
        }
        // Both role choice lists draw on the same role names.
        Add(ManagementChoice.AppTokenRoles.ToString(), cache.Get<Role>().Select(role => role.Name));
        Add(ManagementChoice.JobRunAsRoles.ToString(), cache.Get<Role>().Select(role => role.Name));
        // Scripts are grouped by role ignoring case, so "Ops" and "ops" land in one group whose
        // key is the spelling met first. Each group yields a list keyed "JobRoles:" plus the
        // encoded role, holding that group's non-blank script paths.
        foreach (IGrouping<string?, Script> roleGroup in cache.Get<Script>().Where(item => !string.IsNullOrWhiteSpace(item.Role)).ToList().GroupBy(static item => item.Role, StringComparer.OrdinalIgnoreCase))
        {
            Add(ManagementChoice.JobRoles + ":" + ProtoEncoding.EncodeJson(roleGroup.Key!), roleGroup.Select(static item => item.Path).Where(static path => !string.IsNullOrWhiteSpace(path)));
        }
        if (load)
        {
            // One empty list is added per SystemState value; only the key, which carries the
            // state's name, gives the client information.
            foreach (SystemState state in System.Enum.GetValues<SystemState>())
            {
                Add(ManagementChoice.SystemStateActions + ":" + ProtoEncoding.EncodeJson(state.ToString()), Enumerable.Empty<string>());
            }
            // Each flag is true when its table holds at least one record.
            bool configuration = database.GetAll<PowerShellConfiguration>().Count > 0, localization = database.GetAll<LocalizationGlossary>().Count > 0;
            // Offers PowerShellConfiguration and Localization only when their flag is set; with
            // neither, the list is empty but the key is still present.
            Add(ManagementChoice.SystemStateOptions.ToString(), Enumerable.Empty<string>().Concat(configuration ? new[] { SystemState.PowerShellConfiguration.ToString() } : Array.Empty<string>()).Concat(localization ? new[] { SystemState.Localization.ToString() } : Array.Empty<string>()));
            Add(ManagementChoice.ExecutionEnvironments.ToString(), environmentCache.Get<ExecutionEnvironment>().Select(static item => item.Name));
            // One provider entry is built for each execution-environment provider the service
            // reports.
            foreach (ExecutionEnvironmentInfo provider in executionEnvironmentService.GetExecutionEnvironments())
            {
                // Collects saved parameters from every environment whose provider matches by name
                // ignoring case. If two such environments both save "Host", the one listed first
                // supplies the value below.
                ExecutionEnvironmentParameter[] saved = environmentCache.Get<ExecutionEnvironment>().Where(item => string.Equals(item.Provider, provider.Name, StringComparison.OrdinalIgnoreCase)).SelectMany(static item => item.Parameters).ToArray();
                result.Providers.Add(new ManagementExecutionEnvironmentProvider
                {
                    Name = provider.Name,
                    Parameters = { provider.Parameters.Select(parameter => new ManagementParameter { Name = parameter.Name, Required = parameter.Required, Secure = parameter.Secure, Type = parameter.Type, Variable = parameter.Variable, Value = saved.FirstOrDefault(item => string.Equals(item.Name, parameter.Name, StringComparison.OrdinalIgnoreCase))?.Value ?? "" }) }
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up the target role by its id, then creates a permission owned only by that role, with
    /// zero identity and group ids and a normalized resource path, and clears cached claims after
    /// saving.
    /// </summary>
    public override async Task<Permission> CreatePermission(PermissionRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanManagePermissions);
        Role role = await database.Get(new LongRequest(RestId.Role(request.Role))) ?? throw AdminGrpc.NotFound("Role");
        Permission result = new Permission { Path = NormalizeResource(request.Resource), Verb = PermissionService.ParseVerb(request.Verb), Role = role.Name, IdentityId = 0, GroupId = 0, Created = DateTime.UtcNow };
        await PermissionService.Save(notifications, result, true);
        await notifications.ClearCachedClaims();
        return result;
    }

    /// <summary>
    /// Sets the creation time before Apply copies the request fields, then stores the role and
    /// announces it.
    /// </summary>
    public override async Task<Role> CreateRole(SaveRoleRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanEditUsers);
        Role result = new Role { Created = DateTime.UtcNow };
        Apply(result, request.Role);
        await database.AddAsync(result);
        await notifications.SendModelAddedMessageAsync(result);
        return result;
    }

    /// <summary>
    /// Builds a role from a stored Windows group found by SID. The role takes the group's name,
    /// matches on the GroupSid claim with the SID, and carries both SID claims.
    /// </summary>
    public override async Task<Role> CreateRoleFromWindowsGroup(WindowsGroupRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanEditUsers);
        WindowsGroup group = await database.Get(new StringRequest(request.Sid)) ?? throw AdminGrpc.NotFound("Windows Group");
        Claim[] claims = new[] { new Claim(LdapAuthenticationProvider.SIDClaimUri, group.Sid), new Claim(ClaimTypes.GroupSid, group.Sid) };
        Role result = new Role { Created = DateTime.UtcNow, Description = $"Created from AD group {group.Name}", Name = group.Name, ClaimType = ClaimTypes.GroupSid, ClaimValue = group.Sid, Claims = claims };
        await database.AddAsync(result);
        await notifications.SendModelAddedMessageAsync(result);
        return result;
    }

    /// <summary>
    /// Checks that the script path is given and exists on the server's file system, then maps the
    /// request into a StartJobRequest for CreateStartedJob.
    /// </summary>
    public override async Task<JobRun> CreateScriptJobRun(StartScriptRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.ExecuteJobs);
        if (string.IsNullOrWhiteSpace(request.ScriptPath) || !File.Exists(request.ScriptPath))
        {
            throw AdminGrpc.Invalid("NotFound");
        }
        // A parameter {Name="Pwd", Variable=true, Value="DbPassword"} becomes Value="",
        // Variable="DbPassword", IsVariable=true; a plain parameter keeps its Value and gets an
        // empty Variable.
        return await CreateStartedJob(context, new StartJobRequest
        {
            ExecutorConfiguration = request.ExecutorConfiguration ?? "",
            Parameters = { request.Parameters.Select(parameter => new JobRunParameterValue { Name = parameter.Name ?? "", Value = parameter.Variable ? "" : parameter.Value ?? "", Variable = parameter.Variable ? parameter.Value ?? "" : "", IsVariable = parameter.Variable }) },
            RunAs = request.RunAs ?? "",
            ScriptPath = request.ScriptPath
        });
    }

    /// <summary>
    /// Validates the request, picks the execution environment, evaluates script security, resolves
    /// parameter values, creates the job record and starts it. A MissingSecurity result returns a
    /// warning run instead of starting anything.
    /// </summary>
    private async Task<JobRun> CreateStartedJob(ServerCallContext context, StartJobRequest request)
    {
        await AdminGrpc.RequireAsync(context, Policy.ExecuteJobs);
        if (string.IsNullOrWhiteSpace(request.ScriptPath) || !File.Exists(request.ScriptPath))
        {
            throw AdminGrpc.Invalid("JobMustReferenceFile");
        }
        // An empty environment name is rejected only while at least one execution environment is
        // configured.
        if (string.IsNullOrEmpty(request.ExecutorConfiguration) && environmentCache.Get<ExecutionEnvironment>().Any())
        {
            throw AdminGrpc.Invalid("SelectExecutionEnvironment");
        }
        (ScriptSecurityResult result, Script? script, IReadOnlyList<string> _, string? message) = securityEvaluator.EvaluateSecurity(context, request.ScriptPath);
        ExecutionEnvironment? configuration = null;
        // The script's own environment, matched by exact name, is the default choice; an unknown
        // name there leaves configuration null.
        if (script != null && !string.IsNullOrEmpty(script.ExecutionEnvironment))
        {
            ExecutionEnvironment? _scriptConfiguration = environmentCache.Get<ExecutionEnvironment>().Where(item => item.Name == script.ExecutionEnvironment).FirstOrDefault();
            if (_scriptConfiguration != null)
            {
                configuration = _scriptConfiguration;
            }
        }
        // An explicit name other than "default" overrides the script's environment and must exist;
        // "default" keeps the script's choice.
        if (!string.IsNullOrEmpty(request.ExecutorConfiguration) && request.ExecutorConfiguration != "default")
        {
            ExecutionEnvironment? process = environmentCache.Get<ExecutionEnvironment>().Where(item => item.Name == request.ExecutorConfiguration).FirstOrDefault();
            if (process == null)
            {
                throw AdminGrpc.Invalid("ProcessConfigurationNotFound");
            }
            configuration = process;
        }
        // Missing security returns a run flagged AllowRunWithWarningMessage so the client can show
        // the message; every other result except Allowed becomes an error carrying the result
        // name.
        if (result == ScriptSecurityResult.MissingSecurity)
        {
            return new JobRun { Result = result.ToString(), Message = message, AllowRunWithWarningMessage = true };
        }
        if (result != ScriptSecurityResult.Allowed)
        {
            throw AdminGrpc.Invalid(result.ToString());
        }
        // Keys ignore case, so two inputs "Pwd" and "pwd" leave only the later value.
        Dictionary<string, string?> parameters = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (JobRunParameterValue input in request.Parameters)
        {
            if (string.IsNullOrEmpty(input.Name))
            {
                continue;
            }
            if (input.IsVariable)
            {
                // Searches all cached schedule parameters for a non-variable SecureString entry
                // with this name and a non-blank value.
                ScheduleParameter? schedule = cache.Get<ScheduleParameter>().FirstOrDefault(value => !value.Variable && value.Type == "System.Security.SecureString" && string.Equals(value.Name, input.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value.Value));
                // With an environment chosen, the secret comes from that environment's parameters
                // without failing on errors; otherwise it is the decrypted schedule value, or null
                // when none was found.
                string? stored = configuration == null
                    ? (schedule?.Value == null ? null : DataProtectionProvider.Decrypt(schedule.Value))
                    : SecretResolver.Resolve(configuration.Parameters, input.Name, failOnError: false).Resolved;
                // Precedence: a secret Variable whose name equals input.Variable, then the stored
                // secret above, then the request schedule's parameter with the same name. If all
                // three are missing the entry is null.
                parameters[input.Name] = cache.Get<Variable>().FirstOrDefault(value => string.Equals(value.Name, input.Variable, StringComparison.OrdinalIgnoreCase) && value.Secret)?.Value ?? stored ?? request.Schedule?.Parameters.FirstOrDefault(value => string.Equals(value.Name, input.Name, StringComparison.OrdinalIgnoreCase))?.Value;
            }
            else
            {
                // Literal parameters pass their value through unchanged.
                parameters[input.Name] = input.Value;
            }
        }
        // The job record gets the file name as its name and stores, for each parameter, the
        // variable name or the literal value, not the resolved secrets. A parameter is marked
        // secret when named "password" or "apikey" in any case, typed SecureString, or tied to a
        // secrets vault.
        object job = LiteDatabaseExtensions.Create(jobDatabase, Path.GetFileName(request.ScriptPath), request.ScriptPath, request.Parameters.Select(item => new Parameter(item.Name, item.IsVariable ? (item.Variable ?? "") : (item.Value ?? ""), item.IsVariable) { Secret = item.Name?.ToLower() == "password" || item.Name?.ToLower() == "apikey" || item.Type == "System.Security.SecureString" || item.SecretsVault != null }).ToArray())!;
        // Only when the created record is a JobRun is the update broadcast and the job started;
        // otherwise the warning run below is returned.
        JobRun? run = job as JobRun;
        if (run != null)
        {
            // Ownership comes from the run's RunAs value and is empty when that is null.
            string ownership = run.RunAs ?? "";
            await jobHub.Send(new JobUpdateMessage { JobCache = new JobCache(run) });
            string id = run.Id.ToString();
            // The resolved parameters dictionary, not the stored record's values, reaches the
            // running script.
            await BackgroundJobManager.StartJobForScript(request.ScriptPath, parameters, request.RunAs, configuration, id, ownership);
            return run;
        }
        return new JobRun { Result = result.ToString(), Message = message, AllowRunWithWarningMessage = true };
    }

    /// <summary>
    /// Lists every stored job for callers holding any job policy.
    /// </summary>
    public override async Task<JobRunCollection> GetJobRuns(Empty request, ServerCallContext context)
    {
        await AdminGrpc.RequireAnyAsync(context, Policy.ReadJobs, Policy.WriteJobs, Policy.ExecuteJobs);
        JobRunCollection result = new JobRunCollection();
        // An Ended value equal to the minimum date is sent as null, meaning still running. Dates
        // are converted to UTC first because Protobuf Timestamp.FromDateTime accepts only UTC
        // values.
        result.Items.Add(jobDatabase.GetJobs().Select(item => new JobRun { Id = item.Id, ScriptPath = item.ScriptPath ?? "", Name = item.Name ?? "", Started = Timestamp.FromDateTime(Utility.ToUniversalTime(item.Started)), Ended = Utility.IsMinDateTime(item.Ended) ? null : Timestamp.FromDateTime(Utility.ToUniversalTime(item.Ended)), Message = item.Message ?? "", Result = item.Result.ToString(), Pipeline = item.Pipeline, Parameters = { item.Parameters.Select(parameter => ToJobRunParameter(parameter)) }, RunAs = item.RunAs ?? "", RepeatForever = item.RepeatForever, RepeatMillisecondsInterval = item.RepeatMillisecondsInterval, ExternalId = item.ExternalId ?? "", Host = item.Host ?? "", ProcessId = item.ProcessId, Ownership = item.Ownership ?? "", Warnings = item.Warnings ?? "", Bookmark = item.Bookmark ?? "" }));
        return result;
    }

    /// <summary>
    /// Loads the role and checks the caller's expected revision against its creation time before
    /// applying any field, so a mismatch leaves the stored role untouched.
    /// </summary>
    public override async Task<Role> SaveRole(SaveRoleRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanEditUsers);
        Role result = await database.Get(new LongRequest(RestId.Role(request.Reference.Id))) ?? throw AdminGrpc.NotFound("Role");
        EnsureUnchanged(result.Created, request.Reference.ExpectedRevision);
        Apply(result, request.Role);
        await database.UpdateAsync(result);
        await notifications.SendModelUpdatedMessageAsync(result);
        return result;
    }

    /// <summary>
    /// Unpublishes a discovered script only after four checks pass, in order: the digest in the
    /// Security-Model header matches the script's security descriptor on disk, the revision
    /// matches, the caller may run as the descriptor's subject, and no published folder has exactly
    /// this endpoint path or path.
    /// </summary>
    public override async Task<Script> UnpublishDiscoveredScript(ManagementReference request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.AllowScriptPublishing);
        Script result = await cache.Get(new LongRequest(RestId.Script(request))) ?? throw AdminGrpc.NotFound("Resource");
        PowerShellSecurityDescriptor scriptSecurity = await PowerShellSecurityDescriptor.LoadAsync(result.Path!);
        // A missing header is compared as an empty string, which fails unless the descriptor
        // digest is also empty.
        string expectedDigest = (context.GetHttpContext().Request.Headers["Security-Model"] ?? "").ToString();
        if (!string.Equals(scriptSecurity.Digest, expectedDigest, StringComparison.OrdinalIgnoreCase))
        {
            throw AdminGrpc.Conflict("DiscoveredScriptChanged");
        }
        EnsureUnchanged(result.Created, request.ExpectedRevision);
        if (!await AdminGrpc.CanSubjectRunAsync(context, PowerShellSecurityDescriptor.ParseSubject(scriptSecurity.Subject)))
        {
            throw AdminGrpc.Invalid("CannotPublishScriptAsAnotherUser");
        }
        if (database.GetAll<PublishedFolder>().Any(folder => folder.Path == (result.EndpointPath ?? result.Path)))
        {
            throw AdminGrpc.Invalid("ScriptCannotBeDeletedFromUI");
        }
        await scriptPublisher.UnpublishScriptAsync(result);
        return result;
    }

    /// <summary>
    /// Rejects a blank username before any record is created; other identity fields are copied by
    /// ApplyIdentity.
    /// </summary>
    public override async Task<User> CreateUser(SaveUserRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanEditUsers);
        if (string.IsNullOrWhiteSpace(request.User.Username))
        {
            throw AdminGrpc.Invalid("RequiredFields");
        }
        User result = UserClaims.CreateUser();
        ApplyIdentity(result, request.User);
        await database.AddAsync(result);
        await notifications.SendModelAddedMessageAsync(result);
        return result;
    }

    /// <summary>
    /// An unknown permission returns an empty Permission rather than an error. Dynamic permissions
    /// and those without a target role are read-only. When the role has no permission list, the
    /// permission is returned without any change.
    /// </summary>
    public override async Task<Permission> DeletePermission(ManagementActionRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanManagePermissions);
        (_, Permission? permission, Role? target, bool dynamic) = await ResolvePermission(context, request);
        if (permission == null)
        {
            return new Permission();
        }
        if (dynamic || target == null)
        {
            throw AdminGrpc.Invalid("PermissionReadOnly");
        }
        if (target.Permissions != null)
        {
            string path = permission.Path ?? "";
            PowerShellUniversal.Verbs verb = permission.Verb ?? PowerShellUniversal.Verbs.None;
            // The revision is computed before the removal, so the caller's expected revision and id
            // must describe the role as it was before the delete. A mismatch throws before
            // anything is changed or saved.
            PermissionRevision current = PermissionRevision.Create(target.Permissions, target.PermissionMetadata);
            if (!string.Equals(request.Reference?.Id ?? "", FollowingIdentityRequests.PermissionId(current), StringComparison.Ordinal) || !string.Equals(request.Reference?.ExpectedRevision ?? "", current.Revision, StringComparison.OrdinalIgnoreCase))
            {
                throw AdminGrpc.Conflict("ObjectChanged");
            }
            // List.Remove drops one match per call, so the loop runs until every copy of the
            // permission string is gone.
            while (target.Permissions.Remove(PermissionService.BuildPermissionString(path, verb)))
            {
            }
            PermissionService service = context.GetHttpContext().RequestServices.GetRequiredService<PermissionService>();
            service.RemoveMetadata(target, path, verb);
            // The patch replaces only the permission list and its metadata, leaving the role's
            // other fields as stored.
            await database.Update(target, new ModelPatchRequest<long> { Id = target.Id, Replace = new[] { nameof(Role.Permissions), nameof(Role.PermissionMetadata) } }, false);
            await service.Refresh(false);
            await notifications.ClearCachedClaims();
        }
        return permission;
    }

    public override async Task<ManagementItem> Delete(ManagementReference request, ServerCallContext context)
    {
        // Splits on the first colon only, so "a:b:c" gives the kind "a" and the rest "b:c"; an id
        // with no colon is rejected.
        string[] fields = request.Id.Split(':', 2);
        if (fields.Length != 2)
        {
            throw AdminGrpc.Invalid("Unsupported");
        }
        // Only permission and role kinds can be deleted here; any other decoded kind is rejected.
        return await DecodedKind(fields[0]) switch
        {
            "permission" => AdminManagementProjection.Item(c => c.Resource = request.Id, op => op.DeletePermission(BuildRequest(request, context), context), context, cache),
            "role" => AdminManagementProjection.Item(c => c.Role = RestId.Role(request.Id), op => op.DeleteRole(RestId.Require(request.Id), context), context, cache),
            _ => throw AdminGrpc.Invalid("Unsupported")
        };
    }

    /// <summary>
    /// Deletes the stored rule, then removes rules with the same id, ignoring case, from the saved
    /// rate-limit configuration so both stores agree.
    /// </summary>
    public override async Task<Empty> DeleteRateLimitRule(DeleteRateLimitRuleRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanManageSettings);
        // The revision check runs only when the caller sends an expected revision; a blank
        // revision skips it and the delete proceeds.
        if (!string.IsNullOrWhiteSpace(request.Reference.ExpectedRevision))
        {
            RateLimitRule stored = await cache.Get(new LongRequest(RestId.RateLimit(request.Reference))) ?? throw AdminGrpc.NotFound("RateLimitRuleNotFound");
            EnsureUnchanged(stored.Created, request.Reference.ExpectedRevision);
        }
        string id = request.Reference.Id;
        await settingsStore.Delete(new LongRequest(RestId.RateLimit(request.Reference)));
        RateLimitConfiguration configuration = settingsStore.GetConfiguration();
        configuration.Rules = configuration.Rules.Where(rule => !string.Equals(rule.Id, id, StringComparison.OrdinalIgnoreCase)).ToList();
        await settingsStore.SetConfiguration(configuration);
        logger.LogInformation("Deleted REST rate-limit rule {RateLimitRuleName} by {Username}", id, context.GetHttpContext().User.Identity?.Name);
        return new Empty();
    }

    /// <summary>
    /// Removes one permission row from a role. The reference must decode to the "role-permission"
    /// kind; any other kind is answered as a conflict.
    /// </summary>
    public override async Task<Empty> Revoke(ManagementActionRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanManagePermissions);
        if (await DecodedKind(request.Reference?.Id ?? "") != "role-permission")
        {
            throw AdminGrpc.Conflict("ObjectChanged");
        }
        ManagementReference removalRequest = RestId.PermissionRemove(request.Reference!.Id) ?? throw AdminGrpc.Invalid("Unsupported");
        // Rows are rebuilt from the cached roles alone, with no direct permissions, and matched by
        // key with exact case.
        PermissionRow row = PermissionRows.Build(Array.Empty<Permission>(), cache.Get<Role>(), false, PermissionSourceLabel).FirstOrDefault(item => string.Equals(item.Key, removalRequest.Id, StringComparison.Ordinal)) ?? throw AdminGrpc.NotFound("Resource");
        if (!row.CanRemoveFromRole)
        {
            throw ReadOnly();
        }
        CheckPermissionRevision(row, removalRequest.ExpectedRevision);
        Role? role = await database.Get(new LongRequest(row.Role.Id)) ?? throw AdminGrpc.NotFound("Resource");
        if (role.Permissions == null)
        {
            throw AdminGrpc.NotFound("Resource");
        }
        // Drops every entry equal to the row's identifier, so duplicates go too.
        role.Permissions = role.Permissions.Where(permission => !string.Equals(permission, row.Identifier, StringComparison.Ordinal)).ToList();
        await database.UpdateAsync(role);
        await notifications.ClearCachedClaims();
        return new Empty();
    }

    /// <summary>
    /// Publishes a script under the content root: the path is bounded and checked for type, an
    /// existing or new Script record is found or created, a route is chosen, and the result is
    /// prepared, published and saved.
    /// </summary>
    public override async Task<Script> PublishDiscoveredScript(DiscoverScriptPathRequest request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.AllowScriptPublishing);
        string fullPath = Path.GetFullPath(AdminGrpc.Require(request.DiscoveredScriptPath, "NotFound"));
        string scriptRoot = Path.GetFullPath(environment.ContentRootPath);
        // The prefix check includes a trailing separator, so only paths inside the content root
        // pass.
        if (!fullPath.StartsWith(Path.EndsInDirectorySeparator(scriptRoot) ? scriptRoot : scriptRoot + Path.DirectorySeparatorChar, PathComparison))
        {
            throw AdminGrpc.Invalid("InvalidPath");
        }
        // The extension test is exact and case-sensitive, so only ".ps1" and ".apscript" pass.
        if (Path.GetExtension(fullPath) is not (".ps1" or ".apscript"))
        {
            throw AdminGrpc.Invalid("CannotPublishNonScript");
        }
        if (database.GetAll<PublishedFolder>().Any(folder => folder.Path == fullPath))
        {
            throw AdminGrpc.Invalid("ScriptCannotBeDeletedFromUI");
        }
        // The relative path loses leading and trailing slashes and uses forward slashes
        // throughout.
        string relativePath = Utility.MakeRelativePath(scriptRoot, fullPath).Trim('\\', '/').Replace('\\', '/');
        string publishedPath = relativePath;
        // Finds the script by Path, then by EndpointPath, then by scanning all scripts; a new
        // discovered-script record is made only when all three miss.
        Script? script = (await database.Get(new StringRequest(nameof(Script.Path), fullPath)) ?? await database.Get(new StringRequest(nameof(Script.EndpointPath), fullPath))) switch
        {
            Script found => found,
            _ => database.GetAll<Script>().FirstOrDefault(item => item.EndpointPath == fullPath) ?? new Script { EndpointPath = fullPath, EndpointDescription = "", Description = "Discovered Script" }
        };
        // Turns the relative path back into an absolute one under the root; an empty relative path
        // falls back to the full path.
        string parsedPublishedPath = string.IsNullOrWhiteSpace(publishedPath) ? fullPath : Path.GetFullPath(publishedPath, scriptRoot);
        // An existing route is kept but lowercased; otherwise one is derived from the path
        // relative to the content root.
        script.Route = !string.IsNullOrWhiteSpace(script.Route) ? script.Route.ToLower() : NormalizeRoute(Path.GetRelativePath(environment.ContentRootPath, parsedPublishedPath));
        // A route clashing with a middleware or endpoint route becomes route plus ".ps1"; the new
        // value is not checked again.
        if (cache.Get<PowerShellMiddleware>().Any(item => item.Route == script.Route.ToLower()) || cache.Get<ScriptEndpoint>().Any(item => item.Route == script.Route.ToLower()))
        {
            script.Route += ".ps1";
        }
        // The mapped copy is the object credentials, preparation and publishing work on.
        Script input = script.Map<Script>();
        ApplyPublishingCredentials(input, context);
        AdminManagementProjection prepared = AdminManagementRules.PreparePublish(new AdminManagementProjection(null, RestId.Script(input), input), logger, context);
        input = (Script)prepared.Model;
        if (!string.IsNullOrEmpty(input.VaultProvider) && vaultProviders.GetByName(input.VaultProvider) == null)
        {
            throw AdminGrpc.Invalid("VaultProviderDoesNotExist");
        }
        await scriptPublisher.AddScriptAsync(input);
        // Writes the route with CreateModelIfNotExists so a newly discovered script gets a stored
        // record.
        await database.Update(input, new UpdateRequest(nameof(Script.Route), script.Route), CreateModelIfNotExists: true);
        AdminGrpc.PublishOptional(context, input);
        await ClearCache();
        return input;
    }

    /// <summary>
    /// An id that does not resolve to a stored component returns an empty component rather than an
    /// error.
    /// </summary>
    public override async Task<PortalComponent> DeletePortalComponent(ManagementReference request, ServerCallContext context)
    {
        await AdminGrpc.RequireAsync(context, Policy.CanManageSettings);
        PortalComponent result = RestId.Require(request.Id) is long id ? await settingsStore.GetComponent(id) : null;
        if (result == null)
        {
            return new PortalComponent();
        }
        await settingsStore.DeleteComponent(result);
        AdminGrpc.PublishOptional(context, result);
        return result;
    }
}
