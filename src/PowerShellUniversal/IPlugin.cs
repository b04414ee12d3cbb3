using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace PowerShellUniversal
{
    /// <summary>
    /// Defines the interface for a PowerShell Universal plugin
    /// </summary>
    public interface IPlugin
    {
        /// <summary>
        /// The user friendly name of the plugin
        /// </summary>
        string Name { get; }
        
        /// <summary>
        /// The unique identifier of the plugin. This must not be changed after release.
        /// </summary>
        string Identifier { get; }

        /// <summary>
        /// The version of the plugin.
        /// </summary>
        string Version { get; }
        
        /// <summary>
        /// The description of the plugin
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets a list of features that are configured by the plugin
        /// </summary>
        IEnumerable<IFeature> Features { get; }
    }

    /// <summary>
    /// Describes the optional interface for a plugin to inspect parts of the startup configuration
    /// before services are built.
    /// </summary>
    public interface IPluginEarlyInit
    {
        /// <summary>
        /// Called with the startup configuration before services are built, so no services are
        /// available yet.
        /// </summary>
        void EarlyInit(IConfiguration configuration);
    }
}
