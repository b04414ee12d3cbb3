/*
 * Data-contract models for script help. ScriptBlockHelp groups the descriptions, parameter help,
 * links and examples, and its three lists start empty rather than null. ScriptBlockExample and
 * ScriptBlockParameterHelp each hold one example, or one parameter's name, description and type,
 * as strings.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ScriptBlockHelp
    {

        [DataMember(Order = 1)]
        public string LongDescription { get; set; }

        [DataMember(Order = 2)]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        public List<ScriptBlockParameterHelp> Parameters { get; set; } = new List<ScriptBlockParameterHelp>();

        [DataMember(Order = 4)]
        public List<string> Links { get; set; } = new List<string>();

        [DataMember(Order = 5)]
        public List<ScriptBlockExample> Examples { get; set; } = new List<ScriptBlockExample>();
    }

    [DataContract]
    public class ScriptBlockExample
    {
        /// <summary>
        /// Id has no DataMember attribute, so data-contract serialization writes only Title, Code
        /// and Description.
        /// </summary>
        public long Id { get; set; }

        [DataMember(Order = 1)]
        public string Title { get; set; }

        [DataMember(Order = 2)]
        public string Code { get; set; }

        [DataMember(Order = 3)]
        public string Description { get; set; }
    }

    [DataContract]
    public class ScriptBlockParameterHelp
    {
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        public string Type { get; set; }
    }
}
