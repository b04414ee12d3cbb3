/*
 * Secret vault descriptor with a name, a module and a support flag, plus unlock and configure
 * steps run through a PowerShell instance.
 */
using System.Management.Automation;

namespace PowerShellUniversal
{
    public interface ISecretVault
    {
        string Name { get; }

        string Module { get; }

        bool Supported { get; }

        void Unlock(PowerShell powerShell, IConfigurationService configurationService);

        void Configure(PowerShell powerShell, IConfigurationService configurationService);
    }
}
