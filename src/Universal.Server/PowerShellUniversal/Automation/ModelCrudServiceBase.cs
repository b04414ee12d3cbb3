/*
 * Provides create, read, update and delete operations for TModel records in the database. Each
 * write goes to the database first. When the context's Serialize flag is set, the serializer is
 * then called with a Name selector. Delete and update end by calling a subclass hook that receives
 * the name the record had before the change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Automation
{
    public abstract class ModelCrudServiceBase<TModel> : IModelService<TModel> where TModel : class, IConfigurationNameModel
    {
        private IDatabase _database;
        private UniversalAutomation.IPowerShellSerializer _serializer;

        protected abstract Task AfterDeleteAsync(ModelOperationContext<TModel> context, TModel item, string oldName);

        /// <summary>
        /// Subclasses can detect a rename by comparing oldName with item.Name.
        /// </summary>
        protected abstract Task AfterUpdateAsync(ModelOperationContext<TModel> context, TModel item, string oldName);

        protected ModelCrudServiceBase(IDatabase database, UniversalAutomation.IPowerShellSerializer serializer)
        {
            _database = database;
            _serializer = serializer;
        }


        public async Task<TModel> CreateAsync(ModelOperationContext<TModel> context)
        {
            var item = context.Item;

            // A name clash throws before anything is written; the string == comparison is
            // case-sensitive.
            if (_database.Any<TModel>(m => m.Name == item.Name))
            {
                throw new Exception($"{typeof(TModel).Name} already exists.");
            }

            // The record returned by InsertAsync is the one returned to the caller, not the
            // original context item.
            item = await _database.InsertAsync(item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<TModel, string>(m => m.Name);
            }

            return item;
        }

        public async Task DeleteAsync(ModelOperationContext<TModel> context)
        {
            var schedule = context.Item;

            await _database.DeleteAsync(schedule);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<TModel, string>(m => m.Name);
            }

            // For a delete, the current name serves as oldName, since the name did not change.
            await AfterDeleteAsync(context, schedule, schedule.Name);
        }

        public async Task<TModel> UpdateAsync(ModelOperationContext<TModel> context)
        {
            // This read happens before UpdateAsync; after the update the table would return the
            // new name, and the hook could not see a rename.
            var oldName = _database.GetTable<TModel>().Get(context.Item.Id).Name;

            var model = context.Item;

            await _database.UpdateAsync(model);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<TModel, string>(m => m.Name);
            }

            await AfterUpdateAsync(context, model, oldName);

            return model;
        }

        public async Task<TModel> Get(LongRequest id)
        {
            return await _database.GetTable<TModel>().GetAsync(id);
        }

        public async Task<IEnumerable<TModel>> GetAll()
        {
            return await _database.GetTable<TModel>().GetAsync();
        }
    }
}
