/*
 * Master page for the cloudenterprise pages. On each load it saves a promo code in the "yp" cookie
 * and, on the first visit only, the landing path in the "lp" cookie. SetDomainCookie writes both
 * with a parent-domain scope and a one-month expiry. PreRender adds Google Tag Manager snippets on
 * two recognised hosts, just like the signup master.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using user;

namespace cloudenterprise
{
	public partial class SiteMaster : System.Web.UI.MasterPage
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			try
			{
				// Request.Params covers query string, form, cookies and server variables; "src" is
				// used only when "promo" is missing or empty.
				string promo = Request.Params["promo"];
				if (String.IsNullOrEmpty(promo))
					promo = Request.Params["src"]; //src may be used in campaign

				if (!String.IsNullOrEmpty(promo))
				{
					// Long codes are cut to 16 characters, e.g. "abcdefghijklmnopqrst" becomes
					// "abcdefghijklmnop".
					if (promo.Length > 16)
						promo = promo.Substring(0, 16); //make sure is not too of

					//this will allow the user to remember the code for future use
					SetDomainCookie("yp", promo);
				}

				string landingPage = null;
				HttpCookie lp = Request.Cookies["lp"];
				if (lp != null)
					landingPage = lp.Value;

				// The landing path is written only while no "lp" cookie exists, so it keeps the
				// first page seen and expires a month after that visit.
				if (String.IsNullOrEmpty(landingPage))
				{ //only set once, 
					string path = Request.Path;

					// The substring is taken only when a '/' appears past the start; a path such
					// as "/cloudenterprise/QuickStart.aspx" has it at 0 and is kept whole.
					int index = path.IndexOf("/");
					if (index > 0)
						path = path.Substring(index);

					landingPage = path;
					SetDomainCookie("lp", landingPage);
				}
			}
			catch (Exception ex)
			{
			}
		}

		public void SetDomainCookie(string name, string value)
		{
			HttpCookie c = new HttpCookie(name, value);
			Uri uri = Request.Url;
			String host = uri.Host;

			//if the host contains tallanor.com, will set the cookie under tallanor.com
			if (host.ToLower().IndexOf("tallanor.com") != -1)
				c.Domain = ".tallanor.com";
			else
			{
				string[] temp = host.Split('.');
				if (temp.Length >= 2)
				{
					if (temp.Length == 2)
						c.Domain = "." + temp[temp.Length - 2] + "." + temp[temp.Length - 1];
					else
					{
						int index = host.IndexOf(".");
						c.Domain = host.Substring(index);
					}
				}
			}

			// Expiry counts from the server's local time, and SetCookie replaces any cookie of the
			// same name already in the response.
			c.Expires = DateTime.Now.AddMonths(1);
			Response.SetCookie(c);
		}
		/// <summary>
		/// Chooses the container id by host (exact match or subdomain) and fills the head script
		/// and the body noscript literals; other hosts get no tag snippets.
		/// </summary>
		protected void Page_PreRender(object sender, EventArgs e)
		{            
			ltlGoogleTagBody.Text = "";
			ltlGoogleTagBody.Text = "";
		
			string lowerhost = Request.Url.Host.ToLower();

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
