using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Automation;
using UniversalAutomation;

namespace Universal.Server.Services;

/// <summary>
/// What a child process or runspace needs to run in an environment: the environment itself, the
/// variables its Variables entries name (secrets included; the host resolves them), the server's
/// folder (for the bundled modules) and the script to run. Restarting an environment stops its
/// persistent job processes, so the next job starts a fresh one; refreshing records the version of
/// PowerShell each environment's executable reports.
/// </summary>
[Service(typeof(IEnvironmentService), ServiceLifetime.Transient)]
public class EnvironmentService : IEnvironmentService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IDatabase _database;
    private readonly ILogger<EnvironmentService> _logger;

    public EnvironmentService(IServiceProvider serviceProvider, IDatabase database, ILogger<EnvironmentService> logger)
    {
        _serviceProvider = serviceProvider;
        _database = database;
        _logger = logger;
    }

    public Task<EnvironmentConfig> GetEnvironmentConfigAsync(string startUpScript = null, ExecutionEnvironment executionEnvironment = null)
    {
        var environment = executionEnvironment ?? new ExecutionEnvironment(ExecutionEnvironment.Integrated);
        var config = new EnvironmentConfig
        {
            Environment = environment,
            ServerPath = JobProcessManager.ServerPath,
            StartupScript = string.IsNullOrEmpty(startUpScript) ? null : startUpScript,
            Module = environment.Module,
            Command = environment.Command
        };

        var variableResolver = _serviceProvider.GetRequiredService<IVariableResolver>();
        foreach (var specifier in environment.Variables ?? new List<string>())
        {
            foreach (var variable in variableResolver.GetVariables(specifier))
            {
                if (config.Variables.All(m => m.Name != variable.Name))
                    config.Variables.Add(variable);
            }
        }

        return Task.FromResult(config);
    }

    public Task RestartEnvironmentAsync(string name)
    {
        _serviceProvider.GetRequiredService<PersistentGrpcJobProcessManager>().RestartEnvironment(name);
        return Task.CompletedTask;
    }

    public async Task RefreshEnvironmentInformation()
    {
        foreach (var environment in _database.GetTable<ExecutionEnvironment>().ToArray())
            await RefreshEnvironmentInformation(environment);
    }

    public async Task RefreshEnvironmentInformation(ExecutionEnvironment environment)
    {
        if (ExecutionEnvironment.Integrated.Equals(environment.Name, StringComparison.OrdinalIgnoreCase) || environment.Type is EnvironmentType.Agent or EnvironmentType.Container or EnvironmentType.Node or EnvironmentType.Python)
            return;

        try
        {
            environment.Version = _serviceProvider.GetRequiredService<IJobProcessManager>().GetVersion(environment);
            if (environment.Id != 0)
                await _database.GetTable<ExecutionEnvironment>().UpdateAsync(environment, x => x.Version);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the PowerShell version of environment {Environment}.", environment.Name);
        }
    }
}
