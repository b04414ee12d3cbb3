using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the public services for accessing functionality related to PowerShell modules.
    /// </summary>
    public interface IModuleService : IPublicModuleService
    {
        /// <summary>
        /// Gets a list of repositories
        /// </summary>
        IEnumerable<ResourceRepository> GetRepositories();

        /// <summary>
        /// Finds a module in the given repository
        /// </summary>
        Task<IEnumerable<Module>> FindModule(string repository, string searchText, bool prerelease, IEnumerable<string> tags, string version = null);

        /// <summary>
        /// Finds a module in the given repository
        /// </summary>
        Task<IEnumerable<Module>> FindModuleInGallery(string searchText, IEnumerable<string> tags);

        /// <summary>
        /// Retrieves information about an installed PowerShell module
        /// </summary>
        Task<Module> GetInstalledModule(RequiredModuleSpecification requiredModule);

        /// <summary>
        /// Installs a single required module given an optional repository
        /// </summary>
        /// <param name="syncConfiguration">Indicates that modules added from behavior should be synced to file system.</param>
        Task<Module> InstallRequiredModule(string repository, RequiredModuleSpecification requiredModule, bool prerelease, bool allUsers, bool syncConfiguration = true);

        /// <summary>
        /// Downloads and saves a single module and adds it to PowerShell universal
        /// </summary>
        /// <param name="repository">The repository to search for the module</param>
        /// <param name="name">The name of the module to save</param>
        /// <param name="version">The version of the module to download</param>
        /// <param name="prerelease">Indicates that prerelease versions are allowed</param>
        /// <param name="allUsers">Indicates the module should be installed for all users</param>
        /// <param name="syncConfiguration">Indicates that a module added from behavior should be synced to file system.</param>
        Task<Module> SaveModule(string repository, string name, string version, bool prerelease, bool allUsers, bool syncConfiguration = true);

        /// <summary>
        /// Removes a module from PowerShell Universal and deletes all associated files
        /// </summary>
        Task RemoveModule(Module module);

        /// <summary>
        /// Enumerates module directories and synchronizes new module folders.
        /// </summary>
        /// <param name="environment">The execution environment to synchronize</param>
        /// <param name="force">Forces a synchronization regardless of the allow modules from disk feature setting.</param>
        /// <param name="wait">Waits for the requested synchronization to complete.</param>
        Task DiscoverModules(ExecutionEnvironment environment, bool force = false, bool wait = false);

        /// <summary>
        /// Enumerates module directories and synchronizes new module folders.
        /// </summary>
        Task DiscoverModules();

        /// <summary>
        /// Registers a repository
        /// </summary>
        Task RegisterRepository(ResourceRepository resourceRepository);
        
        /// <summary>
        /// Unregisters a repository
        /// </summary>
        Task UnregisterRepository(ResourceRepository resourceRepository);

        /// <summary>
        /// Gets a list of commands exposed by the given module
        /// </summary>
        IEnumerable<string> GetCommands(string module);

        /// <summary>
        /// Registers the downloaded script library as a module repository
        /// </summary>
        void RegisterLibrary();

        /// <summary>
        /// Gets the modules of the downloaded script library
        /// </summary>
        IEnumerable<Module> GetLibraryModules();
    }
}
