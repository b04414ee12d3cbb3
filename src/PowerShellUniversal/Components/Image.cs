/*
 * Holds the image source of an image component as an XML attribute.
 */
using System;
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Image : PageComponent
    {
        [XmlAttribute]
        public string Src { get; set; }

        public override string Type => "Image";
    }
}
