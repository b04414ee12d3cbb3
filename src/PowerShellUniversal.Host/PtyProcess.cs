/*
 * Runs an interactive PowerShell child inside a pseudo console and lets callers read its output,
 * write input, resize it and close it. StartAsync opens a named-pipe server guarded by a random
 * secret before spawning the shell with a filtered environment. PtyBootstrap is the client side of
 * that pipe: it sends the secret, receives the configuration and reports "ready", which completes
 * Ready. A background pump copies output into a bounded queue that ReadAsync drains. The
 * connection is disposed once the process exits, the output stream ends or the caller disposes.
 * When a debugger delegate is given, the same pipe then carries debugger requests and replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Porta.Pty;

namespace PowerShellUniversal.Host
{
    /// <summary>PowerShell-wrapped ConPTY/PTYProcess implementation.</summary>
    public sealed class PtyProcess : IDisposable
    {
        readonly Porta.Pty.IPtyConnection _connection;
        readonly CancellationTokenSource _lifetime;
        readonly Task _bootstrap;
        /// <summary>
        /// Completed by the bootstrap handshake: result on "ready", exception on a bad secret or
        /// reply, cancelled on timeout or disposal.
        /// </summary>
        readonly TaskCompletionSource<bool> _ready;
        readonly Task _outputPump;
        readonly Task _exitCleanup;
        readonly SemaphoreSlim _writes = new(1, 1);
        /// <summary>
        /// Raw output chunks waiting for ReadAsync; guarded by _outputLock.
        /// </summary>
        readonly Queue<byte[]> _output = new();
        readonly object _outputLock = new();
        /// <summary>
        /// Holds one permit per queued chunk, plus one extra released when output ends, so a reader
        /// waking on an empty queue knows the stream is finished.
        /// </summary>
        readonly SemaphoreSlim _available = new(0);
        /// <summary>
        /// Caps unread output at 128 chunks; the pump waits here, which stops it reading the pseudo
        /// console until a reader catches up.
        /// </summary>
        readonly SemaphoreSlim _outputSlots = new(128, 128);
        /// <summary>
        /// Cancelled by Dispose to release a pump blocked on _outputSlots.
        /// </summary>
        readonly CancellationTokenSource _discardOutputCancellation = new();
        /// <summary>
        /// Completed by process exit, end of output or disposal; any of these makes
        /// CloseOnExitAsync dispose the connection.
        /// </summary>
        readonly TaskCompletionSource<bool> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        IOException? _outputFailure;
        bool _outputEnded;
        /// <summary>
        /// Set to 1 by Dispose; the pump then drops output instead of queueing it.
        /// </summary>
        int _discardOutput;
        /// <summary>
        /// Set once to 1 by DisposeConnection; guards against running disposal twice.
        /// </summary>
        int _disposed;

        /// <summary>
        /// The exit handler is attached before the WaitForExit(0) check, so a process that exited
        /// before the subscription still completes _exited.
        /// </summary>
        PtyProcess(Porta.Pty.IPtyConnection connection, CancellationTokenSource lifetime, Task bootstrap, TaskCompletionSource<bool> ready)
        {
            _connection = connection;
            _lifetime = lifetime;
            _bootstrap = bootstrap;
            _ready = ready;
            _connection.ProcessExited += OnProcessExited;
            _outputPump = PumpOutputAsync();
            _exitCleanup = CloseOnExitAsync();
            if (_connection.WaitForExit(0))
                _exited.TrySetResult(true);
        }

        /// <summary>The operating-system process identifier.</summary>
        public int ProcessId => _connection.Pid;

        /// <summary>Whether the process has exited.</summary>
        public bool HasExited
        {
            get
            {
                // A disposed connection can no longer be queried, so after disposal the process is
                // reported as exited.
                if (Volatile.Read(ref _disposed) != 0)
                    return true;
                try
                {
                    return _connection.WaitForExit(0);
                }
                catch (ObjectDisposedException) when (Volatile.Read(ref _disposed) != 0)
                {
                    return true;
                }
            }
        }

        /// <summary>Completes when the user's shell is running. Faults if startup fails.</summary>
        public Task Ready => _ready.Task;

        /// <summary>Creates a session that spawns and owns an installation-selected runspace.</summary>
        public static async Task<PtyProcess> StartAsync(PtyHostStart options, Func<string, bool, CancellationToken, Task<PtyDebugReply>>? debugger, CancellationToken cancellationToken)
        {
            // Both paths must be absolute and must exist, or startup fails before anything is
            // spawned.
            if (!Path.IsPathRooted(options.Executable) || !File.Exists(options.Executable))
                throw new FileNotFoundException("The interactive PowerShell executable was not found.", options.Executable);
            if (!Path.IsPathRooted(options.BootstrapScript) || !File.Exists(options.BootstrapScript))
                throw new FileNotFoundException("The terminal bootstrap script was not found.", options.BootstrapScript);

            // Each session gets a unique pipe name and a 32-byte random secret, sent as a
            // 44-character Base64 string.
            var pipeName = "PSU-Pty-" + Guid.NewGuid().ToString("N");
            var secretBytes = new byte[32];
            string secret;
            using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
                random.GetBytes(secretBytes);
            secret = Convert.ToBase64String(secretBytes);
            var lifetime = new CancellationTokenSource();
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The pipe server starts before the spawn so the pipe already exists when the child
            // tries to connect.
            var bootstrap = ServeBootstrapAsync(pipeName, secret, options, debugger, ready, lifetime.Token);
            Porta.Pty.IPtyConnection connection;
            try
            {
                var arguments = new List<string>(options.ArgumentPrefix);
                arguments.AddRange(new[] { "-NoLogo", "-NoProfile" });
                // -NoExit keeps the shell open after the bootstrap script and is added only when
                // there is no debugger delegate.
                if (debugger == null)arguments.Add("-NoExit");
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    arguments.AddRange(new[] { "-ExecutionPolicy", "Bypass" });
                arguments.AddRange(new[] { "-File", options.BootstrapScript, "-BootstrapPipe", pipeName });
                var childEnvironment = ChildEnvironment();
                // The secret reaches the child through its environment rather than its command
                // line.
                childEnvironment["PSU_PTY_BOOTSTRAP_SECRET"] = secret;
                childEnvironment["TERM"] = "xterm-256color";
                childEnvironment["COLORTERM"] = "truecolor";
                childEnvironment["PSModulePath"] = ModulePath(options.Configuration);
                connection = await PtyProvider.SpawnAsync(new PtyOptions
                {
                    App = options.Executable,
                    CommandLine = arguments.ToArray(),
                    // Without a file root the shell starts where the server runs.
                    Cwd = string.IsNullOrEmpty(options.WorkingDirectory) ? Environment.CurrentDirectory : options.WorkingDirectory,
                    Cols = options.Columns,
                    Rows = options.Rows,
                    Name = "xterm-256color",
                    Environment = childEnvironment
                }, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // If the spawn fails, cancelling the lifetime tears down the pipe wait, and the
                // expected cancellation is swallowed so the spawn exception is rethrown.
                lifetime.Cancel();
                try { await bootstrap.ConfigureAwait(false); }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                throw;
            }
            return new PtyProcess(connection, lifetime, bootstrap, ready);
        }

        /// <summary>
        /// Every inherited variable name appears in the result, but only allow-listed names keep
        /// their value; any other name, such as FOO, maps to an empty string.
        /// </summary>
        static Dictionary<string, string> ChildEnvironment()
        {
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "PATH", "PATHEXT", "SystemRoot", "WINDIR", "ComSpec", "TEMP", "TMP", "TMPDIR", "HOME", "USERPROFILE", "HOMEDRIVE", "HOMEPATH", "USERNAME", "USER", "LOGNAME", "LANG", "LC_ALL", "LC_CTYPE", "SHELL", "ProgramFiles", "ProgramFiles(x86)", "ProgramW6432", "ProgramData", "APPDATA", "LOCALAPPDATA" };
            var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                if (entry.Key is string key)environment[key] = allowed.Contains(key) ? entry.Value?.ToString() ?? "" : "";
            }
            return environment;
        }

        /// <summary>
        /// Builds the child's module path with the server's Modules folder first, then this
        /// process's entries, then configured ones, keeping the first case-insensitive occurrence;
        /// with PSModulePath "A;B", configured ["B","C"] and ServerPath S on Windows, the result is
        /// "S\Modules;A;B;C".
        /// </summary>
        static string ModulePath(EnvironmentConfig configuration)
        {
            var modules = (Environment.GetEnvironmentVariable("PSModulePath") ?? "")
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            if (configuration.Environment?.PSModulePath != null)
                modules.AddRange(configuration.Environment.PSModulePath);
            if (!string.IsNullOrWhiteSpace(configuration.ServerPath))
                modules.Insert(0, Path.Combine(configuration.ServerPath!, "Modules"));
            return string.Join(Path.PathSeparator.ToString(), modules.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Serves the host side of the handshake: it reads the secret line, sends the configuration
        /// as one JSON line, then expects "ready". If a debugger is given, it keeps answering
        /// debugger requests over the same pipe.
        /// </summary>
        static async Task ServeBootstrapAsync(string name, string secret, PtyHostStart options, Func<string, bool, CancellationToken, Task<PtyDebugReply>>? debugger, TaskCompletionSource<bool> ready, CancellationToken cancellationToken)
        {
            using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Startup has 30 seconds; on timeout or lifetime cancellation the registrations below
            // dispose the pipe and cancel Ready.
            startup.CancelAfter(TimeSpan.FromSeconds(30));
            using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // ReadLineAsync takes no token, so disposing the pipe is what unblocks a pending read.
            using var cancellation = startup.Token.Register(pipe.Dispose);
            using var readyCancellation = startup.Token.Register(() => ready.TrySetCanceled());
            await pipe.WaitForConnectionAsync(startup.Token).ConfigureAwait(false);
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            // A closed pipe yields null, which also fails this ordinal comparison.
            if (!string.Equals(await reader.ReadLineAsync().ConfigureAwait(false), secret, StringComparison.Ordinal))
            {
                var failure = new UnauthorizedAccessException("Terminal bootstrap authentication failed.");
                ready.TrySetException(failure);
                throw failure;
            }
            await writer.WriteLineAsync(JsonConvert.SerializeObject(new PtyBootstrapConfiguration
            {
                Environment = options.Configuration,
                SecurityContext = options.SecurityContext,
                Debugger = debugger != null
            })).ConfigureAwait(false);
            if (await reader.ReadLineAsync().ConfigureAwait(false) != "ready")
            {
                var failure = new InvalidDataException("Terminal bootstrap did not finish.");
                ready.TrySetException(failure);
                throw failure;
            }
            ready.TrySetResult(true);
            // Once ready, the 30-second timer no longer disposes the pipe; only the lifetime token
            // does, through the registration below.
            cancellation.Dispose();
            startup.CancelAfter(Timeout.Infinite);
            using var shutdown = cancellationToken.Register(pipe.Dispose);
            // Without a debugger, returning here disposes the pipe.
            if (debugger == null)return;
            // Each request is one JSON line answered by one JSON reply line; the loop ends at end
            // of stream, on cancellation or when a reply is marked finished.
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line == null)return;
                var request = JsonConvert.DeserializeObject<PtyDebugRequest>(line) ?? throw new InvalidDataException("Invalid debugger console request.");
                var reply = await debugger(request.Command, request.Prompt, cancellationToken).ConfigureAwait(false);
                await writer.WriteLineAsync(JsonConvert.SerializeObject(reply)).ConfigureAwait(false);
                if (reply.Finished)return;
            }
        }

        /// <summary>Reads the next output chunk.</summary>
        public async Task<byte[]> ReadAsync(CancellationToken cancellationToken)
        {
            // A failed handshake surfaces its exception to the reader instead of leaving it
            // waiting for output.
            if (_bootstrap.IsFaulted)await _bootstrap.ConfigureAwait(false);
            while (true)
            {
                // Each permit is either a queued chunk or the end-of-output signal.
                await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
                lock (_outputLock)
                {
                    if (_output.Count > 0)
                    {
                        var result = _output.Dequeue();
                        _outputSlots.Release();
                        // A single chunk is returned as is. Otherwise further chunks are merged up
                        // to 64 KiB, each taking its own permit through Wait(0) so the counts stay
                        // equal. Three queued 8192-byte chunks come back as one 24576-byte array.
                        if (_output.Count == 0)return result;
                        using var combined = new MemoryStream();
                        combined.Write(result, 0, result.Length);
                        while (_output.Count > 0 && combined.Length + _output.Peek().Length <= 65536 && _available.Wait(0))
                        {
                            var part = _output.Dequeue();
                            _outputSlots.Release();
                            combined.Write(part, 0, part.Length);
                        }
                        return combined.ToArray();
                    }
                    // A permit with an empty queue is the end signal: a pump failure is rethrown,
                    // otherwise an empty array means the output is closed.
                    if (_outputFailure != null)throw _outputFailure;
                    if (_outputEnded)return Array.Empty<byte>();
                }
            }
        }

        async Task PumpOutputAsync()
        {
            try
            {
                while (true)
                {
                    // A new buffer is needed each time because the array itself is queued.
                    var buffer = new byte[8192];
                    var read = await _connection.ReaderStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // A zero-byte read means the pseudo console's output has ended.
                    if (read == 0)break;
                    if (Volatile.Read(ref _discardOutput) != 0)continue;
                    Array.Resize(ref buffer, read);
                    try
                    {
                        // Blocks while 128 chunks are unread; Dispose cancels this wait so the
                        // pump can keep draining and discarding.
                        await _outputSlots.WaitAsync(_discardOutputCancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (_discardOutputCancellation.IsCancellationRequested)
                    {
                        continue;
                    }
                    lock (_outputLock)
                    {
                        // Dispose can set the flag between the wait and the lock, so it is checked
                        // again and the slot returned.
                        if (Volatile.Read(ref _discardOutput) != 0)
                        {
                            _outputSlots.Release();
                            continue;
                        }
                        _output.Enqueue(buffer);
                        _available.Release();
                    }
                }
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref _disposed) != 0) { }
            catch (IOException) when (Volatile.Read(ref _disposed) != 0) { }
            catch (IOException exception)
            {
                lock (_outputLock)_outputFailure = exception;
            }
            finally
            {
                // The end marker and its extra permit wake a waiting reader, and completing
                // _exited starts connection disposal.
                lock (_outputLock)_outputEnded = true;
                _available.Release();
                _exited.TrySetResult(true);
            }
        }

        void OnProcessExited(object? sender, EventArgs args) => _exited.TrySetResult(true);

        /// <summary>
        /// Disposes the connection once the process exits, output ends or disposal starts.
        /// </summary>
        async Task CloseOnExitAsync()
        {
            await _exited.Task.ConfigureAwait(false);
            DisposeConnection();
        }

        /// <summary>Writes input to the process.</summary>
        public async Task WriteAsync(byte[] data, CancellationToken cancellationToken)
        {
            // Writes are serialised so bytes from concurrent calls are not interleaved, and each
            // write is flushed at once.
            await _writes.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _connection.WriterStream.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
                await _connection.WriterStream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _writes.Release();
            }
        }

        /// <summary>Resizes the pseudo console.</summary>
        public void Resize(int columns, int rows) => _connection.Resize(columns, rows);

        /// <summary>Terminates the child process if needed and waits for bounded output cleanup.</summary>
        public async Task CloseAsync()
        {
            // Disposing first kills the process and ends the output stream, so the awaited tasks
            // below can finish.
            Dispose();
            await _outputPump.ConfigureAwait(false);
            await _exitCleanup.ConfigureAwait(false);
            try
            {
                await _bootstrap.ConfigureAwait(false);
            }
            // The bootstrap waits on a named pipe. Closing must not leave this gRPC request waiting forever after its bootstrap process has exited.
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (ObjectDisposedException) when (_lifetime.IsCancellationRequested) { }
            catch (IOException) when (_lifetime.IsCancellationRequested) { }
        }

        /// <summary>Synchronously releases pseudo-console resources.</summary>
        public void Dispose()
        {
            // The discard flag is set before the cancellation so the pump drops anything still
            // arriving.
            Interlocked.Exchange(ref _discardOutput, 1);
            _discardOutputCancellation.Cancel();
            DisposeConnection();
        }

        void DisposeConnection()
        {
            // The atomic exchange lets Dispose and CloseOnExitAsync both call this while only the
            // first does the work.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)return;
            _connection.ProcessExited -= OnProcessExited;
            // Cancels Ready if the handshake never finished and stops the bootstrap through the
            // lifetime token.
            _ready.TrySetCanceled();
            _exited.TrySetResult(true);
            _lifetime.Cancel();
            try
            {
                // The process is killed only if still running. An InvalidOperationException is
                // ignored only if the process has exited by then, and the connection is disposed
                // in every case.
                if (!_connection.WaitForExit(0))
                    _connection.Kill();
            }
            catch (InvalidOperationException) when (_connection.WaitForExit(0)) { }
            finally
            {
                _connection.Dispose();
            }
        }
    }

    /// <summary>Configuration sent to the user's bootstrap process.</summary>
    public sealed class PtyBootstrapConfiguration
    {
        public EnvironmentConfig Environment { get; set; } = new();
        public string SecurityContext { get; set; } = "";
        public bool Debugger { get; set; }
    }

    /// <summary>
    /// One debugger console request, sent as a single JSON line.
    /// </summary>
    sealed class PtyDebugRequest
    {
        public string Command { get; set; } = "";
        public bool Prompt { get; set; }
    }

    /// <summary>Runs inside the selected user while the wrapping interactive PowerShell owns ConPTY/PTYProcess.</summary>
    public sealed class PtyBootstrap : IDisposable
    {
        readonly NamedPipeClientStream _pipe;
        readonly StreamReader _reader;
        readonly StreamWriter _writer;

        /// <summary>Connects back to the host.</summary>
        public PtyBootstrap(string pipeName)
        {
            // The 30-second connect timeout matches the host's startup window.
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
            _pipe.Connect(30000);
            try
            {
                _reader = new StreamReader(_pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                _writer = new StreamWriter(_pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
                var secret = Environment.GetEnvironmentVariable("PSU_PTY_BOOTSTRAP_SECRET")
                    ?? throw new InvalidOperationException("Terminal bootstrap credentials are missing.");
                // The secret is removed from this process's environment after it is read, so
                // processes started later from it do not inherit it.
                Environment.SetEnvironmentVariable("PSU_PTY_BOOTSTRAP_SECRET", null);
                // Establish that the server is the host process before receiving runspace configuration.
                _writer.WriteLine(secret);
                Configuration = JsonConvert.DeserializeObject<PtyBootstrapConfiguration>(_reader.ReadLine() ?? throw new EndOfStreamException("Terminal bootstrap closed.")) ?? throw new InvalidDataException("Invalid terminal bootstrap.");
            }
            catch
            {
                // The reader or writer may not exist yet if the failure came earlier, hence the
                // null checks.
                _reader?.Dispose();
                _writer?.Dispose();
                _pipe.Dispose();
                throw;
            }
        }

        /// <summary>Configuration supplied by the host.</summary>
        public PtyBootstrapConfiguration Configuration { get; }

        /// <summary>Reports that the installed terminal console has been created.</summary>
        public void Ready() => _writer.WriteLine("ready");

        /// <summary>Sends one debugger console command to the host and returns its reply.</summary>
        public PtyDebugReply Debug(string command, bool prompt)
        {
            // Blocking request and reply over the pipe; it depends on the host loop answering each
            // line with exactly one JSON line.
            _writer.WriteLine(JsonConvert.SerializeObject(new PtyDebugRequest { Command = command, Prompt = prompt }));
            return JsonConvert.DeserializeObject<PtyDebugReply>(_reader.ReadLine() ?? throw new EndOfStreamException("Debugger connection closed.")) ?? throw new InvalidDataException("Invalid debugger response.");
        }

        /// <summary>Releases the host connection.</summary>
        public void Dispose()
        {
            _reader.Dispose();
            _writer.Dispose();
            _pipe.Dispose();
        }
    }

}
