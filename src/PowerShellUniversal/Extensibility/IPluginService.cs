/*
 * Plugin lifecycle contract that loads or registers plugins and initializes them against the
 * service provider. It then lists the plugins or the features of one type.
 */
using System;

namespace PowerShellUniversal.Extensibility
{
    public interface IPluginService
    {
        void LoadPlugins();
        void RegisterPlugin(IPlugin plugin);
        void InitializePlugins(IServiceProvider serviceProvider);
        System.Collections.Generic.IEnumerable<IPlugin> Plugins { get; }        
        System.Collections.Generic.IEnumerable<T> GetFeatures<T>() where T : IFeature;
    }
}
