/*
 * Registers a remote cluster for the current reseller company from a URL, admin email, password
 * and cluster name. UpgradeNow_Click validates the form, queries the cluster and passes the result
 * to RegisterCluster. RegisterCluster finds or creates the account through getOrCreateEntAccount
 * and claims it for this company. The click handler then writes the account's URL, name and farm
 * settings and leaves for the return page. RegisterCluster leaves the account in m_Acct for the
 * click handler, so it has to run first.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    public partial class MTRemoteRegister : BasePage
    {
        /// <summary>
        /// Filled by RegisterCluster before it returns true; UpgradeNow_Click reads it only after
        /// that.
        /// </summary>
        private GladGCEAccount m_Acct = null;
        /// <summary>
        /// On the first GET the URL box gets focus, and postbacks go straight to the click
        /// handlers.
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

            ClusterUrl.Focus();
            SetFocus(ClusterUrl);
        }

        /// <summary>
        /// Checks the URL, admin email, password and cluster name in that order; the first empty
        /// field sets the message and stops. Any exception in the query or the writes replaces the
        /// message with a generic failure text and keeps the user on the page.
        /// </summary>
        protected void UpgradeNow_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(ClusterUrl.Text))
                {
                    ErrorMessage.Text = LocMisExtURL.Text;// "Missing external url";
                    return;
                }

                if (string.IsNullOrEmpty(ClusterAdminEmail.Text))
                {
                    ErrorMessage.Text = LocMisExtAdmEma.Text;//"Missing admin email";
                    return;
                }

                if (string.IsNullOrEmpty(ClusterAdminPassword.Text))
                {
                    ErrorMessage.Text = LocMisExtAdmPas.Text;// "Missing admin password";
                    return;
                }

                if (string.IsNullOrEmpty(ClusterName.Text))
                {
                    ErrorMessage.Text = LocMisCluNam.Text; //"Missing cluster name";
                    return;
                }

                if (ClusterUrl.Text.EndsWith("/"))
                    ClusterUrl.Text = ClusterUrl.Text.Substring(0, ClusterUrl.Text.Length - 1);

                // A null result means no usable reply. A reply with Success false has its Reason
                // appended after a colon.
                QueryClusterResult r = RemoteCluster.QueryCluster(ClusterUrl.Text, ClusterAdminEmail.Text, ClusterAdminPassword.Text, true);

                if (r == null)
                {
                    ErrorMessage.Text = LocFaiToAppSet.Text; //"Failed to access the cluster, please check the url address, administrator email and password";
                    return;
                }

                if (!r.Success)
                {
                    ErrorMessage.Text = LocFaiToAppSet.Text + ": " + r.Reason;
                    return;
                }

                // On false, RegisterCluster has already set ErrorMessage, so the handler just
                // returns.
                if (RegisterCluster(r))
                {
                    // Stored under the account resolved from the cluster's own id. The farm
                    // mapping written below is keyed by the lower-cased URL.
                    user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "HostedFarmID", r.HostFarmId, "acct_info");
                    user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "ExtDNS", ClusterUrl.Text, "acct_info");
                    user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "ClusterName", ClusterName.Text, "acct_info");

                    // HostedAdminId is written only when the cluster returned one, so an earlier
                    // value stays otherwise.
                    if (!string.IsNullOrEmpty(r.Context1))
                        user.ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Acct.AccountId), "HostedAdminId", r.Context1, "acct_info");


                    //  handle registration of for Cloud API
                    ClusterSettings.AddOrUpdateSetting(ClusterUrl.Text.ToLower(), r.HostFarmId, "register_hosted_instances");
                    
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

            // Reached only on success. The redirect sits after the try, so the catch there does
            // not see it, and it falls back to the dashboard when PageReturnUrl is empty.
            if (!string.IsNullOrEmpty(PageReturnUrl))
                Response.Redirect(PageReturnUrl);
            else
                Response.Redirect("/management/mylannolix/MTDashboard.aspx");
        }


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
        /// Returns the existing account for the decrypted cluster id. Otherwise it seeds one from
        /// the remote result, plus fixed price and count defaults and RemoteAccount "True", and
        /// reads it back. That read may still return null, which RegisterCluster reports.
        /// </summary>
        GladGCEAccount getOrCreateEntAccount(user.QueryClusterResult r)
        {

            // Each ':' becomes '+' before decryption. The decrypted text must parse as a GUID for
            // new Guid below.
            string entGuid = user.AccessTicket.Decrypt(r.ClusterId.Replace(":", "+"), 1);


            user.GladGCEAccount Acct = user.GladGCEAccountMgr.GetGCEAccount(entGuid);
            // An existing account keeps its stored plan, status and prices.
            if (Acct != null)
                return Acct;

            Guid g1 = new Guid(entGuid);

            ClusterSettings.AddOrUpdateSetting(g1.ToString(), r.HostName, ClusterSettings.m_TagEntAccounts);
            ClusterSettings.AddOrUpdateUserSetting(g1, "UserPlan", r.UserPlan.ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "AccountStatus", r.AccountStatus, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "ClusterRegisterEEP", r.EntEndPoint, "acct_info");

            ClusterSettings.AddOrUpdateUserSetting(g1, "EntUserPrice", "59.99", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "EntSupportrPrice", "19.99", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "SPUserPrice", "2.99", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "SPUserCount", "100", "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(g1, "ENTUserCount", "10", "acct_info");

            ClusterSettings.AddOrUpdateUserSetting(g1, "RemoteAccount", "True", "acct_info");


            return user.GladGCEAccountMgr.GetGCEAccount(entGuid);
        }

        /// <summary>
        /// Claims the account for this company unless another partner already holds it and it is
        /// licensed. It then writes PartnerId, the memo, the admin email and the endpoint, clears
        /// the cached RegisteredGCEList, and records an audit entry.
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

            // Set before the ownership check, so it can be non-null even when this method then
            // returns false.
            m_Acct = Acct;
            string existPid = ClusterSettings.GetSingleUserSetting(new Guid(entGuid), "PartnerId", "acct_info");
            // Partner ids are compared as strings, ignoring case, against this company's GUID
            // text.
            if (!string.IsNullOrEmpty(existPid) && string.Compare(existPid, base.PageCompanyId.ToString(), true) != 0)
            {
                GladReseller p1 = GladResellerMgr.GetReseller(new Guid(existPid));
                if (string.Compare(Acct.AccountStatus, EntAccountStatus.licensed.ToString(), true) == 0)
                {
                    ErrorMessage.Text = LocCluHasAlrBeeReg.Text + " " + entGuid + "," + p1.Email; //"Cluster has already been registered by " + entGuid + "," + p1.Email
                    return false;
                }
            }

            ClusterSettings.AddOrUpdateSetting(entGuid, r.HostName, ClusterSettings.m_TagEntAccounts);
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), "PartnerId", base.PageCompanyId.ToString(), "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), "Memo", ClusterName.Text, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), ClusterSettings.m_AdminEmail, ClusterAdminEmail.Text, "acct_info");
            ClusterSettings.AddOrUpdateUserSetting(new Guid(entGuid), "TargetEndPoint", r.EntEndPoint, "acct_info");


            // Deletes the cached list and fetches the accounts again. Errors are ignored, so the
            // settings written above stand.
            try
            {

                //  if we create a new account then we need to delete the cache and ping the server
                ClusterSettings.DeleteUserSetting(base.PageCompanyId, "RegisteredGCEList", "acct_info", null);
                List<GladGCEAccount> Accts = GladGCEAccountMgr.GetAllPartnerGCEAccounts(base.PageCompanyId.ToString());
            }
            catch (Exception ex)
            {
            }

            // Audit failures are swallowed, so the registration still succeeds.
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
        /// Leaves without saving, to PageReturnUrl when it is set and to the dashboard otherwise.
        /// </summary>
        protected void CancelChange_Click(object sender, System.EventArgs e)
        {
            if (!string.IsNullOrEmpty(PageReturnUrl))
                Response.Redirect(PageReturnUrl);
            else
                Response.Redirect("/management/mylannolix/MTDashboard.aspx");
        }
    }
}
