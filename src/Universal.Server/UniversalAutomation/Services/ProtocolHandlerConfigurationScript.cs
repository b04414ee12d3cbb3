/*
 * Registers URL protocol handlers in the current user's Windows registry classes when a read adds
 * them, and blanks them when they are deleted. An added protocol gets a class key marked as a URL
 * protocol, with an open command that runs the desktop executable beside the entry assembly,
 * passing the protocol name and the invoked URL. Registry writes and the shell notification happen
 * only on Windows. GetExistingItems returns a snapshot of the ProtocolHandler table.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UniversalAutomation.Services;

namespace UniversalAutomation.Services
{
    public class ProtocolHandlerConfigurationScript : ConfigurationScript<ProtocolHandler>
    {
        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public ProtocolHandlerConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<ProtocolHandler>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "protocolHandlers.ps1";

        protected override Task OnReadAfterAddAsync(ProtocolHandler protocolHandler)
        {
            var desktopPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "PowerShellUniversal.Desktop.exe");

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // For protocol psu, the key Classes\psu gets the default value URL:psu, and the
                // empty URL Protocol value on the next line marks the key as a URL scheme for
                // Windows.
                Microsoft.Win32.Registry.SetValue($@"HKEY_CURRENT_USER\Software\Classes\{protocolHandler.Protocol}", "", $"URL:{protocolHandler.Protocol}");
                Microsoft.Win32.Registry.SetValue($@"HKEY_CURRENT_USER\Software\Classes\{protocolHandler.Protocol}", "URL Protocol", "");
                // Windows replaces %1 with the full URL that was opened, which reaches the desktop
                // app after --protocolArg.
                Microsoft.Win32.Registry.SetValue($@"HKEY_CURRENT_USER\Software\Classes\{protocolHandler.Protocol}\shell\open\command", "", $"{desktopPath} --protocol \"{protocolHandler.Protocol}\" --protocolArg \"%1\"");
                SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
            }


            return Task.CompletedTask;
        }

        protected override Task OnReadAfterDeleteAsync(ProtocolHandler protocolHandler)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Only the root key's default value is emptied.
                Microsoft.Win32.Registry.SetValue($@"HKEY_CURRENT_USER\Software\Classes\{protocolHandler.Protocol}", "", "");
                SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
            }
            return Task.CompletedTask;
        }

        public override IEnumerable<ProtocolHandler> GetExistingItems()
        {
            return Database.GetTable<ProtocolHandler>().ToArray();
        }
    }
}
