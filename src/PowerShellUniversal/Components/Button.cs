/*
 * Describes a button component. The label, icon and toast flags are attributes, while Target and
 * RefreshComponents are written as child elements.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Button : PageComponent
    {
        [XmlAttribute]
        public string Text { get; set; }

        /// <summary>
        /// Target is the class declared alongside Tag, holding a name, a type and a list of
        /// Parameters.
        /// </summary>
        public Target Target { get; set; }
        [XmlAttribute]
        public string Icon { get; set; }
        [XmlAttribute]
        public bool ToastOnSuccess { get; set; }
        [XmlAttribute]
        public bool ToastOnFailure { get; set; }
        public string[] RefreshComponents { get; set; }
        public override string Type => "Button";
    }
}
