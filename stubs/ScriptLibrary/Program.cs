// Stand-in for the script library site that LibraryService reads (Data:LibraryUrl): it publishes the
// module packages (*.nupkg) of one folder as a library release. GET /main/version.txt answers the
// folder's version.txt; GET /releases/download/{version}/library.zip answers a zip of the folder's
// packages, built on request, for the current version only. The same packages are also served as a
// NuGet v3 feed at /v3/index.json (search and package download), the module gallery that
// Data:GalleryUrl points the server's PSGallery repository at.
// Run: dotnet run --project stubs/ScriptLibrary -- --urls http://127.0.0.1:5892 --folder <packages folder>
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ScriptLibrary;

public sealed class LibrarySite : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>The address it listens on, e.g. http://127.0.0.1:5000 (port 0 picks a free one).</summary>
    public string Address => _app.Urls.First();

    private LibrarySite(string url, string folder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        _app = builder.Build();
        folder = Path.GetFullPath(folder);
        string CurrentVersion() => File.ReadAllText(Path.Combine(folder, "version.txt")).Trim();

        _app.MapGet("/main/version.txt", () => Results.Text(CurrentVersion()));
        _app.MapGet("/releases/download/{version}/library.zip", (string version) =>
        {
            if (version != CurrentVersion())
                return Results.NotFound();

            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var package in Directory.GetFiles(folder, "*.nupkg"))
                    archive.CreateEntryFromFile(package, Path.GetFileName(package));
            }

            return Results.File(zip.ToArray(), "application/zip", "library.zip");
        });
        MapFeed(folder);
    }

    /// <summary>The NuGet v3 feed of the folder's packages: service index, search, flat container.</summary>
    private void MapFeed(string folder)
    {
        IEnumerable<(string File, string Id, string Version, XElement Metadata)> Packages() =>
            Directory.GetFiles(folder, "*.nupkg").Select(file =>
            {
                using var zip = ZipFile.OpenRead(file);
                using var nuspec = zip.Entries.First(m => m.FullName.EndsWith(".nuspec") && !m.FullName.Contains('/')).Open();
                var metadata = XDocument.Load(nuspec).Root!.Elements().First(m => m.Name.LocalName == "metadata");
                string Value(string name) => metadata.Elements().FirstOrDefault(m => m.Name.LocalName == name)?.Value ?? "";
                return (file, Value("id"), Value("version"), metadata);
            });
        string Value(XElement metadata, string name) => metadata.Elements().FirstOrDefault(m => m.Name.LocalName == name)?.Value ?? "";

        _app.MapGet("/v3/index.json", (HttpRequest request) =>
        {
            var root = $"{request.Scheme}://{request.Host}/v3";
            return Results.Json(new Dictionary<string, object>
            {
                ["version"] = "3.0.0",
                ["resources"] = new[]
                {
                    new Dictionary<string, string> { ["@id"] = root + "/search", ["@type"] = "SearchQueryService/3.0.0-beta" },
                    new Dictionary<string, string> { ["@id"] = root + "/flat/", ["@type"] = "PackageBaseAddress/3.0.0" }
                }
            });
        });
        _app.MapGet("/v3/search", (string? q, int? skip, int? take) =>
        {
            var found = Packages()
                .Where(m => string.IsNullOrEmpty(q) || m.Id.Contains(q, StringComparison.OrdinalIgnoreCase) || Value(m.Metadata, "description").Contains(q, StringComparison.OrdinalIgnoreCase) || Value(m.Metadata, "tags").Contains(q, StringComparison.OrdinalIgnoreCase))
                .GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .Select(m => m.OrderByDescending(p => Version.TryParse(p.Version, out var v) ? v : new Version()).First())
                .ToList();
            return Results.Json(new Dictionary<string, object>
            {
                ["totalHits"] = found.Count,
                ["data"] = found.Skip(skip ?? 0).Take(take ?? 20).Select(m => new Dictionary<string, object>
                {
                    ["id"] = m.Id,
                    ["version"] = m.Version,
                    ["description"] = Value(m.Metadata, "description"),
                    ["tags"] = Value(m.Metadata, "tags").Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    ["projectUrl"] = Value(m.Metadata, "projectUrl"),
                    ["versions"] = new[] { new Dictionary<string, object> { ["version"] = m.Version, ["downloads"] = 0 } }
                })
            });
        });
        _app.MapGet("/v3/flat/{id}/index.json", (string id) =>
        {
            var versions = Packages().Where(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).Select(m => m.Version.ToLowerInvariant()).ToArray();
            return versions.Length == 0 ? Results.NotFound() : Results.Json(new Dictionary<string, object> { ["versions"] = versions });
        });
        _app.MapGet("/v3/flat/{id}/{version}/{file}", (string id, string version) =>
        {
            var package = Packages().FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && m.Version.Equals(version, StringComparison.OrdinalIgnoreCase));
            return package.File == null ? Results.NotFound() : Results.File(File.ReadAllBytes(package.File), "application/octet-stream");
        });
    }

    public static async Task<LibrarySite> StartAsync(string url, string folder)
    {
        var site = new LibrarySite(url, folder);
        await site._app.StartAsync();
        return site;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    public static async Task Main(string[] args)
    {
        var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
        await using var site = await StartAsync(configuration["urls"] ?? "http://127.0.0.1:5892", configuration["folder"] ?? Directory.GetCurrentDirectory());
        Console.WriteLine($"Script library stand-in on {site.Address}");
        await site._app.WaitForShutdownAsync();
    }
}
