/*
 * Manages translation records for the model-service interface. It validates the language
 * identifier and keeps languages unique, then either writes straight to the database or, when
 * persistence is not database-based and the context asks for serialization, writes the
 * configuration script and reloads the "translations" configuration. Create, update and delete run
 * inside ManagementModelMutation.RunWithConfigurationAsync, while reads go straight to the
 * database.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UniversalAutomation;
using UniversalAutomation.Services;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Configuration {
	[Service(typeof(IModelService<Translation>), ServiceLifetime.Transient, true)]
	public class TranslationService : IModelService<Translation> {
		private IDatabase _database;
		private IConfigurationPersistencePolicy _persistencePolicy;
		private IServiceProvider _serviceProvider;

		public TranslationService(IDatabase database, IConfigurationPersistencePolicy persistencePolicy, IServiceProvider serviceProvider) {
			_database = database;
			_persistencePolicy = persistencePolicy;
			_serviceProvider = serviceProvider;
		}

		/// <summary>
		/// Rejects null, empty or whitespace-only identifiers and any longer than 128 characters,
		/// so a 128-character identifier passes and a 129-character one throws.
		/// </summary>
		internal static void Validate(Translation item) {
			if (string.IsNullOrWhiteSpace(item.LanguageId) || item.LanguageId.Length > 128)
				throw new ArgumentException("A language identifier of at most 128 characters is required.");
		}

		[Permission("platform.translations", "create")]
		public Task<Translation> CreateAsync(ModelOperationContext<Translation> context) {
			return ManagementModelMutation.RunWithConfigurationAsync(async () => {
				Validate(context.Item);
				// Languages are compared after lowercasing, so "en-US" and "en-us" count as the
				// same language.
				if (_database.Translations.Any(item => item.LanguageId.ToLower() == context.Item.LanguageId.ToLower()))
					throw new ArgumentException("Translation language already exists.");
				return await WriteAsync(context, false);
			});
		}

		[Permission("platform.translations", "update")]
		public Task<Translation> UpdateAsync(ModelOperationContext<Translation> context) {
			return ManagementModelMutation.RunWithConfigurationAsync(async () => {
				Validate(context.Item);
				// The existence check runs before the duplicate check, so a missing id reports
				// "not found" even if its language would also clash.
				if (await _database.Translations.GetAsync(context.Item.Id) is null)
					throw new InvalidOperationException("Translation not found.");
				// The record's own id is excluded, so an update that keeps its current language is
				// allowed.
				if (_database.Translations.Any(item => item.Id != context.Item.Id && item.LanguageId.ToLower() == context.Item.LanguageId.ToLower()))
					throw new ArgumentException("Translation language already exists.");
				return await WriteAsync(context, true);
			});
		}

		/// <summary>
		/// Single throws unless exactly one registered configuration script handles Translation.
		/// </summary>
		private IConfigurationScript Script
			=> _serviceProvider.GetServices<IConfigurationScript>().Single(script => script.Type == typeof(Translation));

		private async Task<Translation> WriteAsync(ModelOperationContext<Translation> context, bool update) {
			var item = context.Item;
			// On the script path, the returned record is the one the reload placed in the
			// database, found by language ignoring case, not the item that was passed in.
			if (_persistencePolicy.IsDatabase<Translation>() || !context.Serialize) {
				if (!update)
					return await _database.Translations.InsertAsync(item);
				await _database.Translations.UpdateAsync(item);
				return item;
			}

			await Script.WriteAsync(item, null);
			await ReloadAsync();
			return _database.Translations.First(translation => translation.LanguageId.ToLower() == item.LanguageId.ToLower());
		}

		private async Task ReloadAsync() {
			var configuration = _serviceProvider.GetRequiredService<IUniversalConfigurationService>();
			ConfigurationResult[] results;
			// Reprocesses the translation files until no result is marked superseded. The first
			// failed result throws with its error and ends the loop.
			do {
				results = (await configuration.ProcessFilesAndGetStatusAsync(new[] { "translations" })).ToArray();
				var error = results.FirstOrDefault(result => !result.Success);
				if (error is not null)
					throw new InvalidOperationException(error.Error);
			} while (results.Any(result => result.Superseded));
		}

		[Permission("platform.translations", "delete")]
		public Task DeleteAsync(ModelOperationContext<Translation> context) {
			return ManagementModelMutation.RunWithConfigurationAsync(async () => {
				// Uses the same persistence choice as WriteAsync, so a deletion goes to wherever a
				// write would have gone.
				if (_persistencePolicy.IsDatabase<Translation>() || !context.Serialize)
					await _database.Translations.DeleteAsync(context.Item);
				else {
					await Script.RemoveAsync(context.Item, null);
					await ReloadAsync();
				}
			});
		}

		[Permission("platform.translations", "read")]
		public async Task<Translation> Get(LongRequest id) => await _database.Translations.GetAsync((long)id);

		[Permission("platform.translations", "read")]
		public async Task<System.Collections.Generic.IEnumerable<Translation>> GetAll() => await _database.Translations.GetAsync();
	}
}
