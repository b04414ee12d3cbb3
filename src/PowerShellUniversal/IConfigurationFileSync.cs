using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal;

/// <summary>
/// Defines the functionality for the configuration file sync
/// </summary>
public interface IConfigurationFileSync
{
    /// <summary>
    /// Gets a value indicating whether the db-backed configuration sync is enabled.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Gets the given path with the configuration directory removed
    /// </summary>
    string GetRelativePath(string path);

    /// <summary>
    /// Gets all of the text files that are available via sync
    /// </summary>
    IReadOnlyDictionary<string, string> GetTextFiles();

    /// <summary>
    /// Validates the path of the resource with the given type and id.
    /// </summary>
    Task ValidateResourcePathAsync(string path, System.Type resourceType, long resourceId);

    /// <summary>
    /// Checks if the text content is valid for sync
    /// </summary>
    void ValidateText(string path, string content);

    /// <summary>
    /// Decodes the content of the given file as text
    /// </summary>
    string DecodeText(string path, byte[] content);

    /// <summary>
    /// Checks whether the text encoding is supported.
    /// </summary>
    Task ValidateEncodingAsync(string encoding);

    /// <summary>
    /// Executes a configuration write operation.
    /// </summary>
    Task<T> ExecuteWriteAsync<T>(System.Func<Task<T>> operation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks the current state of the file system and synchronizes it to the database.
    /// </summary>
    Task SynchronizeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the whole configuration into the repository, backing up the files it replaces;
    /// returns the backup folder.
    /// </summary>
    Task<string> ExportToRepositoryAsync(string backupPath = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ends a pending repository import with the first projection of the database.
    /// </summary>
    Task CompleteRepositoryImportAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the text of a synced configuration file given its path.
    /// </summary>
    Task<string> ReadTextAsync(string path, CancellationToken cancellationToken = default);


    /// <summary>
    /// Saves text content. When expectedETag is supplied it is passed through so the save can be
    /// tied to a known prior state; null leaves it unchecked by the caller.
    /// </summary>
    Task<string> SaveTextAsync(string path, string content, string expectedETag = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes raw bytes to the given path; overwrite controls whether an existing file may be
    /// replaced.
    /// </summary>
    Task WriteAsync(string path, byte[] content, bool overwrite, CancellationToken cancellationToken = default);
    Task DeleteAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves a file, or copies it when copy is true, so the source is left in place.
    /// </summary>
    Task MoveAsync(string source, string destination, bool overwrite, bool copy = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Publishes a module with its files keyed by path; expectedRevision is optional and null
    /// leaves it unset.
    /// </summary>
    Task<Module> PublishModuleAsync(Module module, IReadOnlyDictionary<string, byte[]> files, string expectedRevision = null, CancellationToken cancellationToken = default);
    Task<Module> ImportModuleAsync(string manifestPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the module and its files.
    /// </summary>
    Task<Module> SaveModuleAsync(Module module, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletes the module and its synced files.
    /// </summary>
    Task DeleteModuleAsync(Module module, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the current revision of each module keyed by module id.
    /// </summary>
    Task<IReadOnlyDictionary<long, string>> GetModuleRevisionsAsync(CancellationToken cancellationToken = default);
    Task PopulateModuleContentAsync(Module module, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reconciles modules that have been removed from the synced configuration.
    /// </summary>
    Task ReconcileModuleRemovalsAsync(CancellationToken cancellationToken = default);
    string GetModulePath(Module module);
    /// <summary>
    /// Reads module text for the configuration model that owns it.
    /// </summary>
    Task<string> ReadModuleTextAsync(IConfigurationModel owner, string path, CancellationToken cancellationToken = default);
}
