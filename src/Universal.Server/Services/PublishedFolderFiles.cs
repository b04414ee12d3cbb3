using System;
using System.IO;
using System.Threading.Tasks;
using PowerShellUniversal;
using UniversalAutomation;
using Universal.Server.Utilities;

namespace Universal.Server.Services;

/// <summary>
/// Internal helper for Published-Folder file path resolution and file writes.
/// Files inside the repository directory are written through
/// <see cref="IUniversalConfigurationService"/>; otherwise writes delegate to
/// <see cref="IPublishedFolderService.WriteFile"/>.
/// </summary>
internal static class PublishedFolderFiles
{
    /// <summary>
    /// Absolute Published-Folder root on disk.
    /// </summary>
    internal static string GetRoot(PublishedFolder folder, IConfigurationService appSettings)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(appSettings);

        var bases = FileSystemPathUtilities.GetPublishedFolderBaseDirectory(folder, appSettings.RepositoryDirectory);
        // A null folder path falls back to the base directory itself.
        return Path.GetFullPath(Path.Combine(bases, folder.Path ?? ""));
    }

    /// <summary>
    /// Write a file to a Published-Folder, through the configuration service when the path
    /// lies inside the repository directory, or through the published folder service otherwise.
    /// </summary>
    internal static async Task<PublishedFolderWriteResult> WriteAsync(
        PublishedFolder folder,
        string folderRoot,
        string fileName,
        Stream content,
        string username,
        IConfigurationService appSettings,
        IGitSyncService gitSync,
        IUniversalConfigurationService configurationService,
        IPublishedFolderService publishedFolderService)
    {
        // Rejects names that would escape the folder root, such as "../x"; a null resolved path is
        // treated the same way.
        if (!FileSystemPathUtilities.TryResolveContainedFileSystemPath(folderRoot, fileName, out var combinedPath)
            || combinedPath is null)
        {
            return PublishedFolderWriteResult.InvalidPath;
        }

        // Repository paths are routed through the configuration service so edits follow the
        // configuration store instead of bypassing it; everything else goes to the folder service.
        if (FileUtilities.TryResolveContainedPath(appSettings.RepositoryDirectory, combinedPath, out _))
        {
            // With sync enabled and set to Deny, local edits to repository files are refused
            // before any content is read.
            if (gitSync.IsEnabled && gitSync.Behavior == GitSyncBehavior.OneWay)
                return PublishedFolderWriteResult.ReadOnly;

            await configurationService.WriteFileSystemItemAsync(
                Uri.EscapeDataString(combinedPath),
                username,
                content,
                true);

            return PublishedFolderWriteResult.Written;
        }

        var saved = await publishedFolderService.WriteFile(folder, fileName, content);

        // A false result from the folder service is reported as TooLarge, since that service
        // signals rejection only by size.
        return saved
            ? PublishedFolderWriteResult.Written
            : PublishedFolderWriteResult.TooLarge;
    }
}
