using UniversalAutomation.Common.Interfaces;

namespace PowerShellUniversal.Configuration;

/// <summary>Which of the stored module packages are in force.</summary>
public static class ModuleConfigService
{
    /// <summary>
    /// One package per module name (names compared without case): the highest version, an
    /// unparseable version counting as 0.0, the root module (Data:Module) included like any
    /// other. A package marked licensed is in force only while the licence covers it.
    /// </summary>
    public static IEnumerable<Module> GetActiveModules(IEnumerable<Module> modules, string rootModule, ILicenseService licenses) =>
        (modules ?? [])
            .Where(module => !string.IsNullOrWhiteSpace(module?.Name))
            .Where(module => !module.Licensed || licenses?.IsModuleLicensed(module) == true)
            .GroupBy(module => module.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(module => Version.TryParse(module.Version, out var version) ? version : new Version()).First())
            .ToList();
}
