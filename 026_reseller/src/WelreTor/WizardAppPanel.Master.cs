/*
 * Master page for wizard screens that picks the theme stylesheet and, on some hosts, injects
 * Google Tag Manager snippets. Page_Load sets the stylesheet from the theme cookie. Page_PreRender
 * then uses the request host, the current page name, the referrer and the rtoken cookie to decide
 * whether to write the tag script into the head literal and its noscript iframe into the body
 * literal. ThemeVer builds a version string from the theme file's write time and a team
 * configuration change number.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;

using user;
using System.Linq;
using System.Text;

namespace WelreTor
{
    public partial class WizardAppPanel : MasterBase
    {
        /// <summary>
        /// Default asset paths. SetExtJS replaces ExtCSS from the theme cookie unless that lookup
        /// throws.
        /// </summary>
        public string ExtCSS = "/webui/mytheme/c2steel/theme-steel-all.css";
        public string ExtJS = "/webui/ext42/bootstrap.js";

        public bool bNepture = true;

        public string style = "background-color: white;";

        /// <summary>
        /// True only when the y-glad-rtoken cookie is present with a non-empty value and the page
        /// has a non-empty company id; the token itself is not validated.
        /// </summary>
        public bool IsValidRSession
        {
            get
            {
                if (Request.Cookies["y-glad-rtoken"] == null)
                    return false;

                if (String.IsNullOrEmpty(Request.Cookies["y-glad-rtoken"].Value))
                    return false;

                if (PageCompanyId == Guid.Empty)
                    return false;

                return true;
            }
        }

        public float InternetExplorerVersion
        {
            get
            {
                float rv = -1; // Assume not IE
             
                HttpBrowserCapabilities browser = Request.Browser;
                
                // The major and minor versions are added, so a browser reporting 8 and 0 gives 8;
                // any other browser gives -1.
                if (browser.Browser == "IE")
                    rv = (float)(browser.MajorVersion + browser.MinorVersion);

                return rv;
            }
        }

        public string ThemeVer
        {
            get
            {
                string ver = "";

                // Uses the ticks of the theme page's last write time; if the file lookup throws,
                // the executing assembly's version is used instead.
                try
                {
                    string sPath = Server.MapPath("/portal/gladtheme.aspx");
                    System.IO.FileInfo fInfo = new System.IO.FileInfo(sPath);
                    ver = fInfo.LastWriteTime.Ticks + "";
                }
                catch (Exception)
                {
                    ver = "";
                }

                if (String.IsNullOrEmpty(ver))
                {
                    ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }

                //add a configurable factor
                try
                {
                    // Appends the branding configuration change number, so ticks T and change
                    // number 5 give T_5. If this lookup throws, the suffix is left off.
                    long lNo = user.GladCloudDomain.GetTeamConfigureChangeNo(GetBrandingSettingObjectId());
                    ver = ver + "_" + lNo;
                }
                catch (Exception)
                {
                }
              
                return ver;
            }
        }

        public void SetExtJS()
        {
            try
            {
                HttpCookie cookie = Request.Cookies["mytheme"];
                // Any exception here leaves ExtCSS at its default.
                ExtCSS = MyTheme.GetThemeStringByCookieValue(cookie);


                if (InternetExplorerVersion >= 1 && InternetExplorerVersion < 9)
                {                   
                    bNepture = true;
                }
            }
            catch (Exception)
            {
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            SetExtJS();
        }


        protected void Page_PreRender(object sender, EventArgs e)
        {
            ltlGoogleTagBody.Text = "";

            ltlGoogleTagBody.Text = "";

            string sHostName = this.Request.Url.Host.ToLower();
            // Requests to the first host, or to any of its subdomains, skip tag injection.
            bool bIsSync4Share = (sHostName.Equals("firsthost.example") || sHostName.EndsWith(".firsthost.example"));


            if (bIsSync4Share)
            {
                return;
            }


            bool bIsLannolix = (sHostName.Equals("secondhost.example") || sHostName.EndsWith(".secondhost.example"));
            bool bIsCentreStack = (sHostName.Equals("thirdhost.example") || sHostName.EndsWith(".thirdhost.example"));

            // Only the second and third hosts and their subdomains can get a tag, and each maps to
            // its own container id below.
            if (!bIsLannolix && !bIsCentreStack)
                return;

            string sRelpath = this.Page.AppRelativeVirtualPath.ToLower();
            String fnNoExt = System.IO.Path.GetFileNameWithoutExtension(sRelpath);

            // The tag is added when the current page's file name starts with partner, when the
            // referring page's does, or when IsValidRSession holds; checking stops at the first
            // that passes. For example, partnersignup.aspx qualifies by its own name.
            bool bInput = false;
            if (fnNoExt.StartsWith("partner"))
            {
                bInput = true;
            }

            if (Request.UrlReferrer != null)
            {
                if (!bInput)
                {
                    if (System.IO.Path.GetFileNameWithoutExtension(Request.UrlReferrer.AbsolutePath).ToLower().StartsWith("partner"))
                    {
                        bInput = true;
                    }
                }
            }

            if (!bInput)
            {
                if (IsValidRSession)
                {
                    bInput = true;
                }
            }

            string sGoogleScriptId = "";

            if (bInput)
            {
                if (bIsLannolix)
                {
                    sGoogleScriptId = "GTM-PLACEHOLDER1";
                }
                else if (bIsCentreStack)
                {
                    sGoogleScriptId = "GTM-PLACEHOLDER2";
                }
            }

            // The head literal gets the loader script with the container id, and the body literal
            // gets the noscript iframe for browsers without scripting.
            if (sGoogleScriptId != "")
            {
                StringBuilder sbText = new StringBuilder();
                sbText.Append("\n<!-- Google Tag Manager -->\n");
                sbText.Append("<script>(function(w,d,s,l,i){w[l]=w[l]||[];w[l].push({'gtm.start':");
                sbText.Append("new Date().getTime(),event:'gtm.js'});var f=d.getElementsByTagName(s)[0],");
                sbText.Append("j=d.createElement(s),dl=l!='dataLayer'?'&l='+l:'';j.async=true;j.src=");
                sbText.Append("'https://www.googletagmanager.com/gtm.js?id='+i+dl;f.parentNode.insertBefore(j,f);");
                sbText.Append("})(window,document,'script','dataLayer','");
                sbText.Append(sGoogleScriptId);
                sbText.Append("');</script>\n");
                sbText.Append("<!-- End Google Tag Manager -->\n");

                ltlGoogleTagHead.Text = sbText.ToString();


                sbText.Clear();
                sbText.Append("\n<!-- Google Tag Manager (noscript) -->\n");
                sbText.Append("<noscript><iframe src=\"https://www.googletagmanager.com/ns.html?id=");
                sbText.Append(sGoogleScriptId); 
                sbText.Append("\" height=\"0\" width=\"0\" style=\"display:none;visibility:hidden\"></iframe></noscript>\n");
                sbText.Append("<!-- End Google Tag Manager (noscript) -->\n");

                ltlGoogleTagBody.Text = sbText.ToString();
            }        

        }


    }
}
