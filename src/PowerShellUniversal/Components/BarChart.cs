/*
 * Describes a bar chart component whose x and y field names, colour, data source and scrollbar
 * settings are all XML attributes.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class BarChart : PageComponent
    {
        /// <summary>
        /// xField and yField become attribute names exactly as spelled, including the lowercase
        /// first letter.
        /// </summary>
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
        [XmlAttribute]
        public string Scrollbar { get; set; }

        public override string Type => "Bar";
    }
}
