/*
 * Renders the release history as a paged repeater, 60 releases per page, with each release's
 * description bullets bound in a nested repeater. The page number comes from "p", and its total
 * row count drives a window of at most 20 page links. The public helpers return CSS classes or
 * list-item HTML for the markup to call per row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace reseller.Releases
{

    public partial class History : System.Web.UI.Page
    {
        

        #region PageLoad
        protected void Page_Load(object sender, EventArgs e)
        {
            int CurPageNum = ReleaseHelpers.GetQInt("p");

            BindGrid(CurPageNum);

            // Page 0 (no "p") leaves the defaults; any explicit page records the page number and
            // scrolls the window down to the list.
            if (CurPageNum > 0)
            {
                LtlCurPage.Text = CurPageNum.ToString();
                LtlScripts.Text = "$(window).scrollTop(358)";
            }
        }
        #endregion PageLoad

        #region BindGrid
        protected void BindGrid(int CurPgNum)
        {
 
           
            int rowcount = 0;
            int PageSize = 60; 
           

            // rowcount is filled by reference with the total number of releases and feeds the page
            // count below.
            List<ReleaseHistory> TheChannelList = ReleaseHistoryDB.GetReleasesList(PageSize, CurPgNum, 0, true, ref rowcount);


            RptReleasesList.DataSource = TheChannelList;
            RptReleasesList.DataBind();


            PrintPageNums(PageSize, rowcount, CurPgNum);
          
        }
        #endregion BindGrid

        #region PrintPageNums
        protected void PrintPageNums(int PageSize, int TotalRows, int CurPageNum)
        {
            // Rounds up, e.g. 1300 rows at 60 per page give 22 pages; 0 rows give 0.
            int TotalPageNum = (int)Math.Ceiling((decimal)TotalRows / (decimal)PageSize);


            System.Text.StringBuilder sb = new System.Text.StringBuilder("", 500);


            if (CurPageNum == 0)
                CurPageNum = 1;



            // Aims for 10 pages before and 9 after the current page, then clamps to the ends. With
            // 22 pages: page 1 shows 1-20; page 15 first gets 5-24, then is shifted to 3-22. With
            // 3 pages, any page ends as 1-3 after the final clamp.
            int PrintFirstPage = CurPageNum - 10;
            int PrintLastPage = CurPageNum + 9;

            if (!(PrintFirstPage > 1))
            {
                PrintFirstPage = 1;
                PrintLastPage = 20;
            }


            if (!(PrintLastPage < TotalPageNum))
            {
                PrintFirstPage = TotalPageNum - 19;
                PrintLastPage = TotalPageNum;
            }

            if (PrintFirstPage < 1)
            {
                PrintFirstPage = 1;
            }

            
            LtlLastPage.Text = TotalPageNum.ToString();


            for (int i = PrintFirstPage; i <= PrintLastPage; i++)
            {
                string Active = "";

                if (i == CurPageNum)
                    Active = "active ";

                sb.Append(string.Format("<li><a href=\"?p={0}\" class=\"btn btn-default {1}pageLink\" data-pagenum=\"?p={2}\" title=\"Page {3}\">{4}</a></li>", i, Active, i, i, i));
            }



            // With one page or none, a single disabled "1" replaces the loop output, which is
            // empty for 0 pages.
            if (TotalPageNum > 1)
            {
                ltlPageLinks.Text = sb.ToString();
            }
            else
            {
                ltlPageLinks.Text = "<li class=\"btn btn-default disabled\">1</li>";
            }


        }
        #endregion PrintPageNums

        #region GetAdditionalNotes
        /// <summary>
        /// Null or whitespace-only notes yield nothing, so no empty list item is rendered.
        /// </summary>
        public string GetAdditionalNotes(object notesObj)
        {
            if (notesObj == null || notesObj.ToString().Trim() == "")
                return "";
            else
                return string.Format("<li class=\"list-group-item hideIt hideInitially\">{0}</li>", notesObj.ToString());
        }
        #endregion GetAdditionalNotes

        #region HideAfterThree
        /// <summary>
        /// Rows numbered 3 or less stay visible. Larger numbers, and values Convert.ToInt16 rejects
        /// or overflows on, get the hiding classes; a null converts to 0 and stays visible.
        /// </summary>
        public string HideAfterThree(object RowNum)
        {

            try
            {
                if (!(Convert.ToInt16(RowNum) > 3))
                {
                    return "";
                }
            }
            catch
            {
                
            }

            return "hideIt hideInitially";

        }
        #endregion HideAfterThree

        #region ItemDataBound
        protected void RptReleasesList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            RepeaterItem ri = e.Item;
            // Header, footer and separator items have no DataItem, so only data rows bind the
            // nested bullets.
            if ((ri.ItemType == ListItemType.Item ||
                            ri.ItemType == ListItemType.AlternatingItem))
            {
                Repeater RptBullets = (Repeater)ri.FindControl(
                        "RptBullets");


                RptBullets.DataSource = ((ReleaseHistory)ri.DataItem).ReleaseHistoryDescriptionList;


                RptBullets.DataBind();
            }
        }

        #endregion ItemDataBound

    }
}
