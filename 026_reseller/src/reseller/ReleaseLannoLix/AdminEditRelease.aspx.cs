/*
 * Shows a single release, chosen by the "k" query value, in an editable view. Page_Load resets the
 * form and error panel, optionally queues a success toast, and calls BindGrid. BindGrid asks
 * ReleaseHistoryDB for that one release, binds it to RptReleasesList, and swaps the form for the
 * error panel when no single row comes back. RptReleasesList_ItemDataBound then binds each
 * release's bullet list.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace reseller.ReleaseLannoLix
{
    public class AdminEditRelease : ReleasesAdminPage
    {
        protected Literal LtlPKey;
        protected Literal LtlCurPg;
        protected Literal LtlScripts;
        protected Panel PnlError;
        protected HtmlForm form1;
        protected Repeater RptReleasesList;

        public string _appName = "";
        protected void Page_PreInit(object sender, EventArgs e)
        {
            _appName = ReleaseHelpers.GetConfigSetting("ApplicationName");
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            form1.Visible = true;
            PnlError.Visible = false;
            LtlScripts.Text = "";

            int PK = ReleaseHelpers.GetQInt("k");

            string bShowSavedNotification = ReleaseHelpers.GetQStr("created");
            if (bShowSavedNotification == "1")
                LtlScripts.Text = "showToast('successToast');";

            BindGrid(PK);

            int CurPg = ReleaseHelpers.GetQInt("p");
            if (CurPg == 0) CurPg = 1;
            LtlCurPg.Text = CurPg.ToString();
        }
        private void ShowError()
        {
            form1.Visible = false;
            PnlError.Visible = true;
        }
        #region Bind Methods
        /// <summary>
        /// bind grid
        /// </summary>
        protected void BindGrid(int PK)
        {
            int TotalRows = 0;

            // A page size of 1 with the key filter means success is exactly one returned row. Zero
            // rows, for example from an unknown key, shows the error panel.
            int PageSize = 1;
            System.Collections.Generic.List<ReleaseHistory> history = ReleaseHistoryDB.GetReleasesList(PageSize, 0, PK, false, ref TotalRows);
            RptReleasesList.DataSource = history;
            RptReleasesList.DataBind();

            if (history.Count == 1)
            {
                LtlPKey.Text = PK.ToString();
            }
            else
            {
                //show error page
                ShowError();
            }


        }

        public string GetAdditionalNotes(object notesObj)
        {
            // Blank or whitespace-only notes produce no markup; any other text is wrapped in a
            // padded div as it is.
            if (notesObj == null || notesObj.ToString().Trim() == "") return "";
            else return string.Format("<div class=\"\" style=\"padding-bottom:10px;\">{0}</div>", notesObj.ToString());
        }
        #endregion

        #region Control Management
        public string HideAfterThree(object RowNum)
        {
            try
            {
                // Rows 1 to 3 get no class. Later rows, and values that do not convert to a 16-bit
                // integer, get the classes that hide them at first.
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
            // Header, footer and separator items carry no release, so only data items bind the
            // nested RptBullets repeater.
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
