/*
 * Keeps translation records in step with one .ps1 file per language, kept in a "translations"
 * folder. ReadAsync deserializes each .ps1 file in that folder and replaces the stored
 * translations only if every file succeeds. WriteAsync writes one translation to
 * "{LanguageId}.ps1": it gives a new record an Id, and when a stored record's language has changed
 * it deletes the old file. RemoveAsync deletes only that file, and ExportToRepositoryAsync runs
 * WriteAsync for each stored translation. GetTranslationFolder finds the folder from an explicit
 * root or from the RepositoryPath setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PowerShellUniversal;
using UniversalAutomation;

namespace UniversalAutomation.Services
{
    public class TranslationsScript : IConfigurationScript
    {
        private PowerShellUniversal.IConfigurationService _configurationService;
        private PowerShellUniversal.IDatabase _database;
        private UniversalAutomation.IPowerShellSerializer<PowerShellUniversal.Translation> _serializer;

        public TranslationsScript(PowerShellUniversal.IConfigurationService configurationService, PowerShellUniversal.IDatabase database, UniversalAutomation.IPowerShellSerializer<PowerShellUniversal.Translation> serializer)
        {
            this._configurationService = configurationService;
            this._database = database;
            this._serializer = serializer;
        }

        public string FileName => "";

        /// <summary>
        /// Description and CommandName are both derived from this type through extension methods.
        /// </summary>
        public Type Type => typeof(PowerShellUniversal.Translation);

        public string Description => Type.GetResourceDescription();

        public string CommandName => Type.GetResourceCommandName();

        /// <summary>
        /// Where is deferred, so the filter runs only when the caller enumerates the result.
        /// </summary>
        public IEnumerable<PowerShellUniversal.IModel> GetExistingModels(string filter = null) => _database.Translations.Get().Where(m => ModelFilter.MatchesFilter(m, filter));

        /// <summary>
        /// Writes every stored translation to its file.
        /// </summary>
        public async Task ExportToRepositoryAsync()
        {
            foreach (var translation in _database.Translations.Get())
            {
                // WriteAsync ignores the identity, so passing null is harmless here.
                await WriteAsync(translation, null);
            }
        }

        /// <summary>
        /// With a null root the folder comes from the RepositoryPath setting, so a root of
        /// "C:\repo" yields "C:\repo\translations".
        /// </summary>
        private string GetTranslationFolder(string rootPath = null)
        {
            if (rootPath == null)
            {
                rootPath = _configurationService.GetSetting(PowerShellUniversal.ConfigurationSetting.RepositoryPath);
            }

            return Path.Combine(rootPath, "translations");
        }

        public async Task<UniversalAutomation.ConfigurationResult> ReadAsync(SyncContext context, System.Threading.CancellationToken cancellationToken = default)
        {
            // Nothing below is awaited, so the method finishes synchronously.
            await Task.CompletedTask;

            var translations = new List<PowerShellUniversal.Translation>();
            var translationFolder = GetTranslationFolder(context.RootPath);

            // A missing folder is reported as success and the stored translations stay as they
            // are.
            if (!Directory.Exists(translationFolder))
            {
                return new ConfigurationResult { Success = true };
            }

            // Only .ps1 files directly in the folder are read, not subfolders.
            foreach (var translationFile in Directory.GetFiles(translationFolder, "*.ps1"))
            {
                // A file that fails to deserialize ends the read before the database is changed.
                var result = _serializer.Deserialize(translationFile, context.RootPath, true);

                if (result.Success)
                {
                    translations.AddRange(result.Items);
                }
                else
                {
                    return new ConfigurationResult { Success = false };
                }
            }

            // Stored rows are deleted before the new set is inserted, so a translation with no
            // file is dropped from the database.
            foreach (var translation in _database.Translations.Get())
            {
                _database.Translations.Delete(translation);
            }

            foreach (var translation in translations)
            {
                _database.Insert(translation);
            }

            return new ConfigurationResult { Success = true };
        }

        public async Task WriteAsync(object item, PowerShellUniversal.Identity identity)
        {
            var config = item as PowerShellUniversal.Translation;
            // The file always goes under the repository setting, so LanguageId "en-US" writes
            // "translations/en-US.ps1" there.
            var targetFile = Path.Combine(GetTranslationFolder(null), $"{config.LanguageId}.ps1");

            if (!Directory.Exists(GetTranslationFolder()))
            {
                Directory.CreateDirectory(GetTranslationFolder());
            }

            // An Id of 0 marks a new record: stored Ids 1 and 4 give 5, and an empty table gives
            // 1. The record is only numbered here, not inserted.
            if (config.Id == 0)
            {
                config.Id = _database.Translations.Exists() ? _database.Translations.ToEnumerable().Max(m => m.Id) + 1 : 1;
            }
            else
            {
                // First throws if no stored row has this Id.
                var translation = _database.Translations.Where(m => m.Id == config.Id).First();

                // The comparison ignores case, so "en-us" to "en-US" keeps the file. A real
                // language change removes the old file so two files don't describe one record.
                if (!translation.LanguageId.EqualsIgnoreCase(config.LanguageId))
                {
                    var existingFile = Path.Combine(GetTranslationFolder(), $"{translation.LanguageId}.ps1");

                    if (File.Exists(existingFile))
                    {
                        File.Delete(existingFile);
                    }
                }
            }

            // One translation is serialized as a one-element array.
            var serializedValue = _serializer.Serialize(new[] { config });

            await serializedValue.WriteToFileAsync(targetFile);
            await Task.CompletedTask;
        }

        public async Task RemoveAsync(object item, PowerShellUniversal.Identity identity)
        {
            var config = item as PowerShellUniversal.Translation;
            // Only the file is deleted, and the database row is left in place.
            var targetFile = Path.Combine(GetTranslationFolder(), $"{config.LanguageId}.ps1");

            if (File.Exists(targetFile))
            {
                File.Delete(targetFile);
            }

            await Task.CompletedTask;
        }

        public bool ShouldRead(string relativePath)
        {
            // This prefix test is case-sensitive.
            return relativePath.StartsWith("translations");
        }

        public Task ResetAsync()
        {
            // Clears every stored translation but leaves the files on disk.
            foreach (var variable in _database.Translations.Get())
            {
                _database.Translations.Delete(variable);
            }

            return Task.CompletedTask;
        }
    }
}
