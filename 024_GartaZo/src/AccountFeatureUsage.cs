/*
 * Read-only record of how much of one feature an account used between two dates, filled from the
 * child elements of an XML node.
 */
using System;
using System.Xml;

namespace GartaZo
{
    public class AccountFeatureUsage
    {
        private string featureName;
        private long totalUsageAmount;
        private DateTime usageStartDate;
        private DateTime usageEndDate;

        public string FeatureName { get { return featureName; } }
        public long TotalUsageAmount { get { return totalUsageAmount; } }
        public DateTime UsageStartDate { get { return usageStartDate; } }
        public DateTime UsageEndDate { get { return usageEndDate; } }

        internal AccountFeatureUsage(XmlNode node)
        {
            featureName = node.SelectSingleNode("FeatureName").InnerText;
            // long.Parse and DateTime.Parse use the current culture and throw on malformed text,
            // and a missing child element makes SelectSingleNode return null, so reading InnerText
            // throws.
            totalUsageAmount = long.Parse(node.SelectSingleNode("TotalUsageAmount").InnerText);
            usageStartDate = DateTime.Parse(node.SelectSingleNode("UsageStartDate").InnerText);
            usageEndDate = DateTime.Parse(node.SelectSingleNode("UsageEndDate").InnerText);
        }

        public override string ToString()
        {
            // Output looks like "name: 1024". The dates are left out.
            return featureName + ": " + totalUsageAmount;
        }
    }
}
