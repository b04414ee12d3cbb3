/*
 * Describes one parameter of a script as shown in a run form: its type, display control, default,
 * allowed values, help text and parameter set, together with the ScriptId of its script.
 */
using System.Collections.Generic;
using System.Management.Automation;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace PowerShellUniversal
{
    [DataContract]
    public class ScriptParameter : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string DisplayName { get; set; }

        [DataMember(Order = 4)]
        public string Type { get; set; }

        /// <summary>
        /// Order 14 puts ScriptId last in serialized output, even though it is declared fourth.
        /// </summary>
        [DataMember(Order = 14)]
        public long ScriptId { get; set; }

        [DataMember(Order = 5)]
        public string DefaultValue { get; set; }

        [DataMember(Order = 6)]
        public bool Required { get; set; }

        [DataMember(Order = 7)]
        public ParameterType DisplayType { get; set; }

        [DataMember(Order = 8)]
        public IList<string> ValidValues { get; set; }

        [DataMember(Order = 9)]
        public string HelpText { get; set; }

        [DataMember(Order = 10)]
        public string ParameterSet { get; set; }

        [DataMember(Order = 11)]
        public string ResolvedDefaultValue { get; set; }

        [DataMember(Order = 12)]
        public string IValidateSetValuesGenerator { get; set; }

        [DataMember(Order = 13)]
        public string Using { get; set; }

        /// <summary>
        /// Excluded from the entity mapper and, because it lacks DataMember, from data contract
        /// serialization as well.
        /// </summary>
        [NotMapped]
        public bool Dynamic { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow: the clone shares the same ValidValues list, so changing that
        /// list through either copy changes both.
        /// </summary>
        public ScriptParameter Clone()
        {
            return (ScriptParameter)this.MemberwiseClone();
        }
    }
}
