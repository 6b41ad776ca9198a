/*
 * Offers preview of image files through an external editor page. The constructor reads a
 * per-application cluster setting once into m_Enabled. SupportVerb checks that flag, the verb and
 * the file extension. Invoke runs SupportVerb again and asks TallanorAppMgr for a one-time file
 * link. If it gets one, it answers with a redirect to a portal page that receives the encoded link
 * as its src parameter.
 */
using System;

using System.Web;


namespace user
{
    public class AviaryWebApp : TallanorApp
    {
        /// <summary>
        /// Starts false. Only the constructor changes it, so the value stays fixed for the life of
        /// the object.
        /// </summary>
        bool m_Enabled = false;
        #region PluginEnableInterface

        public AviaryWebApp()
        {
            string Setting = ClusterSettings.GetSingleSetting(this.ApplicationId, "cluster_apps");

            //Default should be false
            if (!string.IsNullOrEmpty(Setting))
            {
                // Only a case-insensitive "true" enables the app, so "TRUE" enables it while "yes"
                // or "1" disable it. A null or empty setting leaves the false default untouched.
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
            get { return "0C9EA5F3-65FA-4795-B3E7-0CCDC067384C"; }
        }
        public string ApplicationName
        {
            get { return "Aviary Web Image Editor"; }
        }
        public string ApplicationDescription
        {
            get { return "Aviary Web Image Editor"; }
        }
        public string ApplicationLogo
        {
            get { return "/portal/images/aviary.png"; }
        }
        public bool SupportVerb(string Verb, string File)
        {
            // The enabled flag limits support only when TallanorCloud.IsInstalledApp() returns
            // true. In every other case the flag is not consulted.
            if ((TallanorCloud.IsInstalledApp()) && (m_Enabled == false))
                return false;

            if (string.Compare(Verb, "preview", true) != 0)
                return false;

            // The extension runs from the last dot, so "pics/cat.JPG" gives ".JPG", which matches
            // ".jpg" because the comparison ignores case. A name with no dot is rejected.
            int ind = File.LastIndexOf('.');
            if (ind == (-1))
                return false;

            string ext = File.Substring(ind);

            if ((string.Compare(ext, ".png", true) == 0) || (string.Compare(ext, ".gif", true) == 0))
                return true;

            if  ((string.Compare(ext, ".jpg", true) == 0) || (string.Compare(ext, ".bmp", true) == 0))
                return true;

            return false;
        }

        public TallanorAppInvokeResponse Invoke(string DomainId, string UserId, string Verb, string File)
        {
            TallanorAppInvokeResponse resp = new TallanorAppInvokeResponse();

            // Support is checked before any link is requested, so unsupported verbs or files never
            // cause a one-time link to be created.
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

            resp.Operation = TallanorAppInvokeAction.url_redirect;
            // The link is URL-encoded so that its own query string stays inside the src value and
            // does not turn into extra parameters of the redirect.
            resp.Data = "/portal/webapps/aviary.aspx?src=" + HttpUtility.UrlEncode(OneTimeUrl);
            resp.Success = true;

            return resp;
        }

        #endregion
    }
}
