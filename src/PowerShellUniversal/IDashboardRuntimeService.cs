using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Updates the runtime copy of dashboard configuration.
    /// </summary>
    public interface IDashboardRuntimeService
    {
        /// <summary>
        /// Applies a single dashboard to the local runtime copy.
        /// </summary>
        void ApplyLocal(Dashboard dashboard);

        /// <summary>
        /// Applies a set of dashboards to the local runtime copy.
        /// </summary>
        void ApplyLocal(IEnumerable<Dashboard> dashboards);

        /// <summary>
        /// Updates only the named properties of the dashboard in the local copy.
        /// </summary>
        Task UpdateLocalAsync(Dashboard dashboard, params string[] properties);

        /// <summary>
        /// Resets the local runtime copy of dashboard configuration.
        /// </summary>
        Task ResetLocalAsync();
    }
}
