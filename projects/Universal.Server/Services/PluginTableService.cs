using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// The tables plug-ins add (IPersistenceExtension.AddTables, called at start) for model types the
/// database provider has no table of; the database hands them out from GetTable.
/// </summary>
[Service(typeof(IPluginTableService), ServiceLifetime.Singleton)]
public class PluginTableService : IPluginTableService
{
    private readonly Dictionary<Type, object> _tables = new();

    public Dictionary<Type, object> GetTables() => _tables;

    public void AddTable<T>(ITable<T> table) where T : IModel
    {
        _tables[typeof(T)] = table;
    }
}
