/*
 * Models for script and workflow parameters. ScriptParameter describes one script parameter with
 * its type, default and resolved default, display type, valid values, help text, parameter set and
 * owning ScriptId. WorkflowParameter is a smaller form tied to a WorkflowId, with SerializerHint
 * names on its serialized members.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Management.Automation;
using System.Runtime.Serialization;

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
        /// Declared between Orders 4 and 5 but given Order 14; serialization follows Order, not the
        /// position in the source.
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
        /// Marked NotMapped and given no DataMember, so Dynamic is neither mapped nor written by
        /// data-contract serialization.
        /// </summary>
        [NotMapped]
        public bool Dynamic { get; set; }

        /// <summary>
        /// Makes a shallow copy. The clone shares the same ValidValues list instance, so changes
        /// made to that list through one parameter show in the other, while the value and string
        /// fields are copied.
        /// </summary>
        public ScriptParameter Clone()
        {
            return (ScriptParameter)MemberwiseClone();
        }
    }

    [DataContract]
    [SerializerHint("New-PSUWorkflowParameter")]
    public class WorkflowParameter : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        [SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        [SerializerHint("DefaultValue")]
        public string DefaultValue { get; set; }

        [DataMember(Order = 4)]
        [SerializerHint("Required", typeof(SwitchParameter))]
        public bool Required { get; set; }

        [DataMember(Order = 5)]
        [SerializerHint("HelpText")]
        public string HelpText { get; set; }
        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization leaves WorkflowId out.
        /// </summary>
        public long WorkflowId { get; set; }
    }
}
