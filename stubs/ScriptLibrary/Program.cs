// Stand-in for the script library site that LibraryService reads (Data:LibraryUrl): it publishes the
// module packages (*.nupkg) of one folder as a library release. GET /main/version.txt answers the
// folder's version.txt; GET /releases/download/{version}/library.zip answers a zip of the folder's
// packages, built on request, for the current version only.
// Run: dotnet run --project stubs/ScriptLibrary -- --urls http://127.0.0.1:5892 --folder <packages folder>
using System.IO.Compression;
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
