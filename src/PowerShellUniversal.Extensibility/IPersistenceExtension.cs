/*
 * Feature contract through which a plugin registers its own tables with the plugin table service.
 */
using System;

namespace PowerShellUniversal.Extensibility
{
    public interface IPersistenceExtension : IFeature
    {
        void AddTables(IPluginTableService tableService, IServiceProvider serviceProvider);
    }
}
