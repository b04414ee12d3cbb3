/*
 * Resolves a path given relative to a root directory and confirms it stays inside that root. It
 * does this either by following filesystem links to their real locations or by refusing any link
 * on the way. TryResolveContainedFileSystemPath checks the logical path, resolves links in both
 * root and path, then checks containment again on the real locations.
 * TryResolveUnlinkedContainedPath walks from the path up to the root instead, and
 * ResolveUnlinkedContainedPath turns its failure into an exception.
 */
using System;
using System.IO;
using PowerShellUniversal;

namespace Universal.Server.Utilities;

internal static class FileSystemPathUtilities
{
    internal static string GetPublishedFolderBaseDirectory(PublishedFolder folder, string repositoryDirectory)
    {
        // A null or empty source module base falls back to the repository directory, and a
        // relative one such as "mods" becomes repositoryDirectory/mods.
        if (string.IsNullOrEmpty(folder.SourceModuleBase))
        {
            return repositoryDirectory;
        }

        var sourceModuleBase = folder.SourceModuleBase;

        if (!Path.IsPathFullyQualified(sourceModuleBase))
        {
            return Path.Combine(repositoryDirectory, sourceModuleBase);
        }

        return sourceModuleBase;
    }

    internal static bool TryResolveContainedFileSystemPath(string rootPath, string path, out string? fullPath)
    {
        fullPath = null;

        if (!PowerShellUniversal.FileUtilities.TryResolveContainedPath(rootPath, path, out var logicalPath))
        {
            return false;
        }

        // The second check is needed because a path that is logically inside the root can lead
        // elsewhere through a link in the root or the path.
        var resolvedRoot = ResolveFileSystemPath(rootPath);
        var resolvedPath = ResolveFileSystemPath(logicalPath);

        return PowerShellUniversal.FileUtilities.TryResolveContainedPath(resolvedRoot, resolvedPath, out fullPath);
    }

    private static string ResolveFileSystemPath(string path, int linkDepth = 0)
    {
        // The depth counts link hops only, not path components, so a link cycle ends in an
        // IOException after 64 hops.
        if (linkDepth >= 64)
        {
            throw new IOException("The upload path contains too many filesystem links.");
        }

        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var parentPath = Path.GetDirectoryName(fullPath);

        if (parentPath is null)
        {
            return fullPath;
        }

        // Ancestors are resolved first, so a link anywhere above is replaced by its target before
        // the last component is examined.
        var resolvedParent = ResolveFileSystemPath(parentPath, linkDepth);
        var candidatePath = Path.Combine(resolvedParent, Path.GetFileName(fullPath));
        FileSystemInfo fileSystemInfo = Directory.Exists(candidatePath)
            ? new DirectoryInfo(candidatePath)
            : new FileInfo(candidatePath);

        if (fileSystemInfo.LinkTarget is null)
        {
            return candidatePath;
        }

        // Only one hop is followed here; the recursive call resolves any further links in the
        // target.
        var target = fileSystemInfo.ResolveLinkTarget(returnFinalTarget: false) ??
            throw new IOException("The upload path contains an unresolved filesystem link.");

        return ResolveFileSystemPath(target.FullName, linkDepth + 1);
    }

    internal static bool TryResolveUnlinkedContainedPath(string rootPath, string path, out string? fullPath)
    {
        fullPath = null;

        if (!PowerShellUniversal.FileUtilities.TryResolveContainedPath(rootPath, path, out var logicalPath))
        {
            return false;
        }

        var trustedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        var current = Path.TrimEndingDirectorySeparator(logicalPath);

        while (true)
        {
            FileSystemInfo fileSystemInfo = Directory.Exists(current)
                ? new DirectoryInfo(current)
                : new FileInfo(current);

            // A component that does not exist has no link target and is not a reparse point, so it
            // passes.
            if (fileSystemInfo.LinkTarget is not null ||
                (fileSystemInfo.Exists && fileSystemInfo.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                return false;
            }

            // The root itself is checked for links before the loop stops.
            if (current.Equals(trustedRoot, StringComparison.Ordinal))
            {
                break;
            }

            // Reaching the filesystem top without matching the root breaks the containment already
            // confirmed above.
            current = Path.GetDirectoryName(current) ??
                throw new InvalidOperationException("A contained path must have the permitted root as an ancestor.");
        }

        fullPath = logicalPath;
        return true;
    }

    internal static string ResolveUnlinkedContainedPath(string rootPath, string path)
    {
        if (!TryResolveUnlinkedContainedPath(rootPath, path, out var fullPath) || fullPath is null)
        {
            throw new UnauthorizedAccessException($"The path '{path}' is outside the permitted directory or contains a filesystem link.");
        }

        return fullPath;
    }
}
