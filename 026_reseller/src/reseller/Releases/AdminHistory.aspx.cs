/*
 * Lists release history 60 rows per page for authenticated admins, with a window of up to 20 page
 * links and a clickable status box per release. Page_Load binds the page named by p and restores a
 * scroll position from scr through a client script. It then asks GetDownloadLinks(-1) for a links
 * row, storing its key in _liveLinksPKey and showing PnlForm when one exists. BindGrid fetches the
 * rows and the total count, and PrintPageNums turns that count into the page links. Item binding
 * fills each release's nested bullet repeater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace reseller.Releases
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

        /// <summary>
        /// Stays "-1" when no links row is returned; Page_Load sets it on every request.
        /// </summary>
        public string _liveLinksPKey = "-1";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            // Set at PreInit, the earliest page stage, so it is in place before Load runs.
            this.RedirectIfNotAuthenticated = true;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Passed to BindGrid as given, so a missing p sends page 0 to GetReleasesList, while
            // the label and the page links treat 0 as page 1.
            int curPage = ReleaseHelpers.GetQInt("p");

            //Bind the Grid
            BindGrid(curPage);

            int intScrollPos = ReleaseHelpers.GetQInt("scr");
            // Only a positive scr writes the script, and the value is formatted from an int, so
            // nothing but digits reaches the script.
            if (intScrollPos > 0)
                LtlScripts.Text = string.Format("$(window).scrollTop({0})", intScrollPos);

            if (curPage == 0)
                curPage = 1;
            LtlCurPage.Text = curPage.ToString();

            List<ReleaseHistoryDownloadLinks> links = ReleaseHistoryDB.GetDownloadLinks(-1);
            if (links != null && links.Count > 0)
            {
                _liveLinksPKey = links[0].PKey.ToString();
                // PnlForm is only ever made visible here; otherwise its visibility comes from the
                // markup.
                PnlForm.Visible = true;
            }
            else
            {
                _liveLinksPKey = "-1";
            }
        }

        protected void BindGrid(int CurPgNum)
        {
            int resultCount = 0;
            int pageSize = 60;
            // Key 0 is passed where the edit page passes one release key, and resultCount comes
            // back as the total row count for the pager.
            List<ReleaseHistory> releasesList = ReleaseHistoryDB.GetReleasesList(pageSize, CurPgNum, 0, false, ref resultCount);
            RptReleasesList.DataSource = releasesList;
            RptReleasesList.DataBind();

            PrintPageNums(pageSize, resultCount, CurPgNum);
        }

        protected string GetStatus(object PKey, object IsLive)
        {
            //Build the Status Box (VISIBLE/HIDDEN)
            if (ReleaseHelpers.ObjToInt(IsLive) == 1)
            {
                // Both spans use status_{PKey} as the id and the same click handler; only the
                // class and label differ. ObjToInt maps null or non-numeric IsLive to 0, which
                // shows HIDDEN.
                return (string.Format("<span id=\"status_{0}\" class=\"relVisible\" onclick=\"GetPkeyAndChangeStatus(this)\">VISIBLE</span>", PKey));
            }
            else
            {
                return (string.Format("<span id=\"status_{0}\" class=\"relHidden\" onclick=\"GetPkeyAndChangeStatus(this)\">HIDDEN</span>", PKey));
            }
        }

        protected void PrintPageNums(int PageSize, int TotalRows, int CurPageNum)
        {
            // Decimal division with Ceiling rounds up, e.g. 121 rows at 60 per page gives 3 pages,
            // and 0 rows gives 0.
            int totalPages = (int)Math.Ceiling((decimal)TotalRows / (decimal)PageSize);
            StringBuilder builder = new StringBuilder("", 500);

            if (CurPageNum == 0)
                CurPageNum = 1;
            // The window runs from 10 before to 9 after the current page. E.g. page 30 of 100
            // gives 20 to 39, page 5 is clamped to 1 to 20, and page 95 of 100 is clamped to 81 to
            // 100.
            int startPg = CurPageNum - 10;
            int endPg = CurPageNum + 9;

            //Make sure we show exactly 20 pages (1st ten and last ten)
            if (startPg <= 1)
            {
                startPg = 1;
                endPg = 20;
            }
            // With fewer than 20 pages this makes startPg zero or negative and the next line
            // restores it to 1, e.g. 7 pages gives 1 to 7. With 0 pages the loop does not run.
            if (endPg >= totalPages)
            {
                startPg = totalPages - 19;
                endPg = totalPages;
            }
            if (startPg < 1) startPg = 1;

            LtlLastPage.Text = totalPages.ToString();
            for (int i = startPg; i <= endPg; i++)
            {
                string strActive = "";
                if (i == CurPageNum) strActive = "active ";

                // The href and data-pagenum both hold ?p=N, and the current page gets the extra
                // active class.
                builder.Append(string.Format("<li><a href=\"?p={0}\" class=\"btn btn-default {1}pageLink\" data-pagenum=\"?p={2}\" title=\"Page {3}\">{4}</a></li>", i, strActive, i, i, i));
            }

            // With zero or one page the built links are discarded and a single disabled 1 is shown
            // instead.
            if (totalPages > 1)
            {
                ltlPageLinks.Text = builder.ToString();
            }
            else
            {
                ltlPageLinks.Text = "<li class=\"btn btn-default disabled\">1</li>";
            }
        }

        /// <summary>
        /// Returns the <li> tag with the additional notes field if it is non-empty
        /// </summary>
        public string GetAdditionalNotes(object notesObj)
        {
            if (notesObj == null || notesObj.ToString().Trim() == "")
                return "";

            // The notes item carries the same hiding classes as rows after the third, so it starts
            // hidden along with them.
            return string.Format("<li class=\"list-group-item hideIt hideInitially\">{0}</li>", notesObj.ToString());
        }

        /// <summary>
        /// Return hideIt string to hide it
        /// </summary>
        public string HideAfterThree(object RowNum)
        {
            try
            {
                // Rows 1 to 3 and null give no class; later rows and values that fail the Int16
                // conversion get the hiding classes.
                if (Convert.ToInt16(RowNum) <= 3)
                {
                    return "";
                }
            }
            catch
            {
            }

            return "hideIt hideInitially";
        }

        protected void RptReleasesList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            RepeaterItem item = e.Item;
            // Only Item and AlternatingItem rows carry a ReleaseHistory data item to bind bullets
            // from.
            if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
            {
                Repeater bullets = (Repeater)item.FindControl("RptBullets");
                bullets.DataSource = ((ReleaseHistory)item.DataItem).ReleaseHistoryDescriptionList;
                bullets.DataBind();
            }
        }

    }
}
