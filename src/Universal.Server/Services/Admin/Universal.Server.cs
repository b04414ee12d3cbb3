/*
 * Exposes interactive pseudo-terminal sessions over gRPC, so a caller can start, inspect, feed
 * input to, resize, stream, detach and close sessions held by an injected terminal manager.
 * CreateTerminal picks the session kind from the request purpose (administrator, job debugger or
 * automation definition), authorizes it and fills a start-options object. It also maps manager
 * exceptions to gRPC statuses. Every per-terminal call first runs RequireOwnerAsync, which checks
 * again that the caller owns the session and still holds the permissions for that kind.
 * AttachTerminal is a server stream that pages output by sequence number, sends heartbeats during
 * quiet periods and ends with a state-change message. The trailing record pairs a setting
 * definition with a function that reads a setting value from an object and an action that writes
 * one to it.
 */
using System.Linq;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Universal.Server.Services.Admin;

namespace Universal.Server.Services.Admin
{
    internal sealed class AdminPtyTerminalGrpcService : Daldevel.PowerShellUniversal.Admin.V1.TerminalService.TerminalServiceBase
    {
        private PowerShellUniversal.IPtyTerminalManager _terminals;
        private PowerShellUniversal.IDatabase _database;
        private UniversalAutomation.IIdentityService _identities;
        private PowerShellUniversal.Services.IPermissionHandler _permissions;
        private PowerShellUniversal.IIntegratedRequestContextAccessor _contexts;
        private PowerShellUniversal.IFeaturesService _features;
        private UniversalAutomation.Common.Interfaces.ILicenseService _license;
        private Microsoft.Extensions.Logging.ILogger<AdminPtyTerminalGrpcService> _logger;

        public AdminPtyTerminalGrpcService(
            PowerShellUniversal.IPtyTerminalManager terminals,
            PowerShellUniversal.IDatabase database,
            UniversalAutomation.IIdentityService identities,
            PowerShellUniversal.Services.IPermissionHandler permissions,
            PowerShellUniversal.IIntegratedRequestContextAccessor contexts,
            PowerShellUniversal.IFeaturesService features,
            UniversalAutomation.Common.Interfaces.ILicenseService license,
            Microsoft.Extensions.Logging.ILogger<AdminPtyTerminalGrpcService> logger)
        {
            _terminals = terminals;
            _database = database;
            _identities = identities;
            _permissions = permissions;
            _contexts = contexts;
            _features = features;
            _license = license;
            _logger = logger;
        }

        /// <summary>
        /// Fails with Unauthenticated when no identity resolves. Size and target are validated
        /// before the purpose-specific permission checks, so a malformed request is rejected as
        /// invalid even when the caller lacks permission.
        /// </summary>
        public override async System.Threading.Tasks.Task<Daldevel.PowerShellUniversal.Admin.V1.Terminal> CreateTerminal(Daldevel.PowerShellUniversal.Admin.V1.CreateTerminalRequest request, Grpc.Core.ServerCallContext context)
        {
            var identity = await _identities.GetIdentityAsync() ?? throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.Unauthenticated, "Unauthenticated"));
            // Only local hosts are started here: any non-blank ComputerId or Environment is
            // rejected, whatever the purpose.
            if (!string.IsNullOrWhiteSpace(request.ComputerId) || !string.IsNullOrWhiteSpace(request.Environment))
            {
                throw AdminGrpc.Invalid("Terminal.PtyEnvironmentUnsupported");
            }
            // A zero dimension means "use the default", so Columns 0 and Rows 0 become 80 x 24.
            // Non-zero values pass through unchanged and are range-checked next; for example,
            // Columns 2000 fails with Terminal.InvalidSize.
            var options = new PowerShellUniversal.PtyTerminalStart { Identity = identity, SecurityContext = _contexts.Current, Columns = request.Columns == 0 ? 80 : request.Columns, Rows = request.Rows == 0 ? 24 : request.Rows, Reset = request.Reset };
            ValidateSize(options.Columns, options.Rows);
            switch (request.Purpose)
            {
                case Daldevel.PowerShellUniversal.Admin.V1.TerminalPurpose.Administrator:
                    if (!context.GetHttpContext().User.IsInRole("Administrator")) throw Denied();
                    options.Administrator = true;
                    break;
                case Daldevel.PowerShellUniversal.Admin.V1.TerminalPurpose.Debugger:
                    // A non-zero numeric Id is looked up by primary key. Otherwise the job is
                    // found by RunId, so a reference carrying only a run identifier still
                    // resolves.
                    var reference = AdminJobGrpcService.ParseJobId(request.JobId);
                    var job = reference.Id != 0 ? await _database.GetTable<PowerShellUniversal.Job>().GetAsync(reference.Id) : await _database.GetTable<PowerShellUniversal.Job>().FirstOrDefaultAsync(value => value.RunId == reference.RunId);
                    if (job == null) throw AdminGrpc.NotFound("Job");
                    // Debugging a job needs read and update rights on it plus terminal execute
                    // permission; see RequireDebugAsync.
                    await RequireDebugAsync(job, context);
                    options.JobId = job.Id;
                    break;
                case Daldevel.PowerShellUniversal.Admin.V1.TerminalPurpose.Automation:
                    // The license, feature and permission checks run before the definition lookup.
                    // An unauthorized caller therefore gets PermissionDenied rather than learning
                    // whether the definition id exists.
                    await RequireAutomationAsync(context);
                    var definition = await _database.GetTable<PowerShellUniversal.Terminal>().GetAsync(AdminGrpc.ParseId(request.DefinitionId, "id")) ?? throw AdminGrpc.NotFound("Terminal");
                    // Role restrictions on the definition apply on top of the general automation
                    // permission.
                    if (!Allowed(definition, context)) throw Denied();
                    options.Definition = definition;
                    break;
                default:
                    throw AdminGrpc.Invalid("Terminal.InvalidPurpose");
            }
            try
            {
                // Manager failures become gRPC statuses. An InvalidOperationException whose
                // message starts with "Terminal." is passed through as FailedPrecondition with
                // that message as the code. Missing host files become PtyHostMissing, and access
                // errors become PermissionDenied. Any other exception propagates unchanged.
                return Project(await _terminals.StartAsync(options, context.CancellationToken));
            }
            catch (System.InvalidOperationException exception) when (exception.Message.StartsWith("Terminal.", System.StringComparison.Ordinal))
            {
                throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.FailedPrecondition, exception.Message));
            }
            catch (System.IO.FileNotFoundException exception)
            {
                _logger.LogError(exception, "Interactive terminal host assets are missing.");
                throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.FailedPrecondition, "Terminal.PtyHostMissing"));
            }
            catch (System.UnauthorizedAccessException exception)
            {
                _logger.LogError(exception, "Interactive terminal host could not be accessed.");
                throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "Terminal.PtyHostAccessDenied"));
            }
        }

        public override async System.Threading.Tasks.Task<Daldevel.PowerShellUniversal.Admin.V1.Terminal> GetTerminal(Daldevel.PowerShellUniversal.Admin.V1.AttachTerminalRequest request, Grpc.Core.ServerCallContext context)
        {
            // Returns a snapshot of the session after the same ownership and permission checks the
            // mutating calls use.
            var info = await RequireOwnerAsync(request.TerminalId, context);
            return Project(info);
        }

        public override async System.Threading.Tasks.Task<Daldevel.PowerShellUniversal.Admin.V1.Terminal> DetachTerminal(Daldevel.PowerShellUniversal.Admin.V1.CloseTerminalRequest request, Grpc.Core.ServerCallContext context)
        {
            var info = await RequireOwnerAsync(request.TerminalId, context);
            // Detach depends on the kind. Debugger sessions (JobId set) are closed outright. An
            // automation instance is marked Idle with the current UTC time unless it is already
            // Terminated. A session with neither id is left untouched.
            if (info.JobId != null) await _terminals.CloseAsync(info.Id, context.CancellationToken);
            else if (info.InstanceId != null)
            {
                var instance = await _database.GetTable<PowerShellUniversal.TerminalInstance>().GetAsync(info.InstanceId.Value);
                if (instance != null && instance.Status != PowerShellUniversal.TerminalStatus.Terminated)
                {
                    instance.Status = PowerShellUniversal.TerminalStatus.Idle;
                    instance.IdleTime = System.DateTime.UtcNow;
                    await _database.GetTable<PowerShellUniversal.TerminalInstance>().UpdateAsync(instance);
                }
            }
            // The projection uses the info read before the close or update, so the returned State
            // may still say Connected.
            return Project(info);
        }

        public override async System.Threading.Tasks.Task<Daldevel.PowerShellUniversal.Admin.V1.Terminal> CloseTerminal(Daldevel.PowerShellUniversal.Admin.V1.CloseTerminalRequest request, Grpc.Core.ServerCallContext context)
        {
            var info = await RequireOwnerAsync(request.TerminalId, context);
            // Closes unconditionally once ownership is confirmed, for every session kind.
            await _terminals.CloseAsync(info.Id, context.CancellationToken);
            return Project(info);
        }

        public override async System.Threading.Tasks.Task<Daldevel.PowerShellUniversal.Admin.V1.TerminalInputAccepted> SendTerminalInput(Daldevel.PowerShellUniversal.Admin.V1.SendTerminalInputRequest request, Grpc.Core.ServerCallContext context)
        {
            var info = await RequireOwnerAsync(request.TerminalId, context);
            // Input must be 1 to 65,536 bytes inclusive; empty input is rejected. The size check
            // comes first, so oversized input on a closed session reports InvalidInput rather than
            // Terminated.
            if (request.Data.Length < 1 || request.Data.Length > 65_536) throw AdminGrpc.Invalid("Terminal.InvalidInput");
            if (info.Closed) throw new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.FailedPrecondition, "Terminal.Terminated"));
            // The ProtocolResponse flag is forwarded to the manager as is, with the raw bytes
            // copied out of the protobuf buffer.
            await _terminals.WriteAsync(info.Id, request.Data.ToByteArray(), request.ProtocolResponse, context.CancellationToken);
            return new Daldevel.PowerShellUniversal.Admin.V1.TerminalInputAccepted();
        }

        public override async System.Threading.Tasks.Task<Daldevel.PowerShellUniversal.Admin.V1.TerminalInputAccepted> ResizeTerminal(Daldevel.PowerShellUniversal.Admin.V1.ResizeTerminalRequest request, Grpc.Core.ServerCallContext context)
        {
            var info = await RequireOwnerAsync(request.TerminalId, context);
            // Uses the same bounds as creation. A resize on a closed session passes validation and
            // returns success without reaching the manager.
            ValidateSize(request.Columns, request.Rows);
            if (!info.Closed) await _terminals.ResizeAsync(info.Id, request.Columns, request.Rows, context.CancellationToken);
            return new Daldevel.PowerShellUniversal.Admin.V1.TerminalInputAccepted();
        }

        public override async System.Threading.Tasks.Task AttachTerminal(Daldevel.PowerShellUniversal.Admin.V1.AttachTerminalRequest request, Grpc.Core.IServerStreamWriter<Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage> responseStream, Grpc.Core.ServerCallContext context)
        {
            var info = await RequireOwnerAsync(request.TerminalId, context);
            // Resumes after the last sequence the client reports having seen; 0 means start from
            // the beginning of retained output.
            ulong sequence = request.AfterSequence;
            while (!context.CancellationToken.IsCancellationRequested)
            {
                // Ownership and permissions are checked again on every iteration, so revoked
                // rights or a vanished session end the stream with an exception.
                await RequireOwnerAsync(request.TerminalId, context);
                PowerShellUniversal.PtyTerminalOutputPage page;
                using (var heartbeat = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken))
                {
                    // The read is bounded by a 10-second timer linked to the call token. If only
                    // the timer fired, a heartbeat is written and the loop retries. If the call
                    // itself was cancelled, the exception propagates.
                    heartbeat.CancelAfter(System.TimeSpan.FromSeconds(10));
                    try
                    {
                        page = await _terminals.ReadAsync(info.Id, sequence, heartbeat.Token);
                    }
                    catch (System.OperationCanceledException) when (!context.CancellationToken.IsCancellationRequested)
                    {
                        await responseStream.WriteAsync(new Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage { TerminalId = info.Id, Heartbeat = new Daldevel.PowerShellUniversal.Admin.V1.StreamHeartbeat() });
                        continue;
                    }
                }
                // A truncated page from sequence 0 only means the oldest output was dropped, so
                // the client is told Connected with PtyOutputTruncated and streaming continues.
                // From a non-zero sequence the requested position has expired, so the client gets
                // Failed with PtyOutputExpired and the stream ends.
                if (page.Truncated)
                {
                    await responseStream.WriteAsync(new Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage { TerminalId = info.Id, StateChanged = new Daldevel.PowerShellUniversal.Admin.V1.TerminalStateChanged { State = sequence == 0 ? Daldevel.PowerShellUniversal.Admin.V1.TerminalState.Connected : Daldevel.PowerShellUniversal.Admin.V1.TerminalState.Failed, ReasonCode = sequence == 0 ? "Terminal.PtyOutputTruncated" : "Terminal.PtyOutputExpired" } });
                    if (sequence != 0) return;
                }
                foreach (var output in page.Output)
                {
                    await responseStream.WriteAsync(new Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage
                    {
                        TerminalId = info.Id,
                        Sequence = output.Sequence,
                        Output = new Daldevel.PowerShellUniversal.Admin.V1.TerminalOutput { Data = Google.Protobuf.ByteString.CopyFrom(output.Data), Timestamp = AdminGrpc.Timestamp(output.Timestamp) },
                    });
                    // Advancing to the last sent sequence makes the next read continue after it,
                    // so no chunk is sent twice.
                    sequence = output.Sequence;
                }
                // The stream ends only on a closed page that has no output. A closed page that
                // still carries output loops once more, so all remaining output is delivered
                // before the final state message.
                if (page.Closed && page.Output.Count == 0)
                {
                    await responseStream.WriteAsync(new Daldevel.PowerShellUniversal.Admin.V1.TerminalServerMessage
                    {
                        TerminalId = info.Id,
                        Sequence = sequence,
                        StateChanged = new Daldevel.PowerShellUniversal.Admin.V1.TerminalStateChanged
                        {
                            State = page.Failure == null ? Daldevel.PowerShellUniversal.Admin.V1.TerminalState.Closed : Daldevel.PowerShellUniversal.Admin.V1.TerminalState.Failed,
                            ReasonCode = page.Failure ?? "",
                        },
                    });
                    return;
                }
            }
        }

        /// <summary>
        /// Checks run in order: cancellation, existence (NotFound), owner match, then kind-specific
        /// permissions. The Administrator flag is checked before JobId, so an administrator session
        /// never goes through the job checks.
        /// </summary>
        private async System.Threading.Tasks.Task<PowerShellUniversal.PtyTerminalInfo> RequireOwnerAsync(string id, Grpc.Core.ServerCallContext context)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            var info = _terminals.Get(id) ?? throw AdminGrpc.NotFound("PTY terminal");
            var identity = await _identities.GetIdentityAsync();
            if (identity == null || info.OwnerId != identity.Id) throw Denied();
            if (info.Administrator)
            {
                if (!context.GetHttpContext().User.IsInRole("Administrator")) throw Denied();
            }
            else if (info.JobId != null)
            {
                var job = await _database.GetTable<PowerShellUniversal.Job>().GetAsync(info.JobId.Value);
                await RequireDebugAsync(job ?? throw AdminGrpc.NotFound("Job"), context);
            }
            else
            {
                await RequireAutomationAsync(context);
                if (info.InstanceId != null)
                {
                    // A missing instance fails with NotFound. A definition is matched by the
                    // instance's terminal name, and if none matches, only the general automation
                    // permission applies, with no role check.
                    var instance = await _database.GetTable<PowerShellUniversal.TerminalInstance>().GetAsync(info.InstanceId.Value) ?? throw AdminGrpc.NotFound("Terminal instance");
                    var definition = await _database.GetTable<PowerShellUniversal.Terminal>().FirstOrDefaultAsync(value => value.Name == instance.Terminal);
                    if (definition != null && !Allowed(definition, context)) throw Denied();
                }
            }
            return info;
        }

        private async System.Threading.Tasks.Task RequireAutomationAsync(Grpc.Core.ServerCallContext context)
        {
            // A missing license or the disabled terminals feature denies access before any
            // permission lookup.
            if (!_license.IsLicensed() || _features.IsFeatureDisabled(PowerShellUniversal.Features.Terminals)) throw Denied();
            if (!await AuthorizedAsync("automation.terminals/execute", context)) throw Denied();
        }

        private async System.Threading.Tasks.Task RequireDebugAsync(PowerShellUniversal.Job job, Grpc.Core.ServerCallContext context)
        {
            // Read is granted by the global job read permission, by the per-job one (for example
            // automation.jobs.42/read) or by the job's own ReadPermission when it is non-blank.
            // Short-circuiting skips the remaining lookups once one succeeds.
            var read = await AuthorizedAsync("automation.jobs/read", context) || await AuthorizedAsync($"automation.jobs.{job.Id}/read", context) || (!string.IsNullOrWhiteSpace(job.ReadPermission) && await AuthorizedAsync(job.ReadPermission, context));
            var write = await AuthorizedAsync("automation.jobs/update", context) || await AuthorizedAsync($"automation.jobs.{job.Id}/update", context);
            // Read, update and terminal execute are all required; any one missing denies.
            if (!read || !write || !await AuthorizedAsync("automation.terminals/execute", context)) throw Denied();
        }

        /// <summary>
        /// Delegates to the permission handler with the caller's principal from the HTTP context
        /// and a null third argument.
        /// </summary>
        private System.Threading.Tasks.Task<bool> AuthorizedAsync(string permission, Grpc.Core.ServerCallContext context) => _permissions.IsAuthorized(context.GetHttpContext().User, permission, null);

        /// <summary>
        /// Access is granted when the caller is an Administrator, when the definition has no roles
        /// (null or empty) or when the caller is in any listed role.
        /// </summary>
        private static bool Allowed(PowerShellUniversal.Terminal definition, Grpc.Core.ServerCallContext context)
            => context.GetHttpContext().User.IsInRole("Administrator") || definition.Roles == null || !definition.Roles.Any() || definition.Roles.Any(context.GetHttpContext().User.IsInRole);

        /// <summary>
        /// Builds the exception without throwing it, so callers can write "throw Denied()" or use
        /// it in a null-coalescing throw.
        /// </summary>
        private static Grpc.Core.RpcException Denied() => new Grpc.Core.RpcException(new Grpc.Core.Status(Grpc.Core.StatusCode.PermissionDenied, "PermissionDenied"));

        private static void ValidateSize(int columns, int rows)
        {
            // Bounds are inclusive: 1000 x 500 is accepted, while 1001 columns or 0 rows fail with
            // Terminal.InvalidSize.
            if (columns < 1 || columns > 1000 || rows < 1 || rows > 500) throw AdminGrpc.Invalid("Terminal.InvalidSize");
        }

        /// <summary>
        /// State has only two outcomes here, Closed or Connected. Missing instance or job ids
        /// become empty strings, because protobuf string fields cannot hold null.
        /// </summary>
        private static Daldevel.PowerShellUniversal.Admin.V1.Terminal Project(PowerShellUniversal.PtyTerminalInfo info)
            => new Daldevel.PowerShellUniversal.Admin.V1.Terminal
            {
                Resource = new Daldevel.PowerShellUniversal.Admin.V1.ResourceRef { Id = info.Id },
                State = info.Closed ? Daldevel.PowerShellUniversal.Admin.V1.TerminalState.Closed : Daldevel.PowerShellUniversal.Admin.V1.TerminalState.Connected,
                Owner = info.Owner,
                Environment = info.Environment,
                CreatedAt = AdminGrpc.Timestamp(info.CreatedAt),
                InstanceId = info.InstanceId?.ToString() ?? "",
                JobId = info.JobId?.ToString() ?? "",
                Administrator = info.Administrator,
                HostRedrawsViewport = info.HostRedrawsViewport,
                Columns = info.Columns,
                Rows = info.Rows,
                ProcessId = info.ProcessId,
            };
    }

    /// <summary>
    /// Binds a setting definition to a delegate that produces its value from a T and a delegate
    /// that applies a value to a T, so one definition carries both directions of conversion.
    /// </summary>
    internal sealed record AdminSettingsField<T>(Daldevel.PowerShellUniversal.Admin.V1.SettingDefinition Definition, System.Func<T, Daldevel.PowerShellUniversal.Admin.V1.SettingValue> Read, System.Action<T, Daldevel.PowerShellUniversal.Admin.V1.SettingValue> Write);
}
