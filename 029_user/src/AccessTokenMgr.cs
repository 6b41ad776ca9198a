using System;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// Sign-in tokens are identity tickets (AccessTicket). One is valid for 12 hours, the time a
    /// login result announces, unless the user's tokens were purged after it was made.
    /// </summary>
    public class AccessTokenMgr
    {
        const string PurgeTimeName = "TokensPurgedAt";
        const double TokenHours = 12;

        public static bool IsValidTicketToken(string Token)
        {
            GuidResult gr = AccessTicket.GetUserGuidByIdentityTicket(Token);
            if (gr == null || !gr.Success)
                return false;
            if (gr.LapseSeconds > TokenHours * 3600)
            {
                Trace.WriteLine("[AccessTokenMgr]token expired:" + gr.Guid);
                return false;
            }
            string purged = ClusterSettings.GetSingleUserSetting(gr.Guid, PurgeTimeName, "acct_info");
            long purgedTicks;
            if (!string.IsNullOrEmpty(purged) && long.TryParse(purged, out purgedTicks))
            {
                DateTime made = DateTime.UtcNow.AddSeconds(-gr.LapseSeconds);
                if (made.Ticks <= purgedTicks)
                {
                    Trace.WriteLine("[AccessTokenMgr]token purged:" + gr.Guid);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every token the user holds now stops being valid.
        /// </summary>
        public static void PurgeUserTokens(Guid UserId)
        {
            ClusterSettings.AddOrUpdateUserSetting(UserId, PurgeTimeName, DateTime.UtcNow.Ticks.ToString(), "acct_info");
        }
    }
}
