/*
 * Pushes hotkeys from the database to desktop clients through a SignalR hub context after a read,
 * and reports the stored hotkeys as the existing items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using UniversalAutomation.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public class HotKeyConfigurationScript : ConfigurationScript<HotKey>
    {
        private readonly IHubContext<DesktopHub> _hub;

        public HotKeyConfigurationScript(IHubContext<DesktopHub> hub, IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<HotKey>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
            _hub = hub;
        }

        public override string FileName => "hotkeys.ps1";

        protected override async Task OnReadAfterAllAsync(SyncContext syncContext)
        {
            // Clearing first keeps a hotkey removed from the database from remaining on clients;
            // each stored hotkey is then sent again, one at a time, in table order.
            await _hub.ClearHotkeys();

            foreach (var hotkey in Database.HotKeys.Get())
            {
                await _hub.HotkeyAdded(hotkey);
            }
        }

        public override IEnumerable<HotKey> GetExistingItems()
        {
            return Database.HotKeys.ToArray();
        }
    }
}
