/*
 * Starts, tracks, runs commands in and stops terminals. StartAsync records a TerminalInstance in
 * the database. It then either hosts the terminal in-process or launches a separate process and
 * waits for it to report a port, and wraps the result in a TerminalProxy kept in an in-memory map
 * keyed by instance Id. ExecuteCommandAsync and Stop look up that map, so they only act on proxies
 * started through this manager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation;

namespace PowerShellUniversal.Services.Terminals
{
    public class TerminalManager : ITerminalManager
    {
        private IDatabase _database;
        private IJobProcessManager _jobProcessManager;
        private Universal.Server.Services.IEnvironmentService _environmentService;
        private IClient _universalClient;

        /// <summary>
        /// Because the map is concurrent, overlapping calls can use TryAdd, TryRemove and
        /// TryGetValue without extra locking.
        /// </summary>
        private readonly ConcurrentDictionary<long, TerminalProxy> _terminals;

        public TerminalManager(IDatabase database, IJobProcessManager jobProcessManager, Universal.Server.Services.IEnvironmentService environmentService, IClient universalClient)
        {
            _database = database;
            _jobProcessManager = jobProcessManager;
            _environmentService = environmentService;
            _universalClient = universalClient;
            _terminals = new ConcurrentDictionary<long, TerminalProxy>();
        }

        public async Task<TerminalInstance> StartAsync(Terminal terminal, Identity identity)
        {
            // The environment falls back in order: the terminal's own, then the default named in
            // the first settings row, then "integrated". If none exists, env stays null and the
            // in-process path is taken.
            var env = _database.ExecutionEnvironments.Where(m => m.Name == terminal.Environment).FirstOrDefault();
            if (env == null)
                env = _database.ExecutionEnvironments.Where(m => m.Name == _database.Settings.First().DefaultEnvironment).FirstOrDefault();
            if (env == null)
                env = _database.ExecutionEnvironments.Where(m => m.Name == "integrated").FirstOrDefault();

            // This is the variable named by the terminal's Credential, or null when there is none.
            // It is passed to StartTerminal unchanged.
            var credential = _database.Variables.Where(m => m.Name == terminal.Credential).FirstOrDefault();

            var instance = new TerminalInstance
            {
                Identity = identity,
                Terminal = terminal.Name,
                Status = TerminalStatus.Starting,
                StartTime = DateTime.UtcNow
            };
            // The row is inserted before either path because instance.Id becomes the proxy key and
            // is also passed to StartTerminal.
            await _database.TerminalInstances.InsertAsync(instance);

            if (env == null || env.Name.Equals("integrated", StringComparison.OrdinalIgnoreCase))
            {
                var proxy = new TerminalProxy(env, _environmentService, _universalClient);
                await proxy.StartAsync();
                _terminals.TryAdd(instance.Id, proxy);
                return instance;
            }
            else
            {
                var job = _jobProcessManager.StartTerminal(env, credential, instance.Id);

                instance.ProcessId = job.ProcessId;
                await _database.UpdateAsync(instance);

                // Polls the row up to 20 times, one second apart, until Port is non-zero. If the
                // process exits early, the method throws. i reaches 20 only when no read found a
                // port, which takes about 20 seconds.
                int i;
                for (i = 0; i < 20; i++)
                {
                    // Rereading replaces the local instance, so the returned object carries the
                    // Port that was stored.
                    instance = _database.TerminalInstances.Where(m => m.Id == instance.Id).First();
                    if (instance.Port != 0)
                        break;

                    System.Threading.Thread.Sleep(1000);

                    if (job.HasExited)
                        throw new Exception("Failed to connect to terminal. Process exited.");
                }

                if (i == 20)
                {
                    // On timeout, the process is killed and the row is marked Stopped before the
                    // method throws.
                    _jobProcessManager.Kill(job);
                    instance.Status = TerminalStatus.Stopped;
                    await _database.UpdateAsync(instance);
                    throw new Exception("Failed to connect to terminal. Timed out.");
                }

                var proxy = new TerminalProxy(instance.Port, env, _environmentService);
                await proxy.StartAsync();
                _terminals.TryAdd(instance.Id, proxy);

                return instance;
            }
        }

        public void Stop(TerminalInstance terminalInstance)
        {
            if (_terminals.TryRemove(terminalInstance.Id, out var proxy))
            {
                // Only a positive ProcessId means a separate process. Integrated terminals just
                // have their proxy disposed.
                if (terminalInstance.ProcessId > 0)
                {
                    // ArgumentException (no process with that id) and InvalidOperationException
                    // (process already gone) are swallowed, so an ended process does not block
                    // disposing the proxy.
                    try
                    {
                        using (var process = Process.GetProcessById(terminalInstance.ProcessId))
                        {
                            if (!process.HasExited)
                                process.Kill();
                        }
                    }
                    catch (ArgumentException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }

                proxy.Dispose();
            }

            // The row is marked Stopped even when this manager holds no proxy for it.
            terminalInstance.IdleTime = DateTime.UtcNow;
            terminalInstance.Status = TerminalStatus.Stopped;
            _database.TerminalInstances.Update(terminalInstance);
        }

        public void Idle(TerminalInstance instance)
        {
            instance.Status = TerminalStatus.Active;
            instance.IdleTime = DateTime.UtcNow;
            _database.TerminalInstances.Update(instance);
        }

        public async Task<string> ExecuteCommandAsync(TerminalInstance instance, string command)
        {
            // An instance with no proxy here, such as a stopped one, yields an empty string rather
            // than an error.
            if (!_terminals.TryGetValue(instance.Id, out var proxy))
            {
                return string.Empty;
            }

            var terminal = _database.Terminals.Where(m => m.Name == instance.Terminal).First();
            TerminalHistory history = null;

            // The history timestamp is taken before the command runs, so ExecutionTime covers only
            // the proxy call. If the call throws, no history row is written.
            if (terminal.KeepHistory)
            {
                var dbInstance = _database.TerminalInstances.Get(instance.Id);
                history = new TerminalHistory
                {
                    Timestamp = DateTime.UtcNow,
                    Input = command,
                    TerminalInstance = dbInstance
                };
            }

            var result = await proxy.ExecuteCommandAsync(command);

            if (history != null)
            {
                history.ExecutionTime = DateTime.UtcNow - history.Timestamp;
                history.Output = result;
                await _database.TerminalHistories.InsertAsync(history);
            }

            return result;
        }
    }
}
