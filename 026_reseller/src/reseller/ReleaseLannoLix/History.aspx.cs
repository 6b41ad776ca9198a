/*
 * Renders a paged list of releases, 60 per page, in a repeater, with a nested repeater for each
 * release's description bullets. Page_PreInit reads the application name and domain. Page_Load
 * reads the page number and calls BindGrid, which fetches one page plus the total row count and
 * passes that count to PrintPageNums to build the pager links. HideAfterThree and
 * GetAdditionalNotes return CSS classes and list-item HTML for data-bound rows.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Collections.Generic;

namespace reseller.ReleaseLannoLix
{
    public class History : Page
    {
        protected Literal LtlCurPage;
        protected Literal LtlLastPage;
        protected Literal LtlScripts;
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected Repeater RptReleasesList;
        protected Literal ltlPageLinks;

        public string _appName = "";
        public string _appDomain = "";

        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
            _appDomain = ReleaseHelpers.GetConfigSetting("ApplicationDomain");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            int CurrentPageNum = ReleaseHelpers.GetQInt("p");
            
            BindGrid(CurrentPageNum);
            
            // Page 0 is left to PrintPageNums, which highlights page 1; only an explicit page sets
            // the current-page label and adds a script that scrolls the window down to the list.
            if (CurrentPageNum > 0)
            {
                LtlCurPage.Text = CurrentPageNum.ToString();
                LtlScripts.Text = "$(window).scrollTop(358)"; 
            }
        }

        protected void BindGrid(int CurPgNum)
        {
            int RecordCount = 0;
            int _pgSize = 60;
            // RecordCount is filled by reference with the total number of releases, not the count
            // on this page.
            List<ReleaseHistory> _releases = ReleaseHistoryDB.GetReleasesList(_pgSize, CurPgNum, 0, true, ref RecordCount);
            RptReleasesList.DataSource = _releases;
            RptReleasesList.DataBind();
            PrintPageNums(_pgSize, RecordCount, CurPgNum);
        }

        protected void PrintPageNums(int PageSize, int TotalRows, int CurPageNum)
        {
            // Example: 1000 rows at 60 per page gives 1000/60 = 16.67, rounded up to 17 pages.
            int PagesCount = (int)Math.Ceiling((decimal)TotalRows / (decimal)PageSize);
            StringBuilder strbldr = new StringBuilder("", 500);
            if (CurPageNum == 0) CurPageNum = 1;
            // Aims for a 20-link window around the current page, 10 before it and 9 after, so page
            // 50 of 100 shows pages 40 to 59.
            int BeginingNum = CurPageNum - 10;
            int EndingNum = CurPageNum + 9;
            
            // Near the start, the window is pinned to pages 1 to 20.
            if (BeginingNum <= 1)
              {
                BeginingNum = 1;
                EndingNum = 20;
              }
            // Near the end, the window is pinned to the last 20 pages: page 95 of 100 first gives
            // 85 to 104, then 81 to 100. With fewer than 20 pages the start drops below 1 (17
            // pages gives -2), and the next check lifts it to 1.
            if (EndingNum >= PagesCount)
              {
                BeginingNum = PagesCount - 19;
                EndingNum = PagesCount;
              }
            
            if (BeginingNum < 1) 
            {
                BeginingNum = 1;
            }

            LtlLastPage.Text = PagesCount.ToString();
             for (int i = BeginingNum; i <= EndingNum; i++)
             {
                string Cssclass = "";
                if (i == CurPageNum) Cssclass = "active ";
                strbldr.Append(string.Format("<li><a href=\"?p={0}\" class=\"btn btn-default {1}pageLink\" data-pagenum=\"?p={2}\" title=\"Page {3}\">{4}</a></li>", i, Cssclass, i, i, i));
             }

            // With zero or one page, the loop output is discarded and a single disabled "1" is
            // shown; with zero rows the loop never runs, because the end is 0.
            if (PagesCount > 1)
            {
                ltlPageLinks.Text = strbldr.ToString();
            }
            else
            {
                ltlPageLinks.Text = "<li class=\"btn btn-default disabled\">1</li>";
            }
        }

        public string GetAdditionalNotes(object notesObj)
        {
            // Empty or whitespace-only notes produce no list item; any other note is wrapped
            // untrimmed.
            if (notesObj == null || notesObj.ToString().Trim() == "")
                return "";
            else
                return string.Format("<li class=\"list-group-item hideIt hideInitially\">{0}</li>", notesObj.ToString());
        }

        public string HideAfterThree(object RowNum)
        {
            try
            {
                // Rows 1 to 3 stay visible. A higher number, or one that fails to convert to a
                // 16-bit integer, gets the hiding classes; a null row number converts to 0 and
                // stays visible.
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
            // Header, footer and separator rows have no data item, so only data rows bind the
            // nested bullet repeater.
            if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
            {
                Repeater rptBullets = (Repeater)item.FindControl("RptBullets");
                
                rptBullets.DataSource = ((ReleaseHistory)item.DataItem).ReleaseHistoryDescriptionList;
                rptBullets.DataBind();
            }
        }
    }
}
