/*
 * Records one file operation as a stored model: the file name, a previous name, raw content bytes,
 * a timestamp and the operation kind.
 */
using System;

namespace PowerShellUniversal
{
    public class FileOperation : IModel
    {
        public long Id { get; set; }
        public string FileName { get; set; }
        public string OldFileName { get; set; }
        public byte[] Content { get; set; }
        public DateTime Timestamp { get; set; }
        public FileOperationKind Kind { get; set; }
    }
}
