/*
 * Stores a key combination, ModifierKeys plus Keys, bound to a Script that runs with an
 * Environment, Credential and Parameters, along with a HookId. Equals and GetHashCode cover the
 * eight stored properties. Description is worked out from two of them on each read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUHotKey")]
    [DataContract]
    public class HotKey : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        /// <summary>
        /// HookId and Id carry no SerializerHint, unlike the settings that follow, yet both are
        /// serialized and compared.
        /// </summary>
        [DataMember(Order = 2)]
        public int HookId { get; set; }

        [SerializerHint("Script")]
        [DataMember(Order = 3)]
        public string Script { get; set; }

        [SerializerHint("Environment")]
        [DataMember(Order = 4)]
        public string Environment { get; set; }

        [SerializerHint("Credential")]
        [DataMember(Order = 5)]
        public string Credential { get; set; }

        [SerializerHint("ModifierKeys")]
        [DataMember(Order = 6)]
        public ModifierKeys ModifierKeys { get; set; }

        [SerializerHint("Keys")]
        [DataMember(Order = 7)]
        public Keys Keys { get; set; }

        [SerializerHint("Parameters")]
        [DataMember(Order = 8)]
        public List<ScheduleParameter> Parameters { get; set; } = new List<ScheduleParameter>();

        /// <summary>
        /// Has only a getter and no Order. It joins the two key values' ToString results with "+",
        /// so ModifierKeys text "Control" and Keys text "A" give "Control+A".
        /// </summary>
        [DataMember]
        public string Description => ModifierKeys.ToString() + "+" + Keys.ToString();

        public override bool Equals(object obj)
        {
            // Description is left out because it follows from ModifierKeys and Keys, which are
            // compared directly.
            return obj is HotKey key &&
                   Id == key.Id &&
                   HookId == key.HookId &&
                   Script == key.Script &&
                   Environment == key.Environment &&
                   Credential == key.Credential &&
                   ModifierKeys == key.ModifierKeys &&
                   Keys == key.Keys &&
                   EqualityComparer<List<ScheduleParameter>>.Default.Equals(Parameters, key.Parameters);
        }

        public override int GetHashCode()
        {
            var hashCode = 1991695365;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + HookId.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Script);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Environment);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Credential);
            hashCode = hashCode * -1521134295 + ModifierKeys.GetHashCode();
            hashCode = hashCode * -1521134295 + Keys.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<List<ScheduleParameter>>.Default.GetHashCode(Parameters);
            return hashCode;
        }
    }
}
