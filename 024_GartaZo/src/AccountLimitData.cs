/*
 * Pairs a LimitFeature with a numeric limit, built either from an XML node or directly by callers.
 */
using System;
using System.Xml;

namespace GartaZo
{
    public class AccountLimitData
    {
        private LimitFeature type;
        private long value;

        public LimitFeature Type { get { return type; } }
        public long Value { get { return value; } }

        internal AccountLimitData(XmlNode node)
        {
            // The name match ignores case. An unknown name throws ArgumentException.
            type = (LimitFeature)Enum.Parse(typeof(LimitFeature), node.SelectSingleNode("Type").InnerText, true);
            value = long.Parse(node.SelectSingleNode("Value").InnerText);
        }

        public AccountLimitData(LimitFeature feature, long value)
        {
            type = feature;
            this.value = value;
        }

        public override string ToString()
        {
            return type + ": " + value.ToString();
        }
    }
}
