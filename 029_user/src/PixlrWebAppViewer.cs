/*
 * Opens image files in an external editor and gives it a place to save the result back.
 * SupportVerb decides from the enabled flag and the extension alone, allowing .png, .gif and .jpg.
 * Invoke gets a one-time file link and cuts the ticket out of it after the last "tid=". It then
 * builds a save target from the upload endpoint plus that ticket. The redirect query it returns
 * carries the product name, the file's last path segment, the encoded link and the save target.
 */
using System;

using System.Web;



namespace user
{
    public class PixlrWebAppViewer : TallanorApp
    {
        /// <summary>
        /// Set once in the constructor from the cluster setting. Until that setting holds "true",
        /// the value stays false.
        /// </summary>
        bool m_Enabled = false;
        #region PluginEnableInterface

        public PixlrWebAppViewer()
        {
            string Setting = ClusterSettings.GetSingleSetting(this.ApplicationId, "cluster_apps");

            //Default should be false
            if (!string.IsNullOrEmpty(Setting))
            {
                // A case-insensitive "true" enables the app. Other non-empty text disables it, and
                // an empty or missing setting leaves it disabled.
                if (string.Compare(Setting, "true", true) == 0)
                    m_Enabled = true;
                else
                    m_Enabled = false;
            }
        }

        public bool Enabled
        {
            get
            {
                return m_Enabled;
            }
        }
        public string ConfigDisplayMode
        {
            get
            {
                return "none";
            }

        }
        public string ConfigPageUrl
        {
            get
            {
                return "";
            }

        }
        public string EnableCheck
        {
            get
            {
                if (m_Enabled)
                    return "checked";

                return "";
            }

        }

        #endregion

        #region TallanorApp        
        public string ApplicationId
        {
            get { return "A0A52529-E3FF-4EE6-9A7B-0C83FD900179"; }
        }
        public string ApplicationName
        {
            get { return "Pixlr Web App"; }
        }        
        public string ApplicationDescription
        {
            get { return "Pixlr Web App"; }
        }
        public string ApplicationLogo
        {
            get { return "/portal/images/Pixlr_web_apps.jpg"; }
        }
        
        public bool SupportVerb(string Verb, string File)
        {
            // The flag matters only when TallanorCloud.IsInstalledApp() returns true.
            if ((TallanorCloud.IsInstalledApp()) && (m_Enabled == false))
                return false;

            // The extension begins at the last dot, so "shots/Sky.PNG" gives ".PNG", which is
            // accepted case-insensitively. A file with no dot at all is refused.
            int ind = File.LastIndexOf('.');
            if (ind == (-1))
                return false;

            string ext = File.Substring(ind);

            if ((string.Compare(ext, ".png", true) == 0) || (string.Compare(ext, ".gif", true) == 0))
                return true;

            if ((string.Compare(ext, ".jpg", true) == 0))
                return true;

            return false;
        }

        public TallanorAppInvokeResponse Invoke(string DomainId, string UserId, string Verb, string File)
        {
            TallanorAppInvokeResponse resp = new TallanorAppInvokeResponse();

            if (SupportVerb(Verb, File) == false)
            {
                resp.Reason = "Verb not supported";
                return resp;
            }

            string OneTimeUrl = TallanorAppMgr.GetOneTimeFileLink(DomainId, UserId, Verb, File);

            if (string.IsNullOrEmpty(OneTimeUrl) == true)
            {
                resp.Reason = "Failed to create file access ticket";
                return resp;
            }


            // Everything after the last "tid=" is the ticket, so a link ending in "?tid=abc123"
            // gives "abc123". If the marker is absent, the ticket stays empty and the save target
            // ends in a bare "?tid=".
            int indT = OneTimeUrl.LastIndexOf("tid=");
            string Ticket = "";
            if (indT != -1)
                Ticket = OneTimeUrl.Substring(indT + 4);

            // The title is the last segment after '/', so "albums/beach.png" gives "beach.png". A
            // path with no slash is used whole.
            int ind = File.LastIndexOf('/');
            string LastPath = File;
            if (ind != -1)
                LastPath = File.Substring(ind + 1);


            // new Guid throws a FormatException if DomainId is not in a GUID format, and that
            // exception escapes Invoke.
            string product = GladBrandingMgr.GetProductName(new Guid(DomainId));
            // The save target is the upload endpoint with "bufferedpostupload.up" swapped for
            // "bufferedgetupload.up" and the ticket appended. It is encoded as a whole so that it
            // travels as a single target value.
            string savetourl = HttpUtility.UrlEncode(TallanorAppMgr.GetUploadEndPoint(DomainId, UserId, Verb, File).Replace("bufferedpostupload.up", "bufferedgetupload.up") + "?tid=" + Ticket);


            string EncodedOneTimeLink = HttpUtility.UrlEncode(OneTimeUrl);


            resp.Operation = TallanorAppInvokeAction.url_redirect;
            // Each variable part is encoded separately, while the fixed flags are written
            // literally into the query.
            resp.Data = "http://pixlr.com/editor/?redirect=false&locktitle=true&locktype=true&referrer=" + HttpUtility.UrlEncode(product) + "&title=" + HttpUtility.UrlEncode(LastPath) + "&image=" + EncodedOneTimeLink + "&target=" + savetourl;
            resp.Success = true;

            return resp;
        }
        #endregion
    }
}
