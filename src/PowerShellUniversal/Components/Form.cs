/*
 * Holds the XML description of a form component: display texts and flags as attributes, plus a
 * FormTarget child naming what the form runs and the Fields it collects. Each Field has its own
 * attributes, a Required flag and an optional Values list. RefreshComponents is written as a child
 * element holding strings, not as an attribute.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PowerShellUniversal.Components
{
    public class Form : PageComponent
    {
        [XmlAttribute]
        public string Title { get; set; }
        [XmlAttribute]
        public string Description { get; set; }
        /// <summary>
        /// This is FormTarget, not the Target used by Button, so the form's target carries Fields
        /// instead of Parameters.
        /// </summary>
        public FormTarget Target { get; set; }
        [XmlAttribute]
        public string ValidationApi { get; set; }

        [XmlAttribute]
        public string WaitingOnFeedbackText { get; set; }
        [XmlAttribute]
        public string SuccessTitle { get; set; }
        [XmlAttribute]
        public string SuccessDescription { get; set; }
        [XmlAttribute]
        public string SaveButtonText { get; set; }
        [XmlAttribute]
        public string SaveButtonIcon { get; set; }
        [XmlAttribute]
        public string FailureTitle { get; set; }
        [XmlAttribute]
        public string FailureDescription { get; set; }
        [XmlAttribute]
        public bool ShowOutput { get; set; }
        [XmlAttribute]
        public bool ShowProgress { get; set; }
        /// <summary>
        /// XmlSerializer writes an enum attribute using the member name as text.
        /// </summary>
        [XmlAttribute]
        public FormResultType ResultType { get; set; }
        [XmlAttribute]
        public bool CanReset { get; set; }
        public string[] RefreshComponents { get; set; }

        public override string Type => "Form";
    }

    public class FormTarget
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public string Environment { get; set; }
        [XmlAttribute]
        public string RunAs { get; set; }
        /// <summary>
        /// Written as a Fields element holding one Field child per entry.
        /// </summary>
        public List<Field> Fields { get; set; }
    }

    public class Field
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string DisplayName { get; set; }
        [XmlAttribute]
        public string Tooltip { get; set; }
        [XmlAttribute]
        public string Help { get; set; }
        [XmlAttribute]
        public string Value { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public bool Required { get; set; }
        /// <summary>
        /// Values is a child element of strings, unlike every other Field member, which are
        /// attributes.
        /// </summary>
        public string[] Values { get; set; }
    }
}
