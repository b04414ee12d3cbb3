/*
 * Holds help text read for a script block: short and long descriptions, per-parameter help, links
 * and examples, all serialized as data contracts. The three lists start empty, so a new instance
 * can be filled without null checks. ScriptBlockExample is also the element type of
 * Script.Examples.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class ScriptBlockHelp
    {
        public ScriptBlockHelp()
        {

        }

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
        public ScriptBlockExample()
        {

        }

        /// <summary>
        /// Has no DataMember attribute, so data contract serialization carries only Title, Code and
        /// Description.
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
        public ScriptBlockParameterHelp()
        {

        }

        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        public string Type { get; set; }
    }
}
