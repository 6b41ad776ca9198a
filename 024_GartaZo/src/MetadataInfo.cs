/*
 * A type/value pair of metadata strings, built from an XML node's Type and Value children or
 * directly by callers.
 */
using System;
using System.Xml;

namespace GartaZo
{
    public class MetadataInfo
    {
        private string type;
        private string value;

        public string Type { get { return type; } }
        public string Value { get { return value; } }

        internal MetadataInfo(XmlNode node)
        {
            type = node.SelectSingleNode("Type").InnerText;
            value = node.SelectSingleNode("Value").InnerText;
        }

        public MetadataInfo(string type, string value)
        {
            this.type = type;
            this.value = value;
        }

        public override string ToString()
        {
            // Renders as "type : value", with a space on each side of the colon.
            return type + " : " + value;
        }
    }
}
