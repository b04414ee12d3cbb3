/*
 * Intercepts unary and server-streaming gRPC calls, sets up a security context for the caller, and
 * rejects the call with PermissionDenied or Unauthenticated before the service method runs unless
 * the caller holds the permission that method needs. Each handler first decides whether the call
 * comes from the integrated host. It then builds a context from a "PSU" access key, a bearer app
 * token or the authenticated HTTP user, falls back to a temporary System administrator scope for
 * integrated calls that have no caller, and pushes the context onto the request accessor for the
 * whole call. AuthorizeAsync looks up permission metadata for the service and method in the
 * service registrar, a static table of admin methods, or a set of unrestricted services. It
 * applies per-request rules for scripts, jobs and schedules before the generic check. Permissions
 * are "resource/access" strings, checked through IPermissionHandler against either the context's
 * identity and permission list or the HTTP user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Authentication;
using PowerShellUniversal.Configuration;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using Universal.Server.Services;
using Universal.Server.Services.Admin;

namespace Universal.Server.Middleware;

/// <summary>
/// Apart from the injected services, the only state is the two static tables. Both are built once
/// when the type initializes and are only read afterwards, so every concurrent call shares them.
/// </summary>
internal sealed class AvaloniaGrpcResourcePermissionInterceptor : Interceptor
{
    /// <summary>
    /// Holds short service names (the last dot segment) whose methods need no permission at all.
    /// GetExplicitPermissionMetadata returns None for any method of these services, but only after
    /// the admin table has no entry for that method.
    /// </summary>
    private static readonly HashSet<string> ExplicitlyUnrestrictedGrpcServices = CreateExplicitlyUnrestrictedGrpcServices();

    /// <summary>
    /// Evaluates permission strings in two ways: against an identity name plus its permission list,
    /// or against a ClaimsPrincipal taken from the HTTP request.
    /// </summary>
    private readonly IPermissionHandler handler;
    /// <summary>
    /// Looks up contexts by access key, creates contexts from principals, and opens the temporary
    /// System scope used for integrated calls that have no caller.
    /// </summary>
    private readonly IIntegratedAuthCache integratedAuthCache;
    /// <summary>
    /// Holds the current call's security context; each handler pushes a context and disposes the
    /// push scope when it returns.
    /// </summary>
    private readonly IIntegratedRequestContextAccessor integratedRequestContextAccessor;
    /// <summary>
    /// Turns a bearer token into a principal; a null result means the token was not accepted.
    /// </summary>
    private readonly AppTokenPrincipalFactory appTokenPrincipalFactory;
    /// <summary>
    /// Used to read the API security model setting and to load the scripts, jobs and workflows
    /// whose stored resource or read permission decides access.
    /// </summary>
    private readonly IDatabase database;
    private readonly IConfigurationService configurationService;
    /// <summary>
    /// Supplies the internal "System" identity for the fallback administrator scope.
    /// </summary>
    private readonly IIdentityService identityService;
    private readonly ILogger<AvaloniaGrpcResourcePermissionInterceptor> logger;

    // Shared immutable table of the permissions generated for Admin/v1 gRPC
    // methods. Built once and reused across every gRPC call.
    private static readonly IReadOnlyDictionary<string, GrpcResourcePermission> GeneratedAdminPermissions = CreateGeneratedAdminPermissions();

    /// <summary>
    /// Produces a Fixed permission by joining resource and access with a slash; for example,
    /// ("automation.jobs", "read") gives "automation.jobs/read".
    /// </summary>
    internal static GrpcResourcePermission Resource(string resource, string access)
    {
        return new GrpcResourcePermission(GrpcPermissionKind.Fixed, resource + "/" + access);
    }

    public AvaloniaGrpcResourcePermissionInterceptor(
        IPermissionHandler handler,
        IIntegratedAuthCache integratedAuthCache,
        IIntegratedRequestContextAccessor integratedRequestContextAccessor,
        AppTokenPrincipalFactory appTokenPrincipalFactory,
        IDatabase database,
        IConfigurationService configurationService,
        IIdentityService identityService,
        ILogger<AvaloniaGrpcResourcePermissionInterceptor> logger)
    {
        this.handler = handler;
        this.integratedAuthCache = integratedAuthCache;
        this.integratedRequestContextAccessor = integratedRequestContextAccessor;
        this.appTokenPrincipalFactory = appTokenPrincipalFactory;
        this.database = database;
        this.configurationService = configurationService;
        this.identityService = identityService;
        this.logger = logger;
    }

    /// <summary>
    /// The order matters. The context is resolved and pushed before authorization, so the
    /// permission checks and the continuation see the same context. Authorization throws before the
    /// continuation, so a denied call never reaches the service method. Both using scopes are
    /// disposed only after the continuation finishes.
    /// </summary>
    public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
        TRequest request,
        ServerCallContext context,
        UnaryServerMethod<TRequest, TResponse> continuation)
    {
        // This call can already throw PermissionDenied when the configured API security model does
        // not allow integrated calls.
        var integrated = IsIntegratedRequest(context);
        var securityContext = await GetSecurityContextAsync(context, integrated);
        // For an integrated call with no caller context, a temporary context for the internal
        // "System" identity is opened with the "Administrator" role and the pattern "(.*)", and it
        // is disposed when the method returns. In every other case the variable is null, and using
        // on null does nothing.
        using var systemContextScope = integrated && securityContext is null
            ? integratedAuthCache.CreateContextScope(identityService.GetOrCreateIdentity("System", IdentitySource.Internal), ["Administrator"], ["(.*)"])
            : null;
        // This only fills a missing context, so a resolved caller context always wins over the
        // System scope. A non-integrated anonymous call keeps a null context, and the later checks
        // fall back to the HTTP user.
        securityContext ??= systemContextScope?.Context;
        using var securityContextScope = integratedRequestContextAccessor.Push(securityContext);

        // The result is discarded; a call that passes authorization returns normally, and any
        // failure is thrown as an RpcException.
        await AuthorizeAsync(request, context, securityContext, integrated);

        return await continuation(request, context);
    }

    /// <summary>
    /// Follows the same sequence as the unary handler. The scopes stay open while the continuation
    /// writes the whole response stream, so the context remains current for every message written.
    /// </summary>
    public override async Task ServerStreamingServerHandler<TRequest, TResponse>(
        TRequest request,
        IServerStreamWriter<TResponse> responseStream,
        ServerCallContext context,
        ServerStreamingServerMethod<TRequest, TResponse> continuation)
    {
        var integrated = IsIntegratedRequest(context);
        var securityContext = await GetSecurityContextAsync(context, integrated);
        using var systemContextScope = integrated && securityContext is null
            ? integratedAuthCache.CreateContextScope(identityService.GetOrCreateIdentity("System", IdentitySource.Internal), ["Administrator"], ["(.*)"])
            : null;
        securityContext ??= systemContextScope?.Context;
        using var securityContextScope = integratedRequestContextAccessor.Push(securityContext);

        await AuthorizeAsync(request, context, securityContext, integrated);

        await continuation(request, responseStream, context);
    }

    /// <summary>
    /// Both conditions are needed: an IntegratedGrpcHostMarker must be registered in the request's
    /// services, and a "psu-integrated" header must equal "true" under an exact, case-sensitive
    /// comparison. Without an HTTP context, or without the marker, the header alone is ignored.
    /// </summary>
    private bool IsIntegratedRequest(ServerCallContext context)
    {
        var httpContext = GetHttpContextOrDefault(context);
        var integrated = httpContext?.RequestServices.GetService<IntegratedGrpcHostMarker>() is not null
            && context.RequestHeaders.Any(header => header.Key == "psu-integrated" && header.Value == "true");

        if (integrated)
        {
            // The model comes from the first Settings row's ApiSecurityModel, passed through the
            // configured API settings. Only "Integrated" or "Permissive" (case-insensitive) allow
            // an integrated call; any other model denies it before a context is built.
            var apiSecurityModel = configurationService.GetSettings().Api
                .GetSecurityModel(database.GetTable<Settings>().FirstOrDefault()?.ApiSecurityModel);

            if (!apiSecurityModel.EqualsIgnoreCase("Integrated") && !apiSecurityModel.EqualsIgnoreCase("Permissive"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
        }

        return integrated;
    }

    /// <summary>
    /// Applies a chain of rules in which the first matching branch decides. The context passed in
    /// is returned unchanged on success, and any failure throws. Not-found and denied outcomes go
    /// through NotFoundOrDeniedAsync, so only callers with the matching global permission learn
    /// that an id does not exist.
    /// </summary>
    private async Task<SecurityContext> AuthorizeAsync<TRequest>(
        TRequest request,
        ServerCallContext context,
        SecurityContext securityContext,
        bool integrated)
    {
        // A script update arriving as a ModelOperationContext must have a path that
        // ScriptPathResolver can resolve, otherwise it is denied. This check comes before the
        // integrated shortcut, so it also applies to integrated calls.
        if (context.Method.EndsWith("/UpdateAsync", StringComparison.Ordinal)
            && request is ModelOperationContext<Script> updateContext
            && !await ScriptPathResolver.TryResolveAsync(database, updateContext.Item))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        var permissionMetadata = GetPermissionMetadata(context);
        // Save-style admin requests replace the table entry with a create or update permission. A
        // matching request gets a Fixed permission even when the table had no entry.
        permissionMetadata = ResolveGeneratedMutationPermission(permissionMetadata, request, context.Method);

        // When there is no metadata, generated admin methods are always denied. Any other method
        // is allowed only when its endpoint carries ASP.NET Core authorization metadata, because
        // that authorization is enforced by the endpoint pipeline instead of here.
        if (permissionMetadata is null)
        {
            if (AdminGrpcMethods.IsAdminMethod(context.Method))
            {
                logger.LogWarning("Permission metadata not found for generated admin method {Method}; denying request.", context.Method);
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }

            if (HasEndpointAuthorization(context))
            {
                logger.LogDebug("Permission for {Method} is enforced by ASP.NET Core endpoint authorization.", context.Method);
                return securityContext;
            }

            logger.LogWarning("Permission metadata not found for {Method}; denying request.", context.Method);

            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        // Methods marked None pass without EnsureAuthenticated, so anonymous callers can reach
        // them.
        if (permissionMetadata.Kind == GrpcPermissionKind.None)
        {
            logger.LogDebug("Permission not required for {Method}", context.Method);
            return securityContext;
        }

        // Integrated calls skip every resource check below; only the UpdateAsync path check and
        // the presence of metadata apply to them.
        if (integrated)
        {
            return securityContext;
        }

        // Every method of the admin v1 JobService is authorized per job in AuthorizeAdminJobAsync,
        // so the table entries for JobService only decide that metadata exists and is not None.
        if (context.Method.StartsWith("/daldevel.powershelluniversal.admin.v1.JobService/", StringComparison.Ordinal))
        {
            await this.AuthorizeAdminJobAsync(request, context, securityContext);
            return securityContext;
        }

        // A SaveScript with an existing id is checked against the stored script's own resource
        // plus "/update", with backslashes turned into slashes. The generic
        // "automation.scripts/update" is not consulted. A save without an id falls through to the
        // generic path and needs "automation.scripts/create".
        if (context.Method.EndsWith("/SaveScript", StringComparison.Ordinal) && request is Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest saveScriptRequest && saveScriptRequest.Script?.Resource?.Id is { } saveScriptResourceId && !string.IsNullOrWhiteSpace(saveScriptResourceId))
        {
            EnsureAuthenticated(context, securityContext);

            var saveScriptId = AdminGrpc.ParseId(saveScriptResourceId, "script_id");
            var existingScript = await database.Scripts.FirstOrDefaultAsync(value => value.Id == saveScriptId);
            if (existingScript is null)
            {
                // The caller sees NotFound only if they hold the global read permission; otherwise
                // they see PermissionDenied, so missing ids and forbidden ids look the same to
                // them.
                throw await NotFoundOrDeniedAsync(context, securityContext, "automation.scripts/read", "Script");
            }
            // A stored script with a blank resource is always denied, because no per-script
            // permission can be built for it.
            if (string.IsNullOrWhiteSpace(existingScript.Resource) || !await IsAuthorizedAsync(context, securityContext, existingScript.Resource.Replace('\\', '/') + "/update"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            return securityContext;
        }

        // Listing and content search accept either "automation.scripts/view" or
        // "automation.scripts/read"; the second check runs only if the first fails.
        if (context.Method.EndsWith("/ListScripts", StringComparison.Ordinal) || context.Method.EndsWith("/SearchScriptContent", StringComparison.Ordinal))
        {
            EnsureAuthenticated(context, securityContext);
            if (!await IsAuthorizedAsync(context, securityContext, "automation.scripts/view") && !await IsAuthorizedAsync(context, securityContext, "automation.scripts/read"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            return securityContext;
        }

        // Takes the script id from one of four request shapes. A GetScriptRequest counts only for
        // GetScriptRunOptions, because GetScript and GetScriptDetails are handled by the read
        // branch below. An empty id is not null, so it still reaches ParseId.
        string? scriptId = request is Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest getScriptRequest && context.Method.EndsWith("/GetScriptRunOptions", StringComparison.Ordinal)
            ? getScriptRequest.Id
            : request is Daldevel.PowerShellUniversal.Admin.V1.ScriptRunParametersRequest scriptRunParametersRequest
                ? scriptRunParametersRequest.ScriptId
                : request is Daldevel.PowerShellUniversal.Admin.V1.UploadScriptParameterRequest uploadScriptParameterRequest
                    ? uploadScriptParameterRequest.ScriptId
                    : request is Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest runScriptRequest
                        ? runScriptRequest.ScriptId
                        : null;
        // Reading a script needs read on its stored resource and, when set, its own ReadPermission
        // too. For example, a resource stored as "a\b" is checked as "a/b/read".
        if (request is Daldevel.PowerShellUniversal.Admin.V1.GetScriptRequest getScript && (context.Method.EndsWith("/GetScript", StringComparison.Ordinal) || context.Method.EndsWith("/GetScriptDetails", StringComparison.Ordinal)))
        {
            var getScriptId = AdminGrpc.ParseId(getScript.Id, "script_id");
            var script = await database.Scripts.FirstOrDefaultAsync(value => value.Id == getScriptId);
            if (script is null)
            {
                throw await NotFoundOrDeniedAsync(context, securityContext, "automation.scripts/read", "Script");
            }
            if (string.IsNullOrWhiteSpace(script.Resource) || !await IsAuthorizedAsync(context, securityContext, script.Resource.Replace('\\', '/') + "/read"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            if (!string.IsNullOrWhiteSpace(script.ReadPermission) && !await IsAuthorizedAsync(context, securityContext, script.ReadPermission.Replace('\\', '/')))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            return securityContext;
        }

        if (scriptId is not null)
        {
            // ParseId is given the field name "script_id", which it can use in an error for an id
            // it cannot parse.
            var runScriptId = AdminGrpc.ParseId(scriptId, "script_id");
            var script = await database.Scripts.FirstOrDefaultAsync(script => script.Id == runScriptId);
            if (script is null)
            {
                throw await NotFoundOrDeniedAsync(context, securityContext, "automation.scripts/execute", "Script");
            }
            // Every run-related request needs execute on the script's stored resource, for example
            // "a/b/execute".
            if (!await IsAuthorizedAsync(context, securityContext, script.Resource + "/execute"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            // A non-quick run with a RunAt value schedules a future run, so it also needs
            // "automation.schedules/create". Quick runs and runs without RunAt skip this check.
            if (request is Daldevel.PowerShellUniversal.Admin.V1.RunScriptRequest runScriptOptions
                && !runScriptOptions.QuickRun
                && runScriptOptions.Options?.RunAt is not null
                && !await IsAuthorizedAsync(context, securityContext, "automation.schedules/create"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            return securityContext;
        }

        // Schedule form options with a blank script id only require authentication. With an id,
        // the caller needs read on that script's resource.
        if (request is Daldevel.PowerShellUniversal.Admin.V1.GetScheduleFormOptionsRequest scheduleFormOptions)
        {
            EnsureAuthenticated(context, securityContext);
            if (string.IsNullOrWhiteSpace(scheduleFormOptions.ScriptId))
            {
                return securityContext;
            }

            var scheduleScriptId = AdminGrpc.ParseId(scheduleFormOptions.ScriptId, "script_id");
            var script = await database.Scripts.FirstOrDefaultAsync(script => script.Id == scheduleScriptId);
            if (script is null)
            {
                throw await NotFoundOrDeniedAsync(context, securityContext, "automation.scripts/read", "Script");
            }
            if (!await IsAuthorizedAsync(context, securityContext, script.Resource + "/read"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            return securityContext;
        }

        // This is the generic path: the caller must be authenticated before the permission is
        // resolved from the metadata.
        EnsureAuthenticated(context, securityContext);

        var permission = ResolvePermission(permissionMetadata, request, context);

        // Access is granted when both the primary permission and the script source check pass.
        // Otherwise the fine-grained check gets one more chance before the call is denied.
        if (await IsAuthorizedAsync(context, securityContext, permission) &&
            await IsScriptSourceAuthorizedAsync(permissionMetadata, request, context, securityContext))
        {
            return securityContext;
        }

        if (await IsAuthorizedByFineGrainedPermissionAsync(permissionMetadata, request, context, securityContext))
        {
            return securityContext;
        }

        throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    /// <summary>
    /// Accepts either a complete context (an identity with a non-empty name plus a permission list)
    /// or an authenticated HTTP user. Anything else is Unauthenticated rather than
    /// PermissionDenied. The first test matches HasValidSecurityContext.
    /// </summary>
    private void EnsureAuthenticated(ServerCallContext context, SecurityContext? securityContext)
    {
        if (securityContext?.Identity is not null
            && !string.IsNullOrEmpty(securityContext.Identity.Name)
            && securityContext.Permissions is not null)
        {
            return;
        }

        var httpContext = GetHttpContextOrDefault(context);
        if (httpContext?.User.Identity?.IsAuthenticated == true)
        {
            return;
        }

        logger.LogWarning("No security context found for gRPC request.");
        throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
    }

    /// <summary>
    /// For example, "/pkg.v1.JobService/ListJobs" splits into "pkg.v1.JobService" and "ListJobs",
    /// giving the service "JobService" and the method "ListJobs". Only the last dot segment of the
    /// service is kept, so services with the same short name share entries.
    /// </summary>
    private GrpcResourcePermission? GetPermissionMetadata(ServerCallContext context)
    {
        var segments = context.Method.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var serviceName = segments.Length != 0 ? segments[0].Split('.').Last() : null;
        var methodName = segments.Length > 1 ? segments[1] : null;
        return LookupPermissionMetadata(serviceName, methodName);
    }

    /// <summary>
    /// Tries the registrar, then the admin table and the unrestricted set. If the method name does
    /// not already end in "Async", it repeats both lookups with "Async" appended. For example,
    /// "Get" is tried first as "Get" and then as "GetAsync".
    /// </summary>
    private static GrpcResourcePermission? LookupPermissionMetadata(string? serviceName, string? methodName)
    {
        var permission = ServiceRegistrar.GetGrpcResourcePermission(serviceName, methodName);
        if (permission is not null)
        {
            return permission;
        }

        permission = GetExplicitPermissionMetadata(serviceName, methodName);
        if (permission is not null || methodName?.EndsWith("Async", StringComparison.Ordinal) == true)
        {
            return permission;
        }

        return ServiceRegistrar.GetGrpcResourcePermission(serviceName, methodName + "Async")
            ?? GetExplicitPermissionMetadata(serviceName, methodName + "Async");
    }

    /// <summary>
    /// Checks the admin table first, so a specific admin entry wins over the unrestricted service
    /// set. None is returned only when both names are present and the service is in the set.
    /// </summary>
    private static GrpcResourcePermission? GetExplicitPermissionMetadata(string? serviceName, string? methodName)
    {
        if (serviceName is not null && methodName is not null && GeneratedAdminPermissions.TryGetValue(serviceName + "/" + methodName, out var permission))
        {
            return permission;
        }

        if (serviceName is null || methodName is null || !ExplicitlyUnrestrictedGrpcServices.Contains(serviceName))
        {
            return null;
        }

        return GrpcResourcePermission.None;
    }

    /// <summary>
    /// Returns normally only when every check for every identifier passes, and throws at the first
    /// failure.
    /// </summary>
    private async Task AuthorizeAdminJobAsync<TRequest>(TRequest request, ServerCallContext context, SecurityContext securityContext)
    {
        // Checks one global permission and denies on failure, with no per-job alternative.
        async Task AuthorizeGlobal(string permission)
        {
            if (!await IsAuthorizedAsync(context, securityContext, permission))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
        }

        // The last path segment is the bare method name, for example "CancelJobs", which selects
        // the extra checks below.
        var method = context.Method.Split('/').Last();
        // The dispatch queue is not tied to one job, so global job read access is enough.
        if (request is Daldevel.PowerShellUniversal.Admin.V1.GetScheduleDispatchQueueRequest)
        {
            await AuthorizeGlobal("automation.jobs/read");
            return;
        }

        // A top-level job list, with no parent, accepts view or read. With a parent id, the
        // request falls through to the per-job checks on that parent.
        if (request is Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest listJobs && string.IsNullOrWhiteSpace(listJobs.ParentJobId))
        {
            if (!await IsAuthorizedAsync(context, securityContext, "automation.jobs/view") && !await IsAuthorizedAsync(context, securityContext, "automation.jobs/read"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }
            return;
        }

        // Collects the job ids each request type refers to; a request type not in this list is
        // denied.
        string[] identifiers = request switch
        {
            Daldevel.PowerShellUniversal.Admin.V1.GetJobRequest value => [value.Id],
            Daldevel.PowerShellUniversal.Admin.V1.GetJobDetailsRequest value => [value.Id],
            Daldevel.PowerShellUniversal.Admin.V1.ReadJobOutputRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.WatchJobRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.RespondToJobPromptRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.RerunJobRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.ExecuteJobDebugCommandRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.ResolveJobRunParametersRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.UploadJobParameterRequest value => [value.JobId],
            Daldevel.PowerShellUniversal.Admin.V1.ListJobsRequest value => [value.ParentJobId],
            Daldevel.PowerShellUniversal.Admin.V1.JobActionRequest value => value.JobIds.ToArray(),
            _ => throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"))
        };

        // Between 1 and 200 ids are allowed. For example, a JobActionRequest with 201 ids is
        // rejected as invalid before any lookup. Single-id shapes always give a length of 1, even
        // when the id is empty.
        if (identifiers.Length == 0 || identifiers.Length > 200)
        {
            throw AdminGrpc.Invalid("job.invalid_batch_size");
        }

        foreach (var identifier in identifiers)
        {
            // Checking cancellation on every id lets a cancelled call stop during a long batch of
            // database lookups.
            context.CancellationToken.ThrowIfCancellationRequested();
            var reference = AdminJobGrpcService.ParseJobId(identifier);
            // A parsed reference carries either a numeric Id or a RunId. An Id of 0 means the job
            // is looked up by RunId.
            var job = reference.Id != 0
                ? await database.GetTable<Job>().FirstOrDefaultAsync(value => value.Id == reference.Id)
                : await database.GetTable<Job>().FirstOrDefaultAsync(value => value.RunId == reference.RunId);
            if (job is null)
            {
                throw await NotFoundOrDeniedAsync(context, securityContext, "automation.jobs/read", "Job");
            }

            // A job's own ReadPermission, when set, replaces the global rule. Otherwise either
            // "automation.jobs/read" or the per-job "automation.jobs.{Id}/read" is enough; for
            // example, job 42 checks "automation.jobs.42/read".
            var hasReadAccess = !string.IsNullOrWhiteSpace(job.ReadPermission)
                ? await IsAuthorizedAsync(context, securityContext, job.ReadPermission)
                : await IsAuthorizedAsync(context, securityContext, "automation.jobs/read")
                    || await IsAuthorizedAsync(context, securityContext, $"automation.jobs.{job.Id}/read");

            if (!hasReadAccess)
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }

            // Mutating methods also need the matching access, globally or for this job. For
            // example, RemoveJobs on job 42 needs "automation.jobs/delete" or
            // "automation.jobs.42/delete".
            var access = method switch
            {
                "RespondToJobPrompt" or "CancelJobs" or "ExecuteJobDebugCommand" => "update",
                "RemoveJobs" => "delete",
                "RetryJobs" => "create",
                _ => null
            };

            if (access is not null &&
                !await IsAuthorizedAsync(context, securityContext, "automation.jobs/" + access) &&
                !await IsAuthorizedAsync(context, securityContext, $"automation.jobs.{job.Id}/{access}"))
            {
                throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
            }

            // Responding to a prompt and cancelling also need global execute, with no per-job
            // alternative.
            if (method is "RespondToJobPrompt" or "CancelJobs")
            {
                await AuthorizeGlobal("automation.jobs/execute");
            }

            // Rerun-related methods need execute on the job's source. A workflow is found by a
            // name equal to the job's ScriptFullPath, and other jobs by script path. ScriptBlock
            // jobs have no source, so they fail with FailedPrecondition.
            if (method is "RerunJob" or "GetJobRunOptions" or "ResolveJobRunParameters" or "UploadJobParameter")
            {
                string? sourceResource;
                if (job.Type == JobType.Workflow)
                {
                    var workflow = await database.GetTable<PowerShellUniversal.Models.Workflows.Workflow>()
                        .FirstOrDefaultAsync(value => value.Name == job.ScriptFullPath);
                    sourceResource = workflow?.Resource;
                }
                else if (job.Type != JobType.ScriptBlock)
                {
                    sourceResource = database.Scripts.GetScript(job.ScriptFullPath)?.Resource;
                }
                else
                {
                    throw new RpcException(new Status(StatusCode.FailedPrecondition, "job.cannot_rerun"));
                }
                // NotFound is used when the source script or workflow no longer exists or has no
                // resource, since no execute permission can be built for it.
                if (sourceResource is null)
                {
                    throw AdminGrpc.NotFound(job.Type == JobType.Workflow ? "Workflow" : "Script");
                }
                await AuthorizeGlobal($"{sourceResource}/execute");
                // A rerun with RunAt schedules a future run, so it also needs
                // "automation.schedules/create".
                if (request is Daldevel.PowerShellUniversal.Admin.V1.RerunJobRequest { RunAt: not null })
                {
                    await AuthorizeGlobal("automation.schedules/create");
                }
            }

            // Debug commands also need terminal execute, on top of the update access checked
            // above.
            if (method == "ExecuteJobDebugCommand")
            {
                await AuthorizeGlobal("automation.terminals/execute");
            }
        }
    }

    /// <summary>
    /// Save-style requests get a Fixed permission built from their resource family. A blank id
    /// means create and a non-blank id means update; for example, a SaveVariableRequest with id ""
    /// gives "platform.variables/create" and with "7" gives "platform.variables/update". SaveScript
    /// and SaveSchedule must also match the method name, while the other shapes match on request
    /// type alone. Any other request keeps the incoming metadata, including null.
    /// </summary>
    private static GrpcResourcePermission? ResolveGeneratedMutationPermission<TRequest>(GrpcResourcePermission? permission, TRequest request, string method)
    {
        string? resourceFamily = null;
        string? resourceId = null;
        if (request is Daldevel.PowerShellUniversal.Admin.V1.SaveVariableRequest saveVariable)
        {
            resourceFamily = "platform.variables";
            resourceId = saveVariable.Variable?.Resource?.Id;
        }
        else if (method.EndsWith("/SaveScript", StringComparison.Ordinal) && request is Daldevel.PowerShellUniversal.Admin.V1.SaveScriptRequest saveScript)
        {
            resourceFamily = "automation.scripts";
            resourceId = saveScript.Script?.Resource?.Id;
        }
        else if (method.EndsWith("/SaveSchedule", StringComparison.Ordinal) && request is Daldevel.PowerShellUniversal.Admin.V1.SaveScheduleRequest saveSchedule)
        {
            resourceFamily = "automation.schedules";
            resourceId = saveSchedule.Schedule?.Resource?.Id;
        }
        else if (request is Daldevel.PowerShellUniversal.Admin.V1.SaveEndpointRequest saveEndpoint)
        {
            resourceFamily = "apis.endpoints";
            resourceId = saveEndpoint.Endpoint?.Resource?.Id;
        }
        else if (request is Daldevel.PowerShellUniversal.Admin.V1.SaveAuthenticationMethodRequest saveMethod)
        {
            resourceFamily = "security.authentication";
            resourceId = saveMethod.Method?.Resource?.Id;
        }
        else if (request is Daldevel.PowerShellUniversal.Admin.V1.SaveWorkflowRequest saveWorkflow)
        {
            resourceFamily = "automation.workflows";
            resourceId = saveWorkflow.Workflow?.Resource?.Id;
        }
        else if (request is Daldevel.PowerShellUniversal.Admin.V1.ScheduleParametersRequest scheduleParameters)
        {
            resourceFamily = "automation.schedules";
            resourceId = scheduleParameters.ScheduleId;
        }
        else if (request is Daldevel.PowerShellUniversal.Admin.V1.UploadScheduleParameterRequest uploadScheduleParameter)
        {
            resourceFamily = "automation.schedules";
            resourceId = uploadScheduleParameter.Form?.ScheduleId;
        }

        return resourceFamily is null
            ? permission
            : new GrpcResourcePermission(GrpcPermissionKind.Fixed, resourceFamily + "/" + (string.IsNullOrWhiteSpace(resourceId) ? "create" : "update"));
    }

    /// <summary>
    /// Gathers service names from three contract interfaces and every interface they inherit, using
    /// the binder's contract detection. Only the last dot segment is stored, to match the short
    /// names in GetPermissionMetadata, and the set drops duplicates.
    /// </summary>
    private static HashSet<string> CreateExplicitlyUnrestrictedGrpcServices()
    {
        var services = new HashSet<string>(StringComparer.Ordinal);
        var binder = new UniversalServiceBinder();

        foreach (var contractType in new[] { typeof(IClientGrpc), typeof(IModuleService), typeof(IGitSettingsService) })
        {
            foreach (var type in contractType.GetInterfaces().Prepend(contractType))
            {
                if (binder.IsServiceContract(type, out var serviceName) && !string.IsNullOrWhiteSpace(serviceName))
                {
                    services.Add(serviceName.Split('.').Last());
                }
            }
        }

        return services;
    }

    /// <summary>
    /// Keys take the form "Service/Method". None entries need neither a permission nor
    /// authentication, while Resource entries need the stated Fixed permission. Because the indexer
    /// is used, a later assignment for the same key replaces an earlier one.
    /// </summary>
    private static IReadOnlyDictionary<string, GrpcResourcePermission> CreateGeneratedAdminPermissions()
    {
        var permissions = new Dictionary<string, GrpcResourcePermission>(StringComparer.Ordinal);
        foreach (var method in new[] { "GetServerInfo", "GetCapabilities", "GetEffectivePermissions", "GetOverview", "GetNavigation", "GetToolbar", "GetEditorState", "GetCodeEditorOptions", "UpdateCodeEditorSettings", "GetUserSettings", "SaveUserSettings", "ResetUserSettings", "ResetUserPassword", "ValidateUserPassword", "ResolveUserClaim", "ListUserTokens", "GetUserTokenValue", "RevokeUserToken", "GetUserMenuIcons", "ListUserJobs", "CompleteCode", "AnalyzeCode", "GetCodeHelp", "SearchConsole" })
        {
            permissions["ConsoleService/" + method] = GrpcResourcePermission.None;
        }

        // BeginGitEditing needs "settings.gitstatus/update", unlike the ConsoleService methods
        // listed above.
        Resource(permissions, "ConsoleService", "settings.gitstatus", "update", "BeginGitEditing");
        foreach (var method in new[] { "List", "Get", "GetOptions", "Save", "Delete", "Invoke", "GetPowerShellVersions", "InstallPowerShellVersion", "RemovePowerShellVersion", "GrantAppToken", "GetVaultConfiguration", "SaveVaultConfiguration", "DownloadFolderFiles" })
        {
            permissions["ManagementService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetSettingsNavigation", "GetSettingsSchema", "GetSettings", "ValidateSettings", "SaveSettings", "ResetBranding", "ListTranslations", "GetTranslation", "SaveTranslation", "DeleteTranslation", "ListLicenses", "AddLicense", "DeleteLicense", "RequestTrial" })
        {
            permissions["SettingsService/" + method] = GrpcResourcePermission.None;
        }

        Resource(permissions, "ConfigurationDataService", "platform.variables", "read", "ListVariables", "GetVariable", "GetVariableFormOptions");
        Resource(permissions, "ConfigurationDataService", "platform.variables", "create", "SaveVariable", "ListImportableSecrets", "ImportSecret");
        Resource(permissions, "ConfigurationDataService", "platform.variables", "delete", "DeleteVariable");
        // Credential validation for variables is open, while the rest of ConfigurationDataService
        // needs variable permissions.
        permissions["ConfigurationDataService/ValidateVariableCredential"] = GrpcResourcePermission.None;

        // Home page methods need "home/view", while the two onboarding actions below need no
        // permission.
        Resource(permissions, "ConsoleService", "home", "view", "GetHome", "DismissHomeGallery", "GetOpenSource", "GetOnboarding");
        permissions["ConsoleService/StartOnboardingTerminal"] = GrpcResourcePermission.None;
        permissions["ConsoleService/CreateOnboardingScript"] = GrpcResourcePermission.None;
        // Every support diagnostic method, including database queries and git commands, needs
        // "support/execute".
        Resource(permissions, "ConsoleService", "support", "execute", "GetSupportInfo", "GetSupportConfiguration", "GetSupportEnvironment", "ExecuteSupportDatabase", "QuerySupportDatabase", "GetSupportGit", "RunSupportGitCommand", "GetSupportCache", "DownloadSupportPackage");
        Resource(permissions, "ConsoleService", "platform.notifications", "read", "ListNotifications", "WatchNotificationCounts");
        Resource(permissions, "ConsoleService", "platform.notifications", "delete", "ClearNotifications");
        Resource(permissions, "ConsoleService", "settings.files", "read", "ListConfigurationItems", "GetConfigurationFile", "GetConfigurationChanges");
        permissions["ConsoleService/GetRepositoryState"] = GrpcResourcePermission.None;
        permissions["ConsoleService/ListConfigurationReloadOptions"] = GrpcResourcePermission.None;
        Resource(permissions, "ConsoleService", "settings.files", "create", "CreateConfigurationItem", "CopyConfigurationItem", "UploadConfigurationFile");
        Resource(permissions, "ConsoleService", "settings.files", "update", "SaveConfigurationFile", "MoveConfigurationItem", "ReloadConfiguration", "SetConfigurationAutoReload", "ReloadConfigurationChangeGroup", "IgnoreConfigurationChangeGroup");
        Resource(permissions, "ConsoleService", "settings.files", "delete", "DeleteConfigurationItem");

        Resource(permissions, "ApiAdministrationService", "apis.endpoints", "read", "ListEndpoints", "GetEndpoint", "GetEndpointFormOptions", "ValidateEndpoint", "SetEndpointView", "ReadEndpointLog", "GetEndpointTestOptions", "InvokeEndpointTest");
        Resource(permissions, "ApiAdministrationService", "apis.endpoints", "create", "SaveEndpoint");
        Resource(permissions, "ApiAdministrationService", "apis.endpoints", "update", "ReloadEndpoints");
        Resource(permissions, "ApiAdministrationService", "apis.endpoints", "delete", "DeleteEndpoint");
        foreach (var method in new[] { "ListApps", "GetApp", "GetAppOptions", "SaveApp", "DeleteApp", "InvokeApp", "ValidateApp", "ListAppPages", "SaveAppPage", "DeleteAppPage", "ListAppFiles", "ReadAppFile", "WriteAppFile", "DeleteAppFile", "TransferAppFile", "ReadAppLog", "ListAppSessions", "ListAppBreakpoints", "ExecuteAppDebugCommand" })
        {
            permissions["AppAdministrationService/" + method] = GrpcResourcePermission.None;
        }

        Resource(permissions, "AuthenticationAdministrationService", "security.authentication", "read", "ListMethods", "GetMethod");
        Resource(permissions, "AuthenticationAdministrationService", "security.authentication", "create", "SaveMethod");
        Resource(permissions, "AuthenticationAdministrationService", "security.authentication", "delete", "DeleteMethod");
        foreach (var method in new[] { "GetOptions", "SetPageSize", "ListAiAgents", "GetAiAgent", "SaveAiAgent", "DeleteAiAgent", "ListAiTools", "GetAiTool", "SaveAiTool", "DeleteAiTool", "ListMcpServers", "GetMcpServer", "SaveMcpServer", "DeleteMcpServer", "ValidateMcpServer", "ListConversations", "GetConversation", "SendPrompt", "GetChatOptions", "SelectChatAgent", "SendChat" })
        {
            permissions["IntelligenceService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetOptions", "ListDefinitions", "SaveDefinition", "DeleteDefinition", "ListInstances", "StartInstance", "SetInstanceState", "GetInstance", "OpenSession", "ReadHistory", "ResetAdmin", "ExecuteCommand", "CompleteCommand" })
        {
            permissions["TerminalAdministrationService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "CreateTerminal", "GetTerminal", "AttachTerminal", "SendTerminalInput", "ResizeTerminal", "DetachTerminal", "CloseTerminal" })
        {
            permissions["TerminalService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetSession", "ListResources", "GetScript", "ResolveParameters", "UploadParameter", "RunScript", "ListHistory", "GetResult", "ReadOutput", "RespondToPrompt", "OpenPage", "InvokePage", "ClosePage" })
        {
            permissions["PortalExperienceService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetOptions", "ListNotebooks", "GetNotebook", "SaveNotebook", "DeleteNotebook", "GetDocument", "Preview", "GetRunOptions", "Execute", "ResetSession" })
        {
            permissions["NotebookService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetOptions", "ListInstalledModules", "ListCustomModules", "DiscoverModules", "InstallGalleryModule", "ListModuleSources", "RegisterModuleSource", "UnregisterModuleSource", "GetModule", "SaveModule", "DeleteModule", "ReloadModule" })
        {
            permissions["ModuleAdministrationService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetOptions", "ListLogEntries", "ListLogFiles", "DownloadLogFile", "DownloadLogArchive", "SetLogLevel", "QueryAuditLogs", "ExportAuditLogs", "ListLoggingTargets", "SaveLoggingTarget", "DeleteLoggingTarget", "ListConfigurationErrors", "ListHealthChecks", "RunHealthChecks", "ClearHealthChecks", "GetHealthMonitoring", "ListUserSessions" })
        {
            permissions["LoggingDiagnosticsService/" + method] = GrpcResourcePermission.None;
        }

        foreach (var method in new[] { "GetOptions", "GetOverview", "ListBranches", "CreateBranch", "ChangeBranch", "ListCommits", "ListCommitChanges", "GetDiff", "ListStatuses", "CancelSync", "RecloneRepository", "Synchronize", "SetPaused", "TakeOwnership", "GetGitIgnore", "SaveGitIgnore", "ListSettings", "SaveSettings", "DeleteSettings", "ApplySettings", "TestSettings", "GetEditState", "StartEditing", "ListPendingChanges", "DiscardChanges", "CommitChanges", "ReadConflictFile", "WriteConflictFile", "ListDeployments", "CreateDeployment", "ApplyDeployment", "DeleteDeployment", "ClearPinnedDeployment", "DownloadDeployment", "ListSshKeys", "CreateSshKey", "DeleteSshKey" })
        {
            permissions["GitAdministrationService/" + method] = GrpcResourcePermission.None;
        }

        // These AutomationService entries are defaults. AuthorizeAsync narrows or replaces several
        // of them: saving, listing, reading and running scripts, and schedule form options.
        Resource(permissions, "AutomationService", "automation.scripts", "read", "ListScripts", "SearchScriptContent", "GetScript", "GetScriptDetails", "GetScriptFormOptions", "ValidateScript", "ListScriptFolders");
        Resource(permissions, "AutomationService", "automation.scripts", "create", "SaveScript", "SaveScriptFolder");
        Resource(permissions, "AutomationService", "automation.scripts", "update", "MoveScripts");
        Resource(permissions, "AutomationService", "automation.scripts", "delete", "DeleteScript", "DeleteScriptFolder");
        Resource(permissions, "AutomationService", "automation.scripts", "execute", "InvokeScript", "GetScriptRunOptions", "ResolveScriptRunParameters", "UploadScriptParameter", "RunScript");
        Resource(permissions, "AutomationService", "automation.schedules", "read", "ListSchedules", "GetSchedule", "GetScheduleFormOptions", "ResolveScheduleParameters", "UploadScheduleParameter", "ListScheduleQueue");
        Resource(permissions, "AutomationService", "automation.schedules", "create", "SaveSchedule");
        Resource(permissions, "AutomationService", "automation.schedules", "update", "SetSchedulesEnabled");
        Resource(permissions, "AutomationService", "automation.schedules", "delete", "DeleteSchedule", "RemoveQueuedExecutions");
        Resource(permissions, "AutomationService", "automation.schedules", "execute", "RunSchedule");
        permissions["AutomationService/SetScheduleView"] = GrpcResourcePermission.None;
        Resource(permissions, "AutomationService", "automation.workflows", "read", "ListWorkflows", "GetWorkflow", "ValidateWorkflow", "GetWorkflowDesignerOptions");
        Resource(permissions, "AutomationService", "automation.workflows", "create", "SaveWorkflow");
        Resource(permissions, "AutomationService", "automation.workflows", "delete", "DeleteWorkflow");
        Resource(permissions, "AutomationService", "automation.workflows", "execute", "InvokeWorkflow");
        Resource(permissions, "AutomationService", "automation.tests", "read", "GetTestingOptions", "SetTestingView", "ListTestingFiles", "ListTestingRuns", "GetTestingRun");
        Resource(permissions, "AutomationService", "automation.tests", "execute", "DiscoverTestingFiles", "StartTestingRun");
        // A second read group for tests adds the suite methods; the keys differ from the group
        // above, so nothing is overwritten.
        Resource(permissions, "AutomationService", "automation.tests", "read", "ListTestSuites", "GetTestSuite");
        Resource(permissions, "AutomationService", "automation.tests", "create", "SaveTestSuite");
        Resource(permissions, "AutomationService", "automation.tests", "delete", "DeleteTestSuite");
        Resource(permissions, "AutomationService", "automation.tests", "execute", "RunTestSuite");
        Resource(permissions, "AutomationService", "automation.triggers", "read", "ListTriggers", "GetTrigger");
        Resource(permissions, "AutomationService", "automation.triggers", "create", "SaveTrigger");
        Resource(permissions, "AutomationService", "automation.triggers", "delete", "DeleteTrigger");
        // For calls in the admin v1 JobService, these entries only decide that metadata exists and
        // is not None; the actual checks happen in AuthorizeAdminJobAsync.
        Resource(permissions, "JobService", "automation.jobs", "read", "ListJobs", "GetScheduleDispatchQueue", "GetJob", "GetJobDetails", "GetJobRunOptions", "ReadJobOutput", "WatchJob", "RerunJob", "ExecuteJobDebugCommand", "ResolveJobRunParameters", "UploadJobParameter");
        Resource(permissions, "JobService", "automation.jobs", "update", "RespondToJobPrompt", "CancelJobs");
        Resource(permissions, "JobService", "automation.jobs", "create", "RetryJobs");
        Resource(permissions, "JobService", "automation.jobs", "delete", "RemoveJobs");
        // Operation tracking reuses the schedule permissions: read to get or watch an operation,
        // and execute to cancel one.
        Resource(permissions, "OperationsService", "automation.schedules", "read", "GetOperation", "WatchOperation");
        Resource(permissions, "OperationsService", "automation.schedules", "execute", "CancelOperation");
        return permissions;
    }

    /// <summary>
    /// Writes the same Fixed permission for each listed method. For example, (t, "JobService",
    /// "automation.jobs", "delete", "RemoveJobs") sets t["JobService/RemoveJobs"] to
    /// "automation.jobs/delete".
    /// </summary>
    internal static void Resource(IDictionary<string, GrpcResourcePermission> target, string service, string resource, string access, params string[] methods)
    {
        foreach (var method in methods)
        {
            target[service + "/" + method] = Resource(resource, access);
        }
    }

    /// <summary>
    /// Returns true only when the endpoint has at least one IAuthorizeData and no IAllowAnonymous.
    /// With no HTTP context or endpoint the count comparison is on null and yields false.
    /// </summary>
    private static bool HasEndpointAuthorization(ServerCallContext context)
    {
        var httpContext = GetHttpContextOrDefault(context);
        var endpoint = httpContext?.GetEndpoint();
        var metadata = endpoint?.Metadata;

        return metadata?.GetMetadata<IAllowAnonymous>() is null
            && metadata?.GetOrderedMetadata<IAuthorizeData>().Count > 0;
    }

    /// <summary>
    /// A Fixed permission returns its stored string. A Resource permission resolves a resource id
    /// from the request and formats it in. Any other kind throws InvalidOperationException, which
    /// fails the call instead of returning PermissionDenied.
    /// </summary>
    private string ResolvePermission<TRequest>(GrpcResourcePermission permissionMetadata, TRequest request, ServerCallContext context)
    {
        if (permissionMetadata.Kind == GrpcPermissionKind.Fixed)
        {
            return permissionMetadata.Permission ?? throw new InvalidOperationException("gRPC fixed permission metadata did not include a permission.");
        }

        if (permissionMetadata.Kind != GrpcPermissionKind.Resource)
        {
            throw new InvalidOperationException($"Unsupported gRPC permission kind {permissionMetadata.Kind}.");
        }

        var resourceId = ResolveResourceId(permissionMetadata.ResourceResolver, request);

        // A resolver that finds no resource denies the call rather than checking a permission with
        // an empty resource.
        if (string.IsNullOrWhiteSpace(resourceId))
        {
            logger.LogWarning(
                "Permission check for {Method} requires resolver {Resolver}, but request type {RequestType} did not provide a resource.",
                context.Method,
                permissionMetadata.ResourceResolver,
                typeof(TRequest).FullName);
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }

        return permissionMetadata.FormatResourcePermission(resourceId);
    }

    /// <summary>
    /// A null resolver name means "RequestResource". An unknown name throws rather than being
    /// treated as no resource.
    /// </summary>
    private string? ResolveResourceId<TRequest>(string? resolver, TRequest request)
    {
        return resolver switch
        {
            null or "RequestResource" => ResolveRequestResource(request),
            "Job" => ResolveJobResource(request),
            "ScriptInvocation" => this.ResolveScriptInvocationResource(request),
            _ => throw new InvalidOperationException($"Unknown gRPC resource resolver '{resolver}'.")
        };
    }

    /// <summary>
    /// Paths are normalized by turning backslashes into slashes and trimming outer slashes; for
    /// example, "\Folder\a.ps1" becomes "Folder/a.ps1". Arms are tried in order, so a request that
    /// matches an earlier arm uses it even if it also implements IPermissible.
    /// </summary>
    private static string? ResolveRequestResource<TRequest>(TRequest request)
    {
        return request switch
        {
            StringRequest { Value: var value } => value,
            Script { FullPath: not null } script => script.FullPath.Replace('\\', '/').Trim('/'),
            ModelOperationContext<Script> { Item: { FullPath: not null } item } => item.FullPath.Replace('\\', '/').Trim('/'),
            IPermissible permissible => permissible.Resource,
            _ => null,
        };
    }

    /// <summary>
    /// A non-blank ScriptFullPath is used as given, without normalization. Otherwise a ScriptId of
    /// 0 means no resource, and any other id is looked up. A missing script returns null, which
    /// leads to denial.
    /// </summary>
    private string? ResolveScriptInvocationResource<TRequest>(TRequest request)
    {
        if (request is not InvokeScriptRequest invokeScriptRequest)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(invokeScriptRequest.ScriptFullPath))
        {
            return invokeScriptRequest.ScriptFullPath;
        }

        if (invokeScriptRequest.ScriptId == 0)
        {
            return null;
        }

        return database.GetTable<Script>()
            .FirstOrDefault(script => script.Id == invokeScriptRequest.ScriptId)?
            .FullPath;
    }

    /// <summary>
    /// A JobIdRequest must carry exactly one of Id or RunId; if both are set or neither is, it
    /// gives null and the call is denied. A Job prefers its Id and falls back to its RunId.
    /// </summary>
    private static string? ResolveJobResource<TRequest>(TRequest request)
    {
        return request switch
        {
            JobIdRequest { Id: 0, RunId: var runId } when runId != Guid.Empty => runId.ToString(),
            JobIdRequest { Id: var id, RunId: var runId } when id != 0 && runId == Guid.Empty => id.ToString(),
            Job { Id: var id } when id != 0 => id.ToString(),
            Job { RunId: var runId } when runId != Guid.Empty => runId.ToString(),
            _ => null,
        };
    }

    /// <summary>
    /// A context counts only when it has an identity with a non-empty name and a permission list;
    /// anything less falls back to the HTTP user.
    /// </summary>
    private static bool HasValidSecurityContext(SecurityContext? securityContext)
    {
        return securityContext?.Identity is not null
            && !string.IsNullOrEmpty(securityContext.Identity.Name)
            && securityContext.Permissions is not null;
    }

    /// <summary>
    /// Prefers the security context and falls back to the authenticated HTTP user. If neither
    /// exists it throws Unauthenticated, so every permission check also enforces authentication.
    /// </summary>
    private async Task<bool> IsAuthorizedAsync(ServerCallContext context, SecurityContext? securityContext, string permission)
    {
        if (HasValidSecurityContext(securityContext))
        {
            return handler.IsAuthorized(securityContext!.Identity!.Name!, securityContext.Permissions!, permission);
        }

        var httpContext = GetHttpContextOrDefault(context);
        if (httpContext?.User?.Identity?.IsAuthenticated == true)
        {
            return await handler.IsAuthorized(httpContext.User, permission);
        }

        logger.LogWarning("No security context found for gRPC request.");
        throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
    }

    /// <summary>
    /// Builds the exception instead of throwing it, so each caller writes "throw await" and can
    /// pass the global permission that matches its operation.
    /// </summary>
    private async Task<RpcException> NotFoundOrDeniedAsync(ServerCallContext context, SecurityContext? securityContext, string globalPermission, string resource)
    {
        return await IsAuthorizedAsync(context, securityContext, globalPermission)
            ? AdminGrpc.NotFound(resource)
            : new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
    }

    /// <summary>
    /// Applies only to Resource-kind metadata on script UpdateAsync and DeleteAsync. It checks the
    /// stored script's current path, so a request that changes FullPath must also be allowed on the
    /// existing path. A missing script passes, and a blank path or blank permission template fails.
    /// </summary>
    private async Task<bool> IsScriptSourceAuthorizedAsync<TRequest>(
        GrpcResourcePermission permissionMetadata,
        TRequest request,
        ServerCallContext context,
        SecurityContext? securityContext)
    {
        if (permissionMetadata.Kind != GrpcPermissionKind.Resource || request is not ModelOperationContext<Script> item || !(context.Method.EndsWith("/UpdateAsync", StringComparison.Ordinal) || context.Method.EndsWith("/DeleteAsync", StringComparison.Ordinal)))
        {
            return true;
        }

        var script = await database.GetTable<Script>().GetAsync(item.Item.Id);
        if (script is null)
        {
            return true;
        }

        var scriptResource = script.FullPath?.Replace('\\', '/').Trim('/');
        if (string.IsNullOrWhiteSpace(scriptResource) || string.IsNullOrWhiteSpace(permissionMetadata.Permission))
        {
            return false;
        }

        // The permission is a format template whose placeholder receives the normalized stored
        // path.
        var scriptPermission = string.Format(permissionMetadata.Permission, scriptResource);
        return await IsAuthorizedAsync(context, securityContext, scriptPermission);
    }

    /// <summary>
    /// "JobReadPermission" is the only named check this supports. A null name returns false so the
    /// call is denied, and any other name throws.
    /// </summary>
    private async Task<bool> IsAuthorizedByFineGrainedPermissionAsync<TRequest>(
        GrpcResourcePermission permissionMetadata,
        TRequest request,
        ServerCallContext context,
        SecurityContext? securityContext)
    {
        return permissionMetadata.FineGrainedPermissionCheck switch
        {
            null => false,
            "JobReadPermission" => await this.IsAuthorizedForJobReadAsync(request, context, securityContext),
            _ => throw new InvalidOperationException($"Unknown gRPC fine-grained permission check '{permissionMetadata.FineGrainedPermissionCheck}'."),
        };
    }

    /// <summary>
    /// Grants access only through the job's own ReadPermission; a missing job or a blank permission
    /// gives false. Unlike IsAuthorizedAsync, an unauthenticated caller gets false instead of an
    /// Unauthenticated exception.
    /// </summary>
    private async Task<bool> IsAuthorizedForJobReadAsync<TRequest>(TRequest request, ServerCallContext context, SecurityContext? securityContext)
    {
        var job = this.GetJob(request);
        if (string.IsNullOrWhiteSpace(job?.ReadPermission))
        {
            return false;
        }

        if (HasValidSecurityContext(securityContext))
        {
            return handler.IsAuthorized(securityContext!.Identity!.Name!, securityContext.Permissions!, job.ReadPermission);
        }

        var httpContext = GetHttpContextOrDefault(context);
        return httpContext?.User?.Identity?.IsAuthenticated == true
            && await handler.IsAuthorized(httpContext.User, job.ReadPermission);
    }

    /// <summary>
    /// Both request shapes prefer a non-zero Id over the RunId. These lookups run synchronously on
    /// the database table.
    /// </summary>
    private Job? GetJob<TRequest>(TRequest request)
    {
        return request switch
        {
            JobIdRequest { Id: not 0 } jobIdRequest => database.GetTable<Job>().FirstOrDefault(m => m.Id == jobIdRequest.Id),
            JobIdRequest jobIdRequest when jobIdRequest.RunId != Guid.Empty => database.GetTable<Job>().FirstOrDefault(m => m.RunId == jobIdRequest.RunId),
            Job { Id: not 0 } job => database.GetTable<Job>().FirstOrDefault(m => m.Id == job.Id),
            Job { RunId: { } runId } when runId != Guid.Empty => database.GetTable<Job>().FirstOrDefault(m => m.RunId == runId),
            _ => null,
        };
    }

    /// <summary>
    /// Precedence runs from a "PSU " access key, to a "Bearer " token, to the authenticated HTTP
    /// user. An unknown or malformed access key, or a rejected bearer token, fails a non-integrated
    /// call with Unauthenticated. An integrated call gets null instead, and the handlers then give
    /// it the System scope.
    /// </summary>
    private async Task<SecurityContext?> GetSecurityContextAsync(ServerCallContext context, bool integrated)
    {
        var authorizationHeader = GetAuthorizationHeader(context);

        if (TryGetIntegratedSecurityContext(authorizationHeader, out var integratedSecurityContext))
        {
            if (integratedSecurityContext is null && !integrated)
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
            }

            return integratedSecurityContext;
        }

        if (TryGetBearerToken(authorizationHeader, out var bearerToken))
        {
            var principal = await appTokenPrincipalFactory.CreatePrincipalAsync(bearerToken);
            if (principal is null)
            {
                if (!integrated)
                {
                    throw new RpcException(new Status(StatusCode.Unauthenticated, "Unauthenticated"));
                }

                return null;
            }

            return integratedAuthCache.CreateContext(principal);
        }

        var httpContext = GetHttpContextOrDefault(context);
        if (httpContext?.User?.Identity?.IsAuthenticated == true)
        {
            return integratedAuthCache.CreateContext(httpContext.User);
        }

        return null;
    }

    /// <summary>
    /// GetHttpContext throws InvalidOperationException when the call is not hosted on ASP.NET Core.
    /// Mapping that to null lets every caller treat this case as having no HTTP user and no
    /// endpoint.
    /// </summary>
    private static HttpContext? GetHttpContextOrDefault(ServerCallContext context)
    {
        try
        {
            return context.GetHttpContext();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true for any "PSU " header, even when the key is not a GUID, so a malformed key
    /// never falls through to the bearer or HTTP-user paths. For example, "PSU abc" returns true
    /// with a null context.
    /// </summary>
    private bool TryGetIntegratedSecurityContext(string? authorizationHeader, out SecurityContext? securityContext)
    {
        securityContext = null;

        if (string.IsNullOrWhiteSpace(authorizationHeader) || !authorizationHeader.StartsWith("PSU ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Takes everything after the five-character prefix and trims it, so extra spaces around
        // the key are tolerated.
        var token = authorizationHeader["PSU ".Length..].Trim();
        if (!Guid.TryParse(token, out var accessKey))
        {
            return true;
        }

        securityContext = integratedAuthCache.Get(accessKey);
        return true;
    }

    private static bool TryGetBearerToken(string? authorizationHeader, out string? bearerToken)
    {
        bearerToken = null;

        // The prefix match ignores case. A header of exactly "Bearer " still returns true, with an
        // empty token passed on to the principal factory.
        if (string.IsNullOrWhiteSpace(authorizationHeader) || !authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        bearerToken = authorizationHeader["Bearer ".Length..].Trim();
        return true;
    }

    /// <summary>
    /// Header names are compared without regard to case, and the first matching entry wins; no
    /// header gives null.
    /// </summary>
    private static string? GetAuthorizationHeader(ServerCallContext context)
    {
        return context.RequestHeaders.FirstOrDefault(header => header.Key.Equals("authorization", StringComparison.OrdinalIgnoreCase))?.Value;
    }
}
