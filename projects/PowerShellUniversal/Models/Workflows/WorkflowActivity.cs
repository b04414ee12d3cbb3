using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal.Models.Workflows
{
    /// <summary>
    /// Asks for the metadata of one activity type; ScriptFullPath names the script for script
    /// activities.
    /// </summary>
    [DataContract]
    public class WorkflowActivityMetadataRequest
    {
        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string ScriptFullPath { get; set; }
    }

    /// <summary>
    /// The parameters an activity type takes and the type name to write into definitions.
    /// </summary>
    [DataContract]
    public class WorkflowActivityMetadata
    {
        [DataMember(Order = 1)]
        public string PreferredTypeName { get; set; }

        [DataMember(Order = 2)]
        public List<WorkflowActivityParameterMetadata> Parameters { get; set; } = new List<WorkflowActivityParameterMetadata>();
    }

    /// <summary>
    /// One activity parameter. Browsable parameters are offered to users; activity collections
    /// hold nested activities; wrapped and synthetic parameters take no plain value.
    /// </summary>
    [DataContract]
    public class WorkflowActivityParameterMetadata
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string TypeName { get; set; }

        [DataMember(Order = 3)]
        public bool IsBrowsable { get; set; }

        [DataMember(Order = 4)]
        public bool IsActivityCollection { get; set; }

        [DataMember(Order = 5)]
        public bool IsWrapped { get; set; }

        [DataMember(Order = 6)]
        public bool IsSynthetic { get; set; }
    }

    /// <summary>
    /// One activity node of a workflow being built; its properties may hold nested activities.
    /// The decision flags say whether the flow continues after the true or false branch.
    /// </summary>
    [DataContract]
    public class WorkflowActivityDefinition
    {
        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string Id { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public string ScriptFullPath { get; set; }

        [DataMember(Order = 5)]
        public bool TrueContinueAfterDecision { get; set; } = true;

        [DataMember(Order = 6)]
        public bool FalseContinueAfterDecision { get; set; } = true;

        [DataMember(Order = 7)]
        public IList<WorkflowActivityPropertyValue> Properties { get; set; } = new List<WorkflowActivityPropertyValue>();
    }

    /// <summary>
    /// A value for one activity property: nested activities, an expression, or a literal
    /// serialized with PSSerializer.
    /// </summary>
    [DataContract]
    public class WorkflowActivityPropertyValue
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string TypeName { get; set; }

        [DataMember(Order = 3)]
        public IList<WorkflowActivityDefinition> Activities { get; set; }

        [DataMember(Order = 4)]
        public string ExpressionType { get; set; }

        [DataMember(Order = 5)]
        public string ExpressionValue { get; set; }

        [DataMember(Order = 6)]
        public string SerializedValue { get; set; }
    }

    /// <summary>
    /// Asks for a workflow definition built from a root activity.
    /// </summary>
    [DataContract]
    public class WorkflowActivityDefinitionBuildRequest
    {
        [DataMember(Order = 1)]
        public string WorkflowName { get; set; }

        [DataMember(Order = 2)]
        public WorkflowActivityDefinition Root { get; set; }
    }
}
