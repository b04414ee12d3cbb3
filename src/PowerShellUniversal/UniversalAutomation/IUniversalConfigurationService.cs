/*
 * Contract for the configuration store: writing and removing models, syncing configuration from
 * files, modules or a single type, reading and writing raw configuration files, and a file system
 * API for listing, searching, reading, writing, moving, copying, deleting and downloading items.
 * Most writes take the acting identity or a username. Sync can be queued per module, and the queue
 * length is exposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public interface IUniversalConfigurationService
    {
        Task<ConfigurationResult> WriteAndSyncAsync<T>(T item, Identity identity) where T : IModel;

        /// <summary>
        /// Takes the previous value as well, where the overload above takes only the new item.
        /// </summary>
        Task<ConfigurationResult> WriteAndSyncAsync<T>(T item, Identity identity, T previousValue) where T : IModel;

        /// <summary>
        /// The change runs in the mutation delegate, which receives the cancellation token; T must
        /// be a reference type implementing IModel.
        /// </summary>
        Task ExecuteChangeAsync<T>(T oldValue, T newValue, Identity identity, Func<CancellationToken, Task> mutation, CancellationToken cancellationToken = default) where T : class, IModel;

        /// <summary>
        /// initialSync is false unless given, and the token defaults to none.
        /// </summary>
        Task SyncAsync(bool initialSync = false, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        /// <summary>
        /// Same inputs as SyncAsync, but it returns the per-item ConfigurationResult values.
        /// </summary>
        Task<IEnumerable<ConfigurationResult>> SyncAndGetStatusAsync(bool initialSync = false, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        Task ReadAsync(string configurationFile);

        Task ShutdownAsync(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        Task Reset(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        /// <summary>
        /// SyncAsync has three other forms: by type name as a string, by Module, and for all
        /// configuration.
        /// </summary>
        Task SyncAsync<T>(System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken)) where T : IModel;

        Task SyncAsync(string type, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        IEnumerable<ConfigurationResource> GetResourceTypes();

        /// <summary>
        /// The type is named by a string and the result is filtered by a string filter.
        /// </summary>
        Task<IEnumerable<IModel>> GetResourceAsync(string type, string filter);

        Task SyncAsync(Module module, bool initial = false, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        Task RemoveAndSyncAsync<T>(T item, Identity identity) where T : IModel;

        IEnumerable<string> GetConfigurationFiles();

        Task<string> GetConfigurationFileContentAsync(string file);

        Task WriteConfigurationFileAsync(string file, string content);

        ConfigurationResult GetStatus(string type);

        IEnumerable<ConfigurationResult> GetStatus();

        ConfigurationResult RunInitializationScript();

        /// <summary>
        /// Queued modules are counted by QueueCount.
        /// </summary>
        void QueueModuleSync(Module module);

        int QueueCount { get; }

        /// <summary>
        /// allowAbsolutePath is false unless given.
        /// </summary>
        IEnumerable<FileSystemItem> ListItems(string path, bool allowAbsolutePath = false);

        /// <summary>
        /// path defaults to an empty string and maxResults to 100, as in SearchFileContents below.
        /// </summary>
        IEnumerable<FileSystemItem> SearchFileSystemItems(string searchTerm, string path = "", bool allowAbsolutePath = false, int maxResults = 100);

        IEnumerable<FileContentSearchResult> SearchFileContents(string searchTerm, string path = "", bool allowAbsolutePath = false, int maxResults = 100);

        Task SetFileContentAsync(string path, string username, FileSystemItem item);

        /// <summary>
        /// Takes an expected ETag and returns a string; the overload below adds allowCreate.
        /// </summary>
        Task<string> SetFileContentAsync(string path, string username, FileSystemItem item, string expectedETag);

        Task<string> SetFileContentAsync(string path, string username, FileSystemItem item, string expectedETag, bool allowCreate);

        Task<FileSystemItem> GetFileContentAsync(string path);

        /// <summary>
        /// Returns a Stream for the given paths; rootPath is null unless given.
        /// </summary>
        Task<Stream> DownloadFileSystemItemsAsync(IReadOnlyCollection<string> paths, string rootPath = null, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        /// <summary>
        /// Synchronous form of NewFileSystemItemAsync, which also accepts an optional rootPath.
        /// </summary>
        string NewFileSystemItem(FileSystemItem item, string username);

        Task<string> NewFileSystemItemAsync(FileSystemItem item, string username, string rootPath = null);

        Task MoveFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath = null);

        /// <summary>
        /// overwrite is false unless the caller passes true.
        /// </summary>
        Task WriteFileSystemItemAsync(string path, string username, Stream content, bool overwrite = false);

        void CopyFileSystemItem(ConfigurationMoveRequest request, string username);

        Task CopyFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath = null);

        void DeleteFileSystemItem(string path, string username);

        Task DeleteFileSystemItemAsync(string path, string username, string rootPath = null);

        Task ProcessFile(string fileName, CancellationToken cancellationToken = default);

        /// <summary>
        /// refreshFolders defaults to true.
        /// </summary>
        Task ProcessFilesAsync(IEnumerable<string> fileNames, CancellationToken cancellationToken = default, bool refreshFolders = true);

        /// <summary>
        /// Same inputs as ProcessFilesAsync, but it returns the ConfigurationResult values.
        /// </summary>
        Task<IEnumerable<ConfigurationResult>> ProcessFilesAndGetStatusAsync(IEnumerable<string> fileNames, CancellationToken cancellationToken = default, bool refreshFolders = true);
    }

}
