/*
 * Decides whether an upload may go ahead by testing the uploaded file's name against the tenant's
 * block lists from RansomewareSettings. Outside the Servo edition, or when the tenant's settings
 * are disabled, every upload is allowed.
 */
using System;
using System.Linq;

namespace user
{
    public class RansomeWareProtector
    {

        static bool mServoEdition = false;

        static RansomeWareProtector()
        {
            mServoEdition = TallanorCloud.IsServoEdition();
        }

        public static bool CanUploadFile(Guid TenantId, String ResolvedPath)
        {
            //Tallanor has no such protection
            if (!mServoEdition) return true;

            RansomewareSettings rs = RansomewareSettings.GetSettings(TenantId);

            if (rs == null || rs.Enabled == false) return true;

            // Only the last '/'-separated segment is tested, so "a/b/report.locky" is checked as
            // "report.locky"; folder names never match.
            String[] pp = ResolvedPath.Split(new char[] { '/' });

            String NewUploadFileName = pp[pp.Length - 1];

            if (!String.IsNullOrEmpty(rs.DisablePutList))
            {
                foreach (String p in rs.DisablePutListParts)
                {
                    // Empty parts come from doubled or trailing ';' in a stored list, and an empty
                    // part would otherwise match every name.
                    if (String.IsNullOrEmpty(p)) continue;

                    // Matching is case-sensitive, and the first hit in any of the three lists
                    // blocks the upload.
                    if (NewUploadFileName.Contains(p)) return false;
                }
            }

            if (!String.IsNullOrEmpty(rs.DisablePutListPre))
            {
                foreach (String p in rs.DisablePutListPreParts)
                {
                    if (String.IsNullOrEmpty(p)) continue;

                    if (NewUploadFileName.StartsWith(p)) return false;
                }
            }

            if (!String.IsNullOrEmpty(rs.DisablePutListEnd))
            {
                foreach (String p in rs.DisablePutListEndParts)
                {
                    if (String.IsNullOrEmpty(p)) continue;

                    if (NewUploadFileName.EndsWith(p)) return false;
                }
            }

            return true;

        }
    }
}
