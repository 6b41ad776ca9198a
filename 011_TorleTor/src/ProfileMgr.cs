/*
 * Runs a background monitor that, once a day during a configured local hour, scans reseller
 * partners and team accounts. It checks their billing and licenses, moves accounts through
 * notification and deletion stages, and mails summary reports. The constructor starts a thread on
 * MonitorFunc, which reloads settings, waits for StartHour, then calls ScanPartners and then
 * ScanGCloud. Progress that must outlast one pass is kept in ClusterSettings under acct_info keys
 * such as account_status, LastScanTime, ScanStatus, StatusStartTime, cw_account and the
 * adjust-time key. Report counters and StringBuilders are instance fields: ScanPartners resets
 * them at the start and mails them at the end. Most steps catch and drop exceptions, so one bad
 * record does not end the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Collections.Concurrent;
using user;

using System.Web;
using System.Threading;

using System.IO;
using System.Web.Security;

using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace TorleTor
{
    /// <summary>
    /// The fields below are read and written without locking by the thread the constructor starts.
    /// MonitorFunc is also public, so a second caller would share the same counters and builders.
    /// </summary>
    public class ProfileMgr
    {
        #region Pricing Adjustment
        
        /// <summary>
        /// Sum of the rounded increments found by ScanPartnerForMinCharge, including partners
        /// already marked as adjusted. ScanPartners resets it to zero.
        /// </summary>
        private double TotalPricingChange = 0;
        /// <summary>
        /// Number of partners whose minimum-plan charge exceeds their current recurring amount in
        /// ScanPartnerForMinCharge.
        /// </summary>
        private int mTotalPricingChangeCount = 0;
        /// <summary>
        /// One line per partner from ScanPartnerForMinCharge. Lines are tagged [Adjusted] when the
        /// adjust-time setting already exists, and otherwise carry the proposed increase.
        /// </summary>
        private StringBuilder MinPriceScanResult = new StringBuilder();

        //pricing adjust
        private StringBuilder UnderPricingScanResult = new StringBuilder();
        /// <summary>
        /// Counts partners without a GroupId whose needed increase is above the percent cap. Those
        /// partners are only reported and never adjusted. ScanPartners does not reset it, unlike
        /// mUnderChargeAmount.
        /// </summary>
        private int mUnderChargeCount = 0;
        /// <summary>
        /// Sum of the uncapped increases for the partners counted in mUnderChargeCount.
        /// </summary>
        private double mUnderChargeAmount = 0;

        /// <summary>
        /// AdjustPartnerPrice adds to this before calling the payment service, so failed increases
        /// are included in the total.
        /// </summary>
        private double mAdjustChargeAmount = 0;

        /// <summary>
        /// Incremented in ScanPartnerForMinCharge once recurring payment data has been read for a
        /// partner.
        /// </summary>
        private int mTotalPayingPartnerCount = 0;

        //autoadjust
        private bool mAdjustPricing = false;
        /// <summary>
        /// Result lines from AdjustPartnerPrice. A line starts with the error text returned by the
        /// payment service, or with [done] on success.
        /// </summary>
        private StringBuilder AdjustPricingScanResult = new StringBuilder();
        /// <summary>
        /// Counts increase attempts made in AdjustPartnerPrice on the partner's payment day,
        /// whether or not they succeed.
        /// </summary>
        private int mAdjustCount = 0;

        /// <summary>
        /// Key of the per-partner acct_info setting that holds the UTC time of the last automatic
        /// price increase. While it has a value, RecordLicenseUsage and ScanPartnerForMinCharge no
        /// longer raise that partner's price.
        /// </summary>
        private string AdjustTimeName = "LastPricingAdjustTime";

        /// <summary>
        /// Collects the [OverCharge], [adjust] and [UnderCharge] lines written by
        /// RecordLicenseUsage. It becomes the body of the "License charge scan" report.
        /// </summary>
        private StringBuilder LiceseRecordScanResult = new StringBuilder();
        /// <summary>
        /// Partners whose current charge is above the expected charge computed in
        /// RecordLicenseUsage.
        /// </summary>
        private int mOverCharge2019Count = 0;
        /// <summary>
        /// Partners whose expected charge is above their current charge in RecordLicenseUsage.
        /// </summary>
        private int mUnderChange2019Count = 0;
        /// <summary>
        /// Running sum of expected charge minus current charge over the partners counted in
        /// mUnderChange2019Count.
        /// </summary>
        private double mUnderChargeAmiunt = 0;
        /// <summary>
        /// Counts partners not yet adjusted that reach the adjust decision in RecordLicenseUsage,
        /// whether they go to the manual list or to AdjustPartnerPrice2022.
        /// </summary>
        private int mAdjust2019 = 0;
        /// <summary>
        /// Sum of the increases passed to AdjustPartnerPrice2022. It is added after the call,
        /// whatever the call returns.
        /// </summary>
        private double mAdjust2019ChargeAmount = 0;
        /// <summary>
        /// Lines for partners whose increase is too large for automatic adjustment and must be
        /// handled by hand.
        /// </summary>
        private StringBuilder ManualAdjustResult = new StringBuilder();
        /// <summary>
        /// Sum of the increases routed to the manual list.
        /// </summary>
        private double mManualAdjustAmount =0;
        /// <summary>
        /// Number of partners routed to the manual list.
        /// </summary>
        private int mManualAdjustAccount = 0;
        /// <summary>
        /// Counts only the increases that AdjustPartnerPrice2022 applied without an error string.
        /// </summary>
        private int mDailyAdjustCount = 0;
        /// <summary>
        /// Sum of the successfully applied increases from AdjustPartnerPrice2022.
        /// </summary>
        private double mDailyAdjustAmount = 0;
        /// <summary>
        /// [failed] and [done] lines from AdjustPartnerPrice2022. It becomes the body of the "Daily
        /// Adjust" report.
        /// </summary>
        private StringBuilder DailyAdjustResult = new StringBuilder();

        #endregion


        #region Backup Scan

        /// <summary>
        /// Partners whose company id has $BackupEnabled set to true.
        /// </summary>
        private long TotalBackupEnabledPartner = 0;
        /// <summary>
        /// Clusters (partner accounts) whose account id has $BackupEnabled set to true.
        /// </summary>
        private long TotalBackupEnableCluster = 0;
        /// <summary>
        /// Sum of the parsed UserPlan values over the counted clusters.
        /// </summary>
        private long TotalBackupEnableLicense = 0;
        /// <summary>
        /// Each counted license adds 0.6, so 10 licenses add 6.
        /// </summary>
        private double TotalExpectBackupEnableCharge = 0;

        /// <summary>
        /// Tab-separated detail rows for the backup report. It is null outside the window between
        /// InitBackupScan and SummaryAndReportBackupScan.
        /// </summary>
        private StringBuilder BackupDetailSB = null;

        /// <summary>
        /// Reference time for the day counts in the detail rows and for the report header.
        /// </summary>
        private DateTime BackupScanTime;

        /// <summary>
        /// Maps user guid to its $BackupEnabled record, holding only the records whose value is
        /// "true". When null, ScanClusterBackup does nothing and the summary sends "No settings".
        /// </summary>
        private Dictionary<Guid, NamedValueWithOwner> BackupSettings = null;

        /// <summary>
        /// Clears the backup totals and loads the enabled settings. ScanPartners calls it once
        /// before its partner loop; SummaryAndReportBackupScan tears the state down after the loop.
        /// </summary>
        private void InitBackupScan()
        {
            TotalBackupEnabledPartner = 0;
            TotalBackupEnableCluster = 0;
            TotalBackupEnableLicense = 0;
            TotalExpectBackupEnableCharge = 0;

            // Stamped before the lookup, so the day counts measure from the start of the scan.
            BackupScanTime = DateTime.Now;
            // Created before the early return, so the detail builder exists even when no settings
            // are found.
            BackupDetailSB = new StringBuilder();
            // Reads every value stored under the $BackupEnabled tag in the acct_info group, one
            // per owner.
            List<NamedValueWithOwner> namedValues = NamedValueTable.GetAllValuesForTagName("$BackupEnabled", "acct_info");
            // With no records the method returns before creating the dictionary, and the rest of
            // the backup scan is skipped.
            if (namedValues==null || namedValues.Count ==0)
                return;

            BackupSettings = new Dictionary<Guid, NamedValueWithOwner>();

            foreach (NamedValueWithOwner nv in namedValues)
            {
                try
                {
                    // The comparison ignores case. Add throws on a second record for the same
                    // guid; the catch drops it, so the first record wins.
                    if (string.Compare(nv.Value, "true", true) == 0)
                        BackupSettings.Add(nv.UserGuid, nv);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Adds one partner's backup figures to the running totals. ScanPartner calls it with that
        /// partner's accounts.
        /// </summary>
        private void ScanClusterBackup(GladReseller gr, List<GladGCEAccount> Accounts)
        {
            if (BackupSettings == null)
                return;

            try
            {
                // The partner counts once when its own company id has the setting, separately from
                // any of its clusters.
                if (BackupSettings.ContainsKey(gr.CompanyId))
                {
                    TotalBackupEnabledPartner++;
                }
            }
            catch (Exception)
            {
            }

            // Each account is looked up by its AccountId turned into a Guid. A malformed id throws
            // inside the per-account try and that account is skipped.
            foreach (GladGCEAccount acct in Accounts)
            {
                try
                {
                    if (BackupSettings.ContainsKey(new Guid(acct.AccountId)))
                    {
                        NamedValueWithOwner nvwo = BackupSettings[new Guid(acct.AccountId)];

                        // The plan is parsed before any counter changes, so a plan that does not
                        // parse leaves the account out of every total.
                        long UserPlan = long.Parse(acct.UserPlan);
                        TotalBackupEnableCluster++;
                        TotalBackupEnableLicense += UserPlan;
                        TotalExpectBackupEnableCharge += UserPlan * (0.6);

                        // Days between the scan start and the setting's last access time. For
                        // example, 2.5 means the setting was last touched two and a half days
                        // before the scan.
                        TimeSpan ts = BackupScanTime - nvwo.LastAccessTime;

                        // Columns: partner email, cluster admin email, cluster name, licenses,
                        // licenses times 0.6, days since last access.
                        BackupDetailSB.AppendLine(gr.Email + "\t\t" + acct.AdminEmail + "\t\t" + acct.ClusterName + "\t\t" + UserPlan + "\t\t" + (UserPlan * 0.6) + "\t\t" + ts.TotalDays);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Mails the backup summary to m_SelfReportEmail, then clears all backup state.
        /// InitBackupScan must run again before the next use.
        /// </summary>
        private void SummaryAndReportBackupScan()
        {
            // A null dictionary means no enabled settings were found, or InitBackupScan did not
            // run. Only a short notice is sent.
            if (BackupSettings == null)
            {
                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Parterner Backup Scan:" + DateTime.Now.ToLocalTime().ToString(), "No settings", false);
                return;//not turned on
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Scan time:" + BackupScanTime.ToLocalTime().ToString() + "\n");
            sb.AppendLine("Total Enabled Partners:" + TotalBackupEnabledPartner);
            sb.AppendLine("Total Enabled Clusters:" + TotalBackupEnableCluster);
            sb.AppendLine("Total Enabled Licenses:" + TotalBackupEnableLicense);
            sb.AppendLine("Total Expected Licenses Cost:" + TotalExpectBackupEnableCharge + "\n\n");

            // Appended after the totals, so the body lists the totals first and then one row per
            // cluster.
            sb.AppendLine(BackupDetailSB.ToString());

            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Parterner Backup Scan:" + DateTime.Now.ToLocalTime().ToString(), sb.ToString(), false);

            //reset backup variable
            TotalBackupEnabledPartner = 0;
            TotalBackupEnableCluster = 0;
            TotalBackupEnableLicense = 0;
            TotalExpectBackupEnableCharge = 0;

            // Everything is cleared after sending, so a later call without a new InitBackupScan
            // goes down the "No settings" path.
            BackupScanTime = DateTime.Now;
            BackupDetailSB = null;

            BackupSettings = null;

        }
        #endregion 

       

        /// <summary>
        /// Hosted-tenant final deletions done in the current ScanPartners pass.
        /// StartPurgeHostedTenant stops deleting once it reaches mMaxDeleteCount.
        /// </summary>
        private int mTotalDeleteCount = 0;
        /// <summary>
        /// Upper bound on final deletions per pass. ScanPartners sets it to 10, or to the
        /// MaxDeleteCount app setting when that is given.
        /// </summary>
        private int mMaxDeleteCount = 10;
        /// <summary>
        /// Runs the daily partner pass. It resets the report state, loads the settings, walks every
        /// partner and dispatches each one to a sub-scan, licenses expired hosted tenants, and
        /// finally sends seven report emails to m_SelfReportEmail. The backup summary goes first,
        /// then the rest.
        /// </summary>
        private void ScanPartners()
        {

            int ExpiredCount = 0;
            // Always true here, so every expired tenant goes through LicenseExpiredTenant.
            bool DoRealUpdate = true;
            double ExpiredBalance = 0;
            // Receives each tenant's new charge from LicenseExpiredTenant, which sets it to 0
            // first. Tenants that are skipped or fail therefore add nothing to ExpiredBalance.
            double m = 0;
            StringBuilder HTExpired = new StringBuilder();

            // Partners with an address in the hard-coded vendor domain are collected here and get
            // no further processing.
            StringBuilder gs4soem = new StringBuilder();
            StringBuilder ConnectwisePartners = new StringBuilder();


            int TotalMonitorEmail = 0;
            int totalconcount = 0;
            int totalclic = 0;
            int totalchostedlic = 0;
            // Each reset below returns a report field to empty before the loop, so the emails at
            // the end reflect only this pass.
            mUnderChargeAmount = 0;
            TotalPricingChange = 0;
            MinPriceScanResult = new StringBuilder();
            mTotalPricingChangeCount = 0;
            UnderPricingScanResult = new StringBuilder();
            mTotalPayingPartnerCount = 0;
            AdjustPricingScanResult = new StringBuilder();
            mAdjustChargeAmount = 0;
            mAdjustCount = 0;
            LiceseRecordScanResult = new StringBuilder();
            ManualAdjustResult = new StringBuilder();
            mOverCharge2019Count = 0;
            mUnderChange2019Count = 0;
            mUnderChargeAmiunt = 0;
            mAdjust2019 = 0;
            mAdjust2019ChargeAmount = 0;
            mManualAdjustAmount = 0;
            mManualAdjustAccount = 0;
            mDailyAdjustCount = 0;
            mDailyAdjustAmount = 0;
            DailyAdjustResult = new StringBuilder();

            Trace.WriteLine("[GLPS][PARTNER]Profile manage service started to scan partners");
            // When no partners are found the method returns before backup init, and no reports of
            // any kind are sent.
            List<GladReseller> gladResellers = GladResellerMgr.GetAllPartners();
            if (gladResellers == null || gladResellers.Count == 0)
                return;

            #region Max Delete
            // The delete budget starts from zero on each pass, so the cap applies per day and not
            // over the service's lifetime.
            mTotalDeleteCount = 0;
            mMaxDeleteCount = 10;
            // A value that is not a number makes int.Parse throw out of this method. The catch in
            // MonitorFunc then skips the whole partner pass.
            string MaxDeleteCount = ConfigurationManager.AppSettings["MaxDeleteCount"];
            if (!string.IsNullOrEmpty(MaxDeleteCount))
                mMaxDeleteCount = int.Parse(MaxDeleteCount);
            #endregion

            #region Auto Adjusting
            // The flag is only ever set to true here and in its initializer. Once the setting has
            // been seen as true, it stays on for this instance even if the setting is later
            // removed.
            string AutoAdjust = ConfigurationManager.AppSettings["AdjustPricing"];
            if (!string.IsNullOrEmpty(AutoAdjust) && string.Compare(AutoAdjust, "true", true) == 0)
                mAdjustPricing = true;
            #endregion

            #region Backup
            InitBackupScan();
            #endregion 

            // Partners whose ResellerDomain equals this fixed GUID are routed to
            // ScanConnectWiseCustomer instead of the normal scan.
            Guid CWPartnerGuid = new Guid("b648df1f-71c2-4361-badb-87d9626f4add");

            foreach (GladReseller gr in gladResellers)
            {

                // A fresh list for each partner. VerifyHostedLicense, called from ScanPartner,
                // fills it with hosted tenants whose trial has run out.
                List<GladTeam> Expired = new List<GladTeam>();

                try
                {

                    // Vendor-domain partners are only listed and counted. The continue skips every
                    // scan for them.
                    if (gr.EmailLowerCase.EndsWith("@vendor.example"))
                    {
                        gs4soem.AppendLine(gr.CompanyId + ", " + gr.CompanyName + ", " + gr.ContactName + ", " + gr.Email + ", " + gr.PaypalProfileId);
                        TotalMonitorEmail++;
                        continue;
                    }
                    
                    // Any partner under a non-empty reseller domain leaves the normal scan. Only
                    // the one matching CWPartnerGuid gets its own scan; the others are ignored.
                    if (!gr.ResellerDomain.Equals(Guid.Empty))
                    {
                        if (gr.ResellerDomain.Equals(CWPartnerGuid))
                        {
                            ScanConnectWiseCustomer(gr, ConnectwisePartners, ref totalconcount, ref totalclic, ref totalchostedlic);
                        }
                        continue;
                    }

                    //Scan partners -- hosted hosted tenants
                    ScanPartner(gr, Expired);

                    // Each expired tenant first gets a license purchase attempt. Only then is it
                    // filtered for the report list.
                    foreach (GladTeam gt in Expired)
                    {
                        if (DoRealUpdate)
                        {
                            // Buys licenses for the tenant on the partner's payment profile. If
                            // the purchase fails, the tenant goes into StartPurgeHostedTenant.
                            LicenseExpiredTenant(gr, gt, ref m);
                            ExpiredBalance += m;
                        }


                        // Tenants without an email are licensed above but do not appear in the
                        // report.
                        if (string.IsNullOrEmpty(gt.Email))
                        {
                        }
                        else
                        {
                            
                            // Vendor-domain tenants and tenants of vendor-domain partners are left
                            // out of the report. LicenseExpiredTenant also returns early for both,
                            // so nothing is charged for them.
                            if (gt.Email.ToLower().EndsWith("@vendor.example"))
                            {
                                continue;
                            }

                            if (gr.Email.ToLower().Contains("@vendor.example"))
                            {
                                continue;
                            }
                            
                            // Report row: company, contact, partner email, tenant organization,
                            // tenant email, payment profile id.
                            HTExpired.AppendLine(gr.CompanyName + ", " + gr.ContactName + ", " + gr.Email + ", " + gt.Orgnization + ", " + gt.Email + "," + gr.PaypalProfileId);
                            ExpiredCount++;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

 
            // Sent first, and it also clears the backup state that ScanPartner filled in during
            // the loop.
            SummaryAndReportBackupScan();
           
            // Subject carries the expired count and the total new charge. The body lists one
            // tenant per line.
            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Expired Hosted Tenants:" + ExpiredCount + ", new charge:" + ExpiredBalance, HTExpired.ToString(), false);

            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Tallanor Partner Accounts" + TotalMonitorEmail, gs4soem.ToString(), false);

            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Connct Wise Partner Accounts" + totalconcount+", Self:"+totalclic+", Hosted:"+totalchostedlic, ConnectwisePartners.ToString(), false);

            // The subject packs, in order: over-charged count, under-charged count, under-charge
            // amount, adjust count and adjust amount from RecordLicenseUsage.
            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "License charge scan:" + mOverCharge2019Count + "," + mUnderChange2019Count + "," + mUnderChargeAmiunt + ", adjust accout:" + mAdjust2019 + "," + mAdjust2019ChargeAmount, LiceseRecordScanResult.ToString(), false);
            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Account Need Manual Adjust:" + mManualAdjustAccount + ", " + mManualAdjustAmount, ManualAdjustResult.ToString(), false);
            // Sent every pass, even when no adjustments happened, with the local short date in the
            // subject.
            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, string.Format("Daily Adjust {0}, Count:{1}, Amount:{2}", DateTime.Now.ToShortDateString(), mDailyAdjustCount, mDailyAdjustAmount), DailyAdjustResult.ToString(), false);

        }

        /// <summary>
        /// Handles a partner under the matched reseller domain. It lists and counts its licenses,
        /// then runs a 15-day countdown kept in the cw_account setting. The partner is warned from
        /// day 10 and marked disabled on day 15.
        /// </summary>
        private void ScanConnectWiseCustomer(GladReseller gr, StringBuilder ConnectwisePartners, ref int totalconcount, ref int totalclic, ref int totalchostedlic)
        {

            string account_status = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "account_status", "acct_info");

            // Disabled partners are neither listed nor counted. This is also how the countdown
            // ends on later passes.
            if (!string.IsNullOrEmpty(account_status) && string.Compare(account_status, "disabled", true) == 0)
            {
                Trace.WriteLine("[GLPS][ScanConnectWiseCustomer][disabled]" + gr.Email + "," + gr.CompanyId);
                return;
            }

            ConnectwisePartners.AppendLine(gr.CompanyId + ", " + gr.ResellerDomain + ", " + gr.CompanyName + ", " + gr.ContactName + ", " + gr.Email + ", " + gr.ResellerRole);
            totalconcount++;
            // Self-hosted licenses come from the partner record. Hosted licenses come from the
            // HostedUserLicenseLine setting below.
            totalclic += gr.GCEUserLine;

            try
            {
                 int HostedUserLicenseLine = 0;
                 string sHostedUserLicenseLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedUserLicenseLine", "acct_info");
                  if (!string.IsNullOrEmpty(sHostedUserLicenseLine))
                  {
                      // A value that does not parse leaves HostedUserLicenseLine at 0, so it adds
                      // nothing.
                      int.TryParse(sHostedUserLicenseLine, out HostedUserLicenseLine);
                      totalchostedlic += HostedUserLicenseLine;
                  }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("[GLPS][ScanPartnerForMinCharge]VerifyHostedLicense, user quota:" + gr.Email + "," + gr.CompanyId + ", excep:" + exc.Message);
            }
            
            DateTime dtnow = DateTime.Now;
            // Holds the UTC time the partner was first seen by this scan, written in the "u"
            // format.
            string cw_account = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "cw_account", "acct_info");
            // On first sight the start time is recorded and a notice with 15 days left is sent.
            // Later checks wait for the next pass.
            if (string.IsNullOrEmpty(cw_account))
            {
                ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "cw_account", dtnow.ToUniversalTime().ToString("u"), "acct_info");
                SendCWMigrationEmail(gr, 15);
                return;
            }

            try
            {
                DateTime dt = DateTime.Parse(cw_account);
                // From here on dtnow holds the recorded start time, not the current time.
                dtnow = dt;
            }
            catch (Exception )
            {
                // An unreadable value is replaced with the current time, which restarts the 15-day
                // countdown without sending an email.
                ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "cw_account", dtnow.ToUniversalTime().ToString("u"), "acct_info");
                return;
            }

            TimeSpan ts = DateTime.Now - dtnow;
            if (ts.TotalDays >= 15)
            {
                ConnectwisePartners.AppendLine("[disabled]"+ gr.CompanyId + ", " + gr.ResellerDomain + ", " + gr.CompanyName + ", " + gr.ContactName + ", " + gr.Email + ", " + gr.ResellerRole);
                ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "account_status", "disabled", "acct_info");
                return;
            }

            // Warnings go out daily from day 10 to day 14. Days left is 15 minus the whole days
            // elapsed, so 12.7 days gives 3.
            if (ts.TotalDays >= 10)
                SendCWMigrationEmail(gr, 15 - (int)ts.TotalDays);
        }

        /// <summary>
        /// Sends the cwnotify template with {Name}, {Email} and {Days} filled in. It goes to the
        /// partner's NotifyEmail (or account email) and to the partner monitor address.
        /// </summary>
        private void SendCWMigrationEmail(GladReseller gr, int LeftDays)
        {
            // A NotifyEmail setting takes priority over the partner's account email.
            string NotifyEmail = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "NotifyEmail", "acct_info");
            if (string.IsNullOrEmpty(NotifyEmail))
                NotifyEmail = gr.Email;

            string email = null;
            Trace.WriteLine("[GLPS][CW]SendCWMigrationEmail:" + gr.ContactName + "," + NotifyEmail);
            try
            {
                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                // The template file name has no extension and is resolved under the TeamplatePath
                // app setting.
                string plantemp = Path.Combine(tempfilepath, "cwnotify");
                    using (StreamReader sr = new StreamReader(plantemp))
                    {
                        email = sr.ReadToEnd();
                    }
                        email = email.Replace("{Name}", gr.ContactName);
                    email = email.Replace("{Email}", NotifyEmail);
                    email = email.Replace("{Days}", LeftDays + "");

                    // Recipients are joined with ";" into one address string for
                    // SendCustomerEmail.
                    EmailUtils.SendCustomerEmail(Guid.Empty, NotifyEmail + ";" + "partnermonitor@vendor.example", "CentreStack Connectwise Account Migration Notification: " + NotifyEmail, email, false);


            }
            catch (Exception e)
            {
                // A missing template or a send failure is only traced. The countdown carries on
                // regardless.
                Trace.WriteLine("[GLPS][PARTNER]SendPartnerNotifEmail:" + gr.ContactName + "," + NotifyEmail + "," + e.Message);
            }
        }

        /// <summary>
        /// Scans one directly managed partner. It honours skip and disabled, records license usage,
        /// checks cluster and hosted license counts, then drives payment-failure handling from the
        /// payment profile status. The sequence is cancelledpayment → payfailed with daily
        /// reminders for 5 days → disabled.
        /// </summary>
        private void ScanPartner(GladReseller gr, List<GladTeam> Expired)
        {
            string account_status = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "account_status", "acct_info");

            Trace.WriteLine("[GLPS][PARTNER]scan partner:" + gr.Email + "," + account_status + "," + gr.CompanyId);

            // A null status means the partner has no special state and is scanned in full.
            if (account_status != null)
            {
                if (string.Compare(account_status, "skip", true) == 0)
                {
                    Trace.WriteLine("[GLPS][PARTNER]scan partner, skipped,skip:" + gr.Email);
                    return;
                }

                if (string.Compare(account_status, "disabled", true) == 0)
                {
                    Trace.WriteLine("[GLPS][PARTNER]scan partner, skipped, disabled:" + gr.Email);
                    return;
                }
            }

            // Partners without a payment profile cannot be charged. Their failing hosted tenants
            // go straight to StartPurgeHostedTenant instead of being offered a license purchase.
            if (string.IsNullOrEmpty(gr.PaypalProfileId))
            {
                Trace.WriteLine("[GLPS][PARTNER]scan partner, skipped, no profile id:" + gr.Email);
                VerifyHostedLicenseNoPaymentProfile(gr);
                return;
            }

            // Profiles starting with "RT" skip every check below, including the hosted tenant
            // scan.
            if (gr.PaypalProfileId.StartsWith("RT"))
                return;

            // Runs before the status checks, so usage is recorded and prices adjusted even for
            // partners whose payment later shows as failed.
            RecordLicenseUsage(gr);

            try
            {
                //scan new cluster to see if team account and license line is legit
                List<GladGCEAccount> Accounts = GladGCEAccountMgr.GetAllPartnerGCEAccounts(gr.CompanyId.ToString());
                if (Accounts != null)
                {
                    // Backup figures are gathered here, but only for partners that reach this
                    // point.
                    ScanClusterBackup(gr, Accounts);

                    // A negative result means active clusters use more licenses than LicenseLine
                    // allows. One report email is sent per pass for each such partner.
                    int UnassignedLic = GetUnassignedLic(gr.CompanyId, Accounts);
                    if (UnassignedLic < 0)
                    {
                        EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Partner account license count issue:" + gr.Email, gr.PaypalProfileId + "," + UnassignedLic, false);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Adds expired-trial tenants to Expired for ScanPartners to license. Disabled tenants
            // are sent to StartPurgeHostedTenant.
            VerifyHostedLicense(gr, Expired);

            TeamStatus status = GladPayProfileMgr.GetProfileStatus(gr.PaypalProfileId);

            // Any status other than these two counts as healthy. Deleting account_status ends a
            // payfailed or disabled state once the profile recovers.
            if (status != TeamStatus.activetrial && status != TeamStatus.cancelledpayment)
            {
                Trace.WriteLine("[GLPS][PARTNER]scan partner, back to normal:" + gr.Email + "," + gr.PaypalProfileId);
                ClusterSettings.DeleteUserSetting(gr.CompanyId, "account_status", "acct_info");
                return;
            }
            
            string LastScanTime = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "LastScanTime", "acct_info");
            // The 5-day rule below applies only when a state is already recorded. A first failure
            // always goes on to stamp LastScanTime.
            if (LastScanTime != null && !string.IsNullOrEmpty(account_status))
            {
                try
                {
                    DateTime dtlast = DateTime.Parse(LastScanTime);
                    // Within 5 days of the last stamp, LastScanTime is not touched. The partner
                    // only gets a reminder if it is in payfailed.
                    if ((DateTime.Now - dtlast).TotalDays < 5)
                    {
                        if (account_status != null)
                        {
                            if (string.Compare(account_status, "payfailed", true) == 0)
                            {
                                //re-send
                                int days = (int)(5 - (DateTime.Now - dtlast).TotalDays);
                                if (days == 0)
                                    days = 1;

                                string NotifyEmail = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "NotifyEmail", "acct_info");
                                if (string.IsNullOrEmpty(NotifyEmail))
                                    NotifyEmail = gr.Email;

                                SendPartnerNotifEmail(gr.ContactName, NotifyEmail, days, gr.PaypalProfileId);
                            }
                        }

                        // Returns here without a new stamp, so the 5 days keep counting from the
                        // original failure.
                        Trace.WriteLine("[GLPS][PARTNER]scan partner, skipped, scanned:" + gr.Email + "," + account_status);
                        return;
                    }
                }
                catch (Exception)
                {

                }
            }

            // Stamped in "u" form before the state changes below. It starts a new 5-day window.
            ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "LastScanTime", DateTime.Now.ToUniversalTime().ToString("u"), "acct_info");

            if (account_status != null)
            {
                // Still payfailed after 5 days: the partner becomes disabled, and the check at the
                // top of this method skips it from then on.
                if (string.Compare(account_status, "payfailed", true) == 0)
                {
                    Trace.WriteLine("[GLPS][PARTNER]scan partner, disabled:" + gr.Email);
                    ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "account_status", "disabled", "acct_info");
                    return;
                }
            }

            // First detection of a cancelled payment: the state becomes payfailed and the first
            // notice says 5 days.
            if (status == TeamStatus.cancelledpayment)
            {
                //Account is disabled. Payment has failed 3 times
                ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "account_status", "payfailed", "acct_info");

                string NotifyEmail = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "NotifyEmail", "acct_info");
                if (string.IsNullOrEmpty(NotifyEmail))
                    NotifyEmail = gr.Email;

                SendPartnerNotifEmail(gr.ContactName, NotifyEmail, 5, gr.PaypalProfileId);
            }
            else if (status == TeamStatus.activetrial)
            {
                //Account has been deactivated.
                Trace.WriteLine("[GLPS][PARTNER]scan partner, payment profile deactivated:" + gr.Email);
                // A deactivated profile is disabled at once, without an email.
                ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "account_status", "disabled", "acct_info");
            }
            
        }


        //Verify whether the billing is accurate
        private void RecordLicenseUsage(GladReseller gr)
        {
            // Called from ScanPartner for every charged partner. Each day it may record the
            // license lines into lic_record. When AdjustPricing is on, it compares the charge
            // expected from the partner's current usage with the recurring amount and either
            // reports or raises it. The guards repeat the ones in ScanPartner, so the method holds
            // even on its own.
            if (string.IsNullOrEmpty(gr.PaypalProfileId))
                return;

            if (gr.PaypalProfileId.StartsWith("RT"))
                return;

            if (gr.Email.ToLower().Contains("@vendor.example"))
                return;

            // Returns the recurring amount, period and next payment string for the profile, or
            // null when the lookup fails.
            RecurringParameter rp = GladPayProfileMgr.QueryRecurringPayDay(gr.PaypalProfileId);
            if (rp == null)
            {
                Trace.WriteLine("[GLPS][RecordLicenseUsage]" + gr.Email + ", failed to query license count");
                return;
            }

            try
            {
                //default day
                DateTime dtnow = DateTime.Now;
                // The two characters at offset 2 of NEXTPAYMENT are read as a day number. 31 is
                // treated as 30, so a snapshot is still taken in 30-day months.
                string Day = rp.NEXTPAYMENT.Substring(2, 2);
                int iday = int.Parse(Day);
                if (iday == 31) iday = 30;

                string HostedUserLicenseLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedUserLicenseLine", "acct_info");
                string HostedStorageLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedStorageLine", "acct_info");
                string LicenseLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "LicenseLine", "acct_info");

                // On that day of the month, a snapshot "users;storage;licenses" is stored under
                // the lic_record group, keyed by the current UTC time in "u" form.
                if (iday == dtnow.Day)
                {
                    //record this month value
                    ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, dtnow.ToUniversalTime().ToString("u"), HostedUserLicenseLine + ";" + HostedStorageLine + ";" + LicenseLine, "lic_record");
                }

                // Without AdjustPricing the method only records the snapshot and stops.
                if (!mAdjustPricing)
                    return;

                //There is no adjust time or the adjust time has passed
                string strAdjustTime = ClusterSettings.GetSingleUserSetting(gr.CompanyId, AdjustTimeName, "acct_info");

                // The expected charge is built from the partner's current license costs as
                // computed by GladReseller.
                double newlicensecost = gr.GetOrigLicCost();
                double newhostedlicensecost = gr.GetOrigHostedLicCost();

                // The current recurring amount. If it does not parse, the exception is caught at
                // the end and the partner is skipped.
                double CurrentCharge = double.Parse(rp.AMT);

                double Storgeplan = 0;
                if (gr.HostedStorageLine != 0)
                {
                    // Storage beyond 100 per hosted user costs 0.1 per unit. For example, a
                    // storage line of 1500 with 10 hosted users gives (1500 − 1000) × 0.1 = 50; a
                    // negative result becomes 0.
                    Storgeplan = (gr.HostedStorageLine - gr.HostedUserLine * 100) * 0.1;
                    if (Storgeplan < 0)
                        Storgeplan = 0;
                }
                
                // Support is a percentage of the license and storage cost plus a fixed base. For
                // example, a cost of 200 with 1.2 and a base of 10 gives 250.
                double CurrentLic = ( newlicensecost + newhostedlicensecost + Storgeplan) * gr.SupportCostPercent + gr.SupportCostBase;
                
                // Yearly profiles are compared with twelve times the monthly figure.
                if (string.Compare(rp.PAYPERIOD, "YEAR", true) == 0)
                    CurrentLic *= 12;


                // A charge equal to the expected amount takes neither branch and is left as it
                // is.
                if (CurrentLic < CurrentCharge)
                {
                    // Over-charged partners are only counted and reported. Their price is never
                    // lowered here.
                    mOverCharge2019Count++;
                    LiceseRecordScanResult.AppendLine("[OverCharge][" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine +"][Storge:"+ gr.HostedStorageLine+ "][Storge cost:" + Storgeplan + "][Current:" + CurrentCharge + "][OverCharge:" + (CurrentCharge-CurrentLic) + "]");
                }
                else if (CurrentLic > CurrentCharge)
                {
                    mUnderChange2019Count++;
                    mUnderChargeAmiunt += (CurrentLic - CurrentCharge);

                    // Only partners never adjusted before are changed. Those with an adjust time
                    // are listed as [UnderCharge] below.
                    if (string.IsNullOrEmpty(strAdjustTime))
                    {
                        gr.GroupId = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "GroupId", "acct_info");

                        // The cap is half of the current charge, or 0.3 for partners that belong
                        // to a group.
                        double precent = 0.5;

                        if (!string.IsNullOrEmpty(gr.GroupId))
                            precent = 0.3;

                        mAdjust2019++;

                        double incr = CurrentLic - CurrentCharge;
                        // Both conditions are needed for manual handling. For example, charge 300,
                        // cap 0.5, increase 250: 250 > 150 and 250 > 200, so it goes to the manual
                        // list. An increase of 180 fails the 200 test and is applied
                        // automatically.
                        if ( incr > CurrentCharge*precent && incr > 200)
                        {
                            mManualAdjustAmount += incr;
                            mManualAdjustAccount++;
                            ManualAdjustResult.AppendLine("[" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "][Storge:" + gr.HostedStorageLine + "][Storge cost:" + Storgeplan + "][Current:" + CurrentCharge + "][UnderCharge:" + (CurrentLic - CurrentCharge) + "][Adjuts:" + incr + "]");
                        }
                        else
                        {
                            // The ratio incr / CurrentCharge, rounded to two places; for example,
                            // 60 over 200 gives 0.3. When the charge is zero it stays at 100.
                            double incrementpercent = 100;
                            if (CurrentCharge != 0)
                            {
                                incrementpercent = incr / CurrentCharge;
                            }


                            incrementpercent = Math.Round(incrementpercent, 2);
                            // Raises the recurring amount right away, without waiting for the
                            // payment day. The total below grows even if the call reports a
                            // failure.
                            AdjustPartnerPrice2022(gr, incr, rp, incrementpercent, CurrentCharge);

                            mAdjust2019ChargeAmount += incr;
                            LiceseRecordScanResult.AppendLine("[adjust][" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "][Storge:" + gr.HostedStorageLine + "][Storge cost:" + Storgeplan + "][Current:" + CurrentCharge + "][UnderCharge:" + (CurrentLic - CurrentCharge) + "][Adjuts:" + incr + "]");
                        }                               
                    }
                    else
                    {
                        // Already adjusted once: the shortfall is logged but the price stays as it
                        // is.
                        LiceseRecordScanResult.AppendLine("[UnderCharge][" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "][Storge:" + gr.HostedStorageLine + "][Storge cost:" + Storgeplan + "][Current:" + CurrentCharge + "][UnderCharge:" + (CurrentLic - CurrentCharge) + "]");
                    }
                }

            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Adds incr to the partner's recurring amount. On success it stamps the adjust time and
        /// writes an audit entry. Then, whatever the outcome, it mails the adjustprice2022 template
        /// to the partner and the partner monitor.
        /// </summary>
        private void AdjustPartnerPrice2022(GladReseller gr, double incr, RecurringParameter rp, double incrpercent, double CurrentCharge)
        {
            try
            {
                DateTime dtnow = DateTime.Now;

                string Day = rp.NEXTPAYMENT.Substring(2, 2);
                int iday = int.Parse(Day);
                if (iday == 31) iday = 30;

    
                // A non-empty return is the error text. An empty or null return counts as success.
                string ret = GladPayProfileMgr.IncreaseRecurringAmount(gr.PaypalProfileId, incr, 0);
                if (!string.IsNullOrEmpty(ret))
                {
                    // On failure the adjust time is not stamped, so the same partner is tried
                    // again on the next pass.
                    DailyAdjustResult.AppendLine("[failed][" + ret + "][" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][Current:" + CurrentCharge + "][Adjust:" + incr+"][percent:"+incrpercent+"%][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "]");
                }
                else
                {
                    mDailyAdjustCount++;
                    mDailyAdjustAmount += incr;
                    // Stamping the adjust time after a successful increase keeps
                    // RecordLicenseUsage from raising this partner again.
                    ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, AdjustTimeName, DateTime.Now.ToUniversalTime().ToString("u"), "acct_info");

                    try
                    {
                        // The audit entry records old and new amounts. A failure to write it is
                        // dropped and does not undo the increase.
                        GladAuditTraceMgr.AddAuditTrace(gr.CompanyId, gr.CompanyId.ToString(), gr.Email, "system monitoring service", "Price_Adjust_2022", "Old charge:" + CurrentCharge + ", New charge:" + (CurrentCharge + incr));
                    }
                    catch (Exception)
                    {
                    }

                    DailyAdjustResult.AppendLine("[done][" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][Current:" + CurrentCharge + "][Adjust:" + incr + "][percent:" + incrpercent + "%][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "]");

                }


                string email = null;

                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, "adjustprice2022");
                // A missing template throws here. The catch below traces it, and no email is sent
                // for this partner.
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }
                
                // Both branches put the contact name in {PartnerName}.
                if (string.IsNullOrEmpty(gr.Email))
                    email = email.Replace("{PartnerName}", gr.ContactName);
                else
                    email = email.Replace("{PartnerName}", gr.ContactName);


                   // The notice is sent even after a failed increase, because this step runs on
                   // both outcomes.
                   EmailUtils.SendCustomerEmail(Guid.Empty, gr.Email + ";" + "partnermonitor@vendor.example", "Reminder: Important changes to your Centrestack products: " + gr.Email, email, false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GLPS][AdjustPartnerPrice]" + gr.ContactName + "," + gr.Email + "," + e.ToString());
            }
        }


        /// <summary>
        /// Compares the partner's charge under the minimum license pricing with its current
        /// recurring amount. When the current amount is lower, it works out a capped increase and
        /// passes it to AdjustPartnerPrice, which applies it only on the payment day. Results go
        /// into MinPriceScanResult, UnderPricingScanResult and the related totals.
        /// </summary>
        private void ScanPartnerForMinCharge(GladReseller gr)
        {
            if (string.IsNullOrEmpty(gr.PaypalProfileId))
                return;

            if (gr.PaypalProfileId.StartsWith("RT"))
                return;

            if (gr.Email.ToLower().Contains("@vendor.example"))
                return;


            RecurringParameter rp = GladPayProfileMgr.QueryRecurringPayDay(gr.PaypalProfileId);
            if (rp == null)
            {
                // Partners whose payment data cannot be read are listed in the report and not
                // counted as paying.
                MinPriceScanResult.AppendLine("[" + gr.Email + "],[" + gr.PaypalProfileId + "] failed to query payment info");
                return;
            }
            Trace.WriteLine("[GLPS][ScanPartnerForMinCharge]" + gr.Email );
            mTotalPayingPartnerCount++;


            //fix hosted user license
            try
            {
                // The partner's HostedUserLine is overwritten with the HostedUserLicenseLine
                // setting when that parses, so the minimum cost uses the stored line.
                int HostedUserLicenseLine = 0;
                string sHostedUserLicenseLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedUserLicenseLine", "acct_info");
                if (!string.IsNullOrEmpty(sHostedUserLicenseLine))
                {
                    // If TryParse fails, HostedUserLicenseLine is 0 and is still copied into the
                    // partner.
                    int.TryParse(sHostedUserLicenseLine, out HostedUserLicenseLine);
                    gr.HostedUserLine = HostedUserLicenseLine;
                }
            }
            catch (Exception wexc)
            {
                Trace.WriteLine("[GLPS][ScanPartnerForMinCharge]VerifyHostedLicense, user quota:" + gr.Email + "," + gr.CompanyId + ", excep:" + wexc.Message);
            }

          gr.GroupId = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "GroupId", "acct_info");

            // Group members are capped at a 30 percent increase, other partners at 50 percent.
            double precent = 0.5;

            if (!string.IsNullOrEmpty(gr.GroupId))
                precent = 0.3;

            try
            {
                double licensecost = gr.GetOrigLicCost();
                double hostedlicensecost = gr.GetOrigHostedLicCost();

                double MinLicenseCost = gr.GetLicCostMin(gr.GCEUserLine);
                double MinHostedLicenseCost = gr.GetHostedLicCostMin(gr.HostedUserLine);

                double CurrentCharge = double.Parse(rp.AMT);

                // OldestLic is built the same way as MyPlan but from the original costs. It is
                // scaled for yearly profiles but not used in any decision below.
                double OldestLic = (licensecost + hostedlicensecost) * gr.SupportCostPercent + gr.SupportCostBase;
                // The charge the partner would owe at the minimum costs for its self-hosted and
                // hosted license lines.
                double MyPlan = (MinLicenseCost + MinHostedLicenseCost) * gr.SupportCostPercent + gr.SupportCostBase;

                if (string.Compare(rp.PAYPERIOD, "YEAR", true) == 0)
                {
                    MyPlan *= 12;
                    OldestLic*= 12;
                }
             


                // Only under-charged partners are handled. A charge at or above MyPlan leaves no
                // trace in the report.
                if (MyPlan > CurrentCharge)
                {

                    string AdjustTime= ClusterSettings.GetSingleUserSetting(gr.CompanyId, AdjustTimeName, "acct_info");

                    mTotalPricingChangeCount++;
                   
                    // Example: charge 100 and MyPlan 180 give an increase of 80 and a ratio of
                    // 0.8. With no GroupId (cap 0.5) the partner is only reported. With a GroupId
                    // (cap 0.3) the increase becomes 30 and the percent 30.
                    double incr = MyPlan - CurrentCharge;
                    double incrpercent = 100;
                    // A zero current charge skips the cap and keeps the percent at 100, so the
                    // full difference is proposed.
                    if (CurrentCharge != 0)
                    {
                        incrpercent = incr/CurrentCharge;

                        //force
                        if (incrpercent > precent)
                        {
                            //This is partner error

                            if (string.IsNullOrEmpty(gr.GroupId))
                            {
                                // A large gap for a partner outside any group is reported as
                                // under-charged and left unchanged.
                                mUnderChargeCount++;
                                mUnderChargeAmount += incr;
                                UnderPricingScanResult.AppendLine("[" + gr.Email + "][" + gr.PaypalProfileId +"]["+ rp.PAYPERIOD+"]["+ rp.NEXTPAYMENT+"][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "][Current:" + CurrentCharge + "][Under:" + incr + "]");
                                return;
                            }


                            incr = CurrentCharge * precent;
                            incrpercent = precent;
                        }

                        // Turns the ratio into a percent for the report, so 0.3 becomes 30.
                        incrpercent = incrpercent * 100;
                    }

                    incr = Math.Round(incr, 2);
                    incrpercent = Math.Round(incrpercent, 2);

                    // The total includes partners already marked as adjusted, so it measures the
                    // outstanding difference and not only what was applied.
                    TotalPricingChange += incr;
                    if (string.IsNullOrEmpty (AdjustTime))
                    {
                        // The partner is listed as adjusted even when AdjustPartnerPrice returns
                        // early because today is not its payment day.
                        AdjustPartnerPrice(gr, incr, rp, incrpercent, CurrentCharge);
                        MinPriceScanResult.AppendLine("[" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "][Current:" + CurrentCharge + "][Adjust:" + incr + "][percent:" + incrpercent + "%]");
                    }
                    else
                    {
                        MinPriceScanResult.AppendLine("[Adjusted][" + gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "][Current:" + CurrentCharge + "][Adjust:" + incr + "][percent:" + incrpercent + "%]");
                    }
                }

            }
            catch (Exception excp)
            {
                MinPriceScanResult.AppendLine("[" + gr.Email + "],[" + gr.PaypalProfileId + "]" + excp.ToString().Replace("\n", "").Replace("\r", ""));
            }
         
        }

        /// <summary>
        /// Applies a price increase found by ScanPartnerForMinCharge, but only on the partner's
        /// payment day. It stamps the adjust time, calls the payment service, writes an audit entry
        /// on success, and mails the adjustprice template.
        /// </summary>
        private void AdjustPartnerPrice(GladReseller gr, double incr, RecurringParameter rp, double incrpercent,double CurrentCharge)
        {
            try
            {
                DateTime dtnow = DateTime.Now;

                // The payment day is read the same way as in RecordLicenseUsage: offset 2 of
                // NEXTPAYMENT, with 31 treated as 30.
                string Day = rp.NEXTPAYMENT.Substring(2, 2);
                int iday = int.Parse(Day);
                if (iday == 31) iday = 30;


                // On any other day it returns without stamping, so the same increase is proposed
                // again on the next pass.
                if (iday != dtnow.Day)
                {
                    Trace.WriteLine("[GLPS][AdjustPartnerPrice][notday]" + gr.ContactName + "," + gr.Email + "," + iday + "," + dtnow.Day + "," + incr);
                    return;
                }


                // The adjust time is stamped before the payment call. A failed increase therefore
                // still marks the partner as adjusted and is not retried automatically.
                ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, AdjustTimeName, DateTime.Now.ToUniversalTime().ToString("u"), "acct_info");
                
            


                // Totals and count grow before the call, so they include failed attempts. The
                // result line below shows which ones failed.
                mAdjustChargeAmount += incr;
                mAdjustCount++;
                string ret = GladPayProfileMgr.IncreaseRecurringAmount(gr.PaypalProfileId, incr, 0);
                if (!string.IsNullOrEmpty(ret))
                {
                    AdjustPricingScanResult.AppendLine("["+ret+"]["+gr.Email + "][" + gr.GroupId + "][" + gr.PaypalProfileId + "][Current:" + CurrentCharge + "][Adjust:" + incr + "][percent:" + incrpercent+"%][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "]");
                }
                else
                {
                    try
                    {
                        // The audit entry records old and new amounts. Its failure is dropped and
                        // does not affect the increase.
                        GladAuditTraceMgr.AddAuditTrace(gr.CompanyId, gr.CompanyId.ToString(), gr.Email, "system monitoring service", "Price_Adjust_2021", "Old charge:" + CurrentCharge + ", New charge:" + (CurrentCharge + incr));
                    }
                    catch (Exception)
                    {
                    }

                    AdjustPricingScanResult.AppendLine("[done][" + gr.Email+"]["+ gr.GroupId+"][" + gr.PaypalProfileId + "][Current:" + CurrentCharge + "][Adjust:" + incr + "][percent:" + incrpercent + "%][" + rp.NEXTPAYMENT + "][" + rp.PAYPERIOD + "][SelfLic:" + gr.GCEUserLine + "][HostedLic:" + gr.HostedUserLine + "]");
                }


                string email = null;

                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, "adjustprice");
                // A missing template throws and is traced by the catch below. The increase itself
                // has already been applied by then.
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }

                
                if (string.IsNullOrEmpty(gr.Email))
                    email = email.Replace("{PartnerName}", gr.ContactName);
                else
                    email = email.Replace("{PartnerName}", gr.ContactName);

                // The notice is sent whatever IncreaseRecurringAmount returned.
                EmailUtils.SendCustomerEmail(Guid.Empty, gr.Email + ";" + "partnermonitor@vendor.example", "CentreStack Price Change Notification:"+gr.Email, email, false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GLPS][AdjustPartnerPrice]" + gr.ContactName + "," + gr.Email + "," + e.ToString());
            }
        }

        /// <summary>
        /// Mails the partnerfailedpayment template to one partner and to the partner monitor, with
        /// {Name}, {Email}, {Days} and {ProfileId} filled in. ScanPartner uses it for the first
        /// payment-failure notice and for the reminders that follow.
        /// </summary>
        private void SendPartnerNotifEmail(string ContactName, string Email, int Days, string ProfileId)
        {
            string email = null;
            Trace.WriteLine("[GLPS][PARTNER]SendPartnerNotifEmail:" + ContactName + "," + Email);

            try
            {
                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, "partnerfailedpayment");
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }
                email = email.Replace("{Name}", ContactName);
                email = email.Replace("{Email}", Email);
                email = email.Replace("{Days}", Days + "");
                // A null profile id is written as an empty string. The other placeholders take the
                // values as given.
                email = email.Replace("{ProfileId}", ProfileId==null ? "" : ProfileId);

                EmailUtils.SendCustomerEmail(Guid.Empty, Email + ";" + "partnermonitor@vendor.example", "CentreStack Partner Account Notification: Billing issue with your Tallanor Partner Account:" + Email, email, false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GLPS][PARTNER]SendPartnerNotifEmail:" + ContactName + "," + Email + "," + e.Message);
            }
        }


        /// <summary>
        /// Returns LicenseLine minus the UserPlan sum of accounts whose status is active, compared
        /// without regard to case. For example, a LicenseLine of 20 with active plans of 8 and 15
        /// gives −3.
        /// </summary>
        private int GetUnassignedLic(Guid PageCompanyId, List<GladGCEAccount> Accounts)
        {
            int ret = 0;

            try
            {
                string sLic = ClusterSettings.GetSingleUserSetting(PageCompanyId, "LicenseLine", "acct_info");
                int Lic = 0;
                if (!string.IsNullOrEmpty(sLic))
                {
                    // A missing or unreadable LicenseLine counts as 0, so any active cluster makes
                    // the result negative.
                    int.TryParse(sLic, out Lic);
                }

                int TotalConfigured = 0;

                foreach (GladGCEAccount gce in Accounts)
                {
                    int Conf = 0;

                    if (string.Compare(gce.AccountStatus, EntAccountStatus.active.ToString(), true) != 0)
                      continue;

                    // A plan that does not parse adds 0.
                    int.TryParse(gce.UserPlan, out Conf);
                    TotalConfigured += Conf;
                }

                // ret is set only here. An exception before this line makes the method return 0,
                // which ScanPartner treats as no issue.
                ret = Lic - TotalConfigured;
            }
            catch (Exception)
            {
            }

            return ret;
        }
      
        /// <summary>
        /// Walks every team account while the local hour is not past m_EndHour. For each team it
        /// uses GetTeamStatus to add up paying plans, list pending deletions, delete teams due for
        /// purge and collect problem profiles. It then mails a service report and, on the first of
        /// the month, the payment estimates.
        /// </summary>
        private void ScanGCloud ()
        {

            try {
            Trace.WriteLine("[GLPS][ScanGCloud]Start process profiles");

            int index = 0;
            List<GladTeam> gladTeams = null;

            // FaildSB lists teams in unhandled states, AutoDeleteSB those pending deletion,
            // AutoPurgeSB those deleted in this pass, and tallanorSb vendor-domain payers.
            StringBuilder FaildSB = new StringBuilder();
            StringBuilder AutoDeleteSB = new StringBuilder();
            StringBuilder AutoPurgeSB = new StringBuilder();
            StringBuilder tallanorSb = new StringBuilder();

            DateTime dt = DateTime.Now;
            DateTime StartTime = dt.ToLocalTime ();
            DateTime svcdt;

                int totalAcct = 0;
                int totalProc = 0;
                int totalProcTeam = 0;
                int totalProcProm = 0;
                int totalProcProf = 0;
                int totalProcBiz = 0;
                int totalProcPerson = 0;

                StringBuilder detailSB = new StringBuilder();
                bool CompletScan = true;

                int TotalTeamPlanCount = 0;
                int TotalPersonPlanCount = 0;
                int TotalBizPlanCount = 0;
                double TotalPayPalPlanProj = 0;
                int TotalPlan = 0;
                int TotalPlanExeGla = 0;
                double TotalPayPalPlanProjExeGla = 0;

                #region fix after 
                // When NoPayment is true, both the monthly payment estimate and the final service
                // report are left out.
                string nopayment = ConfigurationManager.AppSettings["NoPayment"];
                bool ReportEstimate = true;
                if (!string.IsNullOrEmpty(nopayment) && string.Compare(nopayment, "true", true) == 0) {
                    ReportEstimate = false;
                }


                //Report Payment Estimate
                try
                {
                    //End of month send pay estimation
                    dt = DateTime.Now;
                    // The estimates run only on the first day of the month, before the team walk.
                    // An exception in them is dropped.
                    if (dt.Day == 1 && ReportEstimate)
                        ReportPayEta();
                }
                catch (Exception)
                {
                }

                dt = DateTime.Now;
                svcdt = dt.ToLocalTime();

                if (gladTeams == null)
                {
                    index = 0; //0 is the last processed account, null is the all team account
                    // Up to three attempts, ten seconds apart. If all fail, gladTeams stays null
                    // and the walk below is skipped.
                    for (int i = 0; i < 3; i++)
                    {
                        gladTeams = GladTeamsManager.GetAllTeams();
                        if (gladTeams != null)
                        {
                            break;
                        }
                        Thread.Sleep(10000);
                    }
                }
                else
                {
                    // When the held list has been walked to the end, it is reloaded the same way
                    // from index 0.
                    if (index >= gladTeams.Count)
                    {
                        index = 0; //0 is the last processed account, null is the all team account
                        for (int i = 0; i < 3; i++)
                        {
                            gladTeams = GladTeamsManager.GetAllTeams();
                            if (gladTeams != null)
                            {
                                break;
                            }
                            Thread.Sleep(10000);
                        }
                    }
                }


                if (gladTeams != null && gladTeams.Count > 0)
                {
                    totalAcct = gladTeams.Count;
                    while (index < gladTeams.Count)
                    {
                        GladTeam gt = gladTeams[index];

                        dt = DateTime.Now;
                        svcdt = dt.ToLocalTime();
                        // The walk stops once the local hour is greater than m_EndHour. With
                        // EndHour 4 it stops at 5:00, and the report says "Complete: No".
                        if (svcdt.Hour > m_EndHour)
                        {
                            Trace.WriteLine("[GLPS]Exeed Hour:" + svcdt.Hour + "," + m_EndHour);
                            CompletScan = false;
                            break;
                        }

                        totalProc++;

                        // Prof edition teams are counted and passed over without any status check.
                        if (string.Compare(gt.Edition, "prof", true) == 0 )
                        {
                            totalProcProf++;
                            index++;
                            continue;
                        }

                        if (string.Compare(gt.Edition, "prem", true) == 0)
                            totalProcProm++;
                        else
                        {
                            if (gt.IsPersonal)
                                totalProcPerson++;
                            else if (gt.IsBiz)
                                totalProcBiz++;
                            else
                                totalProcTeam++;
                        }

                        // Besides returning a status, this may send a status email and update
                        // TeamStatus and LastProfileCheckTime in acct_info.
                        TeamStatus CurrentStatus = GetTeamStatus(gt);

                        Trace.WriteLine("[GLPS]Process team:" + gt.Email +", "+index +" of "+ gladTeams.Count + "," + gt.QuotaUsed /1024/1024/1024 +"GB, User Plan:"+ gt.UserPlan);

                        // none, pay and skip are treated as normal accounts. Only these are looked
                        // at for paying-plan figures.
                        if (CurrentStatus == TeamStatus.none || CurrentStatus == TeamStatus.pay || CurrentStatus == TeamStatus.skip)
                        {
                            #region new
                            if (string.Compare(gt.Edition, "team", true) == 0)
                            {
                                // A team counts as paying when it has no Expire, its TeamStatus is
                                // empty or pay, and it has a payment profile id.
                                if (string.IsNullOrEmpty(gt.Expire) && (string.IsNullOrEmpty(gt.TeamStatus) || string.Compare(gt.TeamStatus, TeamStatus.pay.ToString(), true) == 0))
                                {
                                    if (!string.IsNullOrEmpty(gt.PaypalProfileId))
                                    {
                                        int UserPlan = 0;
                                        int.TryParse(gt.UserPlan, out UserPlan);

                                        TotalPlan += UserPlan;
                                    
                                        if (!gt.Email.ToLower().Contains("@vendor.example"))
                                        { 
                                            TotalPlanExeGla += UserPlan;

                                            // Integer division turns bytes into whole gigabytes.
                                            // For example, 1.9 GB becomes 1.
                                            long used = gt.QuotaUsed / 1024 / 1024 / 1024;
                                            // A team using more than 30 GB per plan user is
                                            // flagged unless its BYOC setting is "true". For
                                            // example, plan 2 with 130 GB: 130 > 60 flags it, plan
                                            // ≤ 3 sets ForceScan, and 130 > 120 also sends an
                                            // "Abnormal Account" email.
                                            if (used > UserPlan * 30)
                                            {
                                                string BYOC = ClusterSettings.GetSingleUserSetting(gt.DomainId, "BYOC", "acct_info");

                                                if (!string.IsNullOrEmpty(BYOC) && string.Compare (BYOC, "true", true)==0 )
                                                {

                                                }
                                                else
                                                {
                                                    Trace.WriteLine("[GLPS]Process team:, abnormal" + gt.Email + ", " + index + " of " + gladTeams.Count + "," + gt.QuotaUsed / 1024 / 1024 / 1024 + "GB, User Plan:" + gt.UserPlan);
                                                    if (UserPlan <= 3)
                                                        gt.ForceScan = true;

                                                    if (used > UserPlan * 60)
                                                        EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Abnormal Account:" + gt.Email + ", UsedGB:" + used + ", UserPlan:" + UserPlan, gt.PaypalProfileId, false);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Vendor-domain payers count in TotalPlan but are
                                            // listed apart and left out of the "exclude" totals.
                                            tallanorSb.Append(gt.Email);
                                            tallanorSb.Append("\n");
                                        }


                                        // Monthly projection per user by type: biz 12.99, personal
                                        // 6.99, otherwise 9.99. For example, a 5-user team adds
                                        // 49.95.
                                        if (gt.IsBiz)
                                        {
                                            TotalBizPlanCount++;
                                            TotalPayPalPlanProj += UserPlan * 12.99;
                                            if (!gt.Email.ToLower().Contains("@vendor.example"))
                                                TotalPayPalPlanProjExeGla += UserPlan * 12.99;
                                        }
                                        else if (gt.IsPersonal)
                                        {
                                            TotalPersonPlanCount++;
                                            TotalPayPalPlanProj += UserPlan * 6.99;
                                            if (!gt.Email.ToLower().Contains("@vendor.example"))
                                                TotalPayPalPlanProjExeGla += UserPlan * 6.99;
                                        }
                                        else
                                        {
                                            TotalTeamPlanCount++;
                                            TotalPayPalPlanProj += UserPlan * 9.99;
                                            if (!gt.Email.ToLower().Contains("@vendor.example"))
                                                TotalPayPalPlanProjExeGla += UserPlan * 9.99;
                                        }
                                    }
                                }
                            }
                            #endregion
                        }
                        else if (CurrentStatus == TeamStatus.pendingdelete)
                        {
                            //Sheduled delete
                            AutoDeleteSB.Append(gt.Email);
                            AutoDeleteSB.Append("\t");
                            AutoDeleteSB.Append(CurrentStatus.ToString());
                            AutoDeleteSB.Append("\t");
                            AutoDeleteSB.Append(gt.PaypalProfileId);
                            AutoDeleteSB.Append("\t");
                            AutoDeleteSB.Append(gt.Expire);
                            AutoDeleteSB.Append("\n");
                        }
                        else if (CurrentStatus == TeamStatus.deletenow)
                        {
                            try
                            {
                                GladTeam outGt = null;
                                // An empty return means the team was deleted, and it is listed as
                                // purged. Any text is the failure reason and is mailed to cloud
                                // monitoring.
                                string ret = GladTeamsManager.DeleteTeamByAdminId(gt.AdminId, out outGt);
                                if (String.IsNullOrEmpty(ret))
                                {
                                    AutoPurgeSB.Append(gt.Email);
                                    AutoPurgeSB.Append("\t");
                                    AutoPurgeSB.Append(CurrentStatus.ToString());
                                    AutoPurgeSB.Append("\t");
                                    AutoPurgeSB.Append(gt.PaypalProfileId);
                                    AutoPurgeSB.Append("\t");
                                    AutoPurgeSB.Append(gt.Expire);
                                    AutoPurgeSB.Append("\n");

                                    try
                                    {
                                        EmailUtils.SendCustomerEmail(Guid.Empty, "cloudmonitor@vendor.example", "Account Auto Deleted:" + gt.Email, "", false);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        EmailUtils.SendCustomerEmail(Guid.Empty, "cloudmonitor@vendor.example", "Account Auto Deleted failed:" + gt.Email, ret, false);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                        {
                            // Any other status, such as limited, inactive or expired, goes into
                            // the problem list with its profile id and Expire value.
                            FaildSB.Append(gt.Email);
                            FaildSB.Append("\t");
                            FaildSB.Append(CurrentStatus.ToString());
                            FaildSB.Append("\t");
                            FaildSB.Append(gt.PaypalProfileId);
                            FaildSB.Append("\t");
                            FaildSB.Append(gt.Expire);
                            FaildSB.Append("\n");
                        }
                    
                        // Advanced only after the team is handled. If the hour limit stops the
                        // walk, index points at the next unhandled team.
                        index++;
                    }
                }
                #endregion

                detailSB.Append("StartTime:" + StartTime.ToString() + "\n");
                detailSB.Append("End:"+DateTime.Now.ToLocalTime().ToString()+"\n");
                // After a full walk, the list and index are cleared so the next pass reloads all
                // teams.
                if (CompletScan)
                {
                    gladTeams = null;
                    index = 0; //0 is the last processed account, null is the all team account
                    detailSB.Append("Complete: Yes\n");
                }
                else
                    detailSB.Append("Complete: No\n");

                detailSB.Append("\n\nTotal Accounts:" + totalAcct + "\n");
                detailSB.Append("Total Processed:" + totalProc + "\n");
                detailSB.Append("Total Processed Team:" + totalProcTeam + "\n");
                detailSB.Append("Total Processed Prem:" + totalProcProm + "\n");
                detailSB.Append("Total Processed Prof:" + totalProcProf + "\n");
                detailSB.Append("Total Processed Biz:" + totalProcBiz + "\n");
                detailSB.Append("Total Processed Personal:" + totalProcPerson + "\n");


                detailSB.Append("\n\nTotal Paying Team Account:" + TotalTeamPlanCount + "\n");
                detailSB.Append("Total Paying Personal Account:" + TotalPersonPlanCount + "\n");
                detailSB.Append("Total Paying Biz Account:" + TotalBizPlanCount + "\n\n");

                detailSB.Append("Total Paying Monthly(Eta):" + TotalPayPalPlanProj + "\n");
                detailSB.Append("Total Paying User Count:" + TotalPlan + "\n\n");
                
                detailSB.Append("Total Paying Monthly(Eta, exclude tallanor):" + TotalPayPalPlanProjExeGla + "\n");
                detailSB.Append("Total Paying User Count(exclude tallanor):" + TotalPlanExeGla + "\n\n");


                detailSB.Append("\n\nTallanor accounts:\n" + tallanorSb.ToString() + "\n"); 
                detailSB.Append("\n\nProblem profile list:\n" + FaildSB.ToString() + "\n");
                detailSB.Append("\n\nTo be deleted list:\n" + AutoDeleteSB.ToString() + "\n");
                detailSB.Append("\n\ndeleted Profile list:\n" + AutoPurgeSB.ToString() + "\n");

                try
                {
                    // The report goes to cloud monitoring with the lower-case host name in the
                    // subject.
                    if (ReportEstimate)
                        EmailUtils.SendCustomerEmail(Guid.Empty, "cloudmonitor@vendor.example", "TorleTor Service Report:" + Dns.GetHostName().ToLower(), detailSB.ToString(), false);
                }
                catch (Exception)
                {
                }
           }
            catch (Exception e9)
            {
                // Any exception outside the inner catches ends the walk. Only its message is
                // traced, and no report is sent.
                Trace.WriteLine("[GLPS]exception:" + e9.Message);
            }
        }

        /// <summary>
        /// Builds a 24-month payment estimate from every charged, non-vendor team profile and mails
        /// it to m_SelfReportEmail. ReportPayEtaMonth runs first and sends its own report.
        /// </summary>
        private void ReportPayEta()
        {
            DateTime dt = DateTime.Now.ToLocalTime();

            ReportPayEtaMonth();

            // The team list is loaded again here, separately from the call above and from
            // ScanGCloud.
            List<GladTeam> gladTeams = GladTeamsManager.GetAllTeams();
            if (gladTeams == null)
                return;

            List<MonthPay> monthpays = new List<MonthPay>();
            // Bucket i holds the year and month i months after now, so bucket 0 is the current
            // month.
            for (int i = 0; i < 24; i++)
            {
                MonthPay mp = new MonthPay();
                DateTime dt2 = DateTime.Now;
                dt2 = dt2.AddMonths(i);
                mp.Year = dt2.Year;
                mp.Month = dt2.Month;
                mp.Amt = 0;
                monthpays.Add(mp);
            }

            foreach (GladTeam gt in gladTeams)
            {
                if (string.Compare(gt.Edition, "prof", true) == 0)
                    continue;

                if (string.IsNullOrEmpty(gt.PaypalProfileId))
                    continue;

                RecurringParameter rp = GladPayProfileMgr.QueryRecurringPayDay(gt.PaypalProfileId);
                if (rp == null)
                    continue;

                if (string.IsNullOrEmpty(rp.NEXTPAYMENT))
                    continue;

                if (gt.Email.ToLower().Contains("@vendor.example"))
                    continue;


                // The first two characters go into Day and the four characters from offset 4 into
                // Year. The bucket tests below use them as a month and a year.
                string Day = rp.NEXTPAYMENT.Substring(0, 2);
                string Year = rp.NEXTPAYMENT.Substring(4, 4);

                // These overwrite fields on the loaded team objects, which this method holds only
                // for the estimate.
                gt.Email = Day;
                gt.Expire = Year;
                try
                {
                    double amt = double.Parse(rp.AMT);
                    int day = int.Parse(Day);
                    int year = int.Parse(Year);

                    for (int i = 0; i < 24; i++)
                    {
                        MonthPay mp = monthpays[i];
                        // A yearly amount is added once a year, to each bucket whose month equals
                        // day and whose year is at least year. For example, day 3 and year Y fill
                        // month 3 of year Y and of year Y+1.
                        if (string.Compare(rp.PAYPERIOD, "YEAR", true) == 0)
                        {
                            if (mp.Month == day)
                                if (mp.Year >= year)
                                    mp.Amt += amt;
                        }
                        else
                        {
                            // A monthly amount is added to every bucket from the month given by
                            // year × 12 + day onward. So day 3 and year Y fill each month from
                            // month 3 of year Y.
                            if ((mp.Year * 12 + mp.Month) >= (year * 12 + day))
                            {

                                mp.Amt += amt;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }


            StringBuilder etasb = new StringBuilder();
            foreach (MonthPay mm in monthpays)
            {
                etasb.Append(mm.Year);
                etasb.Append("-");
                etasb.Append(mm.Month);
                etasb.Append(":      ");
                // Each total is cut to a whole number before printing, so 99.99 shows as 99.
                int ret = (int)(mm.Amt);
                etasb.Append(ret);
                etasb.Append("\n");
            }
            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Pay Estimation", etasb.ToString(), false);
        }

        /// <summary>
        /// Builds a report with 31 buckets for the current month's payments, indexed by the two
        /// characters at offset 2 of NEXTPAYMENT. It mails the report to m_SelfReportEmail.
        /// </summary>
        private void ReportPayEtaMonth()
        {
            List<GladTeam> gladTeams = GladTeamsManager.GetAllTeams();
            if (gladTeams == null)
                return;

            DateTime dtMonth = DateTime.Now;

            List<MonthPay> monthpays = new List<MonthPay>();
            // Year is reused as the bucket number 1 to 31. Month is set to 0 and not read; the
            // printed month comes from dtMonth.
            for (int i = 1; i <= 31; i++)
            {
                MonthPay mp = new MonthPay();
                mp.Year = i;
                mp.Month = 0;
                mp.Amt = 0;
                monthpays.Add(mp);
            }

            int index = 0;

            foreach (GladTeam gt in gladTeams)
            {
                // Counts every team, skipped ones included, so the trace shows progress through
                // the whole list.
                index++;

                if (string.Compare(gt.Edition, "prof", true) == 0)
                    continue;

                if (string.IsNullOrEmpty(gt.PaypalProfileId))
                    continue;

                if (gt.Email.ToLower().Contains("@vendor.example"))
                    continue;


                RecurringParameter rp = GladPayProfileMgr.QueryRecurringPayDay(gt.PaypalProfileId);
                if (rp == null)
                    continue;

                if (string.IsNullOrEmpty(rp.NEXTPAYMENT))
                    continue;


                string Day = rp.NEXTPAYMENT.Substring(0, 2);
                string Mon = rp.NEXTPAYMENT.Substring(2, 2);
                string Year = rp.NEXTPAYMENT.Substring(4, 4);

                gt.Email = Day;
                gt.Expire = Year;
                try
                {
                    double amt = double.Parse(rp.AMT);
                    int day = int.Parse(Day);
                    int year = int.Parse(Year);
                    int MonthInt = int.Parse(Mon);

                    // Only profiles whose first-two-character value equals the current month and
                    // whose year equals the current year are kept.
                    if (year != dtMonth.Year || day != dtMonth.Month)
                        continue;

                    Trace.WriteLine("[GLPS] get pay estimation for month:" + index +" of "+ gladTeams.Count + "," + rp.NEXTPAYMENT + "," + rp.AMT + "," + MonthInt);

                    // Both branches add to bucket MonthInt − 1. A MonthInt outside 1 to 31 throws,
                    // and the catch drops that profile.
                    if (string.Compare(rp.PAYPERIOD, "YEAR", true) == 0)
                    {
                        if (day == dtMonth.Month)
                        {
                            monthpays[MonthInt - 1].Amt += amt;
                        }
                    }
                    else
                    {
                        monthpays[MonthInt - 1].Amt += amt;
                    }
                }
                catch (Exception)
                {
                }
            }

            StringBuilder etasb = new StringBuilder();

            foreach (MonthPay mm in monthpays)
            {
                etasb.Append(mm.Year);
                etasb.Append("-");
                // Each row prints the bucket number, a dash, the current month number, then the
                // whole-number total.
                etasb.Append(dtMonth.Month);
                etasb.Append(":      ");
                int ret = (int)(mm.Amt);
                etasb.Append(ret);
                etasb.Append("\n");
            }

            EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Pay Estimation for this month", etasb.ToString(), false);
        }

        /// <summary>
        /// Sends the template named after StatusEmail (the file of the enum name in TeamplatePath) to the
        /// team, with a copy to cloud monitoring. It returns the status that was recorded.
        /// </summary>
        private TeamStatus SendTeamStatusEmail(GladTeam team, TeamStatus StatusEmail)
        {
            // Sends the email that goes with a team status. If template reading or sending fails,
            // it returns before TeamStatus is saved, so the same step runs again on a later check.
            // Otherwise it saves the status it returns into acct_info.
            string email = null;
            try
            {
                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, StatusEmail.ToString());
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
            }

            // With no template, cloud monitoring is alerted and the status is returned without
            // being saved.
            if (string.IsNullOrEmpty(email))
            {
                EmailUtils.SendCustomerEmail(Guid.Empty, "cloudmonitor@vendor.example", "email template missing:" + StatusEmail.ToString(), "", false);
                return StatusEmail;
            }

           
            email = email.Replace("{Name}", team.FirstName);
            email = email.Replace("{Email}", team.Email);

            try
            {
                // Statuses not listed here send no email, but they are still saved below.
                switch (StatusEmail)
                {
                    case TeamStatus.expired:
                        EmailUtils.SendCustomerEmail(Guid.Empty, team.Email + ";" + "cloudmonitor@vendor.example", "Tallanor Cloud Account Notification: Your Tallanor Cloud Account Expired:" + team.Email, email, false);
                        break;
                    case TeamStatus.failedpayment:
                        EmailUtils.SendCustomerEmail(Guid.Empty, team.Email + ";" + "cloudmonitor@vendor.example", "Tallanor Cloud Account Notification: Billing issue with your Tallanor Cloud Account:" + team.Email, email, false);
                        break;
                    case TeamStatus.softdelete:
                        EmailUtils.SendCustomerEmail(Guid.Empty, team.Email + ";" + "cloudmonitor@vendor.example", "Tallanor Cloud Account Notification: Your Tallanor Cloud Account To Be Deleted:" + team.Email, email, false);
                        break;
                    case TeamStatus.deactivated:
                        EmailUtils.SendCustomerEmail(Guid.Empty, team.Email + ";" + "cloudmonitor@vendor.example", "Tallanor Cloud Account Notification: Your Tallanor Cloud Account Is Scheduled to Be Deleted:" + team.Email, email, false);
                        break;
                    case TeamStatus.pendingdelete:
                        EmailUtils.SendCustomerEmail(Guid.Empty, team.Email + ";" + "cloudmonitor@vendor.example", "Tallanor Cloud Account Notification: Your Tallanor Cloud Account Is Deleted:" + team.Email, email, false);
                        break;
                    case TeamStatus.inactive:
                        EmailUtils.SendCustomerEmail(Guid.Empty, team.Email + ";" + "cloudmonitor@vendor.example", "Your free, 14-day trial has ended. Setup billing to continue using Tallanor Cloud account:" + team.Email, email, false);
                        // The trial-ended email is sent, and the team is then recorded as expired,
                        // which moves it into the expired sequence.
                        StatusEmail = TeamStatus.expired;
                        break;
                }
            }
            catch (Exception)
            {
                // A send failure returns before the status is saved, so the team stays at its
                // previous step.
                EmailUtils.SendCustomerEmail(Guid.Empty, "cloudmonitor@vendor.example", "failed to send email:" + team.Email + "," + StatusEmail.ToString(), "", false);
                return StatusEmail;
            }

            //update status last, if the service restarted in the middle or
            //the email send failed, then the next time the service started, restart again

            ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "TeamStatus", StatusEmail.ToString(), "acct_info");
            return StatusEmail;
        }

        /// <summary>
        /// Decides a team's status and moves its stored TeamStatus one step along the chain:
        /// expired or failedpayment → softdelete → deactivated → pendingdelete, with delete leading
        /// to deletenow. It returns skip for accounts that are current or not yet due, and none
        /// when an exception occurs.
        /// </summary>
        private TeamStatus GetTeamStatus ( GladTeam team)
        {
            try
            {
                // Teams under a reseller that have no payment profile of their own are never
                // processed here.
                if ( !string.IsNullOrEmpty(team.ResellerId) && string.IsNullOrEmpty(team.PaypalProfileId))
                {
                    return TeamStatus.skip;
                }

                // A stored TeamStatus of "skip", in any case, exempts the team.
                if (string.Compare(team.TeamStatus, "skip", true) == 0)
                {
                    return TeamStatus.skip;
                }

                TeamStatus CurrentProfileStatus = TeamStatus.none;
                // A set Expire decides the status alone: past means limited, not yet reached means
                // pay. A value that does not parse throws, and the method returns none.
                if (!string.IsNullOrEmpty(team.Expire))
                {


                    DateTime dtexpire = DateTime.Parse(team.Expire);
                    DateTime dtnow = DateTime.Now;
                    if ((dtnow - dtexpire).TotalMinutes > 0)
                    {
                        CurrentProfileStatus = TeamStatus.limited;
                    }
                    else
                        CurrentProfileStatus = TeamStatus.pay;
                }
                else if (!string.IsNullOrEmpty(team.PaypalProfileId))
                {
                    // The payment service status is used as is, unless it reports none.
                    TeamStatus Status = GladPayProfileMgr.GetProfileStatus(team.PaypalProfileId);
                    if (Status != TeamStatus.none)
                        CurrentProfileStatus = Status;
                }
                else
                {
                    //trial
                    string TrialEndTime = FenlaLix.GetTrialEndTime(team.DomainId);

                    
                    if (!string.IsNullOrEmpty(TrialEndTime))
                    {
                        DateTime dtexpire = DateTime.Parse(TrialEndTime);
                        if ((dtexpire - DateTime.Now).TotalDays < 2)
                            CurrentProfileStatus = TeamStatus.inactive;
                        else
                            CurrentProfileStatus = TeamStatus.pay;
                    }
                }

                // A paying team has its stored TeamStatus removed, so any earlier sequence is
                // reset, and it is skipped.
                if (CurrentProfileStatus == TeamStatus.pay)
                {
                    //reset value
                    ClusterSettings.DeleteUserSetting(team.DomainId, "TeamStatus", "acct_info");
                    return TeamStatus.skip;
                }

                // On first sight the computed status is copied into the team object and the check
                // time is stored. The dispatch below then runs on that value at once.
                if (string.IsNullOrEmpty(team.TeamStatus))
                {
                    team.TeamStatus = CurrentProfileStatus.ToString ();
                    ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "LastProfileCheckTime", DateTime.Now.ToString(), "acct_info");

                }
                else
                {
                    if (!string.IsNullOrEmpty(team.LastCheck))
                    {
                        DateTime dtlast = DateTime.Parse(team.LastCheck);
                        DateTime dtnow = DateTime.Now;
                        // Checked again within m_ProfileScanInterval days: skipped. With the
                        // default of 1, each team moves at most one step a day.
                        if ((dtnow - dtlast).TotalDays < m_ProfileScanInterval)
                        {
                            //should be scanned next round
                            return TeamStatus.skip;
                        }

                        ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "LastProfileCheckTime", DateTime.Now.ToString(), "acct_info");
                    }
                    else
                    {
                        // A team with a status but no check time gets one and is skipped, so its
                        // next step waits for a later pass.
                        ClusterSettings.AddOrUpdateUserSetting(team.DomainId, "LastProfileCheckTime", DateTime.Now.ToString(), "acct_info");
                        return TeamStatus.skip;
                    }
                }

                // Each stored step sends the next email, and SendTeamStatusEmail saves the new
                // step. A TeamStatus matching none of these leaves CurrentProfileStatus as
                // computed above; for example, limited goes to ScanGCloud's problem list.
                if (string.Compare(team.TeamStatus, "expired", true) == 0)
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.expired);
                }
                else if (string.Compare(team.TeamStatus, "failedpayment", true) == 0)
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.failedpayment);
                }
                else if (string.Compare(team.TeamStatus, "deactivated", true) == 0)
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.deactivated);
                }
                else if (string.Compare(team.TeamStatus, "expirednotifyemailsent", true) == 0 || string.Compare(team.TeamStatus, "failepaymentnotifyesent", true) == 0)
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.softdelete);
                }
                else if (string.Compare(team.TeamStatus, "deletenotifyemailsent", true) == 0)
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.deactivated);
                }
                else if (string.Compare(team.TeamStatus, "pendingdelete", true) == 0)
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.pendingdelete);
                }
                else if (string.Compare(team.TeamStatus, "delete", true) == 0)
                {
                    // The final step sends no email. ScanGCloud deletes the team when it sees
                    // deletenow.
                    CurrentProfileStatus = TeamStatus.deletenow;
                }
                else if (string.Compare(team.TeamStatus, "trialexpired", true) == 0 )
                {
                    CurrentProfileStatus = SendTeamStatusEmail(team, TeamStatus.inactive);
                }

                return CurrentProfileStatus;
            }
            catch (Exception)
            {
             
            }
            // Reached only through the catch. ScanGCloud treats none like a normal account, so an
            // error never causes a deletion.
            return TeamStatus.none;
        }
        
        /// <summary>
        /// Moves one hosted tenant through pay_failed → pending_delete → delete_now, stored in
        /// ScanStatus and StatusStartTime on the tenant's domain. Each stage lasts more than 5 days
        /// before the next. Final deletion is limited per pass by mMaxDeleteCount.
        /// </summary>
        private void StartPurgeHostedTenant(GladReseller gr, GladTeam gt)
        {
            try
            {
                Trace.WriteLine("[GLPS][S4S][License]" + gr.Email + "," + gt.Email);

                string ScanStatus = ClusterSettings.GetSingleUserSetting(gt.DomainId, "ScanStatus", "acct_info");
                string StatusStartTime = ClusterSettings.GetSingleUserSetting(gt.DomainId, "StatusStartTime", "acct_info");
                // A tenant with no stored stage starts at pay_failed from now. It gets its first
                // reminder straight away, with 5 days left.
                if (string.IsNullOrEmpty(ScanStatus) || string.IsNullOrEmpty(StatusStartTime))
                {
                    Trace.WriteLine("[GLPS][S4S]No scan status");
                    ScanStatus = "pay_failed";
                    StatusStartTime = DateTime.Now.ToUniversalTime().ToString("u");
                    ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, "ScanStatus", ScanStatus, "acct_info");
                    ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, "StatusStartTime", StatusStartTime, "acct_info");
                }
                Trace.WriteLine("[GLPS][S4S]" + ScanStatus + "," + StatusStartTime);



                // A stage of "skip" (case-sensitive) exempts the tenant from the whole sequence.
                if (ScanStatus == "skip")
                {
                    Trace.WriteLine("[GLPS][S4S]ignored:" + ScanStatus + "," + StatusStartTime);
                    return;
                }

                if (ScanStatus == "pay_failed")
                {
                    TimeSpan ts = DateTime.Now - DateTime.Parse(StatusStartTime);
                    // Up to 5 days: a reminder with the days left, where 2.3 days elapsed gives 3
                    // and exactly 5.0 gives 0, raised to 1. After that the tenant is disabled and
                    // a pending-delete notice is sent.
                    if (ts.TotalDays <= 5) //5 day period
                    {
                        int days = 5 - (int)ts.TotalDays;
                        if (days == 0)
                            days = 1;

                        //send email
                        SendIxneTiaExpiredNotifEmail(gr, days, gt);
                    }
                    else
                    {
                        ScanStatus = "pending_delete";
                        StatusStartTime = DateTime.Now.ToUniversalTime().ToString("u");
                        ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, "ScanStatus", ScanStatus, "acct_info");
                        ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, "StatusStartTime", StatusStartTime, "acct_info");

                        try
                        {
                            // A failure to disable is dropped. The stage has already moved to
                            // pending_delete, so disabling is repeated on each later pass.
                            HostedTenants.DisableHostedTenant(gt.AccessPoint, new Guid(gt.HostedOwner), gt.AdminId.ToString());
                        }
                        catch (Exception)
                        {
                        }
                        SendIxneTiaPendingDeleteNotifEmail(gr, 5, gt);
                    }

                }
                else if (ScanStatus == "pending_delete")
                {
                    try
                    {
                        // Disabling is called on every pass while the stage is pending_delete,
                        // whatever the elapsed time.
                        HostedTenants.DisableHostedTenant(gt.AccessPoint, new Guid(gt.HostedOwner), gt.AdminId.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    TimeSpan ts = DateTime.Now - DateTime.Parse(StatusStartTime);
                    if (ts.TotalDays <= 5) //5 day period
                    {
                        int days = 5 - (int)ts.TotalDays;
                        if (days == 0)
                            days = 1;
                    }
                    else
                    {
                        // After 5 days pending, the stage becomes delete_now and the deletion
                        // notice is sent. The delete itself waits 5 more days.
                        ScanStatus = "delete_now";
                        StatusStartTime = DateTime.Now.ToUniversalTime().ToString("u");
                        ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, "ScanStatus", ScanStatus, "acct_info");
                        ClusterSettings.AddOrUpdateUserSetting(gt.DomainId, "StatusStartTime", StatusStartTime, "acct_info");

                        //send email
                        SendIxneTiaDeleteNotifEmail(gr, 5, gt);
                    }
                }
                else if (ScanStatus == "delete_now")
                {
                    if ((DateTime.Now - DateTime.Parse(StatusStartTime)).TotalDays > 5)
                    {
                        // Once the pass has used its budget, the remaining tenants keep their
                        // stage and are tried on a later day.
                        if (mTotalDeleteCount >= mMaxDeleteCount)
                            return;

                        // Counted before the checks below, so rejected or failed deletions also
                        // use up the budget.
                        mTotalDeleteCount++;

                        // The final delete is allowed only when the tenant's access point contains
                        // the hard-coded hosting domain, compared in lower case. Otherwise the
                        // pass reports it and stops.
                        if (!gt.AccessPoint.ToLower().Contains("hosting.example"))
                        {
                              EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "[GLPS][S4S]Final Delete, bad access point:" + gr.Email + "," + gt.Email, gt.AccessPoint, false);
                              return;
                        }

                        //final delete
                        try
                        {
                            // A null result or Success false is reported as [failed] and returned.
                            // The tenant stays in delete_now and is tried again next pass.
                            Result res = HostedTenants.DeleteHostedTenant(gt.AccessPoint, gr.CompanyId, gt.AdminId.ToString());
                            if (res == null)
                            {
                                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "[failed]Final Delete:" + gr.Email + "," + gt.Email, "", false);
                                return;
                   
                            }
                            if (res.Success == false)
                            {
                                //user is not removed
                                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "[failed]Final Delete:" + gr.Email + "," + gt.Email + "," + res.Reason, "", false);
                                return;
                            }
                            if (res != null && res.Success)
                            {
                                if (!string.IsNullOrEmpty(res.Context ))
                                {
                                    // On success with a Context, that Context is stored under the
                                    // tenant admin id in the deleted_hosted_info group. The value
                                    // after AccessTicket.Decrypt with 1 is mailed to
                                    // m_SelfReportEmail.
                                    ClusterSettings.AddOrUpdateSetting(gt.AdminId.ToString(), res.Context, "deleted_hosted_info");
                                    EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "[GLPS][S4S]Final Delete:" + gr.Email + "," + gt.Email, AccessTicket.Decrypt(res.Context, 1), false);
                                    return;
                                }
                                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "[empty]Final Delete:" + gr.Email + "," + gt.Email, "", false);
                            }
                        }
                        catch (Exception)
                        {
                        }

                        // Reached after the [empty] report, or when the delete call throws. A
                        // second "[test]" email is sent in both cases.
                        EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "[test]Final Delete:" + gr.Email + "," + gt.Email, "", false);
                    }
                }
            }
            catch (Exception e)
            {
                // Any error, for example a StatusStartTime that does not parse, is traced with its
                // stack on one line.
                Trace.WriteLine("[GLPS][S4S]exception:" + gt.Email + "," + e.Message + "," + e.StackTrace.Replace("\n", "[GLPS][S4S]"));
            }
        }

        /// <summary>
        /// Returns the partner's NotifyEmail, or its account email, joined with ";" to the partner
        /// monitor address. Callers can pass the result straight to SendCustomerEmail as the
        /// recipient string.
        /// </summary>
        private string GetNotifyEmail(GladReseller gr)
        {
            string NotifyEmail = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "NotifyEmail", "acct_info");
            if (string.IsNullOrEmpty(NotifyEmail))
                NotifyEmail = gr.Email;

            NotifyEmail += ";" + "partnermonitor@vendor.example";

            return NotifyEmail;
        }

        /// <summary>
        /// Sends the hostedexpired template for one tenant in pay_failed. {Email} receives the full
        /// recipient string, monitor address included.
        /// </summary>
        private void SendIxneTiaExpiredNotifEmail(GladReseller gr, int Days, GladTeam gt)
        {
            string NotifyEmail = GetNotifyEmail(gr);

            string email = null;
            Trace.WriteLine("[GLPS][S4S]SendExpirationEmail:" + gr.ContactName + "," + NotifyEmail);

            try
            {
                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, "hostedexpired");
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }
                email = email.Replace("{Name}", gr.ContactName);
                email = email.Replace("{Email}", NotifyEmail);
                email = email.Replace("{Days}", Days + "");
                // A null tenant email becomes an empty {Tenantemail}. The subject still appends
                // the raw value.
                email = email.Replace("{Tenantemail}", gt.Email == null ? "" : gt.Email);

                EmailUtils.SendCustomerEmail(Guid.Empty, NotifyEmail, "CentreStack Partner Account Notification: Hosted Tenant Trial Expired:" + gt.Email, email, false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GLPS][S4S]SendPartnerNotifEmail:" + gr.ContactName + "," + NotifyEmail + "," + e.Message);
            }
        }

        /// <summary>
        /// Sends the hostedpendingdelete template when a tenant enters pending_delete. It always
        /// says 5 days.
        /// </summary>
        private void SendIxneTiaPendingDeleteNotifEmail(GladReseller gr, int Days, GladTeam gt)
        {

            string NotifyEmail = GetNotifyEmail(gr);

            string email = null;
            Trace.WriteLine("[GLPS][S4S]SendExpirationEmail:" + gr.ContactName + "," + NotifyEmail);

            try
            {
                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, "hostedpendingdelete");
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }
                email = email.Replace("{Name}", gr.ContactName);
                email = email.Replace("{Email}", NotifyEmail);
                email = email.Replace("{Days}", Days + "");
                email = email.Replace("{Tenantemail}", gt.Email == null ? "" : gt.Email);

                EmailUtils.SendCustomerEmail(Guid.Empty, NotifyEmail, "CentreStack Partner Account Notification: Hosted Tenant To Be Deleted:" + gt.Email, email, false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GLPS][S4S]SendPartnerNotifEmail:" + gr.ContactName + "," + NotifyEmail + "," + e.Message);
            }
        }
        
        /// <summary>
        /// Sends the hosteddeleted template when a tenant enters delete_now. The actual delete
        /// comes 5 or more days later.
        /// </summary>
        private void SendIxneTiaDeleteNotifEmail(GladReseller gr, int Days, GladTeam gt)
        {

            string NotifyEmail = GetNotifyEmail(gr);

            string email = null;
            Trace.WriteLine("[GLPS][S4S]SendExpirationEmail:" + gr.ContactName + "," + NotifyEmail);

            try
            {
                string tempfilepath = ConfigurationManager.AppSettings["TeamplatePath"];
                string plantemp = Path.Combine(tempfilepath, "hosteddeleted");
                using (StreamReader sr = new StreamReader(plantemp))
                {
                    email = sr.ReadToEnd();
                }
                email = email.Replace("{Name}", gr.ContactName);
                email = email.Replace("{Email}", NotifyEmail);
                email = email.Replace("{Days}", Days + "");
                email = email.Replace("{Tenantemail}", gt.Email == null ? "" : gt.Email);

                EmailUtils.SendCustomerEmail(Guid.Empty, NotifyEmail, "CentreStack Partner Account Notification: Hosted Tenant Is Deleted:" + gt.Email, email, false);

            }
            catch (Exception e)
            {
                Trace.WriteLine("[GLPS][S4S]SendPartnerNotifEmail:" + gr.ContactName + "," + NotifyEmail + "," + e.Message);
            }
        }

        #region Licensing

        /// <summary>
        /// Buys hosted licenses for an expired-trial tenant on the partner's payment profile and
        /// raises HostedUserLicenseLine. It then licenses the tenant. A failed purchase sends the
        /// tenant into StartPurgeHostedTenant. chargeprice returns the cost added, or 0 when
        /// nothing was bought.
        /// </summary>
        private void LicenseExpiredTenant( GladReseller gr, GladTeam gt, ref double chargeprice)
        {
            // Reset first, so every early return reports a zero charge to ScanPartners.
            chargeprice = 0;

            if (string.IsNullOrEmpty(gt.Email))
                return ;

            if (gt.Email.ToLower().EndsWith("@vendor.example"))
                return ;

            if (gr.Email.ToLower().Contains("@vendor.example"))
                return ;


            //No paypalProfileId, no
            if (string.IsNullOrEmpty(gr.PaypalProfileId))
                return;

            string HostedLic = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedUserLicenseLine", "acct_info");
            int IHostedLic = 0;

            // Default number of licenses to buy when the tenant's UserPlan is empty or does not
            // parse.
            int licval = 10;
            try
            {
                if (!string.IsNullOrEmpty(HostedLic))
                    IHostedLic = int.Parse(HostedLic);
            }
            catch (Exception )
            {
                // A line that does not parse counts as no existing hosted licenses.
                IHostedLic = 0;
            }

      string SupportPlan = ClusterSettings.GetSingleUserSetting(gr.CompanyId,"SupportPlan", "acct_info" );
            int icurrentsupport = 0;
            if (!string.IsNullOrEmpty(SupportPlan))
                int.TryParse(SupportPlan, out icurrentsupport);

            try
            {
                if (!string.IsNullOrEmpty(gt.UserPlan))
                    licval = int.Parse(gt.UserPlan);
            }
            catch (Exception )
            {
                licval = 10;
            }
            // Together, existing and new licenses must reach at least 5. For example, 2 existing
            // with a plan of 1 buys 3, giving 5; with 7 existing the plan is bought unchanged.
            if ((licval + IHostedLic) < 5)
                licval = 5 - IHostedLic;
            // The cost of moving the line from IHostedLic to IHostedLic + licval under the current
            // support plan, as computed by GladResellerMgr.
            double licensecost = GladResellerMgr.GetHostedLicCostChange(gr.CompanyId, IHostedLic + licval,IHostedLic, icurrentsupport, ref icurrentsupport);

            // A non-empty return is the payment error text.
            string ret = GladPayProfileMgr.IncreaseRecurringAmount(gr.PaypalProfileId, licensecost, 0);
            if (!string.IsNullOrEmpty(ret))
            {
                //try to license but payment failed.
                StartPurgeHostedTenant(gr, gt);

                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "License tenant, failed purchase:" + ret + "," + gr.Email + ", " + gt.Email + ", " + gr.PaypalProfileId + ", existing lic:" + IHostedLic + ", userplan:" + licval + ", plan:" + icurrentsupport + ", $" + licensecost, "", false);
                return;
            }

            chargeprice = licensecost;
            // The new line is saved before licensing the tenant, so it stays raised even when the
            // call below returns null.
            ClusterSettings.AddOrUpdateUserSetting(gr.CompanyId, "HostedUserLicenseLine", (IHostedLic + licval) + "", "acct_info");

            // Licenses the tenant on its own access point. A null result is reported as a failed
            // license.
            Result res = HostedTenants.LicenseHostedTenant(gt.AccessPoint, gr.CompanyId, gt.AdminId.ToString());

            if (res == null)
            {
                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "License tenant, failed licene:" + ret + "," + gr.Email + ", " + gt.Email + ", " + gr.PaypalProfileId + ", existing lic:" + IHostedLic + ", userplan:" + licval + ", plan:" + icurrentsupport + ", $" + licensecost, "", false);
            }
            else
                EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "License tenant:" + gr.Email + ", " + gt.Email + ", " + gr.PaypalProfileId + ", existing lic:" + IHostedLic + ", userplan:" + licval + ", plan:" + icurrentsupport + ", $" + licensecost, "", false);
        }

        /// <summary>
        /// Handles hosted tenants of a partner without a payment profile. Tenants past their trial
        /// or disabled go straight to StartPurgeHostedTenant. Tenants still in trial, or licensed,
        /// have their purge stage cleared so a later problem starts again at pay_failed.
        /// </summary>
        private void VerifyHostedLicenseNoPaymentProfile(GladReseller gr)
        {
            try
            {

                Trace.WriteLine("[GLPS][S4S]VerifyHostedLicenseNoPaymentProfile" + gr.Email + "," + gr.CompanyId);

                string sAssignedSite = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "AssignedHostedCluster", "acct_info");
                List<GladTeam> HostedTenants = user.HostedTenants.GetHostedTenants(gr.CompanyId);

                if (HostedTenants == null)
                {
                    Trace.WriteLine("[GLPS][S4S]VerifyHostedLicenseNoPaymentProfile:" + gr.Email + "," + gr.CompanyId + ", failed to load tenants");
                    return;
                }

                foreach (GladTeam gt in HostedTenants)
                {
                    // Setting AssignedHostedCluster clears RegistedHosted on the loaded tenants.
                    // This method does not read that flag afterwards.
                    if (!string.IsNullOrEmpty(sAssignedSite))
                        gt.RegistedHosted = false;

                    // HostedStatus is compared case-sensitively. Any other value, differently
                    // cased ones included, leaves the tenant alone.
                    if (string.Compare(gt.HostedStatus, "InTrial") == 0)
                    {
                        //check trial time
                        try
                        {
                            if (gt.TrialedDays > gt.TrialTimeDays)
                            {
                                StartPurgeHostedTenant(gr, gt);
                            }
                            else
                            {

                                ClusterSettings.DeleteUserSetting(gt.DomainId, "ScanStatus", "acct_info");
                                ClusterSettings.DeleteUserSetting(gt.DomainId, "StatusStartTime", "acct_info");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (string.Compare(gt.HostedStatus, "licensed") == 0)
                    {
                        ClusterSettings.DeleteUserSetting(gt.DomainId, "ScanStatus", "acct_info");
                        ClusterSettings.DeleteUserSetting(gt.DomainId, "StatusStartTime", "acct_info");
                    }
                    else if (string.Compare(gt.HostedStatus, "disabled") == 0)
                    {
                        StartPurgeHostedTenant(gr, gt);
                    }
                }
            }
            catch (Exception excp)
            {
                Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense:" + gr.Email + "," + gr.CompanyId + ", excep:" + excp.Message);
            }
        }

        /// <summary>
        /// Checks a partner's hosted tenants. It adds expired trials to Expired, clears the purge
        /// stage for healthy tenants and purges disabled ones. It then compares the licensed
        /// tenants' user total with the partner's hosted user line and reports a shortfall.
        /// </summary>
        private void VerifyHostedLicense(GladReseller gr, List<GladTeam> Expired)
        {
            try
            {
                int TotalUserLic = 0;
                int TotalStoreLic = 0;

                int UserLine = 0;

                int StoreLine = 0;

                Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense" + gr.Email + "," + gr.CompanyId);

                string sAssignedSite = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "AssignedHostedCluster", "acct_info");
                List<GladTeam> HostedTenants = user.HostedTenants.GetHostedTenants(gr.CompanyId);

                if (HostedTenants == null)
                {
                    Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense:" + gr.Email + "," + gr.CompanyId+", failed to load tenants");
                    return;
                }

                foreach (GladTeam gt in HostedTenants)
                {
                    // When the partner has an assigned hosted cluster, every tenant counts towards
                    // the user total below.
                    if (!string.IsNullOrEmpty(sAssignedSite))
                        gt.RegistedHosted = false;

                    if (string.Compare(gt.HostedStatus, "InTrial") == 0)
                    {
                        //check trial time
                        try
                        {
                            // Tenants whose trial has passed its length go to Expired, where
                            // ScanPartners tries to buy them licenses.
                            if (gt.TrialedDays > gt.TrialTimeDays)
                            {
                                Expired.Add(gt); 
                            }
                            else
                            {

                                ClusterSettings.DeleteUserSetting(gt.DomainId, "ScanStatus", "acct_info");
                                ClusterSettings.DeleteUserSetting(gt.DomainId, "StatusStartTime", "acct_info");
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (string.Compare(gt.HostedStatus, "licensed") == 0)
                    {
                        ClusterSettings.DeleteUserSetting(gt.DomainId, "ScanStatus", "acct_info");
                        ClusterSettings.DeleteUserSetting(gt.DomainId, "StatusStartTime", "acct_info");

                        // Only licensed tenants not flagged as registered-hosted count towards the
                        // totals.
                        if (!gt.RegistedHosted)
                        {
                            int uvv = 0;
                            try
                            {
                                // A plan that does not parse adds nothing to the user total, but
                                // the tenant's quota is still added below.
                                uvv = int.Parse(gt.UserPlan);
                                TotalUserLic += uvv;
                            }
                            catch (Exception)
                            {
                            }
                            TotalStoreLic += (int)gt.Quota;
                        }
                    }
                    else if (string.Compare(gt.HostedStatus, "disabled") == 0)
                    {
                        StartPurgeHostedTenant(gr, gt);
                    }
                }

                try
                {

                    string sUserLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedUserLicenseLine", "acct_info");
                    // With an assigned hosted cluster, the S-prefixed settings replace the normal
                    // license and storage lines.
                    if (!string.IsNullOrEmpty(sAssignedSite))
                        sUserLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "SHostedUserLicenseLine", "acct_info");

                    if (!string.IsNullOrEmpty(sUserLine))
                    {
                        int.TryParse(sUserLine, out UserLine);
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense, user quota:" + gr.Email + "," + gr.CompanyId + ", excep:" + exc.Message);
                }

                try
                {
                    string sStoreLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "HostedStorageLine", "acct_info");
                    if (!string.IsNullOrEmpty(sAssignedSite))
                        sStoreLine = ClusterSettings.GetSingleUserSetting(gr.CompanyId, "SHostedStorageLine", "acct_info");

                    if (!string.IsNullOrEmpty(sStoreLine))
                    {
                        int.TryParse(sStoreLine, out StoreLine);
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense, storag quota:" + gr.Email + "," + gr.CompanyId + ", excep:" + exc.Message);
                }

                // The storage total and line are only traced. Only the user count is checked.
                Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense, user quota:" + gr.Email + "," + gr.CompanyId + ", " + TotalUserLic + "/" + UserLine + ", " + TotalStoreLic + "/" + StoreLine);

                // For example, 25 licensed users against a line of 20 reports a need for 5 more
                // licenses.
                if (TotalUserLic > UserLine)
                {
                    EmailUtils.SendCustomerEmail(Guid.Empty, m_SelfReportEmail, "Partner account hosted license count issue:" + gr.Email, gr.PaypalProfileId + "," + TotalUserLic + "/" + UserLine + ", need lic count:" + (TotalUserLic - UserLine), false);
                }
            }
            catch (Exception excp)
            {
                Trace.WriteLine("[GLPS][S4S]VerifyHostedLicense:" + gr.Email + "," + gr.CompanyId + ", excep:" + excp.Message);
            }
        }
        #endregion 
    
        #region public function
        /// <summary>
        /// These defaults stay in force until GetSetting overwrites them, which happens every 10
        /// minutes while MonitorFunc waits for the start hour.
        /// </summary>
        private int m_QuotaScanInterval = 1;
        /// <summary>
        /// Minimum number of days between GetTeamStatus steps for one team.
        /// </summary>
        private int m_ProfileScanInterval = 1;
        /// <summary>
        /// Local hour in which the daily pass starts. It must match exactly.
        /// </summary>
        private int m_StartHour = 1;
        /// <summary>
        /// ScanGCloud stops once the local hour is greater than this.
        /// </summary>
        private int m_EndHour = 4;
        /// <summary>
        /// Recipient of the internal reports. An empty value is kept as "" rather than null.
        /// </summary>
        private string m_SelfReportEmail = "";
       
        #endregion 

        private Thread m_MonitorThread;

        /// <summary>
        /// Creating the object starts monitoring at once. The thread is not marked as a background
        /// thread, so it keeps the process alive.
        /// </summary>
        public ProfileMgr()
        {
            ThreadStart threadStart = new ThreadStart(MonitorFunc);
            m_MonitorThread = new Thread(threadStart);
            m_MonitorThread.Start();
        }

        /// <summary>
        /// Reloads the report address, scan intervals and hour window from the app settings. A
        /// value that is present but does not parse sets its field to 0, because int.TryParse
        /// writes 0 on failure.
        /// </summary>
        private void GetSetting()
        {
            m_SelfReportEmail = ConfigurationManager.AppSettings["SelfReportEmail"];
            if (m_SelfReportEmail == null)
                m_SelfReportEmail = "";

            Trace.WriteLine("[GLPS]Setting: report email:" + m_SelfReportEmail);

            string sQuotaScan = ConfigurationManager.AppSettings["QuotaScanInterval"];
            if (!string.IsNullOrEmpty(sQuotaScan))
                int.TryParse(sQuotaScan, out m_QuotaScanInterval);

            string sProfileScan = ConfigurationManager.AppSettings["ProfileScanInterval"];
            if (!string.IsNullOrEmpty(sProfileScan))
                int.TryParse(sProfileScan, out m_ProfileScanInterval);

            string sStart = ConfigurationManager.AppSettings["StartHour"];
            if (!string.IsNullOrEmpty(sStart))
                int.TryParse(sStart, out m_StartHour);

            string sEnd = ConfigurationManager.AppSettings["EndHour"];
            if (!string.IsNullOrEmpty(sEnd))
                int.TryParse(sEnd, out m_EndHour);

            Trace.WriteLine("[GLPS]Setting: Profile Scan:" + m_QuotaScanInterval + ",Profile Scan:" + m_ProfileScanInterval + ", Start Hour:" + m_StartHour + ", End Hour:" + m_EndHour);
        }

        /// <summary>
        /// Runs forever. It waits in 10-minute sleeps until the local hour equals m_StartHour, runs
        /// ScanPartners then ScanGCloud once, and waits until that hour has passed so the pass
        /// happens once a day.
        /// </summary>
        public void MonitorFunc()
        {
            Trace.WriteLine("[GLPS]Profile manage service started");

            // On an installed app the thread ends at once, and no scan ever runs.
            if (TallanorCloud.IsInstalledApp())
                return;


            while (true)
            {
                DateTime dtLocalTime;
                while (true)
                {
                    // Reloaded on each wake, so changed settings take effect within 10 minutes
                    // without a restart.
                    GetSetting();

                    dtLocalTime = DateTime.Now.ToLocalTime();
                    if (dtLocalTime.Hour == m_StartHour)
                        break;

                    Trace.WriteLine("[GLPS]not hit start time:" + dtLocalTime.Hour + "," + m_StartHour);
                    //wake me up in 10 min.
                    Thread.Sleep(1000 * 60 * 10);
                }

                Trace.WriteLine("[GLPS]Middle night, let's kick satsrt");

                string sScan = ConfigurationManager.AppSettings["ScanProfile"];
                // With ScanProfile not set to true, it sleeps and goes back to waiting. It
                // re-checks every 10 minutes while still in the start hour.
                if (string.IsNullOrEmpty(sScan) || string.Compare(sScan, "true", true) != 0)
                {
                    Trace.WriteLine("[GLPS]App setting not set");
                    Thread.Sleep(1000 * 60 * 10);
                    continue;
                }


                try
                {
                    // The partner pass runs first and the team pass second. An exception in one
                    // does not stop the other.
                    ScanPartners();
                }
                catch (Exception)
                {
                }

                try
                {
                    ScanGCloud();
                }
                catch (Exception)
                {
                }

                //do the job only once for each day during the scan hour
                Trace.WriteLine("[GLPS]do this round, wait for tomorrow");
                // If the scans ran past the start hour, this loop exits at once and the thread
                // goes back to waiting for the next day.
                while (true)
                {
                    dtLocalTime = DateTime.Now.ToLocalTime();
                    if (dtLocalTime.Hour != m_StartHour)
                        break;

                    Trace.WriteLine("[GLPS]Wait Until tomorrow:" + dtLocalTime.Hour + "," + m_StartHour + "," + m_EndHour);
                    //wake me up in 10 min.
                    Thread.Sleep(1000 * 60 * 10);
                }
            }

        }

    }
}
