/*
 * Syncs Protect configurations between XML files in a protect folder under the configuration data
 * path and the ProtectConfigs table. ReadAsync deserializes each XML file, then deletes, inserts
 * and updates rows to match them. WriteAsync and RemoveAsync change only files and commit through
 * the git service; they leave the table to ReadAsync. Every file name passes through
 * GetConfigurationFilePath, which keeps it inside the protect folder. FileName is empty and
 * PushItem does nothing, as items are not kept in one script file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Services;
using Protect = PowerShellUniversal.Protect;

namespace UniversalAutomation.Services
{
    public class PowerShellProtectScript : IConfigurationScript
    {
        private readonly IConfigurationService _configurationService;
        private readonly ILogger<PowerShellProtectScript> _logger;
        private readonly IDatabase _database;
        private readonly IGitService _gitService;

        public PowerShellProtectScript(IConfigurationService configurationService, IDatabase database, ILogger<PowerShellProtectScript> logger, IGitService gitService)
        {
            _configurationService = configurationService;
            _database = database;
            _logger = logger;
            _gitService = gitService;
        }

        public string FileName => string.Empty;

        public Type Type => typeof(Protect.ProtectConfiguration);

        public void PushItem(object item)
        {
          
        }

        private string GetProtectFolder()
        {
            var configFolder = _configurationService.GetSetting(ConfigurationSetting.ConfigurationDataPath);
            return Path.Combine(configFolder, "protect");
        }

        private string GetConfigurationFilePath(string name)
        {
            // Trimming the trailing separator lets the check below add exactly one. Example: with
            // folder C:\data\protect, name ..\x resolves to C:\data\x.xml, fails the prefix test
            // and throws; the added separator also rejects a sibling such as C:\data\protect2.
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(GetProtectFolder()));
            var filePath = Path.GetFullPath(Path.Combine(folder, name + ".xml"));
            if (!filePath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new ArgumentException($"Invalid configuration name: {name}");
            }
            return filePath;
        }

        public async Task<ConfigurationResult> ReadAsync(bool initialSync = false)
        {
            await Task.CompletedTask;
            var results = new List<Protect.ProtectConfiguration>();

            var folder = GetProtectFolder();
            if (!Directory.Exists(folder))
            {
                // A missing folder leaves the table unchanged and still reports success.
                return new ConfigurationResult { Success = true };
            }

            var files = Directory.GetFiles(folder, "*.xml");

            foreach(var file in files)
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Protect.ProtectConfiguration));

                using (var reader = new StreamReader(file))
                {
                    // A file that is not valid XML for this type makes Deserialize throw, and the
                    // exception leaves ReadAsync before any row has been changed.
                    var item = serializer.Deserialize(reader) as Protect.ProtectConfiguration;
                    results.Add(item);
                }

            }

            // Rows with no matching file go first; matching relies on ProtectConfiguration's
            // equality as List.Contains uses it.
            foreach(var itemToDelete in _database.ProtectConfigs.ToList().Where(m => results.Contains(m) == false))
            {
                _database.Delete(itemToDelete);
            }


            // The table is read again for each file, so inserts made earlier in this loop are seen
            // by later checks.
            foreach (var itemToAdd in results.Where(m => _database.ProtectConfigs.ToList().Contains(m) == false))
            {
                _database.Insert(itemToAdd);
            }

            foreach(var itemToUpdate in results.Where(m => _database.ProtectConfigs.ToList().Contains(m)))
            {
                _database.Update(itemToUpdate);
            }

            return new ConfigurationResult { Success = true };
        }

        public async Task WriteAsync(object item, PowerShellUniversal.Identity identity)
        {
            var configuration = item as Protect.ProtectConfiguration;
            // The path is resolved first, so an invalid name throws before the folder is created
            // or an Id is assigned.
            var filePath = GetConfigurationFilePath(configuration.Name);
            if (!Directory.Exists(GetProtectFolder()))
            {
                Directory.CreateDirectory(GetProtectFolder());
            }

            if (configuration.Id == 0)
            {
                // A new item gets one more than the highest stored Id, or 1 when the table is
                // empty; with Ids 3 and 7 stored, the new Id is 8.
                configuration.Id = _database.ProtectConfigs.Exists() ? _database.ProtectConfigs.ToEnumerable().Max(m => m.Id) + 1 : 1;
            }
            else
            {
                var existingConfig = _database.ProtectConfigs.Where(m => m.Id == configuration.Id).First();
                // On a rename, the old file is deleted so it is not read back as a second
                // configuration; a change only in letter case keeps it.
                if (!existingConfig.Name.Equals(configuration.Name, StringComparison.OrdinalIgnoreCase))
                {
                    var existingFile = GetConfigurationFilePath(existingConfig.Name);
                    if (File.Exists(existingFile))
                    {
                        File.Delete(existingFile);
                    }
                }
            }

            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Protect.ProtectConfiguration));

            using (var writer = new StreamWriter(filePath))
            {
                serializer.Serialize(writer, configuration);
                _gitService.StageAndCommit(identity);
                await Task.CompletedTask;
            }

        }

        public async Task RemoveAsync(object item, PowerShellUniversal.Identity identity)
        {
            var configuration = item as Protect.ProtectConfiguration;
            var filePath = GetConfigurationFilePath(configuration.Name);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            // The commit runs even when there was no file to delete.
            _gitService.StageAndCommit(identity);
            await Task.CompletedTask;
        }
        
        public bool ShouldRead(string relativePath)
        {
            // Any path that begins with the letters protect matches, whether or not it lies inside
            // that folder.
            return relativePath.StartsWith("protect");
        }

    }
}
