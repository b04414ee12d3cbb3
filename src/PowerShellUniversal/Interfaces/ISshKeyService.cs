/*
 * SSH key model service that adds the key's file path and key installation. Install comes in async
 * and sync forms that report a boolean, and uninstall is async.
 */
using System.Threading.Tasks;
using PowerShellUniversal.Models;
using PowerShellUniversal.Platform;
using SshKey = PowerShellUniversal.Models.SshKey;

namespace PowerShellUniversal.Interfaces
{
    public interface ISshKeyService : IModelService<SshKey>
    {
        string GetSshKeyPath(SshKey sshKey);
        
        Task<bool> InstallKeyAsync(SshKey sshKey);

        bool InstallKey(SshKey sshKey);

        Task UninstallKeyAsync(SshKey sshKey);
    }
}
