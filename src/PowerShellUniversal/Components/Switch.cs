/*
 * A switch component bound to a Variable child element.
 */
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Switch : PageComponent
    {
        public Variable Variable { get; set; }

        public override string Type => "Switch";
    }
}
