/*
 * Shows one cluster account, chosen by the "aid" query value, with its URL, name, admin email,
 * host name and license state, and lets a reseller register it again against a new URL and new
 * credentials. Page_Load fills the read-only labels, copies them into the edit boxes, and has
 * LoadLicenseInfo pick which of three license panels to show. UpgradeNow_Click validates the edit
 * form, queries the remote cluster and calls RegisterCluster, which finds or creates the account
 * and records the current company as its partner. RegisterCluster stores that account in m_Acct,
 * and the click handler reads the field afterwards, so RegisterCluster must run first. The
 * company's license counts are then adjusted through HandleLicensedGCE or checked through
 * GetUnassignedLic.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;


namespace WelreTor
{
    public partial class MTClusterManage : BasePage
    {
        /// <summary>
        /// Set only by RegisterCluster, and set before its ownership check. UpgradeNow_Click
        /// dereferences it right after RegisterCluster returns true. Page fields start fresh on
        /// each request, so it is null on any path that has not reached RegisterCluster.
        /// </summary>
        private GladGCEAccount m_Acct = null;

        /// <summary>
        /// Invalid sessions are logged out first. The account lookup and panel setup run only on
        /// the first GET, so postbacks do not reload the account.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsValidRSession)
            {
                PartnerLogout();
                return;
            }

            if (Page.IsPostBack)
                return;

            // Without an aid the page shows the missing-parameter text and leaves every other
            // control at its default.
            string aid = Request.QueryString["aid"];

            if (string.IsNullOrEmpty(aid))
            {
                ErrorMsg.Text = LocMisPar.Text;
                return;
            }

            // UpgradeBtn_Click reads the id back from this hidden field when it builds its
            // redirect.
            AcctId.Value = aid;

            try
            {

                user.GladGCEAccount Acct = user.GladGCEAccountMgr.GetGCEAccount(aid);
                if (Acct == null)
                {
                    ErrorMsg.Text = LocMisPar.Text ;
                    return;
                }

                // Each label is overwritten only when the stored value is non-empty, so an empty
                // setting leaves the label's markup text in place.
                if(!string.IsNullOrEmpty(Acct.ExtDNS))
                    ClusterUrl.Text = Acct.ExtDNS;
                if (!string.IsNullOrEmpty(Acct.ClusterName))
                    ClusterName.Text = Acct.ClusterName;
                if (!string.IsNullOrEmpty(Acct.AdminEmail))
                    ClusterAdminEmail.Text = Acct.AdminEmail;

                // The edit boxes start with the current values, so a user who changes one field
                // resubmits the others unchanged.
                NewClusterUrl.Text = ClusterUrl.Text;
                NewClusterName.Text = ClusterName.Text;
                NewClusterAdminEmail.Text = ClusterAdminEmail.Text;
                 
                HostName.Text = Acct.HostName;
                // new Guid throws FormatException when aid is not a GUID. The catch below then
                // shows the bad-parameter text followed by the exception message.
                LoadLicenseInfo(new Guid(aid));

            }
            catch (Exception ex)
            {
                ErrorMsg.Text = LocBadPar.Text + " " + ex.Message;
                return;
            }
 
        }


        /// <summary>
        /// Used for the Valid state: hides the trial and unlicensed panels, shows the licensed
        /// panel and fills its details.
        /// </summary>
        private void Licensed(user.ServoLicense sl)
        {
            TrialPanel.Visible = false;
            UnlicensedPanel.Visible = false;
            LicensePanel.Visible = true;           
            LoadLicensedInfo (sl);
        }


        /// <summary>
        /// Three cache and change calls run before the license is read. Afterwards exactly one of
        /// the trial, unlicensed and licensed panels is visible, and every state other than Valid
        /// and Trial falls to the unlicensed panel.
        /// </summary>
        private void LoadLicenseInfo(Guid AcctId)
        {

            user.GladEntProfile.ClearSettingCache();
            user.GladTeamsManager.OnTeamChanged();
            user.GladCloudDomain.OnTeamConfigureChanged(AcctId);
            
            user.ServoLicense sl = user.MyLannoLixClusterLicenseMgr.GetServoLicense(AcctId);

            UpgradeBtn.Visible = true;

            if (sl.State == ServoLicenseState.Valid)
            {
                Licensed(sl);
                return;
            }

            if (sl.State != ServoLicenseState.Trial)
            {
                TrialPanel.Visible = false;
                UnlicensedPanel.Visible = true;
                LicensePanel.Visible = false;
                return;
            }
            else
            {
                int days_left = sl.DaysLeft;
                TrialPanel.Visible = true;
                UnlicensedPanel.Visible = false;
                LicensePanel.Visible = false;
                // The label gets the raw day count, and only the progress-bar math below uses the
                // clamped value. So 45 days shows "45" with a 0% bar, and -3 shows "-3" with a
                // full bar.
                TrialLeft.Text = days_left + "";

                if (days_left > 30)
                    days_left = 30;

                if (days_left <= 0)
                    days_left = 0;
                
                // Integer arithmetic over a 30-day window. With 12 days left, (30 - 12) * 100 / 30
                // = 60, and 12 falls in the 10 to 19 band, so ProColor becomes
                // "progress-bar-warning".
                ProPercent.Text = (((30 - days_left) * 100) / 30) + "";
                // 20 or more days left uses the success class, 10 to 19 the warning class, and
                // fewer than 10 the danger class.
                if (days_left >= 20)
                    ProColor.Text = "progress-bar-success";
                else if (days_left >= 10)
                    ProColor.Text = "progress-bar-warning";
                else
                    ProColor.Text = "progress-bar-danger";
                return;
            }
        }

        /// <summary>
        /// Strings of 16 characters or fewer become eight asterisks. Longer strings keep their
        /// first and last eight characters around 18 asterisks, so a 20-character string displays
        /// as 8 + 18 + 8 = 34 characters.
        /// </summary>
        private string EncryptDisplayString(string s)
        {
            if (s.Length <= 16)
                return "********";

            return s.Substring(0, 8) + "******************" + s.Substring(s.Length - 8);
        }

        private void LoadLicensedInfo(user.ServoLicense sl)
        {
            SEdition.Text = sl.SEdition + " Edition";
            LicenseCount.Text = sl.UserPlan.ToString();
            // Only string-based licenses show the masked string, the days left and the licensee.
            // Otherwise that sub-panel is hidden, and only the edition and user count appear.
            if (sl.LicensedByString)
            {
                LicenseStringPanel.Visible = true;
                LicenseStringDisplay.Text = EncryptDisplayString(sl.LicenseString);
                LicExpiration.Text = sl.DaysLeft + " " + LocDay.Text;
                LicTo.Text = sl.LicensedTo;
            }
            else
            {
                LicenseStringPanel.Visible = false;
            }
        }

        /// <summary>
        /// Switches back to the read-only view. UpgradeNow_Click also calls this after a successful
        /// save so that the updated labels show.
        /// </summary>
        protected void CancelUpgrade_Click(object sender, System.EventArgs e)
        {

            InfoPanel.Visible = true;
            EditGeneral.Visible = false;
        }

        protected void EditGeneral_Click(object sender, System.EventArgs e)
        {
            InfoPanel.Visible = false;
            EditGeneral.Visible = true;
        }

        /// <summary>
        /// Checks the URL, admin email, password and cluster name in that order, and reports only
        /// the first empty one. Any exception in the try, from the remote query or a settings
        /// write, replaces the message with a generic failure text and leaves the edit panel open.
        /// </summary>
        protected void UpgradeNow_Click(object sender, System.EventArgs e)
        {

            try
            {
                if (string.IsNullOrEmpty(NewClusterUrl.Text))
                {
                    ErrorMessage.Text = LocMisExtURL.Text;//"Missing external url";
                    return;
                }

                if (string.IsNullOrEmpty(NewClusterAdminEmail.Text))
                {
                    ErrorMessage.Text = LocMisExtAdmEma.Text; //"Missing admin email";
                    return;
                }

                if (string.IsNullOrEmpty(ClusterAdminPassword.Text))
                {
                    ErrorMessage.Text = LocMisExtAdmPas.Text;//"Missing admin password";
                    return;
                }

                if (string.IsNullOrEmpty(NewClusterName.Text))
                {
                    ErrorMessage.Text = LocMisCluNam.Text;// "Missing cluster name";
                    return;
                }

                if (NewClusterUrl.Text.EndsWith("/"))
                    NewClusterUrl.Text = NewClusterUrl.Text.Substring(0, NewClusterUrl.Text.Length - 1);

                // A null result and an unsuccessful result are reported separately, and only the
                // unsuccessful one adds a reason from the remote side.
                QueryClusterResult r = RemoteCluster.QueryCluster(NewClusterUrl.Text, NewClusterAdminEmail.Text, ClusterAdminPassword.Text, true); 

                if (r == null)
                {
                    ErrorMessage.Text = LocFaiToAppSet.Text;// "Failed to access the cluster, please check the url address, administrator email and password";
                    return;
                }

                if (!r.Success)
                {
                    ErrorMessage.Text = LocFaiToAppSet.Text + " " + r.Reason;
                    return;
                }
                
                // When RegisterCluster returns true it has set m_Acct, which the next lines depend
                // on. When it returns false it has already written its own message to
                // ErrorMessage.
                if (RegisterCluster(r))
                {
                    // These settings are keyed by the account resolved from the cluster's returned
                    // id, not by the aid the page was opened with. The URL-to-farm mapping written
                    // below is keyed by the lower-cased URL.
                    user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "HostedFarmID", r.HostFarmId, "acct_info");
                    user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "ExtDNS", NewClusterUrl.Text, "acct_info");
                    user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "ClusterName", NewClusterName.Text, "acct_info");

                    // HostedAdminId is written only when the cluster returned one, so an earlier
                    // value stays otherwise.
                    if(!string.IsNullOrEmpty(r.Context1 ))
                        user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "HostedAdminId", r.Context1, "acct_info");


                    //  handle registration of for Cloud API
                    ClusterSettings.AddOrUpdateSetting(NewClusterUrl.Text.ToLower(), r.HostFarmId, "register_hosted_instances");

                    // The labels are refreshed here because Page_Load skips postbacks and would
                    // not update them.
                    ClusterUrl.Text = NewClusterUrl.Text;
                    ClusterName.Text = NewClusterName.Text;
                    ClusterAdminEmail.Text = NewClusterAdminEmail.Text;

                    // A licensed account adds its user plan to the company's license total and the
                    // page stays. An unlicensed account sends the user to the assignment page, but
                    // only when GetUnassignedLic reports at least one free license.
                    if (!HandleLicensedGCE(m_Acct))
                    {
                        if (GetUnassignedLic() > 0)
                        {
                            Response.Redirect("/management/AssignGCEAccountLic.aspx?aid=" + m_Acct.AccountId);
                            return;
                        }
                    }
                }
                else
                {
                    return;
                }
            }

            catch (Exception ex)
            {

                ErrorMessage.Text = LocFaiToAppTheSet.Text; //"Failed to update current server";
                return;
            }

            // Reached only after a successful registration that did not redirect, since every
            // failure path above returns early.
            CancelUpgrade_Click(sender, e);
        }


        /// <summary>
        /// Free licenses are the company's LicenseLine setting (0 when missing or not a number)
        /// minus the UserPlan sum of its accounts whose status equals "licensed", ignoring case.
        /// With a LicenseLine of 50 and licensed plans of 10 and 25, a trial account of 5 is
        /// skipped and the result is 50 - 35 = 15. The result can be negative, and any exception
        /// returns 0.
        /// </summary>
        private int GetUnassignedLic()
        {
            int total_lic = 0;
            try
            {
                string TotalLicense = ClusterSettings.GetSingleUserSetting(base.PageCompanyId, "LicenseLine", "acct_info");
                int LicenseLine = 0;
                if (!string.IsNullOrEmpty(TotalLicense))
                {
                    int.TryParse(TotalLicense, out LicenseLine);
                }

                
                List<GladGCEAccount> Accts = GladGCEAccountMgr.GetAllPartnerGCEAccounts(base.PageCompanyId.ToString());

                int registered_lic = 0;
                foreach (GladGCEAccount Acct in Accts)
                {
                    int lic_line = 0;

                    if (string.Compare(Acct.AccountStatus, EntAccountStatus.licensed.ToString(), true) != 0)
                        continue;

                    int.TryParse(Acct.UserPlan, out lic_line);

                    registered_lic += lic_line;
                }
                total_lic = LicenseLine - registered_lic;

            }
            catch (Exception ex)
            {
            }

            return total_lic;
        }

        /// <summary>
        /// Returns false only for accounts that are not licensed. For licensed ones, the account's
        /// UserPlan is added to the company's LicenseLine, so 40 plus a plan of 10 stores "50", and
        /// an unparsable plan adds 0.
        /// </summary>
        private bool HandleLicensedGCE (GladGCEAccount Acct)
        {
            if (string.Compare(Acct.AccountStatus, EntAccountStatus.licensed.ToString(), true) != 0)
                return false;

            try
            {
                string TotalLicense = ClusterSettings.GetSingleUserSetting(base.PageCompanyId, "LicenseLine", "acct_info");
                int LicenseLine = 0;
                if (!string.IsNullOrEmpty(TotalLicense))
                {
                    int.TryParse(TotalLicense, out LicenseLine);
                }
                int SomeUserLicense = 0;
                int.TryParse(Acct.UserPlan, out SomeUserLicense);
                LicenseLine += SomeUserLicense;

                ClusterSettings.AddOrUpdateUserSetting (base.PageCompanyId, "LicenseLine", LicenseLine.ToString(), "acct_info");
            }
            catch (Exception ex)
            {
                Response.Redirect("/management/PartnerLoginPage.aspx");
            }

            return true;
        }

        /// <summary>
        /// Finds the account for the id in the remote result. If there is none, it seeds settings:
        /// an entry under m_TagEntAccounts mapping the id to the host name, the plan, status and
        /// endpoint reported by the cluster, fixed price and user-count defaults, and RemoteAccount
        /// "True". It then reads the account back, so it returns null if the manager still finds
        /// nothing.
        /// </summary>
        GladGCEAccount getOrCreateEntAccount(user.QueryClusterResult r)
        {
            // Each ':' in the returned id becomes '+' before decryption. The decrypted text must
            // be a GUID, since new Guid below throws on anything else.
            string entGuid = user.AccessTicket.Decrypt(r.ClusterId.Replace(":", "+"), 1);


            user.GladGCEAccount Acct = user.GladGCEAccountMgr.GetGCEAccount(entGuid);
            // An existing account is returned as it is, so its stored plan, status and prices are
            // not overwritten when it is registered again.
            if (Acct != null)
                return Acct;

            Guid g1 = new Guid(entGuid);

            ClusterSettings.AddOrUpdateSetting(g1.ToString(), r.HostName, ClusterSettings.m_TagEntAccounts);
            ClusterSettings.AddOrUpdateUserSetting(g1, "UserPlan", r.UserPlan.ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "AccountStatus", r.AccountStatus, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "ClusterRegisterEEP", r.EntEndPoint, "acct_info");

            ClusterSettings.AddOrUpdateUserSetting(g1, "EntUserPrice", "59.99", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "EntSupportrPrice","19.99", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "SPUserPrice", "2.99", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "SPUserCount", "100", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "ENTUserCount", "10", "acct_info");

            ClusterSettings.AddOrUpdateUserSetting(g1, "RemoteAccount", "True", "acct_info");

            return user.GladGCEAccountMgr.GetGCEAccount(entGuid);

        }

        /// <summary>
        /// Refuses only when another partner already holds the account and the account is licensed,
        /// so an unlicensed account held by another partner is taken over. On success it records
        /// this company as PartnerId along with the memo, admin email and endpoint, then clears the
        /// company's cached cluster list and writes an audit entry.
        /// </summary>
        private bool RegisterCluster(user.QueryClusterResult r)
        {
            string entGuid = user.AccessTicket.Decrypt(r.ClusterId.Replace(":", "+"), 1);


            user.GladGCEAccount Acct = getOrCreateEntAccount(r);

            if (Acct == null)
            {
                 ErrorMessage.Text = LocCanNotLocCluInf.Text; //"Cannot locate the cluster";
                 return false;
            }

            m_Acct = Acct;
            string existPid = ClusterSettings.GetSingleUserSetting(new Guid(entGuid), "PartnerId", "acct_info");
            // Partner ids are compared as strings, ignoring case, against the string form of the
            // current company GUID.
            if (!string.IsNullOrEmpty(existPid) && string.Compare (existPid, base.PageCompanyId.ToString (), true) != 0)
            {
               GladReseller p1 = GladResellerMgr.GetReseller(new Guid(existPid));
               if (string.Compare(Acct.AccountStatus, EntAccountStatus.licensed.ToString(), true) == 0)
               {
                   // The message names the cluster id and the email of the partner that holds the
                   // cluster.
                   ErrorMessage.Text = LocCluHasAlrBeeReg.Text + " " + entGuid + "," + p1.Email; //"Cluster has already been registered by " + entGuid + "," + p1.Email
                   return false;
               }
            }

            ClusterSettings.AddOrUpdateSetting(entGuid, r.HostName, ClusterSettings.m_TagEntAccounts);
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), "PartnerId", base.PageCompanyId.ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), "Memo", NewClusterName.Text, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), ClusterSettings.m_AdminEmail, NewClusterAdminEmail.Text, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), "TargetEndPoint", r.EntEndPoint, "acct_info");


            // The cached RegisteredGCEList setting is deleted and the account list is fetched
            // again. Failures in either step are ignored, so they cannot undo the registration
            // written above.
            try
            {

                //  if we create a new account then we need to delete the cache and ping the server
                ClusterSettings.DeleteUserSetting(base.PageCompanyId, "RegisteredGCEList", "acct_info", null);
                List<GladGCEAccount> Accts = GladGCEAccountMgr.GetAllPartnerGCEAccounts(base.PageCompanyId.ToString());
            }
            catch (Exception ex)
            {
            }

            // Audit failures are swallowed, so the registration still reports success.
            try
            {
                user.GladAuditTraceMgr.AddAuditTrace(new Guid(base.RootPartnerId), base.SessionUserId, base.AccountEmail, base.SessionFullName,
                   AuditAction.AssignUsage.ToString(), entGuid);

            }
            catch (Exception ex)
            {
            }
            return true;
        }

        /// <summary>
        /// Uses the account id saved in the hidden field at first load.
        /// </summary>
        protected void UpgradeBtn_Click(object sender, System.EventArgs e)
        {
            Response.Redirect("MTUpgradeLicense.aspx?child=1&aid=" + AcctId.Value);
        }

        protected void Button1_Click(object sender, System.EventArgs e)
        {
        }
    }
}
