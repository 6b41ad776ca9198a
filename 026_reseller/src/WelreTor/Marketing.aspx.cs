/*
 * Redirects to an external marketing sign-in when the company's Marketing setting reads "true". It
 * encrypts the request's token cookie, stamped with today's date, and passes it as the csid query
 * parameter. Otherwise the page loads without redirecting.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Configuration;


namespace WelreTor
{
    public partial class Marketing : BasePage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
           string marketingLink = user.ClusterSettings.GetSingleUserSetting(PageCompanyId,"MindMatrix", "Marketing");
            if (!string.IsNullOrEmpty(marketingLink))
            {
                // Matching is case-sensitive after trimming, so "True" does not redirect.
                if (marketingLink.Trim() == "true")
                {
                    string mainUrl = ConfigurationManager.AppSettings["MindMatrixUrl"];
                    if (string.IsNullOrEmpty(mainUrl))
                        mainUrl = "https://marketing-sso.example/login";

                    string token = "nil";
                    string encoded_token = "nil";
                    try
                    {
                        // If this cookie is absent, reading Value throws. The catch then leaves
                        // encoded_token as "nil", which is still sent.
                        token = Request.Cookies["y-glad-rtoken"].Value;
                        if (string.IsNullOrEmpty(token))
                            token = "null";
                        else
                        {
                            // ToShortDateString follows the server's current culture, so the date
                            // format inside the encrypted text varies with it.
                            encoded_token = user.Des.Encrypt(token + "|" + DateTime.Now.ToShortDateString());
                            encoded_token = HttpUtility.UrlEncode(encoded_token);
                        }
                    }
                    catch (Exception)
                    {
                        token = "error";
                    }

                    // The fallback URL has no query string, so "?" correctly starts it.
                    mainUrl = mainUrl + "?csid=" + encoded_token;

                    Response.Redirect(mainUrl);
                }
            }
        }
    }
}
