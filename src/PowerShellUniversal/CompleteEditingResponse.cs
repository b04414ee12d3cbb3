/*
 * Wraps an editing-completion status in a serializable response; the implicit conversion lets a
 * bare status be returned wherever a response is expected.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class CompleteEditingResponse
    {
        [DataMember(Order = 1)]
        public CompleteEditingStatus Status { get; set; }

        public static implicit operator CompleteEditingResponse(CompleteEditingStatus status)
            => new CompleteEditingResponse { Status = status };
    }
}
