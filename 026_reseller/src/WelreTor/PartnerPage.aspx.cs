/*
 * Partner search for holders of the "[manage]" right. First load only fills the field and operator
 * dropdowns. Partners appear when a button handler calls LoadResellers, which runs the chosen
 * query, adds ticket counts and binds the repeater. Approve and delete act on the partner id
 * posted in PageDomainId and then rerun the current search. The most-tickets button fills the same
 * repeater from ticket statistics instead.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;
using System.Web.Security;

namespace WelreTor
{
    public partial class PartnersPage : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if(IsValidRSession == false || IsTallanorEmployee == false || HasRight("[manage]") == false)
            {
                PartnerLogout();
                return;
            }

			if (this.Page.IsPostBack == true)
				return;

			// Item values, not display texts, are passed to the query as field names. The last six
			// are routed to the named-value query in LoadResellers.
			FieldList.Items.Add(new ListItem("Email", "EmailLowerCase"));
			FieldList.Items.Add(new ListItem("CompanyName", "CompanyName"));
			FieldList.Items.Add(new ListItem("ContactName", "ContactName"));
			FieldList.Items.Add(new ListItem("State", "State"));
			FieldList.Items.Add(new ListItem("Phone", "Phone"));
			FieldList.Items.Add(new ListItem("ZipCode", "ZipCode"));
            FieldList.Items.Add(new ListItem("Paypal Profile ID", "PaypalProfileId"));
            FieldList.Items.Add(new ListItem("Account Status", "account_status"));
            FieldList.Items.Add(new ListItem("Assigned Agent", "AssignedAgent"));
            FieldList.Items.Add(new ListItem("MindMatrix ", "MindMatrix"));
            FieldList.Items.Add(new ListItem("Support Plan ", "SupportPlan"));
            FieldList.Items.Add(new ListItem("GroupId", "GroupId"));
            FieldList.SelectedIndex = 0;

            // The value is passed straight through as the query operator.
            OpList.Items.Add(new ListItem("Equals", "="));
            OpList.Items.Add(new ListItem("Contains", "LIKE"));
            OpList.SelectedIndex = 0;

            Contains.Text = "";
        }

        protected void LoadResellers()
        {
            int totalUsers = 0;

            // Cleared on every search, so a message from an earlier action disappears once the
            // list reloads.
            ErrorMsg.Text = "";

            List<GladReseller> resellers = null;
            string containsValue = Contains.Text;

            // Contains wraps the text in wildcards, so "acme" becomes "%acme%"; Equals uses the
            // text unchanged.
            if (OpList.SelectedValue == "LIKE")
                containsValue = "%" + Contains.Text + "%";

            // These six field values use QueryPartnersByNamedValue; every other field uses
            // QueryPartners.
            if (FieldList.SelectedValue == "PaypalProfileId" || FieldList.SelectedValue == "account_status"
                || FieldList.SelectedValue == "AssignedAgent" || FieldList.SelectedValue == "MindMatrix" 
                || FieldList.SelectedValue == "SupportPlan"  || FieldList.SelectedValue == "GroupId")
                resellers = GladResellerMgr.QueryPartnersByNamedValue(FieldList.SelectedValue, OpList.SelectedValue, containsValue);
            else
                resellers = GladResellerMgr.QueryPartners(FieldList.SelectedValue, OpList.SelectedValue, containsValue);

            if (resellers == null)
            {
                ErrorMsg.Text = this.LocFaiToLoaResLis.Text; 
                return;
            }

            foreach (GladReseller oneReseller in resellers)
            {
                // Each partner found gets its own ticket lookup; a null result leaves TicketCount
                // unchanged.
                List<ZenTicket> myTicket = ZenDesk.GetPartnerTickets(oneReseller.Email);
                if (myTicket != null)
                    oneReseller.TicketCount = myTicket.Count;
            }

            totalUsers = resellers.Count;

            // Both placeholders get the same count, because totalUsers is resellers.Count.
            UserCount.Text = this.LocNUMOfTOTParFou.Text.Replace("[$NUM]", resellers.Count.ToString()).Replace("[$TOTNUM]", totalUsers.ToString());

            UsersRepeater.DataSource = resellers;
            UsersRepeater.DataBind();
        }
         
        /// <summary>
        /// 1048576 gives "1 MB".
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

        public string FormatGBytes(long gb)
        {
            if (gb > 1024)
            {
                return string.Format("{0:##.##} {1}", decimal.Divide(gb, 1024),"TB");
            }
            else
            {
                return string.Format("{0} {1}", gb, "GB"); 
            }
        }

        public string FormatGBytesOfUsed(long gb)
        {
            if (gb == 0)
            {
                // Here zero shows the localized LocUnl text.
                return this.LocUnl.Text;
            }

            return FormatGBytes(gb);
        }

        protected void CancelChange_Click(object sender, EventArgs e)
        {
        }


        protected void Allresellers_Click(object sender, EventArgs e)
        {
			// Clears the filter text before searching, so the query runs with an empty value, or
			// with "%%" when Contains is selected.
			Contains.Text = "";
            LoadResellers();
        }
        protected void FileterUsers_Click(object sender, EventArgs e)
        {
            LoadResellers(); 
        }

        /// <summary>
        /// An unparsable PageDomainId shows LocInvPar and returns without reloading, so the message
        /// stays. If approval succeeds, the partner record is fetched for the welcome email. Any
        /// failure there is swallowed, and the list is reloaded, which clears ErrorMsg.
        /// </summary>
        protected void Approve_Click(object sender, EventArgs e)
        {
            Guid myDomainId;
            try
            {
                myDomainId = new Guid(this.PageDomainId.Value);
            }
            catch (Exception)
            {
                ErrorMsg.Text = this.LocInvPar.Text;
                return;
            }

            try
            {
                if (GladResellerMgr.ApproveReseller(myDomainId))
                {
                    GladReseller reSend = GladResellerMgr.GetReseller(myDomainId);

                    EmailUtils.SendWelcomeResellerApprove(Request, 
                        reSend.ContactName, reSend.CompanyName, reSend.Email);
                }
            }
            catch (Exception)
            {
            }
            LoadResellers(); 
        }

        /// <summary>
        /// Uses the same id check as approval. Delete errors are swallowed and the list is reloaded
        /// regardless.
        /// </summary>
        protected void DeleteTenant_Click(object sender, EventArgs e)
        {
            Guid myDomainId;
            try
            {
                myDomainId = new Guid(this.PageDomainId.Value);
            }
            catch (Exception)
            {
                ErrorMsg.Text = this.LocInvPar.Text;
                return;
            }

            try
            {
                GladResellerMgr.DeleteParter(myDomainId);
            }
            catch (Exception)
            {
            }
            LoadResellers(); 
        }

        protected void MosTicketBtn_Click(object sender, EventArgs e)
        {
            List<user.PartnerTicketsPair> pp = user.ZenDesk.GetOrgHasMostTickets();

            List<GladReseller> myRet = new List<GladReseller>();
            
            if(pp != null)
            {
                foreach(user.PartnerTicketsPair onec in pp)
                {
                    List<GladReseller> yy = GladResellerMgr.QueryPartners("EmailLowerCase", "LIKE", "%@" + onec.mOrg );
                    if(yy != null)
                    {
                        foreach(GladReseller onexy in yy)
                        {
                            onexy.TicketCount = onec.mTicketCount;
                            myRet.Add(onexy);
                        }
                    }
                }
            }

             UserCount.Text =this.LocQUAParFou.Text.Replace("[$QUANT]", myRet.Count.ToString());

            UsersRepeater.DataSource = myRet;
            UsersRepeater.DataBind();
        }
    }
}
