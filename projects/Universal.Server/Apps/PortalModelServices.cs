using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using Universal.Server.Services.Admin;

namespace Universal.Server.Apps;

/// <summary>
/// Portal pages and widgets (components) as New-PSUPortalPage/New-PSUPortalComponent and the
/// console store them: a row each, and, when kept in the repository, the XAML and script as
/// .universal/portal/&lt;category&gt;/&lt;name&gt;.axaml and .ps1, where the portal reads them.
/// </summary>
public abstract class PortalModelService<T> where T : class, IConfigurationNameModel
{
    private readonly IServiceProvider _services;
    private readonly string _category;

    protected PortalModelService(IServiceProvider services, string category)
    {
        _services = services;
        _category = category;
    }

    protected IDatabase Database => _services.GetRequiredService<IDatabase>();

    protected abstract (string Xaml, string Script) GetContent(T item);

    protected async Task<T> CreateCoreAsync(ModelOperationContext<T> context)
    {
        var item = context.Item;
        item.Name = item.Name?.Trim();
        if (Database.GetTable<T>().ToArray().Any(m => string.Equals(m.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A portal item named '{item.Name}' already exists.");

        item = await Database.GetTable<T>().InsertAsync(item);
        await WriteFilesAsync(context, item);
        return item;
    }

    protected async Task<T> UpdateCoreAsync(ModelOperationContext<T> context)
    {
        await Database.GetTable<T>().UpdateAsync(context.Item);
        await WriteFilesAsync(context, context.Item);
        return context.Item;
    }

    protected async Task DeleteCoreAsync(ModelOperationContext<T> context)
    {
        await Database.DeleteAsync(context.Item);
        if (context.Serialize && !_services.GetRequiredService<IConfigurationPersistencePolicy>().IsDatabase<T>())
        {
            var (xamlPath, scriptPath) = PortalContentFiles.Paths(RepositoryDirectory, _category, context.Item.Name);
            File.Delete(xamlPath);
            File.Delete(scriptPath);
        }
    }

    protected async Task<T> GetCoreAsync(LongRequest id) => await Database.GetTable<T>().GetAsync((long)id);

    protected async Task<IEnumerable<T>> GetAllCoreAsync() => await Database.GetTable<T>().GetAsync();

    private string RepositoryDirectory => _services.GetRequiredService<IConfigurationService>().RepositoryDirectory;

    private async Task WriteFilesAsync(ModelOperationContext<T> context, T item)
    {
        if (!context.Serialize || _services.GetRequiredService<IConfigurationPersistencePolicy>().IsDatabase<T>())
            return;

        var (xaml, script) = GetContent(item);
        var (xamlPath, scriptPath) = PortalContentFiles.Paths(RepositoryDirectory, _category, item.Name);
        var fileService = _services.GetRequiredService<IFileService>();
        if (xaml != null)
            await fileService.WriteAllTextAsync(xamlPath, xaml);
        if (script != null)
            await fileService.WriteAllTextAsync(scriptPath, script);
    }
}

[Service(typeof(IModelService<PortalPage>), ServiceLifetime.Transient, true)]
public class PortalPageService : PortalModelService<PortalPage>, IModelService<PortalPage>
{
    public PortalPageService(IServiceProvider services) : base(services, "pages")
    {
    }

    protected override (string Xaml, string Script) GetContent(PortalPage item) => (item.XamlContent, item.PowerShellContent);

    [Permission("portal.pages", "create")]
    public Task<PortalPage> CreateAsync(ModelOperationContext<PortalPage> context) => CreateCoreAsync(context);

    [Permission("portal.pages", "update")]
    public Task<PortalPage> UpdateAsync(ModelOperationContext<PortalPage> context) => UpdateCoreAsync(context);

    [Permission("portal.pages", "delete")]
    public Task DeleteAsync(ModelOperationContext<PortalPage> context) => DeleteCoreAsync(context);

    [Permission("portal.pages", "read")]
    public Task<PortalPage> Get(LongRequest id) => GetCoreAsync(id);

    [Permission("portal.pages", "read")]
    public Task<IEnumerable<PortalPage>> GetAll() => GetAllCoreAsync();
}

/// <summary>
/// The widgets listed include the built-in components (script form, table, charts).
/// </summary>
[Service(typeof(IModelService<PortalComponent>), ServiceLifetime.Transient, true)]
public class PortalComponentService : PortalModelService<PortalComponent>, IModelService<PortalComponent>
{
    public PortalComponentService(IServiceProvider services) : base(services, "widgets")
    {
    }

    protected override (string Xaml, string Script) GetContent(PortalComponent item) => (item.XamlContent, item.PowerShellContent);

    [Permission("portal.components", "create")]
    public Task<PortalComponent> CreateAsync(ModelOperationContext<PortalComponent> context) => CreateCoreAsync(context);

    [Permission("portal.components", "update")]
    public Task<PortalComponent> UpdateAsync(ModelOperationContext<PortalComponent> context) => UpdateCoreAsync(context);

    [Permission("portal.components", "delete")]
    public Task DeleteAsync(ModelOperationContext<PortalComponent> context) => DeleteCoreAsync(context);

    [Permission("portal.components", "read")]
    public Task<PortalComponent> Get(LongRequest id) => GetCoreAsync(id);

    [Permission("portal.components", "read")]
    public async Task<IEnumerable<PortalComponent>> GetAll() => PortalComponentProvider.GetBuiltInComponents().Concat(await GetAllCoreAsync()).ToList();
}
