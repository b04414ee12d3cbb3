/*
 * Outcomes of finishing an edit: none, success, a conflict, pull, push or commit failures, or a
 * commit timeout; data contract attributes let serializers carry each value by name.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public enum CompleteEditingStatus
    {
        [EnumMember]
        None,
        [EnumMember]
        Success,
        [EnumMember]
        Conflict,
        [EnumMember]
        PullFailure,
        [EnumMember]
        PushFailure,
        [EnumMember]
        CommitFailure,
        [EnumMember]
        CommitTimeout
    }
}
