using UniversalAutomation;
using Universal.Server.Services;
using Universal.Server.Utilities;

namespace PowerShellUniversal;

/// <summary>The result of writing a file into a published folder.</summary>
public enum PublishedFolderWriteResult
{
    Written,
    InvalidPath,
    ReadOnly,
    TooLarge,
}

/// <summary>Writes files into published folders that lie outside the repository.</summary>
public interface IPublishedFolderService
{
    /// <summary>False when the content was refused for its size.</summary>
    Task<bool> WriteFile(PublishedFolder folder, string fileName, Stream content);
}

/// <summary>
/// Writes the file below the folder's root, refusing names that leave it. There is no size limit
/// on the server, so every contained write succeeds.
/// </summary>
[Service(typeof(IPublishedFolderService))]
internal sealed class PublishedFolderService(IConfigurationService configuration) : IPublishedFolderService
{
    public async Task<bool> WriteFile(PublishedFolder folder, string fileName, Stream content)
    {
        var root = PublishedFolderFiles.GetRoot(folder, configuration);
        if (!FileSystemPathUtilities.TryResolveContainedFileSystemPath(root, fileName, out var path) || path is null)
        {
            throw new ArgumentException("The file name leaves the published folder.", nameof(fileName));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var file = File.Create(path);
        await content.CopyToAsync(file);
        return true;
    }
}
