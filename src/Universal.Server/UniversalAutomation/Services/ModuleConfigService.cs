/*
 * Stores PowerShell modules and keeps their files, database rows and runspace pools in step. When
 * the context asks to serialize, create and update write the module to disk under the repository's
 * Modules folder. Otherwise they read an existing module from disk through LoadModuleInformation
 * and queue it for configuration sync when its licence allows. Deleting an extension module also
 * removes the resources it owns, type by type, through each type's own model service. The static
 * helpers need no instance: GetActiveModules orders modules with their requirements first, and
 * ReconcileInactiveModulesAsync drops resources whose module is no longer stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Management.Automation;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation.Common.Interfaces;
using UniversalDashboard.Interfaces;
using Endpoint = PowerShellUniversal.Endpoint;

namespace UniversalAutomation.Services;

[Service(typeof(IModelService<Module>), ServiceLifetime.Transient, true)]
public class ModuleConfigService : PowerShellUniversal.Platform.IModelService<Module>
{
	private readonly IDatabase _database;
	private readonly IConfigurationService _configService;
	private readonly IFileService _fileService;
	private readonly IConfigurationSystemWatcher _watcher;
	private readonly IServiceProvider _serviceProvider;
	private readonly ILogger<ModuleConfigService> _logger;
	private readonly IDashboardManager _dashboardManager;
	private readonly IApiService _apiService;
	private readonly ILicenseService _licenseService;
	private readonly INotificationService _notificationService;

	public ModuleConfigService(IDatabase database, IConfigurationService configService, IFileService fileService,
		IConfigurationSystemWatcher watcher, IServiceProvider serviceProvider, ILogger<ModuleConfigService> logger, IDashboardManager dashboardManager, IApiService apiService, ILicenseService licenseService, INotificationService notificationService)
	{
		_database = database;
		_configService = configService;
		_fileService = fileService;
		_watcher = watcher;
		_serviceProvider = serviceProvider;
		_logger = logger;
		_dashboardManager = dashboardManager;
		_apiService = apiService;
		_licenseService = licenseService;
		_notificationService = notificationService;
	}
	
	[Permission("platform.modules", "create")]
	public async Task<Module> CreateAsync(ModelOperationContext<Module> context)
	{
		// The watcher stays paused until the method returns, because the using declaration is
		// disposed at the end of the method's scope, even when a later step throws.
		using var pause = _watcher.Pause();
		var module  = context.Item;
		var universalConfigService = _serviceProvider.GetService<IUniversalConfigurationService>();
		
		if (context.Serialize)
		{
			var root = _configService.GetSetting(ConfigurationSetting.RepositoryPath);
			var modulesDir = Path.Combine(root, "Modules");
				
			// Example: Name "Tools" and Version "1.0.0" give
			// <repository>/Modules/Tools/1.0.0/Tools.psm1, and the manifest beside it is
			// Tools.psd1.
			module.Path = Path.Combine(modulesDir, module.Name, module.Version, $"{module.Name}.psm1");

			var file = new FileInfo(module.Path);
			if (file.Directory?.Exists == false)
				file.Directory.Create();

			// A manifest is generated only for a new module; when the .psm1 already exists, the
			// manifest on disk and ManifestContent are left as they are.
			if (!File.Exists(module.Path))
			{
				using var ps = System.Management.Automation.PowerShell.Create();
				ps.AddCommand("New-ModuleManifest")
					.AddParameter("Path", module.Path.Replace(".psm1", ".psd1"))
					.AddParameter("ModuleVersion", module.Version)
					.AddParameter("Tags", "PowerShellUniversal")
					.AddParameter("RootModule", new FileInfo(module.Path).Name);

				ps.Invoke();

				module.ManifestContent = await _fileService.ReadAllTextAsync(module.Path.Replace(".psm1", ".psd1"));
			}
			
			// The script content overwrites the file in both cases, and the module passed to
			// SyncAsync is the one InsertAsync returned.
			await _fileService.WriteAllTextAsync(module.Path, module.Content);
			module = await _database.GetTable<Module>().InsertAsync(module);
			await universalConfigService.SyncAsync(module);
			// Runspace pools are reset only after the file and the row exist.
			await _dashboardManager.ResetRunspacePools();
			await _apiService.ResetRunspacePools();
		}
		else
		{
			// Here Path already points at a manifest on disk; name, version, dependencies and
			// content are read from it before the row is stored.
			await LoadModuleInformation(module);

			// An unlicensed module is still inserted below; only its sync is not queued.
			if (await ShouldQueueModuleAsync(module))
			{
				universalConfigService.QueueModuleSync(module);
			}

			module = await _database.GetTable<Module>().InsertAsync(module);
		}

		return module;
	}

	[Permission("platform.modules", "delete")]
	public async Task DeleteAsync(ModelOperationContext<Module> context)
	{
		using var pause = _watcher.Pause();
		var module = context.Item;
		if (context.Serialize)
		{
			// Removes the whole directory holding the .psm1, recursively, which in the layout
			// CreateAsync builds is the version folder.
			var file = new FileInfo(module.Path);
			file.Directory?.Delete(true);
			await _dashboardManager.ResetRunspacePools();
			await _apiService.ResetRunspacePools();
		}

		// For extensions, owned resources go first, then the folder whose Path equals the module
		// name (only the first match), and the module row is always deleted last.
		if (module.Extension)
		{
			await DeleteModuleResourceAsync<Endpoint>(module);
			await DeleteModuleResourceAsync<PortalComponent>(module);
			await DeleteModuleResourceAsync<Script>(module);
			await DeleteModuleResourceAsync<Schedule>(module);
			await DeleteModuleResourceAsync<Trigger>(module);
			await DeleteModuleResourceAsync<Variable>(module);
			await DeleteModuleResourceAsync<Dashboard>(module);
			await DeleteModuleResourceAsync<ExecutionEnvironment>(module);

			var folders = await _database.GetTable<Folder>().WhereAsync(f => f.Path == module.Name);
			if (folders.Exists())
				await _database.GetTable<Folder>().DeleteAsync(folders.First());
		}
		
		await _database.GetTable<Module>().DeleteAsync(module);
	}

	private async Task DeleteModuleResourceAsync<T>(Module module) where T : class, IConfigurationModel
	{
		// Each resource type is resolved from its own scope, so the services it creates are
		// disposed once that type is done.
		using var scope = _serviceProvider.CreateScope();
		var configService = scope.ServiceProvider.GetService<IModelService<T>>();
		// A type without a registered model service is skipped with a warning instead of failing
		// the whole delete.
		if (configService == null)
		{
			_logger.LogWarning($"Unknown configuration service: {typeof(IModelService<T>).Name}");
			return;
		}

		// ToList gathers every matching item first, so deletions don't run while the query is
		// still being enumerated.
		foreach (var dashboard in (await _database.GetTable<T>().WhereAsync(r => r.Module == module.Name)).ToList())
		{
			// ReadOnly is cleared on each item before its own service deletes it, with Serialize
			// set to false.
			dashboard.ReadOnly = false;
			await configService.DeleteAsync(new ModelOperationContext<T>(dashboard)
			{
				Serialize = false
			});
		}
	}

	[Permission("platform.modules", "update")]
	public async Task<Module> UpdateAsync(ModelOperationContext<Module> context)
	{
		using var pause = _watcher.Pause();
		var module  = context.Item;
		var universalConfigService = _serviceProvider.GetService<IUniversalConfigurationService>();
		if (context.Serialize)
		{
			var root = _configService.GetSetting(ConfigurationSetting.RepositoryPath);
			var modulesDir = Path.Combine(root, "Modules");
			
			// Rebuild the path just in case if the object passed from client haven't set it
			module.Path = Path.Combine(modulesDir, module.Name, $"{module.Name}.psm1");
			// Example: Modules/Tools/Tools.psm1 is used when present; otherwise
			// Modules/Tools/1.0.0/Tools.psm1 for version 1.0.0.
			if (!File.Exists(module.Path))
				module.Path = Path.Combine(modulesDir, module.Name, module.Version, $"{module.Name}.psm1");
			
			var manifestPath = System.IO.Path.ChangeExtension(module.Path, ".psd1");
			var existingModule = await _database.GetTable<Module>().GetAsync(module.Id);
			// Edited manifest text wins and is written as sent. Only when it matches the stored
			// text is the manifest rewritten by Update-PSModuleManifest from Version and the
			// script's file name, then read back into ManifestContent.
			if (module.ManifestContent != existingModule.ManifestContent)
				await _fileService.WriteAllTextAsync(manifestPath, module.ManifestContent, true);
			else if (File.Exists(manifestPath)) // Sync module manifest with object properties
			{
				using var ps = System.Management.Automation.PowerShell.Create();
				ps.AddCommand("Update-PSModuleManifest")
					.AddParameter("Path", manifestPath)
					.AddParameter("ModuleVersion", module.Version)
					.AddParameter("Tags", "PowerShellUniversal")
					.AddParameter("RootModule", new FileInfo(module.Path).Name);

				ps.Invoke();

				module.ManifestContent = await _fileService.ReadAllTextAsync(manifestPath);
			}

			await _fileService.WriteAllTextAsync(module.Path, module.Content, true);
			await universalConfigService.SyncAsync(module);
			await _dashboardManager.ResetRunspacePools();
			await _apiService.ResetRunspacePools();
		}
		else
		{
			await LoadModuleInformation(module);

			if (await ShouldQueueModuleAsync(module))
			{
				universalConfigService.QueueModuleSync(module);
			}
		}
		// Both branches end here, so the row is updated even when an unlicensed module's sync was
		// not queued.
		await _database.GetTable<Module>().UpdateAsync(module);
		return module;
	}
	
	[Permission("platform.modules", "read")]
	public async Task<Module> Get(LongRequest id)
	{
		return await _database.GetTable<Module>().GetAsync((long)id);
	}

	[Permission("platform.modules", "read")]
	public async Task<IEnumerable<Module>> GetAll()
	{
		return await _database.GetTable<Module>().GetAsync();
	}

	/// <summary>
	/// The modules whose configuration is read: the extensions (modules with a .universal folder)
	/// and the root module, with the stored modules they require. A licensed module without its
	/// licence is left out. A cycle in the requirements is refused with a ValidationException.
	/// </summary>
	public static IReadOnlyList<Module> GetActiveModules(IEnumerable<Module> modules, string rootModule, ILicenseService licenseService)
	{
		// Names compare without case; if two modules share a name, the first one in the input is
		// kept.
		var byName = modules.GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(m => m.Key, m => m.First(), StringComparer.OrdinalIgnoreCase);
		var active = new List<Module>();
		var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		// Depth-first walk: a module's stored requirements are visited before it is added, so
		// active lists requirements ahead of the modules that need them. Example: A requires B and
		// B requires C gives C, B, A. If C also required A, reaching A while it is still in
		// visiting fails the Add and throws.
		void Visit(Module module)
		{
			if (done.Contains(module.Name))
				return;
			if (!visiting.Add(module.Name))
				throw new System.ComponentModel.DataAnnotations.ValidationException($"The module {module.Name} requires itself through its dependencies.");
			foreach (var dependency in module.Dependencies ?? new List<string>())
			{
				// Requirements not among the stored modules are ignored.
				if (byName.TryGetValue(dependency, out var required))
					Visit(required);
			}
			// Marked done even when left out for its licence, so it is visited once and its
			// requirements stay in the list.
			visiting.Remove(module.Name);
			done.Add(module.Name);
			if (!module.Licensed || licenseService.IsModuleLicensed(module))
				active.Add(module);
		}

		// Only extensions and the root module start a walk; other modules enter the list only as
		// requirements.
		foreach (var module in byName.Values.Where(m => m.Extension || m.Name.Equals(rootModule, StringComparison.OrdinalIgnoreCase)))
			Visit(module);

		return active;
	}

	/// <summary>
	/// Removes the resources of modules that are no longer stored.
	/// </summary>
	public static async Task ReconcileInactiveModulesAsync(IServiceProvider serviceProvider, System.Threading.CancellationToken cancellationToken)
	{
		using var scope = serviceProvider.CreateScope();
		var database = scope.ServiceProvider.GetRequiredService<IDatabase>();
		// The name set is case-insensitive, so a resource tagged "tools" counts as belonging to
		// the stored module "Tools".
		var names = (await database.GetTable<Module>().GetAsync()).Select(m => m.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

		async Task RemoveAsync<T>() where T : class, IConfigurationModel
		{
			// Items with no Module are kept; only those naming a module missing from the set are
			// deleted, directly in the database and not through model services.
			foreach (var item in (await database.GetTable<T>().GetAsync()).Where(m => !string.IsNullOrEmpty(m.Module) && !names.Contains(m.Module)).ToList())
			{
				// Cancellation is checked before each delete; rows already deleted stay deleted.
				cancellationToken.ThrowIfCancellationRequested();
				await database.GetTable<T>().DeleteAsync(item);
			}
		}

		await RemoveAsync<Endpoint>();
		await RemoveAsync<PortalComponent>();
		await RemoveAsync<Script>();
		await RemoveAsync<Schedule>();
		await RemoveAsync<Trigger>();
		await RemoveAsync<Variable>();
		await RemoveAsync<Dashboard>();
		await RemoveAsync<ExecutionEnvironment>();
	}

	private async Task<bool> ShouldQueueModuleAsync(Module module)
	{
		// Returns false, after a warning notification, only for a module that needs a licence it
		// lacks; every other module is queued.
		if (module.Licensed && !_licenseService.IsModuleLicensed(module))
		{
			await _notificationService.SendNotification(new()
			{
				Title = "Unlicensed Module",
				Description = $"The module {module.Name} requires a license that is not installed. Visit {module.ProjectUri} for more information.",
				Level = NotificationLevel.Warning,
				CreatedTime = DateTime.UtcNow
			});
			return false;
		}
		return true;
	}

	private async Task LoadModuleInformation(Module module)
	{
		// Failures here are logged and the module keeps whatever it held so far; nothing is thrown
		// to the caller.
		if (!File.Exists(module.Path))
		{
			_logger.LogError($"Module path does not exist.");
			return;
		}

		var moduleDir = System.IO.Directory.GetParent(module.Path);
		if (moduleDir == null)
		{
			_logger.LogError($"Failed to get module directory.");
			return;
		}

		try
		{
			using var ps = System.Management.Automation.PowerShell.Create();
			// Use Get-Module -ListAvailable to give PowerShell the opportunity to compute all of the module properties
			ps.AddCommand("Get-Module")
				.AddParameter("Name", module.Path)
				.AddParameter("ListAvailable");
			
			// Only the first module found at the path is used; when none is found, the module is
			// left unchanged.
			var moduleInfo = ps.Invoke<PSModuleInfo>().FirstOrDefault();
			
			if (moduleInfo == null)
				return;

			string? scriptPath = null;
			
			// Content is read only when the root module is a .psm1 file, resolved against the
			// manifest's directory.
			if (moduleInfo.RootModule != null && moduleInfo.RootModule.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase))
			{
				scriptPath = Path.Combine(moduleDir.FullName, moduleInfo.RootModule);
			}

			if (moduleInfo.PrivateData is Hashtable privateData && privateData.ContainsKey("PSData"))
			{
				if (privateData["PSData"] is Hashtable psData && psData.ContainsKey("PSULicensed"))
				{
					// A PSULicensed value that isn't a boolean counts as false; without the key,
					// Licensed keeps its current value.
					module.Licensed = (psData["PSULicensed"] as bool?) ?? false;
				}
			}
			
			// Name and version from the manifest replace whatever the caller supplied.
			module.Name = moduleInfo.Name;
			module.Version = moduleInfo.Version.ToString();
			module.Dependencies = moduleInfo.RequiredModules.Select(m => m.Name).ToList();
			if (scriptPath != null && File.Exists(scriptPath))
				module.Content = await File.ReadAllTextAsync(scriptPath);
			// ManifestContent is the text of the file at Path, which here is the manifest itself.
			module.ManifestContent = await File.ReadAllTextAsync(module.Path);

			// A .universal folder in the module base marks an extension; a read-only Module folder
			// named after it is added only when .universal/scripts.ps1 exists and no folder has
			// that path yet.
			if (Directory.Exists(Path.Combine(moduleInfo.ModuleBase, ".universal")))
			{
				module.Extension = true;

				if (File.Exists(Path.Combine(moduleInfo.ModuleBase, ".universal", "scripts.ps1")))
				{
					var existingFolder = _database.Folders.Any(f => f.Path == moduleInfo.Name);
					if (existingFolder)
						return;

					await _database.Folders.InsertAsync(new Folder()
					{
						Path = moduleInfo.Name,
						Name = moduleInfo.Name,
						Type = FolderType.Module,
						ReadOnly = true
					});
				}
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Failed to read module.");
		}
	}

}
