using System;

namespace reseller.Releases
{
    /// <summary>
    /// The site's landing page (INSERT_DATA ends here): the release history.
    /// </summary>
    public class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Redirect("History.aspx");
        }
    }
}
