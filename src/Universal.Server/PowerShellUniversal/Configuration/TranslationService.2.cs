/*
 * Manages Translation records: create, update and delete each carry a permission attribute and run
 * inside ManagementModelMutation.RunWithConfigurationAsync, while reads carry a read permission
 * and go straight to the database. Create and update validate the language identifier and reject
 * case-insensitive duplicates before calling WriteAsync. Writes go directly to the database when
 * the persistence policy stores translations there or the context asks not to serialize. Otherwise
 * the configuration script is written or edited, then read back, and the stored translation is
 * fetched from the database.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    [Service(typeof(IModelService<Translation>), ServiceLifetime.Transient, true)]
    public class TranslationService : IModelService<Translation>
    {
        private readonly IDatabase _Database;
        private readonly IConfigurationPersistencePolicy _Persistence;
        private readonly System.IServiceProvider _ServiceProvider;

        /// <summary>
        /// Resolved on every access; Single throws when no registered script, or more than one, has
        /// type Translation.
        /// </summary>
        private IConfigurationScript Script => _ServiceProvider.GetServices<IConfigurationScript>().Single(script => script.Type == typeof(Translation));

        public TranslationService(IDatabase database, IConfigurationPersistencePolicy persistencePolicy, System.IServiceProvider serviceProvider)
        {
            _Database = database;
            _Persistence = persistencePolicy;
            _ServiceProvider = serviceProvider;
        }

        internal static void Validate(Translation item)
        {
            // Rejects null, empty or whitespace-only identifiers and any longer than 128
            // characters, so 129 characters fails while 128 passes.
            if (string.IsNullOrWhiteSpace(item.LanguageId) || item.LanguageId.Length > 128)
            {
                throw new ArgumentException("A language identifier of at most 128 characters is required.");
            }
        }

        [Permission("platform.translations", "create")]
        public Task<Translation> CreateAsync(ModelOperationContext<Translation> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            // Runs before the duplicate check, which calls ToLower on LanguageId and needs it
            // non-null.
            Validate(context.Item);
            // Comparison ignores case, so creating "en-us" fails when "en-US" already exists.
            if (_Database.Translations.Any(item => item.LanguageId.ToLower() == context.Item.LanguageId.ToLower()))
            {
                throw new ArgumentException("Translation language already exists.");
            }
            return await WriteAsync(context, false);
        });

        [Permission("platform.translations", "update")]
        public Task<Translation> UpdateAsync(ModelOperationContext<Translation> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            Validate(context.Item);
            if (await _Database.Translations.GetAsync(context.Item.Id) == null)
            {
                throw new InvalidOperationException("Translation not found.");
            }
            // Skips the item's own Id, so an update that keeps its current language is allowed.
            if (_Database.Translations.Any(item => item.Id != context.Item.Id && item.LanguageId.ToLower() == context.Item.LanguageId.ToLower()))
            {
                throw new ArgumentException("Translation language already exists.");
            }
            return await WriteAsync(context, true);
        });

        private async Task<Translation> WriteAsync(ModelOperationContext<Translation> context, bool update)
        {
            var item = context.Item;
            // Either setting sends the change straight to the database and skips the script path
            // below.
            if (_Persistence.IsDatabase<Translation>() || !context.Serialize)
            {
                if (!update)
                {
                    return await _Database.Translations.InsertAsync(item);
                }
                await _Database.Translations.UpdateAsync(item);
                return item;
            }
            await Script.WriteAsync(item, null);
            // Reading the script back makes a failed write surface as an InvalidOperationException
            // carrying the script's error.
            var result = await Script.ReadAsync(new SyncContext());
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Error);
            }
            // Returns the stored translation matched by language, ignoring case, rather than the
            // passed-in item; First throws if nothing matches.
            return _Database.Translations.First(translation => translation.LanguageId.EqualsIgnoreCase(item.LanguageId));
        }

        [Permission("platform.translations", "delete")]
        public Task DeleteAsync(ModelOperationContext<Translation> context) => ManagementModelMutation.RunWithConfigurationAsync(async () =>
        {
            // Uses the same database-or-script rule as WriteAsync, so a delete follows the same
            // path a write would.
            if (_Persistence.IsDatabase<Translation>() || !context.Serialize)
            {
                await _Database.Translations.DeleteAsync(context.Item);
            }
            else
            {
                await Script.RemoveAsync(context.Item, null);
                var result = await Script.ReadAsync(new SyncContext());
                if (!result.Success)
                {
                    throw new InvalidOperationException(result.Error);
                }
            }
        });

        [Permission("platform.translations", "read")]
        public async Task<Translation> Get(LongRequest id)
        {
            return await _Database.Translations.GetAsync((long)id);
        }

        [Permission("platform.translations", "read")]
        public async Task<System.Collections.Generic.IEnumerable<Translation>> GetAll()
        {
            return await _Database.Translations.GetAsync();
        }
    }
}
