/*
 * Registers typed model tables and returns them as a dictionary keyed by Type.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Extensibility
{
    public interface IPluginTableService
    {
        System.Collections.Generic.Dictionary<Type, object> GetTables();
        void AddTable<T>(ITable<T> table) where T : IModel;
    }
}
