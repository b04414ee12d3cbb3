using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public interface IConfigurationScript
    {
        /// <summary>
        /// The token defaults to none.
        /// </summary>
        Task<ConfigurationResult> ReadAsync(SyncContext context, CancellationToken cancellationToken = default);

        Task WriteAsync(object item, Identity identity);

        Task RemoveAsync(object item, Identity identity);

        Task ExportToRepositoryAsync();

        System.Type Type { get; }

        string FileName { get; }

        string Description { get; }

        string CommandName { get; }

        /// <summary>
        /// Takes a relative path.
        /// </summary>
        bool ShouldRead(string relativePath);

        /// <summary>
        /// filter defaults to null.
        /// </summary>
        IEnumerable<IModel> GetExistingModels(string filter = null);

        /// <summary>
        /// The text of the configuration file as the stored items give it; null for scripts that
        /// keep no single file.
        /// </summary>
        string GetText() => null;
    }
}
