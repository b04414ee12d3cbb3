/*
 * Declares the Tag component plus Target and Parameter, which describe what a Button runs. Target
 * names the item, its type, environment and run-as identity, and lists Parameters as child
 * elements. Parameter uses lowercase "name" and "value" attributes.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Tag : PageComponent
    {
        [XmlAttribute("text")]
        public string Text { get; set; }
        [XmlAttribute]
        public string Color { get; set; }
        [XmlAttribute]
        public string Icon { get; set; }

        public override string Type => "Tag";
    }

    public class Target
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Type { get; set; }

        [XmlAttribute]
        public string Environment { get; set; }

        [XmlAttribute]
        public string RunAs { get; set; }

        public System.Collections.Generic.List<Parameter> Parameters { get; set; }
    }

    public class Parameter
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}
