/*
 * Manages tag records. Create, update and delete each pass through a permission attribute and are
 * run inside ManagementModelMutation.RunWithConfigurationAsync, and when the context's Serialize
 * flag is set they rewrite the tag configuration file. Renaming or deleting a tag then walks every
 * script, dashboard, endpoint, variable and portal page, edits its tag list and saves it through
 * that type's own IModelService with the same Serialize flag. Reads go straight to the tag table.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using System;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<Tag>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
    public class TagService : IModelService<Tag>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        /// <summary>
        /// Used inside RemoveTags and RenameTags to resolve the IModelService for each taggable
        /// type at call time.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public TagService(IDatabase database, IPowerShellSerializer serializer, IServiceProvider serviceProvider)
        {
            _database = database;
            _serializer = serializer;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The permission attribute names the settings.tags scope and action; the work itself is in
        /// CreateCoreAsync, which runs inside RunWithConfigurationAsync.
        /// </summary>
        [Permission("settings.tags", "create")]
        public Task<Tag> CreateAsync(ModelOperationContext<Tag> context) => ManagementModelMutation.RunWithConfigurationAsync(() => CreateCoreAsync(context));

        private async Task<Tag> CreateCoreAsync(ModelOperationContext<Tag> context)
        {
            var model = context.Item;

            // Tag names must be unique, so a duplicate create throws before anything is inserted
            // or written. Update applies the same check against the other tags.
            if (_database.Any<Tag>(m => m.Name == model.Name))
            {
                throw new Exception("Tag already exists.");
            }

            // The model returned by the insert replaces the incoming one, so the caller receives
            // the stored item.
            model = await _database.InsertAsync(model);

            if (context.Serialize)
            {
                // The call takes no item argument, so the tag file is written from the stored set
                // of tags as a whole, with Name passed as the selector.
                await _serializer.SerializeToFileAsync<Tag, string>(m => m.Name);
            }

            return model;
        }

        [Permission("settings.tags", "delete")]
        public Task DeleteAsync(ModelOperationContext<Tag> context) => ManagementModelMutation.RunWithConfigurationAsync(() => DeleteCoreAsync(context));

        private async Task DeleteCoreAsync(ModelOperationContext<Tag> context)
        {
            var model = context.Item;

            // The tag row is deleted before references are stripped, so if a RemoveTags call fails
            // partway, the tag is already gone while some resources still carry its name.
            await _database.DeleteAsync<Tag>(model);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Tag, string>(m => m.Name);
            }

            // Each taggable type is cleaned in this fixed order, with one awaited update for each
            // affected item.
            await RemoveTags<Script>(model.Name, context.Serialize);
            await RemoveTags<Dashboard>(model.Name, context.Serialize);
            await RemoveTags<Endpoint>(model.Name, context.Serialize);
            await RemoveTags<Variable>(model.Name, context.Serialize);
            await RemoveTags<PortalPage>(model.Name, context.Serialize);
        }

        /// <summary>
        /// Loads every item of T. Each item whose Tags list contains the name has it removed and is
        /// saved through IModelService&lt;T&gt;.UpdateAsync with the caller's Serialize flag. Items
        /// with null Tags, or without the tag, are not saved.
        /// </summary>
        private async Task RemoveTags<T>(string tag, bool serialize) where T : class, IModel, ITaggable
        {
            var service = _serviceProvider.GetRequiredService<IModelService<T>>();

            foreach (var model in _database.Get<T>())
            {
                if (model?.Tags != null && model.Tags.Contains(tag))
                {
                    model.Tags.Remove(tag);

                    await service.UpdateAsync(new ModelOperationContext<T>(model) { Serialize = serialize });
                }
            }
        }

        [Permission("settings.tags", "update")]
        public Task<Tag> UpdateAsync(ModelOperationContext<Tag> context) => ManagementModelMutation.RunWithConfigurationAsync(() => UpdateCoreAsync(context));

        private async Task<Tag> UpdateCoreAsync(ModelOperationContext<Tag> context)
        {
            // The old name is read from the stored row before the update because RenameTags needs
            // it to find resources still tagged with the previous name.
            var oldName = _database.GetTable<Tag>().Get(context.Item.Id).Name;
            var model = context.Item;

            // The check excludes this tag's own Id, so saving a tag without changing its name
            // passes.
            if (_database.Any<Tag>(m => m.Name == model.Name && m.Id != model.Id))
            {
                throw new Exception("Tag already exists.");
            }

            await _database.UpdateAsync<Tag>(model);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Tag, string>(m => m.Name);
            }

            // The rename spreads only after the tag row is saved. For example, renaming 'prod' to
            // 'production' turns an item tagged ['prod','web'] into ['web','production'].
            await RenameTags<Script>(model.Name, oldName, context.Serialize);
            await RenameTags<Dashboard>(model.Name, oldName, context.Serialize);
            await RenameTags<Endpoint>(model.Name, oldName, context.Serialize);
            await RenameTags<Variable>(model.Name, oldName, context.Serialize);
            await RenameTags<PortalPage>(model.Name, oldName, context.Serialize);

            return model;
        }

        /// <summary>
        /// If an item already has newTag, the old tag is only dropped, so the name is not
        /// duplicated. If newTag equals oldTag, the tag is removed, re-added at the end, and the
        /// item is still saved.
        /// </summary>
        private async Task RenameTags<T>(string newTag, string oldTag, bool serialize) where T : class, IModel, ITaggable
        {
            var service = _serviceProvider.GetRequiredService<IModelService<T>>();

            foreach (var model in _database.Get<T>())
            {
                if (model?.Tags != null && model.Tags.Contains(oldTag))
                {
                    model.Tags.Remove(oldTag);
                    if (!model.Tags.Contains(newTag))
                    {
                        model.Tags.Add(newTag);
                    }

                    await service.UpdateAsync(new ModelOperationContext<T>(model) { Serialize = serialize });
                }
            }
        }

        /// <summary>
        /// Reads do not go through RunWithConfigurationAsync and query the tag table directly.
        /// </summary>
        [Permission("settings.tags", "read")]
        public async Task<Tag> Get(LongRequest id) => await _database.GetTable<Tag>().GetAsync(id);

        [Permission("settings.tags", "read")]
        public async Task<System.Collections.Generic.IEnumerable<Tag>> GetAll() => await _database.GetTable<Tag>().GetAsync();
    }
}
