/*
 * Shows the users of the channel company named by the c query parameter, choosing the lookup by
 * the caller's role, and lets the viewer re-sort them by clicking a column header. Page_Load has
 * no postback check, so it refetches and binds on every request. That includes the postback in
 * which ColumnSortClicked then reorders that fresh list. Each column's sort direction is carried
 * only in its header's text, and clicking one column clears the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using PipeDriveLib;
using WelreTor;

using System.Web.Caching;
namespace LannolixChannelSignup
{
    public partial class ListChannelCompanyUser : BasePage
    {
        /// <summary>
        /// Filled by Page_Load on every request and re-sorted by ColumnSortClicked. It stays null
        /// when the request names no valid company or the caller passes none of the role checks.
        /// </summary>
        List<user.GladReseller> myresellers = null;

        public Guid ChannelCompanyGuid
        {
            get;
            set;
        }


        /// <summary>
        /// Keeps this default when the c parameter is missing or not a Guid, because Page_Load
        /// returns before the reseller lookup.
        /// </summary>
        public String ChanCompanyName = "the Company";
        protected void Page_Load(object sender, EventArgs e)
        {
            string c = Request.Params["c"];
            Guid guid = Guid.Empty;
            // TryParse leaves guid as Guid.Empty for a missing or malformed value, so the single
            // check below covers both cases and leaves the repeater unbound.
            Guid.TryParse(c, out guid);
            if (guid == Guid.Empty)
            {
                return;
            }

            ChannelCompanyGuid = guid;

            user.GladReseller reseller = user.GladResellerMgr.GetReseller(guid);
            ChanCompanyName = reseller.CompanyName;

            // The setting holds entries separated by ';', each read as 'email,name'. Entries
            // without exactly two comma parts are skipped, and only the first part of the others
            // goes into the quoted list.
            string emps = System.Configuration.ConfigurationManager.AppSettings["TallanorEmplyees"];

            string in_cluase = "";
            if (!String.IsNullOrEmpty(emps))
            {
                string[] emp_array = emps.Split(new char[] { ';' });
                foreach (string emp_str in emp_array)
                {
                    string[] email_name = emp_str.Split(new char[] { ',' });
                    if (email_name.Length != 2)
                        continue;

                    in_cluase += "'" + email_name[0] + "',";
                }

                in_cluase = in_cluase.TrimEnd(new char[] { ',' });
            }

            // Staff pass the quoted e-mail list as the third argument and sales pass an empty
            // string. Any other caller must pass the partner or own-company check, or myresellers
            // stays null.
            if (IsTallanorEmployee)
            {

                myresellers = user.ResellerTable.GetUserByCompanyForTallanorUser(guid, Utility.RoleChannelCompanyUser, in_cluase);

            }

            else
            {
                if (IsTallanorSales)
                {

                    myresellers = user.ResellerTable.GetUserByCompanyForTallanorUser(guid, Utility.RoleChannelCompanyUser, "");

                }

                else
                {
                    // A partner sees the users of a channel company it registered, a channel company user those of its own company.
                    if (RootPartnerId == guid.ToString() || Utility.IsRegisteredBy(guid, PageCompanyId))
                        myresellers = user.ResellerTable.GetResellerByType(guid, Utility.RoleChannelCompanyUser);
                }

            }


            // Binds whatever the branches above produced, including null.
            rptChannelCompanies.DataSource = myresellers;
            rptChannelCompanies.DataBind();

        }



        /// <summary>
        /// Click handlers run after Page_Load, so myresellers has just been refetched for this
        /// request, and each click sorts that fresh list.
        /// </summary>
        protected void ColumnSortClicked(object sender, EventArgs e)
        {
            List<user.GladReseller> orderedList = myresellers;
            LinkButton columnHeaderClicked = ((LinkButton)(sender));
            // The text left on the header by the previous click picks the direction: &#x25bc; or
            // empty sorts ascending and sets &#x25b2;, while &#x25b2; sorts descending and sets
            // &#x25bc;. Clearing the other headers makes their next click start ascending.
            switch (columnHeaderClicked.ID)
            {
                case "lbCompany":
                    ButtonSortByContactName.Text = "";
                    ButtonSortByContactEmail.Text = "";

                    if (ButtonSortByCompany.Text == "&#x25bc;")
                    {
                        orderedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByCompany.Text == "&#x25b2;")
                    {
                        orderedList = myresellers.OrderByDescending(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25bc;";
                    }
                    else
                    {
                        orderedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }

                    break;

                case "lbContactName":
                    ButtonSortByCompany.Text = "";
                    ButtonSortByContactEmail.Text = "";

                    if (ButtonSortByContactName.Text == "&#x25bc;")
                    {
                        orderedList = myresellers.OrderBy(o => o.ContactName).ToList();
                        ButtonSortByContactName.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByContactName.Text == "&#x25b2;")
                    {
                        orderedList = myresellers.OrderByDescending(o => o.ContactName).ToList();
                        ButtonSortByContactName.Text = "&#x25bc;";
                    }
                    else
                    {
                        orderedList = myresellers.OrderBy(o => o.ContactName).ToList();
                        ButtonSortByContactName.Text = "&#x25b2;";
                    }

                    break;


                case "lbContactEmail":
                    ButtonSortByCompany.Text = "";
                    ButtonSortByContactName.Text = "";
                    if (ButtonSortByContactEmail.Text == "&#x25bc;")
                    {
                        orderedList = myresellers.OrderBy(o => o.Email).ToList();
                        ButtonSortByContactEmail.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByContactEmail.Text == "&#x25b2;")
                    {
                        orderedList = myresellers.OrderByDescending(o => o.Email).ToList();
                        ButtonSortByContactEmail.Text = "&#x25bc;";
                    }
                    else
                    {
                        orderedList = myresellers.OrderBy(o => o.Email).ToList();
                        ButtonSortByContactEmail.Text = "&#x25b2;";
                    }

                    break;

                // A sender ID not listed above sorts by company name, the same as lbCompany.
                default:
                    ButtonSortByContactName.Text = "";
                    ButtonSortByContactEmail.Text = "";
                    if (ButtonSortByCompany.Text == "&#x25bc;")
                    {
                        orderedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByCompany.Text == "&#x25b2;")
                    {
                        orderedList = myresellers.OrderByDescending(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25bc;";
                    }
                    else
                    {
                        orderedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }

                    break;
            }
            if (orderedList != null)
            {
                myresellers = orderedList;
            }

            // The sorted list lives only for this request; the next postback refetches the
            // unsorted list in Page_Load.
            rptChannelCompanies.DataSource = myresellers;
            rptChannelCompanies.DataBind();
        }



    }
}
