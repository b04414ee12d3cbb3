using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal
{
    /// <summary>
    /// Centralizes the computer-based and managed-identifier lookup used to
    /// enumerate the modules owned by a server.
    /// </summary>
    public static class ModuleInventory
    {
        /// <summary>
        /// Returns the local server's modules, including managed modules that
        /// are not explicitly assigned to this server.
        /// </summary>
        public static Module[] GetLocal(IServiceProvider provider)
        {
            // Task.Run moves the async lookup off the caller's synchronization context, so
            // blocking on the result cannot wait on a context the continuation needs.
            return Task.Run(() => GetLocalAsync(provider)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the modules owned by the supplied Config Node and any managed
        /// modules not explicitly assigned to that node.
        /// </summary>
        public static Module[] GetForComputer(IServiceProvider provider, long computerId)
        {
            // Only positive identifiers are accepted, matching the rule GetComputerId applies to
            // the local registration.
            if (computerId <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(computerId));
            }

            return Task.Run(() => GetAsync(provider, computerId)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the registered identifier for the local server.
        /// </summary>
        public static long GetComputerId(IServiceProvider provider)
        {
            var computer = provider.GetRequiredService<IComputerService>().GetThisComputer();

            // A missing or non-positive identifier means the local server is not registered, so
            // module ownership cannot be decided.
            if (computer == null || computer.Id <= 0)
            {
                throw new InvalidOperationException("The current computer must be registered before accessing module inventory.");
            }

            return computer.Id;
        }

        /// <summary>
        /// Returns the local server's modules.
        /// </summary>
        public static Task<Module[]> GetLocalAsync(IServiceProvider provider)
        {
            return GetAsync(provider, null);
        }

        private static async Task<Module[]> GetAsync(
            IServiceProvider provider,
            long? targetComputerId)
        {
            var database = provider.GetRequiredService<IDatabase>();
            var configurationSync = provider.GetRequiredService<IConfigurationFileSync>();

            // With configuration sync off, every module is returned regardless of its computer
            // assignment.
            if (!configurationSync.Enabled)
            {
                return (await database.Modules.GetAsync()
                    .ConfigureAwait(false)).ToArray();
            }

            var revisions = await configurationSync.GetModuleRevisionsAsync()
                .ConfigureAwait(false);
            // A null target means the local server, which must already be registered or this
            // throws.
            var computerId = targetComputerId ?? GetComputerId(provider);
            var managedIds = revisions.Keys.ToArray();

            // A module belongs here when assigned to this computer, or when it is unassigned and
            // configuration sync has a revision for it; unassigned modules without a revision are
            // left out.
            return (await database.Modules.WhereAsync(module =>
                    module.ComputerId == computerId ||
                    (module.ComputerId == null && managedIds.Contains(module.Id)))
                .ConfigureAwait(false)).ToArray();
        }
    }
}
