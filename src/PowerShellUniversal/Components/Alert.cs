/*
 * Describes an alert component for XML pages. Message and AlertType use the lowercase attribute
 * names "message" and "type", while Description keeps its property name.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Alert : PageComponent
    {
        [XmlAttribute("message")]
        public string Message { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute("type")]
        public string AlertType { get; set; }

        public override string Type => "Alert";
    }
}
