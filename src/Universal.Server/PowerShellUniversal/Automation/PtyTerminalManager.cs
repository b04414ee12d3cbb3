/*
 * Runs interactive pseudo-terminal sessions, either as a local PtyProcess or inside a separate
 * worker process that is driven over gRPC, and lets callers read, write, resize and close them by
 * id. StartAsync runs one call at a time. It resolves the execution environment and the caller's
 * security context, optionally records a TerminalInstance row, registers the session, starts its
 * pump and waits for the shell to become ready. Readers poll each session's output queue under its
 * Sync lock and wait on a Changed task that Pulse swaps out and completes. Writes and resizes
 * share one per-session semaphore. Host shutdown cancels a token linked into every session's
 * lifetime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PowerShellUniversal.Host;
using ProtoBuf.Grpc;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Services;
using PowerShellUniversal;
using System.Diagnostics;
using Universal.Server.Services;
using System.IO;
using System.Security.Claims;
using PowerShellUniversal.Utilities;
using UniversalAutomation;
using Universal;
using System.Linq.Expressions;

namespace PowerShellUniversal.Automation;

public sealed partial class PtyTerminalManager : IPtyTerminalManager, IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Per-terminal state. Exactly one transport is set by StartAsync: Local for in-process shells,
    /// or Channel/Remote/Worker when a credential forces a separate worker.
    /// </summary>
    private sealed class Session
    {
        public Session(PtyTerminalInfo info, Guid securityContext, string? terminalName, CancellationToken shutdown)
        {
            Info = info; SecurityContext = securityContext; TerminalName = terminalName;
            // Linked to the manager's shutdown token, so StopAsync cancelling _shutdown also
            // cancels every session's lifetime.
            Lifetime = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            // Asynchronous continuations keep readers woken by Pulse from running inline on the
            // completing thread while it may still hold Sync.
            Sync = new object(); Output = new(); Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Pump starts as Task.CompletedTask so it can be awaited before a pump exists;
            // StartAsync's catch compares against that value to tell whether the pump was started.
            Writes = new(1, 1); Pump = Task.CompletedTask; RemoteReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Authorization = string.Empty;
        }
        internal PtyTerminalInfo Info { get; }
        internal Guid SecurityContext { get; }
        internal string? TerminalName { get; }
        internal CancellationTokenSource Lifetime { get; }
        internal object Sync { get; }
        internal Queue<PtyTerminalOutput> Output { get; }
        /// <summary>
        /// Settable because Pulse replaces it with a fresh source each time it signals.
        /// </summary>
        internal TaskCompletionSource<bool> Changed { get; set; }
        internal SemaphoreSlim Writes { get; }
        internal Task Pump { get; set; }
        internal PtyProcess? Local { get; set; }
        internal IPtyTerminalHostGrpc? Remote { get; set; }
        internal TaskCompletionSource<bool> RemoteReady { get; }
        internal Channel? Channel { get; set; }
        /// <summary>
        /// Random token shared with the remote host at start and sent with every remote write and
        /// resize; empty for local sessions.
        /// </summary>
        internal string Authorization { get; set; }
        internal ChildProcess? Worker { get; set; }
        internal int RetainedBytes { get; set; }
        internal ulong Sequence { get; set; }
        /// <summary>
        /// Highest JobOutput id already returned by ReadDebugOutput; starting at 0 makes the first
        /// read return all output for the job.
        /// </summary>
        internal long DebugOutputSequence { get; set; }
    }

    private readonly IServiceScopeFactory scopes;
    private readonly IJobProcessManager processes;
    private readonly IEnvironmentService environments;
    private readonly IIntegratedAuthCache authentication;
    private readonly IApiUrlService apiUrl;
    private readonly IClient client;
    private readonly ILogger<PtyTerminalManager> logger;
    /// <summary>
    /// Closed sessions stay here so Get and ReadAsync still report them, until StartAsync prunes
    /// them beyond the newest 32.
    /// </summary>
    private readonly ConcurrentDictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an admin or debug console key to its session id. It is a plain dictionary because only
    /// StartAsync touches it, while holding _starts.
    /// </summary>
    private readonly Dictionary<string, string> _consoles = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes StartAsync so console reuse, pruning and registration cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _starts = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes.
    /// </summary>
    private const int MaximumRetainedOutput = 8 * 1024 * 1024;

    public PtyTerminalManager(IServiceScopeFactory scopes, IJobProcessManager processes, IEnvironmentService environments,
        IIntegratedAuthCache authentication, IApiUrlService apiUrl, IClient client, ILogger<PtyTerminalManager> logger)
    {
        this.scopes = scopes; this.processes = processes; this.environments = environments; this.authentication = authentication;
        this.apiUrl = apiUrl; this.client = client; this.logger = logger;
    }

    public async Task<PtyTerminalInfo> StartAsync(PtyTerminalStart start, CancellationToken cancellationToken)
    {
        // The semaphore is released in finally on every path, including an early return of an
        // existing console.
        await _starts.WaitAsync(cancellationToken).ConfigureAwait(false);
        Session? session = null;
        SecurityContext? context = null;
        try
        {
            // Administrators get one console per identity ("admin:<id>"), job debugging gets one
            // per identity and job (identity 5, job 42 gives "debug:5:42"), and ordinary terminals
            // get null, so they are never reused.
            string? consoleKey = start.Administrator
                ? "admin:" + start.Identity.Id
                : start.JobId.HasValue ? $"debug:{start.Identity.Id}:{start.JobId}" : null;
            // An existing console is returned only while still open. With Reset set it is closed
            // first, and a new one is started below.
            if (consoleKey is not null && _consoles.TryGetValue(consoleKey, out var existingId) &&
                _sessions.TryGetValue(existingId, out var existing) && !existing.Info.Closed)
            {
                if (!start.Reset)
                    return existing.Info;
                await CloseAsync(existingId, cancellationToken).ConfigureAwait(false);
            }
            // Keeps the 32 most recently created closed sessions. With 40 closed, the 8 oldest are
            // dropped; open sessions are never touched here.
            foreach (var item in _sessions.Values.Where(item => item.Info.Closed).OrderByDescending(item => item.Info.CreatedAt).Skip(32).ToArray())
                _sessions.TryRemove(item.Info.Id, out _);
            using var scope = scopes.CreateScope();
            var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var definition = start.Definition;
            string? environmentName = definition?.Environment;
            // Admin and debug consoles without an explicit environment always use Integrated;
            // others use the configured default, then Integrated.
            if (string.IsNullOrWhiteSpace(environmentName))
                environmentName = start.Administrator || start.JobId.HasValue
                    ? "Integrated" : database.GetTable<Settings>().FirstOrDefault()?.DefaultEnvironment ?? "Integrated";
            var environment = await database.GetTable<ExecutionEnvironment>().FirstOrDefaultAsync(value => value.Name == environmentName)
                ?? throw new InvalidOperationException("Terminal.InvalidEnvironment");
            // Only full PowerShell environments can host a PTY; disabled, minimal, virtual,
            // Python, Node or non-PowerShell-language environments are rejected.
            if (environment.Disabled || environment.Minimal || environment.Virtual ||
                environment.Type is EnvironmentType.Python or EnvironmentType.Node ||
                (!string.IsNullOrWhiteSpace(environment.Language) && !environment.Language.Equals("PowerShell", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Terminal.PtyEnvironmentUnsupported");
            if (!string.IsNullOrWhiteSpace(environment.Arguments))
                throw new InvalidOperationException("Terminal.PtyArgumentsUnsupported");

            // Admin consoles get a freshly created context with the Administrator role and a ".*"
            // pattern. Otherwise the caller's existing context is required. Either way the context
            // is removed again if startup fails.
            context = start.Administrator
                ? authentication.CreateContext(start.Identity, new[] { "Administrator" }, new[] { ".*" })
                : authentication.CreateContext(start.SecurityContext)
                    ?? throw new UnauthorizedAccessException("Terminal caller context is required.");
            var config = await environments.GetEnvironmentConfigAsync(null, environment).ConfigureAwait(false);
            config.ServerPath = Path.GetDirectoryName(typeof(PtyTerminalManager).Assembly.Location)
                ?? throw new InvalidOperationException("Server directory is unavailable.");
            // Values are PSSerializer-serialized so the shell side can deserialize them as
            // PowerShell objects.
            config.Variables.Add(new Variable { Name = "PSUURL", Value = PSSerializer.Serialize(apiUrl.GetApiUrl()) });
            config.Variables.Add(new Variable { Name = "PSUIntegratedPort", Value = PSSerializer.Serialize(client.InstancePort) });
            config.Variables.Add(new Variable { Name = "PSU_INTEGRATED_API_URL", Value = PSSerializer.Serialize("http://localhost:" + client.InstancePort) });
            // The random id is replaced by the database instance id when a terminal definition is
            // used, so TryStop can find the session by instance id.
            var info = new PtyTerminalInfo
            {
                Id = Guid.NewGuid().ToString("N"), OwnerId = start.Identity.Id, Owner = start.Identity.Name ?? string.Empty,
                Administrator = start.Administrator, JobId = start.JobId, Environment = environment.Name ?? string.Empty,
                Columns = start.Columns, Rows = start.Rows, CreatedAt = DateTime.UtcNow,
                HostRedrawsViewport = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            };
            string executable = ResolveExecutable(environment, config.ServerPath);
            TerminalInstance? instance = null;
            if (definition is not null)
            {
                instance = await database.GetTable<TerminalInstance>().InsertAsync(new()
                {
                    Identity = start.Identity, Terminal = definition.Name, StartTime = info.CreatedAt, IdleTime = info.CreatedAt, Status = TerminalStatus.Connecting, IsPty = true
                });
                info.InstanceId = instance.Id;
                info.Id = instance.Id.ToString(CultureInfo.InvariantCulture);
            }
            var startRequest = new PtyHostStart
            {
                Columns = info.Columns, Rows = info.Rows, Configuration = config, SecurityContext = context.Id.ToString(),
                WorkingDirectory = scope.ServiceProvider.GetRequiredService<IConfigurationService>().GetSetting(ConfigurationSetting.FileRootPath),
                BootstrapScript = Path.Combine(config.ServerPath, "Modules", "Universal", "PtyTerminal.ps1"), Executable = executable
            };
            // The bundled host needs --ptyShell. The name is compared without a trailing ".exe",
            // so "PowerShellUniversal.Host.exe" matches while "pwsh.exe" does not.
            if (Path.GetFileName(startRequest.Executable) is var file && (file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file).Equals("PowerShellUniversal.Host", StringComparison.OrdinalIgnoreCase))
                startRequest.ArgumentPrefix = new[] { "--ptyShell" };
            session = new Session(info, context.Id, definition?.Name, _shutdown.Token);
            // A definition's credential wins over the environment's; any credential moves the
            // shell into a separate worker process.
            var credentialName = definition?.Credential ?? environment.Credential;
            if (!string.IsNullOrWhiteSpace(credentialName))
            {
                // Admin and debug consoles cannot run under a credential.
                if (start.Administrator || start.JobId is not null) throw new InvalidOperationException("Terminal.PtyEnvironmentUnsupported");
                var credential = await database.GetTable<Variable>().FirstOrDefaultAsync(value => value.Name == credentialName)
                    ?? throw new InvalidOperationException("Terminal.InvalidCredential");
                // The same token goes into the request and the worker's configuration, so both
                // ends hold it.
                startRequest.Authorization = config.PtyAuthorization = Guid.NewGuid().ToString("N");
                session.Worker = processes.StartTerminal(environment, credential, (instance ?? throw new InvalidOperationException("Terminal instance is required.")).Id);
                using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                startup.CancelAfter(TimeSpan.FromSeconds(30));
                // Polls the instance row every 100 ms for a non-zero port, for at most 30 seconds.
                // It fails early if the worker exits first. Once the port appears, Channel and
                // Remote are both set in that iteration, which ends the loop.
                while (!(session.Channel is not null && session.Remote is not null))
                {
                    startup.Token.ThrowIfCancellationRequested();
                    instance = await database.GetTable<TerminalInstance>().GetAsync(instance.Id) ?? throw new InvalidOperationException("Terminal instance was removed.");
                    if (instance.Port == 0)
                    {
                        if (processes.HasExited(session.Worker)) throw new InvalidOperationException("Terminal worker exited during startup.");
                        await Task.Delay(100, startup.Token).ConfigureAwait(false);
                        continue;
                    }
                    session.Channel = new Channel($"localhost:{instance.Port}", ChannelCredentials.Insecure);
                    var factory = ClientFactory.Create(BinderConfiguration.Create(binder: new UniversalServiceBinder()));
                    // The environment configuration is pushed to the worker before the PTY host
                    // client starts the shell.
                    await session.Channel.CreateGrpcService<ITerminalServiceGrpc>(factory).SetEnvironment(config);
                    session.Remote = session.Channel.CreateGrpcService<IPtyTerminalHostGrpc>(factory);
                    session.Authorization = startRequest.Authorization;
                    // Only the worker branch needs the authorization; StartPtyAsync returns the
                    // shell's process id.
                    info.ProcessId = (await session.Remote.StartPtyAsync(startRequest, new CallContext(new CallOptions(cancellationToken: cancellationToken)))).ProcessId;
                }
            }
            else
            {
                // The debug callback is passed only for job-debug consoles; otherwise the local
                // process gets null.
                session.Local = await PtyProcess.StartAsync(startRequest,
                    start.JobId is null ? null : new Func<string, bool, CancellationToken, Task<PtyDebugReply>>((command, prompt, token) => DebugAsync(session!, command, prompt, token)),
                    cancellationToken).ConfigureAwait(false);
                info.ProcessId = session.Local.ProcessId;
            }
            // The row moves from Connecting to Connected only after a process id is known.
            if (instance is not null)
            {
                instance.ProcessId = info.ProcessId; instance.Status = TerminalStatus.Connected;
                await database.GetTable<TerminalInstance>().UpdateAsync(instance);
            }
            // Registration happens only after the process has started, so readers never see a
            // session without a transport.
            if (!_sessions.TryAdd(info.Id, session)) throw new InvalidOperationException("Terminal session already exists.");
            if (consoleKey is not null)
                _consoles[consoleKey] = info.Id;
            // The pump starts after registration; from here on the catch block waits for the pump
            // instead of disposing the transport itself.
            session.Pump = PumpAsync(session);
            using var ready = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ready.CancelAfter(TimeSpan.FromSeconds(30));
            // A 30-second timeout becomes Terminal.PtyBootstrapFailed, while cancellation by the
            // caller propagates unchanged.
            try { await (session.Local?.Ready ?? session.RemoteReady.Task).WaitAsync(ready.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new InvalidOperationException("Terminal.PtyBootstrapFailed"); }
            return info;
        }
        catch
        {
            // Cleanup mirrors CloseAsync, then unregisters the session and marks any database row
            // Terminated before rethrowing.
            if (session is not null)
            {
                session.Lifetime.Cancel(); KillWorker(session); session.Local?.Dispose();
                // Without a started pump, nothing else would shut down the channel or close the
                // local process, so that is done directly here.
                if (session.Pump != Task.CompletedTask) await session.Pump.ConfigureAwait(false); else await DisposeTransportAsync(session).ConfigureAwait(false);
                _sessions.TryRemove(session.Info.Id, out _); await MarkTerminatedAsync(session.Info).ConfigureAwait(false);
            }
            if (context is not null)
                authentication.Remove(context.Id);
            throw;
        }
        finally
        {
            // Always released, including after a reuse return or a failure.
            _starts.Release();
        }
    }

    /// <summary>
    /// Chooses the shell binary. Command environments and the Windows PowerShell path map to the
    /// system powershell.exe (Windows only). A custom path that is not the standard PowerShell path
    /// is used as a full path. Everything else, including Integrated and agent environments, uses
    /// the bundled host under Hosts/7.5.
    /// </summary>
    private static string ResolveExecutable(ExecutionEnvironment environment, string serverRoot)
    {
        if (environment.Type == EnvironmentType.Command ||
            string.Equals(environment.Path, ExecutionEnvironment.WindowsPowerShell, StringComparison.OrdinalIgnoreCase))
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException("Windows PowerShell requires Windows.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        }

        if (!string.Equals(environment.Name, ExecutionEnvironment.Integrated, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(environment.Name, ExecutionEnvironment.Agent, StringComparison.OrdinalIgnoreCase) &&
            environment.Type != EnvironmentType.Agent && !string.IsNullOrWhiteSpace(environment.Path) &&
            !string.Equals(environment.Path, ExecutionEnvironment.PowerShell, StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(environment.Path);
        }

        return Path.Combine(serverRoot, "Hosts", "7.5", RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "PowerShellUniversal.Host.exe" : "PowerShellUniversal.Host");
    }

    /// <summary>
    /// Returns null for unknown or pruned ids; closed sessions still return their info.
    /// </summary>
    public PtyTerminalInfo? Get(string id) => _sessions.TryGetValue(id, out var session) ? session.Info : null;

    /// <summary>
    /// Unknown ids surface as KeyNotFoundException carrying the Terminal.PtySessionNotFound key.
    /// </summary>
    private Session Require(string id) => _sessions.TryGetValue(id, out var session) ? session
        : throw new KeyNotFoundException("Terminal.PtySessionNotFound");

    /// <summary>
    /// Long-polls until output newer than afterSequence exists or the session is closed, returning
    /// at most 64 items per page.
    /// </summary>
    public async Task<PtyTerminalOutputPage> ReadAsync(string id, ulong afterSequence, CancellationToken cancellationToken)
    {
        var session = Require(id);
        while (true)
        {
            Task waiter;
            lock (session.Sync)
            {
                // Truncated means the oldest retained item skips past the next expected sequence.
                // With afterSequence 10 and a queue head of 15, items 11 to 14 are gone.
                bool truncated = session.Output.Count > 0 && session.Output.Peek().Sequence > afterSequence + 1;
                if (session.Output.Any(item => item.Sequence > afterSequence) || session.Info.Closed)
                    return new() { Output = session.Output.Where(item => item.Sequence > afterSequence).Take(64).ToArray(), Truncated = truncated, Closed = session.Info.Closed, Failure = session.Info.Failure };
                // The task is captured under the lock, so a Pulse after unlocking still completes
                // the captured task, and the loop then rechecks the queue.
                waiter = session.Changed.Task;
            }
            await waiter.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// protocolResponse marks writes the terminal sent back on its own; they do not count as user
    /// activity for idle tracking.
    /// </summary>
    public async Task WriteAsync(string id, byte[] data, bool protocolResponse, CancellationToken cancellationToken)
    {
        var session = Require(id);
        if (session.Info.Closed) throw new InvalidOperationException("Terminal.Terminated");
        // Shares the semaphore with ResizeAsync, so one write or resize at a time reaches the
        // process.
        await session.Writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (session.Local is not null) await session.Local.WriteAsync(data, cancellationToken).ConfigureAwait(false);
            else await (session.Remote ?? throw new InvalidOperationException()).WritePtyAsync(new() { Authorization = session.Authorization, Data = data }, new CallContext(new CallOptions(cancellationToken: cancellationToken)));
            // Only sessions backed by a TerminalInstance row track idle time, and rows already
            // Terminated are left alone.
            if (!protocolResponse && session.Info.InstanceId is { } instanceId)
            {
                using var scope = scopes.CreateScope();
                var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TerminalInstance>();
                var instance = await table.GetAsync(instanceId);
                if (instance is not null && instance.Status != TerminalStatus.Terminated)
                {
                    instance.IdleTime = DateTime.UtcNow;
                    // Only the IdleTime column is written back.
                    await table.UpdateAsync(instance, value => value.IdleTime);
                }
            }
        }
        finally { session.Writes.Release(); }
    }

    /// <summary>
    /// Info keeps the old size if the local or remote resize throws, because it is updated
    /// afterwards.
    /// </summary>
    public async Task ResizeAsync(string id, int columns, int rows, CancellationToken cancellationToken)
    {
        var session = Require(id);
        await session.Writes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (session.Local is not null) session.Local.Resize(columns, rows);
            else await (session.Remote ?? throw new InvalidOperationException()).ResizePtyAsync(new() { Authorization = session.Authorization, Columns = columns, Rows = rows }, new CallContext(new CallOptions(cancellationToken: cancellationToken)));
            session.Info.Columns = columns; session.Info.Rows = rows;
        }
        finally { session.Writes.Release(); }
    }

    /// <summary>
    /// Cancels, kills and disposes first, then waits for the pump. Cancelling the wait does not
    /// undo the close, and the session stays registered as closed.
    /// </summary>
    public async Task CloseAsync(string id, CancellationToken cancellationToken)
    {
        var session = Require(id);
        session.Lifetime.Cancel(); KillWorker(session); session.Local?.Dispose();
        await session.Pump.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous stop keyed by database instance id. It does not wait for the pump; returns false
    /// when no session has that id.
    /// </summary>
    public bool TryStop(TerminalInstance instance)
    {
        if (!_sessions.TryGetValue(instance.Id.ToString(CultureInfo.InvariantCulture), out var session)) return false;
        session.Lifetime.Cancel(); KillWorker(session); session.Local?.Dispose(); return true;
    }

    /// <summary>
    /// Prefers the worker's process id over the local one. Returns early if there is no process or
    /// the local process has already exited.
    /// </summary>
    private static void KillWorker(Session session)
    {
        int? processId = session.Worker?.ProcessId ?? session.Local?.ProcessId;
        if (processId is null || session.Local?.HasExited == true) return;
        // Kills the whole process tree. ArgumentException means the id no longer exists;
        // InvalidOperationException covers a process that exits between the check and Kill.
        try { using var process = Process.GetProcessById(processId.Value); if (!process.HasExited) process.Kill(true); }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The source is swapped before the old one completes, so woken readers that loop back capture
    /// the new task rather than the already completed one.
    /// </summary>
    private static void Pulse(Session session)
    {
        var previous = session.Changed; session.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously); previous.TrySetResult(true);
    }

    /// <summary>
    /// Idempotent: sessions without an instance row, missing rows and rows already Terminated are
    /// skipped.
    /// </summary>
    private async Task MarkTerminatedAsync(PtyTerminalInfo info)
    {
        if (info.InstanceId is not { } instanceId) return;
        using var scope = scopes.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<TerminalInstance>();
        var instance = await table.GetAsync(instanceId);
        if (instance is null || instance.Status == TerminalStatus.Terminated) return;
        instance.Status = TerminalStatus.Terminated; instance.IdleTime = DateTime.UtcNow; await table.UpdateAsync(instance);
    }

    /// <summary>
    /// Used when no pump exists: kills the process, closes the local PTY and shuts down any gRPC
    /// channel.
    /// </summary>
    private static async Task DisposeTransportAsync(Session session)
    {
        KillWorker(session);
        if (session.Local is not null) await session.Local.CloseAsync().ConfigureAwait(false);
        if (session.Channel is not null) await session.Channel.ShutdownAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Polls the job every 100 ms until it hits a breakpoint or finishes. A finished job returns
    /// its unread output plus a status line and sets Finished.
    /// </summary>
    private async Task<PtyDebugReply> DebugAsync(Session session, string command, bool prompt, CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        Job job;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            job = await database.GetTable<Job>().GetAsync(session.Info.JobId ?? throw new InvalidOperationException("job.not_found")) ?? throw new InvalidOperationException("job.not_found");
            if (job.Status.IsFinished())
                return new() { Finished = true, Output = ReadDebugOutput(database, session, job.Id) + job.Status + "\r\n" };
            if (job.Status == JobStatus.InBreakpoint)
                break;
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
        // A prompt request runs the debugger's "prompt" command instead of the given command and
        // prepends job output produced since the last read.
        string result = await DebuggerCommandRunner.ExecuteAsync(database, scope.ServiceProvider.GetRequiredService<IDebuggerService>(), job, prompt ? "prompt" : command, cancellationToken).ConfigureAwait(false);
        return new() { Output = (prompt ? ReadDebugOutput(database, session, job.Id) : string.Empty) + result };
    }

    /// <summary>
    /// Returns job output newer than the session's watermark and advances the watermark. With
    /// watermark 100 and rows 101 and 103, both are returned and the watermark becomes 103.
    /// </summary>
    private static string ReadDebugOutput(IDatabase database, Session session, long jobId)
    {
        long after = session.DebugOutputSequence;
        var output = database.GetTable<JobOutput>().Where(value => value.JobId == jobId && value.Id > after).ToArray();
        if (output.Length == 0) return string.Empty;
        session.DebugOutputSequence = output.Max(value => value.Id);
        // Ordered by timestamp, with id breaking ties, each message ending in CRLF for the
        // terminal.
        return string.Concat(output.OrderBy(value => value.Timestamp).ThenBy(value => value.Id).Select(value => value.Message + "\r\n"));
    }

    /// <summary>
    /// Nothing to start; sessions are created on demand.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Cancelling _shutdown cancels every session lifetime through the linked sources. Processes
    /// are then killed, and all pumps are awaited up to the caller's token.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _shutdown.Cancel();
        foreach (var session in _sessions.Values) { KillWorker(session); session.Local?.Dispose(); }
        await Task.WhenAll(_sessions.Values.Select(session => session.Pump)).WaitAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Disposal is StopAsync without a cancellation limit.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);

}
