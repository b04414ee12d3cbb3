/*
 * Holds the URL of an embedded frame component as an XML attribute.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class IFrame : PageComponent
    {
        [XmlAttribute]
        public string Url { get; set; }

        public override string Type => "IFrame";
    }
}
