/*
 * Master page for the signup pages. IsServo reports the edition through TallanorCloud, and
 * PreRender adds Google Tag Manager head and body snippets only when the request host belongs to
 * one of two recognised domains, each with its own container id.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using user;

namespace LeadSignup
{
    public partial class SiteSignup : System.Web.UI.MasterPage
    {
        /// <summary>
        /// Calls TallanorCloud.IsServoEdition on every read; nothing is cached.
        /// </summary>
        public bool IsServo
        {
            get
            {
                //via DLL
                return TallanorCloud.IsServoEdition();                
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {

        }

		/// <summary>
		/// Builds the tag snippets only on recognised hosts: ltlGoogleTagHead gets the script and
		/// ltlGoogleTagBody the noscript iframe, both with the chosen container id.
		/// </summary>
		protected void Page_PreRender(object sender, EventArgs e)
		{
			ltlGoogleTagBody.Text = "";
			ltlGoogleTagBody.Text = "";

			string lowerhost = Request.Url.Host.ToLower();

			// A host matches exactly or as a subdomain; the leading dot keeps
			// "xfilesgateway.example" from matching.
			bool islannolix = lowerhost.Equals("filesgateway.example") || lowerhost.EndsWith(".filesgateway.example");
			bool iscentrestack = lowerhost.Equals("cloudportal.example") || lowerhost.EndsWith(".cloudportal.example");

			if (!islannolix && !iscentrestack)
				return;

			string GTM = "";
			if (islannolix)
				GTM = "GTM-PLACEHOLDER1";
			else if (iscentrestack)
				GTM = "GTM-PLACEHOLDER2";


			if (GTM != "")
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();

				sb.Append("\n<!-- Google Tag Manager -->\n");
				sb.Append("<script>(function(w,d,s,l,i){w[l]=w[l]||[];w[l].push({'gtm.start':new Date().getTime(),event:'gtm.js'});var f=d.getElementsByTagName(s)[0],j=d.createElement(s),dl=l!='dataLayer'?'&l='+l:'';j.async=true;j.src='https://www.googletagmanager.com/gtm.js?id='+i+dl;f.parentNode.insertBefore(j,f);})(window,document,'script','dataLayer','");
				sb.Append(GTM);
				sb.Append("');</script>\n");
				sb.Append("<!-- End Google Tag Manager -->\n");

				ltlGoogleTagHead.Text = sb.ToString();

				sb.Clear();
				sb.Append("\n<!-- Google Tag Manager (noscript) -->\n");
				sb.Append("<noscript><iframe src=\"https://www.googletagmanager.com/ns.html?id=");
				sb.Append(GTM);
				sb.Append("\" height=\"0\" width=\"0\" style=\"display:none;visibility:hidden\"></iframe></noscript>\n");
				sb.Append("<!-- End Google Tag Manager (noscript) -->\n");

				ltlGoogleTagBody.Text = sb.ToString();
			}
		}
    }
}
