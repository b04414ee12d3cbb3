/*
 * Mirrors file-association rows from the database into the current user's Windows registry
 * classes. When a read adds an item, its extension is pointed at a shared PowerShellUniversal
 * class whose open command launches the desktop executable with the file path. When one is
 * deleted, its extension's default value is blanked, and the shared command is blanked too once no
 * other extension remains. Both hooks touch the registry and notify the shell only on Windows, and
 * complete at once elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.SignalR;
using UniversalAutomation.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Management.Automation.Runspaces;
using UniversalAutomation;
using PowerShellUniversal;

namespace UniversalAutomation.Services
{
    public class FileAssociationConfigurationScript : ConfigurationScript<FileAssociation>
    {
        /// <summary>
        /// Both hooks call this after changing the registry so the Windows shell picks up the
        /// changed associations; the arguments are passed as they stand.
        /// </summary>
        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public FileAssociationConfigurationScript(IConfigurationService configurationService, IDatabase database, ILogger<ConfigurationScript<FileAssociation>> logger, IServiceProvider serviceProvider) : base(configurationService, database, logger, serviceProvider)
        {
        }

        public override string FileName => "fileAssociations.ps1";

        protected override Task OnReadAfterAddAsync(FileAssociation fileAssociation)
        {
            // The desktop executable is expected beside the entry assembly; the path is written
            // quoted into the command line.
            var desktopPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "PowerShellUniversal.Desktop.exe");
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Every associated extension shares this one open command, and Windows replaces %1
                // with the opened file's path, so the desktop app receives it after --filepath.
                Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\PowerShellUniversal\shell\open\command", "", $"\"{desktopPath}\" --filepath \"%1\"");
                // For Extension ".ps1" this sets the default value of Classes\.ps1 to
                // PowerShellUniversal, which links the extension to the command above.
                Microsoft.Win32.Registry.SetValue($@"HKEY_CURRENT_USER\Software\Classes\{fileAssociation.Extension}", "", "PowerShellUniversal");
                SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
            }

            return Task.CompletedTask;
        }

        protected override Task OnReadAfterDeleteAsync(FileAssociation fileAssociation)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The shared class command is blanked only when no other extension is still
                // associated, since every associated extension relies on it.
                if (!GetExistingItems().Any(m => !string.Equals(m.Extension, fileAssociation.Extension, StringComparison.OrdinalIgnoreCase)))
                    Microsoft.Win32.Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\PowerShellUniversal\shell\open\command", "", "");
                // The extension's default value is set to an empty string; the key itself is not
                // deleted.
                Microsoft.Win32.Registry.SetValue($@"HKEY_CURRENT_USER\Software\Classes\{fileAssociation.Extension}", "", "");
                SHChangeNotify(0x08000000, 0x2000, IntPtr.Zero, IntPtr.Zero);
            }

            return Task.CompletedTask;
        }

        public override IEnumerable<FileAssociation> GetExistingItems()
        {
            // ToArray returns a snapshot, so the delete hook's Any check runs against the rows
            // read at that moment.
            return Database.GetTable<FileAssociation>().ToArray();
        }
    }
}
