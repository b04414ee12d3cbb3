/*
 * Defines text-like components whose content and style flags are plain XML attributes. Title and
 * Paragraph inherit every Text attribute and change only the reported Type, with Title adding a
 * Level. Variable is a separate name and type pair that Switch uses as a child element.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Text : PageComponent
    {
        [XmlAttribute]
        public string Value { get; set; }
        [XmlAttribute]
        public bool Code { get; set; }
        [XmlAttribute]

        public bool Copyable { get; set; }
        [XmlAttribute]
        public bool Ellipsis { get; set; }
        [XmlAttribute]
        public bool Keyboard { get; set; }
        [XmlAttribute]
        public bool Marked { get; set; }
        [XmlAttribute]
        public bool Bold { get; set; }
        [XmlAttribute]
        public bool Italic { get; set; }
        /// <summary>
        /// TextType is written as lowercase "type". The base Type property is XmlIgnore, so the two
        /// do not collide.
        /// </summary>
        [XmlAttribute("type")]
        public string TextType { get; set; }

        [XmlAttribute]
        public bool Underline { get; set; }

        [XmlAttribute]
        public string ContentType { get; set; }
		public override string Type => "Text";
	}

    /// <summary>
    /// Title serializes every Text attribute plus Level.
    /// </summary>
    public class Title : Text
    {
        [XmlAttribute]
        public string Level { get; set; }
		public override string Type => "Title";
	}

    public class Paragraph : Text
    {
		public override string Type => "Paragraph";
	}

        /// <summary>
        /// Both members are attributes of the Variable element.
        /// </summary>
        public class Variable
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
    }
}
