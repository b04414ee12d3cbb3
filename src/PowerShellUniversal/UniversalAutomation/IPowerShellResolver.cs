/*
 * Contract for finding installed PowerShell environments, resolving one from a specifier string,
 * and reporting whether Windows compatibility is on.
 */
using System.Collections.Generic;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IPowerShellResolver
    {
        IEnumerable<ExecutionEnvironment> GetInstalledVersions();

        ExecutionEnvironment GetPowerShellVersion(string specifier);

        bool WindowsCompatEnabled();
    }
}
