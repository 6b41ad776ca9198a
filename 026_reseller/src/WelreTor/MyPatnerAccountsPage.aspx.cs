/*
 * Lists the reseller accounts assigned to the signed-in account's email, each with its support
 * ticket count, in a repeater. Page_Load ends the partner session unless both the session and
 * employee checks pass, and binds only on first load, so postbacks keep the rows already bound.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    public partial class MyPatnerAccountsPage : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (IsValidRSession == false || IsTallanorEmployee == false)
            {
                PartnerLogout();
                return;
            }

            if (this.Page.IsPostBack == true)
                return;

            LoadResellers();

        }

        protected void LoadResellers()
        {
            int totalUsers = 0;

            ErrorMsg.Text = "";

            // The email is lowercased before the lookup; a null result counts as a load failure
            // and nothing is bound.
            List<GladReseller> resellers = GladResellerMgr.GetAssignedAccounts(AccountEmail.ToLower());

            if (resellers == null)
            {
                ErrorMsg.Text = this.LocFaiToLoaResLis.Text;
                return;
            }

            foreach (GladReseller oneReseller in resellers)
            {
                // Each reseller gets its own ticket lookup; a null result leaves that reseller's
                // TicketCount as it was.
                List<ZenTicket> myTicket = ZenDesk.GetPartnerTickets(oneReseller.Email);
                if (myTicket != null)
                    oneReseller.TicketCount = myTicket.Count;
            }

            totalUsers = resellers.Count;
            
            // totalUsers equals resellers.Count, so both placeholders get the same number: 3
            // resellers put 3 in both [$NUM] and [$TOTNUM].
            UserCount.Text = this.LocNUMOfTOTParFou.Text.Replace("[$NUM]", resellers.Count.ToString()).Replace("[$TOTNUM]", totalUsers.ToString());

            UsersRepeater.DataSource = resellers;
            UsersRepeater.DataBind();
        }

        /// <summary>
        /// Tries 1024^3, 1024^2, 1024, then 1 as the unit and uses the first one that bytes
        /// reaches, so 1536 gives "1.5 KB" and 5 gives "5 Bytes"; zero or negative falls through to
        /// "0 Bytes".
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
        /// Only values above 1024 switch to TB, so 1024 stays "1024 GB" and 1536 becomes "1.5 TB".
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
        /// Zero is read as no limit.
        /// </summary>
        public string FormatGBytesOfUsed(long gb)
        {
            if (gb == 0)
            {
                return "Unlimited";
            }

            return FormatGBytes(gb);
        }

        protected void CancelChange_Click(object sender, EventArgs e)
        {
        }
    }
}
