/*
 * Runs PowerShell job scripts in a child process and talks to it over gRPC in both directions. A
 * local callback server receives output and the handshake from the child, while a client channel
 * sends execute, poll, cancel and shutdown calls. ExecuteScriptAsync starts the process lazily
 * through EnsureStartedAsync, records the job's port and process id, issues the script, and then
 * polls every 100 ms until the result stops running. In non-persistent mode an execution lock
 * serializes calls through one shared callback; in persistent mode each call gets its own callback
 * server and job-id-keyed calls. A startup failure, process exit or RPC failure sets a faulted
 * flag, after which CanAcceptRequests is false and later starts throw.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Client;
using ProtoBuf.Grpc.Configuration;
using ProtoBuf.Grpc.Server;
using UniversalAutomation;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Runs jobs in a PowerShell child process over gRPC.
/// The process, callback server and channel are created when the first job starts
/// and are reused while the process is alive.
/// </summary>
public sealed class GrpcJobProcess : IAsyncDisposable, IDisposable
{
    private ILogger<GrpcJobProcess> logger;
    private ILoggerFactory loggerFactory;
    private IConfigurationService configurationService;
    private IJobProcessManager jobProcessManager;
    private IDatabase database;
    private IProcessManagerFactory processManagerFactory;
    /// <summary>
    /// When true, one process serves many jobs at once: no execution lock, a callback server per
    /// call, job-id-keyed RPCs, no shutdown after each job, and no memory sampling or
    /// console-output forwarding.
    /// </summary>
    private bool persistent;

    /// <summary>
    /// Taken for the whole of ExecuteScriptAsync only in non-persistent mode, so the shared
    /// _callback serves one job's agent at a time.
    /// </summary>
    private readonly SemaphoreSlim _executionLock = new(1, 1);
    /// <summary>
    /// Serializes EnsureStartedAsync so that concurrent persistent callers start only one process.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Used as a concurrent set, since the byte values are ignored; CancelJobAsync with no id
    /// copies these keys into _canceledJobIds.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _activeJobIds = new();
    /// <summary>
    /// Checked after startup and when a poll fails, so a canceled job ends with a canceled,
    /// successful response instead of an exception.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _canceledJobIds = new();
    /// <summary>
    /// Guards only the disposed flag and the handoff of resources in DisposeAsync.
    /// </summary>
    private readonly object _disposeLock = new();

    /// <summary>
    /// Shared callback created in StartAsync; its JobReady and Port carry the child's handshake,
    /// and persistent calls use their own callbacks instead.
    /// </summary>
    private GrpcExecutionCallback? _callback;
    private IJobServer? _client;
    private Server? _server;
    private ChildProcess? _process;
    private GrpcChannel? _channel;
    private bool _disposed;
    /// <summary>
    /// Never cleared in this class, so once set, CanAcceptRequests stays false and every later
    /// EnsureStartedAsync throws.
    /// </summary>
    private bool _faulted;

    public GrpcJobProcess(ILogger<GrpcJobProcess> logger,
                          ILoggerFactory loggerFactory,
                          IConfigurationService configurationService,
                          IJobProcessManager jobProcessManager,
                          IDatabase database,
                          IProcessManagerFactory processManagerFactory,
                          bool persistent)
    {
        this.logger = logger;
        this.loggerFactory = loggerFactory;
        this.configurationService = configurationService;
        this.jobProcessManager = jobProcessManager;
        this.database = database;
        this.processManagerFactory = processManagerFactory;
        this.persistent = persistent;
    }

    public bool HasActiveJob(long jobId) => _activeJobIds.ContainsKey(jobId);

    /// <summary>
    /// True before the first start, because no process exists yet, and while the process is still
    /// running, unless the object is disposed or faulted.
    /// </summary>
    public bool CanAcceptRequests
    {
        get
        {
            if (_disposed || _faulted)
                return false;

            return _process is null || !jobProcessManager.HasExited(_process);
        }
    }

    public async Task<ExecuteScriptResponse> ExecuteScriptAsync(
        Job job,
        ExecutionEnvironment environment,
        ExecuteScriptRequest request,
        IJobAgent executionCallback,
        Variable? credential)
    {
        // The finally block releases the lock only when this flag is set, because persistent calls
        // never take it.
        bool executionLockAcquired = false;

        if (!persistent)
        {
            await _executionLock.WaitAsync();
            executionLockAcquired = true;
        }

        GrpcInvocationCallback? invocationCallback = null;

        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Registered before startup so that a CancelJobAsync call with no id that arrives
            // during startup also marks this job.
            _activeJobIds.TryAdd(job.Id, 0);
            // In persistent mode the child is sent this call's own callback port through
            // request.Port, so output from concurrent jobs reaches each job's agent; otherwise
            // request.Port is left as given.
            invocationCallback = persistent
                ? new GrpcInvocationCallback(executionCallback)
                : null;
            request.Port = invocationCallback?.Port ?? request.Port;

            await EnsureStartedAsync(job, environment, executionCallback, credential);

            // A cancel can arrive while the call waits on a lock or on process start, in which
            // case the script is never sent.
            if (_canceledJobIds.ContainsKey(job.Id))
                return new ExecuteScriptResponse { Canceled = true, Success = true };

            // Points the shared callback created in StartAsync at this job's agent.
            if (!persistent)
                _callback!.SetExecutionCallback(executionCallback);

            int callbackPort = invocationCallback?.Port
                ?? _server!.Ports.First().BoundPort;
            // Writes the port and process id to the job row; for persistent calls this replaces
            // the shared server port that StartAsync stored with this call's own port.
            await AssociateJobAsync(job, callbackPort);

            var client = _client ?? throw new InvalidOperationException(
                "The PowerShell job process client was not initialized.");

            if (persistent)
                await client.ExecutePersistentScript(request);
            else
                await client.ExecuteScript(request);

            ExecuteScriptResponse status = persistent
                ? await client.GetPersistentResult(job.Id)
                : await client.GetResult();

            // Because of MinValue, the first loop pass samples memory at once; after that, samples
            // are taken at most once per second, so a 2.5 s job gets about three samples.
            var lastUpdate = DateTime.MinValue;
            var memoryUsage = new List<long>();

            while (status.Running)
            {
                await Task.Delay(100);
                try
                {
                    status = persistent
                        ? await client.GetPersistentResult(job.Id)
                        : await client.GetResult();
                }
                catch (Exception ex)
                {
                    // Cancelling can make the child stop answering, so a poll that fails after a
                    // cancel is reported as a canceled success rather than an error.
                    if (_canceledJobIds.ContainsKey(job.Id))
                    {
                        status = new ExecuteScriptResponse { Canceled = true, Success = true };
                        break;
                    }

                    // Only RPC failures mark the process faulted; other errors are wrapped and
                    // thrown, and the process stays usable.
                    if (ex is RpcException)
                        _faulted = true;

                    throw new InvalidOperationException(
                        $"Failed to retrieve the result for job {job.Id} from the PowerShell process.",
                        ex);
                }

                if (DateTime.Now - lastUpdate >= TimeSpan.FromSeconds(1))
                {
                    await UpdateProcessInfoAsync(
                        job,
                        memoryUsage,
                        invocationCallback?.Callback ?? _callback!);
                    lastUpdate = DateTime.Now;
                }
            }

            // The result is already in hand, so a failed shutdown request is only logged at debug
            // level.
            if (!persistent)
            {
                try
                {
                    await client.ShutdownServer();
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex,
                        "Error shutting down job process for job {JobId}.",
                        job.Id);
                }
            }

            return status;
        }
        catch (RpcException ex) when (ex.StatusCode == StatusCode.Unavailable)
        {
            _faulted = true;
            throw;
        }
        finally
        {
            // Removing the ids keeps both sets small and stops a reused id from being seen as
            // already canceled.
            _activeJobIds.TryRemove(job.Id, out _);
            _canceledJobIds.TryRemove(job.Id, out _);
            invocationCallback?.Dispose();

            if (executionLockAcquired)
                _executionLock.Release();
        }
    }

    /// <summary>
    /// With an id, only that job is marked; without one, every active job is marked. The mark comes
    /// before the RPC so the polling loop treats a resulting poll failure as a cancel. If no client
    /// exists yet, the job is only marked, and errors are logged rather than thrown.
    /// </summary>
    public async Task CancelJobAsync(long? jobId = null)
    {
        try
        {
            if (jobId is not null)
            {
                _canceledJobIds.TryAdd(jobId.Value, 0);
            }
            else
            {
                foreach (var activeJobId in _activeJobIds.Keys)
                    _canceledJobIds.TryAdd(activeJobId, 0);
            }

            if (_client is not null)
            {
                // Only a persistent call with an id cancels a single job in the child; otherwise
                // CancelJob cancels whatever the child is running.
                if (persistent && jobId is not null)
                    await _client.CancelPersistentJob(jobId.Value);
                else
                    await _client.CancelJob();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error cancelling job {JobId}.", jobId);
        }
    }

    /// <summary>
    /// Starts the process at most once under _startLock and reuses it while it is alive; if it has
    /// exited, or if StartAsync throws, the object becomes faulted and no restart is attempted.
    /// </summary>
    private async Task EnsureStartedAsync(
        Job job,
        ExecutionEnvironment environment,
        IJobAgent executionCallback,
        Variable? credential)
    {
        await _startLock.WaitAsync();

        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_faulted)
            {
                throw new InvalidOperationException(
                    "The persistent PowerShell process for environment '" +
                    environment.Name + "' is unavailable.");
            }

            if (_process is not null)
            {
                if (jobProcessManager.HasExited(_process))
                {
                    _faulted = true;
                    throw new InvalidOperationException(
                        "The persistent PowerShell process for environment '" +
                        environment.Name + "' exited.");
                }

                return;
            }

            try
            {
                await StartAsync(job, environment, executionCallback, credential);
            }
            catch
            {
                _faulted = true;
                throw;
            }
        }
        finally
        {
            _startLock.Release();
        }
    }

    /// <summary>
    /// Starts a callback server, records its port, launches the child, waits for the handshake,
    /// process exit or timeout, and then opens a channel to the port the child reported in its
    /// handshake.
    /// </summary>
    private async Task StartAsync(
        Job job,
        ExecutionEnvironment environment,
        IJobAgent executionCallback,
        Variable? credential)
    {
        _callback = new GrpcExecutionCallback(executionCallback);
        // Both message size limits are raised to Int32.MaxValue so that large outputs are not
        // rejected.
        _server = new Server(new[]
        {
            new ChannelOption("grpc.max_receive_message_length", Int32.MaxValue),
            new ChannelOption("grpc.max_send_message_length", Int32.MaxValue)
        })
        {
            // Port 0 lets the operating system pick a free port, which is read back from BoundPort
            // after Start.
            Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
        };

        var factory = ClientFactory.Create(BinderConfiguration.Create(null, new UniversalServiceBinder()));

        _server.Services.AddCodeFirst<IJobAgent>(_callback, factory);
        _server.Start();

        int callbackPort = _server.Ports.First().BoundPort;
        logger.LogDebug("Job {JobId} bound to port {Port}.", job.Id, callbackPort);

        job.Port = callbackPort;
        await database.GetTable<Job>().UpdateAsync(job, x => x.Port);

        // A missing setting counts as false; text that is not a boolean throws, and
        // EnsureStartedAsync then marks the process faulted.
        bool winrmPath = bool.Parse(configurationService.GetSetting(ConfigurationSetting.RemoteExecutionWinRMPath) ?? bool.FalseString);
        bool compatibleConsoleOutput = !persistent &&
                                       bool.Parse(configurationService.GetSetting(ConfigurationSetting.RemoteExecutionCompatibleConsoleOutput) ?? bool.FalseString);

        // In non-persistent mode each console output line from the child is forwarded to the
        // callback as host output with a newline; persistent mode passes no handler.
        _process = jobProcessManager.StartJob(job, environment, credential, winrmPath, compatibleConsoleOutput,
            persistent
                ? null
                : output =>
                {
                    _callback.Write(new JobWriteHost { Message = output.Message, Type = JobOutputType.Output, NewLine = true });
                });

        await AssociateJobAsync(job, callbackPort);

        // Int32.Parse throws if the setting is missing or not an integer. For example, a
        // configured 30 with a database value of 120 gives 120, a configured 30 with a database
        // value of 0 stays 30, and a configured 60 is used as is.
        int handshakeTimeout = Int32.Parse(configurationService.GetSetting(ConfigurationSetting.JobHandshakeTimeout));

        // Legacy compatibility: 30 defers to the database setting, where 0 means unset.
        if (handshakeTimeout == 30 && database.Settings.First().JobHandshakeTimeout > 0)
            handshakeTimeout = database.Settings.First().JobHandshakeTimeout;

        // One token stops both the exit wait and the delay once any of the three tasks finishes,
        // so the tasks that lost do not keep running.
        using var handshakeWaitCancellation = new CancellationTokenSource();
        Task handshakeTask = _callback.JobReady.WaitAsync();
        Task processExitTask = jobProcessManager.WaitForExitAsync(_process, handshakeWaitCancellation.Token);
        Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(handshakeTimeout), handshakeWaitCancellation.Token);
        Task completedTask = await Task.WhenAny(handshakeTask, processExitTask, timeoutTask);
        bool processExited = ReferenceEquals(completedTask, processExitTask);
        // Checking IsCompleted also counts a handshake that arrived at the same moment the exit or
        // timeout task won.
        bool handshakeReceived = handshakeTask.IsCompleted || ReferenceEquals(completedTask, handshakeTask);

        await handshakeWaitCancellation.CancelAsync();

        if (!handshakeReceived)
        {
            if (processExited || jobProcessManager.HasExited(_process))
            {
                logger.LogWarning("Job process exited before handshake was received.");
                throw new InvalidOperationException(
                    $"PowerShell process {_process.ProcessId} exited before responding to the job handshake.");
            }

            logger.LogWarning("Job process did not respond to handshake in time. Killing process in 5 seconds.");

            // Gives the process up to 5000 ms to exit by itself before killing it.
            if (!jobProcessManager.WaitForExit(_process, 5000))
                jobProcessManager.Kill(_process);

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"PowerShell did not respond in a timely fashion. PowerShell Universal is currently waiting {handshakeTimeout} seconds for PowerShell to start running the script.");
            sb.AppendLine("You can increase the timeout by setting the 'Job Handshake Timeout' setting in the Settings \\ General \\ Automation page.");
            sb.AppendLine("If you are still experiencing issues, you may need to consider increasing the resources available on your system or take advantage of the Random Delay parameter for schedules to stagger jobs.");

            throw new InvalidOperationException(sb.ToString());
        }

        // Only a handshake that set Port tells the server where the child is listening.
        if (_callback.Port is null)
            throw new InvalidOperationException("The PowerShell job process did not provide a gRPC port.");

        _channel = GrpcChannel.ForAddress(
            $"http://localhost:{_callback.Port}",
            new GrpcChannelOptions
            {
                LoggerFactory = loggerFactory,
                MaxReceiveMessageSize = Int32.MaxValue,
                MaxSendMessageSize = Int32.MaxValue,
                HttpHandler = new HttpClientHandler { UseProxy = false }
            });
        _client = _channel.CreateGrpcService<IJobServer>(factory);
        // Maps the child's process id to its client for other parts of the server.
        processManagerFactory.Register(_process.ProcessId, _client);

        // One last check catches a child that exited after the handshake but before the client was
        // set up.
        if (jobProcessManager.HasExited(_process))
        {
            _faulted = true;
            throw new InvalidOperationException("The PowerShell job process exited during startup.");
        }
    }

    /// <summary>
    /// Requires a started process and server, and updates only the Port and ProcessId columns.
    /// </summary>
    private async Task AssociateJobAsync(Job job, int callbackPort)
    {
        if (_process is null || _server is null)
            throw new InvalidOperationException("The PowerShell job process has not been started.");

        job.Port = callbackPort;
        job.ProcessId = _process.ProcessId;
        await database.GetTable<Job>().UpdateAsync(job, nameof(Job.Port), nameof(Job.ProcessId));
    }

    /// <summary>
    /// Runs only in non-persistent mode. MemoryBytes holds the mean of all samples so far; for
    /// example, samples of 100 MB and 200 MB store 150 MB. The limit is checked in whole MiB with a
    /// strict greater-than, so 524,288,000 bytes is 500 MiB and does not exceed a limit of 500. A
    /// limit of 0 turns the check off. Any error, such as the process having already exited, is
    /// logged at debug level.
    /// </summary>
    private async Task UpdateProcessInfoAsync(Job job, List<long> memoryUsage, GrpcExecutionCallback executionCallback)
    {
        try
        {
            if (this.persistent || _process is null)
                return;

            using var process = System.Diagnostics.Process.GetProcessById(_process.ProcessId);

            var privMem = process.PrivateMemorySize64;

            memoryUsage.Add(privMem);
            await database.GetTable<Job>().UpdateAsync(job.Id, x => x.MemoryBytes = memoryUsage.Sum() / memoryUsage.Count);

            var settings = database.GetTable<Settings>().First();

            if (settings.MaxJobMemory > 0 && privMem / 1024 / 1024 > settings.MaxJobMemory)
            {
                var jobError = $"Job exceeded the maximum memory allowed. The maximum memory allowed is {settings.MaxJobMemory} MBs. The job used {privMem / 1024 / 1024} MBs.";

                await database.GetTable<Job>().UpdateAsync(job.Id, x => x.Status = JobStatus.Failed);
                await database.GetTable<Job>().UpdateAsync(job.Id, x => x.StatusDescription = jobError);
                await executionCallback.WriteAsync(new JobWriteHost { Type = JobOutputType.Error, Message = jobError });
                await executionCallback.WriteErrorAsync(new JobError { Message = jobError });

                logger.LogWarning("Job {JobId} exceeded the maximum memory allowed. Killing job process.", job.Id);
                // The job is marked failed before the kill, so the failed polling that follows
                // does not erase the stored reason.
                jobProcessManager.Kill(_process);
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Error updating process information for job {JobId}.", job.Id);
        }
    }

    public void Dispose()
    {
        // Blocks the calling thread until the asynchronous teardown finishes.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Under the lock, the first call sets the flag, takes the resources and clears the fields, and
    /// any later call returns at once. Teardown happens outside the lock: the process is
    /// unregistered and killed, then the server is stopped and the channel disposed, and errors are
    /// only logged.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GrpcChannel? channel;
        ChildProcess? process;
        Server? server;

        lock (_disposeLock)
        {
            if (_disposed)
                return;

            _disposed = true;
            GC.SuppressFinalize(this);

            process = _process;
            server = _server;
            channel = _channel;

            _client = null;
            _process = null;
            _server = null;
            _channel = null;
        }

        if (process is not null)
        {
            processManagerFactory.Unregister(process.ProcessId);

            try
            {
                jobProcessManager.Kill(process);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Error killing job process {ProcessId}.", process.ProcessId);
            }
        }

        try
        {
            if (server is not null)
                await server.KillAsync().ConfigureAwait(false);

            if (channel is not null)
                await DisposeResourceAsync(channel).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Error disposing job process gRPC resources.");
        }
    }

    /// <summary>
    /// Uses async disposal when the resource supports it and falls back to Dispose otherwise.
    /// </summary>
    private static async ValueTask DisposeResourceAsync(IDisposable resource)
    {
        if (resource is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
        else
            resource.Dispose();
    }

    /// <summary>
    /// A callback server for a single persistent call; it is started in the constructor, Port holds
    /// the operating-system-assigned port, and Dispose stops the server.
    /// </summary>
    private sealed class GrpcInvocationCallback : IDisposable
    {
        private readonly Server _server;

        public GrpcInvocationCallback(IJobAgent executionCallback)
        {
            Callback = new GrpcExecutionCallback(executionCallback);
            _server = new Server(new[]
            {
                new ChannelOption("grpc.max_receive_message_length", Int32.MaxValue),
                new ChannelOption("grpc.max_send_message_length", Int32.MaxValue)
            })
            {
                Ports = { new ServerPort("localhost", 0, ServerCredentials.Insecure) }
            };

            var factory = ClientFactory.Create(BinderConfiguration.Create(null, new UniversalServiceBinder()));

            _server.Services.AddCodeFirst<IJobAgent>(Callback, factory);
            _server.Start();
            Port = _server.Ports.First().BoundPort;
        }

        public GrpcExecutionCallback Callback { get; }

        public int Port { get; }

        public void Dispose()
        {
            // Blocks until the server has been stopped.
            _server.KillAsync().Wait();
        }
    }
}
