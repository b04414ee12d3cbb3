/*
 * Keeps one kind of configuration record in sync between the database and a PowerShell script file
 * under the repository's .universal folder. Writes and removals load the current records through
 * GetExistingItems, change that list, serialize all of it back to the file and stage a git commit.
 * ReadAsync goes the other way: it parses the file, merges items queued by PushItem, and deletes,
 * inserts or updates database records to match, calling the virtual hooks around each step.
 * Subclasses supply FileName and GetExistingItems, and by default the hooks do nothing or allow
 * the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

public abstract class ConfigurationScript<T> : IConfigurationScript where T: IModel
{
    private readonly IConfigurationService _configService;
    private readonly IGitService _gitService;
    
    /// <summary>
    /// File name relative to the .universal folder; it is joined to the repository path for every
    /// read and write, and ShouldRead matches against it.
    /// </summary>
    public abstract string FileName { get; }
    
    protected abstract IEnumerable<T> GetExistingItems();

    /// <summary>
    /// Matches when the repository-relative path equals .universal joined with FileName using the
    /// platform separator, ignoring case; on Windows, for example, both
    /// '.universal\accessControls.ps1' and '.UNIVERSAL\ACCESSCONTROLS.PS1' match.
    /// </summary>
    public virtual bool ShouldRead(string relativePath)
    {
        var fullPath = Path.Combine(".universal", FileName);
        return fullPath.Equals(relativePath, StringComparison.OrdinalIgnoreCase);
    }

    public Type Type => typeof(T);

    protected virtual Task BeforeReadAsync(bool initialSync)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task OnWriteBeforeAsync(T item)
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnWriteAfterAsync(T item)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task OnRemoveBeforeAsync(T item)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task OnRemoveAfterAsync(T item)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task OnReadBeforeAllAsync(bool initialSync)
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// The OnReadBefore hooks return whether ReadAsync may go ahead; returning false skips the
    /// database change and the matching after-hook for that item only.
    /// </summary>
    protected virtual async Task<bool> OnReadBeforeDeleteAsync(T item)
    {
        await Task.CompletedTask;
        return true;
    }
    
    protected virtual Task OnReadAfterDeleteAsync(T item)
    {
        return Task.CompletedTask;
    }

    protected virtual async Task<bool> OnReadBeforeAddAsync(T item)
    {
        await Task.CompletedTask;
        return true;
    }
    
    protected virtual Task OnReadAfterAddAsync(T item)
    {
        return Task.CompletedTask;
    }

    protected virtual async Task<bool> OnReadBeforeUpdateAsync(T item, T existingItem)
    {
        await Task.CompletedTask;
        return true;
    }
    
    protected virtual Task OnReadAfterUpdateAsync(T item)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task OnReadAfterAllAsync(bool initialSync)
    {
        return Task.CompletedTask;
    }
    
    protected virtual Task OnReadFailed()
    {
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// ReadAsync inserts these only when the file is absent or empty, no items were pushed, and the
    /// database holds none of this type.
    /// </summary>
    protected virtual IEnumerable<T> GetDefaultItems()
    {
        return new T[0];
    }

    protected IDatabase Database { get; }
    protected ILogger Logger { get; }
    /// <summary>
    /// Read from configuration on each access rather than cached, so a changed setting applies to
    /// the next operation.
    /// </summary>
    protected string RepositoryPath => _configService.GetSetting(ConfigurationSetting.RepositoryPath);
    protected IServiceProvider ServiceProvider { get; }
    /// <summary>
    /// Filled by PushItem and emptied by popping during the next ReadAsync, so each pushed item is
    /// used once and the items arrive in reverse push order.
    /// </summary>
    private Stack<T> _customItems = new Stack<T>();

    public ConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<T>> logger,
        IServiceProvider serviceProvider)
    {
        _configService = configurationService;
        Database = database;
        _gitService = gitService;
        Logger = logger;
        ServiceProvider = serviceProvider;
    }

    /// <summary>
    /// Non-generic entry point; the cast throws InvalidCastException when item is not a T.
    /// </summary>
    public Task WriteAsync(object item, Identity identity)
    {
        return WriteAsync((T)item, identity);
    }
    
    public Task RemoveAsync(object item, Identity identity)
    {
        return RemoveAsync((T)item, identity);
    }

    /// <summary>
    /// Upserts one item by rewriting the whole file from the current records with this item
    /// replaced or appended, then committing.
    /// </summary>
    protected async Task WriteAsync(T item, Identity identity)
    {
        // Save the file
        string rootDirectory = Path.Combine(_configService.GetSetting(ConfigurationSetting.RepositoryPath), ".universal");
        if (!Directory.Exists(rootDirectory))
        {
            Directory.CreateDirectory(rootDirectory);
        }
        
        // Runs before the scope exists, so if this hook throws there is nothing to dispose and no
        // file is written.
        await OnWriteBeforeAsync(item);
        
        // The URL validator is resolved from this scope, and the finally block releases the scope
        // whether or not the write succeeds.
        var scope = ServiceProvider.CreateScope();

        try
        {
            scope.ServiceProvider.GetRequiredService<IUrlValidator>()
                .Validate(item);
        
            var items = GetExistingItems().ToList();
            // Matching here is by Id, while RemoveAsync and ReadAsync match with Equals. Example:
            // existing Ids 1, 2, 3 and an item with Id 2 give index 1, so that slot is replaced;
            // an item with Id 4 gives -1 and is appended.
            var index = items.ToList().FindIndex(x => x.Id == item.Id);

            if (index >= 0)
            {
                items[index] = item;
            }
            else
            {
                items.Add(item);
            }
        
            string path = FileName;
            path = Path.Combine(rootDirectory, path);

            var serializer = new PowerShellSerializer<T>();
            var content = serializer.Serialize(items);
            await WriteAllTextAsync(path, content);

            await OnWriteAfterAsync(item);
            // The commit happens only after the file write and the after-hook succeed; an
            // exception earlier skips it.
            _gitService.StageAndCommit(identity);
        }
        finally
        {
            scope.Dispose();
            
        }

        
    }

    /// <summary>
    /// Rewrites the file without the item and commits; it does not delete anything from the
    /// database itself.
    /// </summary>
    protected async Task RemoveAsync(T item, Identity identity)
    {
        var existingItems = GetExistingItems();
        
        // Filters with Equals, so every stored item equal to the given one is left out.
        var updatedItems = existingItems.Where(m => !m.Equals(item));        
        string rootDirectory = Path.Combine(_configService.GetSetting(ConfigurationSetting.RepositoryPath), ".universal");

        string path = FileName;
        path = Path.Combine(rootDirectory, path);
        
        var serializer = new PowerShellSerializer<T>();
        var content = serializer.Serialize(updatedItems);

        // The file content has already been produced before this hook runs.
        await OnRemoveBeforeAsync(item);
        await WriteAllTextAsync(path, content);
        await OnRemoveAfterAsync(item);
        
        _gitService.StageAndCommit(identity);
    }
    
    /// <summary>
    /// Performs a full file sync for the specified model
    /// </summary>
    public async Task<ConfigurationResult> ReadAsync(bool initialSync = false)
    {
        // Only the catch block sets this to failure, so the early returns below report success.
        var result = new ConfigurationResult();
        result.Success = true;

        try
        {
            Logger.LogDebug($"Reading configuration file {FileName}");
            
            // Check to see if we have a model file
            var repositoryPath = _configService.GetSetting(ConfigurationSetting.RepositoryPath);
            var rootDirectory = Path.Combine(repositoryPath, ".universal");
            var path = Path.Combine(rootDirectory, FileName);

            await BeforeReadAsync(initialSync);

            // A file holding only empty text counts as missing.
            var hasContent = File.Exists(path) && !string.IsNullOrEmpty(File.ReadAllText(path));
            
            // First-run seeding: nothing is in the file, nothing was pushed and nothing is in the
            // database.
            if (!hasContent
                && _customItems.Count == 0 && !GetExistingItems().Any())
            {
                foreach (var item in GetDefaultItems())
                {
                    Database.Insert(item);
                }

                // The after-all hook runs only when seeding actually produced records.
                if (GetExistingItems().Any())
                {
                    await OnReadAfterAllAsync(initialSync);
                }
                
                return result;
            }

            var items = new List<T>();
            
            if (hasContent)
            {
                var serializer = new PowerShellSerializer<T>();
                items = serializer.Deserialize(path, Database, _configService).ToList();
            }
            
            // Pushed items join the parsed file items, so they are added or updated like lines of
            // the file.
            while (_customItems.TryPop(out var customItem))
            {
                items.Add(customItem);
            }

            if (!items.Any() && !hasContent && !GetExistingItems().Any())
            {
                Logger.LogDebug("No changes");
                return result;
            }
            
            await OnReadBeforeAllAsync(initialSync);

            var existingItems = GetExistingItems();
            // Membership uses Contains and therefore Equals, and Where is deferred, so each set is
            // evaluated when its loop runs. Example: database {A, B} and file {B, C} give remove
            // A, add C, update B.
            var removeItems = existingItems.Where(m => !items.Contains(m));
            var addItems = items.Where(m => !existingItems.Contains(m));
            var updateItems = items.Where(m => existingItems.Contains(m));

            foreach (var removeItem in removeItems)
            { 
                var canRemove = await OnReadBeforeDeleteAsync(removeItem);

                if (canRemove)
                {
                    Database.Delete(removeItem);
                    await OnReadAfterDeleteAsync(removeItem);
                }
            }
            
            foreach (var addItem in addItems)
            {
                var canAdd = await OnReadBeforeAddAsync(addItem);

                if (canAdd)
                {
                    Database.Insert(addItem);
                    await OnReadAfterAddAsync(addItem);
                }
            }

            // Only properties marked with SerializerHintAttribute are copied during an update;
            // every other property on the stored record keeps its database value.
            var annotatedProperties = typeof(T).GetProperties()
                .Where(m => m.GetCustomAttributes(false).Any(a => a is SerializerHintAttribute));
            
            foreach (var updateItem in updateItems)
            {
                // The stored instance is changed in place, not replaced by the parsed one, which
                // is why its unannotated properties survive.
                var existing = existingItems.First(x => x.Equals(updateItem));
                var canUpdate = await OnReadBeforeUpdateAsync(updateItem, existing);

                if (canUpdate)
                {
                    foreach (var property in annotatedProperties)
                    {
                        property.SetValue(existing, property.GetValue(updateItem));
                    }
                    
                    Database.Update(existing);
                    await OnReadAfterUpdateAsync(existing);
                }
            }

            // Runs after all removes, adds and updates, even when hooks refused some of them.
            await OnReadAfterAllAsync(initialSync);
        }
        catch (Exception netExc)
        {
            await OnReadFailed();
            Logger.LogError(netExc, $"Failed to read configuration file. {FileName}");
            var notificationService = ServiceProvider.GetRequiredService<INotificationService>();
            await notificationService.ConfigurationError(FileName, netExc.Message);

            result.Success = false;
            result.Error = netExc.Message;
        }
        
        return result;
    }
    
    /// <summary>
    /// Writes the text as UTF-8 preceded by the byte order mark, creating the parent folder first
    /// if needed.
    /// </summary>
    protected async Task WriteAllTextAsync(string filePath, string contents)
    {
        var info = new FileInfo(filePath);

        if (!info.Directory.Exists)
        {
            info.Directory.Create();
        }
        
        var encoding = Encoding.UTF8;
        
        // Truncate empties an existing file so shorter content leaves no old bytes behind; Create
        // is used for a missing file because Truncate fails when the file does not exist.
        using var fs = new FileStream(filePath, File.Exists(filePath) ? FileMode.Truncate : FileMode.Create);
        var preamble = encoding.GetPreamble();
        await fs.WriteAsync(preamble.AsMemory(0, preamble.Length));

        var contentBytes = encoding.GetBytes(contents);
        await fs.WriteAsync(contentBytes.AsMemory(0, contentBytes.Length));
        fs.Close();
    }

    /// <summary>
    /// Resolves a relative path against the optional base path and then the repository path; a
    /// rooted path is returned unchanged.
    /// </summary>
    protected string GetItemPath(string path, string basePath = null)
    {
        if (!Path.IsPathRooted(path))
        {
            if (!string.IsNullOrEmpty(basePath))
            {
                // Leading backslashes are trimmed so Path.Combine does not treat the later part as
                // rooted and drop what comes before it. Example on Windows: basePath '\dir' and
                // path 'a.ps1' give 'dir\a.ps1', and the repository path is then put in front.
                path = Path.Combine(basePath.TrimStart('\\'), path.TrimStart('\\'));
            }
            path = Path.Combine(_configService.GetSetting(ConfigurationSetting.RepositoryPath), path.TrimStart('\\'));
        }

        return path;
    }

    /// <summary>
    /// Queues an item to be merged into the next ReadAsync; the cast throws when item is not a T.
    /// </summary>
    public void PushItem(object item)
    {
        _customItems.Push((T)item);
    }
}
