/*
 * Exposes logging and diagnostics administration over gRPC: logging targets, configuration errors,
 * health checks and monitoring, user sessions, log entries and files, the server log level, and
 * audit logs. Every RPC first checks a permission string of the form resource/access, and the
 * target, health and session RPCs also require a license. Writes to targets and settings pass an
 * editability check, a read-only check and, for targets, a SHA-256 revision check before anything
 * is saved. Secret target properties go out masked and come back through UnmaskTargetProperty,
 * which restores the stored value. File-like results are streamed in 64 KiB chunks by
 * WriteChunksAsync.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.IO;
using System.Text.Json;
using Grpc.Core;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Models.Auditing;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.ViewModels;
using AdminV1 = Daldevel.PowerShellUniversal.Admin.V1;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;
using IDatabase = PowerShellUniversal.IDatabase;
using Enum = System.Enum;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Implements the logging and diagnostics administration contract over the
/// existing platform services: Logging targets, Health Checks, Monitoring,
/// User Sessions, Configuration, Logs, Audit Logs.
/// </summary>
internal sealed class AdminLoggingGrpcService
    : AdminV1.LoggingDiagnosticsService.LoggingDiagnosticsServiceBase
{
    /// <summary>
    /// Size of each streamed chunk and of the export file buffer: 64 * 1024 = 65536 bytes.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Canonical spellings for target types. Allowed matches input against these case-insensitively
    /// and stores the entry from this array, so "file" is saved as "File".
    /// </summary>
    private static readonly string[] TargetTypes =
        ["File", "Database", "PowerShell", "TCP", "UDP", "HTTP"];
    /// <summary>
    /// Accepted target levels, matched the same way as TargetTypes.
    /// </summary>
    private static readonly string[] TargetLevels =
        ["Verbose", "Debug", "Information", "Warning", "Error", "Fatal"];
    /// <summary>
    /// Accepted target scopes, matched the same way as TargetTypes.
    /// </summary>
    private static readonly string[] TargetScopes = ["User", "System"];
    /// <summary>
    /// Substrings that mark a property key as secret, compared case-insensitively anywhere in the
    /// key, so "SqlConnectionString" and "ApiKey" both match.
    /// </summary>
    private static readonly string[] SecretTargetPropertyFragments =
        ["password", "secret", "token", "apikey", "api_key", "connectionstring", "credential"];
    /// <summary>
    /// Sentinel sent in place of a secret value. A save that submits this exact string for a secret
    /// key keeps the stored value instead.
    /// </summary>
    private const string MaskedTargetValue = "********";
    /// <summary>
    /// Audit sort fields are compared ordinally, so "action" is rejected while "Action" is
    /// accepted.
    /// </summary>
    private static readonly HashSet<string> AuditSortFields = new(StringComparer.Ordinal)
    {
        "TimestampUtc", "Action", "Feature", "Resource", "UserName", "Success", "Outcome"
    };

    /// <summary>Writes a stream to a gRPC response without materializing the whole payload.</summary>
    private static async Task WriteChunksAsync(
        Stream source,
        string fileName,
        string contentType,
        IServerStreamWriter<AdminV1.LoggingFileChunk> responseStream,
        CancellationToken cancellationToken)
    {
        // A single buffer is reused for every read; ByteString.CopyFrom copies the bytes out, so
        // the next read cannot alter a chunk that was already queued.
        var buffer = new byte[ChunkSize];
        // Only the first chunk carries the file name and content type; later chunks send empty
        // strings, so a client must keep the metadata from the first message.
        var first = true;
        int read;
        // A read of 0 bytes ends the loop. A 150 KiB source gives chunks of 64, 64 and 22 KiB.
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            await responseStream.WriteAsync(new AdminV1.LoggingFileChunk
            {
                Data = ByteString.CopyFrom(buffer, 0, read),
                FileName = first ? fileName : string.Empty,
                ContentType = first ? contentType : string.Empty,
            }, cancellationToken);
            first = false;
        }

        // An empty source never entered the loop, so one data-less chunk is still sent and the
        // client always receives the name and content type.
        if (first)
        {
            await responseStream.WriteAsync(new AdminV1.LoggingFileChunk
            {
                FileName = fileName,
                ContentType = contentType,
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Values of unspecified kind, as database columns often are, are taken to be UTC. Utc and
    /// Local values pass through unchanged.
    /// </summary>
    private static DateTime Utc(DateTime value) =>
        value.Kind != DateTimeKind.Unspecified ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    private static Timestamp UtcTimestamp(DateTime value) =>
        AdminGrpc.Timestamp(Utc(value));

    /// <summary>
    /// The continuation token is the next skip as a decimal string. With skip 50, 25 returned and
    /// total 100 the token is "75". With skip 75, 25 returned and total 100, 100 is not below 100,
    /// so the token is empty. An empty page also gives no token.
    /// </summary>
    private static AdminV1.PageInfo Paging(int skip, int returned, long total) => new()
    {
        ContinuationToken = returned > 0 && skip + returned < total
            ? (skip + returned).ToString()
            : string.Empty,
        TotalCount = total,
        TotalCountIsExact = true,
    };

    private readonly IDatabase database;
    private readonly IPermissionHandler permissions;
    private readonly IIdentityService identities;
    private readonly IUniversalConfigurationService writer;
    private readonly ISettingsMutationService settingsMutations;
    private readonly IAuditContextAccessor auditContexts;
    private readonly IConfigurationService configurationService;
    private readonly IGitSyncService gitSync;
    private readonly IGitSettingsService gitSettings;
    private readonly INodeNameService nodeName;
    private readonly UniversalAutomation.Common.Interfaces.ILicenseService licenses;
    private readonly ILogFileService logFiles;
    private readonly IAuditLogService auditLogs;
    private readonly IHealthCheckService healthChecks;
    private readonly HealthMonitoringService healthMonitoring;
    private readonly ILogger<AdminLoggingGrpcService> logger;

    public AdminLoggingGrpcService(
        IDatabase database,
        IPermissionHandler permissions,
        IIdentityService identities,
        IUniversalConfigurationService writer,
        ISettingsMutationService settingsMutations,
        IAuditContextAccessor auditContexts,
        IConfigurationService configuration,
        IGitSyncService gitSync,
        IGitSettingsService gitSettings,
        INodeNameService nodeName,
        UniversalAutomation.Common.Interfaces.ILicenseService licenses,
        ILogFileService logFiles,
        IAuditLogService auditLogs,
        IHealthCheckService healthChecks,
        HealthMonitoringService healthMonitoring,
        ILogger<AdminLoggingGrpcService> logger)
    {
        this.database = database;
        this.permissions = permissions;
        this.identities = identities;
        this.writer = writer;
        this.settingsMutations = settingsMutations;
        this.auditContexts = auditContexts;
        configurationService = configuration;
        this.gitSync = gitSync;
        this.gitSettings = gitSettings;
        this.nodeName = nodeName;
        this.licenses = licenses;
        this.logFiles = logFiles;
        this.auditLogs = auditLogs;
        this.healthChecks = healthChecks;
        this.healthMonitoring = healthMonitoring;
        this.logger = logger;
    }

    /// <summary>
    /// Builds capability flags for a client from permissions, license and editability. Each
    /// &amp;&amp; stops before later permission calls once an earlier term is false.
    /// </summary>
    public override async Task<AdminV1.LoggingOptions> GetOptions(
        AdminV1.LoggingRequest request,
        ServerCallContext context)
    {
        // Only the target flags depend on the license; log reading and level setting do not.
        var licensed = licenses.IsLicensed();
        var editable = await CanEditAsync();
        var canReadLogs = await AuthorizedAsync("platform.logging", "read", context);
        var canReadTargets = licensed && await AuthorizedAsync("platform.logging.targets", "read", context);
        // CanReadAuditDetails uses the same pair of permissions that QueryAuditLogs uses to decide
        // whether audit Data is returned.
        return new AdminV1.LoggingOptions
        {
            CanReadLogs = canReadLogs,
            CanSetLogLevel = await CanSetLogLevelAsync(editable, context),
            CanReadAuditDetails = canReadLogs && await AuthorizedAsync("settings.files", "read", context),
            CanReadTargets = canReadTargets,
            CanCreateTargets = canReadTargets && editable
                && await AuthorizedAsync("platform.logging.targets", "create", context),
            CanUpdateTargets = canReadTargets && editable
                && await AuthorizedAsync("platform.logging.targets", "update", context),
            CanDeleteTargets = canReadTargets && editable
                && await AuthorizedAsync("platform.logging.targets", "delete", context),
            CanEdit = editable,
            Licensed = licensed,
        };
    }

    /// <summary>
    /// Returns the first Settings row, or null when none exists.
    /// </summary>
    private Settings? CurrentSettings() => database.Get<Settings>().FirstOrDefault();

    /// <summary>
    /// Level changes require console editability, settings not marked ReadOnly, and
    /// platform.logging/update.
    /// </summary>
    private async Task<bool> CanSetLogLevelAsync(bool editable, ServerCallContext context)
    {
        // The property pattern is true both when no settings row exists and when ReadOnly is
        // false.
        return editable
            && CurrentSettings() is not { ReadOnly: true }
            && await AuthorizedAsync("platform.logging", "update", context);
    }

    /// <summary>
    /// A stream-level RPC that did not enter through the HTTP audit
    /// middleware owns one bounded scope around its guarded method.
    /// </summary>
    private IDisposable? BeginAuditScope(ServerCallContext context)
    {
        // An audit context already exists, so no scope is opened; the caller's using then disposes
        // nothing.
        if (auditContexts.Current is not null)
        {
            return null;
        }
        var identity = context.GetHttpContext().User.Identity;
        // Cookie, NTLM and Kerberos sign-ins count as browser traffic ("ui"); any other or missing
        // authentication type counts as "api".
        var source = identity?.AuthenticationType is "Cookies" or "NTLM" or "Kerberos" ? "ui" : "api";
        return auditContexts.BeginScope(new AuditContext(source, context.Method, identity?.Name));
    }

    /// <summary>
    /// Deep-copies through a JSON round trip, so SetLogLevel can change the copy and return it
    /// without mutating the settings object it was given.
    /// </summary>
    private static T Copy<T>(T value)
    {
        var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
        return copy ?? throw new InvalidOperationException("Could not copy the logging resource.");
    }

    /// <summary>
    /// Serializes the value to JSON and hashes the UTF-8 bytes with SHA-256, giving a 64-character
    /// uppercase hex string. Any change in a serialized field changes the revision.
    /// </summary>
    private static string Revision<T>(T value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    /// <summary>
    /// A failed configuration write becomes FailedPrecondition with the writer's error text, or
    /// "RequiredFields" when no text is given.
    /// </summary>
    private static void EnsureWritten(ConfigurationResult result)
    {
        if (!result.Success)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, result.Error ?? "RequiredFields"));
        }
    }

    /// <summary>
    /// Editability comes from AdminConsoleEditability, which is given the configuration, git sync,
    /// git settings, node name and database services.
    /// </summary>
    private Task<bool> CanEditAsync() => AdminConsoleEditability.CanEditAsync(
        configurationService, gitSync, gitSettings, nodeName, database);

    private async Task RequireEditableAsync()
    {
        if (!await CanEditAsync())
        {
            throw ReadOnly();
        }
    }

    private static RpcException ReadOnly() =>
        new(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));

    private void RequireLicense()
    {
        if (!licenses.IsLicensed())
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "LicenseRequired"));
        }
    }

    /// <summary>
    /// Checks cancellation before each permission lookup, then asks for a combined key such as
    /// "platform.logging.targets/read".
    /// </summary>
    private Task<bool> AuthorizedAsync(string resource, string access, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        return permissions.IsAuthorized(context.GetHttpContext().User, resource + "/" + access);
    }

    private async Task RequireAsync(string resource, string access, ServerCallContext context)
    {
        if (!await AuthorizedAsync(resource, access, context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
    }

    /// <summary>
    /// The permission is checked before the license, so an unauthorized caller gets
    /// PermissionDenied even on an unlicensed server.
    /// </summary>
    private async Task RequireLicensedAsync(string resource, string access, ServerCallContext context)
    {
        await RequireAsync(resource, access, context);
        RequireLicense();
    }

    /// <summary>
    /// Read permission was already required, so the list is always built with items.
    /// </summary>
    public override async Task<AdminV1.LoggingTargetList> ListLoggingTargets(
        AdminV1.LoggingRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.logging.targets", "read", context);
        return await TargetsAsync(context, true);
    }

    /// <summary>
    /// Creates a target when Id is 0 and replaces the target with that Id otherwise, then returns
    /// the refreshed list.
    /// </summary>
    public override async Task<AdminV1.LoggingTargetList> SaveLoggingTarget(
        AdminV1.SaveLoggingTargetRequest request, ServerCallContext context)
    {
        var input = request.Target ?? throw AdminGrpc.Invalid("target is required.");
        var create = input.Id == 0;
        // The create or update permission is chosen from the Id before any other validation.
        await RequireLicensedAsync("platform.logging.targets", create ? "create" : "update", context);
        // Type, level and scope are validated and normalized before the mutation, so bad values
        // fail without touching configuration.
        var type = Allowed(input.Type, TargetTypes, "type");
        var level = Allowed(input.Level, TargetLevels, "level");
        var scope = Allowed(input.Scope, TargetScopes, "scope");
        using var audit = BeginAuditScope(context);
        // Editability, the read-only flag and the revision are checked inside the mutation
        // delegate, at the point of writing rather than at request time.
        await ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            await RequireEditableAsync();
            LoggingTarget? current = null;
            if (!create)
            {
                // FindTarget throws NotFound for an unknown Id.
                current = FindTarget(input.Id);
                if (current.ReadOnly)
                {
                    throw ReadOnly();
                }
                // The client must send the revision it last read. An empty or stale value fails
                // with Aborted "EditorConflict".
                CheckTargetRevision(request.ExpectedRevision, current);
            }

            // The saved target is built fresh. Module, Command and SourceModule fields come only
            // from the stored target, never from the request, so a new target has them null.
            var target = new LoggingTarget
            {
                Id = current?.Id ?? 0,
                Type = type,
                Level = level,
                Scope = scope,
                Feature = Blank(input.Feature),
                Resource = Blank(input.Resource),
                ScriptBlock = type == "PowerShell" ? Blank(input.ScriptBlock) : null,
                Module = current?.Module,
                Command = current?.Command,
                SourceModule = current?.SourceModule,
                SourceModuleBase = current?.SourceModuleBase,
                Properties = input.Properties.Where(pair =>
                        !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                    .ToDictionary(pair => pair.Key, pair => UnmaskTargetProperty(pair.Key, pair.Value, current), StringComparer.Ordinal),
            };
            // Checked after Blank, so a whitespace-only script block also fails for a PowerShell
            // target.
            if (type == "PowerShell" && target.ScriptBlock is null)
            {
                throw AdminGrpc.Invalid("scriptBlock is required for PowerShell logging targets.");
            }
            // Writes the target as the current identity; a failed result becomes
            // FailedPrecondition through EnsureWritten.
            EnsureWritten(await writer.WriteAndSyncAsync(target, await identities.GetIdentityAsync()));
        }, context.CancellationToken);
        // Read permission is checked again, because a caller allowed to create or update but not
        // read gets the flags back without items.
        return await TargetsAsync(context, await AuthorizedAsync("platform.logging.targets", "read", context));
    }

    /// <summary>
    /// Deletes one target after the same editability, read-only and revision checks that an update
    /// uses.
    /// </summary>
    public override async Task<AdminV1.LoggingTargetList> DeleteLoggingTarget(
        AdminV1.DeleteResourceRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.logging.targets", "delete", context);
        // The id arrives as a string and is parsed by AdminGrpc.ParseId before any scope or
        // mutation starts.
        var id = AdminGrpc.ParseId(request.Id, "id");
        using var audit = BeginAuditScope(context);
        await ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            await RequireEditableAsync();
            var target = FindTarget(id);
            if (target.ReadOnly)
            {
                throw ReadOnly();
            }
            CheckTargetRevision(request.ExpectedRevision, target);
            await writer.RemoveAndSyncAsync(target, await identities.GetIdentityAsync());
        }, context.CancellationToken);
        return await TargetsAsync(context, await AuthorizedAsync("platform.logging.targets", "read", context));
    }

    /// <summary>
    /// Reports only failed configuration statuses, so Success is false on every record returned.
    /// </summary>
    public override async Task<AdminV1.ConfigurationErrorList> ListConfigurationErrors(
        AdminV1.LoggingRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.notifications", "read", context);
        var list = new AdminV1.ConfigurationErrorList();
        list.Items.AddRange(writer.GetStatus()
            .Where(status => !status.Success)
            .Select(status => new AdminV1.ConfigurationErrorRecord
            {
                ResourceType = status.Type ?? string.Empty,
                Success = status.Success,
                Error = status.Error ?? string.Empty,
            }));
        return list;
    }

    /// <summary>
    /// Lists only health checks marked Current, newest first, with flags saying whether the caller
    /// may run or clear them.
    /// </summary>
    public override async Task<AdminV1.HealthCheckList> ListHealthChecks(
        AdminV1.LoggingRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.healthchecks", "read", context);
        var list = new AdminV1.HealthCheckList
        {
            CanRun = await AuthorizedAsync("platform.healthchecks", "update", context),
            CanClear = await AuthorizedAsync("platform.healthchecks", "delete", context),
        };
        list.Items.AddRange(database.Get<HealthCheck>()
            .Where(check => check.Current)
            .OrderByDescending(check => check.TimeStamp)
            .Select(check => new AdminV1.HealthCheckRecord
            {
                Id = check.Id,
                Timestamp = UtcTimestamp(check.TimeStamp),
                Name = check.Name ?? string.Empty,
                Status = check.Status.ToString(),
                Message = check.Message ?? string.Empty,
                Computer = check.Computer ?? string.Empty,
            }));
        return list;
    }

    public override async Task<AdminV1.LoggingAcknowledgement> RunHealthChecks(
        AdminV1.LoggingRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.healthchecks", "update", context);
        // Asks every node to run its checks and returns an acknowledgement without results; new
        // results appear through ListHealthChecks.
        healthChecks.RunChecksOnAllNodes();
        return new AdminV1.LoggingAcknowledgement { Message = "HealthChecksStarted" };
    }

    public override async Task<AdminV1.LoggingAcknowledgement> ClearHealthChecks(
        AdminV1.LoggingRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.healthchecks", "delete", context);
        // Deletes every health check row, current or not.
        var table = database.GetTable<HealthCheck>();
        // The rows are copied to an array before deletion, so the loop does not enumerate a source
        // it is deleting from.
        foreach (var check in (await table.GetAsync()).ToArray())
        {
            // Cancellation is checked between deletes, so a cancelled call can leave some rows
            // already removed.
            context.CancellationToken.ThrowIfCancellationRequested();
            await table.DeleteAsync(check);
        }
        return new AdminV1.LoggingAcknowledgement { Message = "HealthChecksCleared" };
    }

    /// <summary>
    /// Loads API request, app event and session start counts per minute over the requested window
    /// and maps the service's exceptions to gRPC statuses.
    /// </summary>
    public override async Task<AdminV1.HealthMonitoringData> GetHealthMonitoring(
        AdminV1.HealthMonitoringRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.healthchecks", "read", context);
        PowerShellUniversal.Dtos.HealthMonitoringSnapshot snapshot;
        try
        {
            snapshot = await healthMonitoring.GetAsync(
                context.GetHttpContext().User, request.Minutes, DateTime.UtcNow, context.CancellationToken);
        }
        catch (UnauthorizedAccessException)
        {
            // The monitoring service needs further permission beyond health check read and signals
            // its absence with UnauthorizedAccessException.
            throw new RpcException(new Status(StatusCode.PermissionDenied, "MonitoringPermissionRequired"));
        }
        catch (ArgumentOutOfRangeException)
        {
            // The monitoring service rejects the minute count with ArgumentOutOfRangeException;
            // the error text lists the accepted windows.
            throw AdminGrpc.Invalid("minutes must be 10, 30 or 60.");
        }
        catch (Exception exception) when (exception is DbException or
            RetryLimitExceededException or InvalidOperationException)
        {
            // Database and retry failures are logged with detail, while the caller only sees
            // Unavailable "MonitoringLoadFailed".
            logger.LogError(exception, "Failed to load health monitoring activity.");
            throw new RpcException(new Status(StatusCode.Unavailable, "MonitoringLoadFailed"));
        }
        return new AdminV1.HealthMonitoringData
        {
            Start = UtcTimestamp(snapshot.StartUtc),
            End = UtcTimestamp(snapshot.EndUtc),
            LastUpdated = snapshot.LastUpdatedUtc is { } lastUpdated ? UtcTimestamp(lastUpdated) : null,
            ApiRequests = Series(snapshot.ApiRequests),
            AppEvents = Series(snapshot.AppEvents),
            SessionStarts = Series(snapshot.SessionStarts),
        };
    }

    /// <summary>
    /// Pages user sessions with optional substring search and sorting. Filter, sort, count and page
    /// all run inside one QueryAsync callback.
    /// </summary>
    public override async Task<AdminV1.UserSessionList> ListUserSessions(
        AdminV1.ListUserSessionsRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.usersessions", "read", context);
        var (skip, take) = AdminGrpc.Page(request.Page);
        var search = Blank(request.Search);
        // With no sort given, sessions are ordered by ConnectedTime descending and the Descending
        // flag is ignored. With a sort given, the flag decides the direction.
        var sort = Blank(request.Sort) ?? nameof(UserSession.ConnectedTime);
        var descending = Blank(request.Sort) is null || request.Descending;
        var result = await database.GetTable<UserSession>().QueryAsync(async query =>
        {
            if (search is not null)
            {
                // A session matches when any of the five text columns contains the search text.
                // Null columns are tested first so they never match.
                query = query.Where(session =>
                    (session.UserName != null && session.UserName.Contains(search)) ||
                    (session.Source != null && session.Source.Contains(search)) ||
                    (session.ComputerName != null && session.ComputerName.Contains(search)) ||
                    (session.UserAgent != null && session.UserAgent.Contains(search)) ||
                    (session.IpAddress != null && session.IpAddress.Contains(search)));
            }
            query = SortSessions(query, sort, descending);
            // The count runs after filtering and sorting but before Skip/Take, so TotalCount
            // covers all matches rather than one page.
            var total = await query.CountAsync(context.CancellationToken);
            var items = await query.Skip(skip).Take(take).ToListAsync(context.CancellationToken);
            return new QueryResult<UserSession> { Items = items, TotalCount = total };
        });
        var items = result.Items?.ToArray() ?? [];
        var list = new AdminV1.UserSessionList
        {
            Page = Paging(skip, items.Length, result.TotalCount),
        };
        list.Items.AddRange(items.Select(session => new AdminV1.UserSessionRecord
        {
            Id = session.Id,
            UserName = session.UserName ?? string.Empty,
            Source = session.Source ?? string.Empty,
            UserAgent = session.UserAgent ?? string.Empty,
            Connected = UtcTimestamp(session.ConnectedTime),
            Disconnected = session.DisconnectedTime is { } disconnected ? UtcTimestamp(disconnected) : null,
            ComputerName = session.ComputerName ?? string.Empty,
            IpAddress = session.IpAddress ?? string.Empty,
        }));
        return list;
    }

    /// <summary>
    /// Builds the target list and its capability flags. With canRead false it returns only the
    /// flags.
    /// </summary>
    private async Task<AdminV1.LoggingTargetList> TargetsAsync(ServerCallContext context, bool canRead)
    {
        var editable = await CanEditAsync();
        // Update and delete flags are per caller here; each record further clears them for
        // read-only targets.
        var canUpdate = editable && await AuthorizedAsync("platform.logging.targets", "update", context);
        var canDelete = editable && await AuthorizedAsync("platform.logging.targets", "delete", context);
        var list = new AdminV1.LoggingTargetList
        {
            CanCreate = editable && await AuthorizedAsync("platform.logging.targets", "create", context),
            CanEdit = editable,
        };
        if (!canRead)
        {
            return list;
        }
        // Targets are materialized first, so revision hashing and masking run in memory.
        list.Items.AddRange(database.Get<LoggingTarget>().ToArray().Select(target =>
        {
            var record = new AdminV1.LoggingTargetDefinition
            {
                Id = target.Id,
                Type = target.Type ?? string.Empty,
                Level = target.Level ?? string.Empty,
                Scope = target.Scope ?? string.Empty,
                Feature = target.Feature ?? string.Empty,
                Resource = target.Resource ?? string.Empty,
                ScriptBlock = target.ScriptBlock ?? string.Empty,
                ReadOnly = target.ReadOnly,
                SourceModule = target.SourceModule ?? string.Empty,
                Revision = TargetRevision(target),
                CanUpdate = canUpdate && !target.ReadOnly,
                CanDelete = canDelete && !target.ReadOnly,
            };
            if (target.Properties is not null)
            {
                foreach (var (key, property) in target.Properties)
                {
                    // Entries with an empty key or a null value are left out of the response.
                    if (!string.IsNullOrEmpty(key) && property is not null)
                    {
                        // Connection strings and credentials can carry
                        // secrets. A masked value returned unchanged on save
                        // keeps that property's current stored value.
                        record.Properties[key] = IsSecretTargetProperty(key) && property.Length > 0
                            ? MaskedTargetValue
                            : property;
                    }
                }
            }
            return record;
        }));
        return list;
    }

    /// <summary>Optimistic concurrency token over the target's persisted fields.</summary>
    private static string TargetRevision(LoggingTarget target) => Revision(new
    {
        target.Id, target.Type, target.Level, target.Scope, target.Feature, target.Resource,
        target.ScriptBlock, target.Module, target.Command, target.ReadOnly, target.SourceModule,
        Properties = target.Properties?.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray(),
    });

    /// <summary>
    /// Any mismatch, including a missing expected value, fails with Aborted "EditorConflict" and
    /// nothing is written.
    /// </summary>
    private static void CheckTargetRevision(string expected, LoggingTarget target)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected != TargetRevision(target))
        {
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
        }
    }

    /// <summary>
    /// Looks up a target by Id, throwing NotFound("Logging target") when none matches.
    /// </summary>
    private LoggingTarget FindTarget(long id) =>
        database.Get<LoggingTarget>().FirstOrDefault(target => target.Id == id)
        ?? throw AdminGrpc.NotFound("Logging target");

    /// <summary>
    /// A key is secret when it contains any listed fragment or ends with "key", both
    /// case-insensitively. "Password" and "SslKey" are secret; "Url" is not.
    /// </summary>
    internal static bool IsSecretTargetProperty(string key) =>
        SecretTargetPropertyFragments.Any(fragment => key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
        || key.EndsWith("key", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A secret property submitted with the read-only mask keeps its current
    /// stored value. This covers PowerShell targets, whose properties are
    /// replaced wholesale on save.
    /// </summary>
    internal static string UnmaskTargetProperty(string key, string value, LoggingTarget? current)
    {
        // Only the exact mask string on a secret key is replaced; every other value, including a
        // literal "********" under a non-secret key, is returned as sent.
        if (value != MaskedTargetValue || !IsSecretTargetProperty(key))
        {
            return value;
        }
        string? stored = null;
        // An exact-key lookup is tried first. If it fails, a case-insensitive search follows, so a
        // stored "Password" still answers a submitted "password".
        if (current?.Properties is not null && !current.Properties.TryGetValue(key, out stored))
        {
            stored = current.Properties.FirstOrDefault(pair =>
                string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }
        // When there is no stored value, as on a create where current is null, the mask cannot be
        // resolved and the save fails asking for a real value.
        return !string.IsNullOrEmpty(stored)
            ? stored
            : throw AdminGrpc.Invalid($"A value is required for the {key} property.");
    }

    /// <summary>
    /// Returns the canonical entry from the allowed list, so casing follows the list, not the
    /// input. Unknown values fail with "&lt;field&gt; is not a supported value."
    /// </summary>
    private static string Allowed(string value, string[] allowed, string field) =>
        allowed.FirstOrDefault(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
        ?? throw AdminGrpc.Invalid(field + " is not a supported value.");

    /// <summary>
    /// Converts monitoring points to a wire series. A null list gives Available false and no
    /// values.
    /// </summary>
    private static AdminV1.HealthMonitoringSeries Series(
        IReadOnlyList<PowerShellUniversal.Dtos.HealthMonitoringPoint> points)
    {
        var series = new AdminV1.HealthMonitoringSeries { Available = points is not null };
        if (points is null)
        {
            return series;
        }
        // Recorded is false for minutes with no count, and Count is then 0. Clients tell missing
        // data from a true zero by Recorded.
        series.Values.AddRange(points.Select(point => new AdminV1.HealthMonitoringValue
        {
            Minute = UtcTimestamp(point.MinuteUtc),
            Recorded = point.Count.HasValue,
            Count = point.Count ?? 0,
        }));
        return series;
    }

    /// <summary>Orders user sessions by one supported field.</summary>
    private static IQueryable<UserSession> SortSessions(
        IQueryable<UserSession> query, string sort, bool descending) => sort switch
    {
        nameof(UserSession.UserName) => Order(query, session => session.UserName, descending),
        nameof(UserSession.Source) => Order(query, session => session.Source, descending),
        nameof(UserSession.ComputerName) => Order(query, session => session.ComputerName, descending),
        nameof(UserSession.UserAgent) => Order(query, session => session.UserAgent, descending),
        nameof(UserSession.IpAddress) => Order(query, session => session.IpAddress, descending),
        nameof(UserSession.ConnectedTime) => Order(query, session => session.ConnectedTime, descending),
        nameof(UserSession.DisconnectedTime) => Order(query, session => session.DisconnectedTime, descending),
        _ => throw AdminGrpc.Invalid("sort is not a supported user session field.")
    };

    /// <summary>
    /// Takes an expression rather than a delegate so the ordering stays in the query and can run in
    /// the database.
    /// </summary>
    private static IQueryable<UserSession> Order<TKey>(
        IQueryable<UserSession> query, Expression<Func<UserSession, TKey>> key, bool descending) =>
        descending ? query.OrderByDescending(key) : query.OrderBy(key);

    /// <summary>
    /// Pages log entries newest first under optional scope, feature, resource and level filters.
    /// </summary>
    public override async Task<AdminV1.LogEntryList> ListLogEntries(
        AdminV1.ListLogEntriesRequest request, ServerCallContext context)
    {
        await RequireAsync("platform.logging", "read", context);
        var (skip, take) = AdminGrpc.Page(request.Page);
        var page = new LogEntryPagedViewModel
        {
            Skip = skip,
            Take = take,
            Scope = Blank(request.Scope),
            Feature = Blank(request.Feature),
            Resource = Blank(request.Resource),
            Level = Blank(request.Level),
            OrderDirection = OrderDirection.Descending,
        };
        // The view model runs the query itself and fills Page and Total.
        await page.PopulatePage(database);
        var items = page.Page?.ToArray() ?? [];
        var list = new AdminV1.LogEntryList
        {
            Page = Paging(skip, items.Length, page.Total ?? items.Length),
        };
        list.Items.AddRange(items.Select(item => new AdminV1.LogEntryRecord
        {
            Id = item.LogId,
            Timestamp = UtcTimestamp(item.TimeStamp),
            Level = item.Level ?? string.Empty,
            Scope = item.Scope ?? string.Empty,
            Feature = item.Feature ?? string.Empty,
            Resource = item.Resource ?? string.Empty,
            Message = item.Message ?? string.Empty,
            NodeName = item.NodeName ?? string.Empty,
        }));
        return list;
    }

    public override async Task<AdminV1.LogFileList> ListLogFiles(
        AdminV1.LoggingRequest request, ServerCallContext context)
    {
        await RequireAsync("platform.logging", "read", context);
        return await LogFilesAsync(context);
    }

    /// <summary>
    /// Streams a log file as plain text. A FileNotFoundException from opening it becomes NotFound.
    /// </summary>
    public override async Task DownloadLogFile(
        AdminV1.DownloadLogFileRequest request,
        IServerStreamWriter<AdminV1.LoggingFileChunk> responseStream,
        ServerCallContext context)
    {
        await RequireAsync("platform.logging", "read", context);
        try
        {
            // The stream is disposed after the last chunk is written or on failure.
            await using var content = logFiles.OpenLogFile(request.FileName);
            await WriteChunksAsync(content, request.FileName, "text/plain", responseStream, context.CancellationToken);
        }
        catch (FileNotFoundException)
        {
            throw AdminGrpc.NotFound("Log file");
        }
    }

    public override async Task<AdminV1.LogFileList> SetLogLevel(
        AdminV1.SetLogLevelRequest request, ServerCallContext context)
    {
        await RequireAsync("platform.logging", "update", context);
        // Parsing is case-sensitive, so "information" fails and "Information" passes. IsDefined
        // rejects numeric strings such as "42", which TryParse alone would accept.
        if (!Enum.TryParse<Serilog.Events.LogEventLevel>(request.Level, false, out var level)
            || !Enum.IsDefined(level))
        {
            throw AdminGrpc.Invalid("level is not a valid log level.");
        }
        using var audit = BeginAuditScope(context);
        // The delegate receives the current settings and returns a replacement copy.
        await settingsMutations.UpdateAsync(async (current, cancellationToken) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Editability and ReadOnly are checked inside the delegate, against the settings being
            // replaced.
            await RequireEditableAsync();
            if (current.ReadOnly)
            {
                throw ReadOnly();
            }
            var updated = Copy(current);
            updated.LogLevel = level.ToString();
            return updated;
        }, context.CancellationToken);
        // Returns the file list with the new level and the refreshed CanSetLogLevel flag.
        return await LogFilesAsync(context);
    }

    public override async Task<AdminV1.AuditLogList> QueryAuditLogs(
        AdminV1.QueryAuditLogsRequest request, ServerCallContext context)
    {
        await RequireAsync("platform.logging", "read", context);
        // Without settings.files/read the records are still returned, but their Data is blanked.
        var details = await AuthorizedAsync("settings.files", "read", context);
        var (skip, take) = AdminGrpc.Page(request.Page);
        var query = AuditQuery(request);
        query.Skip = skip;
        query.Take = take;
        var result = await auditLogs.QueryAsync(query, context.CancellationToken);
        var items = result.Items?.ToArray() ?? [];
        var list = new AdminV1.AuditLogList
        {
            Page = Paging(skip, items.Length, result.TotalCount),
            CanReadDetails = details,
        };
        list.Items.AddRange(items.Select(item => new AdminV1.AuditLogRecord
        {
            Id = item.Id,
            Timestamp = UtcTimestamp(item.TimestampUtc),
            Action = item.Action ?? string.Empty,
            Feature = item.Feature ?? string.Empty,
            Resource = item.Resource ?? string.Empty,
            ResourceType = item.ResourceType ?? string.Empty,
            UserName = item.UserName ?? string.Empty,
            Success = item.Success,
            Outcome = item.Outcome ?? string.Empty,
            ErrorMessage = item.ErrorMessage ?? string.Empty,
            Data = details ? item.Data ?? string.Empty : string.Empty,
        }));
        return list;
    }

    /// <summary>
    /// Exports filtered audit logs as CSV or JSON through a temporary file, then streams that file.
    /// </summary>
    public override async Task ExportAuditLogs(
        AdminV1.ExportAuditLogsRequest request,
        IServerStreamWriter<AdminV1.LoggingFileChunk> responseStream,
        ServerCallContext context)
    {
        await RequireAsync("platform.logging", "read", context);
        await RequireAsync("settings.files", "read", context);
        // Format names are exact lowercase strings; "CSV" is rejected.
        var (format, extension, contentType) = request.Format switch
        {
            "csv" => (AuditLogExportFormat.Csv, "csv", "text/csv"),
            "json" => (AuditLogExportFormat.Json, "json", "application/json"),
            _ => throw AdminGrpc.Invalid("format must be csv or json."),
        };
        // A missing query means no filters, so all audit logs are exported.
        var query = AuditQuery(request.Query ?? new AdminV1.QueryAuditLogsRequest());
        // The random name and CreateNew avoid reusing an existing file. DeleteOnClose removes the
        // file when the stream is disposed, including on failure. On Unix, only the owner may read
        // or write it.
        await using var content = new FileStream(
            Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()),
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
                BufferSize = ChunkSize,
                Options = FileOptions.DeleteOnClose | FileOptions.Asynchronous,
                UnixCreateMode = OperatingSystem.IsWindows()
                    ? null
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
        await auditLogs.ExportAsync(query, format, content, context.CancellationToken);
        // The export leaves the position at the end, so it is rewound before streaming; otherwise
        // the stream would send a single empty chunk.
        content.Position = 0;
        await WriteChunksAsync(
            content,
            $"audit-logs.{DateTime.Now:yyyy-MM-dd}.{extension}",
            contentType,
            responseStream,
            context.CancellationToken);
    }

    /// <summary>
    /// Builds the log file list with the current level, which defaults to Information when no
    /// settings row or level is stored.
    /// </summary>
    private async Task<AdminV1.LogFileList> LogFilesAsync(ServerCallContext context)
    {
        var list = new AdminV1.LogFileList
        {
            LogLevel = CurrentSettings()?.LogLevel ?? nameof(Serilog.Events.LogEventLevel.Information),
            CanSetLogLevel = await CanSetLogLevelAsync(await CanEditAsync(), context),
        };
        list.Files.AddRange(logFiles.GetLogFiles());
        return list;
    }

    /// <summary>
    /// Turns request fields into an audit query. Blank strings become null, meaning no filter on
    /// that field.
    /// </summary>
    private static PowerShellUniversal.Models.Auditing.AuditLogQuery AuditQuery(
        AdminV1.QueryAuditLogsRequest request)
    {
        var sort = Blank(request.Sort);
        // An unsupported sort is rejected before the query is built.
        if (sort is not null && !AuditSortFields.Contains(sort))
        {
            throw AdminGrpc.Invalid("sort is not a supported audit log field.");
        }
        var query = new PowerShellUniversal.Models.Auditing.AuditLogQuery
        {
            Action = Blank(request.Action),
            Feature = Blank(request.Feature),
            Resource = Blank(request.Resource),
            UserName = Blank(request.UserName),
            Success = request.Success switch
            {
                "" => null,
                "true" => true,
                "false" => false,
                _ => throw AdminGrpc.Invalid("success must be true, false or empty."),
            },
            SearchText = Blank(request.Search),
            SortField = sort,
            SortDescending = sort is null || request.Descending,
        };
        return query;
    }

    /// <summary>
    /// Trims surrounding whitespace and turns empty or whitespace-only input into null, so "  x "
    /// becomes "x" and "   " becomes null.
    /// </summary>
    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
