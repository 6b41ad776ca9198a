using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace WelreTor
{
    /// <summary>
    /// The step before NativeUserInfo: the ways of adding users to the tenant (vdid) that this site has.
    /// </summary>
    public partial class AddUserType : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsValidSession)
            {
                Logout();
                return;
            }

            NativeUserLink.NavigateUrl = "NativeUserInfo.aspx?vdid=" + HttpUtility.UrlEncode(Request.QueryString["vdid"]);
        }
    }
}
