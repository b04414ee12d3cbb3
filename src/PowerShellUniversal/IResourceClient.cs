/*
 * Generic asynchronous create, read, update and delete operations over IModel types, returning
 * ValueTask; ResourceCmdlet calls each of them.
 */
using PowerShellUniversal;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    public interface IResourceClient
    {
        ValueTask DeleteAsync<T>(long id) where T : IModel;
        ValueTask<T> CreateAsync<T>(T resource) where T : IModel;
        ValueTask<T> GetAsync<T>(long id) where T : IModel;
        /// <summary>
        /// The overload without an id returns a collection.
        /// </summary>
        ValueTask<IEnumerable<T>> GetAsync<T>() where T : IModel;
        ValueTask<T> UpdateAsync<T>(T resource) where T : IModel;
    }
}
