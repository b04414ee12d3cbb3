/*
 * Describes a session download by ID, file name, file path and content type, all starting as empty
 * strings, plus a DeleteAfterDownload flag that is false unless set.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class SessionDownload
    {
        [DataMember( Order = 1)]
        public string Id { get; set; } = string.Empty;
        [DataMember( Order = 2)]
        public string FileName { get; set; } = string.Empty;
        [DataMember( Order = 3)]
        public string FilePath { get; set; } = string.Empty;
        [DataMember( Order = 4)]
        public string ContentType { get; set; } = string.Empty;
        [DataMember( Order = 5)]
        public bool DeleteAfterDownload { get; set; }
    }
}
