using System.Management.Automation.Runspaces;
using Microsoft.Extensions.DependencyInjection;
using Universal.Server.Services;
using UniversalAutomation.Host;

namespace PowerShellUniversal.Automation;

public sealed partial class NotebookSessionManager
{
    /// <summary>
    /// A notebook session: a runspace of its own, set up from the notebook's environment (else
    /// the default environment, else Integrated), with the caller's roles in $Roles.
    /// </summary>
    private async Task<NotebookPowerShellSession> CreateAsync(Notebook notebook, IReadOnlyCollection<string> roles, string securityContext, CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var name = notebook.Environment ?? database.GetTable<Settings>().FirstOrDefault()?.DefaultEnvironment ?? ExecutionEnvironment.Integrated;
        var environment = database.GetTable<ExecutionEnvironment>().FirstOrDefault(m => m.Name == name) ?? new ExecutionEnvironment(ExecutionEnvironment.Integrated);
        var config = await scope.ServiceProvider.GetRequiredService<IEnvironmentService>().GetEnvironmentConfigAsync(null, environment).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var runspace = RunspaceFactory.CreateRunspace(EnvironmentConfigService.CreateSessionState(config));
        runspace.Open();
        runspace.SessionStateProxy.SetVariable("Roles", roles.ToArray());
        return new NotebookPowerShellSession(runspace);
    }
}
