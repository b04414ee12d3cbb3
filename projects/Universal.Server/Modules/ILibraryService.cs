using System.Threading.Tasks;

namespace PowerShellUniversal.Platform;

/// <summary>
/// The script library: a zip of module packages published on the library site (Data:LibraryUrl),
/// downloaded into Data:LibraryPath and registered as the PSUScriptLibrary module repository.
/// </summary>
public interface ILibraryService
{
    Task DownloadScriptLibrary();

    Task<bool> UpdateAvailable();

    Task<string?> GetVersion();
}
