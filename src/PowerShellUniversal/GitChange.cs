/*
 * Describes one changed path, as listed under a GitCommit. Id has no DataMember, so it stays out
 * of the data contract.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class GitChange : IModel
    {
        public long Id { get; set; }

        [DataMember( Order = 1)]
        public bool IsDirectory { get; set; }

        [DataMember( Order = 2)]
        public string Path { get; set; }

        [DataMember( Order = 3)]
        public ChangeType Type { get; set; }

        [DataMember( Order = 4)]
        public FileStatus Status { get; set; }

        [DataMember( Order = 5)]
        public string CommitId { get; set; }

        [DataMember( Order = 6)]
        public string Committer { get; set; }

        [DataMember( Order = 7)]
        public string Notes { get; set; }

        public override bool Equals(object obj)
        {
            // Equality uses only IsDirectory, Path and Type; Status, CommitId, Committer, Notes
            // and Id are ignored, so the same path changed the same way in two commits counts as
            // equal. Path compares ordinally and case-sensitively.
            return obj is GitChange change &&
                   IsDirectory == change.IsDirectory &&
                   Path == change.Path &&
                   Type == change.Type;
        }

        public override int GetHashCode()
        {
            // Mixes the same three fields as Equals with the multiply-by-31 pattern; unchecked
            // lets the product wrap on overflow instead of throwing in a checked build.
            unchecked
            {
                int hash = IsDirectory.GetHashCode();
                hash = hash * 31 + (Path == null ? 0 : Path.GetHashCode());
                hash = hash * 31 + Type.GetHashCode();
                return hash;
            }
        }
    }
}
