/*
 * Shows one release, chosen by the k query value, in a repeater for editing, and swaps the form
 * for an error panel when that release is not found. Page_Load resets visibility, sets the
 * optional success toast, binds the release through BindGrid and records the page number. For each
 * bound release, the item-bound handler fills the nested RptBullets repeater from its description
 * list. GetAdditionalNotes and HideAfterThree are public helpers that return a notes fragment and
 * a CSS class for a row.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace reseller.Releases
{
    public class AdminEditRelease : ReleasesAdminPage
    {
        protected Literal LtlPKey;
        protected Literal LtlCurPg;
        protected Literal LtlScripts;
        protected Panel PnlError;
        protected HtmlForm form1;
        protected Repeater RptReleasesList;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Visibility is reset at the start of each request, so ShowError in BindGrid is the
            // only step that can hide the form for this request.
            form1.Visible = true;
            PnlError.Visible = false;

            //Clear the Client-side script.  No need if returning to the page!
            LtlScripts.Text = "";

            int PK = ReleaseHelpers.GetQInt("k");

            string shouldShowCreatedModal = ReleaseHelpers.GetQStr("created");
            if (shouldShowCreatedModal == "1")
                LtlScripts.Text = "showToast('successToast');";

            //Bind the Grid
            BindGrid(PK);


            int curPg = ReleaseHelpers.GetQInt("p");
            if (curPg == 0)
                curPg = 1;
            LtlCurPg.Text = curPg.ToString();
        }

        private void ShowError()
        {
            form1.Visible = false;
            PnlError.Visible = true;
        }

        protected void BindGrid(int PK)
        {
            int resultCount = 0;
            // A page size of 1 at page 0 with key PK asks GetReleasesList for that single release;
            // resultCount is passed by ref as the call requires.
            int pageSize = 1;
            List<ReleaseHistory> releasesList = ReleaseHistoryDB.GetReleasesList(pageSize, 0, PK, false, ref resultCount);
            RptReleasesList.DataSource = releasesList;
            RptReleasesList.DataBind();

            // Anything other than exactly one row, including null or an empty list, shows the
            // error panel, and LtlPKey is set only when the release was found.
            if (releasesList != null && releasesList.Count == 1)
            {
                LtlPKey.Text = PK.ToString();
            }
            else
            {
                ShowError();
            }
        }

        /// <summary>
        /// Returns the div tag with the Additional Notes field if it is non-empty
        /// </summary>
        public string GetAdditionalNotes(object notesObj)
        {
            // Whitespace-only notes count as empty and produce no div.
            if (notesObj == null || notesObj.ToString().Trim() == "")
                return "";

            return string.Format("<div class=\"\" style=\"padding-bottom:10px;\">{0}</div>", notesObj.ToString());
        }

        /// <summary>
        /// Return hideIt string to hide it
        /// </summary>
        public string HideAfterThree(object RowNum)
        {
            try
            {
                // Convert.ToInt16(null) is 0, so null gets no class. Rows 1 to 3 get none either,
                // e.g. 2 gives "" and 4 gives the hiding classes. Non-numeric text or a value
                // above Int16 range throws, and the catch also falls through to the hiding
                // classes.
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
            // Header, footer and separator items carry no data item, so only Item and
            // AlternatingItem rows bind bullets.
            if (item.ItemType == ListItemType.Item || item.ItemType == ListItemType.AlternatingItem)
            {
                // The cast needs the item template to contain a Repeater with the id RptBullets.
                Repeater bullets = (Repeater)item.FindControl("RptBullets");
                bullets.DataSource = ((ReleaseHistory)item.DataItem).ReleaseHistoryDescriptionList;
                bullets.DataBind();
            }
        }

    }
}
