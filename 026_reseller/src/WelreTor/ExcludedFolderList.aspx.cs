using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    /// <summary>
    /// The folders a device (id, its instance id) leaves out, as it answers the device command GetExcluded: one full
    /// local path a line, "*" or nothing for none.
    /// </summary>
    public partial class ExcludedFolderList : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsValidSession)
            {
                Logout();
                return;
            }

            string id = Request.QueryString["id"];
            AddLink.NavigateUrl = "AddExcludedFolder.aspx?id=" + HttpUtility.UrlEncode(id);

            GladDevice dev = new GladDevice(id, "");
            NodeResponseResult res = dev.DeviceCmd("GetExcluded", "GetExcluded");
            if (!res.Success)
            {
                ErrorMsg.Text = LocFaiToLoaFol.Text + ": " + res.Reason;
                return;
            }

            List<string> folders = new List<string>();
            if (!string.IsNullOrEmpty(res.CmdResult) && res.CmdResult != "*")
                folders.AddRange(res.CmdResult.Split('\n'));
            FolderList.DataSource = folders;
            FolderList.DataBind();
        }
    }
}
