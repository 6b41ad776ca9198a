/*
 * Shows and edits one partner company's account, identified by the companyid query value, which is
 * kept in a hidden field so postbacks still have it. First load binds the clusters and
 * hosted-teams repeaters and fills the status, agent and backup dropdowns. LoadCompanyInfo then
 * reads the company's "acct_info" settings, works out license and storage usage lines and loads
 * recent tickets. ApplySettingBtn_Click writes the edited values back and calls LoadCompanyInfo
 * again. The dropdowns must be filled before LoadCompanyInfo, because it selects their items by
 * index and by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;
using System.Configuration;
using System.Web.Security;

namespace WelreTor
{
    public partial class PartnerAssets : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            WebAppPanel webApp = this.Master as WebAppPanel;
            if (webApp != null)
            {
                webApp.style = "";
            }

            if (IsValidRSession == false || IsTallanorEmployee == false)
            {
                PartnerLogout();
                return;
            }

            if (this.Page.IsPostBack == true)
                return;

            // The id must be a GUID string: LoadTeams parses it with new Guid outside any try, so
            // a missing or malformed value throws there.
            string id = Request.QueryString["companyid"];

            HiddenFieldCompanyId.Value = id; 

            LoadClusters();
            LoadTeams();

            // The item order is relied on: LoadCompanyInfo selects indexes 0 to 3 for an empty
            // status, "payfailed", "disabled" and "skip". These values are what
            // ApplySettingBtn_Click saves as account_status.
            NewPartnerStatus.Items.Add(new ListItem("Good", ""));
            NewPartnerStatus.Items.Add(new ListItem("Payment Failed", "payfailed"));
            NewPartnerStatus.Items.Add(new ListItem("Disabled", "disabled"));
            NewPartnerStatus.Items.Add(new ListItem("Skipped for scan", "skip"));

            // Index 0, which has an empty value, is selected when no agent is assigned.
            NewAgent.Items.Add(new ListItem("none", ""));

            CloudBackupStatus.Items.Add(new ListItem("True", "True"));
            CloudBackupStatus.Items.Add(new ListItem("False", "False"));


            // The setting is a ";"-separated list of "name,other" pairs. Only entries with exactly
            // two comma parts add an agent, using the first part as both text and value, so
            // "a,b;c" adds only "a".
            string empList = ConfigurationManager.AppSettings["TallanorEmplyees"];
            if (string.IsNullOrEmpty(empList) == false)
            {
                string[] tmpList = empList.Split(';');
                foreach (string oneEmp in tmpList)
                {
                    string[] oneEmpParts = oneEmp.Split(',');
                    if (oneEmpParts.Length != 2)
                        continue;

                    NewAgent.Items.Add(new ListItem(oneEmpParts[0], oneEmpParts[0]));
                }
            }

            LoadCompanyInfo();
        }

        /// <summary>
        /// Turns a timestamp string into the largest nonzero unit of elapsed time: 3 days 5 hours
        /// gives "3" plus StrDaysAgo, and 2 hours 40 minutes gives "2" plus StrHoursAgo.
        /// </summary>
        private string GetReadableTime(string t)
        { 
            DateTime dateCreated = DateTime.Now;
            // If parsing fails, TryParse sets dateCreated to DateTime.MinValue, so the gap exceeds
            // 10000 days and StrNever is returned.
            DateTime.TryParse(t, out dateCreated);

            DateTime dateNow = DateTime.Now;
            TimeSpan dateInterval = dateNow - dateCreated;
            // A future timestamp is clamped to a 10-tick span, which lands in the
            // less-than-a-minute case.
            if (dateNow.Ticks < dateCreated.Ticks)
                dateInterval = new TimeSpan(10);

            if (dateInterval.Days > 0)
            {
                if (dateInterval.Days > 10000)
                {
                    return StrNever.Text;
                }
                else
                    return dateInterval.Days + StrDaysAgo.Text;
            }
            else if (dateInterval.Hours > 0)
                return dateInterval.Hours + StrHoursAgo.Text;
            else if (dateInterval.Minutes > 0)
                return dateInterval.Minutes + StrMinsAgo.Text;
            else
                return StrLessMin.Text; 
        }

        /// <summary>
        /// Shows "used/limit" for self-hosted licenses, with the limit taken from LicenseLine. An
        /// empty or non-numeric limit counts as 0. Any exception, such as one from an invalid
        /// company id, leaves both controls unchanged.
        /// </summary>
        protected void LoadSelfHostedLicense()
        {
            try
            {
                string lLicValue = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "LicenseLine", "acct_info");
                int lLic = 0;
                if (string.IsNullOrEmpty(lLicValue) == false)
                {
                    int.TryParse(lLicValue, out lLic);
                }

                this.SelfHostedLicense.Text = user.GladResellerMgr.GetUsedLicenseCount(HiddenFieldCompanyId.Value) + "/" + lLic;

                this.NewSelfHostLic.Text = lLic + "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sums the user plans and quotas of licensed hosted teams not flagged RegistedHosted, adds
        /// the self-hosted totals, and shows the results against the stored user and storage
        /// limits.
        /// </summary>
        protected void LoadHostedLicense()
        { 
            int totalHostedCount = 0;
            int testHostedCount = 0;
            // When AssignedHostedCluster has any value, every team is treated as not
            // registered-hosted and the S-prefixed limit keys are read instead.
            string isSingleCluster = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "AssignedHostedCluster", "acct_info");

            List<GladTeam> myHostedTeams = HostedTenants.GetHostedTenants(new Guid(HiddenFieldCompanyId.Value));

            if (myHostedTeams == null)
            {
                this.HostedLicense.Text = LocFaiToLoa.Text;
                return;
            }

            foreach (GladTeam oneTeam in myHostedTeams)
            {
                if (!string.IsNullOrEmpty(isSingleCluster))
                    oneTeam.RegistedHosted = false;

                // These comparisons are case-sensitive. "InTrial" teams, and teams in any status
                // other than "licensed", add nothing.
                if (string.Compare(oneTeam.HostedStatus, "InTrial") == 0)
                    continue;
                else if (string.Compare(oneTeam.HostedStatus, "licensed") == 0)
                {
                    if (oneTeam.RegistedHosted == false)
                    {
                        int count = 0;
                        // A non-numeric UserPlan adds no users, but the team's Quota below is
                        // still added. For example, licensed teams with plans "10" and "5" and
                        // quotas 50 and 20 give 15 users and 70 GB before the self-hosted totals.
                        try { count = int.Parse(oneTeam.UserPlan); totalHostedCount += count; }
                        catch (Exception) { }

                        testHostedCount += (int)oneTeam.Quota;
                    }
                }
            }

            int totalSelfHosted = 0;

            int yUsersCount=0;
            // totalSelfHosted from this call is added to both the user total and the storage
            // total.
            int yGBUsed = GladResellerMgr.GetUsedLicenseCountEx(new Guid(HiddenFieldCompanyId.Value).ToString(), out yUsersCount, out totalSelfHosted);
            testHostedCount += totalSelfHosted;
            totalHostedCount += totalSelfHosted;


            int overRallUsers = 0;

            try
            {
                string licValue = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "HostedUserLicenseLine", "acct_info");
                if (!string.IsNullOrEmpty(isSingleCluster))
                    licValue = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "SHostedUserLicenseLine", "acct_info");

                if (!string.IsNullOrEmpty(licValue))
                {
                    int.TryParse(licValue, out overRallUsers);
                }

                // Shown as "used/limit", e.g. "15/20"; an empty or non-numeric limit shows as 0.
                this.HostedLicense.Text = totalHostedCount + "/" + overRallUsers;

                this.NewHostLic.Text = overRallUsers + "";
            }
            catch (Exception)
            {
            }

            try
            {
                int overRallHostedStorage = 0;
                string licHostedValue = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "HostedStorageLine", "acct_info");
                if (!string.IsNullOrEmpty(isSingleCluster))
                    licHostedValue = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "SHostedStorageLine", "acct_info");

                if (string.IsNullOrEmpty(licHostedValue) == false)
                {
                    int.TryParse(licHostedValue, out overRallHostedStorage);
                }

                // In either mode the storage limit is the stored line plus 100 GB per allowed
                // hosted user, so a line of 500 with 10 users gives 1500.
                if (this.SessionAdvancedMode == true)
                    overRallHostedStorage += 100 * overRallUsers;
                else
                    overRallHostedStorage += 100 * overRallUsers;

                this.HostedStorage.Text = testHostedCount + "/" + overRallHostedStorage + " (GB)";

                // The edit box receives this computed limit, including the per-user addition,
                // rather than the raw stored line.
                this.NewStorageLic.Text = overRallHostedStorage + "";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Calls the license loaders first, then reads the display settings and maps them onto the
        /// edit controls. Contact details and tickets come last, from the partner record.
        /// </summary>
        private void LoadCompanyInfo()
        {
            LoadHostedLicense();
            LoadSelfHostedLicense();

            this.PaypalId.Text = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "PaypalProfileId", "acct_info");
            this.AssignedAgent.Text = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "AssignedAgent", "acct_info");
            this.AccountStatus.Text = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "account_status", "acct_info");
            CloudBackupAllowed.Text = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "$BackupAllowed", "acct_info");
            GroupName.Text = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "GroupId", "acct_info");

            GroupId.Text = GroupName.Text;

            // An empty backup setting falls back to the LocFal text, and the dropdown is then
            // selected by that text. The stored or fallback value must therefore equal "True" or
            // "False".
            if (string.IsNullOrEmpty(CloudBackupAllowed.Text))
                CloudBackupAllowed.Text = LocFal.Text;

            CloudBackupStatus.SelectedValue = CloudBackupAllowed.Text;

            if (string.IsNullOrEmpty(AssignedAgent.Text) == false)
            {
                // The match is case-insensitive because ApplySettingBtn_Click stores the agent
                // lowercased, while the dropdown keeps the configured case.
                ListItem agentItem = NewAgent.Items.Cast<ListItem>().FirstOrDefault(i => string.Compare(i.Value, AssignedAgent.Text, true) == 0);
                NewAgent.SelectedValue = agentItem != null ? agentItem.Value : AssignedAgent.Text;
            }
            else
                NewAgent.SelectedIndex = 0;

            // Each status code is replaced by a localized label and its matching dropdown index.
            // Any other non-empty value is shown as stored and leaves the selection unchanged.
            if (string.IsNullOrEmpty(this.AccountStatus.Text))
            {
                this.AccountStatus.Text = LocGoo.Text;
                NewPartnerStatus.SelectedIndex = 0;
            }
            else if (this.AccountStatus.Text == "payfailed")
            {
                this.AccountStatus.Text = LocPayFai.Text;
                NewPartnerStatus.SelectedIndex = 1;
            }
            else if (this.AccountStatus.Text == "disabled")
            {
                this.AccountStatus.Text = LocDis.Text;
                NewPartnerStatus.SelectedIndex = 2;
            }
            else if (this.AccountStatus.Text == "skip")
            {
                this.AccountStatus.Text = LocSkiForSca.Text;
                NewPartnerStatus.SelectedIndex = 3;
            }

            user.GladCloudDomain.OnTeamConfigureChanged(new Guid(HiddenFieldCompanyId.Value));

            try
            {
                // The first partner with this CompanyId fills the contact labels. Tickets are then
                // looked up with whatever Email holds, and any exception silently skips the rest.
                List<GladReseller> resellers = ResellerTable.QueryPartners("CompanyId", "=", HiddenFieldCompanyId.Value);
                if (resellers != null && resellers.Count > 0)
                {
                    this.CompanyName.Text = resellers[0].CompanyName;
                    this.ContactName.Text = resellers[0].ContactName;
                    this.Email.Text = resellers[0].Email;
                }

                LoadRecentTickets(Email.Text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Binds every partner GCE account, active or not. usersCount totals UserPlan only over
        /// accounts whose status matches "active" case-insensitively, and a non-numeric plan counts
        /// as 0.
        /// </summary>
        private void LoadClusters()
        {
            List<user.GladGCEAccount> teams = user.GladGCEAccountMgr.GetAllPartnerGCEAccounts(HiddenFieldCompanyId.Value);

            int usersCount = 0;
            
            foreach (user.GladGCEAccount oneTeam in teams)
            {
                int userCount = 0;
                if (string.Compare(oneTeam.AccountStatus, EntAccountStatus.active.ToString(), true) != 0)
                    continue;

                int.TryParse(oneTeam.UserPlan, out userCount);

                usersCount += userCount;
            }

            UsersRepeater.DataSource = teams;
            UsersRepeater.DataBind(); 
        }

        /// <summary>
        /// Prepares hosted teams for the second repeater in two passes: the first sets display
        /// fields and licensing totals, and the second labels each team's storage provider.
        /// </summary>
        protected void LoadTeams()
        {
            int totalCount = 0;
            int testHostedCount = 0;
            int testSingleCount = 0;

            string isSingleCluster = user.ClusterSettings.GetSingleUserSetting(new Guid(HiddenFieldCompanyId.Value), "AssignedHostedCluster", "acct_info");
            List<GladTeam> myHostedTeams = HostedTenants.GetHostedTenants(new Guid(HiddenFieldCompanyId.Value));

            if (myHostedTeams == null)
                return;

            foreach (GladTeam oneTeam in myHostedTeams)
            {
                // This runs before the trial check, so teams in trial also get a used-size string,
                // but they skip the CustDNS step below.
                oneTeam.UsedString = this.FormatBytes(oneTeam.QuotaUsed);

                if (!string.IsNullOrEmpty(isSingleCluster))
                    oneTeam.RegistedHosted = false;

                if (string.Compare(oneTeam.HostedStatus, "InTrial") == 0)
                    continue;
                else if (string.Compare(oneTeam.HostedStatus, "licensed") == 0)
                {
                    if (oneTeam.RegistedHosted == false)
                    {
                        int count = 0;
                        try { count = int.Parse(oneTeam.UserPlan); totalCount += count; }
                        catch (Exception) { }
                        testHostedCount += (int)oneTeam.Quota;
                    }
                }

                // A CustDNS without a scheme separator is replaced by AccessPoint.
                if (oneTeam.CustDNS.Contains("://") == false)
                    oneTeam.CustDNS = oneTeam.AccessPoint;
            }

            foreach (GladTeam oneTeam in myHostedTeams)
            {
                // Teams with no home storage setting keep whatever provider fields they already
                // had.
                string s3Config = user.ClusterSettings.GetSingleUserSetting(oneTeam.DomainId, Common.HomeStorageServiceString, "service_storage");

                if (string.IsNullOrEmpty(s3Config))
                    continue;

                try
                {
                    VelteZoDescriptor gSDes = new VelteZoDescriptor();
                    gSDes.fromXml(s3Config);

                    // The provider key is the third segment from the end of the endpoint split on
                    // "/", so "x/gladazure/y/z" gives "gladazure". An endpoint with fewer than
                    // three segments throws, and the catch leaves that team unlabeled.
                    string[] parts = gSDes.Endpoint.Split('/');
                    string gEp = parts[parts.Length - 3];

                    // Only the "gladfilesvr" key counts as non-cloud storage. The keys below are
                    // compared case-insensitively.
                    if (string.Compare(gEp, "gladfilesvr", true) == 0)
                    { oneTeam.IsCloudStorage = false; }
                    else
                    {
                        oneTeam.IsCloudStorage = true;
                    }

                    if (string.Compare(gEp, "gladfilesvr", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocLocSto.Text;
                    }
                    else if (string.Compare(gEp, "gladstor", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocS3Sto.Text;
                    }
                    else if (string.Compare(gEp, "gladopens", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocOpeSta.Text;
                    }
                    else if (string.Compare(gEp, "googlestor", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocGooCloSto.Text;
                    }
                    else if (string.Compare(gEp, "gladazure", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocWinAzu.Text;
                    }
                    else if (string.Compare(gEp, "glads3clone", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocS3Clo.Text;
                    }
                    else if (string.Compare(gEp, "wasabi", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocWasSto.Text;
                    }
                    else if (string.Compare(gEp, "gladbrasavex", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocNir.Text;
                    }
                    else if (string.Compare(gEp, "gladhp", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocOpeStaWitKey.Text;
                    }
                    else if (string.Compare(gEp, "gladatmos2", true) == 0)
                    {
                        oneTeam.StorageProviderId = LocEMCATM2.Text;
                    }
                    else
                    {
                        // Unknown keys are shown as the raw segment.
                        oneTeam.StorageProviderId = gEp;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Bound after both passes so the rows show the updated fields.
            UsersRepeater1.DataSource = myHostedTeams;
            UsersRepeater1.DataBind(); 
        }
        
        /// <summary>
        /// Scales by the largest of GB, MB, KB or bytes that the value reaches: 3221225472 gives "3
        /// GB", 1536 gives "1.5 KB", and zero or negative gives "0 Bytes".
        /// </summary>
        public string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            long unit = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (string suffix in Suffix)
            {
                if (bytes >= unit) return string.Format("{0:##.##} {1}", decimal.Divide(bytes, unit), suffix);
                unit /= 1024;
            }
            return "0 Bytes";
        }

        /// <summary>
        /// 2560 gives "2.5 TB"; 1024 or less stays in GB.
        /// </summary>
        public string FormatGBytes(long gb)
        {
            if (gb > 1024)
            {
                return string.Format("{0:##.##} {1}", decimal.Divide(gb, 1024), "TB");
            }
            else
            {
                return string.Format("{0} {1}", gb, "GB");
            }
        }

        /// <summary>
        /// Zero means no limit and is shown with a fixed, non-localized "Unlimited".
        /// </summary>
        public string FormatGBytesOfUsed(long gb)
        {
            if (gb == 0)
            {
                return "Unlimited";
            }

            return FormatGBytes(gb);
        }

        /// <summary>
        /// Saves all seven settings straight from the controls, with the agent lowercased and the
        /// number boxes unchecked. A non-numeric limit is read back as 0 by the loaders. Reloading
        /// afterwards refreshes the labels and selections.
        /// </summary>
        protected void ApplySettingBtn_Click(object sender, EventArgs e)
        {
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "AssignedAgent", NewAgent.SelectedValue.ToLower(), "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "account_status", NewPartnerStatus.SelectedValue, "acct_info");

            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "HostedStorageLine", NewStorageLic.Text, "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "HostedUserLicenseLine", NewHostLic.Text, "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "LicenseLine", NewSelfHostLic.Text, "acct_info");
            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "$BackupAllowed", CloudBackupStatus.SelectedValue, "acct_info");

            user.ClusterSettings.AddOrUpdateUserSetting(new Guid(HiddenFieldCompanyId.Value), "GroupId", GroupId.Text, "acct_info");

            LoadCompanyInfo();
        }

        /// <summary>
        /// A null ticket list shows an error and leaves the repeater and count as they were.
        /// Otherwise both timestamps become relative strings before binding.
        /// </summary>
        private void LoadRecentTickets(string email)
        { 
            List<ZenTicket> myTicket = ZenDesk.GetPartnerTickets(email);

            if(myTicket==null)
            {
                ErrorMessage.Text = LocFaiToLoaTic.Text ;
                return;
            }

            foreach (ZenTicket oneTicket in myTicket)
            {
                oneTicket.CreateTime = GetReadableTime(oneTicket.created_at);
                oneTicket.UpdateTime = GetReadableTime(oneTicket.updated_at);
            }

            this.TicketRepeater.DataSource = myTicket;
            this.TicketRepeater.DataBind();

            this.RecentTickets.Text =  myTicket.Count + "";
        }
    }
}
