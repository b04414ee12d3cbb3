/*
 * Stores terminal definitions in the database, and when the context's Serialize flag is set, it
 * rewrites the terminals configuration file after each create, update or delete. Deleting a
 * terminal first stops, through the terminal manager, each TerminalInstance whose Terminal field
 * matches the terminal's name, then removes the row. Unlike the tag service, it does no
 * duplicate-name check here, and an update returns the passed-in item as it is. Reads go directly
 * to the terminal table.
 */
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using System;
using System.Linq;
using System.Threading.Tasks;
using UniversalAutomation;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<Terminal>), ServiceLifetime.Transient, true, RequiresDatabase = true)]
    public class TerminalService : IModelService<Terminal>
    {
        private readonly IDatabase _database;
        private readonly IPowerShellSerializer _serializer;
        private readonly ITerminalManager _terminalManager;

        public TerminalService(IDatabase database, IPowerShellSerializer serializer, ITerminalManager terminalManager)
        {
            _database = database;
            _serializer = serializer;
            _terminalManager = terminalManager;
        }

        [Permission("automation.terminals", "create")]
        public async Task<Terminal> CreateAsync(ModelOperationContext<Terminal> context)
        {
            // The caller receives the model returned by the insert, not the one passed in.
            var model = await _database.GetTable<Terminal>().InsertAsync(context.Item);

            if (context.Serialize)
            { 
                await _serializer.SerializeToFileAsync<Terminal, string>(m => m.Name);
            }

            return model;
        }

        [Permission("automation.terminals", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Terminal> context)
        {
            var model = context.Item;
            
            // Find all open instances of this terminal...
            var instances = _database.GetTable<TerminalInstance>().Where(m => m.Terminal == model.Name).ToArray();

            // ToArray fixes the list of instances before the loop, so the loop works on that
            // snapshot even if Stop changes the instance table.
            foreach (var instance in instances)
            {
                _terminalManager.Stop(instance);
            }
            
            // Instances are stopped before the definition is deleted, and they are found only by
            // name, so an instance recorded under a different name is not stopped.
            await _database.GetTable<Terminal>().DeleteAsync(model);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Terminal, string>(m => m.Name);
            }
        }

        [Permission("automation.terminals", "update")]
        public async Task<Terminal> UpdateAsync(ModelOperationContext<Terminal> context)
        {
            await _database.GetTable<Terminal>().UpdateAsync(context.Item);

            if (context.Serialize)
            { 
                await _serializer.SerializeToFileAsync<Terminal, string>(m => m.Name);
            }

            // The item is returned as passed in, without rereading the stored row.
            return context.Item;
        }

        [Permission("automation.terminals", "read")]
        public async Task<Terminal> Get(LongRequest id) => await _database.GetTable<Terminal>().GetAsync(id);

        [Permission("automation.terminals", "read")]
        public async Task<System.Collections.Generic.IEnumerable<Terminal>> GetAll() => await _database.GetTable<Terminal>().GetAsync();
    }
}
