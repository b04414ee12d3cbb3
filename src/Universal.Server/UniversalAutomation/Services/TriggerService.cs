/*
 * Creates, updates, deletes and reads Trigger rows, with each operation guarded by an
 * "automation.triggers" permission. Every change goes to the database first. When
 * context.Serialize is set, the serializer is then called with Name as the key selector.
 * UpdateAsync first copies stored parameter Ids onto the incoming parameters.
 */
using System.Threading.Tasks;
using PowerShellUniversal;
using System;
using PowerShellUniversal.Platform;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;

namespace UniversalAutomation.Services
{
    /// <summary>
    /// Registers this class as the transient IModelService&lt;Trigger&gt;.
    /// </summary>
    [PowerShellUniversal.Service(typeof(IModelService<Trigger>), ServiceLifetime.Transient, true)]
    public class TriggerService : IModelService<Trigger>
    {
        private IDatabase _database;
        private IPowerShellSerializer _serializer;
        public TriggerService(IDatabase database, IPowerShellSerializer serializer)
        {
            _database = database;
            _serializer = serializer;
        }

        [Permission("automation.triggers", "create")]
        public async Task<Trigger> CreateAsync(ModelOperationContext<Trigger> context)
        {
            var model = context.Item;
            // The value InsertAsync returns replaces the caller's item and is what gets returned.
            model = await _database.GetTable<Trigger>().InsertAsync(model);

            if (context.Serialize)
            {
                // Serialization runs after the insert, so if it throws the database still holds
                // the new trigger.
                await _serializer.SerializeToFileAsync<Trigger, string>(m => m.Name);
            }

            return model;
        }

        [Permission("automation.triggers", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Trigger> context)
        {
            var model = context.Item;
            // The row is deleted before the serializer is called.
            await _database.GetTable<Trigger>().DeleteAsync(model);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Trigger, string>(m => m.Name);
            }
        }

        [Permission("automation.triggers", "update")]
        public async Task<Trigger> UpdateAsync(ModelOperationContext<Trigger> context)
        {
            var model = context.Item;
            // Parameters are matched to the stored rows by name, as ScheduleService.UpdateAsync
            // does, so a changed value updates its row instead of adding one.
            var existing = await _database.GetTable<Trigger>().GetAsync(model.Id);
            // Null Parameters are treated as an empty list.
            foreach (var parameter in model.Parameters ?? Array.Empty<ScheduleParameter>())
            {
                // If the stored parameters are "Path" with Id 7, an incoming "Path" gets 7 and a
                // new "Count" gets 0. If there is no stored trigger, every parameter gets 0.
                parameter.Id = existing?.Parameters?.FirstOrDefault(m => m.Name == parameter.Name)?.Id ?? 0;
            }

            await _database.GetTable<Trigger>().UpdateAsync(model);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Trigger, string>(m => m.Name);
            }

            return model;
        }

        [Permission("automation.triggers", "read")]
        public async Task<Trigger> Get(PowerShellUniversal.LongRequest id)
        {
            // The request is cast explicitly to long for the key lookup.
            return await _database.GetTable<Trigger>().GetAsync((long)id);
        }

        [Permission("automation.triggers", "read")]
        public async Task<IEnumerable<Trigger>> GetAll()
        {
            return await _database.GetTable<Trigger>().GetAsync();
        }
    }
}
