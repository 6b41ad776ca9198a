using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// Legal hold on files and folders: the "policies" setting holds the policy type id and then
    /// one held path per line. A path is held when it is one of them or lies below one.
    /// </summary>
    public class LegalHoldFile : PolicyInterface
    {
        public static readonly Guid m_PolicyId = new Guid("{6B1E2D4A-7C3F-4E59-9A08-2F5D1C7B3E64}");

        List<string> m_Paths = new List<string>();

        public string PolicyName { get; set; }
        public Guid PolicyId { get { return m_PolicyId; } }
        public string PolicyType { get { return "LegalHoldFile"; } }
        public string PolicyDescription { get { return "Legal hold on " + string.Join(", ", m_Paths); } }

        public bool Parse(string Name, string[] Config)
        {
            PolicyName = Name;
            for (int i = 1; i < Config.Length; i++)
            {
                string p = Config[i].Trim().Trim('/');
                if (p.Length > 0)
                    m_Paths.Add(p);
            }
            return m_Paths.Count > 0;
        }

        public bool Applied(string Path, List<GladTagEntry> TagEntries)
        {
            string path = (Path ?? "").Trim('/');
            foreach (string held in m_Paths)
            {
                if (string.Compare(path, held, true) == 0 || path.StartsWith(held + "/", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
