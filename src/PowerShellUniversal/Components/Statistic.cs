/*
 * Holds a statistic component's title, data source settings, prefix, suffix, icon and value colour
 * as XML attributes, plus precision and auto-reload settings.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Statistic : PageComponent
    {
        [XmlAttribute]
        public string Title { get; set; }
        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }
        [XmlAttribute]
        public string Prefix { get; set; }
        [XmlAttribute]
        public string Icon { get; set; }

        [XmlAttribute]
        public string ValueColor { get; set; }
        [XmlAttribute]
        public string Suffix { get; set; }
        /// <summary>
        /// Precision and AutoReloadSeconds are ints, so a missing attribute leaves them at 0, and
        /// AutoReload at false.
        /// </summary>
        [XmlAttribute]
        public int Precision { get; set; }
        [XmlAttribute]
        public bool AutoReload { get; set; }
        [XmlAttribute]
        public int AutoReloadSeconds { get; set; }
		public override string Type => "Statistic";
    }
}
