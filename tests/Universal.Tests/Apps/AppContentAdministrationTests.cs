using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Platform;
using Universal.Tests.Admin;
using Xunit;
using Dashboard = PowerShellUniversal.Dashboard;

namespace Universal.Tests.Apps;

/// <summary>
/// The console's app editor through AppAdministrationService: an app's pages, the files of its
/// folder in the repository and the check of its script.
/// </summary>
public class AppContentAdministrationTests
{
    private static async Task<(AdminServer Server, AppAdministrationService.AppAdministrationServiceClient Apps, string Id)> StartAsync()
    {
        var server = await AdminServer.StartAsync();
        using var scope = server.App.Services.CreateScope();
        var app = await scope.ServiceProvider.GetRequiredService<IModelService<Dashboard>>().CreateAsync(new Dashboard
        {
            Name = "Editor",
            BaseUrl = "/editor",
            Content = "New-UDApp -Title 'Editor' -Pages @(New-UDPage -Name 'Home' -Content { New-UDTypography -Text 'Up' })"
        });
        return (server, new AppAdministrationService.AppAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("admin", "Administrator"))), app.Id.ToString());
    }

    [Fact]
    public async Task APageIsAddedRenamedAndDeletedAsAFileBesideTheApp()
    {
        var (server, apps, id) = await StartAsync();
        await using var _ = server;

        var created = await apps.SaveAppPageAsync(new SaveAppPageRequest { Page = new AppPage { AppId = id, Name = "Reports", Description = "Monthly" } });
        Assert.Equal("/Reports", created.Url);
        Assert.True(File.Exists(Path.Combine(server.Repository, "dashboards", "Editor", "pages", "Reports.ps1")));
        var file = await apps.ReadAppFileAsync(new AppFileRequest { AppId = id, PageId = created.Id });
        Assert.Equal("pages/Reports.ps1", file.Path);
        Assert.Contains("New-UDPage", file.Content);
        // The page's content, kept in its file, survives a rename.
        var reports = Path.Combine(server.Repository, "dashboards", "Editor", "pages", "Reports.ps1");
        File.WriteAllText(reports, File.ReadAllText(reports).TrimEnd() + " -Content { New-UDTypography -Text 'Kept' }");

        var renamed = await apps.SaveAppPageAsync(new SaveAppPageRequest
        {
            Page = new AppPage { Id = created.Id, AppId = id, Name = "Sales" },
            ExpectedRevision = created.Revision,
            UpdateMask = new Google.Protobuf.WellKnownTypes.FieldMask { Paths = { "name" } }
        });
        Assert.Equal("Monthly", Assert.Single((await apps.ListAppPagesAsync(new GetAppRequest { Id = id })).Pages).Description);
        Assert.True(File.Exists(Path.Combine(server.Repository, "dashboards", "Editor", "pages", "Sales.ps1")));
        Assert.False(File.Exists(Path.Combine(server.Repository, "dashboards", "Editor", "pages", "Reports.ps1")));
        Assert.Contains("'Kept'", File.ReadAllText(Path.Combine(server.Repository, "dashboards", "Editor", "pages", "Sales.ps1")));

        var stale = await Assert.ThrowsAsync<RpcException>(() => apps.DeleteAppPageAsync(new SaveAppPageRequest { Page = renamed, ExpectedRevision = created.Revision }).ResponseAsync);
        Assert.Equal(StatusCode.Aborted, stale.StatusCode);
        Assert.True((await apps.DeleteAppPageAsync(new SaveAppPageRequest { Page = renamed })).Deleted);
        Assert.Empty((await apps.ListAppPagesAsync(new GetAppRequest { Id = id })).Pages);
        Assert.False(File.Exists(Path.Combine(server.Repository, "dashboards", "Editor", "pages", "Sales.ps1")));
    }

    [Fact]
    public async Task FilesAreWrittenReadAndMovedOnlyInsideTheAppsFolder()
    {
        var (server, apps, id) = await StartAsync();
        await using var _ = server;
        var folder = Path.Combine(server.Repository, "dashboards", "Editor");

        var written = await apps.WriteAppFileAsync(new AppFileRequest { AppId = id, Path = "assets/style.css", Content = "p { color: red; }", Create = true });
        Assert.Equal("p { color: red; }", File.ReadAllText(Path.Combine(folder, "assets", "style.css")));
        var listed = await apps.ListAppFilesAsync(new AppFileRequest { AppId = id });
        Assert.Contains(listed.Files, item => item is { Path: "assets", Directory: true });
        Assert.Contains(listed.Files, item => item is { Path: "Editor.ps1", Directory: false });

        var changed = await apps.WriteAppFileAsync(new AppFileRequest { AppId = id, Path = "assets/style.css", Content = "p { color: blue; }", ExpectedRevision = written.Revision });
        var stale = await Assert.ThrowsAsync<RpcException>(() => apps.WriteAppFileAsync(new AppFileRequest { AppId = id, Path = "assets/style.css", Content = "lost", ExpectedRevision = written.Revision }).ResponseAsync);
        Assert.Equal(StatusCode.Aborted, stale.StatusCode);

        await apps.TransferAppFileAsync(new AppFileRequest { AppId = id, Path = "assets/style.css", Destination = "assets/site.css" });
        Assert.Equal(changed.Revision, (await apps.ReadAppFileAsync(new AppFileRequest { AppId = id, Path = "assets/site.css" })).Revision);
        Assert.True((await apps.DeleteAppFileAsync(new AppFileRequest { AppId = id, Path = "assets" })).Deleted);
        Assert.False(Directory.Exists(Path.Combine(folder, "assets")));

        File.WriteAllText(Path.Combine(server.Repository, "outside.txt"), "secret");
        foreach (var path in new[] { "../../outside.txt", Path.Combine(server.Repository, "outside.txt") })
        {
            var refused = await Assert.ThrowsAsync<RpcException>(() => apps.ReadAppFileAsync(new AppFileRequest { AppId = id, Path = path }).ResponseAsync);
            Assert.Equal(StatusCode.InvalidArgument, refused.StatusCode);
        }
        var escape = await Assert.ThrowsAsync<RpcException>(() => apps.TransferAppFileAsync(new AppFileRequest { AppId = id, Path = "Editor.ps1", Destination = "../Editor.ps1", Copy = true }).ResponseAsync);
        Assert.Equal(StatusCode.InvalidArgument, escape.StatusCode);
        Assert.False(File.Exists(Path.Combine(server.Repository, "dashboards", "Editor.ps1")));

        var reader = new AppAdministrationService.AppAdministrationServiceClient(server.Channel(await server.GrantTokenAsync("reader", "Reader")));
        var denied = await Assert.ThrowsAsync<RpcException>(() => reader.DeleteAppFileAsync(new AppFileRequest { AppId = id, Path = "Editor.ps1" }).ResponseAsync);
        Assert.Equal(StatusCode.PermissionDenied, denied.StatusCode);
    }

    [Fact]
    public async Task AnAppsScriptThatDoesNotParseIsReportedByValidation()
    {
        var (server, apps, id) = await StartAsync();
        await using var _ = server;

        var app = await apps.GetAppAsync(new GetAppRequest { Id = id, IncludeContent = true });
        Assert.True((await apps.ValidateAppAsync(new ValidateAppRequest { App = app })).Valid);

        app.Content = "New-UDApp -Title 'Broken' -Content {\n  New-UDTypography -Text 'x'";
        var result = await apps.ValidateAppAsync(new ValidateAppRequest { App = app });
        Assert.False(result.Valid);
        var violation = Assert.Single(result.Violations);
        Assert.Equal("content", violation.Field);
        Assert.Equal("1", violation.Parameters["line"]);
    }
}
