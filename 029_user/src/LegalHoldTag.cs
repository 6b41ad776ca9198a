using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// Legal hold on tagged files: the "policies" setting holds the policy type id and then one
    /// tag per line. A file carrying any of these tags is held.
    /// </summary>
    public class LegalHoldTag : PolicyInterface
    {
        public static readonly Guid m_PolicyId = new Guid("{C4A7F1E2-5D36-4B8C-B1F9-8E2A6D0C4F17}");

        List<string> m_Tags = new List<string>();

        public string PolicyName { get; set; }
        public Guid PolicyId { get { return m_PolicyId; } }
        public string PolicyType { get { return "LegalHoldTag"; } }
        public string PolicyDescription { get { return "Legal hold on tags " + string.Join(", ", m_Tags); } }

        public bool Parse(string Name, string[] Config)
        {
            PolicyName = Name;
            for (int i = 1; i < Config.Length; i++)
            {
                string t = Config[i].Trim();
                if (t.Length > 0)
                    m_Tags.Add(t);
            }
            return m_Tags.Count > 0;
        }

        public bool Applied(string Path, List<GladTagEntry> TagEntries)
        {
            if (TagEntries == null)
                return false;
            foreach (GladTagEntry te in TagEntries)
            {
                if (m_Tags.Exists(t => string.Compare(t, te.Tag, true) == 0))
                    return true;
            }
            return false;
        }
    }
}
