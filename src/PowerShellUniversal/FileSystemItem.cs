/*
 * Describes a file or directory as a tree node: Items holds nested FileSystemItem nodes, so one
 * instance can carry a whole tree. All strings and the list start non-null.
 */
using System.Collections.Generic;

namespace PowerShellUniversal
{
    public class FileSystemItem : IModel
    {
        public bool IsLeaf { get; set; }
        public string Name { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public List<FileSystemItem> Items { get; set; } = new List<FileSystemItem>();
        public string Content { get; set; } = string.Empty;
        public string ETag { get; set; } = string.Empty;
        public long Id { get; set; }
    }
}
