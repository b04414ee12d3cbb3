using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PowerShellUniversal.Models;

namespace PowerShellUniversal.Interfaces
{
    /// <summary>
    /// Fast index of persisted script/workflow file content for dashboard search.
    /// </summary>
    public interface IScriptContentIndex
    {
        /// <summary>
        /// Updates (or adds) the indexed content for the specified path.
        /// </summary>
        void Update(string? fullPath, string? content);

        /// <summary>
        /// Removes persisted content for the specified path from the index.
        /// </summary>
        void Remove(string? fullPath);

        /// <summary>
        /// Returns scripts whose persisted file content matches the specified search text.
        /// </summary>
        Task<IReadOnlyList<ScriptContentMatch>> SearchAsync(IEnumerable<Script> scripts, string searchText, CancellationToken cancellationToken = default);
    }
}
