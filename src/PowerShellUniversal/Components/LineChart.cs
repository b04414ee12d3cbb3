/*
 * Describes a line chart component with x and y field names, colour and data source settings as
 * XML attributes. Its Type reports "Line".
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class LineChart : PageComponent
    {
        [XmlAttribute]
        public string xField { get; set; }
        [XmlAttribute]
        public string yField { get; set; }
        [XmlAttribute]
        public string Color { get; set; }
        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }


        public override string Type => "Line";
    }
}
