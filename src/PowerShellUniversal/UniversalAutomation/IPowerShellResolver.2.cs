/*
 * Lists installed PowerShell versions, resolves one from a specifier, and reports whether Windows
 * compatibility is enabled.
 */
using System.Collections.Generic;
using PowerShellUniversal;

namespace UniversalAutomation;

public interface IPowerShellResolver
{
    IEnumerable<ExecutionEnvironment> GetInstalledVersions();
    ExecutionEnvironment GetPowerShellVersion(string specifier);
    bool WindowsCompatEnabled();
}
