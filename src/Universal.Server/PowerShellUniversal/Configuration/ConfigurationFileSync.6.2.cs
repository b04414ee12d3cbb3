/*
 * Deletes a directory from the configuration repository. It first checks the path and gathers the
 * text-backed resource files and the database-stored assets under it. It refuses when they belong
 * to more than one resource or include module content. It then deletes the single resource,
 * removes the asset rows and resynchronizes. Last, while holding _gate, it removes the directories
 * returned by ValidateDirectoryDeletionAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Services.Configuration;

namespace PowerShellUniversal.Configuration;

public partial class ConfigurationFileSync : IConfigurationFileSync
{
    public async Task<bool> DeleteDirectoryAsync(string relativePath, CancellationToken cancellationToken = default)
    {
        var relative = ValidateEdit(relativePath, false);
        using var scope = _serviceProvider.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
        var textFiles = (await GetTextFilesAsync(scope.ServiceProvider))
            .Where(file => file.Content is not null && IsWithin(file.Path, relative)).ToArray();
        // Files are grouped by resource type and id, and at most one group is allowed, so a
        // directory holding files of two resources is rejected.
        var resourceGroups = textFiles.GroupBy(file => (file.ResourceType, file.ResourceId)).ToArray();
        if (resourceGroups.Length > 1)
        {
            throw new InvalidOperationException("Delete configuration resources through their resource editors before deleting the containing directory.");
        }
        var assets = (await database.GetTable<ConfigurationFile>().GetAsync())
            .Where(file => IsWithin(file.Path, relative)).ToArray();
        if (assets.Any(asset => IsWithin(asset.Path, ModulePackages) || IsWithin(asset.Path, "Modules")))
        {
            throw ModuleError("External");
        }

        var directory = Path.Combine(_repository.RepositoryDirectory, relative);
        var externalFiles = Directory.Exists(directory)
            ? await ValidateDirectoryDeletionAsync(directory, textFiles.Select(file => file.Path).Concat(assets.Select(file => file.Path)), cancellationToken)
            : [];
        // If nothing managed or external exists under the path, the call throws instead of
        // returning true.
        if (textFiles.Length == 0 && assets.Length == 0 && externalFiles.Count == 0)
        {
            throw new FileNotFoundException("No managed file exists at this path.", relative);
        }

        foreach (var group in resourceGroups)
        {
            // When a file in the group deletes the whole resource, that single call replaces
            // deleting each file one by one.
            var editor = group.FirstOrDefault(file => file.DeletesResource);
            if (editor is not null)
            {
                await editor.Delete();
                continue;
            }

            foreach (var file in group)
            {
                await file.Delete();
            }
        }

        await database.GetTable<ConfigurationFile>().DeleteRangeAsync(assets);
        await SynchronizeAsync(cancellationToken);
        // The directories are removed only after synchronization and under _gate. Directory.Delete
        // with recursive false throws if a directory still has entries.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            foreach (var externalFile in externalFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var externalDirectory = Path.Combine(_repository.RepositoryDirectory, ValidateEdit(externalFile, false));
                if (Directory.Exists(externalDirectory))
                {
                    Directory.Delete(externalDirectory, false);
                }
            }
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }
}
