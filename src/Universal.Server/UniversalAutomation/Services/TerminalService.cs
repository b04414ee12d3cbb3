/*
 * Stores terminal definitions and rewrites their configuration file when Serialize is set; each
 * operation is guarded by an automation.terminals permission. Deletion first stops every terminal
 * instance whose Terminal field matches the definition's name. Only then does it remove the row,
 * so instances are stopped before their definition goes. Update writes the caller's item and
 * returns that same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace UniversalAutomation.Services
{
    [Service(typeof(IModelService<Terminal>), ServiceLifetime.Transient, true)]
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
            var item = await _database.GetTable<Terminal>().InsertAsync(context.Item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Terminal, string>(m => m.Name);
            }

            return item;
        }

        [Permission("automation.terminals", "delete")]
        public async Task DeleteAsync(ModelOperationContext<Terminal> context)
        {
            var item = context.Item;

            // Instances refer to their terminal by name. The matches are collected with ToArray
            // before any of them is stopped.
            var instances = _database.GetTable<TerminalInstance>().Where(m => m.Terminal == item.Name).ToArray();

            foreach (var instance in instances)
            {
                _terminalManager.Stop(instance);
            }

            await _database.GetTable<Terminal>().DeleteAsync(item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Terminal, string>(m => m.Name);
            }
        }


        [Permission("automation.terminals", "update")]
        public async Task<Terminal> UpdateAsync(ModelOperationContext<Terminal> context)
        {
            // The row is written and the caller's item is returned as it is, without reading it
            // back.
            await _database.GetTable<Terminal>().UpdateAsync(context.Item);

            if (context.Serialize)
            {
                await _serializer.SerializeToFileAsync<Terminal, string>(m => m.Name);
            }

            return context.Item;
        }


        [Permission("automation.terminals", "read")]
        public async Task<Terminal> Get(LongRequest id)
        {
            return await _database.GetTable<Terminal>().GetAsync(id);
        }

        [Permission("automation.terminals", "read")]
        public async Task<IEnumerable<Terminal>> GetAll()
        {
            return await _database.GetTable<Terminal>().GetAsync();
        }
    }
}
