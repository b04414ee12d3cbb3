/*
 * Manages tags and keeps the tag lists on other items in step with them. Create rejects a
 * duplicate name, then inserts. Update and delete write the tag table, rewrite the tags file when
 * Serialize is set, and then walk scripts, dashboards, endpoints, variables and portal pages. On
 * each item that carries the tag, the tag is renamed or removed. These item changes go through
 * each type's own model service, which is given the caller's Serialize flag. Every public method
 * carries a settings.tags permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;
using UniversalAutomation.Services;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation.Services
{
    [Service(typeof(IModelService<Tag>), ServiceLifetime.Transient, true)]
    public class TagService : IModelService<Tag>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        private readonly IServiceProvider _serviceProvider;

        public TagService(IDatabase database, IPowerShellSerializer serializer, IServiceProvider serviceProvider)
        {
            _database = database;
            _serializer = serializer;
            _serviceProvider = serviceProvider;
        }

        [Permission("settings.tags", "create")]
        public async Task<Tag> CreateAsync(ModelOperationContext<Tag> context)
        {
            var item = context.Item;

            // A duplicate name throws before anything is written.
            if (_database.Any<Tag>(m => m.Name == item.Name))
            {
                throw new Exception("Tag already exists.");
            }

            item = await _database.InsertAsync(item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Tag, string>(m => m.Name!);
            }

            return item;
        }


        [Permission("settings.tags", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Tag> context)
        {
            var item = context.Item;

            await _database.DeleteAsync(item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Tag, string>(m => m.Name!);
            }

            // Once the tag row is gone, each taggable type is cleaned so no item still lists the
            // deleted name.
            await RemoveTags<Script>(item.Name, context.Serialize);
            await RemoveTags<Dashboard>(item.Name, context.Serialize);
            await RemoveTags<Endpoint>(item.Name, context.Serialize);
            await RemoveTags<Variable>(item.Name, context.Serialize);
            await RemoveTags<PortalPage>(item.Name, context.Serialize);
        }

        /// <summary>
        /// Loads every item of type T and updates only those whose Tags list contains the tag. Null
        /// items and items with a null Tags list are skipped.
        /// </summary>
        private async Task RemoveTags<T>(string tag, bool serialize) where T : class, IModel, ITaggable
        {
            var modelService = _serviceProvider.GetRequiredService<IModelService<T>>();

            var items = _database.Get<T>();

            foreach (var item in items)
            {
                if (item?.Tags != null && item.Tags.Contains(tag))
                {
                    item.Tags.Remove(tag);

                    await modelService.UpdateAsync(new ModelOperationContext<T>(item) { Serialize = serialize });
                }
            }
        }

        [Permission("settings.tags", "update")]
        public async Task<Tag> UpdateAsync(ModelOperationContext<Tag> context)
        {
            // The stored name is read by id before the new item overwrites it, so items can be
            // retagged from the old name to the new one.
            var oldName = _database.GetTable<Tag>().Get(context.Item.Id).Name;

            var item = context.Item;

            await _database.UpdateAsync(item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Tag, string>(m => m.Name!);
            }

            // Retagging runs on every update, even when the name is unchanged. In that case the
            // tag is removed and added back, and each item carrying it is still updated.
            await RenameTags<Script>(item.Name!, oldName!, context.Serialize);
            await RenameTags<Dashboard>(item.Name!, oldName!, context.Serialize);
            await RenameTags<Endpoint>(item.Name!, oldName!, context.Serialize);
            await RenameTags<Variable>(item.Name!, oldName!, context.Serialize);
            await RenameTags<PortalPage>(item.Name!, oldName!, context.Serialize);

            return item;
        }

        private async Task RenameTags<T>(string newTag, string oldTag, bool serialize) where T : class, IModel, ITaggable
        {
            var modelService = _serviceProvider.GetRequiredService<IModelService<T>>();

            var items = _database.Get<T>();

            foreach (var item in items)
            {
                // The old tag is swapped for the new one, which is only added if the item does not
                // already carry it.
                if (item?.Tags != null && item.Tags.Contains(oldTag))
                {
                    item.Tags.Remove(oldTag);
                    if (!item.Tags.Contains(newTag))
                    {
                        item.Tags.Add(newTag);
                    }

                    await modelService.UpdateAsync(new ModelOperationContext<T>(item) { Serialize = serialize });
                }
            }
        }

        [Permission("settings.tags", "read")]
        public async Task<Tag> Get(LongRequest id)
        {
            return await _database.GetTable<Tag>().GetAsync(id);
        }

        [Permission("settings.tags", "read")]
        public async Task<IEnumerable<Tag>> GetAll()
        {
            return await _database.GetTable<Tag>().GetAsync();
        }
    }
}
