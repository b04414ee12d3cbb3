using System.Collections.Concurrent;
using System.Diagnostics;
using System.Management.Automation;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UniversalAutomation;

namespace PowerShellUniversal.Automation;

/// <summary>
/// Starts and watches the server's child processes: the host program
/// (Hosts/7.5/PowerShellUniversal.Host beside the server) in its job, API, app, security,
/// terminal, module-discovery and test modes, with the ports it calls back on, the server's
/// process id to watch, and the port of the server's integrated gRPC host (IClient.InstancePort);
/// and minimal jobs, which run the script straight in the environment's PowerShell. Run As (a
/// credential) starts the process as that user through ProcessHelper, on Windows only.
/// </summary>
public class JobProcessManager : IJobProcessManager
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IServiceProvider _serviceProvider;
    private readonly IProcessManagerFactory _processManagerFactory;
    private readonly ILogger<JobProcessManager> _logger;
    private readonly ConcurrentDictionary<int, Process> _processes = new();

    public JobProcessManager(IServiceScopeFactory scopes, IServiceProvider serviceProvider, IProcessManagerFactory processManagerFactory, ILogger<JobProcessManager> logger)
    {
        _scopes = scopes;
        _serviceProvider = serviceProvider;
        _processManagerFactory = processManagerFactory;
        _logger = logger;
    }

    public static string ServerPath => AppContext.BaseDirectory;

    public static string HostPath => Path.Combine(ServerPath, "Hosts", "7.5", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "PowerShellUniversal.Host.exe" : "PowerShellUniversal.Host");

    private int ClientPort => _serviceProvider.GetRequiredService<IClient>().InstancePort;

    private static int ServerProcessId => Environment.ProcessId;

    public async Task AddServerProcessAsync()
    {
        using var process = Process.GetCurrentProcess();
        await AddAsync(new ChildProcess
        {
            ProcessId = process.Id,
            ProcessName = process.ProcessName,
            ProcessArgs = Environment.CommandLine,
            ProcessUser = Environment.UserName,
            Type = ProcessType.Server,
            StartTime = DateTime.UtcNow
        });
    }

    public ChildProcess StartJob(Job job, ExecutionEnvironment environment, Variable credential, bool debug, bool continueJobOnServerStop, Action<JobWriteHost> output = null)
    {
        // A job that goes on when the server stops is not told to watch the server's process.
        var parent = continueJobOnServerStop ? 0 : ServerProcessId;
        var arguments = $"--job --port {job.Port} --parentProcess {parent} --clientPort {ClientPort}" + (debug ? " --debugger" : string.Empty);
        return Start(HostPath, arguments, ProcessType.Job, environment, credential, null, output == null ? null : line => output(new JobWriteHost { Message = line, Type = JobOutputType.Output, NewLine = true }), $"Job {job.Id}");
    }

    public ChildProcess StartMinimalJob(Job job, ExecutionEnvironment environment, Variable credential, Action<JobWriteHost> onAgentOutput, Dictionary<string, string> environmentVariables)
    {
        using var scope = _scopes.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var repository = scope.ServiceProvider.GetRequiredService<IConfigurationService>().RepositoryDirectory;
        var executable = GetPowerShellPath(environment);
        var arguments = new List<string> { "-NoLogo", "-NoProfile", "-NonInteractive", "-File", Path.Combine(repository, job.ScriptFullPath) };
        foreach (var parameter in database.GetTable<JobParameter>().Where(m => m.Job.Id == job.Id).ToArray())
        {
            arguments.Add("-" + parameter.Name);
            arguments.Add(parameter.Value?.StartsWith("<") == true ? PSSerializer.Deserialize(parameter.Value)?.ToString() : parameter.Value);
        }

        var processStartInfo = new ProcessStartInfo(executable, arguments);
        return Start(processStartInfo, ProcessType.Job, environment, credential, environmentVariables,
            line => onAgentOutput?.Invoke(new JobWriteHost { Message = line, Type = JobOutputType.Output, NewLine = true }), $"Job {job.Id}");
    }

    public ChildProcess StartSecurityProxy(int port, ExecutionEnvironment environment)
    {
        return Start(HostPath, $"--security --port {port} --parentProcess {ServerProcessId} --clientPort {ClientPort}", ProcessType.Security, environment, null, null, null, "Security");
    }

    public ChildProcess StartApiProxy(int port, ExecutionEnvironment environment, Variable credential)
    {
        return Start(HostPath, $"--api --port {port} --parentProcess {ServerProcessId} --clientPort {ClientPort}", ProcessType.Api, environment, credential, null, null, "API");
    }

    public ChildProcess StartDashboard(int port, ExecutionEnvironment environment, Variable credential)
    {
        return Start(HostPath, $"--dashboard --port {port} --parentProcess {ServerProcessId} --clientPort {ClientPort}", ProcessType.Dashboard, environment, credential, null, null, "App");
    }

    /// <summary>
    /// The terminal host takes the instance id as its port and reports its own port through
    /// IClient.SetAgentInformation.
    /// </summary>
    public ChildProcess StartTerminal(ExecutionEnvironment environment, Variable credential, long instanceId)
    {
        return Start(HostPath, $"--terminal --port {instanceId} --parentProcess {ServerProcessId} --clientPort {ClientPort}", ProcessType.Terminal, environment, credential, null, null, $"Terminal {instanceId}");
    }

    public ChildProcess StartTestRun(PowerShellUniversal.Models.Testing.TestRun testRun, int port)
    {
        // The test host runs in the repository folder, where the run's relative path and its suite names resolve.
        using var scope = _scopes.CreateScope();
        var startInfo = new ProcessStartInfo(HostPath, $"--test --testPort {port} --clientPort {ClientPort}") { WorkingDirectory = scope.ServiceProvider.GetRequiredService<IConfigurationService>().RepositoryDirectory };
        return Start(startInfo, ProcessType.Test, null, null, null, null, $"Test run {testRun.Id}");
    }

    public ChildProcess StartModuleDiscovery(ExecutionEnvironment environment)
    {
        return Start(HostPath, $"--module --environment \"{environment.Name}\" --clientPort {ClientPort}", ProcessType.ModuleDiscovery, environment, null, null, null, "Module discovery");
    }

    public ChildProcess StartDebugger(int sessionId)
    {
        return Start(HostPath, $"--debugger --port {sessionId} --parentProcess {ServerProcessId} --clientPort {ClientPort}", ProcessType.Debugger, null, null, null, null, $"Debugger {sessionId}");
    }

    /// <summary>
    /// Records the memory of the running children and drops the ones that have exited.
    /// </summary>
    public async Task MonitorProcessesAsync()
    {
        using var scope = _scopes.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ChildProcess>();
        foreach (var child in table.ToArray())
        {
            if (child.Type == ProcessType.Server && child.ProcessId == ServerProcessId)
                continue;

            if (!_processes.TryGetValue(child.ProcessId, out var process) || process.HasExited)
            {
                _processes.TryRemove(child.ProcessId, out _);
                await table.DeleteAsync(child);
                continue;
            }

            process.Refresh();
            child.Memory = process.PrivateMemorySize64;
            child.VirtualMemory = process.VirtualMemorySize64;
            await table.UpdateAsync(child);
        }
    }

    public bool HasExited(ChildProcess childProcess)
    {
        if (_processes.TryGetValue(childProcess.ProcessId, out var process))
            return process.HasExited;

        try
        {
            using var other = Process.GetProcessById(childProcess.ProcessId);
            return other.HasExited;
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    public void Kill(ChildProcess childProcess)
    {
        // A proxy running in-process (no child started) has no process to end.
        if (childProcess == null)
            return;
        try
        {
            var process = _processes.TryGetValue(childProcess.ProcessId, out var known) ? known : Process.GetProcessById(childProcess.ProcessId);
            if (!process.HasExited)
                process.Kill(true);
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    public bool WaitForExit(ChildProcess childProcess, int timeout)
    {
        try
        {
            var process = _processes.TryGetValue(childProcess.ProcessId, out var known) ? known : Process.GetProcessById(childProcess.ProcessId);
            return process.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
            return true;
        }
    }

    public async Task WaitForExitAsync(ChildProcess childProcess, CancellationToken cancellationToken)
    {
        try
        {
            var process = _processes.TryGetValue(childProcess.ProcessId, out var known) ? known : Process.GetProcessById(childProcess.ProcessId);
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (ArgumentException)
        {
        }
    }

    public async Task LoadRunspacesAsync(ChildProcess childProcess)
    {
        var runspaces = await (_processManagerFactory.Retrieve(childProcess.ProcessId)?.GetRunspaces() ?? ValueTask.FromResult(new List<ChildRunspace>()));
        using var scope = _scopes.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ChildRunspace>();
        foreach (var runspace in runspaces)
        {
            runspace.ProcessId = childProcess.ProcessId;
            await table.InsertAsync(runspace);
        }
    }

    public async Task LoadAssembliesAsync(ChildProcess childProcess)
    {
        var assemblies = await (_processManagerFactory.Retrieve(childProcess.ProcessId)?.GetAssemblies() ?? ValueTask.FromResult(new List<ChildProcessAssembly>()));
        using var scope = _scopes.CreateScope();
        var table = scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ChildProcessAssembly>();
        foreach (var assembly in assemblies)
        {
            assembly.ProcessId = childProcess.ProcessId;
            await table.InsertAsync(assembly);
        }
    }

    /// <summary>
    /// The PowerShell version the environment's executable reports.
    /// </summary>
    public string GetVersion(ExecutionEnvironment environment)
    {
        var startInfo = new ProcessStartInfo(GetPowerShellPath(environment), "-NoLogo -NoProfile -NonInteractive -Command $PSVersionTable.PSVersion.ToString()")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = Process.Start(startInfo);
        var version = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit(30000);
        return version;
    }

    private string GetPowerShellPath(ExecutionEnvironment environment)
    {
        if (!string.IsNullOrEmpty(environment?.Path) && File.Exists(environment.Path))
            return environment.Path;

        var resolved = environment == null ? null : _serviceProvider.GetRequiredService<IPowerShellResolver>().GetPowerShellVersion(environment.Name);
        return resolved?.Path ?? PSHostClientInfo.GetPwshPath() ?? (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "pwsh.exe" : "pwsh");
    }

    private ChildProcess Start(string executable, string arguments, ProcessType type, ExecutionEnvironment environment, Variable credential, IDictionary<string, string> environmentVariables, Action<string> output, string description)
    {
        return Start(new ProcessStartInfo(executable, arguments), type, environment, credential, environmentVariables, output, description);
    }

    private ChildProcess Start(ProcessStartInfo startInfo, ProcessType type, ExecutionEnvironment environment, Variable credential, IDictionary<string, string> environmentVariables, Action<string> output, string description)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        if (string.IsNullOrEmpty(startInfo.WorkingDirectory))
            startInfo.WorkingDirectory = ServerPath;

        // The host finds the bundled modules (Universal, Pester) through PSUModulePath; the
        // environment's module paths come before the inherited ones.
        var variables = new Dictionary<string, string>
        {
            ["PSUModulePath"] = Path.Combine(ServerPath, "Modules"),
            ["PSModulePath"] = string.Join(Path.PathSeparator, (environment?.PSModulePath ?? new List<string>()).Append(Environment.GetEnvironmentVariable("PSModulePath") ?? string.Empty).Where(m => !string.IsNullOrEmpty(m)))
        };
        foreach (var item in environmentVariables ?? new Dictionary<string, string>())
            variables[item.Key] = item.Value;

        Process process;
        if (credential != null)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException($"Running as '{credential.Name}' requires Windows.");

            var secret = _serviceProvider.GetRequiredService<ISecretManagerService>().GetSecret<PSCredential>(credential.Vault, credential.Name)
                ?? throw new InvalidOperationException($"Failed to locate secret '{credential.Name}' in '{credential.Vault}'");
            startInfo.UserName = secret.UserName;
            startInfo.Password = secret.Password;
            var result = new ProcessHelper().StartProcess(startInfo, _logger, variables, environment?.PSModulePath ?? new List<string>());
            process = Process.GetProcessById((int)result.ProcessId);
        }
        else
        {
            foreach (var item in variables)
                startInfo.Environment[item.Key] = item.Value;

            process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    if (output != null)
                        output(e.Data);
                    else
                        _logger.LogDebug("[{Description}] {Line}", description, e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                    _logger.LogDebug("[{Description}] {Line}", description, e.Data);
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        _processes[process.Id] = process;
        _logger.LogDebug("Started {Description}: process {ProcessId} ({FileName} {Arguments}).", description, process.Id, startInfo.FileName, startInfo.Arguments);

        var child = new ChildProcess
        {
            ProcessId = process.Id,
            ProcessName = Path.GetFileNameWithoutExtension(startInfo.FileName),
            ProcessArgs = startInfo.Arguments,
            ProcessUser = credential?.Name ?? Environment.UserName,
            Description = description,
            Environment = environment?.Name,
            Type = type,
            StartTime = DateTime.UtcNow
        };
        process.Exited += (_, _) => _processes.TryRemove(child.ProcessId, out _);
        _ = AddAsync(child);
        return child;
    }

    private async Task AddAsync(ChildProcess child)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IDatabase>().GetTable<ChildProcess>().InsertAsync(child);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not record child process {ProcessId}.", child.ProcessId);
        }
    }
}
