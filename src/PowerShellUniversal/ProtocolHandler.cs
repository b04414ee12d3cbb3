/*
 * Binds a Protocol name to a Script that runs with an Environment, Credential and Parameters. The
 * six properties carry fixed DataMember orders, and Equals and GetHashCode take all six into
 * account, including Id. As a result, two handlers with the same settings but different Ids are
 * unequal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUProtocolHandler")]
    [DataContract]
    public class ProtocolHandler : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Script")]
        [DataMember(Order = 2)]
        public string Script { get; set; }

        [SerializerHint("Environment")]
        [DataMember(Order = 3)]
        public string Environment { get; set; }

        [SerializerHint("Credential")]
        [DataMember(Order = 4)]
        public string Credential { get; set; }

        /// <summary>
        /// Never null on a new instance, but Equals checks it by reference. Two handlers whose
        /// lists hold equal entries still differ unless they share one list object.
        /// </summary>
        [SerializerHint("Parameters")]
        [DataMember(Order = 5)]
        public List<ScheduleParameter> Parameters { get; set; } = new List<ScheduleParameter>();

        [SerializerHint("Protocol")]
        [DataMember(Order = 6)]
        public string Protocol { get; set; }

        public override bool Equals(object obj)
        {
            // String properties compare with ==, which is ordinal and case-sensitive, so Protocol
            // values "myapp" and "MyApp" make two handlers unequal.
            return obj is ProtocolHandler handler &&
                   Id == handler.Id &&
                   Script == handler.Script &&
                   Environment == handler.Environment &&
                   Credential == handler.Credential &&
                   EqualityComparer<List<ScheduleParameter>>.Default.Equals(Parameters, handler.Parameters) &&
                   Protocol == handler.Protocol;
        }

        public override int GetHashCode()
        {
            // Starts from a fixed seed and, for each property, multiplies the running value by
            // -1521134295 and adds that property's hash. Overflow wraps in the default unchecked
            // context, and null strings add 0.
            var hashCode = 283266210;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Script);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Environment);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Credential);
            hashCode = hashCode * -1521134295 + EqualityComparer<List<ScheduleParameter>>.Default.GetHashCode(Parameters);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Protocol);
            return hashCode;
        }
    }
}
