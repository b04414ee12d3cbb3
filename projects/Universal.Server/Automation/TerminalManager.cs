using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models;
using Universal.Server.Services;
using UniversalAutomation;

namespace PowerShellUniversal.Automation;

/// <summary>
/// The command terminals (ITerminalProxy sessions, TerminalProxy): a terminal definition's
/// instance runs in the Integrated environment in process, or in a terminal host process for any
/// other environment; each administrator has one in-process admin terminal. Commands of terminals
/// that keep history are recorded. Supersedes the older TerminalManager (left out of the build, without the admin
/// terminal).
/// </summary>
public class TerminalManager : ITerminalManager
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IJobProcessManager _jobProcessManager;
    private readonly IEnvironmentService _environmentService;
    private readonly IApiUrlService _apiUrlService;
    private readonly IClient _universalClient;
    private readonly ConcurrentDictionary<long, ITerminalProxy> _terminals = new();
    private readonly ConcurrentDictionary<long, ITerminalProxy> _adminTerminals = new();

    public TerminalManager(IServiceScopeFactory scopes, IJobProcessManager jobProcessManager, IEnvironmentService environmentService, IApiUrlService apiUrlService, IClient universalClient)
    {
        _scopes = scopes;
        _jobProcessManager = jobProcessManager;
        _environmentService = environmentService;
        _apiUrlService = apiUrlService;
        _universalClient = universalClient;
    }

    private IDatabase Database(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IDatabase>();

    public async Task StartAdminTerminalAsync(Identity identity)
    {
        var proxy = new TerminalProxy(new ExecutionEnvironment(ExecutionEnvironment.Integrated), _environmentService, _apiUrlService, _universalClient);
        await proxy.StartAsync();
        if (_adminTerminals.TryRemove(identity.Id, out var old))
            old.Dispose();
        _adminTerminals[identity.Id] = proxy;
    }

    public async Task<TerminalInstance> StartAsync(Terminal terminal, Identity identity)
    {
        using var scope = _scopes.CreateScope();
        var database = Database(scope);
        var environmentName = terminal.Environment ?? database.GetTable<Settings>().FirstOrDefault()?.DefaultEnvironment ?? ExecutionEnvironment.Integrated;
        var environment = database.GetTable<ExecutionEnvironment>().FirstOrDefault(m => m.Name == environmentName) ?? new ExecutionEnvironment(ExecutionEnvironment.Integrated);
        var credential = terminal.Credential == null ? null : database.GetTable<Variable>().FirstOrDefault(m => m.Name == terminal.Credential);

        var instance = await database.GetTable<TerminalInstance>().InsertAsync(new TerminalInstance
        {
            Identity = identity,
            Terminal = terminal.Name,
            Status = TerminalStatus.Connecting,
            StartTime = DateTime.UtcNow,
            IdleTime = DateTime.UtcNow
        });

        ITerminalProxy proxy;
        if (ExecutionEnvironment.Integrated.Equals(environment.Name, StringComparison.OrdinalIgnoreCase))
        {
            proxy = new TerminalProxy(environment, _environmentService, _apiUrlService, _universalClient);
            instance.ProcessId = Environment.ProcessId;
        }
        else
        {
            // The terminal host tells its port through IClient.SetAgentInformation, which records
            // it on the instance.
            var process = _jobProcessManager.StartTerminal(environment, credential, instance.Id);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while ((instance = database.GetTable<TerminalInstance>().Get(instance.Id)).Port == 0)
            {
                if (_jobProcessManager.HasExited(process))
                    throw new InvalidOperationException("Failed to connect to terminal. Process exited.");
                if (DateTime.UtcNow > deadline)
                {
                    _jobProcessManager.Kill(process);
                    instance.Status = TerminalStatus.Terminated;
                    await database.GetTable<TerminalInstance>().UpdateAsync(instance);
                    throw new TimeoutException("Failed to connect to terminal. Timed out.");
                }
                await Task.Delay(250);
            }

            // Set after the loop, which reloads the instance, so that Stop can end the host.
            instance.ProcessId = process.ProcessId;
            proxy = new TerminalProxy(instance.Port, environment, _environmentService, _apiUrlService, _universalClient);
        }

        await proxy.StartAsync();
        _terminals[instance.Id] = proxy;
        instance.Status = TerminalStatus.Connected;
        await database.GetTable<TerminalInstance>().UpdateAsync(instance);
        return instance;
    }

    public void Stop(TerminalInstance terminalInstance)
    {
        if (_terminals.TryRemove(terminalInstance.Id, out var proxy))
        {
            proxy.Dispose();
            if (terminalInstance.ProcessId > 0 && terminalInstance.ProcessId != Environment.ProcessId)
            {
                try
                {
                    using var process = Process.GetProcessById(terminalInstance.ProcessId);
                    process.Kill(true);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        using var scope = _scopes.CreateScope();
        terminalInstance.IdleTime = DateTime.UtcNow;
        terminalInstance.Status = TerminalStatus.Terminated;
        Database(scope).GetTable<TerminalInstance>().Update(terminalInstance);
    }

    public void Idle(TerminalInstance instance)
    {
        using var scope = _scopes.CreateScope();
        instance.Status = TerminalStatus.Idle;
        instance.IdleTime = DateTime.UtcNow;
        Database(scope).GetTable<TerminalInstance>().Update(instance);
    }

    private ITerminalProxy Get(TerminalInstance instance) => _terminals.TryGetValue(instance.Id, out var proxy) ? proxy : throw new InvalidOperationException("Terminal.Terminated");

    private ITerminalProxy GetAdmin(Identity identity) => _adminTerminals.TryGetValue(identity.Id, out var proxy) ? proxy : throw new InvalidOperationException("Terminal.Terminated");

    public async Task<string> ExecuteCommandAsync(TerminalInstance instance, string command)
    {
        var proxy = Get(instance);
        using var scope = _scopes.CreateScope();
        var database = Database(scope);
        var terminal = database.GetTable<Terminal>().FirstOrDefault(m => m.Name == instance.Terminal);
        var started = DateTime.UtcNow;
        var result = await proxy.ExecuteCommandAsync(command);
        if (terminal?.KeepHistory == true)
        {
            await database.GetTable<TerminalHistory>().InsertAsync(new TerminalHistory
            {
                Timestamp = started,
                Input = command,
                Output = result,
                ExecutionTime = DateTime.UtcNow - started,
                TerminalInstance = database.GetTable<TerminalInstance>().Get(instance.Id)
            });
        }

        return result;
    }

    public Task<TerminalCompletion> CompleteCommandAsync(TerminalInstance instance, string command, int cursorPosition) => Get(instance).CompleteCommandAsync(command, cursorPosition);

    public Task<string> GetPromptAsync(TerminalInstance instance) => Get(instance).ExecuteCommandAsync("prompt", recordHistory: false);

    public Task<IEnumerable<string>> GetCommandHistoryAsync(TerminalInstance instance) => Get(instance).GetCommandHistoryAsync();

    public Task<string> ExecuteAdminTerminalCommandAsync(Identity identity, string command) => GetAdmin(identity).ExecuteCommandAsync(command);

    public Task<TerminalCompletion> CompleteAdminTerminalCommandAsync(Identity identity, string command, int cursorPosition) => GetAdmin(identity).CompleteCommandAsync(command, cursorPosition);

    public Task<string> GetAdminTerminalPromptAsync(Identity identity) => GetAdmin(identity).ExecuteCommandAsync("prompt", recordHistory: false);

    public Task<IEnumerable<string>> GetAdminTerminalCommandHistoryAsync(Identity identity) => GetAdmin(identity).GetCommandHistoryAsync();

    public Task<IEnumerable<string>> GetAdminTerminalHistoryAsync(Identity identity) => GetAdmin(identity).GetHistory();

    public Task ResetAdminTerminalAsync(Identity identity) => StartAdminTerminalAsync(identity);
}
