using System;
using System.Collections.Generic;

namespace user
{
    /// <summary>
    /// Branding settings of the cluster (Common.ClusterSettingId) and of tenants, one cached
    /// GladBrandingObj per owner. A tenant without its own value gets the cluster's.
    /// </summary>
    public class GladBrandingMgr
    {
        public const string DefaultProductName = "File Server";

        static Dictionary<Guid, GladBrandingObj> m_Objects = new Dictionary<Guid, GladBrandingObj>();

        static GladBrandingObj GetBrandingObj(Guid Id)
        {
            lock (m_Objects)
            {
                GladBrandingObj obj;
                if (!m_Objects.TryGetValue(Id, out obj))
                {
                    obj = new GladBrandingObj(Id);
                    m_Objects[Id] = obj;
                }
                return obj;
            }
        }

        public static string GetBrandingSetting(Guid Id, string Name)
        {
            string value = null;
            if (Id != Guid.Empty && Id != Common.ClusterSettingId)
                value = GetBrandingObj(Id).GetSetting(Name);
            if (string.IsNullOrEmpty(value))
                value = GetBrandingObj(Common.ClusterSettingId).GetSetting(Name);
            return value;
        }

        /// <summary>
        /// The stored value itself, without cache or cluster fallback; Guid.Empty is the cluster.
        /// </summary>
        public static string GetBrandingSettingRaw(Guid Id, string Name)
        {
            if (Id == Guid.Empty)
                Id = Common.ClusterSettingId;
            return ClusterSettings.GetSingleUserSetting(Id, Name, ClusterSettings.m_TagBranding);
        }

        public static string GetProductName(Guid DomainId)
        {
            string name = GetBrandingSetting(DomainId, "Brand_ProductName");
            if (string.IsNullOrEmpty(name))
                return DefaultProductName;
            return name;
        }

        /// <summary>
        /// The tenant's own DNS name (acct_info CustDNS), or null.
        /// </summary>
        public static string GetBrandingDomain(string DomainId)
        {
            return ClusterSettings.GetSingleUserSetting(new Guid(DomainId), "CustDNS", "acct_info");
        }
    }
}
