/*
 * Describes a card component whose title, content, content type and data source settings are each
 * stored as an XML attribute.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Card : PageComponent
    {
        [XmlAttribute]
        public string Title { get; set; }
        [XmlAttribute]
        public string Content { get; set; }
        [XmlAttribute]
        public string ContentType { get; set; }
        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }
        public override string Type => "Card";
    }
}
