using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Configuration;

/// <summary>
/// File access for the server. Relative paths resolve against the repository folder; the
/// contained operations refuse paths that leave their root.
/// </summary>
[Service(typeof(IFileService), ServiceLifetime.Transient)]
public class FileService : IFileService
{
    private readonly IConfigurationService _configuration;

    public FileService(IConfigurationService configuration)
    {
        _configuration = configuration;
    }

    public string NormalizePath(string path)
    {
        path = NormalizeRelativePath(Environment.ExpandEnvironmentVariables(path));
        return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(_configuration.RepositoryDirectory, path));
    }

    public string NormalizeRelativePath(string path)
    {
        return path?.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// A base folder (e.g. ScriptBaseFolder) relative to the repository, without leading or
    /// trailing separators; none gives null.
    /// </summary>
    public string NormalizeBasePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        path = NormalizeRelativePath(path.Trim());
        return Path.IsPathRooted(path) ? path.TrimEnd(Path.DirectorySeparatorChar) : path.Trim(Path.DirectorySeparatorChar);
    }

    public Task<string> ReadAllTextAsync(string filePath) => File.ReadAllTextAsync(NormalizePath(filePath));

    public async Task WriteAllTextAsync(string filePath, string contents, bool retry = false)
    {
        filePath = NormalizePath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await File.WriteAllTextAsync(filePath, contents, new UTF8Encoding(true));
                return;
            }
            catch (IOException) when (retry && attempt < 5)
            {
                // Another process (an editor, the watcher's reader) may hold the file briefly.
                await Task.Delay(100 * attempt);
            }
        }
    }

    public Task DeleteFileAsync(string filePath)
    {
        File.Delete(NormalizePath(filePath));
        return Task.CompletedTask;
    }

    private static string Contain(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!fullPath.StartsWith(fullRoot, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException($"The path '{relativePath}' is outside of '{root}'.");
        }

        return fullPath;
    }

    public string ReadContainedText(string root, string relativePath, int maximumBytes, CancellationToken cancellationToken = default)
    {
        var path = Contain(root, relativePath);
        if (new FileInfo(path).Length > maximumBytes)
        {
            throw new InvalidOperationException($"The file '{relativePath}' is larger than {maximumBytes} bytes.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        return File.ReadAllText(path);
    }

    public async Task WriteContainedTextAsync(string root, string relativePath, string contents, bool createNew, CancellationToken cancellationToken = default)
    {
        var path = Contain(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        await using var stream = new FileStream(path, createNew ? FileMode.CreateNew : FileMode.Create, FileAccess.Write);
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        await writer.WriteAsync(contents.AsMemory(), cancellationToken);
    }

    public Task DeleteContainedFileAsync(string root, string relativePath, CancellationToken cancellationToken = default)
    {
        File.Delete(Contain(root, relativePath));
        return Task.CompletedTask;
    }

    public void MoveFile(string sourceFileName, string destFileName, bool overwrite = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFileName)));
        File.Move(sourceFileName, destFileName, overwrite);
    }

    public void CopyFile(string sourceFileName, string destFileName, bool overwrite = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFileName)));
        File.Copy(sourceFileName, destFileName, overwrite);
    }

    public void MoveDirectory(string sourceDirName, string destDirName, bool overwrite = false) => DirectoryMove(sourceDirName, destDirName, overwrite);

    public void CopyDirectory(string sourceDirName, string destDirName, bool overwrite = false) => DirectoryCopy(sourceDirName, destDirName, true, overwrite);

    public void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite = false)
    {
        var source = new DirectoryInfo(sourceDirName);
        if (!source.Exists)
        {
            throw new DirectoryNotFoundException($"Source directory does not exist: {sourceDirName}");
        }

        Directory.CreateDirectory(destDirName);
        foreach (var file in source.GetFiles())
        {
            file.CopyTo(Path.Combine(destDirName, file.Name), overwrite);
        }

        if (copySubDirs)
        {
            foreach (var directory in source.GetDirectories())
            {
                DirectoryCopy(directory.FullName, Path.Combine(destDirName, directory.Name), true, overwrite);
            }
        }
    }

    public void DirectoryMove(string sourceDirName, string destDirName, bool overwrite = false)
    {
        if (Directory.Exists(destDirName))
        {
            if (!overwrite)
            {
                throw new IOException($"The directory '{destDirName}' already exists.");
            }

            DirectoryMoveContents(sourceDirName, destDirName, true);
            Directory.Delete(sourceDirName, true);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destDirName).TrimEnd(Path.DirectorySeparatorChar)));
        Directory.Move(sourceDirName, destDirName);
    }

    public void DirectoryMoveContents(string sourceDirName, string destDirName, bool overwrite = false)
    {
        Directory.CreateDirectory(destDirName);
        foreach (var file in Directory.GetFiles(sourceDirName))
        {
            File.Move(file, Path.Combine(destDirName, Path.GetFileName(file)), overwrite);
        }

        foreach (var directory in Directory.GetDirectories(sourceDirName))
        {
            var target = Path.Combine(destDirName, Path.GetFileName(directory));
            if (Directory.Exists(target))
            {
                DirectoryMoveContents(directory, target, overwrite);
                Directory.Delete(directory, true);
            }
            else
            {
                Directory.Move(directory, target);
            }
        }
    }

    /// <summary>
    /// The .ps1 files of the repository outside its .universal folder.
    /// </summary>
    public IEnumerable<FileSystemItem> ImportScripts()
    {
        var root = _configuration.RepositoryDirectory;
        if (!Directory.Exists(root))
        {
            return Array.Empty<FileSystemItem>();
        }

        return Directory.EnumerateFiles(root, "*.ps1", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path))
            .Where(path => !path.StartsWith(".universal", StringComparison.OrdinalIgnoreCase))
            .Select(path => new FileSystemItem { IsLeaf = true, Name = Path.GetFileName(path), FullName = path })
            .ToArray();
    }
}
