/*
 * Turns PowerShell CLIXML text into JSON trees and joins several CLIXML documents into one. Merge
 * appends the top-level elements of each input under a single Objs root. ToJsonFromList and ToJson
 * parse the text and return it unchanged when it is not well-formed XML. Both hand each Obj
 * element to ProcessObj, which recurses through nested objects and gives every node title, name,
 * key, value and children fields. Each key is a new GUID, so converting the same input twice gives
 * different keys.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UniversalAutomation
{
	public class CliXmlUtils
	{
        /// <summary>
        /// This is the PowerShell serialization namespace, and every element lookup below is
        /// qualified with it, so elements in any other namespace are not matched.
        /// </summary>
        static XNamespace ns = XNamespace.Get("http://schemas.microsoft.com/powershell/2004/04");

		public static string Merge(IEnumerable<string> cliXmls)
		{
			var doc = new XDocument();
			doc.Add(new XElement(ns + "Objs"));
            foreach (var add in cliXmls)
            {
				// Only the root's direct children are copied, so each input's own Objs wrapper is
				// dropped. Inputs are appended in enumeration order, an empty sequence yields an
				// empty Objs element, and an input that is not well-formed XML makes
				// XDocument.Parse throw out of Merge.
				foreach (var element in XDocument.Parse(add).Root.Elements())
				{
					doc.Root.Add(element);
				}
			}

			return doc.ToString(SaveOptions.DisableFormatting);
		}

        /// <summary>
        /// Converts PowerShell XML to JSON but only for the root child element
        /// </summary>
        public static string ToJsonFromList(string cliXml)
        {
            XDocument document;

            try
            {
                 document = XDocument.Parse(cliXml);
            }
            catch
            {
                // Text that fails to parse is passed through as is, so callers receive either a
                // JSON array or the original string.
                return cliXml;
            }

            var jArray = new JArray();

            foreach (var element in document.Root.Elements())
            {
                var jObject = new JObject();

                // A primitive root entry such as <S>hello</S> becomes a node with an empty name
                // and the value "hello". Only Obj elements get the full recursive treatment.
                if (element.Name.LocalName != "Obj")
                {
                    jObject["name"] = string.Empty;
                    jObject["value"] = element.Value;
                    jObject["key"] = Guid.NewGuid().ToString();
                }
                else
                {
                    ProcessObj(jObject, element);
                }

                jArray.Add(jObject);
            }

            return jArray.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Converts an entire Clixml into a JSON format
        /// </summary>
        public static string ToJson(string cliXml)
		{
			var jObject = new JObject();
            XDocument document;

            try
            {
                document = XDocument.Parse(cliXml);
            }
            catch
            {
                return cliXml;
            }

            // Descendants walks in document order at any depth, so only the first Obj found is
            // converted and any later root entries are ignored.
            var firstObj = document.Root.Descendants(ns + "Obj").FirstOrDefault();

            if (firstObj == null)
            {
                // With no Obj at all, the first root child's text becomes the value, and an empty
                // root leaves the value null.
                var element = document.Root.Elements().FirstOrDefault();

                jObject["name"] = string.Empty;
                jObject["value"] = element?.Value;
                jObject["key"] = Guid.NewGuid().ToString();

                return jObject.ToString(Newtonsoft.Json.Formatting.None);
            }

            ProcessObj(jObject, firstObj);

			
			return jObject.ToString(Newtonsoft.Json.Formatting.None);
		}

        private static void ProcessObj(JObject jObject, XElement obj)
        {
            // The title is taken from the ToString child first, then from an N attribute (present
            // when the object is itself a named property), then from the first type name under TN,
            // and finally the literal "object".
            var title = obj.Elements(ns + "ToString").FirstOrDefault()?.Value;

            if (title == null)
            {
                title = obj.Attributes("N").FirstOrDefault()?.Value;
            }

            if (title == null)
            {
                title = obj.Element(ns + "TN")?.Elements(ns + "T")?.FirstOrDefault()?.Value;
            }

            if (title == null)
                title = "object";

            jObject["title"] = title;
            jObject["name"] = title;
            jObject["key"] = Guid.NewGuid().ToString();
            jObject["value"] = string.Empty;
            var children = new JArray();

            // A DT child supplies the object's value; otherwise value stays an empty string.
            var dt = obj.Elements(ns + "DT").FirstOrDefault()?.Value;

            if (dt != null)
            {
                jObject["value"] = dt;
            }
            // handles <Props>
            var props = obj.Element(ns + "Props");

            // Children are appended group by group (Props, IE, LST, MS, then DCT), so the output
            // order follows this sequence rather than the element order in the XML.
            if (props != null)
            {
                foreach (var p in props.Elements())
                {
                    var jProp = new JObject();

                    if (p.Name.LocalName == "Obj")
                    {
                        ProcessObj(jProp, p);
                    }
                    else
                    {
                        jProp["title"] = p.Attribute("N").Value + ":   " + p.Value;
                        jProp["name"] = p.Attribute("N").Value;
                        jProp["key"] = Guid.NewGuid().ToString();
                        jProp["value"] = p.Value;
                        // Only primitive Props entries are flagged isLeaf and selectable;
                        // primitives in the other groups carry neither flag.
                        jProp["isLeaf"] = true;
                        jProp["selectable"] = true;
                    }

                    children.Add(jProp);
                }
            }

            // Handles <IE>
            var ie = obj.Element(ns + "IE");

            if (ie != null)
            {
                foreach (var p in ie.Elements())
                {
                    var jProp = new JObject();

                    if (p.Name.LocalName == "Obj")
                    {
                        ProcessObj(jProp, p);
                    }
                    else
                    {
                        // Enumeration and list items have no property name, so the item's text
                        // serves as both title and name, and value is left empty.
                        jProp["title"] = p.Value;
                        jProp["name"] = p.Value;
                        jProp["key"] = Guid.NewGuid().ToString();
                        jProp["value"] = string.Empty;
                    }

                    children.Add(jProp);
                }
            }

            // Handles <LST>
            var lst = obj.Element(ns + "LST");

            if (lst != null)
            {
                foreach (var p in lst.Elements())
                {
                    var jProp = new JObject();

                    if (p.Name.LocalName == "Obj")
                    {
                        ProcessObj(jProp, p);
                    }
                    else
                    {
                        jProp["title"] = p.Value;
                        jProp["name"] = p.Value;
                        jProp["key"] = Guid.NewGuid().ToString();
                        jProp["value"] = string.Empty;
                    }

                    children.Add(jProp);
                }
            }

            // Handles <MS>
            var ms = obj.Element(ns + "MS");

            if (ms != null)
            {
                foreach (var p in ms.Elements())
                {
                    var jProp = new JObject();

                    if (p.Name.LocalName == "Obj")
                    {
                        ProcessObj(jProp, p);
                    }
                    else
                    {
                        jProp["title"] = p.Attribute("N").Value + ":   " + p.Value;
                        jProp["name"] = p.Attribute("N").Value;
                        jProp["key"] = Guid.NewGuid().ToString();
                        jProp["value"] = p.Value;
                    }

                    children.Add(jProp);
                }
            }

            // Handles <DCT>
            var dct = obj.Element(ns + "DCT");

            if (dct != null)
            {
                foreach (var e in dct.Elements())
                {
                    // Each DCT entry holds its key and its value as children, told apart by their
                    // N attributes "Key" and "Value".
                    var key = e.Elements().Where(m => m.Attribute("N").Value == "Key").FirstOrDefault();
                    var prop = e.Elements().Where(m => m.Attribute("N").Value == "Value").FirstOrDefault();

                    var jProp = new JObject();

                    // When the value is an object, ProcessObj builds its node and titles it by its
                    // own rules, so the dictionary key text does not appear in it. A primitive
                    // value gives a title like "Path:   C:\temp".
                    if (prop.Name.LocalName == "Obj")
                    {
                        ProcessObj(jProp, prop);
                    }
                    else
                    {
                        jProp["title"] = key.Value + ":   " + prop.Value;
                        jProp["name"] = key.Value;
                        jProp["key"] = Guid.NewGuid().ToString();
                        jProp["value"] = prop.Value;
                    }

                    children.Add(jProp);
                }
            }

            // children is set even when no group is present, which leaves an empty array.
            jObject["children"] = children;
        }
    }
}
