using System.Management.Automation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NuGet.Common;
using NuGet.Packaging;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using UniversalAutomation.Services;
using PSModule = PowerShellUniversal.Module;

namespace UniversalAutomation.Services;

/// <summary>
/// The server's modules. Discovery: each environment's host runs in --module mode and sends the
/// modules it finds on its PSModulePath (SetModules), which replace that environment's discovered
/// (read-only) modules. Module repositories are NuGet feeds (a folder of .nupkg files or a feed
/// URL), kept in moduleRepositories.json beside the repository folder; PSGallery (Data:GalleryUrl)
/// and, once downloaded, the script library (PSUScriptLibrary) are always there. A saved module is
/// unpacked into the repository's Modules/Name/Version folder and stored through the module model
/// service, which reads its manifest and holds back a licensed module without its licence.
/// </summary>
[Service(typeof(IModuleService), ServiceLifetime.Transient)]
[Service(typeof(IPublicModuleService), ServiceLifetime.Transient, true)]
public class ModuleService : IModuleService
{
    public const string GalleryRepository = "PSGallery";
    public const string LibraryRepository = "PSUScriptLibrary";
    private static readonly SemaphoreSlim RepositoryLock = new(1, 1);

    private readonly IServiceProvider _services;
    private readonly IDatabase _database;
    private readonly IConfigurationService _configurationService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ModuleService> _logger;

    public ModuleService(IServiceProvider services, IDatabase database, IConfigurationService configurationService, IConfiguration configuration, ILogger<ModuleService> logger)
    {
        _services = services;
        _database = database;
        _configurationService = configurationService;
        _configuration = configuration;
        _logger = logger;
    }

    [PermissionNone]
    public async ValueTask SetModules(Modules modules)
    {
        var table = _database.GetTable<PSModule>();
        foreach (var stale in (await table.GetAsync()).Where(m => m.ReadOnly && m.Environment == modules.Environment).ToList())
            await table.DeleteAsync(stale);

        foreach (var module in modules.InstalledModules.Distinct())
        {
            module.Id = 0;
            module.ReadOnly = true;
            module.Environment = modules.Environment;
            await table.InsertAsync(module);
        }

        _logger.LogInformation("Discovered {Count} modules in environment {Environment}.", modules.InstalledModules.Count, modules.Environment);
    }

    public async Task DiscoverModules(ExecutionEnvironment environment, bool force = false, bool wait = false)
    {
        if (!force && bool.TryParse(_configurationService.GetSetting(ConfigurationSetting.DisableModuleDiscovery), out var disabled) && disabled)
            return;

        var processes = _services.GetRequiredService<IJobProcessManager>();
        var child = processes.StartModuleDiscovery(environment);
        while (wait && !processes.HasExited(child))
            await Task.Delay(200);
    }

    public async Task DiscoverModules()
    {
        foreach (var environment in await _database.GetTable<ExecutionEnvironment>().GetAsync())
            await DiscoverModules(environment);
    }

    public IEnumerable<ResourceRepository> GetRepositories()
    {
        var repositories = new List<ResourceRepository>
        {
            new() { Name = GalleryRepository, Url = _configuration["Data:GalleryUrl"] ?? "https://www.powershellgallery.com/api/v2" }
        };
        if (File.Exists(RepositoriesFile))
            repositories.AddRange(JsonConvert.DeserializeObject<List<ResourceRepository>>(File.ReadAllText(RepositoriesFile)) ?? []);
        return repositories;
    }

    public async Task RegisterRepository(ResourceRepository resourceRepository)
    {
        await RepositoryLock.WaitAsync();
        try
        {
            var stored = GetRepositories().Skip(1).Where(m => !m.Name.EqualsIgnoreCase(resourceRepository.Name)).ToList();
            stored.Add(resourceRepository);
            await File.WriteAllTextAsync(RepositoriesFile, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }
        finally
        {
            RepositoryLock.Release();
        }
    }

    public async Task UnregisterRepository(ResourceRepository resourceRepository)
    {
        if (resourceRepository.Name.EqualsIgnoreCase(GalleryRepository))
            throw new InvalidOperationException($"{GalleryRepository} can't be unregistered.");

        await RepositoryLock.WaitAsync();
        try
        {
            var stored = GetRepositories().Skip(1).Where(m => !m.Name.EqualsIgnoreCase(resourceRepository.Name)).ToList();
            await File.WriteAllTextAsync(RepositoriesFile, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }
        finally
        {
            RepositoryLock.Release();
        }
    }

    public async Task<IEnumerable<PSModule>> FindModule(string repository, string searchText, bool prerelease, IEnumerable<string> tags, string version = null)
    {
        var source = Repository(repository);
        var search = await source.GetResourceAsync<PackageSearchResource>();
        var results = await search.SearchAsync(searchText ?? string.Empty, new SearchFilter(prerelease), 0, 100, NullLogger.Instance, CancellationToken.None);
        var installed = await _database.GetTable<PSModule>().GetAsync();
        return results
            .Select(m => ToModule(m, repository, installed))
            .Where(m => (tags ?? []).All(tag => m.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)))
            .Where(m => version == null || m.Version == version)
            .ToList();
    }

    /// <summary>
    /// The curated gallery: the PSGallery modules tagged PowerShellUniversal.
    /// </summary>
    public Task<IEnumerable<PSModule>> FindModuleInGallery(string searchText, IEnumerable<string> tags)
    {
        return FindModule(GalleryRepository, searchText, false, (tags ?? []).Append("PowerShellUniversal").Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public async Task<PSModule> GetInstalledModule(RequiredModuleSpecification requiredModule)
    {
        var modules = await _database.GetTable<PSModule>().GetAsync();
        return modules
            .Where(m => m.Name.EqualsIgnoreCase(requiredModule.Name) && Version.TryParse(m.Version, out _))
            .Where(m => requiredModule.RequiredVersion == null || Version.Parse(m.Version) == Version.Parse(requiredModule.RequiredVersion))
            .Where(m => requiredModule.ModuleVersion == null || Version.Parse(m.Version) >= Version.Parse(requiredModule.ModuleVersion))
            .Where(m => requiredModule.MaximumVersion == null || Version.Parse(m.Version) <= Version.Parse(requiredModule.MaximumVersion))
            .OrderByDescending(m => Version.Parse(m.Version))
            .FirstOrDefault();
    }

    public async Task<PSModule> InstallRequiredModule(string repository, RequiredModuleSpecification requiredModule, bool prerelease, bool allUsers, bool syncConfiguration = true)
    {
        return await GetInstalledModule(requiredModule)
            ?? await SaveModule(repository ?? GalleryRepository, requiredModule.Name, requiredModule.RequiredVersion, prerelease, allUsers, syncConfiguration);
    }

    public async Task<PSModule> SaveModule(string repository, string name, string version, bool prerelease, bool allUsers, bool syncConfiguration = true)
    {
        var source = Repository(repository);
        var finder = await source.GetResourceAsync<FindPackageByIdResource>();
        using var cache = new SourceCacheContext { NoCache = true };
        var versions = await finder.GetAllVersionsAsync(name, cache, NullLogger.Instance, CancellationToken.None);
        var selected = version == null
            ? versions.Where(m => prerelease || !m.IsPrerelease).OrderByDescending(m => m).FirstOrDefault()
            : versions.FirstOrDefault(m => m == NuGetVersion.Parse(version));
        if (selected == null)
            throw new InvalidOperationException($"The module {name} {version} was not found in {repository}.");

        using var package = new MemoryStream();
        await finder.CopyNupkgToStreamAsync(name, selected, package, cache, NullLogger.Instance, CancellationToken.None);
        package.Position = 0;
        using var reader = new PackageArchiveReader(package);
        var id = reader.NuspecReader.GetId();
        var moduleVersion = selected.Version.ToString(3);
        var existing = (await _database.GetTable<PSModule>().GetAsync()).FirstOrDefault(m => !m.ReadOnly && m.Name.EqualsIgnoreCase(id) && m.Version == moduleVersion);
        if (existing != null)
            return existing;

        var directory = Path.Combine(_configurationService.RepositoryDirectory, "Modules", id, moduleVersion);
        foreach (var file in reader.GetFiles().Where(IsModuleFile))
        {
            var target = Path.GetFullPath(Path.Combine(directory, Uri.UnescapeDataString(file)));
            if (!target.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            reader.ExtractFile(file, target, NullLogger.Instance);
        }

        using var scope = _services.CreateScope();
        var models = scope.ServiceProvider.GetRequiredService<IModelService<PSModule>>();
        return await models.CreateAsync(new ModelOperationContext<PSModule>(new PSModule(id, moduleVersion, Path.Combine(directory, $"{id}.psd1"))
        {
            Repository = repository,
            Prerelease = selected.IsPrerelease,
            Source = ModuleSource.Gallery
        }) { Serialize = false });
    }

    public async Task RemoveModule(PSModule module)
    {
        using var scope = _services.CreateScope();
        var models = scope.ServiceProvider.GetRequiredService<IModelService<PSModule>>();
        await models.DeleteAsync(new ModelOperationContext<PSModule>(await models.Get(module.Id) ?? module));
    }

    public IEnumerable<string> GetCommands(string module)
    {
        var stored = _database.GetTable<PSModule>().ToArray().FirstOrDefault(m => m.Name.EqualsIgnoreCase(module));
        using var ps = System.Management.Automation.PowerShell.Create();
        ps.AddCommand("Get-Module").AddParameter("Name", stored?.Path ?? module).AddParameter("ListAvailable");
        return ps.Invoke<PSModuleInfo>().FirstOrDefault()?.ExportedCommands.Keys.ToList() ?? [];
    }

    public void RegisterLibrary()
    {
        Task.Run(() => RegisterRepository(new ResourceRepository { Name = LibraryRepository, Url = LibraryPath(_configuration), Trusted = true })).GetAwaiter().GetResult();
    }

    public IEnumerable<PSModule> GetLibraryModules()
    {
        var library = GetRepositories().FirstOrDefault(m => m.Name == LibraryRepository);
        if (library == null || !Directory.Exists(library.Url))
            return [];

        // Off the caller's synchronization context (a page renders with one), which the search would wait for.
        return Task.Run(() => FindModule(LibraryRepository, string.Empty, false, null)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Data:LibraryPath, else the machine's PowerShellUniversal/Library folder.
    /// </summary>
    public static string LibraryPath(IConfiguration configuration)
    {
        var libraryPath = configuration["Data:LibraryPath"];
        if (string.IsNullOrEmpty(libraryPath))
            libraryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", "Library");
        return Environment.ExpandEnvironmentVariables(libraryPath);
    }

    private string RepositoriesFile => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_configurationService.RepositoryDirectory).TrimEnd(Path.DirectorySeparatorChar))!, "moduleRepositories.json");

    private SourceRepository Repository(string name)
    {
        var repository = GetRepositories().FirstOrDefault(m => m.Name.EqualsIgnoreCase(name))
            ?? throw new ArgumentException($"The module repository {name} is not registered.");
        // NuGet refuses plain HTTP feeds unless allowed: allowed for this machine's own feeds only.
        return NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3(new NuGet.Configuration.PackageSource(repository.Url, repository.Name)
        {
            AllowInsecureConnections = Uri.TryCreate(repository.Url, UriKind.Absolute, out var uri) && uri.IsLoopback
        });
    }

    /// <summary>
    /// The package's own files: not the NuGet metadata (nuspec, _rels, package, content types).
    /// </summary>
    private static bool IsModuleFile(string file) =>
        !file.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase)
        && !file.StartsWith("_rels/", StringComparison.Ordinal)
        && !file.StartsWith("package/", StringComparison.Ordinal)
        && file != "[Content_Types].xml"
        && !file.EndsWith("/", StringComparison.Ordinal);

    private static PSModule ToModule(IPackageSearchMetadata package, string repository, IEnumerable<PSModule> installed)
    {
        var version = package.Identity.Version.Version.ToString(3);
        return new PSModule(package.Identity.Id, version, null)
        {
            Description = package.Description,
            Tags = (package.Tags ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            ProjectUri = package.ProjectUrl?.ToString(),
            IconUri = package.IconUrl?.ToString(),
            Downloads = package.DownloadCount,
            Repository = repository,
            Prerelease = package.Identity.Version.IsPrerelease,
            PackageVersion = package.Identity.Version.ToNormalizedString(),
            IsLocal = installed.Any(m => !m.ReadOnly && m.Name.EqualsIgnoreCase(package.Identity.Id) && m.Version == version)
        };
    }
}
