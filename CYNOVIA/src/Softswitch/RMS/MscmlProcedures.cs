/*
 * Parses and builds MSCML messages. Parse loads a message body and accepts it only when its root
 * version is "1.0". Each Generate overload builds a root MSCML element carrying that version and
 * one child command element, then returns it as an XML string.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CYNOVIA.Softswitch.RMS
{
    public static class MscmlProcedures
    {
        const string mscmlVersion = "1.0";
        public static XmlElement Parse(string messageBody)
        {
            var doc = new XmlDocument();
            // A null XmlResolver stops external resources such as DTDs from being fetched while
            // loading.
            doc.XmlResolver = null;
            doc.LoadXml(messageBody);

            XmlElement mscml = doc.DocumentElement;

            // Only the version is checked, not the root name; a missing attribute reads as "" and
            // so throws.
            if (mscml.GetAttribute("version") != mscmlVersion)
                throw new System.Exception("invalid MSCML version");

            return mscml;
        }

        public static XmlDocument Generate()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<MSCML />");
            doc.DocumentElement.SetAttribute("version", mscmlVersion);

            return doc;
        }

        /// <summary>
        /// The element name is the enum member's name.
        /// </summary>
        public static string Generate(MscmlCommandNames command)
        {
            var doc = Generate();
            XmlElement commandElement = doc.CreateElement(command.ToString());
            doc.DocumentElement.AppendChild(commandElement);

            return doc.InnerXml; 
        }

        public static string Generate(
            MscmlCommandNames command, 
            Dictionary<MscmlAttributeNames, string> attributes, 
            string innerText)
        {
            var doc = Generate();
            XmlElement commandElement = doc.CreateElement(command.ToString());

            // Attribute names are enum member names, and the values are set as given.
            foreach (var attr in attributes)
            {
                commandElement.SetAttribute(attr.Key.ToString(), attr.Value);
            }
            // With null text, the command element is left empty.
            if (innerText != null)
            {
                commandElement.InnerText = innerText;
            }
            doc.DocumentElement.AppendChild(commandElement);

            return doc.InnerXml;
        }
        public static string Generate(MscmlCommandNames command, Dictionary<MscmlAttributeNames, string> attributes)
        {
            return Generate(command, attributes, null);
        }
        public static string Generate(MscmlCommandNames command, MscmlAttributeNames attributeName, string attributeValue)
        {
            var attrs = new Dictionary<MscmlAttributeNames, string>();
            attrs.Add(attributeName, attributeValue);
            return Generate(command, attrs);
        }
    }
}
