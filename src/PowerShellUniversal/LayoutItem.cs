using System.Xml.Serialization;

namespace PowerShellUniversal
{
    /// <summary>
    /// Placement of one item in a page layout grid; each value maps to an XML attribute.
    /// </summary>
    public class LayoutItem
    {
        [XmlAttribute("Id")]
        public string I { get; set; }
        [XmlAttribute]
        public int X { get; set; }
        [XmlAttribute]
        public int Y { get; set; }
        [XmlAttribute]
        public int W { get; set; }
        [XmlAttribute]
        public int H { get; set; }
    }
}
