using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PowerShellUniversal;

/// <summary>
/// File system access for the server. Paths should be normalized before reading or writing.
/// </summary>
public interface IFileService
{
    /// <summary>
    /// Normalizes the path provided. This should be used to resolve the full path beforey reading or writing to disk.
    /// </summary>
    string NormalizePath(string path);

    /// <summary>
    /// Normalizes the path provided. This should be used to resolve the relative path  beforey reading or writing to disk.
    /// </summary>
    string NormalizeRelativePath(string path);

    /// <summary>
    /// Normalizes the path provided. This should be used to resolve the base path (contentRoot, webRoot, wwwroot, appdata, logs)
    /// beforey reading or writing to disk.
    /// </summary>
    string NormalizeBasePath(string path);

    /// <summary>
    /// Reads the whole file as text.
    /// </summary>
    Task<string> ReadAllTextAsync(string filePath);
    /// <summary>
    /// Writes the whole file as text; retry asks for the write to be retried.
    /// </summary>
    Task WriteAllTextAsync(string filePath, string contents, bool retry = false);

    /// <summary>
    /// Deletes the file at the specified path
    /// </summary>
    Task DeleteFileAsync(string filePath);

    /// <summary>
    /// Reads a text file after verifying that the normalized path remains inside the supplied root.
    /// The file must not exceed the supplied maximum byte length.
    /// </summary>
    string ReadContainedText(string root, string relativePath, int maximumBytes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes a text file under the supplied root.
    /// </summary>
    Task WriteContainedTextAsync(string root, string relativePath, string contents, bool createNew,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a file after verifying that the normalized path remains inside the supplied root.
    /// </summary>
    Task DeleteContainedFileAsync(string root, string relativePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Moves a file. Overwrite controls whether an existing destination may be replaced.
    /// </summary>
    void MoveFile(string sourceFileName, string destFileName, bool overwrite = false);
    /// <summary>
    /// Copies a file. Overwrite controls whether an existing destination may be replaced.
    /// </summary>
    void CopyFile(string sourceFileName, string destFileName, bool overwrite = false);
    void MoveDirectory(string sourceDirName, string destDirName, bool overwrite = false);
    void CopyDirectory(string sourceDirName, string destDirName, bool overwrite = false);
    /// <summary>
    /// Copies a directory, including subdirectories only when copySubDirs is true.
    /// </summary>
    void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite = false);
    void DirectoryMove(string sourceDirName, string destDirName, bool overwrite = false);
    /// <summary>
    /// Moves the contents of the source directory into the destination directory.
    /// </summary>
    void DirectoryMoveContents(string sourceDirName, string destDirName, bool overwrite = false);
    /// <summary>
    /// Enumerates the script files available for import.
    /// </summary>
    IEnumerable<FileSystemItem> ImportScripts();
}
