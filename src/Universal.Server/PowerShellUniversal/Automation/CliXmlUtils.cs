/*
 * Merges PowerShell CliXml documents into one, and turns CliXml into JSON trees of nodes with
 * title, name, key, value and children. Merge moves the top-level elements of each input under a
 * new Objs root. ToJsonFromList and ToJson parse the text and return it unchanged if it is not
 * XML. Each Obj element goes to ProcessObj, which recurses through nested objects. Every node gets
 * a fresh GUID key, so the same input gives different JSON on each call.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;

namespace PowerShellUniversal.Automation
{
    public class CliXmlUtils
    {
        /// <summary>
        /// Names are matched as Ns plus local name, so elements in another namespace are not found
        /// by these lookups.
        /// </summary>
        private static readonly XNamespace Ns = XNamespace.Get("http://schemas.microsoft.com/powershell/2004/04");

        public static string Merge(IEnumerable<string> cliXmls)
        {
            var cliDoc = new XDocument();

            // An empty input sequence yields just this empty Objs root.
            cliDoc.Add(new XElement(Ns + "Objs", new XAttribute("Version", "1.1.0.1")));

            foreach (var cliXml in cliXmls)
            {
                // A malformed entry makes XDocument.Parse throw here; Merge does not catch it, so
                // no result is returned at all.
                var doc = XDocument.Parse(cliXml);

                if (doc.Root != null)
                {
                    foreach (var element in doc.Root.Elements())
                    {
                        // Children are appended in input order. An element that already has a
                        // parent is cloned by Add, so the parsed source documents stay intact.
                        cliDoc.Root?.Add(element);
                    }
                }
            }

            return cliDoc.ToString(SaveOptions.DisableFormatting);
        }

        public static string ToJsonFromList(string cliXml)
        {
            XDocument doc;

            try
            {
                doc = XDocument.Parse(cliXml);
            }
            catch
            {
                // A caller must expect the raw input back, not JSON, whenever parsing fails.
                return cliXml;
            }
            var results = new JArray();

            if (doc.Root == null) 
            {
                return results.ToString(Newtonsoft.Json.Formatting.None);
            }

            foreach (var obj in doc.Root.Elements())
            {
                var container = new JObject();
                // Only the local name is compared, so an Obj in any namespace is expanded.
                // Primitives such as a string element become flat nodes with an empty name and
                // their text as value.
                if (obj.Name.LocalName != "Obj")
                {
                    container["name"] = "";
                    container["value"] = obj.Value;
                    container["key"] = Guid.NewGuid().ToString();
                }
                else
                {
                    ProcessObj(container, obj);
                }

                results.Add(container);
            }

            return results.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string ToJson(string cliXml)
        {
            var jObject = new JObject();
            XDocument doc;

            try
            {
                doc = XDocument.Parse(cliXml);
            }
            catch
            {
                return cliXml;
            }

            // Descendants searches the whole document in order, nested objects included. For
            // example, with Objs containing an S element and then an Obj, the Obj is used and the
            // S is ignored.
            var obj = doc.Root?.Descendants(Ns + "Obj").FirstOrDefault();

            if (obj == null)
            {
                // This is reached only when no Obj exists anywhere. An empty root leaves value
                // null.
                var firstObj = doc.Root?.Elements().FirstOrDefault();
                jObject["name"] = "";
                jObject["value"] = firstObj?.Value;
                jObject["key"] = Guid.NewGuid().ToString();

                return jObject.ToString(Newtonsoft.Json.Formatting.None);
            }

            ProcessObj(jObject, obj);

            return jObject.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Fills jObject in place and recurses for nested Obj elements. The title falls back in
        /// order: ToString child, N attribute, first T under TN, then "object". For example, an Obj
        /// with N="Foo" and no ToString gets title and name "Foo".
        /// </summary>
        private static void ProcessObj(JObject jObject, XElement obj)
        {
            var toString = obj.Elements(Ns + "ToString").FirstOrDefault()?.Value;

            if (toString == null) 
            {
                toString = obj.Attributes("N").FirstOrDefault()?.Value;
            }

            if (toString == null) 
            {
                toString = obj.Element(Ns + "TN")?.Elements(Ns + "T").FirstOrDefault()?.Value;
            }

            if (toString == null) 
            {
                toString = "object";
            }

            jObject["title"] = toString;
            jObject["name"] = toString;
            jObject["key"] = Guid.NewGuid().ToString();
            jObject["value"] = "";

            var children = new JArray();
            // A DT child becomes the node's value; without one, value stays the empty string set
            // above.
            var dt = obj.Elements(Ns + "DT").FirstOrDefault()?.Value;

            if (dt != null)
            {
                jObject["value"] = dt;
            }

            // Props
            var props = obj.Element(Ns + "Props");

            if (props != null)
            {
                // Children from Props, IE, LST, MS and DCT all go into one array, in that section
                // order.
                foreach (var prop in props.Elements())
                {
                    var propJObject = new JObject();

                    if (prop.Name.LocalName == "Obj")
                    {
                        ProcessObj(propJObject, prop);
                    }
                    else
                    {
                        // The title uses three spaces after the colon, e.g. N="Id" with text 5
                        // gives "Id:   5". A missing N attribute gives ":   5" and a null name.
                        propJObject["title"] = prop.Attribute("N")?.Value + ":   " + prop.Value;
                        propJObject["name"] = prop.Attribute("N")?.Value;
                        propJObject["key"] = Guid.NewGuid().ToString();
                        propJObject["value"] = prop.Value;
                        // Only Props leaves are flagged isLeaf and selectable; leaves from the
                        // other sections are not.
                        propJObject["isLeaf"] = true;
                        propJObject["selectable"] = true;
                    }

                    children.Add(propJObject);
                }
            }

            // Dict
            var ie = obj.Element(Ns + "IE");

            if (ie != null)
            {
                foreach (var prop in ie.Elements())
                {
                    var propJObject = new JObject();

                    if (prop.Name.LocalName == "Obj")
                    {
                        ProcessObj(propJObject, prop);
                    }
                    else
                    {
                        // Items in IE and LST carry their text as title and name, with an empty
                        // value.
                        propJObject["title"] = prop.Value;
                        propJObject["name"] = prop.Value;
                        propJObject["key"] = Guid.NewGuid().ToString();
                        propJObject["value"] = "";
                    }

                    children.Add(propJObject);
                }
            }

            // List
            var list = obj.Element(Ns + "LST");

            if (list != null)
            {
                foreach (var prop in list.Elements())
                {
                    var propJObject = new JObject();

                    if (prop.Name.LocalName == "Obj")
                    {
                        ProcessObj(propJObject, prop);
                    }
                    else
                    {
                        propJObject["title"] = prop.Value;
                        propJObject["name"] = prop.Value;
                        propJObject["key"] = Guid.NewGuid().ToString();
                        propJObject["value"] = "";
                    }

                    children.Add(propJObject);
                }
            }

            // MS
            var ms = obj.Element(Ns + "MS");

            if (ms != null)
            {
                foreach (var prop in ms.Elements())
                {
                    var propJObject = new JObject();

                    if (prop.Name.LocalName == "Obj")
                    {
                        ProcessObj(propJObject, prop);
                    }
                    else
                    {
                        propJObject["title"] = prop.Attribute("N")?.Value + ":   " + prop.Value;
                        propJObject["name"] = prop.Attribute("N")?.Value;
                        propJObject["key"] = Guid.NewGuid().ToString();
                        propJObject["value"] = prop.Value;
                    }

                    children.Add(propJObject);
                }
            }

            // DCT
            var dct = obj.Element(Ns + "DCT");

            if (dct != null)
            {
                foreach (var prop in dct.Elements())
                {
                    // Each DCT entry holds its key and value as children whose N attribute is
                    // "Key" or "Value".
                    var key = prop.Elements().FirstOrDefault(m => m.Attribute("N")?.Value == "Key");
                    var value = prop.Elements().FirstOrDefault(m => m.Attribute("N")?.Value == "Value");
                    var propJObject = new JObject();

                    // When the value is an Obj, the entry's key text is dropped and the node takes
                    // its title from the value object.
                    if (value?.Name.LocalName == "Obj")
                    {
                        ProcessObj(propJObject, value);
                    }
                    else
                    {
                        // A missing Key or Value element becomes null, so the title starts with ":
                        // " or ends after it.
                        propJObject["title"] = key?.Value + ":   " + value?.Value;
                        propJObject["name"] = key?.Value;
                        propJObject["key"] = Guid.NewGuid().ToString();
                        propJObject["value"] = value?.Value;
                    }

                    children.Add(propJObject);
                }
            }

            // Children is set even when empty, so every Obj node has a children array.
            jObject["children"] = children;
        }
    }
}
