/*
 * Describes a liquid chart component with colour and data source settings as XML attributes. Its
 * Type reports "Liquid".
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class LiquidChart : PageComponent
    {
        [XmlAttribute]
        public string Color { get; set; }

        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }

        public override string Type => "Liquid";
    }
}
