/*
 * A Translation is a language's string table keyed by LanguageId, with a name, a read-only flag,
 * and the module and command that defined it. Equals and GetHashCode both go by LanguageId
 * ignoring case, so translations with different Names but language ids "en" and "EN" count as the
 * same. The Order numbers, not declaration order, set the serialized sequence, running from Id at
 * 0 to Strings at 8.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [SerializerHint("New-PSUTranslation", null, true)]
    [DataContract]
    [ModelDescription("A set of localized string mappings for a specific language used to translate UI text throughout the portal.")]
    public class Translation : IConfigurationNameModel
    {
        [DataMember(Order = 0)]
        public long Id { get; set; }

        [SerializerHint("LanguageId")]
        [DataMember(Order = 1)]
        public string LanguageId { get; set; }

        [SerializerHint("Name")]
        [DataMember(Order = 2)]
        public string Name { get; set; }

        [NotMapped]
        [DataMember(Order = 6)]
        public string SourceModule { get; set; }

        [NotMapped]
        [DataMember(Order = 7)]
        public string SourceModuleBase { get; set; }

        [DataMember(Order = 4)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// This value is computed and is not a data member. A null Strings gives 0 instead of
        /// throwing.
        /// </summary>
        public int StringCount => Strings?.Count ?? 0;

        [DataMember(Order = 5)]
        public string Module { get; set; }

        [DataMember(Order = 3)]
        public string Command { get; set; }

        public override bool Equals(object obj)
        {
            return obj is Translation translation && LanguageId.EqualsIgnoreCase(translation.LanguageId);
        }

        public override int GetHashCode()
        {
            // A null LanguageId yields only the constant part.
            return unchecked(1302228726 * -1521134295) + (LanguageId == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(LanguageId));
        }

        [SerializerHint("Strings")]
        [DataMember(Order = 8)]
        public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
    }
}
