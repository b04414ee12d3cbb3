/*
 * Describes a pie chart component. The angle and colour field names, a float Radius and the data
 * source settings are XML attributes, and Radius reads as 0 when absent.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class PieChart : PageComponent
    {
        [XmlAttribute]
        public string AngleField { get; set; }
        [XmlAttribute]
        public string ColorField { get; set; }
        [XmlAttribute]
        public float Radius { get; set; }

        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }


        public override string Type => "Pie";
    }
}
