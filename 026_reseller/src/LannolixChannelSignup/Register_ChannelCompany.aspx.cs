/*
 * Handles a channel-company registration form. On the button click it requires a non-blank name
 * and URL, and rejects any name or URL already held by an existing channel-company partner,
 * ignoring case. It then stores a new partner record and redirects to the company list. Each
 * validation failure sets ErrorMsg and ends the click without saving.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PipeDriveLib;
using WelreTor;

using System.Web.Caching;


namespace LannolixChannelSignup
{
    public partial class RegisterChannelCompany : BasePage
    {
        public String ErrorMsg
        {
            get;
            set;
        }
        /// <summary>
        /// Joins messages with "; ", so failures A then B give "A; B". Each check here returns
        /// after appending, so one click adds at most one message.
        /// </summary>
        public void AppendErrorMsg(String msg)
        {
            if (String.IsNullOrEmpty(ErrorMsg))
            {
                ErrorMsg = msg;
            }
            else
            {
                ErrorMsg = ErrorMsg + "; " + msg;
            }
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
        protected void BtnRegisterCompany_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(formGroupCompanyName.Text.Trim()))
            {
                AppendErrorMsg("Company name can not be empty.");
                return;
            }

            if (String.IsNullOrEmpty(formGroupCompanyUrl.Text.Trim()))
            {
                AppendErrorMsg("Company URL can not be empty.");
                return;
            }

            // The one Guid is passed to AddPartner twice. It also builds the generated email
            // address and, with the current ticks, the input to the MD5 password hash.
            Guid userGuid = Guid.NewGuid();


            String company = formGroupCompanyName.Text.Trim();
            String Role = "Partner";
            String addr1 = formGroupCompanyAddr1.Text.Trim();
            String addr2 = formGroupCompanyAddr2.Text.Trim();
            String city = formGroupCompanyCity.Text.Trim();
            String state = formGroupCompanyState.Text.Trim();
            String zip = formGroupCompanyZip.Text.Trim();
            String url = formGroupCompanyUrl.Text.Trim();


            // Duplicates are looked up only among partners whose Role equals
            // Utility.RoleChannelCompany. A null list counts as no existing partners.
            List<user.GladReseller> list = user.ResellerTable.QueryPartners("Role", "=", Utility.RoleChannelCompany);

            if(list != null)
            {
                foreach(user.GladReseller search in list)
                {
                    // Trimmed input is compared against stored values as they are.
                    if(string.Equals(company, search.CompanyName,StringComparison.OrdinalIgnoreCase))
                    {
                        AppendErrorMsg("Company name already registered");
                        return;
                    }
                    if (string.Equals(url, search.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        AppendErrorMsg("Company url already in use");
                        return;
                    }
                }
            }
            user.ResellerTable.AddPartner(userGuid, company, Role, addr1, addr2, city, state, zip, "", "", "", url, userGuid.ToString("N") + "@channel-signup.example", user.AccessTicket.HashPasswordForStoringInConfigFile(userGuid + "_" + DateTime.Now.Ticks, "MD5"), 0, 0, Utility.RoleChannelCompany, "", userGuid, base.PageCompanyId);

            // This line runs only after the add. A failed check returns earlier, so the page
            // re-renders instead.
            Response.Redirect("/management/mylannolix/channel/ListChannelCompany.aspx");
        }
    }
}
