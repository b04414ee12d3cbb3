/*
 * Binds a Script, run with an Environment, Credential and Parameters, to an event described by a
 * SystemEventType plus the Condition, Name and Namespace strings. All nine properties carry fixed
 * DataMember orders. Equals and GetHashCode both cover all nine, so identity depends on Id as well
 * as on the settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUSystemEvent")]
    [DataContract]
    public class SystemEvent : IModel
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
        /// Defaults to an empty list. Because List keeps reference equality, Equals treats two
        /// events as different unless both point at the same list instance or both are null.
        /// </summary>
        [SerializerHint("Parameters")]
        [DataMember(Order = 5)]
        public List<ScheduleParameter> Parameters { get; set; } = new List<ScheduleParameter>();

        [SerializerHint("Type")]
        [DataMember(Order = 6)]
        public SystemEventType Type { get; set; }

        /// <summary>
        /// Condition, Name and Namespace may be null, and both Equals and GetHashCode handle that.
        /// </summary>
        [DataMember(Order = 7)]
        [SerializerHint("Condition")]
        public string Condition { get; set; }

        [DataMember(Order = 8)]
        [SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 9)]
        [SerializerHint("Namespace")]
        public string Namespace { get; set; }

        public override bool Equals(object obj)
        {
            // Strings compare ordinally and with case, so a Namespace that differs only in letter
            // case makes two events unequal.
            return obj is SystemEvent @event &&
                   Id == @event.Id &&
                   Script == @event.Script &&
                   Environment == @event.Environment &&
                   Credential == @event.Credential &&
                   EqualityComparer<List<ScheduleParameter>>.Default.Equals(Parameters, @event.Parameters) &&
                   Type == @event.Type &&
                   Condition == @event.Condition &&
                   Name == @event.Name &&
                   Namespace == @event.Namespace;
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running value by -1521134295 and adds the next property's
            // hash, so position matters. Swapping the values of Name and Namespace can change the
            // result even though the same strings are present.
            var hashCode = -1671942750;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Script);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Environment);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Credential);
            hashCode = hashCode * -1521134295 + EqualityComparer<List<ScheduleParameter>>.Default.GetHashCode(Parameters);
            hashCode = hashCode * -1521134295 + Type.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Condition);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Namespace);
            return hashCode;
        }
    }
}
