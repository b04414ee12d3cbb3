/*
 * Fetches a script library release named by a remote version.txt, extracts its zip into a local
 * folder, stores that version beside it and re-registers the library with the module service. The
 * folder is Data:LibraryPath or a PowerShellUniversal\Library folder under common application
 * data, with environment variables expanded; UpdateAvailable compares the remote version to the
 * one GetVersion reads back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Platform;

namespace Universal.Server.Services;

[Service(typeof(ILibraryService), ServiceLifetime.Transient, false)]
public class LibraryService : ILibraryService
{
    private IHttpService _httpService;
    private IModuleService _moduleService;
    private IConfiguration _configuration;

    public LibraryService(IHttpService httpService, IModuleService moduleService, IConfiguration configuration)
    {
        _httpService = httpService;
        _moduleService = moduleService;
        _configuration = configuration;
    }

    public async Task DownloadScriptLibrary()
    {
        var versionResult = await _httpService.GetStringAsync($"{LibraryUrl}/main/version.txt");
        // The trimmed remote version names the release tag, so a response of "2.1\n" fetches
        // releases/download/2.1/library.zip.
        var zip = await _httpService.GetDataAsync($"{LibraryUrl}/releases/download/{versionResult.Trim()}/library.zip");
        var libraryPath = _configuration["Data:LibraryPath"];
        if (string.IsNullOrEmpty(libraryPath))
        {
            libraryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", "Library");
        }

        libraryPath = Environment.ExpandEnvironmentVariables(libraryPath);

        var fileName = Path.Combine(libraryPath, "version.txt");

        var ms = new MemoryStream(zip);
        // Extraction overwrites existing files, and the version file is written only after
        // extraction returns; it is stored untrimmed, which GetVersion's trim tolerates.
        ZipFile.ExtractToDirectory(ms, libraryPath, overwriteFiles: true);
        await File.WriteAllTextAsync(fileName, versionResult);

        _moduleService.RegisterLibrary();
    }

    /// <summary>
    /// Trailing slashes are removed so the appended paths don't get a double slash; a built-in
    /// default applies when the setting is absent.
    /// </summary>
    private string LibraryUrl => (_configuration["Data:LibraryUrl"] ?? "https://scripts.example").TrimEnd('/');

    public async Task<bool> UpdateAvailable()
    {
        string version = (await _httpService.GetStringAsync($"{LibraryUrl}/main/version.txt")).Trim();
        string currentVersion = await GetVersion();
        // A missing local version file gives null, which never equals the remote string, so an
        // update is reported.
        return version != currentVersion;
    }

    public async Task<string?> GetVersion()
    {
        var libraryPath = _configuration["Data:LibraryPath"];
        if (string.IsNullOrEmpty(libraryPath))
        {
            libraryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PowerShellUniversal", "Library");
        }

        libraryPath = Environment.ExpandEnvironmentVariables(libraryPath);

        var fileName = Path.Combine(libraryPath, "version.txt");
        if(!File.Exists(fileName))
        {
            return null;
        }

        var currentVersionResult = await File.ReadAllTextAsync(fileName);
        return currentVersionResult.Trim();
    }
}
