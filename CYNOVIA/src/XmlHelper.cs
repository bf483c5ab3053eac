using System;
using System.Collections.Generic;
using System.Xml;

namespace CYNOVIA
{
    /// <summary>
    /// Reading of configuration XML elements.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Throws when the attribute is absent.
        /// </summary>
        public static string GetAttributeValue(this XmlElement element, string name)
        {
            XmlAttribute attribute = element.GetAttributeNode(name);
            if (attribute == null)
                throw new Exception(string.Format("attribute '{0}' is missing in XML element '{1}'", name, element.Name));
            return attribute.Value;
        }

        /// <summary>
        /// Returns null when the attribute is absent.
        /// </summary>
        public static string GetAttributeValueNullable(this XmlElement element, string name)
        {
            XmlAttribute attribute = element.GetAttributeNode(name);
            return attribute != null ? attribute.Value : null;
        }

        /// <summary>
        /// Returns the first child element with this name, or null.
        /// </summary>
        public static XmlElement GetSubElementNullable(this XmlElement element, string name)
        {
            if (element == null)
                return null;
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement && node.Name == name)
                    return (XmlElement)node;
            }
            return null;
        }

        /// <summary>
        /// Child elements (comments and text are skipped).
        /// </summary>
        public static IEnumerable<XmlElement> GetSubElements(this XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement)
                    yield return (XmlElement)node;
            }
        }

        /// <summary>
        /// Child elements with this name.
        /// </summary>
        public static IEnumerable<XmlElement> GetSubElements(this XmlElement element, string name)
        {
            foreach (XmlElement subElement in GetSubElements(element))
            {
                if (subElement.Name == name)
                    yield return subElement;
            }
        }

        /// <summary>
        /// Inner text of the first child node with this name; throws when there is none.
        /// </summary>
        public static string GetSubNodeInnerText(this XmlNode node, string name)
        {
            XmlNode subNode = node[name];
            if (subNode == null)
                throw new Exception(string.Format("node '{0}' is missing in XML node '{1}'", name, node.Name));
            return subNode.InnerText;
        }
    }
}
