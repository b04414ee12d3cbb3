/*
 * Serves the Git administration gRPC calls: repository sync status and control, editing and
 * committing local changes, conflict files, .gitignore, Git settings records, deployments and SSH
 * keys. Nearly every call first checks a "resource/access" permission. Where needed it then checks
 * the license and the node's editability and validates input, makes the change inside an audit
 * scope, and answers with a freshly built list, state or acknowledgement. List rows carry revision
 * digests that edits and deletes must echo back, so a change made in between aborts with
 * "EditorConflict". The service keeps no state of its own: repository state lives in the Git and
 * sync services, and settings and deployments live in the database. Failures are RpcExceptions
 * with short detail keys.
 */
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Models;
using PowerShellUniversal.Platform;
using PowerShellUniversal.Services;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using IDeploymentService = PowerShellUniversal.Platform.IDeploymentService;
using SshKey = PowerShellUniversal.Models.SshKey;
using Computer = PowerShellUniversal.Computer;

namespace Universal.Server.Services.Admin;

/// <summary>
/// Overrides the generated gRPC base class. Each override runs once per call and observes client
/// cancellation at every permission check and again before its irreversible step.
/// </summary>
internal sealed class AdminGitGrpcService : GitAdministrationService.GitAdministrationServiceBase
{
    /// <summary>
    /// Read buffer for streamed downloads: 64 × 1024 = 65,536 bytes at most per GitFileChunk.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    /// <summary>
    /// Measured in UTF-16 characters (string.Length) and checked both when a conflict file is read
    /// and when new text is written.
    /// </summary>
    private const int MaximumConflictFileCharacters = 2000000;
    /// <summary>
    /// Repository-relative name passed to the configuration writer; it is also the FileName
    /// returned to the client.
    /// </summary>
    private const string GitIgnorePath = ".gitignore";
    /// <summary>
    /// Fixed user name stored with access-token credentials. InferCredentialType relies on it to
    /// tell a token apart from an ordinary user name and password.
    /// </summary>
    private const string AccessTokenUserName = "PowerShellUniversal";
    /// <summary>
    /// Placeholder a client may send back in place of an existing password; ApplyCredentials treats
    /// it like an empty password, meaning no new value.
    /// </summary>
    private const string MaskedPassword = "********";
    /// <summary>
    /// With the 100 ms delay below, CreateSettingsAsync waits at most 300 × 0.1 s = 30 seconds for
    /// synchronization to report enabled.
    /// </summary>
    private const int GitSettingsPollAttempts = 300;
    /// <summary>
    /// Upper bound on the combined length of both sides of a diff returned by GetDiff.
    /// </summary>
    private const int MaximumDiffCharacters = 2000000;
    private static readonly TimeSpan GitSettingsPollDelay = TimeSpan.FromMilliseconds(100);

    private readonly IDatabase _database;
    private readonly IPermissionHandler _permissions;
    private readonly IUniversalConfigurationService _writer;
    private readonly IAuditContextAccessor _auditContexts;
    private readonly IConfigurationService _configuration;
    private readonly IGitService _gitService;
    private readonly IGitSyncService _gitSync;
    private readonly IGitSettingsService _gitSettings;
    private readonly INodeNameService _nodeName;
    private readonly ILicenseService _licenses;
    private readonly IComputerService _computers;
    private readonly IRepositoryRecloneService _reclone;
    private readonly IFileService _files;
    private readonly IDeploymentService _deployments;
    private readonly IModelService<SshKey> _sshKeys;
    private readonly ILogger<AdminGitGrpcService> _logger;

    /// <summary>
    /// All dependencies come from the container and are only stored, so each call reads Git state,
    /// settings and permissions afresh.
    /// </summary>
    public AdminGitGrpcService(IDatabase database, IPermissionHandler permissions, IUniversalConfigurationService writer,
        IAuditContextAccessor auditContexts, IConfigurationService configuration, IGitService gitService,
        IGitSyncService gitSync, IGitSettingsService gitSettings, INodeNameService nodeName,
        ILicenseService licenses, IComputerService computers, IRepositoryRecloneService reclone, IFileService files,
        IDeploymentService deployments, IModelService<SshKey> sshKeys, ILogger<AdminGitGrpcService> logger)
    {
        _database = database;
        _permissions = permissions;
        _writer = writer;
        _auditContexts = auditContexts;
        _configuration = configuration;
        _gitService = gitService;
        _gitSync = gitSync;
        _gitSettings = gitSettings;
        _nodeName = nodeName;
        _licenses = licenses;
        _computers = computers;
        _reclone = reclone;
        _files = files;
        _deployments = deployments;
        _sshKeys = sshKeys;
        _logger = logger;
    }

    /// <summary>
    /// Computes the flags a client uses to enable or disable actions. Each flag joins license,
    /// editability and permission checks with short-circuit &amp;&amp;, so a permission lookup is
    /// skipped once an earlier condition is false.
    /// </summary>
    public override async Task<GitOptions> GetOptions(GitRequest request, ServerCallContext context)
    {
        var licensed = _licenses.IsLicensed();
        var editable = await CanEditAsync();
        var oneWayEditable = await CanEditOneWayAsync();
        // This node's settings are looked up only when sync is enabled; a null result makes
        // CanCommit and CanPause false.
        var settings = _gitSync.IsEnabled ? await _gitSettings.GetSettingsForComputerAsync() : null;
        // Committing is offered only in Manual mode with a sync behavior other than OneWay,
        // matching the refusal of OneWay in StartEditing and CommitChanges.
        var canCommit = settings is not null
            && settings.Mode == GitMode.Manual
            && settings.SyncBehavior != GitSyncBehavior.OneWay
            && CanEditBase()
            && await AuthorizedAsync("settings.git.commit", "update", context);
        // Every deployment and SSH key flag depends on one of these two, so without a license all
        // deployment and key actions are reported as unavailable.
        var canReadDeployments = licensed && await AuthorizedAsync("settings.deployments", "read", context);
        var canReadSshKeys = licensed && await AuthorizedAsync("platform.sshkeys", "read", context);

        // CanClearPinnedDeployment uses its own base check instead of oneWayEditable, so it can
        // stay true on a node that has a deployment version applied.
        return new GitOptions
        {
            Licensed = licensed,
            CanEdit = editable,
            CanReadGit = await AuthorizedAsync("settings.git", "read", context),
            CanCreateSettings = oneWayEditable && await AuthorizedAsync("settings.git", "create", context),
            CanUpdateSettings = oneWayEditable && await AuthorizedAsync("settings.git", "update", context),
            CanDeleteSettings = oneWayEditable && await AuthorizedAsync("settings.git", "delete", context),
            CanExecuteGit = await AuthorizedAsync("settings.git", "execute", context),
            CanReadStatus = await AuthorizedAsync("settings.gitstatus", "read", context),
            CanUpdateStatus = !IsDemo() && await AuthorizedAsync("settings.gitstatus", "update", context),
            CanCommit = canCommit,
            CanReadFiles = await AuthorizedAsync("settings.files", "read", context),
            CanUpdateFiles = editable && await AuthorizedAsync("settings.files", "update", context),
            CanReadDeployments = canReadDeployments,
            CanCreateDeployments = canReadDeployments && oneWayEditable && await AuthorizedAsync("settings.deployments", "create", context),
            CanExecuteDeployments = canReadDeployments && oneWayEditable && await AuthorizedAsync("settings.deployments", "execute", context),
            CanClearPinnedDeployment = licensed && CanClearPinnedDeploymentBase() && await AuthorizedAsync("settings.deployments", "execute", context),
            CanDeleteDeployments = canReadDeployments && oneWayEditable && await AuthorizedAsync("settings.deployments", "delete", context),
            CanReadSshKeys = canReadSshKeys,
            CanCreateSshKeys = canReadSshKeys && oneWayEditable && !IsDemo() && await AuthorizedAsync("platform.sshkeys", "create", context),
            CanDeleteSshKeys = canReadSshKeys && oneWayEditable && !IsDemo() && await AuthorizedAsync("platform.sshkeys", "delete", context),
            CanPause = oneWayEditable && settings is not null && await AuthorizedAsync("settings.git", "update", context),
        };
    }

    /// <summary>
    /// Streams a source in chunks; only the first chunk carries the file name and content type, and
    /// later chunks leave them empty. Example: a 150 KiB stream gives three chunks of 64, 64 and 22
    /// KiB.
    /// </summary>
    private static async Task WriteChunksAsync(Stream source, string fileName, string contentType, IServerStreamWriter<GitFileChunk> responseStream, CancellationToken cancellationToken)
    {
        var buffer = new byte[ChunkSize];
        var first = true;
        int read;
        // ReadAsync may return fewer bytes than requested; only the bytes actually read are sent,
        // and a zero-byte read ends the loop.
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
        {
            // ByteString.CopyFrom copies the bytes, so the buffer can be refilled by the next
            // read.
            await responseStream.WriteAsync(new GitFileChunk
            {
                Data = Google.Protobuf.ByteString.CopyFrom(buffer, 0, read),
                FileName = first ? fileName : string.Empty,
                ContentType = first ? contentType : string.Empty,
            }, cancellationToken);
            first = false;
        }

        // An empty source still yields one chunk with metadata, so the client always learns the
        // file name and type.
        if (first)
        {
            await responseStream.WriteAsync(new GitFileChunk { FileName = fileName, ContentType = contentType }, cancellationToken);
        }
    }

    /// <summary>
    /// A value of unspecified kind is labeled UTC without shifting the clock time; Local and Utc
    /// values pass through unchanged.
    /// </summary>
    private static DateTime Utc(DateTime value) => value.Kind != DateTimeKind.Unspecified ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    private static Google.Protobuf.WellKnownTypes.Timestamp UtcTimestamp(DateTime value) => AdminGrpc.Timestamp(Utc(value));
    /// <summary>
    /// The continuation token is the next skip offset as text. Example: skip 20, returned 10, total
    /// 45 gives "30"; skip 40, returned 5 gives an empty token because 45 is not below 45;
    /// returning nothing also ends paging.
    /// </summary>
    private static PageInfo Paging(int skip, int returned, long total) => new()
    {
        ContinuationToken = returned > 0 && skip + returned < total ? (skip + returned).ToString() : string.Empty,
        TotalCount = total,
        TotalCountIsExact = true,
    };
    /// <summary>
    /// Opens an audit scope that records the caller for the change that follows. It returns null
    /// when a scope is already active, so nested work keeps the outer scope; a using statement over
    /// null does nothing.
    /// </summary>
    private IDisposable? BeginAuditScope(ServerCallContext context)
    {
        if (_auditContexts.Current is not null)
        {
            return null;
        }

        var identity = context.GetHttpContext().User.Identity;
        // Cookie, NTLM and Kerberos sign-ins are tagged "ui"; any other authentication type, or
        // none, is tagged "api".
        string source = identity?.AuthenticationType is "Cookies" or "NTLM" or "Kerberos"
            ? "ui"
            : "api";
        return _auditContexts.BeginScope(new AuditContext(source, context.Method, identity?.Name));
    }
    /// <summary>
    /// Falls back to empty when the caller has no name; used as the commit author and as the user
    /// passed to the file writer.
    /// </summary>
    private static string UserName(ServerCallContext context) => context.GetHttpContext().User.Identity?.Name ?? string.Empty;

    /// <summary>
    /// Deep copy by JSON round trip, so UpdateSettingsAsync can change the copy while still
    /// comparing against the loaded original. Only members that System.Text.Json both serializes
    /// and can set again are carried over.
    /// </summary>
    private static T Copy<T>(T value) => System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(value)) ?? throw new InvalidOperationException("Could not copy the Git resource.");
    /// <summary>
    /// Revision digest: the value's JSON form hashed with SHA-256, as uppercase hex. Any change to
    /// a serialized member changes it; for a string, the hashed text is the JSON string literal,
    /// quotes included.
    /// </summary>
    private static string Revision<T>(T value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value))));
    /// <summary>
    /// Optimistic concurrency check against a value's digest. A blank expected revision also counts
    /// as a conflict, so the client must have read the value first.
    /// </summary>
    private static void CheckRevision<T>(string expected, T value)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected != Revision(value))
        {
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
        }
    }
    /// <summary>
    /// The same check for digests computed elsewhere, such as DeploymentRevision or
    /// SettingsRevision, compared ordinally.
    /// </summary>
    private static void CheckRevisionDigest(string expected, string current)
    {
        if (string.IsNullOrWhiteSpace(expected) || !string.Equals(expected, current, StringComparison.Ordinal))
        {
            throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
        }
    }
    /// <summary>
    /// Turns a failed configuration write into FailedPrecondition, using the writer's error text,
    /// or "RequiredFields" when it gives none.
    /// </summary>
    private static void EnsureWritten(ConfigurationResult result)
    {
        if (!result.Success)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, result.Error ?? "RequiredFields"));
        }
    }

    /// <summary>
    /// Full editability as decided by AdminConsoleEditability; it guards .gitignore saves, conflict
    /// file writes and file update flags.
    /// </summary>
    private Task<bool> CanEditAsync() => AdminConsoleEditability.CanEditAsync(_configuration, _gitSync, _gitSettings, _nodeName, _database);

    /// <summary>
    /// Demo mode means the Mode setting equals exactly "Demo".
    /// </summary>
    private bool IsDemo() => _configuration.GetSetting(ConfigurationSetting.Mode) == "Demo";

    /// <summary>
    /// Node-level write check. It requires that the node is not in demo mode, the ReadOnly setting
    /// is not "true", and this node's Computer row exists, is not read-only and has no
    /// DeploymentVersion. A missing Computer row makes the node non-editable.
    /// </summary>
    private bool CanEditBase()
    {
        if (IsDemo() || _configuration.GetSetting(ConfigurationSetting.ReadOnly) == "true")
        {
            return false;
        }

        var computer = _database.First<Computer>(item => item.Name == _nodeName.GetNodeName());
        return computer is not null && !computer.ReadOnly && computer.DeploymentVersion is null;
    }

    /// <summary>
    /// Wider check used for settings, branches, deployments and SSH keys. It is true when full
    /// editing is allowed, or when sync is enabled with OneWay behavior and the node-level check
    /// passes.
    /// </summary>
    private async Task<bool> CanEditOneWayAsync()
    {
        if (await CanEditAsync())
        {
            return true;
        }

        // Disabled sync or missing settings leaves settings null, which fails the OneWay
        // comparison.
        var settings = _gitSync.IsEnabled ? await _gitSettings.GetSettingsForComputerAsync() : null;
        return settings?.SyncBehavior == GitSyncBehavior.OneWay && CanEditBase();
    }

    /// <summary>
    /// All three guards raise the same FailedPrecondition "AdminConsoleReadOnly", so the client
    /// shows one read-only message whichever check failed.
    /// </summary>
    private async Task RequireEditableAsync()
    {
        if (!await CanEditAsync())
        {
            throw ReadOnly();
        }
    }
    private async Task RequireEditableOneWayAsync()
    {
        if (!await CanEditOneWayAsync())
        {
            throw ReadOnly();
        }
    }
    private void RequireNotDemo()
    {
        if (IsDemo())
        {
            throw ReadOnly();
        }
    }

    private static RpcException ReadOnly() => new(new Status(StatusCode.FailedPrecondition, "AdminConsoleReadOnly"));
    private static RpcException Precondition(string detail) => new(new Status(StatusCode.FailedPrecondition, detail));
    /// <summary>
    /// Raises "LicenseRequired". Callers run it after the permission check, so an unauthorized
    /// caller sees PermissionDenied first.
    /// </summary>
    private void RequireLicense()
    {
        if (!_licenses.IsLicensed())
        {
            throw Precondition("LicenseRequired");
        }
    }
    /// <summary>
    /// Permission keys take the form "resource/access", for example "settings.git/update". A
    /// cancelled call throws here before any lookup, and every Require helper goes through this
    /// method.
    /// </summary>
    private Task<bool> AuthorizedAsync(string resource, string access, ServerCallContext context)
    {
        context.CancellationToken.ThrowIfCancellationRequested();
        return _permissions.IsAuthorized(context.GetHttpContext().User, resource + "/" + access);
    }
    private async Task RequireAsync(string resource, string access, ServerCallContext context)
    {
        if (!await AuthorizedAsync(resource, access, context))
        {
            throw new RpcException(new Status(StatusCode.PermissionDenied, "PermissionDenied"));
        }
    }
    /// <summary>
    /// Passes when the first permission holds; otherwise the second permission decides, and its
    /// failure raises PermissionDenied.
    /// </summary>
    private async Task RequireAnyAsync(string firstResource, string firstAccess, string secondResource, string secondAccess, ServerCallContext context)
    {
        if (await AuthorizedAsync(firstResource, firstAccess, context))
        {
            return;
        }

        await RequireAsync(secondResource, secondAccess, context);
    }
    /// <summary>
    /// Runs the permission check before the license check; see RequireLicense for the resulting
    /// error order.
    /// </summary>
    private async Task RequireLicensedAsync(string resource, string access, ServerCallContext context)
    {
        await RequireAsync(resource, access, context);
        RequireLicense();
    }

    /// <summary>
    /// Turns a client path into a repository-relative path with forward slashes, or raises
    /// "InvalidPath". Example: "scripts\tools\a.ps1" becomes "scripts/tools/a.ps1", while "../a",
    /// "a//b", "a/", "C:x", "/a" and ".git/config" are all rejected.
    /// </summary>
    internal static string NormalizeRepositoryPath(string? path)
    {
        // The colon test catches drive letters and any other colon form; rooted and slash-led
        // paths are refused before splitting.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0') || path.Contains(':') || System.IO.Path.IsPathRooted(path) || path.StartsWith('/') || path.StartsWith('\\'))
        {
            throw AdminGrpc.Invalid("InvalidPath");
        }

        // Backslashes are converted first, so both separators count as segment breaks on every
        // platform.
        var segments = path.Replace('\\', '/').Split('/');
        // Empty segments catch doubled and trailing separators. Path.GetInvalidFileNameChars
        // depends on the platform, so Unix rejects fewer characters than Windows. Only a leading
        // .git segment is blocked, compared case-insensitively.
        if (segments.Any(segment => segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            || segments[0].Equals(".git", StringComparison.OrdinalIgnoreCase))
        {
            throw AdminGrpc.Invalid("InvalidPath");
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Status paths from the Git service may use either separator; null becomes empty.
    /// </summary>
    private static string FileStatusPath(string? path) => (path ?? string.Empty).Replace('\\', '/');

    /// <summary>
    /// Deployment calls need a license on top of the settings.deployments permission.
    /// </summary>
    public override async Task<DeploymentList> ListDeployments(GitRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("settings.deployments", "read", context);
        return await BuildDeploymentListAsync(context);
    }

    /// <summary>
    /// Creates a deployment stored in the database with trimmed name and version, then returns the
    /// refreshed list.
    /// </summary>
    public override async Task<DeploymentList> CreateDeployment(CreateDeploymentRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("settings.deployments", "create", context);
        await RequireEditableOneWayAsync();
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw AdminGrpc.Invalid("NameRequired");
        }
        if (string.IsNullOrWhiteSpace(request.Version))
        {
            throw AdminGrpc.Invalid("VersionRequired");
        }

        // Blank descriptions are stored as null rather than empty text.
        var deployment = new Deployment
        {
            Name = request.Name.Trim(),
            Version = request.Version.Trim(),
            Description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description,
            Storage = DeploymentStorage.Database,
        };
        // Cancellation is checked after all validation and right before generation starts.
        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            try
            {
                await _deployments.Generate(deployment);
            }
            catch (Exception exception) when (exception is not OperationCanceledException and not RpcException)
            {
                // Log the original, potentially sensitive failure server-side; send a stable localized category.
                _logger.LogWarning(exception, "Could not create deployment {Name} {Version}.", deployment.Name, deployment.Version);
                // Only messages from a plain Exception, an ArgumentException or a FormatException
                // reach the client; every other type becomes the "DeploymentCreateFailed" key.
                var detail = IsExpectedDeploymentFailure(exception) ? exception.Message : "DeploymentCreateFailed";
                throw Precondition(detail);
            }
        }

        return await BuildDeploymentListAsync(context);
    }

    /// <summary>
    /// Deploys a stored deployment by its name and version; request.Pin is passed straight to
    /// DeployVersion.
    /// </summary>
    public override async Task<GitAcknowledgement> ApplyDeployment(ApplyDeploymentRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("settings.deployments", "execute", context);
        await RequireEditableOneWayAsync();
        var deployment = await FindDeploymentAsync(request.Id);
        // DeployVersion is called with name and version only, so rows missing either are refused
        // before anything runs.
        if (string.IsNullOrWhiteSpace(deployment.Name) || string.IsNullOrWhiteSpace(deployment.Version))
        {
            throw Precondition("DeploymentInvalid");
        }
        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            await _deployments.DeployVersion(deployment.Name!, deployment.Version!, request.Pin, false);
        }
        return new GitAcknowledgement { Message = "Deployed" };
    }

    /// <summary>
    /// Deletion needs the revision shown in the list; a change to any hashed deployment field in
    /// between aborts with "EditorConflict".
    /// </summary>
    public override async Task<DeploymentList> DeleteDeployment(DeleteResourceRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("settings.deployments", "delete", context);
        await RequireEditableOneWayAsync();
        var deployment = await FindDeploymentAsync(AdminGrpc.ParseId(request.Id, "id"));
        CheckRevisionDigest(request.ExpectedRevision, DeploymentRevision(deployment));
        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            await _deployments.DeleteAsync(deployment.Id);
        }
        return await BuildDeploymentListAsync(context);
    }

    /// <summary>
    /// Uses CanClearPinnedDeploymentBase rather than one-way editability, so the pin can be cleared
    /// while a deployment version is applied to the node.
    /// </summary>
    public override async Task<DeploymentList> ClearPinnedDeployment(GitRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("settings.deployments", "execute", context);
        if (!CanClearPinnedDeploymentBase())
        {
            throw ReadOnly();
        }
        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            await _deployments.ClearPinnedDeploymentAsync();
        }
        return await BuildDeploymentListAsync(context);
    }

    /// <summary>
    /// Streams a deployment's stored zip; a deployment without stored content is reported as not
    /// found.
    /// </summary>
    public override async Task DownloadDeployment(DownloadDeploymentRequest request, IServerStreamWriter<GitFileChunk> responseStream, ServerCallContext context)
    {
        await RequireLicensedAsync("settings.deployments", "read", context);
        var deployment = await FindDeploymentAsync(request.Id);
        var content = await _database.GetTable<DeploymentContent>().FirstOrDefaultAsync(item => item.DeploymentId == deployment.Id);
        if (content?.Content == null)
        {
            throw AdminGrpc.NotFound("Deployment content");
        }

        // Wraps the stored bytes without copying or allowing writes. The file name embeds name and
        // version, for example deployment.App.1.0.zip for name App and version 1.0.
        using var stream = new MemoryStream(content.Content, false);
        await WriteChunksAsync(stream, $"deployment.{deployment.Name}.{deployment.Version}.zip", "application/octet-stream", responseStream, context.CancellationToken);
    }

    /// <summary>
    /// Zero or negative ids fail before any lookup, and an unknown id raises NotFound.
    /// </summary>
    private async Task<Deployment> FindDeploymentAsync(long id)
    {
        if (id <= 0)
        {
            throw AdminGrpc.Invalid("id must be a positive integer.");
        }
        return await _database.GetTable<Deployment>().GetAsync(id) ?? throw AdminGrpc.NotFound("Deployment");
    }

    /// <summary>
    /// Builds the full deployment list. CanApply and CanDelete are the same for every row, while
    /// CanDownload is decided per row.
    /// </summary>
    private async Task<DeploymentList> BuildDeploymentListAsync(ServerCallContext context)
    {
        var oneWayEditable = await CanEditOneWayAsync();
        var canApply = oneWayEditable && await AuthorizedAsync("settings.deployments", "execute", context);
        var canDelete = oneWayEditable && await AuthorizedAsync("settings.deployments", "delete", context);
        // Loads only the ids of deployments that have content into a set, so each row's
        // CanDownload is a constant-time lookup.
        var downloadable = (await _database.GetTable<DeploymentContent>().QuerySingleAsync(query =>
            MaterializeAsync(query.Where(item => item.Content != null).Select(item => item.DeploymentId), context.CancellationToken))).ToHashSet();
        var response = new DeploymentList();
        response.Items.AddRange((await _deployments.GetAsync()).Select(deployment => new DeploymentRecord
        {
            Id = deployment.Id,
            Name = deployment.Name ?? string.Empty,
            Version = deployment.Version ?? string.Empty,
            Description = deployment.Description ?? string.Empty,
            Date = UtcTimestamp(deployment.Date),
            Storage = deployment.Storage.ToString(),
            Pinned = deployment.Pinned,
            CanApply = canApply,
            CanDelete = canDelete,
            CanDownload = downloadable.Contains(deployment.Id),
            Revision = DeploymentRevision(deployment),
        }));
        return response;
    }

    /// <summary>
    /// Same as CanEditBase without the DeploymentVersion condition.
    /// </summary>
    private bool CanClearPinnedDeploymentBase()
    {
        if (IsDemo() || _configuration.GetSetting(ConfigurationSetting.ReadOnly) == "true")
        {
            return false;
        }

        var computer = _database.First<Computer>(item => item.Name == _nodeName.GetNodeName());
        return computer is not null && !computer.ReadOnly;
    }

    /// <summary>
    /// Hashes exactly the fields shown in the list, so a change to any of them, such as the Pinned
    /// flag, invalidates a revision a client holds.
    /// </summary>
    private static string DeploymentRevision(Deployment deployment) =>
        Revision(new { deployment.Id, deployment.Name, deployment.Version, deployment.Description, deployment.Date, deployment.Storage, deployment.Pinned });

    /// <summary>
    /// A plain Exception matches only by exact type, while ArgumentException and FormatException
    /// include their subclasses. For example, ArgumentNullException counts as expected but
    /// InvalidOperationException does not.
    /// </summary>
    private static bool IsExpectedDeploymentFailure(Exception exception) =>
        exception.GetType() == typeof(Exception)
        || exception is ArgumentException or FormatException;

    /// <summary>
    /// Readable with either status read permission or commit update permission.
    /// </summary>
    public override async Task<GitEditState> GetEditState(GitRequest request, ServerCallContext context)
    {
        await RequireAnyAsync("settings.gitstatus", "read", "settings.git.commit", "update", context);
        return BuildEditState();
    }

    /// <summary>
    /// Enters edit mode. It is refused when the node is read-only, sync is off, sync is OneWay, or
    /// the repository is already being edited, conflicted or merging.
    /// </summary>
    public override async Task<GitEditState> StartEditing(GitRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git.commit", "update", context);
        if (!CanEditBase())
        {
            throw ReadOnly();
        }
        if (!_gitSync.IsEnabled)
        {
            throw Precondition("GitNotConfigured");
        }
        var settings = await _gitSettings.GetSettingsForComputerAsync();
        // The node's settings decide the sync behavior; the sync service's own Behavior is used
        // only when no settings are found.
        if ((settings?.SyncBehavior ?? _gitSync.Behavior) == GitSyncBehavior.OneWay || _gitSync.IsEditing() || _gitService.IsConflicted() || _gitService.IsMerging())
        {
            throw Precondition("GitEditingUnavailable");
        }

        using (BeginAuditScope(context))
        {
            // A null result from StartEditing means editing could not begin, reported with the
            // same key as the checks above.
            if (_gitSync.StartEditing() is null)
            {
                throw Precondition("GitEditingUnavailable");
            }
        }
        return BuildEditState();
    }

    /// <summary>
    /// Changes without a path are skipped, because they can never be selected by path later.
    /// </summary>
    public override async Task<GitChangeList> ListPendingChanges(GitRequest request, ServerCallContext context)
    {
        await RequireAnyAsync("settings.gitstatus", "read", "settings.git.commit", "update", context);
        var response = new GitChangeList();
        response.Items.AddRange(_gitService.GetUncommittedChanges().Where(change => change.Path is not null).Select(AdminGitDiff.ToRecord));
        return response;
    }

    /// <summary>
    /// With no paths, the commit carries no change list and CancelEditing receives it as is. With
    /// paths, each must match a pending change, and a directory path includes everything below it.
    /// </summary>
    public override async Task<GitEditState> DiscardChanges(GitDiscardRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git.commit", "update", context);
        if (!CanEditBase())
        {
            throw ReadOnly();
        }
        var commit = new GitCommit();
        if (request.Paths.Count > 0)
        {
            // Descendant matching: "scripts" selects "scripts" and "scripts/a.ps1" but not
            // "scripts2/a.ps1", because the prefix test appends a slash.
            commit.Changes = SelectPendingChanges(request.Paths, descendants: true);
        }

        using (BeginAuditScope(context))
        {
            await _gitSync.CancelEditing(commit);
        }
        return BuildEditState();
    }

    /// <summary>
    /// Commits the selected pending changes with the caller as author, then maps the sync result to
    /// a status key.
    /// </summary>
    public override async Task<GitCommitResult> CommitChanges(GitCommitRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git.commit", "update", context);
        if (!CanEditBase())
        {
            throw ReadOnly();
        }
        var settings = await _gitSettings.GetSettingsForComputerAsync();
        if ((settings?.SyncBehavior ?? _gitSync.Behavior) == GitSyncBehavior.OneWay)
        {
            throw Precondition("GitEditingUnavailable");
        }
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            throw AdminGrpc.Invalid("CommitMessageRequired");
        }
        // An empty selection is refused here. Any requested path that matches nothing fails inside
        // SelectPendingChanges, so no commit runs on a partial selection.
        if (request.Paths.Count == 0)
        {
            throw AdminGrpc.Invalid("NoChangesSelected");
        }
        // Exact matches only: committing a directory path needs the directory itself to be a
        // pending entry.
        var changes = SelectPendingChanges(request.Paths, descendants: false);
        if (changes.Count == 0)
        {
            throw AdminGrpc.Invalid("NoChangesSelected");
        }

        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            var result = await _gitSync.CompleteEditingAsync(new GitCommit { Message = request.Message, Author = UserName(context), Changes = changes });
            // Commit failure and timeout raise errors; every other outcome returns a result whose
            // Editing and Conflicted flags reflect the repository afterwards.
            if (result.Status == CompleteEditingStatus.CommitFailure)
            {
                throw Precondition("GitCommitFailed");
            }
            if (result.Status == CompleteEditingStatus.CommitTimeout)
            {
                throw Precondition("GitCommitTimedOut");
            }
            // A conflict is reported from the result status or from the repository state, so a
            // merge left open after completion still shows as a conflict.
            if (result.Status == CompleteEditingStatus.Conflict || _gitService.IsConflicted() || _gitService.IsMerging())
            {
                return BuildCommitResult("Conflict");
            }

            // Any status not listed, including a normal completion, maps to "Success".
            return BuildCommitResult(result.Status switch
            {
                CompleteEditingStatus.PullFailure => "PullFailure",
                CompleteEditingStatus.PushFailure => "PushFailure",
                CompleteEditingStatus.None => "NoChanges",
                _ => "Success",
            });
        }
    }

    /// <summary>
    /// Returns a pending file's text with its revision. It needs file read permission plus either
    /// commit update or status read.
    /// </summary>
    public override async Task<GitFileContent> ReadConflictFile(GitFileRequest request, ServerCallContext context)
    {
        await RequireAnyAsync("settings.git.commit", "update", "settings.gitstatus", "read", context);
        await RequireAsync("settings.files", "read", context);
        // Only files that appear among the uncommitted changes can be read.
        var path = ResolvePendingFile(request.Path, out var fullPath);
        var content = await ReadConflictContentAsync(fullPath);
        context.CancellationToken.ThrowIfCancellationRequested();
        return new GitFileContent { Path = path, Content = content, Revision = Revision(content) };
    }

    /// <summary>
    /// Saves resolved conflict text. The file must still match the client's revision and the new
    /// text must fit the size limit; the reply re-reads the file so content and revision match what
    /// is on disk.
    /// </summary>
    public override async Task<GitFileContent> WriteConflictFile(GitWriteFileRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git.commit", "update", context);
        await RequireEditableAsync();
        var path = ResolvePendingFile(request.Path, out var fullPath);
        var current = await ReadConflictContentAsync(fullPath);
        // The revision is checked against the file as it is now, so a write by someone else since
        // the client's read aborts with "EditorConflict".
        CheckRevision(request.ExpectedRevision, current);
        var content = request.Content ?? string.Empty;
        if (content.Length > MaximumConflictFileCharacters)
        {
            throw Precondition("GitFileTooLarge");
        }

        using (BeginAuditScope(context))
        {
            await _files.WriteAllTextAsync(fullPath, content);
        }
        // Re-read so the returned revision describes the stored text, which the next write must
        // present.
        var written = await ReadConflictContentAsync(fullPath);
        return new GitFileContent { Path = path, Content = written, Revision = Revision(written) };
    }

    /// <summary>
    /// PendingChanges is counted only while editing; outside edit mode it is zero even when the
    /// working tree has changes.
    /// </summary>
    private GitEditState BuildEditState()
    {
        var editing = _gitSync.IsEditing();
        return new GitEditState
        {
            Editing = editing,
            Conflicted = _gitService.IsConflicted(),
            Merging = _gitService.IsMerging(),
            PendingChanges = editing ? _gitService.GetUncommittedChanges().Count() : 0,
        };
    }

    /// <summary>
    /// Merging counts as conflicted here, as it does in the overview.
    /// </summary>
    private GitCommitResult BuildCommitResult(string status) => new()
    {
        Status = status,
        Editing = _gitSync.IsEditing(),
        Conflicted = _gitService.IsConflicted() || _gitService.IsMerging(),
    };

    /// <summary>
    /// Maps requested paths onto pending changes. Each requested path must match at least one
    /// change, or the whole call fails with "InvalidPath". A change matched by several paths is
    /// added once, keeping first-match order.
    /// </summary>
    private List<GitChange> SelectPendingChanges(IEnumerable<string> requested, bool descendants)
    {
        // The uncommitted list is taken once, so all requested paths match against the same
        // snapshot.
        var uncommitted = _gitService.GetUncommittedChanges().Where(change => change.Path is not null).ToList();
        var selected = new List<GitChange>();
        foreach (var requestedPath in requested)
        {
            var path = NormalizeRepositoryPath(requestedPath);
            var matches = uncommitted.Where(change => PendingPath(change).Equals(path, StringComparison.Ordinal)
                || (descendants && PendingPath(change).StartsWith(path + "/", StringComparison.Ordinal))).ToList();
            if (matches.Count == 0)
            {
                throw AdminGrpc.Invalid("InvalidPath");
            }
            foreach (var match in matches.Where(match => !selected.Contains(match)))
            {
                selected.Add(match);
            }
        }
        return selected;
    }

    /// <summary>
    /// Trailing slashes, as on directory entries, are dropped so "dir/" matches the normalized
    /// "dir".
    /// </summary>
    private static string PendingPath(GitChange change) => FileStatusPath(change.Path).TrimEnd('/');

    /// <summary>
    /// Returns the normalized path, and through fullPath the file-system path to read or write. The
    /// path must be a pending change and must pass TryResolveUnlinkedContainedPath against the
    /// repository base; either failure gives "InvalidPath".
    /// </summary>
    private string ResolvePendingFile(string? requested, out string fullPath)
    {
        var path = NormalizeRepositoryPath(requested);
        if (!_gitService.GetUncommittedChanges().Any(change => change.Path is not null && PendingPath(change).Equals(path, StringComparison.Ordinal)))
        {
            throw AdminGrpc.Invalid("InvalidPath");
        }
        if (!Utilities.FileSystemPathUtilities.TryResolveUnlinkedContainedPath(_gitService.RepositoryBasePath, path, out var resolved) || resolved is null)
        {
            throw AdminGrpc.Invalid("InvalidPath");
        }

        fullPath = resolved;
        return path;
    }

    /// <summary>
    /// A null result from the file service reads as empty text; text longer than the limit raises
    /// "GitFileTooLarge".
    /// </summary>
    private async Task<string> ReadConflictContentAsync(string fullPath)
    {
        var content = await _files.ReadAllTextAsync(fullPath) ?? string.Empty;
        if (content.Length > MaximumConflictFileCharacters)
        {
            throw Precondition("GitFileTooLarge");
        }
        return content;
    }

    /// <summary>
    /// Returns .gitignore with its revision. ReadOnly tells the client whether a save would be
    /// refused for editability or permission.
    /// </summary>
    public override async Task<GitIgnoreFile> GetGitIgnore(GitRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.files", "read", context);
        var file = await _writer.GetFileContentAsync(GitIgnorePath);
        context.CancellationToken.ThrowIfCancellationRequested();
        // A missing file yields empty content, whose revision the client can echo to create the
        // file.
        var content = file.Content ?? string.Empty;
        return new GitIgnoreFile
        {
            FileName = GitIgnorePath,
            Content = content,
            Revision = Revision(content),
            ReadOnly = !await CanEditAsync() || !await AuthorizedAsync("settings.files", "update", context),
        };
    }

    /// <summary>
    /// Two conflict checks guard the save. The revision is checked against content read now, and
    /// that read's ETag goes to the writer, which returns null when the file changed in between.
    /// </summary>
    public override async Task<GitIgnoreFile> SaveGitIgnore(SaveGitIgnoreRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.files", "update", context);
        await RequireEditableAsync();
        var file = await _writer.GetFileContentAsync(GitIgnorePath);
        var current = file.Content ?? string.Empty;
        CheckRevision(request.ExpectedRevision, current);
        var content = request.Content ?? string.Empty;
        using (BeginAuditScope(context))
        {
            try
            {
                // allowCreate lets the first save create .gitignore when it does not exist yet.
                var result = await _writer.SetFileContentAsync(GitIgnorePath, UserName(context), new FileSystemItem
                {
                    FullName = GitIgnorePath,
                    Name = GitIgnorePath,
                    IsLeaf = true,
                    Content = content,
                }, file.ETag, allowCreate: true);
                if (result is null)
                {
                    throw new RpcException(new Status(StatusCode.Aborted, "EditorConflict"));
                }
            }
            catch (IOException exception)
            {
                // An IOException surfaces as AlreadyExists carrying its message; an
                // ArgumentException becomes an invalid-argument error with its message.
                throw new RpcException(new Status(StatusCode.AlreadyExists, exception.Message));
            }
            catch (ArgumentException exception)
            {
                throw AdminGrpc.Invalid(exception.Message);
            }
        }
        // The reply's revision is computed from the saved content, which is what the next save
        // must echo.
        return new GitIgnoreFile { FileName = GitIgnorePath, Content = content, Revision = Revision(content) };
    }

    public override async Task<GitSettingsList> ListSettings(GitRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "read", context);
        return await BuildSettingsListAsync(context);
    }

    /// <summary>
    /// An Id of 0 means create; any other Id updates that record and needs the current revision.
    /// </summary>
    public override async Task<GitSettingsList> SaveSettings(SaveGitSettingsRequest request, ServerCallContext context)
    {
        var definition = request.Settings ?? throw AdminGrpc.Invalid("RequiredFields");
        var create = definition.Id == 0;
        await RequireAsync("settings.git", create ? "create" : "update", context);
        await RequireEditableOneWayAsync();
        using (BeginAuditScope(context))
        {
            if (create)
            {
                await CreateSettingsAsync(definition, context.CancellationToken);
            }
            else
            {
                await UpdateSettingsAsync(definition, request.ExpectedRevision, request.EditCredentials, context.CancellationToken);
            }
        }
        return await BuildSettingsListAsync(context);
    }

    /// <summary>
    /// Deletes a settings record only after checking that it is mutable and unchanged since the
    /// client's read.
    /// </summary>
    public override async Task<GitSettingsList> DeleteSettings(DeleteResourceRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "delete", context);
        await RequireEditableOneWayAsync();
        var id = AdminGrpc.ParseId(request.Id, "id");
        var settings = await _database.GetTable<GitSettings>().GetAsync(id) ?? throw AdminGrpc.NotFound("Git settings");
        RequireMutable(settings);
        CheckRevisionDigest(request.ExpectedRevision, SettingsRevision(settings));
        using (BeginAuditScope(context))
        {
            await _gitSettings.DeleteAsync(settings);
        }
        return await BuildSettingsListAsync(context);
    }

    /// <summary>
    /// Switches this node to another record's remote. Records that are read-only, have no remote or
    /// are already current are refused. Unlike update and delete, records named after
    /// appsettings.json are not excluded here.
    /// </summary>
    public override async Task<GitAcknowledgement> ApplySettings(GitSettingsApplyRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "update", context);
        await RequireEditableOneWayAsync();
        var settings = await _database.GetTable<GitSettings>().GetAsync(request.Id) ?? throw AdminGrpc.NotFound("Git settings");
        if (settings.ReadOnly)
        {
            throw Precondition("GitSettingsReadOnly");
        }
        if (string.IsNullOrWhiteSpace(settings.Remote))
        {
            throw Precondition("GitSettingsRemoteRequired");
        }
        var current = await _gitSettings.GetSettingsForComputerAsync();
        if (current?.Id == settings.Id)
        {
            throw Precondition("GitSettingsAlreadyApplied");
        }

        using (BeginAuditScope(context))
        {
            await _gitSettings.ChangeRemoteAsync(settings);
        }
        return new GitAcknowledgement();
    }

    /// <summary>
    /// Tries a connection with settings that are never saved. Only the password in the request is
    /// used: a blank or masked password means none, because stored passwords are not reused. SSH
    /// key names are not looked up in the key table.
    /// </summary>
    public override async Task<GitAcknowledgement> TestSettings(SaveGitSettingsRequest request, ServerCallContext context)
    {
        var definition = request.Settings ?? throw AdminGrpc.Invalid("RequiredFields");
        await RequireAnyAsync("settings.git", "create", "settings.git", "update", context);
        var remote = NullIfEmpty(definition.Remote);
        var settings = new GitSettings
        {
            Remote = remote,
            Branch = NullIfEmpty(definition.Branch),
            ExternalGit = definition.ExternalGit,
            GitEnvironmentVariable = ValidateEnvironmentVariables(definition.EnvironmentVariables),
        };
        ApplyCredentials(settings, ParseCredentialType(definition.CredentialType), definition, keepStoredPassword: false);

        try
        {
            // Caller cancellation propagates unchanged. An OperationCanceledException without
            // caller cancellation falls through to the last handler and becomes
            // "GitSettingsTestFailed".
            await _gitService.TestSettingsAsync(settings, context.CancellationToken);
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
        {
            throw;
        }
        catch (ArgumentException)
        {
            // An ArgumentException from the test is reported as a missing remote.
            throw Precondition("GitSettingsTestRemoteRequired");
        }
        catch (TimeoutException)
        {
            throw Precondition("GitSettingsTestTimedOut");
        }
        catch (Exception exception)
        {
            // Other failures are logged in full, but the client gets only the generic key.
            _logger.LogError(exception, "Git settings connectivity test failed.");
            throw Precondition("GitSettingsTestFailed");
        }
        return new GitAcknowledgement { Message = "GitSettingsTestSucceeded" };
    }

    /// <summary>
    /// Creates a settings record, points every Computer row at it, starts synchronization on this
    /// node and waits until the sync service reports enabled.
    /// </summary>
    private async Task CreateSettingsAsync(GitSettingsDefinition definition, CancellationToken cancellationToken)
    {
        var name = RequireText(definition.Name, "NameRequired");
        var branch = RequireText(definition.Branch, "BranchRequired");
        var remote = NullIfEmpty(definition.Remote);
        // Refused when another settings record already has this remote.
        if (await _database.GetTable<GitSettings>().AnyAsync(m => m.Remote == remote))
        {
            throw Precondition("GitSettingsRemoteExists");
        }

        // Blank SyncBehavior and Mode default to TwoWay and Manual; Interval must be at least 1.
        var settings = new GitSettings
        {
            Name = name,
            Branch = branch,
            Remote = remote,
            SyncBehavior = ParseEnum(definition.SyncBehavior, GitSyncBehavior.TwoWay, "SyncBehavior"),
            Mode = ParseEnum(definition.Mode, GitMode.Manual, "Mode"),
            ExternalGit = definition.ExternalGit,
            Interval = ValidateInterval(definition.Interval),
            GitEnvironmentVariable = ValidateEnvironmentVariables(definition.EnvironmentVariables),
        };
        // Credentials are stored only together with a remote.
        if (remote != null)
        {
            await ApplyCredentialsAsync(settings, ParseCredentialType(definition.CredentialType), definition, keepStoredPassword: false);
        }

        var created = await _gitSettings.CreateAsync(settings);
        // Every computer, not only this node, gets its GitSettings name and GitBranch set from the
        // new record.
        foreach (var computer in await _database.GetTable<Computer>().GetAsync())
        {
            computer.GitSettings = created.Name;
            computer.GitBranch = created.Branch;
            await _database.UpdateAsync(computer);
        }
        // Any failure to start synchronization, except cancellation, is logged and reported as
        // "GitConfigurationFailed".
        try
        {
            await SynchronizeAsync(created, allNodes: false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Failed to start Git synchronization for new settings.");
            throw Precondition("GitConfigurationFailed");
        }

        // Polls IsEnabled every 100 ms, up to 300 times. Task.Delay throws on cancellation, and
        // sync still disabled after about 30 seconds raises "GitConfigurationFailed".
        for (var attempt = 0; attempt < GitSettingsPollAttempts && !_gitSync.IsEnabled; attempt++)
        {
            await Task.Delay(GitSettingsPollDelay, cancellationToken);
        }
        if (!_gitSync.IsEnabled)
        {
            throw Precondition("GitConfigurationFailed");
        }
    }

    /// <summary>
    /// Updates a record through a copy, so the original's remote and password stay available to
    /// compare endpoints and to decide whether a stored password may be kept.
    /// </summary>
    private async Task UpdateSettingsAsync(GitSettingsDefinition definition, string expectedRevision, bool editCredentials, CancellationToken cancellationToken)
    {
        var settings = await _database.GetTable<GitSettings>().GetAsync(definition.Id) ?? throw AdminGrpc.NotFound("Git settings");
        RequireMutable(settings);
        CheckRevisionDigest(expectedRevision, SettingsRevision(settings));
        cancellationToken.ThrowIfCancellationRequested();
        var name = RequireText(definition.Name, "NameRequired");
        var branch = RequireText(definition.Branch, "BranchRequired");
        var updated = Copy(settings);
        updated.Name = name;
        updated.Branch = branch;
        // Sending back the credential-free remote shown in the list keeps the stored remote,
        // credentials included.
        updated.Remote = ResolveRemote(definition.Remote, settings.Remote);
        var endpointChanged = !PowerShellUniversal.Git.GitRemoteUrl.HasSameEndpoint(settings.Remote, updated.Remote);
        var hasStoredPassword = !string.IsNullOrEmpty(settings.Password);
        updated.SyncBehavior = ParseEnum(definition.SyncBehavior, settings.SyncBehavior, "SyncBehavior");
        updated.Mode = ParseEnum(definition.Mode, settings.Mode, "Mode");
        updated.ExternalGit = definition.ExternalGit;
        updated.Interval = ValidateInterval(definition.Interval);
        updated.GitEnvironmentVariable = ValidateEnvironmentVariables(definition.EnvironmentVariables);
        // With editCredentials, credentials are rebuilt from the request, keeping the stored
        // password only when the credential type and endpoint are unchanged. Example: moving the
        // remote to another host with a user name but no new password raises
        // "GitCredentialsRequired".
        if (editCredentials && updated.Remote != null)
        {
            var credentialType = ParseCredentialType(definition.CredentialType);
            var keepStoredPassword = InferCredentialType(settings) == credentialType && !endpointChanged;
            await ApplyCredentialsAsync(updated, credentialType, definition, keepStoredPassword);
            if (endpointChanged && hasStoredPassword && updated.UserName is not null && updated.Password is null)
            {
                throw AdminGrpc.Invalid("GitCredentialsRequired");
            }
        }
        else
        {
            // Without editCredentials, the copy keeps the stored credentials, but a stored
            // password is not carried to a changed endpoint; that raises "GitCredentialsRequired"
            // instead.
            if (endpointChanged && hasStoredPassword && updated.Remote is not null)
            {
                throw AdminGrpc.Invalid("GitCredentialsRequired");
            }
            // A record that has an SSH key is forced to ExternalGit, as ApplyCredentials does for
            // the SshKey type.
            if (!string.IsNullOrWhiteSpace(updated.GitSshKey))
            {
                updated.ExternalGit = true;
            }
        }
        await _gitSettings.UpdateAsync(updated);
    }

    /// <summary>
    /// For the SshKey type, a named key must exist in the SSH key table before the credentials are
    /// applied.
    /// </summary>
    private async Task ApplyCredentialsAsync(GitSettings settings, string credentialType, GitSettingsDefinition definition, bool keepStoredPassword)
    {
        if (credentialType == "SshKey" && !string.IsNullOrWhiteSpace(definition.SshKey))
        {
            var keyName = definition.SshKey;
            if (!await _database.GetTable<SshKey>().AnyAsync(m => m.Name == keyName))
            {
                throw AdminGrpc.Invalid("SshKeyNotFound");
            }
        }
        ApplyCredentials(settings, credentialType, definition, keepStoredPassword);
    }

    /// <summary>
    /// Sets the user name, password and SSH key fields so that only one kind of credential remains.
    /// A missing or masked password means no new value: the stored one is kept when
    /// keepStoredPassword is set and cleared otherwise.
    /// </summary>
    private static void ApplyCredentials(GitSettings settings, string credentialType, GitSettingsDefinition definition, bool keepStoredPassword)
    {
        var password = string.IsNullOrEmpty(definition.Password) || definition.Password == MaskedPassword ? null : definition.Password;
        switch (credentialType)
        {
            // An access token is stored as the password under the fixed AccessTokenUserName.
            case "AccessToken":
                settings.UserName = AccessTokenUserName;
                settings.GitSshKey = null;
                settings.Password = password ?? (keepStoredPassword ? settings.Password : null);
                break;
            // An SSH key clears user name and password and turns on ExternalGit.
            case "SshKey":
                settings.UserName = null;
                settings.Password = null;
                settings.ExternalGit = true;
                settings.GitSshKey = NullIfEmpty(definition.SshKey);
                break;
            // UsernamePassword is the fallback; a blank user name becomes null.
            default:
                settings.GitSshKey = null;
                settings.UserName = NullIfEmpty(definition.UserName);
                settings.Password = password ?? (keepStoredPassword ? settings.Password : null);
                break;
        }
    }

    /// <summary>
    /// Lists every record sorted by name, ignoring case, then by Id for equal names. Passwords are
    /// never returned, only HasPassword, and remotes pass through RemoveCredentials.
    /// </summary>
    private async Task<GitSettingsList> BuildSettingsListAsync(ServerCallContext context)
    {
        var current = await _gitSettings.GetSettingsForComputerAsync();
        var editable = await CanEditOneWayAsync();
        var canUpdate = editable && await AuthorizedAsync("settings.git", "update", context);
        var canDelete = editable && await AuthorizedAsync("settings.git", "delete", context);
        var response = new GitSettingsList { CurrentName = current?.Name ?? string.Empty };
        foreach (var settings in (await _database.GetTable<GitSettings>().GetAsync()).OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ThenBy(m => m.Id))
        {
            var isCurrent = current is not null && current.Id == settings.Id;
            // Read-only records and records named after appsettings.json cannot be updated or
            // deleted here, though the latter may still be applied.
            var isMutable = !settings.ReadOnly && !IsAppSettingsRecord(settings);
            response.Items.Add(new GitSettingsDefinition
            {
                Id = settings.Id,
                Name = settings.Name ?? string.Empty,
                Remote = PowerShellUniversal.Git.GitRemoteUrl.RemoveCredentials(settings.Remote) ?? string.Empty,
                Branch = settings.Branch ?? string.Empty,
                SyncBehavior = settings.SyncBehavior.ToString(),
                Mode = settings.Mode.ToString(),
                CredentialType = InferCredentialType(settings),
                UserName = settings.UserName ?? string.Empty,
                SshKey = settings.GitSshKey ?? string.Empty,
                ExternalGit = settings.ExternalGit,
                Interval = settings.Interval,
                HasPassword = !string.IsNullOrEmpty(settings.Password),
                ReadOnly = settings.ReadOnly,
                Paused = settings.Paused,
                Revision = SettingsRevision(settings),
                EnvironmentVariables = { settings.GitEnvironmentVariable ?? [] },
                CanUpdate = isMutable && canUpdate,
                CanDelete = isMutable && canDelete,
                CanApply = !settings.ReadOnly && !string.IsNullOrWhiteSpace(settings.Remote) && !isCurrent && canUpdate,
                IsCurrent = isCurrent,
            });
        }
        return response;
    }

    /// <summary>
    /// Case-insensitive substring match on the name; a record with a null name never matches.
    /// </summary>
    private static bool IsAppSettingsRecord(GitSettings settings) => settings.Name?.Contains("appsettings.json", StringComparison.OrdinalIgnoreCase) ?? false;
    private static void RequireMutable(GitSettings settings)
    {
        if (settings.ReadOnly || IsAppSettingsRecord(settings))
        {
            throw Precondition("GitSettingsReadOnly");
        }
    }

    /// <summary>
    /// Covers the stored fields shown or edited here plus ProxyUrl and UpdateSubmodules, so changes
    /// made elsewhere also invalidate a client revision. The password enters as its own SHA-256 hex
    /// digest, or null when empty. Paused is not included, so pausing leaves revisions valid.
    /// </summary>
    private static string SettingsRevision(GitSettings settings) => Revision(new
    {
        settings.Id, settings.Name, settings.Remote, settings.Branch, settings.SyncBehavior,
        settings.Mode, settings.UserName, settings.GitSshKey, settings.ExternalGit, settings.Interval,
        settings.ReadOnly, settings.ProxyUrl, settings.UpdateSubmodules, settings.GitEnvironmentVariable,
        PasswordRevision = string.IsNullOrEmpty(settings.Password) ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(settings.Password))),
    });

    /// <summary>
    /// An SSH key wins when set; AccessToken needs both the fixed user name and a password;
    /// everything else, including no credentials at all, reads as UsernamePassword.
    /// </summary>
    private static string InferCredentialType(GitSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.GitSshKey))
        {
            return "SshKey";
        }
        return settings.UserName == AccessTokenUserName && !string.IsNullOrWhiteSpace(settings.Password) ? "AccessToken" : "UsernamePassword";
    }

    /// <summary>
    /// Null or empty defaults to UsernamePassword; any other unknown text raises
    /// "InvalidCredentialType".
    /// </summary>
    private static string ParseCredentialType(string value) => value switch
    {
        null or "" or "UsernamePassword" => "UsernamePassword",
        "AccessToken" => "AccessToken",
        "SshKey" => "SshKey",
        _ => throw AdminGrpc.Invalid("InvalidCredentialType"),
    };

    /// <summary>
    /// Blank text returns the fallback. Parsing ignores case and accepts numeric text only when it
    /// names a defined member, so "manual" parses and "99" fails. The error key is "Invalid" plus
    /// the field, for example "InvalidMode".
    /// </summary>
    private static TEnum ParseEnum<TEnum>(string? value, TEnum fallback, string field) where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }
        return Enum.TryParse(value, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed)
            ? parsed
            : throw AdminGrpc.Invalid("Invalid" + field);
    }

    /// <summary>
    /// Zero and negative values raise "InvalidGitInterval".
    /// </summary>
    private static int ValidateInterval(int interval) => interval >= 1 ? interval : throw AdminGrpc.Invalid("InvalidGitInterval");
    /// <summary>
    /// Each entry must split on '=' into exactly two non-empty parts. Examples: "A=1" passes; "A=",
    /// "=1" and "A=1=2" fail; "A==1" passes because empty parts are dropped. Accepted entries are
    /// stored unchanged.
    /// </summary>
    private static List<string> ValidateEnvironmentVariables(IEnumerable<string> variables)
    {
        var result = new List<string>();
        foreach (var variable in variables)
        {
            if (variable.Split(["="], StringSplitOptions.RemoveEmptyEntries).Length != 2)
            {
                throw AdminGrpc.Invalid("InvalidGitEnvironmentVariables");
            }
            result.Add(variable);
        }
        return result;
    }

    /// <summary>
    /// Returns the trimmed text, or raises the given key when the text is blank.
    /// </summary>
    private static string RequireText(string? value, string detail)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw AdminGrpc.Invalid(detail);
        }
        return value.Trim();
    }

    /// <summary>
    /// Blank text becomes null; any other text is trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the requested remote unless it equals the stored remote with credentials removed; in
    /// that case it returns the stored value, trimmed, so saved credentials survive. A blank
    /// request gives null, and a missing stored remote gives the request.
    /// </summary>
    internal static string? ResolveRemote(string? requested, string? stored)
    {
        var remote = NullIfEmpty(requested);
        if (remote is null || stored is null)
        {
            return remote;
        }

        var storedValue = stored.Trim();
        return remote == PowerShellUniversal.Git.GitRemoteUrl.RemoveCredentials(storedValue) ? storedValue : remote;
    }

    /// <summary>
    /// Pages SSH keys ordered by name with an optional name filter. The total is counted on the
    /// filtered query before paging, so it counts every match.
    /// </summary>
    public override async Task<SshKeyRecordList> ListSshKeys(ListSshKeyRecordsRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.sshkeys", "read", context);
        var (skip, take) = AdminGrpc.Page(request.Page);
        // An empty search applies no filter.
        var search = string.IsNullOrEmpty(request.Search) ? null : request.Search;
        var canDelete = await CanDeleteSshKeysAsync(context);

        // Count and page run in one QuerySingleAsync callback against the same filtered and
        // ordered query.
        var (total, keys) = await _database.GetTable<SshKey>().QuerySingleAsync(async query =>
        {
            if (search is not null)
            {
                query = query.Where(key => key.Name.Contains(search));
            }
            query = query.OrderBy(key => key.Name);
            var count = await CountQueryAsync(query, context.CancellationToken);
            var items = await MaterializeAsync(query.Skip(skip).Take(take), context.CancellationToken);
            return (count, items);
        });

        var response = new SshKeyRecordList { Page = Paging(skip, keys.Count, total) };
        response.Items.AddRange(keys.Select(key => ToSshKeyRecord(key, canDelete)));
        return response;
    }

    /// <summary>
    /// Creates a key by name and returns it as a one-item page.
    /// </summary>
    public override async Task<SshKeyRecordList> CreateSshKey(CreateSshKeyRecordRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.sshkeys", "create", context);
        RequireNotDemo();
        await RequireEditableOneWayAsync();

        // A null name becomes empty text and is then checked by ValidateName.
        var name = request.Name ?? string.Empty;
        try
        {
            PowerShellUniversal.Configuration.SshKeyService.ValidateName(name);
        }
        catch (ArgumentException exception)
        {
            // The name check's ArgumentException message is sent without its parameter suffix.
            throw AdminGrpc.Invalid(WithoutParameterName(exception.Message));
        }

        // Names must be unique among stored keys.
        if (await _database.GetTable<SshKey>().AnyAsync(key => key.Name == name))
        {
            throw Precondition("SshKeyNameInUse");
        }

        SshKey created;
        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            created = await _sshKeys.CreateAsync(new SshKey { Name = name });
        }

        // Re-reads the stored row by id, falling back to the object CreateAsync returned.
        var owned = await _database.GetTable<SshKey>().GetAsync(created.Id) ?? created;
        // Paging(0, 1, 1) gives a total of 1 and no continuation token.
        var response = new SshKeyRecordList { Page = Paging(0, 1, 1) };
        response.Items.Add(ToSshKeyRecord(owned, await CanDeleteSshKeysAsync(context)));
        return response;
    }

    /// <summary>
    /// Deletes a key after its revision check and returns an empty page with a total of 0.
    /// </summary>
    public override async Task<SshKeyRecordList> DeleteSshKey(DeleteResourceRequest request, ServerCallContext context)
    {
        await RequireLicensedAsync("platform.sshkeys", "delete", context);
        RequireNotDemo();
        await RequireEditableOneWayAsync();

        var id = AdminGrpc.ParseId(request.Id, "id");
        var key = await _database.GetTable<SshKey>().GetAsync(id) ?? throw AdminGrpc.NotFound("SSH key");
        // Invalid when missing or different from the owned record.
        CheckRevisionDigest(request.ExpectedRevision, SshKeyRevision(key));

        using (BeginAuditScope(context))
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            await _sshKeys.DeleteAsync(key);
        }

        return new SshKeyRecordList { Page = Paging(0, 0, 0) };
    }

    /// <summary>
    /// Deletion is offered only outside demo mode, with one-way editability and delete permission;
    /// the checks stop at the first false.
    /// </summary>
    private async Task<bool> CanDeleteSshKeysAsync(ServerCallContext context) =>
        !IsDemo()
        && await CanEditOneWayAsync()
        && await AuthorizedAsync("platform.sshkeys", "delete", context);

    /// <summary>
    /// Maps a key row together with its revision, which DeleteSshKey requires back.
    /// </summary>
    private static SshKeyRecord ToSshKeyRecord(SshKey key, bool canDelete) => new()
    {
        Id = key.Id,
        Name = key.Name ?? string.Empty,
        PublicKey = key.PublicKey ?? string.Empty,
        Timestamp = UtcTimestamp(key.Timestamp),
        CanDelete = canDelete,
        Revision = SshKeyRevision(key),
    };

    // Hashes the stored public key too, so replacing a key with another of the same name needs a new edit.
    private static string SshKeyRevision(SshKey key) => Revision(new { key.Id, key.Name, key.PublicKey, key.Timestamp });

    /// <summary>
    /// EF Core async operators throw on queryables whose provider is not an IAsyncQueryProvider,
    /// such as in-memory LINQ queries, so those run synchronously instead.
    /// </summary>
    private static async Task<List<T>> MaterializeAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
        => query.Provider is Microsoft.EntityFrameworkCore.Query.IAsyncQueryProvider
            ? await query.ToListAsync(cancellationToken)
            : query.ToList();

    /// <summary>
    /// Same provider test as MaterializeAsync, applied to counts.
    /// </summary>
    private static async Task<long> CountQueryAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
        => query.Provider is Microsoft.EntityFrameworkCore.Query.IAsyncQueryProvider
            ? await query.CountAsync(cancellationToken)
            : query.Count();

    /// <summary>
    /// ArgumentException appends " (Parameter 'name')" to Message when a parameter name is set;
    /// this strips that trailing part. The regex has a one-second timeout.
    /// </summary>
    private static string WithoutParameterName(string message) => System.Text.RegularExpressions.Regex.Replace(
        message,
        @"\s*\(Parameter '[^']*'\)\s*$",
        string.Empty,
        System.Text.RegularExpressions.RegexOptions.None,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// Readable with either settings read permission or status read permission.
    /// </summary>
    public override async Task<GitOverview> GetOverview(GitRequest request, ServerCallContext context)
    {
        await RequireAnyAsync("settings.git", "read", "settings.gitstatus", "read", context);
        return await BuildOverviewAsync(context.CancellationToken);
    }

    /// <summary>
    /// Lists branches, fetching from the remote first when requested; sync must be configured.
    /// </summary>
    public override async Task<GitBranchList> ListBranches(ListGitBranchesRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "read", context);
        await RequireSettingsAsync();
        if (request.Fetch)
        {
            await _gitService.FetchAsync();
        }
        return await BuildBranchListAsync(context.CancellationToken);
    }

    /// <summary>
    /// Creates a branch with a validated name, then returns the refreshed list.
    /// </summary>
    public override async Task<GitBranchList> CreateBranch(GitBranchRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "update", context);
        await RequireEditableOneWayAsync();
        var name = ValidateBranchName(request.Name);
        await RequireSettingsAsync();
        using (BeginAuditScope(context))
        {
            _gitService.CreateBranch(name);
        }
        return await BuildBranchListAsync(context.CancellationToken);
    }

    /// <summary>
    /// Switching to the branch already in the settings returns at once without touching Git; names
    /// are compared exactly.
    /// </summary>
    public override async Task<GitAcknowledgement> ChangeBranch(GitBranchRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "update", context);
        await RequireEditableOneWayAsync();
        var name = ValidateBranchName(request.Name);
        var settings = await RequireSettingsAsync();
        if (name == settings.Branch)
        {
            return new GitAcknowledgement();
        }
        using (BeginAuditScope(context))
        {
            await _gitSettings.ChangeBranchAsync(name);
        }
        return new GitAcknowledgement();
    }

    /// <summary>
    /// Pages commits from the Git service; the token follows the same rule as Paging.
    /// </summary>
    public override async Task<GitCommitList> ListCommits(ListGitCommitsRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "read", context);
        await RequireSettingsAsync();
        var (skip, take) = AdminGrpc.Page(request.Page);
        var page = _gitService.GetCommits(new() { Skip = skip, Take = take });
        context.CancellationToken.ThrowIfCancellationRequested();
        // Null results count as zero items.
        var response = new GitCommitList { Page = Paging(skip, page.Results?.Count() ?? 0, page.TotalCount) };
        foreach (var commit in page.Results ?? [])
        {
            response.Items.Add(new GitCommitRecord
            {
                Sha = commit.Sha ?? string.Empty,
                Author = commit.Author ?? string.Empty,
                Message = commit.Message ?? string.Empty,
                Timestamp = UtcTimestamp(commit.Timestamp),
            });
        }
        return response;
    }

    /// <summary>
    /// Lists the files changed by one commit; a missing or malformed SHA raises "InvalidCommit".
    /// </summary>
    public override async Task<GitChangeList> ListCommitChanges(GitCommitChangesRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "read", context);
        await RequireSettingsAsync();
        var sha = ValidateSha(request.Sha, required: true);
        var response = new GitChangeList();
        foreach (var change in _gitService.GetChanges(sha))
        {
            response.Items.Add(AdminGitDiff.ToRecord(change));
        }
        return response;
    }

    /// <summary>
    /// Returns a diff for one path, against the working tree when no SHA is given and for that
    /// commit otherwise.
    /// </summary>
    public override async Task<GitDiffResult> GetDiff(GitDiffRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "read", context);
        await RequireAsync("settings.files", "read", context);
        await RequireSettingsAsync();
        var path = NormalizeRepositoryPath(request.Path);
        var sha = ValidateSha(request.Sha, required: false);
        // Only working-tree diffs need the path to resolve inside the repository base; commit
        // diffs skip this check.
        if (sha.Length == 0 && !Utilities.FileSystemPathUtilities.TryResolveUnlinkedContainedPath(_gitService.RepositoryBasePath, path, out _))
        {
            throw AdminGrpc.Invalid("InvalidPath");
        }
        Tuple<string?, string?> diff;
        try
        {
            // Git errors are logged with the path and reported as "GitDiffFailed".
            diff = sha.Length == 0 ? _gitService.GetDiff(path) : _gitService.GetDiff(path, sha);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "Failed to read the diff for {Path}.", path);
            throw Precondition("GitDiffFailed");
        }
        // The limit applies to both sides together: 1,500,000 old plus 600,000 new characters
        // exceeds 2,000,000 and is refused.
        if ((diff.Item1?.Length ?? 0) + (diff.Item2?.Length ?? 0) > MaximumDiffCharacters)
        {
            throw Precondition("GitDiffTooLarge");
        }
        context.CancellationToken.ThrowIfCancellationRequested();
        return AdminGitDiff.Build(diff.Item1, diff.Item2);
    }

    /// <summary>
    /// Lists the newest status per computer, with per-row Cancel and Reclone flags.
    /// </summary>
    public override async Task<GitStatusList> ListStatuses(GitRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "read", context);
        var canCancel = !IsDemo() && await AuthorizedAsync("settings.gitstatus", "update", context);
        var canReclone = await AuthorizedAsync("settings.git", "execute", context);
        var node = _nodeName.GetNodeName();
        var response = new GitStatusList();
        foreach (var status in LatestStatuses())
        {
            // CanCancel needs a Running status. CanReclone looks up each computer's settings, one
            // lookup per row. The current-node match ignores case.
            response.Items.Add(new GitStatusRecord
            {
                Id = status.Id,
                Timestamp = UtcTimestamp(status.Timestamp),
                ComputerName = status.ComputerName ?? string.Empty,
                Result = status.Result.ToString(),
                ResultMessage = status.ResultMessage ?? string.Empty,
                CommitId = status.CommitId ?? string.Empty,
                CanCancel = canCancel && status.Result == GitStatusResult.Running,
                CanReclone = canReclone && await CanRecloneAsync(status.ComputerName),
                IsCurrentNode = string.Equals(status.ComputerName, node, StringComparison.OrdinalIgnoreCase),
            });
        }
        return response;
    }

    /// <summary>
    /// Cancels sync on a named computer, or on this node when the name is blank. The computer must
    /// have at least one status record, matched ignoring case.
    /// </summary>
    public override async Task<GitAcknowledgement> CancelSync(GitComputerRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "update", context);
        RequireNotDemo();
        var computerName = string.IsNullOrWhiteSpace(request.ComputerName) ? _nodeName.GetNodeName() : request.ComputerName;
        if (!LatestStatuses().Any(status => string.Equals(status.ComputerName, computerName, StringComparison.OrdinalIgnoreCase)))
        {
            throw AdminGrpc.NotFound("Git status");
        }
        using (BeginAuditScope(context))
        {
            _gitSync.Cancel(computerName);
        }
        return new GitAcknowledgement();
    }

    /// <summary>
    /// A blank name targets this computer, and an unknown named computer raises NotFound. Reclone
    /// needs that computer's settings to have a remote.
    /// </summary>
    public override async Task<GitAcknowledgement> RecloneRepository(GitComputerRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "execute", context);
        var computer = string.IsNullOrWhiteSpace(request.ComputerName) ? await _computers.GetThisComputerAsync() : _computers.GetComputer(request.ComputerName);
        if (!string.IsNullOrWhiteSpace(request.ComputerName) && computer is null)
        {
            throw AdminGrpc.NotFound("Computer");
        }
        var settings = await _gitSettings.GetSettingsForComputerAsync(computer);
        if (settings?.Remote is null)
        {
            throw Precondition("RecloneRepositoryUnavailable");
        }
        var computerName = computer?.Name;
        using (BeginAuditScope(context))
        {
            // With a known computer name, the reclone is queued on that computer and the reply
            // says it was queued; only when no name is known does it run here to completion.
            if (computerName is not null)
            {
                _reclone.RecloneRepositoryOnComputer(computerName);
                return new GitAcknowledgement { Message = "RecloneRepositoryQueued" };
            }
            await _reclone.RecloneRepositoryAsync();
            return new GitAcknowledgement { Message = "RecloneRepositorySuccess" };
        }
    }

    /// <summary>
    /// Starts sync on this node, or on every agent when AllNodes is set; refused in demo mode or
    /// without settings.
    /// </summary>
    public override async Task<GitAcknowledgement> Synchronize(GitSynchronizeRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "update", context);
        RequireNotDemo();
        var settings = await RequireSettingsAsync();
        using (BeginAuditScope(context))
        {
            return await SynchronizeAsync(settings, request.AllNodes);
        }
    }

    /// <summary>
    /// Writes Paused on the current settings record directly through the table, then returns the
    /// refreshed overview.
    /// </summary>
    public override async Task<GitOverview> SetPaused(GitPausedRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.git", "update", context);
        await RequireEditableOneWayAsync();
        var settings = await RequireSettingsAsync();
        using (BeginAuditScope(context))
        {
            settings.Paused = request.Paused;
            await _database.GetTable<GitSettings>().UpdateAsync(settings);
        }
        return await BuildOverviewAsync(context.CancellationToken);
    }

    /// <summary>
    /// Asks the Git service to take ownership of the repository; failures are logged and reported
    /// as "GitTakeOwnershipFailed".
    /// </summary>
    public override async Task<GitAcknowledgement> TakeOwnership(GitRequest request, ServerCallContext context)
    {
        await RequireAsync("settings.gitstatus", "update", context);
        RequireNotDemo();
        await RequireSettingsAsync();
        using (BeginAuditScope(context))
        {
            try
            {
                await _gitService.TakeOwnershipAsync();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "Failed to take ownership of the Git repository.");
                throw Precondition("GitTakeOwnershipFailed");
            }
        }
        return new GitAcknowledgement();
    }

    /// <summary>
    /// Without a remote, the local repository is initialized without force and the reply carries no
    /// message. With a remote, ForceSync is sent to this node or to each named agent, and the reply
    /// is "StartedGitSync".
    /// </summary>
    private async Task<GitAcknowledgement> SynchronizeAsync(GitSettings settings, bool allNodes)
    {
        if (settings.Remote == null)
        {
            try
            {
                await _gitService.InitializeAsync(force: false);
            }
            catch (ArgumentException)
            {
                throw Precondition("GitNotConfigured");
            }
            return new GitAcknowledgement();
        }
        else if (allNodes)
        {
            // Only computers of type Agent that have a name are targeted.
            foreach (var computer in (await _database.GetTable<Computer>().WhereAsync(m => m.Type == ComputerType.Agent)).ToEnumerable())
            {
                if (computer.Name is not null)
                {
                    _computers.RunMethod<IGitSyncService>(computer.Name, x => x.ForceSync());
                }
            }
        }
        else
        {
            _computers.RunMethod<IGitSyncService>(_nodeName.GetNodeName(), x => x.ForceSync());
        }
        return new GitAcknowledgement { Message = "StartedGitSync" };
    }

    /// <summary>
    /// Returns an empty overview with Enabled false when sync is off or this node has no settings.
    /// </summary>
    private async Task<GitOverview> BuildOverviewAsync(CancellationToken cancellationToken)
    {
        var overview = new GitOverview();
        if (!_gitSync.IsEnabled)
        {
            return overview;
        }

        if (await _gitSettings.GetSettingsForComputerAsync() is not { } settings)
        {
            return overview;
        }

        var node = _nodeName.GetNodeName();
        // The latest statuses feed Syncing, HasLastSync and LastSync.
        var latest = LatestStatuses();
        var editing = _gitSync.IsEditing();
        overview.Enabled = true;
        overview.Configured = settings.Remote != null;
        overview.Remote = PowerShellUniversal.Git.GitRemoteUrl.RemoveCredentials(settings.Remote) ?? string.Empty;
        overview.Branch = settings.Branch ?? string.Empty;
        overview.SyncBehavior = settings.SyncBehavior.ToString();
        overview.Mode = settings.Mode.ToString();
        overview.IsOwner = _gitService.IsOwnerOfRepository();
        overview.Paused = settings.Paused;
        // Syncing is true when a latest status whose computer name exactly equals this node's name
        // is Running.
        overview.Syncing = latest.Any(status => status.Result == GitStatusResult.Running && status.ComputerName == node);
        // MultiNode needs more than one agent computer.
        overview.MultiNode = await _database.GetTable<Computer>().CountAsync(m => m.Type == ComputerType.Agent) > 1;
        overview.HasLastSync = latest.Length > 0;
        if (latest.Length > 0)
        {
            // LastSync is the newest timestamp across all computers, not just this node.
            overview.LastSync = UtcTimestamp(latest.Max(status => status.Timestamp));
        }
        overview.Editing = editing;
        overview.Conflicted = _gitService.IsConflicted() || _gitService.IsMerging();
        overview.PendingChanges = editing ? _gitService.GetUncommittedChanges().Count() : 0;
        overview.SettingsId = settings.Id;
        overview.SettingsName = settings.Name ?? string.Empty;
        overview.SettingsReadOnly = settings.ReadOnly;
        return overview;
    }

    /// <summary>
    /// Branch rows come from the Git service; Current is taken from this node's settings and is
    /// empty without settings.
    /// </summary>
    private async Task<GitBranchList> BuildBranchListAsync(CancellationToken cancellationToken)
    {
        var response = new GitBranchList();
        foreach (var branch in _gitService.GetBranches(true))
        {
            response.Items.Add(new GitBranchRecord
            {
                Name = branch.Name ?? string.Empty,
                Remote = !string.IsNullOrEmpty(branch.Remote),
                Sha = branch.Sha ?? string.Empty,
            });
        }
        response.Current = (await _gitSettings.GetSettingsForComputerAsync())?.Branch ?? string.Empty;
        cancellationToken.ThrowIfCancellationRequested();
        return response;
    }

    /// <summary>
    /// Loads every GitStatus row into memory, groups rows by computer name and keeps the newest of
    /// each group. Example: rows A 10:00, A 10:05 and B 09:00 give A 10:05 and B 09:00.
    /// </summary>
    private GitStatus[] LatestStatuses() => _database.GitStatus.ToList().GroupBy(m => m.ComputerName)
        .Select(m => m.OrderByDescending(x => x.Timestamp).First()).ToArray();

    /// <summary>
    /// A null name means this computer. Reclone is possible when the computer is found, has a name,
    /// and its settings have a remote.
    /// </summary>
    private async Task<bool> CanRecloneAsync(string? computerName)
    {
        var computer = computerName == null ? await _computers.GetThisComputerAsync() : _computers.GetComputer(computerName);
        return computer?.Name != null && await _gitSettings.GetSettingsForComputerAsync(computer) is { Remote: not null };
    }

    /// <summary>
    /// Sync must be enabled and this node must have settings; otherwise the call fails with
    /// "GitNotConfigured".
    /// </summary>
    private async Task<GitSettings> RequireSettingsAsync()
    {
        if (!_gitSync.IsEnabled)
        {
            throw Precondition("GitNotConfigured");
        }
        return await _gitSettings.GetSettingsForComputerAsync() ?? throw Precondition("GitNotConfigured");
    }

    /// <summary>
    /// Accepts a trimmed name of 1 to 255 characters that does not start with '-' or end with '/'
    /// or '.'. It must not contain whitespace, control characters, DEL, ~ ^ : ? * [ or a backslash,
    /// nor the sequences "..", "@{" and "//". Example: "feature/x" passes and "feature..x" fails.
    /// </summary>
    private static string ValidateBranchName(string? name)
    {
        var branch = name?.Trim() ?? string.Empty;
        if (branch.Length == 0 || branch.Length > 255 || branch.StartsWith('-') || branch.EndsWith('/') || branch.EndsWith('.')
            || InvalidBranchCharacters.IsMatch(branch))
        {
            throw AdminGrpc.Invalid("InvalidBranchName");
        }
        return branch;
    }
    /// <summary>
    /// Accepts trimmed hex of 4 to 64 digits, covering abbreviated SHA-1 and full SHA-256 ids. A
    /// blank value is returned as empty when not required.
    /// </summary>
    private static string ValidateSha(string? sha, bool required)
    {
        var value = sha?.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            if (required)
            {
                throw AdminGrpc.Invalid("InvalidCommit");
            }
            return value;
        }
        if (!CommitShaPattern.IsMatch(value))
        {
            throw AdminGrpc.Invalid("InvalidCommit");
        }
        return value;
    }

    /// <summary>
    /// Anchored at both ends, so the whole trimmed value must be hex.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CommitShaPattern = new("^[0-9a-fA-F]{4,64}$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Any single match anywhere in the name rejects it.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex InvalidBranchCharacters = new(@"[\s~^:?*\[\\\x00-\x1f\x7f]|\.\.|@\{|//", System.Text.RegularExpressions.RegexOptions.Compiled);
}
