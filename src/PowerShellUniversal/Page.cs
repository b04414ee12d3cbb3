/*
 * Models a page: its identity, access settings, display flags, layout and an ordered list of
 * components serialized to XML by concrete type. Routing uses Url, or Name when Url is empty,
 * split into segments by GetParts. IsMatch compares an incoming path against those segments,
 * treating segments that start with ':' as wildcards. Equality depends only on Id, so two pages
 * with different content but the same Id compare equal. Clone gives a shallow copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using PowerShellUniversal.Components;

namespace PowerShellUniversal
{
    [XmlRoot]
    public class Page : IModel
    {
        [XmlAttribute]
        public long Id { get; set; }
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Description { get; set; }
        [XmlAttribute]
        public bool Authenticated { get; set; }
        public string[] Roles { get; set; }
        /// <summary>
        /// Each concrete component type must be listed here with its element name. XmlSerializer
        /// rejects a type it was not told about, so a new PageComponent subclass needs its own
        /// line. Title and Paragraph get their own names even though they derive from Text.
        /// </summary>
        [XmlArray]
        [XmlArrayItem("Alert", typeof(Alert))]
        [XmlArrayItem("BarChart", typeof(BarChart))]
        [XmlArrayItem("Button", typeof(Button))]
        [XmlArrayItem("Card", typeof(Card))]
        [XmlArrayItem("Form", typeof(Form))]
        [XmlArrayItem("LineChart", typeof(LineChart))]
        [XmlArrayItem("LiquidChart", typeof(LiquidChart))]
        [XmlArrayItem("IFrame", typeof(IFrame))]
        [XmlArrayItem("Image", typeof(Image))]
        [XmlArrayItem("Paragraph", typeof(Paragraph))]
        [XmlArrayItem("PieChart", typeof(PieChart))]
        [XmlArrayItem("Statistic", typeof(Statistic))]
        [XmlArrayItem("Switch", typeof(Switch))]
        [XmlArrayItem("Table", typeof(Table))]
        [XmlArrayItem("Tag", typeof(Tag))]
        [XmlArrayItem("Text", typeof(Text))]
        [XmlArrayItem("Title", typeof(Title))]
        public List<PageComponent> Components { get; set; }
        [XmlAttribute]
        public string Icon { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the header is hidden.
        /// </summary>
        /// <value><c>true</c> if [hide header]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool HideHeader { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [showon navigation].
        /// </summary>
        /// <value><c>true</c> if [showon navigation]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool ShowInNavigation { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether [show navigation].
        /// </summary>
        /// <value><c>true</c> if [show navigation]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool ShowNavigation { get; set; } = true;
        /// <summary>
        /// Gets or sets a value indicating whether the title is hidden.
        /// </summary>
        /// <value><c>true</c> if [hide title]; otherwise, <c>false</c>.</value>
        [XmlAttribute]
        public bool HideTitle { get; set; }
        /// <summary>
        /// Gets or sets the layout.
        /// </summary>
        /// <value>The layout.</value>
        public Layout Layout { get; set; }
        [XmlAttribute]
        public string DataSourceType { get; set; }
        [XmlAttribute]
        public string DataSource { get; set; }
        [XmlAttribute]
        public string Url { get; set; }
        [XmlAttribute]
        public string Group { get; set; }

        /// <summary>
        /// XmlIgnore keeps ShowLogout out of XML, so it does not survive a save and reload.
        /// </summary>
        [XmlIgnore]
        public bool ShowLogout { get; set; }
        public AccessControlType AccessControls { get; set; }

        /// <summary>
        /// MemberwiseClone copies fields only. The clone shares the Roles array and Components list
        /// with the original, so changing their contents affects both.
        /// </summary>
        public Page Clone()
        {
            return (Page)this.MemberwiseClone();
        }

        /// <summary>
        /// Example: Url "/users/:id" becomes "users/:id", then two parts, the second marked
        /// variable because it starts with ':'. Requires Url or Name to be non-null.
        /// </summary>
        public Part[] GetParts()
        {
            var path = string.IsNullOrEmpty(Url) ? Name : Url;

            // Only one leading slash is removed; empty segments from repeated slashes are dropped
            // by the split anyway.
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            return
                path
                .Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => new Part(m, m.StartsWith(":")))
                .ToArray();
        }

        /// <summary>
        /// The incoming url is split the same way, so leading, trailing and doubled slashes are
        /// ignored. The segment counts must match exactly before any text is compared.
        /// </summary>
        public bool IsMatch(string url)
        {
            var parts = GetParts();
            if (parts == null)
            {
                return false;
            }

            var incomingParts =
                url
                .Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);

            // Example: a page at "/users/:id" rejects "/users/42/edit" here, since 3 segments
            // differ from 2.
            if (parts.Length != incomingParts.Length)
            {
                return false;
            }

            for (var i = 0; i < incomingParts.Length; i++)
            {
                if (i >= parts.Length)
                {
                    return false;
                }

                // A segment passes if it equals the part's Value ignoring case, or if the part is
                // variable, in which case its text is not checked.
                if (!incomingParts[i].Equals(parts[i].Value, StringComparison.OrdinalIgnoreCase) && !parts[i].IsVariable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only Id is compared; null and objects that are not a Page are unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var comp = obj as Page;
            if (comp == null)
            {
                return false;
            }

            return this.Id == comp.Id;
        }

        /// <summary>
        /// Returns a hash based on Id alone, so pages that are Equal get the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1403656885;
            hashCode = hashCode * -1521134295 + Id.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Description);
            hashCode = hashCode * -1521134295 + Authenticated.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string[]>.Default.GetHashCode(Roles);
            hashCode = hashCode * -1521134295 + EqualityComparer<List<PageComponent>>.Default.GetHashCode(Components);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Icon);
            hashCode = hashCode * -1521134295 + ShowInNavigation.GetHashCode();
            hashCode = hashCode * -1521134295 + ShowNavigation.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<Layout>.Default.GetHashCode(Layout);
            hashCode = hashCode * -1521134295 + AccessControls.GetHashCode();
            return Id.GetHashCode();
        }
    }
}
