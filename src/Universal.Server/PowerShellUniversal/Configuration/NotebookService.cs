/*
 * Handles create, update, delete and read calls for Notebook records, and runs each change inside
 * ManagementModelMutation.RunAsync. Create and update call Validate before any write. Update and
 * delete first load the stored row and throw NotFound if it is missing. Each change pauses the
 * configuration watcher while the database write runs, and also while the file is serialized when
 * context.Serialize is set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<Notebook>), ServiceLifetime.Transient, true)]
    public class NotebookService : IModelService<Notebook>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        private readonly IConfigurationSystemWatcher _watcher;

        public NotebookService(IDatabase database, IPowerShellSerializer serializer, IConfigurationSystemWatcher watcher)
        {
            _database = database;
            _serializer = serializer;
            _watcher = watcher;
        }

        [Permission("notebooks", "create")]
        public Task<Notebook> CreateAsync(ModelOperationContext<Notebook> context)
        {
            return ManagementModelMutation.RunAsync(async () =>
            {
                Validate(context.Item);
                // The pause handle is disposed when the lambda returns, so the pause covers both
                // the insert and the optional file write that follows it.
                using var watcher = _watcher.Pause();
                // Returns the row that InsertAsync produces, whereas UpdateAsync returns the
                // caller's item.
                var item = await _database.GetTable<Notebook>().InsertAsync(context.Item);
                if (context.Serialize) await _serializer.SerializeToFileAsync<Notebook, string>(e => e.Name);
                return item;
            });
        }

        [Permission("notebooks", "update")]
        public Task<Notebook> UpdateAsync(ModelOperationContext<Notebook> context)
        {
            return ManagementModelMutation.RunAsync(async () =>
            {
                var old = await _database.GetTable<Notebook>().GetAsync(context.Item.Id)
                    ?? throw new InvalidOperationException("Notebook.NotFound");
                // The ReadOnly and SourceModule guard applies only when Serialize is set, so a
                // call with Serialize false can still change such a notebook.
                if (context.Serialize && (old.ReadOnly || !string.IsNullOrWhiteSpace(old.SourceModule)))
                    throw new InvalidOperationException("Notebook.ReadOnly");
                // Validation runs after the existence check, so a missing id reports NotFound even
                // when the new values are also invalid.
                Validate(context.Item);
                using var watcher = _watcher.Pause();
                await _database.GetTable<Notebook>().UpdateAsync(context.Item);
                if (context.Serialize) await _serializer.SerializeToFileAsync<Notebook, string>(item => item.Name);
                return context.Item;
            });
        }

        [Permission("notebooks", "delete")]
        public Task DeleteAsync(ModelOperationContext<Notebook> context)
        {
            return ManagementModelMutation.RunAsync(async () =>
            {
                var item = await _database.GetTable<Notebook>().GetAsync(context.Item.Id)
                    ?? throw new InvalidOperationException("Notebook.NotFound");
                if (context.Serialize && (item.ReadOnly || !string.IsNullOrWhiteSpace(item.SourceModule)))
                    throw new InvalidOperationException("Notebook.ReadOnly");
                using var watcher = _watcher.Pause();
                // Deletes the stored copy loaded above, so only the Id of the passed item is used.
                await _database.GetTable<Notebook>().DeleteAsync(item);
                if (context.Serialize) await _serializer.SerializeToFileAsync<Notebook, string>(item => item.Name);
            });
        }

        [Permission("notebooks", "read")]
        public async Task<Notebook?> Get(LongRequest id) => await _database.GetTable<Notebook>().GetAsync((long)id);

        [Permission("notebooks", "read")]
        public async Task<IEnumerable<Notebook>> GetAll() => await _database.GetTable<Notebook>().GetAsync();

        void Validate(Notebook item)
        {
            // Length limits are checked before the trim, so a 256-character name padded with
            // spaces passes and is then shortened. Content may hold up to 1048576 characters, and
            // null content counts as zero.
            if (string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 256 || (item.Content?.Length ?? 0) > 1048576)
                throw new ArgumentException("Notebook.InvalidProperties");
            item.Name = item.Name.Trim();
            // A notebook may set an identity or list roles, not both, though an identity with an
            // empty role list is accepted.
            if (!string.IsNullOrWhiteSpace(item.Identity) && item.Role?.Count > 0) throw new ArgumentException("Notebook.IdentityOrRoles");
            // Compares the trimmed name without regard to case and skips the row with the same Id,
            // so an update can keep its own name, while "Report" and "report " collide.
            if (_database.GetTable<Notebook>().Get().Any(other => other.Id != item.Id && string.Equals(other.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Notebook.DuplicateName");
        }
    }
}
