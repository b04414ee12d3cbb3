using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Workflows
{
    /// <summary>
    /// A workflow: a serialized definition of activities (scripts, decisions, parallel branches)
    /// with the input parameters it accepts. ReadPermission, when set, is the permission needed to
    /// see the workflow's jobs.
    /// </summary>
    [DataContract, SerializerHint("New-PSUWorkflow")]
    [ModelDescription("A workflow that runs scripts and other activities in sequence, in parallel or on decisions.")]
    public class Workflow : IConfigurationNameModel, IPermissible
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2), SerializerHint("Name")]
        public string Name { get; set; }

        [DataMember(Order = 3), SerializerHint("Description")]
        public string Description { get; set; }

        /// <summary>
        /// The serialized workflow definition.
        /// </summary>
        [DataMember(Order = 4), SerializerHint("Definition"), SerializerIgnore]
        public string Definition { get; set; }

        /// <summary>
        /// The definition as a configuration file gives it: New-PSUWorkflow's -Definition is a script
        /// block, which returns the definition text.
        /// </summary>
        [NotMapped, SerializerHint("Definition", typeof(System.Management.Automation.ScriptBlock))]
        public string DefinitionScript => string.IsNullOrEmpty(Definition) ? null : "'" + System.Management.Automation.Language.CodeGeneration.EscapeSingleQuotedStringContent(Definition) + "'";

        [DataMember(Order = 5), SerializerHint("WorkflowParameters")]
        public List<WorkflowParameter> WorkflowParameters { get; set; } = new List<WorkflowParameter>();

        [DataMember(Order = 6), SerializerHint("ReadPermission")]
        public string ReadPermission { get; set; }

        /// <summary>
        /// The permission resource workflows are checked against.
        /// </summary>
        [NotMapped]
        public string Resource => PowerShellUniversal.Resource.AutomationWorkflows;

        [DataMember(Order = 7)]
        public bool ReadOnly { get; set; }

        [DataMember(Order = 8), SerializerHint("Module")]
        public string Module { get; set; }

        [DataMember(Order = 9)]
        public string Command { get; set; }

        [DataMember(Order = 10)]
        public string SourceModule { get; set; }

        [DataMember(Order = 11)]
        public string SourceModuleBase { get; set; }

        /// <summary>
        /// Workflows are equal by Name, ignoring case; a null Name equals no workflow.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Workflow workflow && workflow.Name?.Equals(Name, StringComparison.OrdinalIgnoreCase) == true;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
        }
    }
}
