/*
 * Binds a file Extension to a Script that runs with a given Environment, Credential and
 * Parameters. The DataMember orders fix each property's serialized position. Equals and
 * GetHashCode cover all six properties, including Id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUFileAssociation")]
    [DataContract]
    public class FileAssociation : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [SerializerHint("Script")]
        [DataMember(Order = 2)]
        public string Script { get; set; }

        [SerializerHint("Environment")]
        [DataMember(Order =3)]
        public string Environment { get; set; }

        [SerializerHint("Credential")]
        [DataMember(Order = 4)]
        public string Credential { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new instance never has null Parameters. A serializer or
        /// caller can still set it to null, and Equals and GetHashCode both accept that.
        /// </summary>
        [SerializerHint("Parameters")]
        [DataMember(Order = 5)]
        public List<ScheduleParameter> Parameters { get; set; } = new List<ScheduleParameter>();

        [SerializerHint("Extension")]
        [DataMember(Order = 6)]
        public string Extension { get; set; }

        public override bool Equals(object obj)
        {
            // Strings compare with ordinal, case-sensitive ==. Parameters compares by reference,
            // because List does not override Equals, so two associations with equal but separate
            // parameter lists are unequal.
            return obj is FileAssociation association &&
                   Id == association.Id &&
                   Script == association.Script &&
                   Environment == association.Environment &&
                   Credential == association.Credential &&
                   EqualityComparer<List<ScheduleParameter>>.Default.Equals(Parameters, association.Parameters) &&
                   Extension == association.Extension;
        }

        public override int GetHashCode()
        {
            var hashCode = 1565381383;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            // EqualityComparer<string>.Default gives 0 for null, so missing strings hash without
            // throwing.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Script);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Environment);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Credential);
            hashCode = hashCode * -1521134295 + EqualityComparer<List<ScheduleParameter>>.Default.GetHashCode(Parameters);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Extension);
            return hashCode;
        }
    }
}
