/*
 * Environment management. It builds an EnvironmentConfig from a startup script and an
 * ExecutionEnvironment, restarts an environment by name, and refreshes information with or without
 * a specific environment.
 */
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using PowerShellUniversal;

namespace Universal.Server.Services
{
    public interface IEnvironmentService
    {
        Task<EnvironmentConfig> GetEnvironmentConfigAsync(string startUpScript, ExecutionEnvironment environment);
        Task RestartEnvironmentAsync(string name);
        Task RefreshEnvironmentInformation();
        Task RefreshEnvironmentInformation(ExecutionEnvironment environment);
    }
}
