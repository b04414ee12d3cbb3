using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

/// <summary>
/// One repository file, .universal/&lt;FileName&gt;, kept in step with the table of T. In repository
/// mode a read runs the file through the serializer and applies the difference to the database
/// (removals, then additions, then updates of the [SerializerHint] properties); a write rewrites
/// the whole file from the table. In database mode the table is authoritative: a read only
/// initializes it, importing the file once while a repository import is pending.
/// </summary>
public abstract class ConfigurationScript<T> : IConfigurationScript where T : IModel
{
    private readonly IConfigurationService _configService;

    protected ConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<T>> logger, IServiceProvider serviceProvider)
    {
        _configService = configurationService;
        Database = database;
        Logger = logger;
        ServiceProvider = serviceProvider;
    }

    protected ConfigurationScript(IServiceProvider serviceProvider)
        : this(serviceProvider.GetRequiredService<IConfigurationService>(), serviceProvider.GetRequiredService<IDatabase>(),
            serviceProvider.GetRequiredService<ILogger<ConfigurationScript<T>>>(), serviceProvider)
    {
    }

    public abstract string FileName { get; }

    public abstract IEnumerable<T> GetExistingItems();

    public Type Type => typeof(T);

    public string Description => Type.GetResourceDescription();

    public string CommandName => Type.GetResourceCommandName();

    protected IDatabase Database { get; }
    protected ILogger Logger { get; }
    protected IServiceProvider ServiceProvider { get; }
    protected string RepositoryPath => _configService.RepositoryDirectory;

    /// <summary>
    /// The feature this file belongs to; a disabled feature is not read.
    /// </summary>
    protected virtual Features? Feature => null;

    /// <summary>
    /// True when the database, not the repository, holds this type (Data:Persistence = Database).
    /// </summary>
    protected bool IsDatabaseConfiguration => ServiceProvider.GetRequiredService<IConfigurationPersistencePolicy>().IsDatabase<T>();

    /// <summary>
    /// Defaults are seeded only into an empty table, and only when nothing else defines the items:
    /// in repository mode the file had no content, in database mode the database was never
    /// initialized.
    /// </summary>
    protected bool ShouldCreateDefaultItems => !GetExistingItems().Any() &&
        (IsDatabaseConfiguration ? Database.GetTable<SystemSettings>().FirstOrDefault()?.DatabaseInitialized != true : !_fileHasContent);

    private bool _fileHasContent;

    public virtual bool ShouldRead(string relativePath)
    {
        var fullPath = Path.Combine(".universal", FileName);
        return fullPath.Equals(relativePath, StringComparison.OrdinalIgnoreCase);
    }

    public IEnumerable<IModel> GetExistingModels(string filter = null)
    {
        return GetExistingItems().Where(item => ModelFilter.MatchesFilter(item, filter)).Cast<IModel>();
    }

    protected virtual Task OnWriteBeforeAsync(T item, Identity identity) => Task.CompletedTask;
    protected virtual Task OnWriteAfterAsync(T item) => Task.CompletedTask;
    protected virtual Task OnRemoveBeforeAsync(T item) => Task.CompletedTask;
    protected virtual Task OnRemoveAfterAsync(T item) => Task.CompletedTask;
    protected virtual Task OnReadBeforeAllAsync(SyncContext syncContext) => Task.CompletedTask;
    protected virtual Task<bool> OnReadBeforeDeleteAsync(T item) => Task.FromResult(true);
    protected virtual Task OnReadAfterDeleteAsync(T item) => Task.CompletedTask;
    protected virtual Task<bool> OnReadBeforeAddAsync(SyncContext syncContext, T item) => Task.FromResult(true);
    protected virtual Task OnReadAfterAddAsync(T item) => Task.CompletedTask;
    protected virtual Task<bool> OnReadBeforeUpdateAsync(T item, T existingItem) => Task.FromResult(true);
    protected virtual Task OnReadAfterUpdateAsync(T item) => Task.CompletedTask;
    protected virtual Task OnReadAfterAllAsync(SyncContext syncContext) => Task.CompletedTask;

    /// <summary>
    /// Runs after every read with the items added, updated or removed by it.
    /// </summary>
    protected virtual Task OnReadAfterAllAsync(IEnumerable<T> changedItems, SyncContext syncContext) => OnReadAfterAllAsync(syncContext);
    protected virtual Task OnReadFailed() => Task.CompletedTask;
    protected virtual Task<IEnumerable<T>> OnReadItemsAsync(SyncContext syncContext, IEnumerable<T> items) => Task.FromResult(items);
    protected virtual IEnumerable<T> GetDefaultItems() => Array.Empty<T>();

    /// <summary>
    /// Prepares an item read from the repository before it is compared with the stored one.
    /// </summary>
    protected virtual Task PrepareRepositoryComparisonAsync(SyncContext context, T item, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Prepares an item read from the repository before it is imported into the database.
    /// </summary>
    protected virtual Task PrepareRepositoryImportAsync(SyncContext context, T item, CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// True when the file's item carries the same [SerializerHint] values as the stored one.
    /// </summary>
    protected virtual bool RepositoryContentEquals(T item, T existingItem)
    {
        return HintedProperties.All(property => ConfigurationValues.ValueEquals(property.GetValue(item), property.GetValue(existingItem)));
    }

    /// <summary>
    /// Database mode: imports the repository file while an import is pending. A null result lets
    /// the read go on with InitializeDatabaseAsync(CancellationToken).
    /// </summary>
    protected virtual Task<ConfigurationResult?> InitializeDatabaseAsync(SyncContext syncContext, CancellationToken cancellationToken)
    {
        return ImportRepositoryOnInitializationAsync(syncContext, cancellationToken);
    }

    /// <summary>
    /// Database mode: prepares the stored items on every read.
    /// </summary>
    protected virtual Task InitializeDatabaseAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    protected async Task<ConfigurationResult?> ImportRepositoryOnInitializationAsync(SyncContext syncContext, CancellationToken cancellationToken)
    {
        if (Database.GetTable<SystemSettings>().FirstOrDefault()?.RepositoryImportPending != true)
        {
            return null;
        }

        return await ReadRepositoryAsync(syncContext, true, cancellationToken);
    }

    /// <summary>
    /// Runs the work unless a newer sync has superseded this one.
    /// </summary>
    protected async Task RunReconciliationAsync(SyncContext syncContext, Func<Task> work)
    {
        if (!syncContext.IsCurrent)
        {
            return;
        }

        await work();
    }

    protected void LogDefaultItemsSeeded(int count)
    {
        Logger.LogInformation("Created {Count} default {Type} item(s).", count, typeof(T).Name);
    }

    public Task WriteAsync(object item, Identity identity) => WriteAsync((T)item, identity);

    public Task RemoveAsync(object item, Identity identity) => RemoveAsync((T)item, identity);

    protected async Task WriteAsync(T item, Identity identity)
    {
        await OnWriteBeforeAsync(item, identity);

        var items = GetExistingItems().ToList();
        var index = items.FindIndex(x => x.Id == item.Id);
        if (index >= 0)
        {
            items[index] = item;
        }
        else
        {
            items.Add(item);
        }

        await WriteFileAsync(items);
        await OnWriteAfterAsync(item);
    }

    protected async Task RemoveAsync(T item, Identity identity)
    {
        var items = GetExistingItems().Where(m => !m.Equals(item)).ToList();
        await OnRemoveBeforeAsync(item);
        await WriteFileAsync(items);
        await OnRemoveAfterAsync(item);
    }

    /// <summary>
    /// The file's text as the stored items give it.
    /// </summary>
    public string GetText() => HasTable ? Serializer.Serialize(GetExistingItems()) : null;

    /// <summary>
    /// False when the database keeps no table of T, so there is nothing to read into or write from.
    /// </summary>
    private bool HasTable => Database.GetTable<T>() != null;

    public async Task ExportToRepositoryAsync()
    {
        await WriteFileAsync(GetExistingItems());
    }

    /// <summary>
    /// Empties the table.
    /// </summary>
    public virtual async Task ResetAsync()
    {
        if (!HasTable) return;
        foreach (var item in GetExistingItems())
        {
            await Database.DeleteAsync(item);
        }
    }

    private IPowerShellSerializer<T> Serializer => ServiceProvider.GetRequiredService<IPowerShellSerializer<T>>();

    private Task WriteFileAsync(IEnumerable<T> items)
    {
        return Serializer.ExportToFileAsync(items, Path.Combine(RepositoryPath, ".universal", FileName));
    }

    /// <summary>
    /// Performs a full read of the file for T.
    /// </summary>
    public virtual async Task<ConfigurationResult> ReadAsync(SyncContext syncContext, CancellationToken cancellationToken = default)
    {
        var notFeature = Feature is { } feature && ServiceProvider.GetService<IFeaturesService>()?.IsFeatureDisabled(feature) == true;
        if (notFeature)
        {
            return new ConfigurationResult { Success = true, Type = typeof(T).Name };
        }

        if (!HasTable)
        {
            return new ConfigurationResult { Success = false, Error = $"The database keeps no {typeof(T).Name}.", Type = typeof(T).Name };
        }

        try
        {
            if (IsDatabaseConfiguration)
            {
                var imported = await InitializeDatabaseAsync(syncContext, cancellationToken);
                if (imported != null)
                {
                    return imported;
                }

                await InitializeDatabaseAsync(cancellationToken);
                await OnReadAfterAllAsync(Array.Empty<T>(), syncContext);
                return new ConfigurationResult { Success = true, Type = typeof(T).Name };
            }

            return await ReadRepositoryAsync(syncContext, false, cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to read configuration file. {FileName}", FileName);
            try
            {
                await OnReadFailed();
            }
            catch (Exception failed)
            {
                Logger.LogError(failed, "Recovering from the failed read of {FileName} failed.", FileName);
            }

            var notificationService = ServiceProvider.GetService<INotificationService>();
            if (notificationService != null)
            {
                await notificationService.ConfigurationError(FileName, ex.Message, ex.StackTrace);
            }

            return new ConfigurationResult { Success = false, Error = ex.Message, Type = typeof(T).Name };
        }
    }

    private static PropertyInfo[] HintedProperties { get; } = typeof(T).GetProperties()
        .Where(m => m.CanWrite && m.GetCustomAttributes(false).Any(a => a is SerializerHintAttribute)).ToArray();

    private async Task<ConfigurationResult> ReadRepositoryAsync(SyncContext syncContext, bool import, CancellationToken cancellationToken)
    {
        var result = new ConfigurationResult { Success = true, Type = typeof(T).Name };
        Logger.LogDebug("Reading configuration file {FileName}", FileName);

        var rootPath = syncContext.RootPath ?? RepositoryPath;
        var path = Path.Combine(rootPath, ".universal", FileName);

        var text = File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken) : null;
        _fileHasContent = !string.IsNullOrWhiteSpace(text);

        IEnumerable<T> items = Array.Empty<T>();
        if (_fileHasContent)
        {
            var read = Serializer.Deserialize(path, rootPath, true, syncContext.Runspace, () => syncContext.IsCurrent, failOnErrors: true);
            if (read.Superseded)
            {
                return new ConfigurationResult { Success = true, Superseded = true, Type = typeof(T).Name };
            }

            if (!read.Success)
            {
                throw new InvalidOperationException(read.Error);
            }

            items = read.Items;
        }

        var fileItems = (await OnReadItemsAsync(syncContext, items)).ToList();

        // Items of modules are read with the module; a repository read leaves them alone.
        var moduleName = syncContext.Module?.Name;
        var existingItems = GetExistingItems().Where(m => string.Equals((m as IConfigurationModel)?.Module, moduleName, StringComparison.OrdinalIgnoreCase)).ToList();

        if (fileItems.Count == 0 && !_fileHasContent && existingItems.Count == 0)
        {
            await OnReadAfterAllAsync(Array.Empty<T>(), syncContext);
            return result;
        }

        await OnReadBeforeAllAsync(syncContext);

        var changed = new List<T>();
        foreach (var removeItem in existingItems.Where(m => !fileItems.Contains(m)).ToList())
        {
            if (!syncContext.IsCurrent)
            {
                result.Superseded = true;
                return result;
            }

            if (await OnReadBeforeDeleteAsync(removeItem))
            {
                await Database.DeleteAsync(removeItem);
                await OnReadAfterDeleteAsync(removeItem);
                changed.Add(removeItem);
            }
        }

        foreach (var item in fileItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!syncContext.IsCurrent)
            {
                result.Superseded = true;
                return result;
            }

            if (import)
            {
                await PrepareRepositoryImportAsync(syncContext, item, cancellationToken);
            }
            else
            {
                await PrepareRepositoryComparisonAsync(syncContext, item, cancellationToken);
            }

            var existing = existingItems.FirstOrDefault(m => m.Equals(item));
            if (existing == null)
            {
                if (await OnReadBeforeAddAsync(syncContext, item))
                {
                    await Database.InsertAsync(item);
                    await OnReadAfterAddAsync(item);
                    changed.Add(item);
                }
            }
            else if (!RepositoryContentEquals(item, existing) && await OnReadBeforeUpdateAsync(item, existing))
            {
                // Only the [SerializerHint] properties come from the file; the stored item keeps
                // the rest.
                foreach (var property in HintedProperties)
                {
                    property.SetValue(existing, property.GetValue(item));
                }

                await Database.UpdateAsync(existing);
                await OnReadAfterUpdateAsync(existing);
                changed.Add(existing);
            }
        }

        await OnReadAfterAllAsync(changed, syncContext);
        return result;
    }
}
