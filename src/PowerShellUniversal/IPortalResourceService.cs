using System.Collections.Generic;

namespace PowerShellUniversal
{
    /// <summary>
    /// Describes the service for returning registered portal resources
    /// </summary>
    public interface IPortalResourceService
    {
        /// <summary>
        /// Gets all of the registered portal resources
        /// </summary>
        IEnumerable<PortalResource> GetResources(string tag, string search, List<string> roles);

        /// <summary>
        /// Gets all of the registered portal resources
        /// </summary>
        /// <param name="search">An optional search param</param>
        IEnumerable<PortalResource> GetResources(string search = null);
    }
}
