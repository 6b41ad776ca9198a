/*
 * Reads three per-domain flags from the "group_policy" user settings. A value equal to "true",
 * ignoring case, means true, and any other non-empty value means false.
 */
using System;
using System.ServiceModel;

namespace user
{
    public class GladGroupPolicy
    {
        /// <summary>
        /// Unlike the other two flags, a missing or empty setting defaults to true here.
        /// </summary>
        public static bool CreateDefaultDir(Guid DomainId)
        {
            string sopt = ClusterSettings.GetSingleUserSetting(DomainId, "CreateDefaultDir@4", "group_policy");
            if (string.IsNullOrEmpty(sopt)) return true;
            if (string.Compare(sopt, "true", true) == 0) return true;
            return false;
        }
        public static bool VisibleHomeDir(Guid DomainId)
        {
            string sopt = ClusterSettings.GetSingleUserSetting(DomainId, "VisibleHomeDir@4", "group_policy");
            // A missing or empty setting defaults to false here and in VisibleHomeDirName.
            if (string.IsNullOrEmpty(sopt)) return false;
            if (string.Compare(sopt, "true", true) == 0) return true;
            return false;
        }

        public static bool VisibleHomeDirName(Guid DomainId)
        {
            string sopt = ClusterSettings.GetSingleUserSetting(DomainId, "VisibleHomeDirName@4", "group_policy");
            if (string.IsNullOrEmpty(sopt)) return false;
            if (string.Compare(sopt, "true", true) == 0) return true;
            return false;
        }
    }
}
