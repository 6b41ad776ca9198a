using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// A tenant (domain): its admin, users and guests, licences, quota, and the change numbers that
    /// tell caches a configuration has changed.
    /// </summary>
    public class GladCloudDomain
    {
        /// <summary>
        /// Who a reseller's sale of a tenant is for (the ResaleType value of the tenant's account info).
        /// </summary>
        public enum RESALE_TYPE
        {
            RESALE_TO_NONE = 0,
            RESALE_TO_OTHERS = 1,
            RESALE_TO_SELF = 2
        }

        /// <summary>
        /// Change numbers live in the database score board (GladConfigChangeNotificationMgr), so
        /// every process and node sees the same ones.
        /// </summary>
        public static bool m_UseDBScoreBoard = true;

        static Dictionary<Guid, long> m_InMemoryChangeNo = new Dictionary<Guid, long>();

        public static long GetTeamConfigureChangeNo(Guid Id)
        {
            return GladConfigChangeNotificationMgr.GetChangeNumber(Id);
        }

        public static void OnTeamConfigureChanged(Guid Id)
        {
            GladConfigChangeNotificationMgr.SetChangeNumber(Id);
        }

        /// <summary>
        /// Change numbers of this process alone.
        /// </summary>
        public static long GetTeamConfigureChangeNoInMemory(Guid Id)
        {
            lock (m_InMemoryChangeNo)
            {
                long no;
                return m_InMemoryChangeNo.TryGetValue(Id, out no) ? no : 0;
            }
        }

        public static void OnTeamConfigureChangedInMemory(Guid Id)
        {
            lock (m_InMemoryChangeNo)
            {
                m_InMemoryChangeNo[Id] = DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// The tenant's users changed.
        /// </summary>
        public static void NotifyNameDomainChanges(string DomainId)
        {
            OnTeamConfigureChanged(new Guid(DomainId));
        }

        /// <summary>
        /// The tenant's admin (its root admin user); null when there is none.
        /// </summary>
        public static string GetDomainAdminId(string DomainId)
        {
            try
            {
                using (DbCommand cmd = DBTable.CreateDBCmd("SELECT UserGuid FROM xaf_User WHERE DomainId=@DomainId AND IsRootAdmin=@IsRootAdmin"))
                {
                    DBTable.AddParameter(cmd, "@DomainId", new Guid(DomainId));
                    DBTable.AddParameter(cmd, "@IsRootAdmin", true);
                    DataTable dt = DBTable.GetData(cmd);
                    if (dt != null && dt.Rows.Count > 0)
                        return DBTable.GetGuid(dt.Rows[0]["UserGuid"]).ToString();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GladCloudDomain]GetDomainAdminId:" + DomainId + "," + e.Message);
            }
            return null;
        }

        /// <summary>
        /// A tenant is suspended when its admin account is.
        /// </summary>
        public static bool IsDomainSuspened(Guid DomainId)
        {
            string admin = GetDomainAdminId(DomainId.ToString());
            if (admin == null)
                return false;
            DBUser dbUser = UserTable.GetUserByUserId(new Guid(admin));
            return dbUser != null && !dbUser.IsActivated;
        }

        /// <summary>
        /// A user of the tenant who is not an admin but holds an admin role of it.
        /// </summary>
        public static bool isDelegatedAdmin(Guid DomainId, string Email)
        {
            Guid userId = UserTable.GetUserIdFromEmail(Email);
            if (userId == Guid.Empty)
                return false;
            List<TallanorRole> roles = GladRoleMgr.LoadAllRoles(DomainId);
            if (roles == null)
                return false;
            foreach (TallanorRole role in roles)
            {
                string members = ClusterSettings.GetSingleUserSetting(new Guid(role.RoleId), "roleusers", "role_users");
                if (string.IsNullOrEmpty(members))
                    continue;
                foreach (string member in members.Split('\n'))
                {
                    if (string.Compare(member, userId.ToString(), true) == 0)
                        return true;
                }
            }
            return false;
        }

        public static List<SingleUser> GetDomainUsers(Guid DomainId)
        {
            try
            {
                List<SingleUser> users = new List<SingleUser>();
                foreach (DataRow dr in UserTable.GetDomainUsers(DomainId).Rows)
                {
                    SingleUser su = new SingleUser();
                    FenlaLix.CopyDbUser(UserTable.GetUserFromDataRow(dr), su);
                    users.Add(su);
                }
                return users;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GladCloudDomain]GetDomainUsers:" + DomainId + "," + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Users of the tenant marked GuestUser.
        /// </summary>
        public static List<SingleUser> GetDomainGuestUsers(Guid DomainId)
        {
            Dictionary<Guid, string> guests = UserTable.GetGuestUserIds(DomainId);
            List<SingleUser> all = GetDomainUsers(DomainId);
            if (guests == null || all == null)
                return null;
            return all.FindAll(su => guests.ContainsKey(su.UserGuid));
        }

        /// <summary>
        /// -1 when the count cannot be read.
        /// </summary>
        public static int GetDomainUserCount(Guid DomainId)
        {
            return ReadCount(() => UserTable.GetUserCountByDomain(DomainId));
        }

        public static int GetDomainGuestUserCount(Guid DomainId)
        {
            return ReadCount(() => UserTable.GetGuestUserCountByDomain(DomainId));
        }

        static int ReadCount(Func<DataTable> query)
        {
            try
            {
                DataTable dt = query();
                return (int)DBTable.SafeConvertToLong(dt.Rows[0]["UserCount"]);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Users beyond the tenant's user plan (acct_info UserPlan, 3 when unset; guests not counted).
        /// </summary>
        public static int GetMissingLicenseCount(Guid DomainId)
        {
            int plan = 3;
            string planSetting = ClusterSettings.GetSingleUserSetting(DomainId, "UserPlan", "acct_info");
            if (!string.IsNullOrEmpty(planSetting))
                int.TryParse(planSetting, out plan);
            int users = GetDomainUserCount(DomainId);
            int guests = GetDomainGuestUserCount(DomainId);
            if (users < 0)
                return 0;
            return users - Math.Max(guests, 0) - plan;
        }

        /// <summary>
        /// Buying more user licences for the tenant. This build has no purchase path, so the
        /// upgrade is refused (-1).
        /// </summary>
        public static int AutoUpgradeUserPlan(string DomainId, int Count, bool FromLogin)
        {
            Trace.WriteLine("[GladCloudDomain]AutoUpgradeUserPlan refused:" + DomainId + "," + Count);
            return -1;
        }

        public static void SetQuota(Guid UserId, long Quota, long Used, long FileCount)
        {
            QuotaTable.SetUserQuota(UserId, Quota);
            QuotaTable.SetUserQuotaUsage(UserId, Used, FileCount, 0);
        }

        /// <summary>
        /// Books a change of a user's stored bytes: an added or replaced file counts NewSize less
        /// OldSize, a deleted one less OldSize.
        /// </summary>
        public static void ReportChange(Guid UserId, Guid DomainId, bool AddOrDelete, string Path, long OldSize, long NewSize)
        {
            long delta = AddOrDelete ? NewSize - OldSize : -OldSize;
            long files = AddOrDelete ? (OldSize == 0 ? 1 : 0) : -1;
            QuotaTable.SetUserQuotaDeltaUsage(UserId, delta, files, 0);
        }

        /// <summary>
        /// The storage new users of the tenant get their home folders on (the tenant's home storage).
        /// </summary>
        public static string GetSubUserStorageConfig(Guid DomainId)
        {
            return ClusterSettings.GetSingleUserSetting(DomainId, Common.HomeStorageServiceString, "service_storage");
        }

        /// <summary>
        /// The user of the tenant a sign-in token (identity ticket) belongs to; null when the token is
        /// not valid or the user is in another tenant.
        /// </summary>
        public static SingleUser GetDomainUserByToken(Guid DomainId, string Token)
        {
            if (!AccessTokenMgr.IsValidTicketToken(Token))
                return null;
            GuidResult gr = AccessTicket.GetUserGuidByIdentityTicket(Token);
            DBUser dbUser = UserTable.GetUserByUserId(gr.Guid);
            if (dbUser == null || dbUser.DomainId != DomainId)
                return null;
            SingleUser su = new SingleUser();
            FenlaLix.CopyDbUser(dbUser, su);
            return su;
        }

        /// <summary>
        /// A group a gateway brought in (tenant setting under tag proxiedgroup: name, SID and host
        /// id on separate lines); null when there is none.
        /// </summary>
        public static ProxiedGroup GetProxiedGroupById(Guid DomainId, string GroupId)
        {
            string value = ClusterSettings.GetSingleUserSetting(DomainId, GroupId, "proxiedgroup");
            if (string.IsNullOrEmpty(value))
                return null;
            string[] lines = value.Split('\n');
            ProxiedGroup pg = new ProxiedGroup();
            pg.m_GroupId = GroupId;
            pg.m_GroupName = lines[0];
            pg.m_Sid = lines.Length > 1 ? lines[1] : null;
            pg.m_HostId = lines.Length > 2 ? lines[2] : null;
            return pg;
        }
    }
}
