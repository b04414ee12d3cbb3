/*
 * Immutable result of an archive request: the ETag, the archive path and whether the content was
 * reported as not modified.
 */
namespace PowerShellUniversal
{
    public sealed class VirtualEnvironmentArchiveResult
    {
        public VirtualEnvironmentArchiveResult(string eTag, string archivePath, bool notModified)
        {
            ETag = eTag;
            ArchivePath = archivePath;
            NotModified = notModified;
        }

        public string ETag { get; }

        public string ArchivePath { get; }

        public bool NotModified { get; }
    }
}
