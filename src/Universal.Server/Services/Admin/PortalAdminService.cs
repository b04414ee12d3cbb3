/*
 * Runs server-side portal pages: opening a page creates a session that starts one PowerShell
 * worker per runtime definition, in order, after the manager reserves capacity against global and
 * per-user limits. Callers then look up the session by id and identity and invoke a declared
 * command on one instance. Each invoke must carry the next sequence number, and its inputs,
 * argument and returned values are checked against the definition's contract and size caps. A
 * background loop closes idle sessions every minute and closes all remaining sessions when the
 * host stops.
 */
using Daldevel.PowerShellUniversal.Admin;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using PowerShellUniversal;
using PowerShellUniversal.Configuration;
using Universal.Server;

namespace Universal.Server.Services.Admin
{
    static class PortalDefinitionFiles
    {
        internal static (string Xaml, string? Script) Read(
            IFileService fileService,
            string root,
            string category,
            string name,
            CancellationToken cancellationToken = default)
        {
            // The file locations come from PortalContentFiles.Paths and are turned back into
            // root-relative form, because ReadContainedText takes the root and the relative path
            // separately.
            var (xamlPath, scriptPath) = PortalContentFiles.Paths(root, category, name);

            // Both reads pass a limit of 128 * 1024 = 131072.
            var xaml = fileService.ReadContainedText(
                root,
                Path.GetRelativePath(root, xamlPath),
                128 * 1024,
                cancellationToken);
            var script = fileService.ReadContainedText(
                root,
                Path.GetRelativePath(root, scriptPath),
                128 * 1024,
                cancellationToken);

            return (xaml, script);
        }
    }

    /// <summary>
    /// One entry per worker instance; CreateAsync dereferences Script with the null-forgiving
    /// operator, so a definition used to open a page must carry a script.
    /// </summary>
    sealed record PortalRuntimeDefinition(
        long ResourceId,
        string Xaml,
        string ScriptPath,
        string? Script,
        string Fingerprint,
        PortalXamlValidation Contract,
        IReadOnlyDictionary<string, string> Parameters,
        bool IsWidget);

    sealed class PortalPageSessionManager : BackgroundService
    {
        /// <summary>
        /// Both limits count definitions (one worker each) across sessions, not sessions; for
        /// example a user holding sessions of 10 and 10 definitions who asks for 5 more reaches 25
        /// &gt; 24 and is rejected.
        /// </summary>
        const int MaximumInstances = 96;
        const int MaximumInstancesPerUser = 24;
        /// <summary>
        /// Compared against each session's LastUsed by the sweep in ExecuteAsync.
        /// </summary>
        static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Keyed by session Id and read or changed only under gate.
        /// </summary>
        readonly Dictionary<string, PageSession> sessions = new(StringComparer.Ordinal);
        readonly object gate = new();
        /// <summary>
        /// Linked into every open and invoke timeout, and cancelled when the host's stopping token
        /// fires, so in-flight worker calls are cut short on shutdown.
        /// </summary>
        readonly CancellationTokenSource shutdown = new();
        IApiUrlService apiUrl;
        IClient client;
        ILogger<PortalPageSessionManager> logger;

        internal sealed class PageSession
        {
            /// <summary>
            /// Guards closed, closeTask and additions to Instances, so TryAdd and CloseAsync cannot
            /// interleave.
            /// </summary>
            readonly object instanceGate = new();
            readonly CancellationTokenSource lifetime = new();
            /// <summary>
            /// Completed by FinishOpening; CloseCoreAsync awaits it before disposing lifetime, so
            /// the token source is not disposed while OpenAsync still has a linked source built on
            /// its token.
            /// </summary>
            readonly TaskCompletionSource opening = new(TaskCreationOptions.RunContinuationsAsynchronously);
            Task? closeTask;
            bool closed;
            /// <summary>
            /// Held as ticks in a long so Touch and LastUsed can use Interlocked without taking a
            /// lock.
            /// </summary>
            long lastUsed = DateTime.UtcNow.Ticks;

            internal string Id { get; } = Guid.NewGuid().ToString("N");

            internal List<PortalPowerShellInstance> Instances { get; } = [];

            internal PageSession(long identityId, IReadOnlyList<PortalRuntimeDefinition> definitions)
            {
                IdentityId = identityId;
                Definitions = definitions;
                Token = lifetime.Token;
            }

            internal long IdentityId { get; }

            internal IReadOnlyList<PortalRuntimeDefinition> Definitions { get; }

            internal CancellationToken Token { get; }

            internal bool IsClosed
            {
                get
                {
                    lock (instanceGate)
                    {
                        return closed;
                    }
                }
            }

            internal DateTime LastUsed => new(Interlocked.Read(in lastUsed), DateTimeKind.Utc);

            internal void Touch()
            {
                Interlocked.Exchange(ref lastUsed, DateTime.UtcNow.Ticks);
            }

            internal void FinishOpening()
            {
                opening.TrySetResult();
            }

            /// <summary>
            /// The index is the count before the add, so the first instance gets 0; after close it
            /// returns false and the caller must dispose the instance itself, because the close
            /// snapshot does not include it.
            /// </summary>
            internal bool TryAdd(PortalPowerShellInstance instance, out int index)
            {
                lock (instanceGate)
                {
                    index = Instances.Count;
                    if (closed)
                    {
                        return false;
                    }

                    Instances.Add(instance);
                    return true;
                }
            }

            /// <summary>
            /// Only the first call marks the session closed and snapshots the instances; later
            /// calls get the same task, so cleanup runs once.
            /// </summary>
            internal Task CloseAsync()
            {
                lock (instanceGate)
                {
                    if (closeTask is not null)
                    {
                        return closeTask;
                    }

                    closed = true;
                    return closeTask = CloseCoreAsync(Instances.ToArray());
                }
            }

            /// <summary>
            /// Cancels the lifetime token first so pending work stops, then disposes every instance
            /// even if some fail, gathering all errors into one AggregateException.
            /// </summary>
            async Task CloseCoreAsync(PortalPowerShellInstance[] instances)
            {
                var errors = new List<Exception>();
                try
                {
                    await lifetime.CancelAsync();
                }
                catch (Exception ex)
                {
                    errors.Add(ex);
                }

                foreach (var instance in instances)
                {
                    try
                    {
                        await instance.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex);
                    }
                }

                // Waits until OpenAsync signals it is done with the session before the token
                // source is disposed.
                await opening.Task;
                lifetime.Dispose();
                if (errors.Count > 0)
                {
                    throw new AggregateException("Unable to clean up the portal page session.", errors);
                }
            }
        }

        public PortalPageSessionManager(IApiUrlService apiUrl, IClient client, ILogger<PortalPageSessionManager> logger)
        {
            this.apiUrl = apiUrl;
            this.client = client;
            this.logger = logger;
        }

        /// <summary>
        /// Capacity is reserved under gate before any worker starts, so concurrent opens cannot
        /// together exceed the limits; the session's definitions stay counted until CloseAsync
        /// removes it.
        /// </summary>
        internal async Task<PortalPageView> OpenAsync(
            long identityId,
            string name,
            IReadOnlyList<PortalRuntimeDefinition> definitions,
            string? securityContext,
            CancellationToken cancellationToken)
        {
            var session = new PageSession(identityId, definitions);
            lock (gate)
            {
                // Example of the global check: sessions totalling 90 definitions plus a request
                // for 10 gives 100 > 96, so it throws before the session is added.
                if (sessions.Values.Sum(item => item.Definitions.Count) + definitions.Count > MaximumInstances
                    || sessions.Values.Where(item => item.IdentityId == identityId).Sum(item => item.Definitions.Count)
                        + definitions.Count > MaximumInstancesPerUser)
                {
                    throw new InvalidOperationException("The portal session limit has been reached.");
                }

                sessions.Add(session.Id, session);
            }

            try
            {
                // One 30-second budget covers creating all instances together, and it also ends on
                // caller cancellation, shutdown or session close.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token, session.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var response = new PortalPageView
                {
                    Name = name,
                    Renderer = "Avalonia",
                    SessionId = session.Id
                };

                foreach (var definition in definitions)
                {
                    var instance = await PortalPowerShellInstance.CreateAsync(
                        definition,
                        apiUrl.GetApiUrl(),
                        client.InstancePort,
                        securityContext,
                        timeout.Token);
                    // Fails when the session was closed meanwhile (by the idle sweep, shutdown or
                    // an explicit close), so the new instance is disposed here and the open is
                    // reported as cancelled.
                    if (!session.TryAdd(instance, out var instanceIndex))
                    {
                        await instance.DisposeAsync();
                        throw new OperationCanceledException(session.Token);
                    }

                    // The index from TryAdd becomes the instance id the client later passes to
                    // InvokeAsync.
                    response.Instances.Add(instance.Snapshot(instanceIndex));
                }

                return response;
            }
            catch (Exception original)
            {
                // Must come before CloseAsync: cleanup awaits the opening signal, so leaving it
                // unset here would make the close wait forever.
                session.FinishOpening();
                try
                {
                    await CloseAsync(session.Id, identityId);
                }
                catch (Exception cleanupException)
                {
                    throw new AggregateException("The portal page could not be opened or cleaned up.", original, cleanupException);
                }

                // When cleanup succeeds, the original exception propagates unchanged.
                throw;
            }
            finally
            {
                // TrySetResult makes this second completion harmless after the catch path already
                // set it.
                session.FinishOpening();
            }
        }

        /// <summary>
        /// A wrong identity or a closed session is reported exactly like a missing id, and a
        /// successful lookup refreshes the idle timer.
        /// </summary>
        internal PageSession Require(string sessionId, long identityId)
        {
            lock (gate)
            {
                if (!sessions.TryGetValue(sessionId, out var session) || session.IdentityId != identityId || session.IsClosed)
                {
                    throw new KeyNotFoundException("The portal session was not found.");
                }

                session.Touch();
                return session;
            }
        }

        internal async Task<PortalPageInstance> InvokeAsync(
            PageSession session,
            int instanceId,
            ulong sequence,
            Struct? changes,
            string command,
            Value? argument,
            string? securityContext,
            CancellationToken cancellationToken)
        {
            // Rejects ids outside 0 to Count - 1, using the positions assigned by TryAdd.
            if (instanceId < 0 || instanceId >= session.Instances.Count)
            {
                throw new ArgumentException("The portal instance was not found.");
            }

            // Each invoke gets its own 30-second limit, separate from the open budget.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token, session.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var response = await session.Instances[instanceId].InvokeAsync(
                instanceId,
                sequence,
                changes,
                command,
                argument,
                securityContext,
                timeout.Token);
            // Runs only after the worker call succeeds; Require has already touched the session on
            // lookup.
            session.Touch();
            return response;
        }

        /// <summary>
        /// An unknown id or another identity's session is ignored silently, so repeated or foreign
        /// closes are no-ops.
        /// </summary>
        internal async Task CloseAsync(string sessionId, long identityId)
        {
            PageSession session;
            Task closeTask;
            lock (gate)
            {
                if (!sessions.TryGetValue(sessionId, out session!) || session.IdentityId != identityId)
                {
                    return;
                }

                // The session stays in the dictionary while closing, so its definitions keep
                // counting toward the limits until cleanup finishes.
                closeTask = session.CloseAsync();
            }

            try
            {
                await closeTask;
            }
            finally
            {
                lock (gate)
                {
                    // Removal happens even if the close threw, and only if the entry is still this
                    // same session object.
                    if (sessions.TryGetValue(sessionId, out var current) && ReferenceEquals(current, session))
                    {
                        sessions.Remove(sessionId);
                    }
                }
            }
        }

        /// <summary>
        /// Sweeps once a minute for idle sessions and, when the loop ends for any reason, closes
        /// whatever sessions remain.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using var registration = stoppingToken.Register(() => shutdown.Cancel());
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            try
            {
                while (await timer.WaitForNextTickAsync(stoppingToken))
                {
                    PageSession[] expired;
                    lock (gate)
                    {
                        // A session last used 21 minutes ago is older than the 20-minute timeout
                        // and is closed; sessions are closed one at a time outside the lock.
                        expired = sessions.Values
                            .Where(item => item.LastUsed < DateTime.UtcNow - IdleTimeout)
                            .ToArray();
                    }

                    foreach (var session in expired)
                    {
                        await CloseBackgroundSessionAsync(session);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            finally
            {
                // Snapshot taken under the lock, because CloseAsync removes entries from the
                // dictionary while the loop runs.
                PageSession[] remaining;
                lock (gate)
                {
                    remaining = sessions.Values.ToArray();
                }

                foreach (var session in remaining)
                {
                    await CloseBackgroundSessionAsync(session);
                }
            }
        }

        /// <summary>
        /// Logs instead of throwing, so one failed cleanup does not end the sweep loop or the
        /// shutdown pass.
        /// </summary>
        async Task CloseBackgroundSessionAsync(PageSession session)
        {
            try
            {
                await CloseAsync(session.Id, session.IdentityId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to clean up portal page session {SessionId}.", session.Id);
            }
        }
    }

    /// <summary>
    /// Wraps one worker; gate lets only one invoke or dispose run at a time, values holds the last
    /// values snapshot, and sequence counts accepted invokes.
    /// </summary>
    sealed class PortalPowerShellInstance : IAsyncDisposable
    {
        readonly PortalPowerShellWorker worker;
        readonly PortalRuntimeDefinition definition;
        readonly SemaphoreSlim gate = new(1, 1);
        Struct values;
        ulong sequence;
        bool disposed;

        PortalPowerShellInstance(PortalPowerShellWorker worker, PortalRuntimeDefinition definition, Struct values)
        {
            this.worker = worker;
            this.definition = definition;
            this.values = values;
        }

        /// <summary>
        /// Starts the worker, then initializes it with the widget flag, parameters, declared
        /// commands and value names; if initialization fails, the worker is disposed before the
        /// error propagates.
        /// </summary>
        internal static async Task<PortalPowerShellInstance> CreateAsync(
            PortalRuntimeDefinition definition,
            string apiUrl,
            int integratedPort,
            string? securityContext,
            CancellationToken cancellationToken)
        {
            var worker = await PortalPowerShellWorker.CreateAsync(
                definition.Script!,
                definition.ScriptPath,
                apiUrl,
                securityContext,
                cancellationToken,
                integratedPort);
            try
            {
                var snapshot = await worker.InitializeAsync(
                    definition.IsWidget,
                    true,
                    definition.Parameters,
                    definition.Contract.Commands.ToArray(),
                    definition.Contract.Values.ToArray(),
                    cancellationToken);
                return new PortalPowerShellInstance(worker, definition, ParseValues(snapshot.ValuesJson));
            }
            catch (Exception original)
            {
                try
                {
                    await worker.DisposeAsync();
                }
                catch (Exception cleanupException)
                {
                    throw new AggregateException("The portal instance could not be initialized or cleaned up.", original, cleanupException);
                }

                throw;
            }
        }

        /// <summary>
        /// Clone gives the response its own copy of the values message.
        /// </summary>
        internal PortalPageInstance Snapshot(int id) => new()
        {
            Id = id,
            Xaml = definition.Xaml,
            Sequence = sequence,
            Values = values.Clone()
        };

        /// <summary>
        /// All checks (disposed, sequence, size, writable inputs, declared command, argument) run
        /// before sequence advances, so a rejected request leaves the instance unchanged.
        /// </summary>
        internal async Task<PortalPageInstance> InvokeAsync(int id, ulong requestedSequence, Struct? changes, string command, Value? argument, string? securityContext, CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A new instance starts at 0, so the first invoke must send 1, the next 2, and so
                // on.
                if (requestedSequence != sequence + 1)
                {
                    throw new InvalidOperationException("The portal response is stale; reopen the page.");
                }
                // CalculateSize is the serialized protobuf size; when changes is null the lifted
                // comparison is false and the check is skipped.
                if (changes?.CalculateSize() > 128 * 1024)
                {
                    throw new ArgumentException("Portal input exceeds the supported size.");
                }

                // Because keys ignore case, two fields that differ only in case make Add throw.
                var inputs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                if (changes is not null)
                {
                    foreach (var (name, value) in changes.Fields)
                    {
                        if (!definition.Contract.Inputs.TryGetValue(name, out var type))
                        {
                            throw new ArgumentException($"Portal input '{name}' is not writable.");
                        }
                        inputs.Add(name, PortalRuntimeValues.ReadInput(value, type));
                    }
                }
                if (!definition.Contract.Commands.Contains(command))
                {
                    throw new ArgumentException("The portal command is not declared by this instance.");
                }
                var parsedArgument = PortalRuntimeValues.ReadArgument(argument);

                // Advanced before the worker call, so if the worker throws, the counter still
                // moves on while values keeps the previous snapshot.
                sequence++;
                // The flag tells the worker whether an argument was sent at all, since
                // parsedArgument is null both for a missing argument and for an explicit null
                // value.
                var json = await worker.InvokeAsync(
                    inputs,
                    command,
                    argument is not null,
                    parsedArgument,
                    securityContext,
                    definition.Contract.Values.ToArray(),
                    cancellationToken);
                values = ParseValues(json);
                return Snapshot(id);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Parses the worker's JSON into a protobuf Struct, which needs a top-level JSON object,
        /// and caps its serialized size at 131072 bytes; parse errors are rethrown as
        /// InvalidOperationException.
        /// </summary>
        static Struct ParseValues(string json)
        {
            try
            {
                var parsed = JsonParser.Default.Parse<Struct>(json);
                if (parsed.CalculateSize() > 128 * 1024)
                {
                    throw new InvalidOperationException("Portal values exceed the supported size.");
                }
                return parsed;
            }
            catch (Google.Protobuf.InvalidProtocolBufferException ex)
            {
                throw new InvalidOperationException("The portal worker returned invalid values.", ex);
            }
        }

        /// <summary>
        /// Waits on gate without a cancellation token, so an invoke already in progress finishes
        /// first; later calls return without disposing the worker again.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await gate.WaitAsync();
            try
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                await worker.DisposeAsync();
            }
            finally
            {
                gate.Release();
            }
        }
    }

    static class PortalRuntimeValues
    {
        /// <summary>
        /// Null is accepted for every type; numbers must be finite, so NaN and infinity are
        /// rejected; strings are capped at 16384 characters; Choice accepts a string, number or
        /// bool. Anything else throws, for example a Boolean input sent the string "true".
        /// </summary>
        internal static object? ReadInput(Value value, PortalXamlInputType type) => (type, value.KindCase) switch
        {
            (_, Value.KindOneofCase.NullValue) => null,
            (PortalXamlInputType.Boolean, Value.KindOneofCase.BoolValue) => value.BoolValue,
            (PortalXamlInputType.Number, Value.KindOneofCase.NumberValue) when double.IsFinite(value.NumberValue) =>
                value.NumberValue,
            (PortalXamlInputType.Text, Value.KindOneofCase.StringValue) when value.StringValue.Length <= 16 * 1024 =>
                value.StringValue,
            (PortalXamlInputType.Choice, Value.KindOneofCase.StringValue)
                when value.StringValue.Length <= 16 * 1024 => value.StringValue,
            (PortalXamlInputType.Choice, Value.KindOneofCase.NumberValue)
                when double.IsFinite(value.NumberValue) => value.NumberValue,
            (PortalXamlInputType.Choice, Value.KindOneofCase.BoolValue) => value.BoolValue,
            _ => throw new ArgumentException("The portal input value has an unsupported type or size.")
        };

        /// <summary>
        /// An argument follows the Choice rules, so it may be a string, finite number, bool or
        /// null.
        /// </summary>
        internal static object? ReadArgument(Value? value) =>
            value is null ? null : ReadInput(value, PortalXamlInputType.Choice);
    }
}
