/*
 * Describes one named input of a workflow, with its default value, required flag and help text,
 * and holds a WorkflowId.
 */
using System.Management.Automation;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;

namespace PowerShellUniversal
{
    [DataContract, SerializerHint("New-PSUWorkflowParameter")]
    public class WorkflowParameter: IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("DefaultValue")]
        public string DefaultValue { get; set; }

        [DataMember(Order = 4), SerializerHint("Required", typeof(SwitchParameter))]
        public bool Required { get; set; }

        [DataMember(Order = 5), SerializerHint("HelpText")]
        public string HelpText { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so this id is left out of data contract serialization.
        /// </summary>
        public long WorkflowId { get; set; }
    }
}
