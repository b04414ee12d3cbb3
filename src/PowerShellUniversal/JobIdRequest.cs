/*
 * Identifies a job either by a numeric Id or by a RunId Guid, with Skip and Take paging values;
 * Take defaults to 1000. Implicit conversions let a long or a Guid stand in for a request and let
 * a request turn back into either one.
 */
using System;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class JobIdRequest
    {
        /// <summary>
        /// Uses RunId when the response has one and leaves Id at zero. Otherwise it copies JobId
        /// and leaves RunId unset.
        /// </summary>
        public JobIdRequest(InvokeScriptResponse response)
        {
            if (response.RunId != null)
                RunId = response.RunId.Value;
            else
                Id = response.JobId;
        }

        [DataMember(Order = 1)] public long Id { get; set; }
        [DataMember(Order = 2)] public Guid RunId { get; set; }
        [DataMember(Order = 3)] public int Skip { get; set; }
        [DataMember(Order = 4)] public int Take { get; set; } = 1000;

        public JobIdRequest()
        {

        }

        public JobIdRequest(long value)
        {
            Id = value;
        }

        /// <summary>
        /// A request built from a Guid converts to 0 here, because only RunId was set. The request
        /// must be non-null, since Id is read directly.
        /// </summary>
        public static implicit operator long(JobIdRequest d)
        {
            return d.Id;
        }

        public static implicit operator JobIdRequest(long b)
        {
            return new JobIdRequest(b);
        }

        public JobIdRequest(Guid value)
        {
            RunId = value;
        }

        /// <summary>
        /// A request built from a long converts to the unset RunId here, because only Id was set.
        /// </summary>
        public static implicit operator Guid(JobIdRequest d)
        {
            return d.RunId;
        }

        public static implicit operator JobIdRequest(Guid b)
        {
            return new JobIdRequest(b);
        }

        /// <summary>
        /// Id wins when it is non-zero: Id 42 returns "42". With Id 0, the RunId Guid's string form
        /// is returned instead.
        /// </summary>
        public string GetId()
        {
            if (Id != 0)
                return Id.ToString();
            return RunId.ToString();
        }
    }
}
