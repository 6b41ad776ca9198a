/*
 * Lists the leads of one channel company user (u) within a company (c), three per page, and shows
 * each lead's PipeDrive deal status when a deal id is stored for it. The leads are fetched only on
 * first load. The paging and sort handlers call GetLeads again because myresellers is not kept
 * across postbacks, then apply the sort shown in the column headers and rebind through BindLeads.
 * The current page index lives in ViewState. Deal lookups happen row by row while the leads
 * repeater binds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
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
    public partial class ListChannelCompanyUserLeads : BasePage
    {
        /// <summary>
        /// Leads per page; for example, 7 leads give PageCount 3, with pages of 3, 3 and 1 items.
        /// </summary>
        const int iPageSize = 3;

        /// <summary>
        /// Overwritten for each lead row during binding, so afterwards it holds the last row's
        /// company Guid that parsed.
        /// </summary>
        public Guid DealCompanyGuid
        {
            get;
            set;
        }


        /// <summary>
        /// Set per row like DealCompanyGuid, so it holds the last deal fetched.
        /// </summary>
        public PipeDriveLib.Deal pdDeal
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the raw c parameter. It stays Guid.Empty when GetLeads finds the company through
        /// the partner lookup instead.
        /// </summary>
        public Guid ChannelCompanyGuid
        {
            get;
            set;
        }

        /// <summary>
        /// Feeds the nested status repeater a one-item list. It copies only status, add_time and id
        /// into a new Deal, and a null deal gives null instead of a list.
        /// </summary>
        public static List<PipeDriveLib.Deal> GetMyDeal(PipeDriveLib.Deal dt)
        {
            if (dt == null)
                return null;

            List<PipeDriveLib.Deal> deals = new List<PipeDriveLib.Deal>();

            PipeDriveLib.Deal ret = new PipeDriveLib.Deal();
            ret.status = dt.status;
            ret.add_time = dt.add_time;
            ret.id = dt.id;

            deals.Add(ret);

            return deals;
        }
        
        
        
        public String ChanCompanyUserName = "";
        /// <summary>
        /// Null until GetLeads finds an allowed company; as a plain field it must be refetched on
        /// every postback.
        /// </summary>
        List<user.GladReseller> myresellers = null;
        
        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first request fetches and binds here; on postbacks each handler below
            // refetches before rebinding.
            if (!IsPostBack)
            {
                GetLeads();
                BindLeads();
            }
        }

        /// <summary>
        /// Reads u as the lead owner's Guid and c as the company Guid. A missing or malformed u
        /// stops here and leaves myresellers as it was.
        /// </summary>
        private void GetLeads()
        {
            string u = Request.Params["u"];
            Guid userGuid = Guid.Empty;
            Guid.TryParse(u, out userGuid);
            if (userGuid == Guid.Empty)
            {
                return;
            }

            user.GladReseller reseller = user.GladResellerMgr.GetReseller(userGuid);
            ChanCompanyUserName = reseller.ContactName;

            string c = Request.Params["c"];
            Guid guid = Guid.Empty;
            Guid.TryParse(c, out guid);

            ChannelCompanyGuid = guid;

            // Without a valid c, the company is taken from the ResellerDomain of the first partner
            // record whose CompanyId equals the user's Guid. If there is no such record, nothing
            // is fetched.
            if (guid == Guid.Empty)
            {

                List<user.GladReseller> parters = user.ResellerTable.QueryPartners("CompanyId", "=", userGuid.ToString());
                if(parters != null && parters.Count > 0)
                {
                    guid = parters[0].ResellerDomain;
                }

                if (guid == Guid.Empty)
                    return;
            }

            // The same callers as the company's user list: staff, sales, the partner that registered the company, its own users.
            if (!IsTallanorEmployee && !IsTallanorSales && RootPartnerId != guid.ToString() && !Utility.IsRegisteredBy(guid, PageCompanyId))
                return;

            // The query gets both the company and the user Guid, with
            // Utility.RoleChannelRegisteredLead as the type.
            myresellers = user.ResellerTable.GetMyResellerByType(guid, userGuid, Utility.RoleChannelRegisteredLead);
        }



        /// <summary>
        /// Wraps the current myresellers, already ordered by the caller, in a PagedDataSource and
        /// shows page PageNumber. The page-link repeater gets the strings '1' to PageCount and is
        /// hidden when everything fits on one page.
        /// </summary>
        private void BindLeads()
        {
      
            PagedDataSource pgitems = new PagedDataSource();
            pgitems.DataSource = myresellers;
            pgitems.AllowPaging = true;
            // Number of items to be displayed in the Repeater control per page.
            pgitems.PageSize = iPageSize;
            // Set the PageIndex property to display that page selected by the user.
            pgitems.CurrentPageIndex = PageNumber;
            // If total number of pages are more than 1 then show the 
            // paging buttons else hide them.
            if (pgitems.PageCount > 1)
            {
                rptChannelLeadsPaging.Visible = true;
                // Create an Collection that will be used to Generate
                // Paging Buttons.
                ArrayList pages = new ArrayList();
                // Links are one-based while PageNumber is zero-based, and the paging handlers
                // convert by one. Example: 7 leads give links '1', '2' and '3', and clicking '2'
                // sets PageNumber 1, which shows leads 4 to 6.
                for (int i = 1; i <= pgitems.PageCount; i++)
                    pages.Add((i).ToString());
                // Bind the paging Repeater with the ArrayList
                // collection, that is generating the paging numbers.
                rptChannelLeadsPaging.DataSource = pages;
                rptChannelLeadsPaging.DataBind();
            }
            else
            {
                rptChannelLeadsPaging.Visible = false;
            }

            rptChannelLeads.DataSource = pgitems;
            rptChannelLeads.DataBind();
        }

        /// <summary>
        /// Runs once per lead row while rptChannelLeads binds, and calls PipeDrive once for each
        /// row that has a stored deal id.
        /// </summary>
        protected void rptChannelLeads_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            try
            {
                // Only data rows are processed; other item types are skipped.
                if (e.Item.ItemType == ListItemType.AlternatingItem || e.Item.ItemType == ListItemType.Item)
                {
                    Label companyID = (Label)e.Item.FindControl("leadID");
                    string cGuid = companyID.Text;

                    Repeater repPDStatus = (Repeater)e.Item.FindControl("rptChannelLeadsPD");

                    
                    string myGuidString = cGuid;
                    Guid companyGuid = Guid.Empty;
                    Guid.TryParse(myGuidString, out companyGuid);
                    // A leadID that is not a Guid leaves this row's nested status repeater
                    // unbound.
                    if (companyGuid == Guid.Empty)
                    {
                        return;
                    }

                    DealCompanyGuid = companyGuid;


                    // A deal is looked up only when a partner record exists whose CompanyId is
                    // this lead's Guid.
                    List<user.GladReseller> parters = user.ResellerTable.QueryPartners("CompanyId", "=", DealCompanyGuid.ToString());
                    if (parters != null && parters.Count > 0)
                    {

                        // The stored setting is parsed as the deal id. A missing or non-numeric
                        // value leaves 0, and the dealIDlong > 0 check below then skips PipeDrive.
                        string dealString = user.ClusterSettings.GetSingleUserSetting(DealCompanyGuid, Utility.partner_verify3, "acct_info");

                        long dealIDlong = 0;
                        if (dealString != null)
                        {
                            long.TryParse(dealString, out dealIDlong);
                        }

                        string DomainName = DealCompanyGuid.ToString("N");

                        String apiKey = user.SecureWebConfigSettings.GetSetting("PipeDriveApiKey");
                        // Without a configured API key no deal is fetched and the row's status
                        // repeater stays unbound.
                        if (!String.IsNullOrEmpty(apiKey))
                        {
                      
                            PipeDrive pipeDrive = new PipeDrive(apiKey);

                            if (dealIDlong > 0)
                            {
                                SingleDealResult getDeal = pipeDrive.GetDealById(dealIDlong);

                                pdDeal = getDeal.data;


                                repPDStatus.DataSource = GetMyDeal(pdDeal);
                                repPDStatus.DataBind();
                            }
                            
                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // A failure writes the exception text into the response and ends only this row's
                // handling; later rows still bind.
                Response.Write(ex.ToString());
            }
        }
        /// <summary>
        /// Zero-based index of the page shown. It is kept in ViewState so it survives postbacks,
        /// and it is 0 when never set.
        /// </summary>
        public int PageNumber
        {
            get
            {
                if (ViewState["PageNumber"] != null)
                    return Convert.ToInt32(ViewState["PageNumber"]);
                else
                    return 0;
            }
            set
            {
                ViewState["PageNumber"] = value;
            }
        }
        /// <summary>
        /// Gives the current page's link a light grey background by comparing its one-based
        /// CommandArgument with PageNumber + 1; every other link gets white.
        /// </summary>
        protected void rptChannelLeadsPaging_ItemDataBound(Object source, RepeaterItemEventArgs e)
        {
            LinkButton lnkPage = (LinkButton)e.Item.FindControl("lnkPage");
            if (lnkPage.CommandArgument.ToString() == (PageNumber + 1).ToString())
            {
                lnkPage.BackColor = System.Drawing.Color.LightGray;
            }
            else
            {
                lnkPage.BackColor = System.Drawing.Color.White;
            }
        }

        /// <summary>
        /// Stores the chosen page, refetches the leads and reapplies the sort shown in the headers
        /// without toggling it, so the order stays the same from page to page.
        /// </summary>
        protected void rptChannelLeadsPaging_ItemCommand(Object source, RepeaterCommandEventArgs e)
        {
            PageNumber = Convert.ToInt32(e.CommandArgument) - 1;
            GetLeads();

            List<user.GladReseller> orderedList = myresellers;
            
                 // Only the first header carrying a direction is used, checked in the order
                 // company, URL, contact name, e-mail. &#x25b2; sorts ascending and &#x25bc;
                 // descending, matching what ColumnSortClicked last applied. With no direction
                 // shown, the fetched order is kept.
                 if (ButtonSortByCompany.Text == "&#x25bc;")
                        orderedList = myresellers.OrderByDescending(o => o.CompanyName).ToList();

                    else if (ButtonSortByCompany.Text == "&#x25b2;")
                        orderedList = myresellers.OrderBy(o => o.CompanyName).ToList();
                    else if (ButtonSortByURL.Text == "&#x25bc;")
                        orderedList = myresellers.OrderByDescending(o => o.Url).ToList();
                    else if (ButtonSortByURL.Text == "&#x25b2;")
                        orderedList = myresellers.OrderBy(o => o.Url).ToList();
                    else if (ButtonSortByContactName.Text == "&#x25bc;")
                        orderedList = myresellers.OrderByDescending(o => o.ContactName).ToList();
                    else if (ButtonSortByContactName.Text == "&#x25b2;")
                        orderedList = myresellers.OrderBy(o => o.ContactName).ToList();
                    else if (ButtonSortByContactEmail.Text == "&#x25bc;")
                        orderedList = myresellers.OrderByDescending(o => o.Email).ToList();
                    else if (ButtonSortByContactEmail.Text == "&#x25b2;")
                        orderedList = myresellers.OrderBy(o => o.Email).ToList();

            if (orderedList != null)
            {
                myresellers = orderedList;
            }

            BindLeads();
        }

        /// <summary>
        /// Refetches, toggles the clicked column's direction and returns to the first page. A null
        /// result from GetLeads becomes an empty list so the ordering calls below have a list to
        /// work on.
        /// </summary>
        protected void ColumnSortClicked(object sender, EventArgs e)
        {
            GetLeads();
            if (myresellers == null)
                myresellers = new List<user.GladReseller>();
            List<user.GladReseller> orderedList = myresellers;
            LinkButton columnHeaderClicked = ((LinkButton)(sender));
            // &#x25bc; or empty sorts ascending and sets &#x25b2;, and &#x25b2; sorts descending
            // and sets &#x25bc;. The other headers are cleared so the paging handler finds only
            // this one.
            switch (columnHeaderClicked.ID)
            {
                case "lbCompany":

                        ButtonSortByURL.Text = "";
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

                case "lbUrl":

                        ButtonSortByCompany.Text = "";
                        ButtonSortByContactName.Text = "";
                        ButtonSortByContactEmail.Text = "";

                        if (ButtonSortByURL.Text == "&#x25bc;")
                        {
                            orderedList = myresellers.OrderBy(o => o.Url).ToList();
                            ButtonSortByURL.Text = "&#x25b2;";
                        }
                        else if (ButtonSortByURL.Text == "&#x25b2;")
                        {
                            orderedList = myresellers.OrderByDescending(o => o.Url).ToList();
                            ButtonSortByURL.Text = "&#x25bc;";
                        }
                        else
                        {
                            orderedList = myresellers.OrderBy(o => o.Url).ToList();
                            ButtonSortByURL.Text = "&#x25b2;";
                        }

                    break;


                case "lbContactName":

                        ButtonSortByCompany.Text = "";
                        ButtonSortByURL.Text = "";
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
                        ButtonSortByURL.Text = "";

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

                // A sender ID not listed above sorts by company name, like lbCompany.
                default:
                    ButtonSortByURL.Text = "";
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
            // Back to the first page, since the old index pointed into the previous order.
            PageNumber = 0;
            BindLeads();
        }



    }
}
