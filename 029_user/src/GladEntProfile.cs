using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace user
{
    /// <summary>
    /// The cluster's enterprise account: its settings come from the partner service and are kept
    /// in acct_info under m_EntProfileSetting, cached by PartnerSettingMgr. The licence state
    /// itself is decided by ServoLicenseMgr.
    /// </summary>
    public class GladEntProfile
    {
        public static readonly Guid m_EntProfileSetting = new Guid("{3E7A51C2-94D6-4B1F-8C2A-6F0D95B4E871}");

        /// <summary>
        /// Length of the trial in days.
        /// </summary>
        public static int TrialTimeDays
        {
            get { return 30; }
        }

        static string EntAccountId
        {
            get { return ClusterSettings.GetSingleSetting(ClusterSettings.m_EntAccountId, "acct_info"); }
        }

        public static string GetSingleEntAccountSetting(string Name)
        {
            return PartnerSettingMgr.GetAccountSetting(EntAccountId, Name);
        }

        public static Result AddOrUpdateEntAccountSetting(string Name, string Value)
        {
            Result ret = new Result();
            ret.Success = ClusterSettings.AddOrUpdateUserSetting(m_EntProfileSetting, Name, Value, "acct_info");
            ClearSettingCache();
            return ret;
        }

        public static void DeleteEntAccountSetting(string Name)
        {
            ClusterSettings.DeleteUserSetting(m_EntProfileSetting, Name, "acct_info");
            ClearSettingCache();
        }

        /// <summary>
        /// Drops the cached account settings, so the next read comes from the database.
        /// </summary>
        public static void ClearSettingCache()
        {
            PartnerSettingMgr.ClearCache();
        }

        public static EntAccountStatus GetAccountStatus(out int TrialDaysLeft)
        {
            return ServoLicenseMgr.GetAccountStatus(out TrialDaysLeft);
        }

        public static bool UnlimitedGuestLicense()
        {
            return string.Compare(GetSingleEntAccountSetting("UnlimitedGuestLicense"), "true", true) == 0;
        }

        /// <summary>
        /// Asks the partner service to add Count user licences to the cluster's account.
        /// </summary>
        public static Result UpgradeGCELicenseCount(int Count)
        {
            return PostToPartner("upgradegcelicensecount", "UpgradeGCELicenseCount", typeof(Result), "EntAccountId", EntAccountId, "Count", "" + Count) as Result;
        }

        public static Result GetEntAccountSingleSetting(string EntId, string Name)
        {
            return PostToPartner("getentaccountsetting", "GetEntAccountSetting", typeof(Result), "EntAccountId", EntId, "Name", Name) as Result;
        }

        public static MetaResult GetEntAccountSettings(string EntId)
        {
            return PostToPartner("getentaccountsettings", "GetEntAccountSettings", typeof(MetaResult), "EntAccountId", EntId) as MetaResult;
        }

        /// <summary>
        /// The account status of a hosting partner (Context), e.g. "disabled".
        /// </summary>
        public static Result GetPartnerAccountStatus(string PartnerId)
        {
            return PostToPartner("getpartneraccountstatus", "GetPartnerAccountStatus", typeof(Result), "PartnerId", PartnerId) as Result;
        }

        static object PostToPartner(string EndPoint, string Name, Type ResultType, params string[] Elements)
        {
            string body;
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding()))
                {
                    xw.WriteStartDocument();
                    xw.WriteStartElement(Name, "http://tempuri.org/");
                    for (int i = 0; i + 1 < Elements.Length; i += 2)
                        xw.WriteElementString(Elements[i], Elements[i + 1]);
                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                    xw.Flush();
                    body = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return HttpPost(MyLannoLixClusterLicenseMgr.GetPartnerRequestUrl(EndPoint), body, ResultType, Name + "Result");
        }

        /// <summary>
        /// Posts an XML body and reads the reply element ObjectTag as ObjectType. Returns null when
        /// the reply has no such element and the error message when the request fails. IPAddr, when
        /// given, goes along as the requester's address.
        /// </summary>
        public static object HttpPost(string url, string body, Type ObjectType, string ObjectTag, string IPAddr = null)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/xml; charset=utf-8";
                if (!string.IsNullOrEmpty(IPAddr))
                    req.Headers["x-glad-requestip"] = IPAddr;

                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);

                using (WebResponse resp = req.GetResponse())
                using (XmlTextReader reader = new XmlTextReader(resp.GetResponseStream()))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement(ObjectTag))
                            return new DataContractSerializer(ObjectType, ObjectTag, "http://tempuri.org/").ReadObject(reader);
                    }
                }
            }
            catch (WebException e)
            {
                System.Diagnostics.Trace.WriteLine("[GladEntProfile]HttpPost:" + url + "," + e.Message);
                return e.Message;
            }
            return null;
        }
    }
}
