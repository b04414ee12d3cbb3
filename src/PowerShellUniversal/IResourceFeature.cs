/*
 * Feature that exposes the typed table backing one model type.
 */
using PowerShellUniversal.Models;

namespace PowerShellUniversal
{
    public interface IResourceFeature<T> : IFeature
        where T : IModel
    {
        ITable<T> GetTable();
    }
}
