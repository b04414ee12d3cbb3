/*
 * Validates where a package module's files may be placed and writes exported configuration text
 * into the repository directory. AddPackageModule only checks paths and throws
 * ModuleError("Collision") on the first clash it finds. ExportAsync encodes content with the
 * database's encoding setting and skips the write when the file on disk already hashes the same.
 * Otherwise it hands the checksum to the watcher and writes atomically, recording each outcome
 * when an export backup is active.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using Cronos;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Nito.AsyncEx;
using PowerShellUniversal.Configuration.SoftDelete.PropertyTemplates;
using PowerShellUniversal.Configuration.SoftDelete.Repositories;
using PowerShellUniversal.Configuration.SoftDelete.Storage;
using PowerShellUniversal.Database.Versioned.Tables;
using PowerShellUniversal.Exceptions;
using PowerShellUniversal.Extensibility;
using PowerShellUniversal.Messaging.Notifications;
using PowerShellUniversal.Modules;
using PowerShellUniversal.Repositories;
using PowerShellUniversal.Services;
using PowerShellUniversal.Services.Licensing;
using Module = PowerShellUniversal.Modules.Module;

namespace PowerShellUniversal.Configuration
{
	public partial class ConfigurationFileSync : IConfigurationFileSync
	{
		/// <summary>
		/// Per-path outcome stored in the export backup summary; ExportAsync records Written or
		/// Unchanged.
		/// </summary>
		private enum ExportFileChange
		{
			Written,
			Deleted,
			Unchanged
		}

		public async Task AddPackageModule(string name, Module module, string manifest, CancellationToken cancellationToken, IDatabase database, IServiceProvider serviceProvider,
			IReadOnlyDictionary<string, byte[]> package, ModulePackage? old = null, bool adoptLocal = false)
		{
			var modules = await database.Modules.GetAsync().ConfigureAwait(false);
			// A different module (other Id) already using this manifest path is a collision; the
			// database query below repeats the check.
			if (modules.Any(item => item.Id != module.Id && item.Path == manifest))
				throw ModuleError("Collision");
			if (await database.Modules.AnyAsync(item => item.Id != module.Id && item.Path == manifest).ConfigureAwait(false))
				throw ModuleError("Collision");
			// Paths of configuration files registered under the Module configuration id, treated
			// as existing assets.
			var assets = await database.GetTable<ConfigurationFile>().QuerySingleAsync(query => query
				.Where(file => file.ConfigurationId == nameof(Module))
				.Select(static file => file.Path).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
			var files = (await GetTextFilesAsync(serviceProvider).ConfigureAwait(false)).Select(static file => file.Path).ToArray();
			foreach (var path in package.Keys)
			{
				ValidateFileDestination(path, assets.Concat(files).Concat(package.Keys));
				// Rejects a path that differs from an old package file only by case, e.g.
				// "mod/a.ps1" against "Mod/A.ps1".
				if (old?.Files.Keys.Any(owned => owned != path && owned.Equals(path, StringComparison.OrdinalIgnoreCase)) == true)
					throw ModuleError("Collision");
				if (package.Keys.Any(other => other != path && IsWithin(other, path)))
					throw ModuleError("Collision");
				// An existing asset with the same path, compared without case, is allowed only
				// when the old package owned exactly that path.
				if (assets.Any(asset => asset.Equals(path, StringComparison.OrdinalIgnoreCase)) &&
					old?.Files.ContainsKey(path) != true)
					throw ModuleError("Collision");
				var physical = Path.Combine(_paths.RepositoryDirectory, path);
				// Files already on disk block the install unless adoptLocal is set or the old
				// package owned the path.
				if (!adoptLocal && old?.Files.ContainsKey(path) != true && Path.Exists(physical))
					throw ModuleError("Collision");
			}
		}

		public async Task ExportAsync(string path, string content, CancellationToken cancellationToken)
		{
			if (!Enabled)
				throw new InvalidOperationException("Configuration export is available only in database mode.");

			path = GetRelativePath(path);

			using var scope = _serviceProvider.CreateScope();
			var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
			// Falls back to "utf-8-bom" when there is no settings row or its FileEncoding is null.
			var (encoding, bom) = ConfigurationTextEncoding.Projection(
				database.Settings.FirstOrDefault()?.FileEncoding ?? "utf-8-bom",
				path);
			var data = ConfigurationTextEncoding.Encode(content, path, encoding, bom);
			var physical = Path.Combine(_paths.RepositoryDirectory, path);
			// The snapshot is taken before the hash comparison, so unchanged files are captured
			// too.
			if (_exportBackup is not null)
				SnapshotExportFile(path);
			// Hashes the encoded bytes, so a change of encoding or BOM alone causes a rewrite.
			if (File.Exists(physical) &&
				await HashFileAsync(physical, cancellationToken).ConfigureAwait(false) == ConfigurationChangeHash.ComputeSha(data))
			{
				_exportBackup?.Summary.Record(path, ExportFileChange.Unchanged);
				return;
			}
			// The watcher is given the new content before the file is replaced.
			scope.ServiceProvider.GetRequiredService<IConfigurationSystemWatcher>().CheckSum(physical, content);
			await WriteAtomicAsync(physical, data, cancellationToken, canceledExportAborts: true).ConfigureAwait(false);
			_exportBackup?.Summary.Record(path, ExportFileChange.Written);
		}
	}
}
