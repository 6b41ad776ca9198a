/*
 * Works out an account's license standing and sends licensing, upgrade and checkout requests for a
 * cluster to a partner web service. A stored license string is decrypted, split into six
 * newline-separated fields and checked in turn against a fixed SKU marker, the cluster id kept in
 * settings, and the clock. The result is a ServoLicense whose State names the first check that
 * failed. When no license string is stored, an account status setting decides instead: "licensed"
 * gives Valid with the stored edition and plan, and any other non-disabled status gives a trial
 * window counted from a stored creation time. ServoLicenseMgr reads the current enterprise account
 * through GladEntProfile, while MyLannoLixClusterLicenseMgr reads a given account id through
 * ClusterSettings and also posts the XML requests; ServoPricing supplies the seat limits and
 * editions those requests are clamped to. Defining TRACE keeps the Trace.WriteLine diagnostics
 * compiled in.
 */
#define TRACE
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Net;
using System.ServiceModel;
using System.Diagnostics;
using System.Web.Security;
using System.Security.Cryptography;

using System.Data.SqlClient;
using user;

namespace user
{
  /// <summary>
  /// Result object shared by every lookup in this file: State says how the license was judged, and
  /// the other properties carry whatever was read before judging stopped.
  /// </summary>
  public class ServoLicense
  {
      private ServoEditions mEdition = ServoEditions.office;

    /// <summary>
    /// Defaults describe an unlicensed account (Disabled, plan 0, office edition); ExpiredTime is
    /// left at DateTime.MinValue until a parse or trial calculation sets it.
    /// </summary>
    public ServoLicense()
    {
        State = ServoLicenseState.Disabled;
        UserPlan = 0;
        LicensedTo = "Unknown";
        SEdition = ServoEditions.office.ToString();
    }
    public ServoLicenseState State { get; set; }
    public int UserPlan { get; set; }
    public string LicensedTo { get; set; }
    public DateTime ExpiredTime { get; set; }
   
    /// <summary>
    /// Maps the stored edition text to the enum by exact, case-sensitive match on the enum names;
    /// null, empty, or any other spelling such as a capitalised name falls back to office.
    /// </summary>
    public ServoEditions Edition
    {
        get
        {
            if (string.IsNullOrEmpty(SEdition))
                return ServoEditions.office;
            else if (SEdition == ServoEditions.business.ToString())
                return ServoEditions.business;
            else if (SEdition == ServoEditions.enterprise.ToString())
                return ServoEditions.enterprise;
            return ServoEditions.office;
        }
    }


    public string SEdition { get; set; }
    public string SLicnesedCluster { get; set; }
    
    /// <summary>
    /// Whole days until ExpiredTime, truncated toward zero: 36 hours left gives 1, and 12 hours
    /// past expiry gives 0 rather than -1. With the default MinValue expiry the result is a large
    /// negative number; the -1 fallback is returned only when the computation throws.
    /// </summary>
    public int DaysLeft
    {
        get
        {
            try
            {
                TimeSpan ts = ExpiredTime-DateTime.Now;
                return (int)ts.TotalDays;
            }catch(Exception){}
            return -1;
        }
    }
    public string LicenseString { get; set; }
    public string Reason { get; set; }

    /// <summary>
    /// True whenever ParseFromLicenseString ran, because it stores the raw string before
    /// decrypting, so an Invalid or Expired result still reports being licensed by string.
    /// </summary>
    public bool LicensedByString { get { return !string.IsNullOrEmpty(LicenseString); } }
  }
  public class ServoLicenseMgr
  {
      /// <summary>
      /// Validates a license string in a fixed order, returning at the first failed check: decrypt,
      /// six parts, SKU marker, field parsing, current cluster id present, cluster match, then
      /// expiry. State starts as Invalid so early returns and the catch both report Invalid unless
      /// a more specific state is set. The fields are filled before the cluster and expiry checks,
      /// so WrongRecipient and Expired results still carry licensee, expiry, plan and edition.
      /// </summary>
      public static ServoLicense ParseFromLicenseString(string s)
      {
          ServoLicense sl = new ServoLicense();
          sl.State = ServoLicenseState.Invalid;
          Trace.WriteLine("[ServoLicense]ParseFromLicenseString:" + s);
          try
          {
              sl.LicenseString = s;
              // The same second argument to Decrypt and Encrypt is used at every call in this
              // file, so values encrypted by one method can be decrypted by another.
              s = AccessTicket.Decrypt(s,1);
              if (string.IsNullOrEmpty(s))
              {
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, malformated:" + s);
                  return sl;
              }

              Trace.WriteLine("[ServoLicense]ParseFromLicenseString, decoded:" + s);

              // Expects exactly six parts: marker, licensee, expiry, user plan, edition name and
              // encrypted cluster id; an extra trailing newline makes seven parts and the result
              // stays Invalid.
              string[] arr = s.Split('\n');
              if (arr.Length != 6)
              {
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, wrong parts:" + s);
                  return sl;
              }
              if (arr[0] != "27827060-7E56-42C5-9F46-0C154BC2F2EE")
              {
                  sl.State = ServoLicenseState.BadSku;
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, bad sku:" + s);
                  return sl;
              }
              sl.LicensedTo = arr[1];
              // DateTime.Parse and int.Parse throw on malformed text, which the catch turns into
              // Invalid.
              sl.ExpiredTime = DateTime.Parse(arr[2]);
              sl.UserPlan = int.Parse(arr[3]);
              sl.SEdition = arr[4];
              sl.SLicnesedCluster = arr[5];

              // The current cluster id is kept encrypted in the "acct_info" group under
              // ClusterSettings.m_EntAccountId, so it is decrypted below before comparison.
              string curclsid = ClusterSettings.GetSingleSetting(ClusterSettings.m_EntAccountId, "acct_info");
              if (string.IsNullOrEmpty(curclsid))
              {
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, no cluster id:" + s);
                  sl.State = ServoLicenseState.BadCluster;
                  return sl;
              }
              Trace.WriteLine("[ServoLicense]ParseFromLicenseString, current cluster id:" + curclsid);
              string decsclsid = AccessTicket.Decrypt(curclsid,1);
              if (string.IsNullOrEmpty(decsclsid))
              {
                  sl.State = ServoLicenseState.BadCluster;
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, bad cluster:" + s);
                  return sl;
              }

              Trace.WriteLine("[ServoLicense]ParseFromLicenseString, current cluster id:" + decsclsid + "," + sl.SLicnesedCluster);

              // Both ids are compared in decrypted form and ignoring case; if the licensed id
              // decrypts to null while the current one is non-empty the comparison is non-zero and
              // the result is WrongRecipient.
              string clsid = AccessTicket.Decrypt(sl.SLicnesedCluster,1);
              if (string.Compare(clsid, decsclsid, true)!=0)
              {
                  sl.State = ServoLicenseState.WrongRecipient;
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, wrong cluster:" + s);
                  return sl;
              }

              Trace.WriteLine("[ServoLicense]ParseFromLicenseString, decypted cluster id:" + decsclsid + "," + clsid);

              // Expiry is checked last, so a license for another cluster reports WrongRecipient
              // even if it has also expired; an expiry two hours ago gives negative TotalDays and
              // Expired.
              TimeSpan ts = sl.ExpiredTime-DateTime.Now;
              if (ts.TotalDays <= 0)
              {
                  sl.State = ServoLicenseState.Expired;
                  Trace.WriteLine("[ServoLicense]ParseFromLicenseString, expired:" + s);
                  return sl;
              }
              sl.State = ServoLicenseState.Valid;
          }

          catch (Exception ex)
          {
              sl.State = ServoLicenseState.Invalid;
              Trace.WriteLine("[ServoLicense]ParseFromLicenseString,ex:" + s + "," + ex.ToString());
          }

          return sl;
      }


      /// <summary>
      /// Persists the string only when it parses as Valid, so a rejected string never replaces a
      /// stored one. A null or unsuccessful Result from the save becomes Failed_To_Apply, while the
      /// parsed fields stay on the returned object; on success listeners for
      /// Common.ClusterSettingId are told the configuration changed.
      /// </summary>
      public static ServoLicense SetLicenseString(string s)
      {
          ServoLicense sl = ParseFromLicenseString(s);
          if (sl.State != ServoLicenseState.Valid)
          {
              Trace.WriteLine("[ServoLicense]SetLicenseString,bad status=" + sl.State);
              return sl;
          }

          Result ret = GladEntProfile.AddOrUpdateEntAccountSetting("ServoLicenseString", s);
          if (ret!=null && ret.Success)
          {
              GladCloudDomain.OnTeamConfigureChanged(Common.ClusterSettingId);
              return sl;
          }

          sl.State = ServoLicenseState.Failed_To_Apply;
          return sl;
      }
      

      /// <summary>
      /// Once the string is removed, GetServoLicense falls through to the account-status path.
      /// </summary>
      public static void ResetLicenseString()
      {
          GladEntProfile.DeleteEntAccountSetting("ServoLicenseString");
      }
      /// <summary>
      /// Non_Licensestring marks the absence of a stored string, which callers treat differently
      /// from a string that is present but fails to parse.
      /// </summary>
      public static ServoLicense GetLicenseStringLicense()
      {
          ServoLicense ls = new ServoLicense();
          string s = GladEntProfile.GetSingleEntAccountSetting("ServoLicenseString");
          if (string.IsNullOrEmpty(s))
          {
              ls.State = ServoLicenseState.Non_Licensestring;
              return ls;
          }

          return ParseFromLicenseString(s);
      }
      /// <summary>
      /// A stored license string takes precedence whatever its state, so an Expired or BadCluster
      /// string is returned as-is and the account status is not consulted. Only when no string is
      /// stored do the status and trial rules apply, starting from Disabled.
      /// </summary>
      public static ServoLicense GetServoLicense()
      {
          ServoLicense sl = GetLicenseStringLicense();
          if (sl.State != ServoLicenseState.Non_Licensestring)
          {
              Trace.WriteLine("[ServoLicense]GetServoLicense, status=" + sl.State);
              return sl;
          }
          sl.State = ServoLicenseState.Disabled;
          string status = GladEntProfile.GetSingleEntAccountSetting("AccountStatus");
          if (string.IsNullOrEmpty(status))
          {
              // The value read under "$$refresh" is discarded; the call is made only before
              // reading AccountStatus a second time when the first read was empty.
              GladEntProfile.GetSingleEntAccountSetting("$$refresh");
              status = GladEntProfile.GetSingleEntAccountSetting("AccountStatus");
          }

          // Empty or "disabled" (any case) leaves the state at Disabled.
          if (string.IsNullOrEmpty(status) || string.Compare(status, "disabled", true) == 0)
              return sl;

          if (string.Compare(status, "licensed", true) == 0)
          {
              sl.State = ServoLicenseState.Valid;
              sl.SEdition = GladEntProfile.GetSingleEntAccountSetting("ServoEdition");
              // A missing edition setting is stored as office so Edition has a value to map.
              if (string.IsNullOrEmpty(sl.SEdition)) sl.SEdition = ServoEditions.office.ToString();
              try
              {
                  string spstr = GladEntProfile.GetSingleEntAccountSetting("UserPlan");
                  Trace.WriteLine("[ServoLicense]GetServoLicense, license str:" + spstr);
                  // A missing or non-numeric plan is swallowed, leaving UserPlan at 0 while the
                  // state remains Valid.
                  sl.UserPlan = int.Parse(spstr);
              }
              catch (Exception) { }

              Trace.WriteLine("[ServoLicense]GetServoLicense, license:" + sl.UserPlan);
              return sl;
          }
          // Any status other than disabled or licensed is treated as a trial, timed from a
          // creation time taken from the "cluster_info" account setting or, failing that, from the
          // encrypted "group_policy" cluster setting.
          int TrialDays = GladEntProfile.TrialTimeDays;
          string clst = GladEntProfile.GetSingleEntAccountSetting("cluster_info");
          Trace.WriteLine("[ServoLicense]GetAccountStatus:Trial:" + TrialDays + "," + clst);
          if(string.IsNullOrEmpty(clst))
          {
              string grpp = ClusterSettings.GetSingleSetting("cluster_info", "group_policy");
              if(!string.IsNullOrEmpty(grpp))
              {
                  clst = AccessTicket.Decrypt(grpp, 1);
              }
          }
           
          // With no creation time the account stays Disabled.
          if (string.IsNullOrEmpty(clst)) return sl;
          // This parse is outside any try block, so a malformed stored time throws to the caller.
          // Example: created 10 days ago with 30 trial days gives an expiry 20 days ahead and
          // Trial; created 40 days ago leaves Disabled with a past ExpiredTime, not Expired.
          DateTime BornTime = DateTime.Parse(clst);
          sl.ExpiredTime = BornTime.AddDays(TrialDays);
          if (sl.ExpiredTime > DateTime.Now)
          {
              sl.State = ServoLicenseState.Trial;
              sl.SEdition = ServoEditions.office.ToString();
          }
          return sl;
      }
      /// <summary>
      /// Collapses the license state into an account status: Disabled to disabled, Valid to
      /// licensed, Trial to intrial, and every other state, including Expired and WrongRecipient,
      /// to invalid.
      /// </summary>
      public static EntAccountStatus GetAccountStatus()
      {
          ServoLicense sl = GetServoLicense();
          if (sl == null) return EntAccountStatus.disabled;
          if (sl.State == ServoLicenseState.Disabled) return EntAccountStatus.disabled;
          else if (sl.State == ServoLicenseState.Valid)
              return EntAccountStatus.licensed;
          else if (sl.State == ServoLicenseState.Trial)
          {
              return EntAccountStatus.intrial;
          }
          return EntAccountStatus.invalid;
      }
      /// <summary>
      /// Same mapping; TrialDaysLeft is set only for trials, truncated (20.7 days gives 20), and
      /// stays 0 otherwise.
      /// </summary>
      public static EntAccountStatus GetAccountStatus(out int TrialDaysLeft)
      {
          TrialDaysLeft = 0;
          ServoLicense sl = GetServoLicense();
           
          if (sl == null) return EntAccountStatus.disabled;
          if (sl.State == ServoLicenseState.Disabled) return EntAccountStatus.disabled;
          else if (sl.State == ServoLicenseState.Valid)
              return EntAccountStatus.licensed;
          else if (sl.State == ServoLicenseState.Trial)
          {
              TimeSpan ts = sl.ExpiredTime-DateTime.Now;
              TrialDaysLeft = (int)ts.TotalDays;
              return EntAccountStatus.intrial;
          }
          return EntAccountStatus.invalid;
      }
  }
 
  /// <summary>
  /// Per-account counterpart of ServoLicenseMgr that reads and writes the "acct_info" settings of a
  /// given account id, and also builds the partner requests for licensing, upgrades and card
  /// checkout.
  /// </summary>
  public class MyLannoLixClusterLicenseMgr
  {
      /// <summary>
      /// Same checks and order as ServoLicenseMgr.ParseFromLicenseString without trace output; the
      /// current cluster id is still read under ClusterSettings.m_EntAccountId, not under any
      /// account id passed to the callers.
      /// </summary>
      public static ServoLicense ParseFromLicenseString(string s)
      {
          ServoLicense sl = new ServoLicense();
          sl.State = ServoLicenseState.Invalid;
          
          try
          {
              sl.LicenseString = s;
              s = AccessTicket.Decrypt(s,1);
              if (string.IsNullOrEmpty(s)) return sl;

              string[] arr = s.Split('\n');
              if (arr.Length != 6) return sl;
              if (arr[0] != "27827060-7E56-42C5-9F46-0C154BC2F2EE")
              {
                  sl.State = ServoLicenseState.BadSku;
                  return sl;
              }
              sl.LicensedTo = arr[1];
              sl.ExpiredTime = DateTime.Parse(arr[2]);
              sl.UserPlan = int.Parse(arr[3]);
              sl.SEdition = arr[4];
              sl.SLicnesedCluster = arr[5];

              string curclsid = ClusterSettings.GetSingleSetting(ClusterSettings.m_EntAccountId, "acct_info");
              if (string.IsNullOrEmpty(curclsid))
              {
                  sl.State = ServoLicenseState.BadCluster;
                  return sl;
              }
              string decsclsid = AccessTicket.Decrypt(curclsid,1);
              if (string.IsNullOrEmpty(decsclsid))
              {
                  sl.State = ServoLicenseState.BadCluster;
                  return sl;
              }


              string clsid = AccessTicket.Decrypt(sl.SLicnesedCluster,1);
              if (string.Compare(clsid, decsclsid, true)!=0)
              {
                  sl.State = ServoLicenseState.WrongRecipient;
                  return sl;
              }

              TimeSpan ts = sl.ExpiredTime-DateTime.Now;
              if (ts.TotalDays <= 0)
              {
                  sl.State = ServoLicenseState.Expired;
                  return sl;
              }
              sl.State = ServoLicenseState.Valid;
          }

          catch (Exception)
          {
              sl.State = ServoLicenseState.Invalid;
          }

          return sl;
      }
      
      /// <summary>
      /// Stores only Valid strings in the account's "acct_info" group; when the save returns false
      /// the state becomes Failed_To_Apply, and on success listeners for that account are notified.
      /// </summary>
      public static ServoLicense SetLicenseString(Guid AcctId, string s)
      {
          
          
          ServoLicense sl = ParseFromLicenseString(s);
          if (sl.State != ServoLicenseState.Valid)
          {
              return sl;
          }
          else if (ClusterSettings.AddOrUpdateUserSetting(AcctId, "ServoLicenseString", s, "acct_info"))
          {
              GladCloudDomain.OnTeamConfigureChanged(AcctId);
              return sl;
          }

          sl.State = ServoLicenseState.Failed_To_Apply;
          return sl;
      }
      /// <summary>
      /// Returns the Non_Licensestring marker when the account has no stored string, otherwise the
      /// parse result.
      /// </summary>
      public static ServoLicense GetLicenseStringLicense(Guid AcctId)
      {
          ServoLicense ls = new ServoLicense();
          string s = ClusterSettings.GetSingleUserSetting(AcctId, "ServoLicenseString", "acct_info");
          if (string.IsNullOrEmpty(s))
          {
              ls.State = ServoLicenseState.Non_Licensestring;
              return ls;
          }

          return ParseFromLicenseString(s);
      }
      /// <summary>
      /// Same precedence as the enterprise version, with two differences: the status is read only
      /// once, with no "$$refresh" retry, and there is no "group_policy" fallback for the trial
      /// creation time.
      /// </summary>
      public static ServoLicense GetServoLicense(Guid AcctId)
      {
          ServoLicense sl = GetLicenseStringLicense(AcctId);
          if (sl.State != ServoLicenseState.Non_Licensestring)
          {
              Trace.WriteLine("[ServoLicense]GetServoLicense, status=" + sl.State);
              return sl;
          }
          Trace.WriteLine("[ServoLicense]GetServoLicense, no license string:" + sl.State);
          sl.State = ServoLicenseState.Disabled;
          string status = ClusterSettings.GetSingleUserSetting(AcctId, "AccountStatus", "acct_info");
          Trace.WriteLine("[ServoLicense]GetServoLicense, account status:" + sl.State);
          if (string.IsNullOrEmpty(status)
              || string.Compare(status, "disabled", true) == 0)
          {
              return sl;
          }

          if (string.Compare(status, "licensed", true) == 0)
          {
              sl.State = ServoLicenseState.Valid;
              sl.SEdition = ClusterSettings.GetSingleUserSetting(AcctId, "ServoEdition", "acct_info");
              if (string.IsNullOrEmpty(sl.SEdition)) sl.SEdition = ServoEditions.office.ToString();
              try
              {
                  // A missing setting passes null to int.Parse, which throws; that and non-numeric
                  // text are swallowed, leaving UserPlan at 0.
                  sl.UserPlan = int.Parse(ClusterSettings.GetSingleUserSetting(AcctId, "UserPlan", "acct_info"));
              }
              catch (Exception) { }
              return sl;
          }
          int TrialDays = GladEntProfile.TrialTimeDays;
          string clst = ClusterSettings.GetSingleUserSetting(AcctId, "cluster_info", "acct_info");
          Trace.WriteLine("[ServoLicense]GetAccountStatus:Trial:" + TrialDays + "," + clst);
          if (string.IsNullOrEmpty(clst)) return sl;
          // Unguarded parse, so a malformed creation time throws to the caller.
          DateTime BornTime = DateTime.Parse(clst);
          sl.ExpiredTime = BornTime.AddDays(TrialDays);
          if (sl.ExpiredTime > DateTime.Now)
          {
              sl.State = ServoLicenseState.Trial;
              sl.SEdition = ServoEditions.office.ToString();
          }
          return sl;
      }
      /// <summary>
      /// Maps the account's license state to disabled, licensed, intrial or invalid, as in the
      /// enterprise version.
      /// </summary>
      public static EntAccountStatus GetAccountStatus(Guid AcctId)
      {
          ServoLicense sl = GetServoLicense(AcctId);
          if (sl == null) return EntAccountStatus.disabled;
          if (sl.State == ServoLicenseState.Disabled) return EntAccountStatus.disabled;
          else if (sl.State == ServoLicenseState.Valid)
              return EntAccountStatus.licensed;
          else if (sl.State == ServoLicenseState.Trial)
          {
              return EntAccountStatus.intrial;
          }
          return EntAccountStatus.invalid;
      }
      /// <summary>
      /// As above, and for trials also reports whole days left, truncated toward zero.
      /// </summary>
      public static EntAccountStatus GetAccountStatus(Guid AcctId, out int TrialDaysLeft)
      {
          TrialDaysLeft = 0;
          ServoLicense sl = GetServoLicense(AcctId);

          if (sl == null) return EntAccountStatus.disabled;
          if (sl.State == ServoLicenseState.Disabled) return EntAccountStatus.disabled;
          else if (sl.State == ServoLicenseState.Valid)
              return EntAccountStatus.licensed;
          else if (sl.State == ServoLicenseState.Trial)
          {
              TimeSpan ts = sl.ExpiredTime - DateTime.Now;
              TrialDaysLeft = (int)ts.TotalDays;
              return EntAccountStatus.intrial;
          }
          return EntAccountStatus.invalid;
      }
      /// <summary>
      /// Requests an upgrade from the account's current edition and plan to edition SE with
      /// ExtraCount more seats. Example: plan "20" with ExtraCount 5 sends LicenseCount 20 and
      /// NewLicenseCount 25. Unlike LicenseServoCluster the new count is not passed through
      /// EnforceServoEditionUserPlan. Exceptions from parsing, Guid construction or the request
      /// become the Reason of a new Result.
      /// </summary>
      public static Result UpgradeLicenseServoCluster(string PartnerId, string AcctId, ServoEditions SE, int ExtraCount)
      {
          Result ret = new Result();
          if (string.IsNullOrEmpty(AcctId))
          {
              ret.Reason = FAILED_REASON.INVALID_PARAMETER.ToString();
              return ret;
          }
         
          // The account id is encrypted into the cluster id before the try block, so an exception
          // from Encrypt reaches the caller.
          string ClusterId = AccessTicket.Encrypt(AcctId, 1);

          try
          {
              int cur_user_plan = 0;
              GladGCEAccount pga = GladGCEAccountMgr.GetGCEAccount(AcctId);
              if (pga == null)
              {
                  ret.Reason = FAILED_REASON.Cant_Find_Department.ToString();
                  return ret;
              }
              if (!string.IsNullOrEmpty(pga.UserPlan)) cur_user_plan = int.Parse(pga.UserPlan);

              // The current edition comes from the license lookup, so an account with no license
              // string and no status yields office through Edition's fallback.
              ServoLicense sl = GetServoLicense(new Guid(pga.AccountId));
              return InternalUpgradeLicenseServoCluster(PartnerId, ClusterId, cur_user_plan, sl.Edition, SE, cur_user_plan + ExtraCount);
          }

          catch (Exception ex)
          {
              ret.Reason = ex.Message;
          }
          return ret;
      }
      public static Result InternalUpgradeLicenseServoCluster(string PartnerId, string ClusterId, int LicenseCount, ServoEditions FromEdition, ServoEditions UpgradedEdition, int NewLicenseCount)
      {
          Result ret = null;
          string url = GetPartnerRequestUrl("upgradeservoex");
          string name = "UpgradeServoClusterEx";
          
          Trace.WriteLine("[ServoLicense]InternalUpgradeLicenseServoCluster:"+FromEdition+","+LicenseCount+"->"+UpgradedEdition+","+NewLicenseCount);
	    
          using (MemoryStream ms = new MemoryStream())
          {
              // The parameterless UTF8Encoding writes no byte-order mark, so the text read back
              // starts directly with the XML declaration.
              using (XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding()))
              {

                  xw.WriteStartDocument();
                  xw.WriteStartElement(name, "http://tempuri.org/");

                  xw.WriteElementString("PartnerId", AccessTicket.Encrypt(PartnerId, 1));
                  xw.WriteElementString("ClusterId", ClusterId);

                  xw.WriteElementString("LicenseCount", "" + LicenseCount);
                  xw.WriteElementString("FromEdition", FromEdition.ToString());
                  xw.WriteElementString("UpgradedEdition", UpgradedEdition.ToString());
                  xw.WriteElementString("NewLicenseCount", "" + NewLicenseCount);

                  xw.WriteEndElement();
                  xw.WriteEndDocument();
                  // Flush pushes the buffered XML into the stream, and the rewind lets the reader
                  // below see it from the start; without either the posted body would be empty or
                  // truncated.
                  xw.Flush();
                  ms.Seek(0, SeekOrigin.Begin);


                  using (StreamReader sr = new StreamReader(ms))
                  {
                      string s = sr.ReadToEnd();
                      // The Result type and "Result" element name tell HttpPost how to read the
                      // response; anything that is not a Result becomes null through the as cast.
                      object ro = GladEntProfile.HttpPost(url, s, 
                      (new Result()).GetType(), "Result");
                      ret = ro as Result;
                  }
                  xw.Close();
              }
          }

          return ret;
      }

      /// <summary>
      /// Licenses the cluster for the current plan plus ExtraCount seats, after raising the count
      /// to the minimum and the edition to one that covers the count. Example with default limits:
      /// office, plan 20 plus 10 gives 30 seats, which exceeds 25, so business is requested; plan 0
      /// plus 5 is raised to 10 seats.
      /// </summary>
      public static Result LicenseServoCluster(string PartnerId, string AcctId, ServoEditions SE, int ExtraCount)
      {
          Result ret = new Result();
          if (string.IsNullOrEmpty(AcctId))
          {
              ret.Reason = FAILED_REASON.INVALID_PARAMETER.ToString();
              return ret;
          }

          string ClusterId = AccessTicket.Encrypt(AcctId, 1);

          try
          {
              int cur_user_plan = 0;
              GladGCEAccount pga = GladGCEAccountMgr.GetGCEAccount(AcctId);
              if (pga == null)
              {
                  ret.Reason = FAILED_REASON.Cant_Find_Department.ToString();
                  return ret;
              }
              if (!string.IsNullOrEmpty(pga.UserPlan)) cur_user_plan = int.Parse(pga.UserPlan);
              cur_user_plan += ExtraCount;
             


              ServoPricing.EnforceServoEditionUserPlan(ref SE, ref cur_user_plan);

              return InternalLicenseServoCluster(PartnerId, ClusterId, cur_user_plan, SE);
          }

          catch (Exception ex)
          {
              ret.Reason = ex.Message;
          }

          return ret;
      }
      /// <summary>
      /// Appends the endpoint name to a fixed service base address.
      /// </summary>
      static public string GetPartnerRequestUrl(string EndPoint)
      {			
          return "https://localhost/namespace/n.svc/"+EndPoint;
      }

      /// <summary>
      /// Posts a licensing request with encrypted partner id, cluster id, seat count and edition
      /// name to the "licenseservocluster" endpoint, returning null if no Result comes back.
      /// </summary>
      public static Result InternalLicenseServoCluster(string PartnerId, string ClusterId, int LicenseCount, ServoEditions SE)
      {
          Result ret = null;
          string url = GetPartnerRequestUrl("licenseservocluster");
          string name = "LiceneServoCluster";
          using (MemoryStream ms = new MemoryStream())
          {
              using (XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding()))
              {

                  xw.WriteStartDocument();
                  xw.WriteStartElement(name, "http://tempuri.org/");

                  xw.WriteElementString("PartnerId", AccessTicket.Encrypt(PartnerId, 1));
                  xw.WriteElementString("ClusterId", ClusterId);

                  xw.WriteElementString("LicenseCount", "" + LicenseCount);
                  xw.WriteElementString("SE", SE.ToString());
                  xw.WriteEndElement();
                  xw.WriteEndDocument();
                  xw.Flush();
                  ms.Seek(0, SeekOrigin.Begin);


                  using (StreamReader sr = new StreamReader(ms))
                  {
                      string s = sr.ReadToEnd();
                      object ro = GladEntProfile.HttpPost(url, s,
                      (new Result()).GetType(), "Result");
                      ret = ro as Result;
                  }
                  xw.Close();
              }
          }

          return ret;
      }
      /// <summary>
      /// Same seat and edition adjustment as LicenseServoCluster, then passes the adjusted values
      /// with the billing and card fields to the checkout request.
      /// </summary>
      public static Result LicenseServoClusterCheckout(string PartnerId, string AcctId,
          ServoEditions SE,
          string NameOnCard, string Email, string Street, string State, string City, string Zip, string PhoneNo, string Country, string CardNo, string Cvv2, string ExpDate, int ExtraCount,string IPAddr)
      {
          Result ret = new Result();
          if (string.IsNullOrEmpty(AcctId))
          {
              ret.Reason = FAILED_REASON.INVALID_PARAMETER.ToString();
              return ret;
          }

          string ClusterId = AccessTicket.Encrypt(AcctId, 1);

          try
          {
              int cur_user_plan = 0;
              GladGCEAccount pga = GladGCEAccountMgr.GetGCEAccount(AcctId);
              if (pga == null)
              {
                  ret.Reason = FAILED_REASON.Cant_Find_Department.ToString();
                  return ret;
              }
              if (!string.IsNullOrEmpty(pga.UserPlan)) cur_user_plan = int.Parse(pga.UserPlan);
              cur_user_plan += ExtraCount;
              ServoPricing.EnforceServoEditionUserPlan(ref SE,ref cur_user_plan);
              return InternalLicenseServoClusterCheckout(PartnerId, ClusterId, cur_user_plan, SE, NameOnCard, Email, Street, State, City, Zip, PhoneNo, Country, CardNo, Cvv2, ExpDate,IPAddr);
          }

          catch (Exception ex)
          {
              ret.Reason= ex.Message;
          }

          return ret;
      }

      /// <summary>
      /// Writes the billing and card fields as child elements in parameter order; IPAddr is not
      /// placed in the XML but passed to HttpPost as an extra argument.
      /// </summary>
      public static Result InternalLicenseServoClusterCheckout(string PartnerId, string ClusterId, int LicenseCount, ServoEditions SE,
          string NameOnCard, string Email, string Street, string State, string City, string Zip, string PhoneNo, string Country, string CardNo, string Cvv2, string ExpDate
          , string IPAddr)
      {
          Result ret = null;
          string url = GetPartnerRequestUrl("servocheckout");
          string name = "LicenseServoClusterCheckout";
          using (MemoryStream ms = new MemoryStream())
          {
              using (XmlTextWriter xw = new XmlTextWriter(ms, new UTF8Encoding()))
              {

            xw.WriteStartDocument();
            xw.WriteStartElement(name, "http://tempuri.org/");
	   
            xw.WriteElementString("PartnerId", AccessTicket.Encrypt(PartnerId,1));
            xw.WriteElementString("ClusterId", ClusterId);
            
            xw.WriteElementString("LicenseCount", "" + LicenseCount);
            xw.WriteElementString("SE", SE.ToString());
            xw.WriteElementString("NameOnCard", NameOnCard);
            xw.WriteElementString("Email", Email);
            xw.WriteElementString("Street", Street);
            xw.WriteElementString("State", State);
            xw.WriteElementString("City", City);
            xw.WriteElementString("Zip", Zip);
            xw.WriteElementString("PhoneNo", PhoneNo);
            xw.WriteElementString("Country", Country);
            xw.WriteElementString("CardNo", CardNo);
            xw.WriteElementString("Cvv2", Cvv2);
            xw.WriteElementString("ExpDate", ExpDate);
            xw.WriteEndElement();
            xw.WriteEndDocument();
            xw.Flush();
            ms.Seek(0, SeekOrigin.Begin);

            
            using (StreamReader sr = new StreamReader(ms))
            {
                string s = sr.ReadToEnd();
                object ro = GladEntProfile.HttpPost(url, s,
                (new Result()).GetType(), "Result", IPAddr);
                ret = ro as Result;
            }
            xw.Close();
              }
          }

          return ret;
      }
      /// <summary>
      /// Adds LicenseCountDelta, which may be negative, to the account's "LicenseLine" count and
      /// writes it back as text. A missing or non-numeric value counts as 0: "12" with delta 3
      /// stores "15", and "abc" with delta 3 stores "3". Listeners are notified both before reading
      /// and after writing.
      /// </summary>
      public static void IncreaseMyLannoLixAccountLicenseCount(Guid MyLannoLixAccountId, int LicenseCountDelta)
      {
          GladCloudDomain.OnTeamConfigureChanged(MyLannoLixAccountId);

          int licrcount = 0;
          string s = ClusterSettings.GetSingleUserSetting(MyLannoLixAccountId, "LicenseLine", "acct_info");
          try
          {
              if (!string.IsNullOrEmpty(s))
              {
                  int i = int.Parse(s);
                  licrcount = i;
              }
          }
          catch (Exception) { }


          licrcount += LicenseCountDelta;

          ClusterSettings.AddOrUpdateUserSetting(MyLannoLixAccountId, "LicenseLine", "" + licrcount, "acct_info");
          GladCloudDomain.OnTeamConfigureChanged(MyLannoLixAccountId);
      }
  }


  /// <summary>
  /// Seat limits and per-user prices read from configuration on every access; a missing or
  /// unparsable setting falls back to the built-in default.
  /// </summary>
  public class ServoPricing
  {
      public static int MinLannoLixUserPlan
      {
          get
          {
              try
              {
                  string s = SecureWebConfigSettings.GetSetting("MinLannoLixUserPlan");
                  if (!string.IsNullOrEmpty(s)) return int.Parse(s);
              }
              catch (Exception) { }

              return 10;
          }
      }
      public static int MaxOfficeEditionUserPlan
      {
          get
          {
              try
              {
                  string s = SecureWebConfigSettings.GetSetting("MaxOfficeEditionUserPlan");
                  if (!string.IsNullOrEmpty(s)) return int.Parse(s);
              }
              catch (Exception) { }

              return 25;
          }
      }
      public static int MaxBusinessEditionUserPlan
      {
          get
          {
              try
              {
                  string s = SecureWebConfigSettings.GetSetting("MaxBusinessEditionUserPlan");
                  if (!string.IsNullOrEmpty(s)) return int.Parse(s);
              }
              catch (Exception) { }

              return 100;
          }
      }

      public static double OfficeEditionPrice
      {
          get
          {
              try
              {
                  string s = SecureWebConfigSettings.GetSetting("OfficeEditionPrice");
                  // double.Parse follows the current culture, so text that does not parse under it
                  // falls back to the default price.
                  if (!string.IsNullOrEmpty(s)) return double.Parse(s);
              }
              catch (Exception) { }

              return 11;
          }
      }
      public static double BusinessEditionPrice
      {
          get
          {
              try
              {
                  string s = SecureWebConfigSettings.GetSetting("BusinessEditionPrice");
                  if (!string.IsNullOrEmpty(s)) return double.Parse(s);
              }
              catch (Exception) { }

              return 15;
          }
      }
      public static double EntEditionPrice
      {
          get
          {
              try
              {
                  string s = SecureWebConfigSettings.GetSetting("EntEditionPrice");
                  if (!string.IsNullOrEmpty(s)) return double.Parse(s);
              }
              catch (Exception) { }

              return 22;
          }
      }
      /// <summary>
      /// Raises UserCount to the minimum first, then only ever moves the edition up: office above
      /// the business maximum becomes enterprise, above the office maximum becomes business;
      /// business above its maximum becomes enterprise. Enterprise is left unchanged, and counts
      /// are never capped from above. Example: business with 150 seats becomes enterprise;
      /// enterprise with 5 seats becomes 10 seats and stays enterprise.
      /// </summary>
      public static void EnforceServoEditionUserPlan(ref ServoEditions SE, ref int UserCount)
      {
          if (UserCount < MinLannoLixUserPlan) UserCount = MinLannoLixUserPlan;
          switch (SE)
          {
              case ServoEditions.office:
                  if (UserCount > MaxBusinessEditionUserPlan) SE = ServoEditions.enterprise;
                  else if (UserCount > MaxOfficeEditionUserPlan) SE = ServoEditions.business;
                  break;

              case ServoEditions.business:
                  if (UserCount > MaxBusinessEditionUserPlan) SE = ServoEditions.enterprise;
                  break;

              case ServoEditions.enterprise:
                  break;
          }
      }
      /// <summary>
      /// Built from live configuration, so the text follows the same limits and price
      /// EnforceServoEditionUserPlan uses; the price prints with two decimals, so 11 shows as
      /// 11.00.
      /// </summary>
      public static string OfficeEditionDescString
      {
          get
          {
              return string.Format("Office Edition ({0}-{1} Users, US${2:0.00}/User/Month)",
                  MinLannoLixUserPlan,
                  MaxOfficeEditionUserPlan,
                  OfficeEditionPrice);
          }
      }
      /// <summary>
      /// The printed range runs from the office maximum to the business maximum, 25-100 with
      /// defaults.
      /// </summary>
      public static string BusinessEditionDescString
      {

          get
          {
              return string.Format("Business Edition ({0}-{1} Users, US${2:0.00}/User/Month)",
                  MaxOfficeEditionUserPlan,
                  MaxBusinessEditionUserPlan,
                  BusinessEditionPrice);
          }
      }
      /// <summary>
      /// Enterprise has no upper bound, so only the business maximum is shown as its lower
      /// threshold.
      /// </summary>
      public static string EntEditionDescString
      {
          get
          {
              return string.Format("Enterprise Edition (> {0} Users, US${1:0.00}/User/Month)",
                  MaxBusinessEditionUserPlan,
                  EntEditionPrice);
          }
      }
  }
}
