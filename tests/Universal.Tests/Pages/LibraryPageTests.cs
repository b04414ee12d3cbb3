using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using ScriptLibrary;
using Universal.Tests.Modules;
using Xunit;

namespace Universal.Tests.Pages;

/// <summary>
/// The Library page: the script library downloaded from the library site (its stand-in here) and
/// its modules listed, filtered by type.
/// </summary>
public class LibraryPageTests
{
    [Fact]
    public async Task TheDownloadedLibraryListsItsModulesAndFiltersThemByType()
    {
        await using var pages = await PagesServer.StartAsync();
        var site = Directory.CreateDirectory(Path.Combine(pages.Server.Folder, "Site")).FullName;
        ModuleServiceTests.Package(site, "LibApi", "1.0.0", "API");
        ModuleServiceTests.Package(site, "LibScript", "2.1.0", "Script");
        File.WriteAllText(Path.Combine(site, "version.txt"), "2026.12.1");
        await using var library = await LibrarySite.StartAsync("http://127.0.0.1:0", site);
        pages.Server.App.Configuration["Data:LibraryUrl"] = library.Address;
        pages.Server.App.Configuration["Data:LibraryPath"] = Path.Combine(pages.Server.Folder, "Library");

        Assert.Contains("Download library", await pages.GetAsync("/admin/platform/library"));
        using (var scope = pages.Server.App.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ILibraryService>().DownloadScriptLibrary();
        }

        var html = await pages.GetAsync("/admin/platform/library");
        Assert.Contains("2026.12.1", html);
        Assert.Contains("LibApi module", html);
        Assert.Contains("LibScript module", html);
        Assert.DoesNotContain("Download library", html);

        html = await pages.GetAsync("/admin/platform/library?type=API");
        Assert.Contains("LibApi module", html);
        Assert.DoesNotContain("LibScript module", html);
    }

    [Fact]
    public async Task TheGalleryListsTheCuratedModulesOfTheGalleryFeed()
    {
        await using var pages = await PagesServer.StartAsync();
        var site = Directory.CreateDirectory(Path.Combine(pages.Server.Folder, "Site")).FullName;
        ModuleServiceTests.Package(site, "GalleryApp", "3.0.0", "App PowerShellUniversal");
        ModuleServiceTests.Package(site, "PlainTool", "1.0.0", "Tool");
        await using var gallery = await LibrarySite.StartAsync("http://127.0.0.1:0", site);
        pages.Server.App.Configuration["Data:GalleryUrl"] = gallery.Address + "/v3/index.json";

        var html = await pages.GetAsync("/admin/platform/gallery");
        Assert.Contains("GalleryApp", html);
        Assert.Contains("3.0.0", html);
        Assert.DoesNotContain("PlainTool", html);
    }
}
