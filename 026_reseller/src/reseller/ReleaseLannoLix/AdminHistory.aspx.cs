/*
 * Lists release history 60 entries per page, with pagination links and a visibility toggle for
 * each release. Page_PreInit requires sign-in and reads display settings. Page_Load binds the page
 * named by "p", optionally scrolls the window to "scr", and stores the key of the live
 * download-link row in _liveLinksPKey. BindGrid fills RptReleasesList and passes the total row
 * count to PrintPageNums, which writes up to 20 page buttons around the current page.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace reseller.ReleaseLannoLix
{
    public class AdminHistory : ReleasesAdminPage
    {
        protected Literal LtlCurPage;
        protected Literal LtlLastPage;
        protected Literal LtlScripts;
        protected HtmlForm form1;
        protected Panel PnlForm;
        protected Repeater RptReleasesList;
        protected Literal ltlPageLinks;

        public string _liveLinksPKey = "-1";
        public string _appName = "";
        public string _logoSymbol = "";
        public string _makeIECompatible = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            RedirectIfNotAuthenticated = true;
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
            _logoSymbol = ReleaseHelpers.GetConfigSetting("LogoFontSymbol");
            _makeIECompatible = ReleaseHelpers.GetConfigSetting("MakeIECompatible");



        }

        protected void Page_Load(object sender, EventArgs e)
        {
            int CurPg = ReleaseHelpers.GetQInt("p");
            // The raw page value, possibly 0, goes to BindGrid before being normalised for
            // display.
            BindGrid(CurPg);
            int scroll = ReleaseHelpers.GetQInt("scr");
            // A positive scr value becomes a jQuery call that restores the scroll position.
            if (scroll > 0) LtlScripts.Text = string.Format("$(window).scrollTop({0})", scroll);
            if (CurPg == 0) CurPg = 1;
            LtlCurPage.Text = CurPg.ToString();

            // Called with -1. When a row comes back its PKey is kept; otherwise the "-1" default
            // is set again.
            System.Collections.Generic.List<ReleaseHistoryDownloadLinks> links = ReleaseHistoryDB.GetDownloadLinks(-1);
            if (links != null && links.Count > 0)
            {
                _liveLinksPKey = links[0].PKey.ToString();
            }
            else
            {
                _liveLinksPKey = "-1";
            }



        }

        #region Bind Methods
        /// <summary>
        /// bind grid
        /// </summary>
        protected void BindGrid(int CurPgNum)
        {
            int TotalRows = 0;

            int PageSize = 60;
            System.Collections.Generic.List<ReleaseHistory> history = ReleaseHistoryDB.GetReleasesList(PageSize, CurPgNum, 0, false, ref TotalRows);
            RptReleasesList.DataSource = history;
            RptReleasesList.DataBind();

            //PrintPageNumbers
            PrintPageNums(PageSize, TotalRows, CurPgNum);
        }
        #endregion

        #region Page Methods

        protected string GetStatus(object PKey, object IsLive)
        {
            // Only an IsLive value of 1 reads as VISIBLE, and anything else shows HIDDEN. The span
            // id carries PKey so that GetPkeyAndChangeStatus in the page script can tell which
            // release was clicked.
            if (ReleaseHelpers.ObjToInt(IsLive) == 1)
            {

                return string.Format("<span id=\"status_{0}\" class=\"relVisible\" onclick=\"GetPkeyAndChangeStatus(this)\">VISIBLE</span>", PKey);
            }
            else
            {
                return string.Format("<span id=\"status_{0}\" class=\"relHidden\" onclick=\"GetPkeyAndChangeStatus(this)\">HIDDEN</span>", PKey);
            }
        }

        protected void PrintPageNums(int PageSize, int TotalRows, int CurPageNum)
        {
            // Example: 1500 rows at 60 per page gives 25 pages.
            int totalPages = (int)Math.Ceiling((decimal)TotalRows / (decimal)PageSize);

            StringBuilder builder = new StringBuilder("", 500);
            if (CurPageNum == 0) CurPageNum = 1;

            // The window spans 20 pages. With 25 pages, page 5 gives -5 and is clamped to pages 1
            // to 20, and page 15 gives 5 to 24. Page 20 would reach 29, so it is pulled back to 6
            // to 25.
            int prevPage = CurPageNum - 10;
            int nextPage = CurPageNum + 9;
            if (prevPage <= 1)
            {
                prevPage = 1;
                nextPage = 20;
            }

            if (nextPage >= totalPages)
            {
                prevPage = totalPages - 19;
                nextPage = totalPages;
            }

            // With fewer than 20 pages, the pull-back goes below 1. For example, 3 pages gives
            // -16, which is clamped here, so pages 1 to 3 are shown.
            if (prevPage < 1)
            {
                prevPage = 1;
            }

            LtlLastPage.Text = totalPages.ToString();



            for (int i = prevPage; i <= nextPage; i++)
            {
                string activeClass = "";
                if (i == CurPageNum) activeClass = "active ";

                builder.Append(string.Format("<li><a href=\"?p={0}\" class=\"btn btn-default {1}pageLink\" data-pagenum=\"?p={2}\" title=\"Page {3}\">{4}</a></li>", i, activeClass, i, i, i));
            }

            // With one page or none, including zero rows, a single disabled button labelled 1
            // replaces the links.
            if (totalPages > 1)
            {
                ltlPageLinks.Text = builder.ToString();
            }
            else
            {
                ltlPageLinks.Text = "<li class=\"btn btn-default disabled\">1</li>";
            }
        }

        public string GetAdditionalNotes(object notesObj)
        {
            // Non-blank notes become a list item carrying the same initially hidden classes as
            // rows after the third.
            if (notesObj == null || notesObj.ToString().Trim() == "") return "";
            else return string.Format("<li class=\"list-group-item hideIt hideInitially\">{0}</li>", notesObj.ToString());
        }
        #endregion

        #region Control Management
        public string HideAfterThree(object RowNum)
        {
            try
            {
                // Rows 1 to 3 stay visible. Later rows, and values that do not convert to a 16-bit
                // integer, get the initially hidden classes.
                if (Convert.ToInt16(RowNum) <= 3)
                {
                    return "";
                }
            }
            catch { }
            return "hideIt hideInitially";
        }

        protected void RptReleasesList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            RepeaterItem item = e.Item;
            // Only data items have a ReleaseHistory, so only they bind the nested bullets
            // repeater.
            if (item.ItemType == ListItemType.Item ||
                item.ItemType == ListItemType.AlternatingItem)
            {
                Repeater rptBullets = (Repeater)item.FindControl("RptBullets");
                rptBullets.DataSource = ((ReleaseHistory)item.DataItem).ReleaseHistoryDescriptionList;
                rptBullets.DataBind();
            }
        }
        #endregion
    }
}
