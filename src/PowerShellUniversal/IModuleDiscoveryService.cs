/*
 * Declares module operations: listing repositories, searching one by text with optional prerelease
 * results, saving a named version, and discovering modules for an execution environment.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public interface IModuleDiscoveryService
    {
        IEnumerable<string> GetRepositories();
        IEnumerable<Module> FindModule(string repository, string searchText, bool prerelease);
        void SaveModule(string repository, string name, string version, bool prerelease);
        void DiscoverModules(ExecutionEnvironment environment);
    }
}
