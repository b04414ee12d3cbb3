/*
 * Base for every page component. Subclasses report a fixed Type string that is never written to
 * XML, and all share an Id.
 */
using System;
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public abstract class PageComponent
    {
        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        [XmlIgnore]
        public abstract string Type { get; }
        /// <summary>
        /// Each new instance gets a fresh GUID string. When XML is read, an Id attribute replaces
        /// it; otherwise the generated one stays.
        /// </summary>
        [XmlAttribute]
        public string Id { get; set; } = Guid.NewGuid().ToString();
    }
}
