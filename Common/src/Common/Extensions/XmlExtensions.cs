/*
 * Reads XML held in strings or XElements. The XElement-based methods parse the whole text with
 * XDocument, while Fragment, string Content and ElementContainingProperty stream it with an
 * XmlReader and return the first match's outer XML or text. Null or empty input yields null, an
 * empty sequence or an empty string rather than a parse error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace Common
{
    public static class XmlExtensionMethods
    {
        /*
         * XElement methods
         */
        public static XElement Root(this string xml)
        {
            // XDocument.Parse throws XmlException on malformed text; only null or empty input
            // gives null.
            return !string.IsNullOrEmpty(xml) ? XDocument.Parse(xml).Root : null;
        }

        public static bool ElementExists(this XElement element, string elementName)
        {
            return element?.Element(elementName) != null;
        }

        public static IEnumerable<XElement> Elements(this string xml, string elementName)
        {
            // Descendants matches at any depth by name with no namespace, so elements in a
            // namespace are not found.
            return !string.IsNullOrEmpty(xml) ? XDocument.Parse(xml).Descendants(elementName) : new XElement[0];
        }

        public static string[] SimpleStringList(this string xml, string elementName)
        {
            return (from e in xml.Elements(elementName) select e.Value).ToArray();
        }

        public static string Content(this XElement element, string name)
        {
            // An attribute wins over a descendant element of the same name, so <p
            // id="1"><id>2</id></p> gives "1". A null element or no match gives an empty string.
            return element.AttributeFound(name) ?? element.ElementFound(name) ?? string.Empty;
        }

        public static int? ContentAsInteger(this XElement element, string name)
        {
            return Utils.NullableInt(element.Content(name));
        }

        private static string AttributeFound(this XElement element, string name)
        {
            return element?.Attribute(name)?.Value;
        }

        private static string ElementFound(this XContainer element, string name)
        {
            return element?.Descendants(name).FirstOrDefault()?.Value;
        }

        /*
         * String methods
         */
        public static string Fragment(this string xml, string element)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return string.Empty;
            }

            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return reader.ReadOuterXml(element);
            }
        }

        public static string Content(this string xml, string element)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return string.Empty;
            }

            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return reader.ReadElement(element);
            }
        }

        public static string ElementContainingProperty(this string xml, string element, string property)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return string.Empty;
            }

            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                string frag;
                do
                {
                    // Each call resumes where the previous fragment ended. For
                    // <r><a><b/></a><a><c/></a></r> with element a and property c, the first pass
                    // yields <a><b/></a>, which lacks c, and the second returns <a><c/></a>.
                    frag = reader.ReadOuterXml(element);
                    if (string.IsNullOrEmpty(frag))
                    {
                        return string.Empty;
                    }
                }
                while (!frag.ElementExists(property));

                return frag;
            }
        }

        /// <summary>
        /// Reparses the fragment with a fresh reader. ReadToFollowing also matches the fragment's
        /// own root, so a property equal to the element name always matches.
        /// </summary>
        private static bool ElementExists(this string xml, string element)
        {
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return reader.ReadToFollowing(element);
            }
        }

        private static string ReadOuterXml(this XmlReader reader, string element)
        {
            // IsStartElement is checked first because ReadToFollowing starts at the next node and
            // would skip a match the reader already sits on, such as the sibling directly after a
            // previous ReadOuterXml.
            return reader.IsStartElement(element) || reader.ReadToFollowing(element)
                ? reader.ReadOuterXml()
                : string.Empty;
        }

        private static string ReadElement(this XmlReader reader, string element)
        {
            // ReadElementContentAsString expects text-only content and throws if the element has
            // child elements.
            return reader.IsStartElement(element) || reader.ReadToFollowing(element)
                ? reader.ReadElementContentAsString()
                : string.Empty;
        }

        public static string XmlEscape(this string s)
        {
            // Replaces <, >, &, quotes and apostrophes with entity references; null stays null.
            return SecurityElement.Escape(s);
        }
    }
}
