using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using System.Threading;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace UniversalAutomation
{
    /// <summary>
    /// Contract for writing, removing and syncing configuration items, reporting their status, and
    /// working with files under the configuration folder. Several file operations come in both a
    /// blocking form and a Task-returning form. Only the Task forms take an optional rootPath,
    /// which defaults to null. Listing and search default allowAbsolutePath to false, so a caller
    /// has to opt in before passing an absolute path. Both search methods return at most maxResults
    /// items, which is 100 by default. ExecuteChangeAsync requires T to be a reference type as well
    /// as an IModel. The other generic members only require IModel.
    /// </summary>
    public interface IUniversalConfigurationService
    {
        /// <summary>
        /// Writes an object to configuration. Then syncs it
        /// </summary>
        /// <param name="item">The item to sync</param>
        /// <param name="identity">The user updating the item</param>
        /// <typeparam name="T"></typeparam>
        /// <returns>The configuration result for the sync</returns>
        Task<ConfigurationResult> WriteAndSyncAsync<T>(T item, Identity identity) where T : IModel;

        /// <summary>
        /// Writes an object to configuration. Then syncs it
        /// </summary>
        /// <param name="item">The item to sync</param>
        /// <param name="identity">The user updating the item</param>
        /// <typeparam name="T"></typeparam>
        /// <returns>The configuration result for the sync</returns>
        Task<ConfigurationResult> WriteAndSyncAsync<T>(T item, Identity identity, T previousValue) where T : IModel;
        
        /// <summary>
        /// Executes a caller-supplied mutation, writes the new value to configuration,
        /// and runs reverse sync on failure with the matching old/new values.
        /// </summary>
        Task ExecuteChangeAsync<T>(T oldValue, T newValue, Identity identity, Func<CancellationToken, Task> mutation, CancellationToken cancellationToken = default) where T : class, IModel;

        /// <summary>
        /// Syncs configuration to the local system
        /// </summary>
        Task SyncAsync(bool initialSync = false, CancellationToken cancellationToken = default);
        /// <summary>
        /// This will execute a sync and then get each of the configurations sync statuses
        /// </summary>
        Task<IEnumerable<ConfigurationResult>> SyncAndGetStatusAsync(bool initialSync = false, CancellationToken cancellationToken = default);
        /// <summary>
        /// For testing, read configuration file into memory
        /// </summary>
        Task ReadAsync(string configurationFile);
        /// <summary>
        /// Shuts down the configuration service completely
        /// </summary>
        Task ShutdownAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Clears the sync cache
        /// </summary>
        Task Reset(CancellationToken cancellationToken = default);

        /// <summary>
        /// Syncs a particular configuration type
        /// </summary>
        Task SyncAsync<T>(CancellationToken cancellationToken = default) where T : IModel;

        /// <summary>
        /// Syncs a particular configuration type
        /// </summary>
        Task SyncAsync(string type, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the resource types
        /// </summary>
        IEnumerable<ConfigurationResource> GetResourceTypes();

        /// <summary>
        /// Retrieves a specific resource type, optionally filtered
        /// </summary>
        Task<IEnumerable<IModel>> GetResourceAsync(string type, string filter);

        /// <summary>
        /// Syncs a module configuration
        /// </summary>
        Task SyncAsync(Module module, bool initial = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Removes an item from configuration and syncs it
        /// </summary>
        /// <param name="item">The item to sync</param>
        /// <param name="identity">The identity of the user</param>
        /// <typeparam name="T"></typeparam>
        Task RemoveAndSyncAsync<T>(T item, Identity identity) where T : IModel;

        /// <summary>
        /// List the configuration files
        /// </summary>
        IEnumerable<string> GetConfigurationFiles();

        /// <summary>
        /// Retrieve the contents of a configuration file
        /// </summary>
        Task<string> GetConfigurationFileContentAsync(string file);

        /// <summary>
        /// Write the contents of a configuration file
        /// </summary>
        Task WriteConfigurationFileAsync(string file, string content);

        /// <summary>
        /// Returns the recorded sync status for one configuration type, named by a string as in
        /// SyncAsync(string) and GetResourceAsync.
        /// </summary>
        ConfigurationResult GetStatus(string type);
        /// <summary>
        /// Returns the status of every configuration type. Call SyncAndGetStatusAsync instead when
        /// a sync should run before the statuses are read.
        /// </summary>
        IEnumerable<ConfigurationResult> GetStatus();
        /// <summary>
        /// Unlike the sync methods, this runs synchronously. Its outcome comes back as a
        /// ConfigurationResult, the same type the status methods return.
        /// </summary>
        ConfigurationResult RunInitializationScript();

        /// <summary>
        /// Used by the Git service and cross apps to sync various modules
        /// </summary>
        void QueueModuleSync(Module module); 

        /// <summary>
        /// Returns the length of the configuration file queue.
        /// </summary>
        int QueueCount { get; }

        /// <summary>
        /// This will list the files and directories underneath the current path.
        /// </summary>
        IEnumerable<FileSystemItem> ListItems(string path, bool allowAbsolutePath = false);

        /// <summary>
        /// This will search the file system for any file or directory matching the search term and return up to the max results.
        /// </summary>
        IEnumerable<FileSystemItem> SearchFileSystemItems(string searchTerm, string path = "", bool allowAbsolutePath = false, int maxResults = 100);

        /// <summary>
        /// This will search the file system for any file containing the search term and return up to the max results with a matching row number and the contents of the line.
        /// </summary>
        IEnumerable<FileContentSearchResult> SearchFileContents(string searchTerm, string path = "", bool allowAbsolutePath = false, int maxResults = 100);
        /// <summary>
        /// Sets the contents of a file. Here for compatibility with support.
        /// </summary>
        Task SetFileContentAsync(string path, string username, FileSystemItem item);

        /// <summary>
        /// Sets the contents of a file with optimistic concurrency control.
        /// Returns the new content hash after successful write.
        /// Throws <see cref="ConcurrentFileEditException"/> if the file has been modified.
        /// </summary>
        Task<string> SetFileContentAsync(string path, string username, FileSystemItem item, string expectedETag);

        /// <summary>
        /// Sets the contents of a file with optimistic concurrency control.
        /// Returns the new content hash after successful write.
        /// </summary>
        /// <param name="expectedETag">Expected content hash, or <c>null</c>/empty to allow creation only when the file does not exist.</param>
        Task<string> SetFileContentAsync(string path, string username, FileSystemItem item, string expectedETag, bool allowCreate);
        
        /// <summary>
        /// Get the contents of a file
        /// </summary>
        Task<FileSystemItem> GetFileContentAsync(string path);

        /// <summary>
        /// Downloads a zip file of the selected paths
        /// </summary>
        Task<Stream> DownloadFileSystemItemsAsync(IReadOnlyCollection<string> paths, string rootPath = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Create a new file system item and return the final name (which sometimes means a Copy- gets added to the name)
        /// </summary>
        string NewFileSystemItem(FileSystemItem item, string username);
        
        /// <summary>
        /// Create a new file system item and return the final name (which sometimes means a Copy- gets added to the name)
        /// </summary>
        Task<string> NewFileSystemItemAsync(FileSystemItem item, string username, string rootPath = null);

        /// <summary>
        /// Move a file system item
        /// </summary>
        Task MoveFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath = null);

        /// <summary>
        /// Write the contents of a stream to a file
        /// </summary>
        Task WriteFileSystemItemAsync(string path, string username, Stream content, bool overwrite = false);

        /// <summary>
        /// Copy a file system item
        /// </summary>
        void CopyFileSystemItem(ConfigurationMoveRequest request, string username);
        
        /// <summary>
        /// Copy a file system item
        /// </summary>
        Task CopyFileSystemItemAsync(ConfigurationMoveRequest request, string username, string rootPath = null);

        /// <summary>
        /// Delete a file system item
        /// </summary>
        void DeleteFileSystemItem(string path, string username);
        /// <summary>
        /// Delete a file system item
        /// </summary>
        Task DeleteFileSystemItemAsync(string path, string username, string rootPath = null);

        /// <summary>
        /// Synchronizes the file even when not monitored. The YAML file can be a PSU
        /// file or an API module file.
        /// </summary>
        Task ProcessFile(string fileName, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Synchronizes YAML files even when not monitored. The YAML file can be a PSU
        /// file or an API module file.
        /// </summary>
        Task ProcessFilesAsync(IEnumerable<string> fileNames, CancellationToken cancellationToken = default, bool refreshFolders = true);

        /// <summary>
        /// Synchronizes YAML files and returns the current status for each synchronized configuration artifact.
        /// </summary>
        Task<IEnumerable<ConfigurationResult>> ProcessFilesAndGetStatusAsync(IEnumerable<string> fileNames, CancellationToken cancellationToken = default, bool refreshFolders = true);
        
    }
}
