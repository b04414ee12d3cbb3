/*
 * Wraps one bool in a data contract, with implicit conversions both ways so callers can pass and
 * read it as a plain bool.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class BoolRequest
    {
        [DataMember(Order = 1)]
        public bool Value { get; set; }

        public BoolRequest()
        {
            
        }

        public BoolRequest(bool value)
        {
            Value = value;
        }

        /// <summary>
        /// Converting a null BoolRequest throws a NullReferenceException, because Value is read
        /// without a null check.
        /// </summary>
        public static implicit operator bool(BoolRequest d)
        {
            return d.Value;
        }

        public static implicit operator BoolRequest(bool b)
        {
            return new BoolRequest(b);
        }
    }
}
