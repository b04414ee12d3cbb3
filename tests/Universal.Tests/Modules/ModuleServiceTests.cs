using System.IO.Compression;
using Daldevel.PowerShellUniversal.Admin.V1;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using Universal.Tests.Admin;
using Xunit;

namespace Universal.Tests.Modules;

/// <summary>
/// The server's modules: discovery through the host's --module mode, and install/remove from a
/// local module source through the admin console's module service.
/// </summary>
public class ModuleServiceTests
{
    [Fact]
    public async Task DiscoveryStoresTheModulesOfAnEnvironmentsModulePathAndTheAdminServiceListsThem()
    {
        await using var server = await AdminServer.StartAsync();
        var modulePath = Path.Combine(server.Folder, "EnvModules");
        Directory.CreateDirectory(Path.Combine(modulePath, "Foo"));
        File.WriteAllText(Path.Combine(modulePath, "Foo", "Foo.psd1"), "@{ ModuleVersion = '1.2.3'; Description = 'Foo module' }");
        Directory.CreateDirectory(Path.Combine(modulePath, "Baz"));
        File.WriteAllText(Path.Combine(modulePath, "Baz", "Baz.psm1"), "function Get-Baz { 'Baz' }");

        using (var scope = server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IModuleService>().DiscoverModules(new PowerShellUniversal.ExecutionEnvironment { Name = "Discovery", PSModulePath = [modulePath] }, force: true, wait: true);
        }

        var modules = new ModuleAdministrationService.ModuleAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        var list = await modules.ListInstalledModulesAsync(new ModuleRequest { Environment = "Discovery", Search = "Foo" });
        var foo = Assert.Single(list.Items);
        Assert.Equal(("Foo", "1.2.3", "Foo module", true), (foo.Name, foo.Version, foo.Description, foo.ReadOnly));
        var baz = Assert.Single((await modules.ListInstalledModulesAsync(new ModuleRequest { Environment = "Discovery", Search = "Baz" })).Items);
        Assert.Equal(("Baz", "Unknown"), (baz.Name, baz.Version));
    }

    [Fact]
    public async Task AModuleFromALocalSourceIsInstalledIntoTheRepositoryAndRemoved()
    {
        await using var server = await AdminServer.StartAsync();
        var source = Directory.CreateDirectory(Path.Combine(server.Folder, "Source")).FullName;
        Package(source, "Bar", "1.0.0", "Tool");
        var modules = new ModuleAdministrationService.ModuleAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator")));
        await modules.RegisterModuleSourceAsync(new RegisterModuleSourceRequest { Source = new ModuleSourceDefinition { Name = "Local", Url = source } });

        var found = await modules.DiscoverModulesAsync(new DiscoverModulesRequest { Repository = "Local", Search = "Bar" });
        Assert.Equal("Bar", Assert.Single(found.Items).Name);
        await modules.InstallGalleryModuleAsync(new InstallGalleryModuleRequest { Name = "Bar", Repository = "Local" });
        var bar = await WaitForAsync(async () => (await modules.ListCustomModulesAsync(new ModuleRequest { Search = "Bar" })).Items.SingleOrDefault());
        var folder = Path.Combine(server.Repository, "Modules", "Bar", "1.0.0");
        Assert.Equal("function Get-Bar { 'Bar' }", File.ReadAllText(Path.Combine(folder, "Bar.psm1")));
        Assert.False(File.Exists(Path.Combine(folder, "Bar.nuspec")));

        var stored = await modules.GetModuleAsync(new ModuleRequest { Id = bar.Id });
        Assert.Contains("Get-Bar", stored.Content);
        await modules.DeleteModuleAsync(new ModuleRequest { Id = bar.Id, Revision = stored.Revision });
        Assert.Empty((await modules.ListCustomModulesAsync(new ModuleRequest { Search = "Bar" })).Items);
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task ALicensedModuleIsInstalledButNotLoadedWithoutItsLicence()
    {
        await using var server = await AdminServer.StartAsync();
        var source = Directory.CreateDirectory(Path.Combine(server.Folder, "Source")).FullName;
        Package(source, "LicMod", "1.0.0", "PowerShellUniversal", licensed: true);
        using var scope = server.App.Services.CreateScope();
        var services = scope.ServiceProvider;
        await services.GetRequiredService<IModuleService>().RegisterRepository(new ResourceRepository { Name = "Local", Url = source });

        var module = await services.GetRequiredService<IModuleService>().SaveModule("Local", "LicMod", null, false, false);

        Assert.True(module.Licensed);
        var notifications = services.GetRequiredService<IDatabase>().GetTable<PowerShellUniversal.Notification>().ToArray();
        Assert.Contains(notifications, m => m.Title == "Unlicensed Module" && m.Description.Contains("LicMod"));
        var licenses = services.GetRequiredService<UniversalAutomation.Common.Interfaces.ILicenseService>();
        Assert.DoesNotContain(UniversalAutomation.Services.ModuleConfigService.GetActiveModules([module], "LicMod", licenses), m => m.Name == "LicMod");
    }

    /// <summary>A module package as a NuGet feed serves it: the module's files and its nuspec.</summary>
    internal static void Package(string folder, string name, string version, string tags, bool licensed = false)
    {
        using var zip = ZipFile.Open(Path.Combine(folder, $"{name}.{version}.nupkg"), ZipArchiveMode.Create);
        void Add(string entry, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }

        Add($"{name}.nuspec", $"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2011/08/nuspec.xsd\"><metadata><id>{name}</id><version>{version}</version><authors>tests</authors><description>{name} module</description><tags>{tags}</tags></metadata></package>");
        Add($"{name}.psd1", $"@{{ ModuleVersion = '{version}'; Description = '{name} module'; RootModule = '{name}.psm1'; PrivateData = @{{ PSData = @{{ Tags = @('{tags}'){(licensed ? "; PSULicensed = $true" : "")} }} }} }}");
        Add($"{name}.psm1", $"function Get-{name} {{ '{name}' }}");
    }

    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read) where T : class
    {
        for (var i = 0; i < 150; i++)
        {
            if (await read() is { } value)
                return value;
            await Task.Delay(200);
        }

        throw new TimeoutException("The module was not installed.");
    }
}
