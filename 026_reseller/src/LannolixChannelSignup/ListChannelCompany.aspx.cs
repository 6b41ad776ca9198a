/*
 * Lists channel-company resellers in a repeater and re-sorts them when a column header is clicked.
 * Page_Load loads the list into the myresellers field on every request, postbacks included, but
 * binds it only on the first request. The header LinkButtons post back to ColumnSortClicked, which
 * sorts the loaded list, rebinds it, and records the current direction in the Text of the matching
 * ButtonSortBy control. That Text is kept between requests, so each click flips the direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using WelreTor;
using user;
using System.Data;

namespace LannolixChannelSignup
{
    public partial class ListChannelCompany : BasePage
    {
        /// <summary>
        /// Set again on every request by Page_Load, so ColumnSortClicked always sorts a freshly
        /// loaded list and not one kept from an earlier request.
        /// </summary>
        private List<GladReseller> myresellers = null;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            // Users who are not Tallanor employees see only entries from GetMyCompany for their
            // own PageCompanyId. Employees see every partner whose Role equals the channel-company
            // role.
            if (!IsTallanorEmployee)
                myresellers = ResellerTable.GetMyCompany(PageCompanyId, Utility.RoleChannelCompany);
            else
            {
                myresellers = ResellerTable.QueryPartners("Role", "=", Utility.RoleChannelCompany);
            }
            // On a postback the sort handler does the binding, so binding here again would only be
            // repeated work.
            if (!Page.IsPostBack)
            {
                rptChannelCompanies.DataSource = myresellers;
                rptChannelCompanies.DataBind();
            }
        }
        /// <summary>
        /// Empty handler: a postback through it runs only Page_Load, which reloads myresellers but
        /// does not rebind.
        /// </summary>
        protected void OnDummyButtonClicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Sorts by the column whose header raised the event. It clears the other two markers and
        /// bases the new direction only on the clicked column's current marker.
        /// </summary>
        protected void ColumnSortClicked(object sender, EventArgs e)
        {
            List<GladReseller> sortedList = myresellers;
            LinkButton column = (LinkButton)sender;
            // Dispatches on the control ID, so the handler must be attached to lbCompany, lbUrl or
            // lbCreateDate. Any other sender falls through to the company sort.
            switch (column.ID)
            {

                case "lbCompany":

                    ButtonSortByURL.Text = "";
                    ButtonSortByDate.Text = "";

                    // Trace for a first click on Company, when the marker is blank: the else
                    // branch sorts ascending and sets the up triangle. The second click sorts
                    // descending and sets the down triangle. The third click sorts ascending
                    // again.
                    if (ButtonSortByCompany.Text == "&#x25bc;")
                    {
                        sortedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByCompany.Text == "&#x25b2;")
                    {
                        sortedList = myresellers.OrderByDescending(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25bc;";
                    }
                    else
                    {
                        sortedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }
                    break;
                case "lbUrl":

                    ButtonSortByCompany.Text = "";
                    ButtonSortByDate.Text = "";

                    if (ButtonSortByURL.Text == "&#x25bc;")
                    {
                        sortedList = myresellers.OrderBy(o => o.Url).ToList();
                        ButtonSortByURL.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByURL.Text == "&#x25b2;")
                    {
                        sortedList = myresellers.OrderByDescending(o => o.Url).ToList();
                        ButtonSortByURL.Text = "&#x25bc;";
                    }
                    else
                    {
                        sortedList = myresellers.OrderBy(o => o.Url).ToList();
                        ButtonSortByURL.Text = "&#x25b2;";
                    }
                    break;
                case "lbCreateDate":

                    ButtonSortByCompany.Text = "";
                    ButtonSortByURL.Text = "";

                    if (ButtonSortByDate.Text == "&#x25bc;")
                    {
                        sortedList = myresellers.OrderBy(o => o.CreateDate).ToList();
                        ButtonSortByDate.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByDate.Text == "&#x25b2;")
                    {
                        sortedList = myresellers.OrderByDescending(o => o.CreateDate).ToList();
                        ButtonSortByDate.Text = "&#x25bc;";
                    }
                    else
                    {
                        sortedList = myresellers.OrderBy(o => o.CreateDate).ToList();
                        ButtonSortByDate.Text = "&#x25b2;";
                    }
                    break;

                // Same steps as the lbCompany case.
                default:

                    ButtonSortByURL.Text = "";
                    ButtonSortByDate.Text = "";

                    if (ButtonSortByCompany.Text == "&#x25bc;")
                    {
                        sortedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }
                    else if (ButtonSortByCompany.Text == "&#x25b2;")
                    {
                        sortedList = myresellers.OrderByDescending(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25bc;";
                    }
                    else
                    {
                        sortedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                        ButtonSortByCompany.Text = "&#x25b2;";
                    }
                    break;
            }

            // Replaces the page's list with the sorted copy so that the rebind below shows the new
            // order.
            if (sortedList != null)
            {
                myresellers = sortedList;
            }

            rptChannelCompanies.DataSource = myresellers;
            rptChannelCompanies.DataBind();
        }
    }
}
