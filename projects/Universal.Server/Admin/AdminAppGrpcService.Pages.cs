using System.Management.Automation.Language;
using System.Security.Cryptography;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using PowerShellUniversal;
using static Universal.Server.Services.Admin.AdminResourceAccess;
using Dashboard = PowerShellUniversal.Dashboard;

namespace Universal.Server.Services.Admin;

/// <summary>
/// An app's pages (the app page model service: pages/&lt;Name&gt;.ps1 beside the app's script), the
/// files of the app's folder in the repository and the check of an app's script. Pages and files
/// are part of their app: reading needs apps/read, changing them apps/update on an editable app.
/// </summary>
internal sealed partial class AdminAppGrpcService
{
    public override async Task<AppPages> ListAppPages(GetAppRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var app = await FindAsync(request.Id);
        var canUpdate = !app.ReadOnly && await access.AuthorizedAsync(context, Resource, "update");
        var result = new AppPages();
        result.Pages.Add((await pages.GetAll()).Where(page => page.DashboardId == app.Id).OrderBy(page => page.Name).Select(page => Map(page, canUpdate)));
        return result;
    }

    /// <summary>
    /// Creates a page (no id) or renames it, moves its URL or changes its description; the page's
    /// content is kept as its file holds it.
    /// </summary>
    public override async Task<AppPage> SaveAppPage(SaveAppPageRequest request, ServerCallContext context)
    {
        var input = request.Page ?? throw AdminGrpc.Invalid();
        var (app, existing) = await FindPageAsync(input, context);
        CheckRevision(existing, request.ExpectedRevision);

        // The stored page has no content: an update starts from the page its file describes.
        var page = existing is null ? new DashboardPage()
            : File.Exists(existing.FileName) ? pageSerializer.Deserialize(existing.FileName, AppFolder(app), false).Items?.FirstOrDefault() ?? existing : existing;
        page.Id = existing?.Id ?? 0;
        page.DashboardId = app.Id;
        page.FileName = existing?.FileName;
        bool Changed(string path) => Changes(existing, request.UpdateMask, path);
        if (Changed("name")) page.Name = string.IsNullOrWhiteSpace(input.Name) ? throw AdminGrpc.Invalid() : input.Name.Trim();
        if (Changed("url")) page.Url = string.IsNullOrWhiteSpace(input.Url) ? "/" + page.Name : input.Url.Trim();
        if (Changed("description")) page.Description = input.Description;

        if ((await pages.GetAll()).Any(other => other.DashboardId == app.Id && other.Id != page.Id && string.Equals(other.Name, page.Name, StringComparison.OrdinalIgnoreCase)))
            throw new RpcException(new Status(StatusCode.AlreadyExists, "AppPage.Exists"));

        try
        {
            var saved = existing is null ? await pages.CreateAsync(page) : await pages.UpdateAsync(page);
            return Map(await pages.Get(new LongRequest(saved.Id)), true);
        }
        catch (Exception exception) when (exception.Message == "Invalid page name.")
        {
            throw AdminGrpc.Invalid("AppPage.NameInvalid");
        }
    }

    public override async Task<DeleteResourceResponse> DeleteAppPage(SaveAppPageRequest request, ServerCallContext context)
    {
        var (_, page) = await FindPageAsync(request.Page ?? throw AdminGrpc.Invalid(), context);
        if (page is null) throw AdminGrpc.Invalid();
        CheckRevision(page, request.ExpectedRevision);
        await pages.DeleteAsync(page);
        return new DeleteResourceResponse { Deleted = true };
    }

    /// <summary>The app and (for an id) its page, after the update check on an editable app.</summary>
    private async Task<(Dashboard App, DashboardPage? Page)> FindPageAsync(AppPage input, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "update");
        var app = await FindAsync(input.AppId);
        await access.RequireEditableAsync(app.ReadOnly);
        if (OptionalId(input.Id) is not long id) return (app, null);
        var page = await pages.Get(new LongRequest(id));
        return page is not null && page.DashboardId == app.Id ? (app, page) : throw AdminGrpc.NotFound("AppPage");
    }

    private static AppPage Map(DashboardPage page, bool canUpdate) => new()
    {
        Id = page.Id.ToString(),
        AppId = page.DashboardId.ToString(),
        Name = page.Name ?? "",
        Url = page.Url ?? "",
        Description = page.Description ?? "",
        Revision = Revision(page),
        CanUpdate = canUpdate,
        CanDelete = canUpdate,
    };

    /// <summary>The folders and files of one folder of the app (its top folder when no path is given).</summary>
    public override async Task<AppFiles> ListAppFiles(AppFileRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var app = await FindAsync(request.AppId);
        var folder = Resolve(app, request.Path);
        if (!Directory.Exists(folder)) throw AdminGrpc.NotFound("AppFile");
        var pageIds = (await pages.GetAll()).Where(page => page.DashboardId == app.Id && page.FileName != null).DistinctBy(page => Path.GetFullPath(page.FileName))
            .ToDictionary(page => Path.GetFullPath(page.FileName), page => page.Id.ToString());
        var result = new AppFiles();
        result.Files.Add(Directory.GetDirectories(folder).Order().Select(path => MapFile(app, path, true, ""))
            .Concat(Directory.GetFiles(folder).Order().Select(path => MapFile(app, path, false, pageIds.GetValueOrDefault(path, "")))));
        return result;
    }

    /// <summary>A file of the app, by its path or by the page it holds.</summary>
    public override async Task<AppFile> ReadAppFile(AppFileRequest request, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "read");
        var app = await FindAsync(request.AppId);
        var path = await FilePathAsync(app, request);
        if (!File.Exists(path)) throw AdminGrpc.NotFound("AppFile");
        var file = MapFile(app, path, false, request.PageId);
        file.Content = await File.ReadAllTextAsync(path, context.CancellationToken);
        return file;
    }

    /// <summary>
    /// Creates a folder, creates a file, or replaces a file's text (or uploaded bytes) when it still
    /// has the revision the caller read.
    /// </summary>
    public override async Task<AppFile> WriteAppFile(AppFileRequest request, ServerCallContext context)
    {
        var app = await FindWritableAsync(request.AppId, context);
        var path = await FilePathAsync(app, request);
        if (request.Directory)
        {
            Directory.CreateDirectory(path);
            return MapFile(app, path, true, "");
        }
        if (request.Create && Path.Exists(path)) throw new RpcException(new Status(StatusCode.AlreadyExists, "AppFile.Exists"));
        if (!request.Create && !File.Exists(path)) throw AdminGrpc.NotFound("AppFile");
        if (!request.Create && !string.IsNullOrEmpty(request.ExpectedRevision) && request.ExpectedRevision != FileRevision(path))
            throw new RpcException(new Status(StatusCode.Aborted, "RevisionChanged"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (request.IsUpload) await File.WriteAllBytesAsync(path, request.Upload.ToByteArray(), context.CancellationToken);
        else await File.WriteAllTextAsync(path, request.Content, context.CancellationToken);
        return MapFile(app, path, false, request.PageId);
    }

    public override async Task<DeleteResourceResponse> DeleteAppFile(AppFileRequest request, ServerCallContext context)
    {
        var app = await FindWritableAsync(request.AppId, context);
        var path = Resolve(app, request.Path);
        if (path == Path.GetFullPath(AppFolder(app))) throw AdminGrpc.Invalid("App.PathInvalid");
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
        else throw AdminGrpc.NotFound("AppFile");
        return new DeleteResourceResponse { Deleted = true };
    }

    /// <summary>Moves or copies a file or folder to another place in the same app folder.</summary>
    public override async Task<AppFile> TransferAppFile(AppFileRequest request, ServerCallContext context)
    {
        var app = await FindWritableAsync(request.AppId, context);
        var source = Resolve(app, request.Path);
        var destination = Resolve(app, request.Destination);
        if (source == Path.GetFullPath(AppFolder(app)) || string.IsNullOrWhiteSpace(request.Destination)) throw AdminGrpc.Invalid("App.PathInvalid");
        if (Path.Exists(destination)) throw new RpcException(new Status(StatusCode.AlreadyExists, "AppFile.Exists"));
        var directory = Directory.Exists(source);
        if (!directory && !File.Exists(source)) throw AdminGrpc.NotFound("AppFile");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        if (directory && request.Copy) files.DirectoryCopy(source, destination, true);
        else if (directory) Directory.Move(source, destination);
        else if (request.Copy) File.Copy(source, destination);
        else File.Move(source, destination);
        return MapFile(app, destination, directory, "");
    }

    private async Task<Dashboard> FindWritableAsync(string id, ServerCallContext context)
    {
        await access.RequireAsync(context, Resource, "update");
        var app = await FindAsync(id);
        await access.RequireEditableAsync(app.ReadOnly);
        return app;
    }

    /// <summary>The file of the request's page, else the file at the request's path.</summary>
    private async Task<string> FilePathAsync(Dashboard app, AppFileRequest request)
    {
        if (OptionalId(request.PageId) is not long id) return Resolve(app, request.Path);
        var page = await pages.Get(new LongRequest(id));
        return page?.DashboardId == app.Id && page.FileName != null ? Resolve(app, page.FileName) : throw AdminGrpc.NotFound("AppPage");
    }

    /// <summary>The folder of the app's script, where the app model keeps its files.</summary>
    private string AppFolder(Dashboard app) =>
        Path.GetDirectoryName(paths.GetItemPath(app.FilePath ?? Path.Combine("dashboards", app.Name, app.Name + ".ps1")))!;

    /// <summary>The full path of a path inside the app's folder; any path outside it is refused.</summary>
    private string Resolve(Dashboard app, string path)
    {
        var root = Path.GetFullPath(AppFolder(app));
        var full = Path.GetFullPath(Path.Combine(root, path ?? ""));
        var relative = Path.GetRelativePath(root, full);
        if (Path.IsPathRooted(relative) || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar))
            throw AdminGrpc.Invalid("App.PathInvalid");
        return full;
    }

    private AppFile MapFile(Dashboard app, string path, bool directory, string pageId) => new()
    {
        Path = Path.GetRelativePath(Path.GetFullPath(AppFolder(app)), path).Replace(Path.DirectorySeparatorChar, '/'),
        Name = Path.GetFileName(path),
        Directory = directory,
        Revision = directory ? "" : FileRevision(path),
        PageId = pageId ?? "",
    };

    private static string FileRevision(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Checks an app before it is saved: its script and module parse, and its base URL is a path.
    /// </summary>
    public override async Task<ValidationResult> ValidateApp(ValidateAppRequest request, ServerCallContext context)
    {
        var input = request.App ?? throw AdminGrpc.Invalid();
        await access.RequireAsync(context, Resource, OptionalId(input.Resource?.Id) is null ? "create" : "update");
        var result = new ValidationResult();
        foreach (var (field, script) in new[] { ("content", input.Content), ("module_content", input.ModuleContent) })
        {
            Parser.ParseInput(script ?? "", out _, out var errors);
            result.Violations.Add(errors.Select(error => new FieldViolation
            {
                Field = field,
                Code = "parse",
                MessageKey = error.Message,
                Parameters = { ["line"] = error.Extent.StartLineNumber.ToString() }
            }));
        }
        if (!string.IsNullOrWhiteSpace(input.BaseUrl) && !input.BaseUrl.Trim().StartsWith('/'))
            result.Violations.Add(new FieldViolation { Field = "base_url", Code = "invalid", MessageKey = "App.BaseUrlInvalid" });
        result.Valid = result.Violations.Count == 0;
        return result;
    }
}
