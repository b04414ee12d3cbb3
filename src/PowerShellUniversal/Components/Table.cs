/*
 * Describes a table component whose data, paging and toolbar options are attributes and whose
 * Columns are nested TableColumn elements. A missing RefreshInterval or PageSize attribute reads
 * as 0.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Table : PageComponent
    {
        [XmlAttribute]
        public string Title { get; set; }
        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }
        [XmlAttribute]
        public string Size { get; set; }
        [XmlAttribute]
        public string Icon { get; set; }
        /// <summary>
        /// Written as a Columns element wrapping one TableColumn element per entry, the default
        /// XmlSerializer layout for a List.
        /// </summary>
        public List<TableColumn> Columns { get; set; }
        [XmlAttribute]
        public bool AllowExport { get; set; }
        [XmlAttribute]
        public bool AllowManualRefresh { get; set; }
        [XmlAttribute]
        public bool AllowSearch { get; set; }
        [XmlAttribute]
        public bool IncludeScrollbars { get; set; }
        [XmlAttribute]
        public int RefreshInterval { get; set; }
        [XmlAttribute]
        public int PageSize { get; set; }
        public override string Type => "Table";
    }

    public class TableColumn
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string PropertyName { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public bool Sortable { get; set; }
        [XmlAttribute]
        public string Align { get; set; }
        /// <summary>
        /// A column can embed a full Button; since Button is a PageComponent, it gets its own
        /// generated Id.
        /// </summary>
        public Button Button { get; set; }
        [XmlAttribute]
        public string DateTimeFormat { get; set; }
    }
}
