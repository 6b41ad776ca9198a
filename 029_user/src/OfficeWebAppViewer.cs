/*
 * Offers preview of word-processing, spreadsheet and presentation files by sending the user to an
 * external viewer page. The constructor turns a per-application cluster setting into m_Enabled.
 * SupportVerb accepts only the "preview" verb and six extensions, and it honours the flag when
 * running as an installed app. Invoke repeats that check, asks TallanorAppMgr for a one-time file
 * link, and on success returns a redirect that carries the encoded link as the viewer's src value.
 */
using System;
using System.Web;

namespace user
{
    public class OfficeWebAppViewer : TallanorApp
    {
        /// <summary>
        /// Read only by Enabled, EnableCheck and SupportVerb. It is written only in the
        /// constructor.
        /// </summary>
        bool m_Enabled = false;
        #region PluginEnableInterface
        public OfficeWebAppViewer()
        {
            string Setting = ClusterSettings.GetSingleSetting(this.ApplicationId, "cluster_apps");

            //Default should be false
            if (!string.IsNullOrEmpty(Setting))
            {
                // A case-insensitive match on "true" is the only value that enables the app. Any
                // other non-empty value disables it, and a missing or empty setting keeps false.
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
            get { return "C138FE9B-96D8-4738-9083-D016E75DAFD8"; }
        }
        public string ApplicationName
        {
            get { return "Microsoft Office Web App"; }
        }
        public string ApplicationDescription
        {
            get { return "Microsoft Office Web App"; }
        }
        public string ApplicationLogo
        {
            get { return "/portal/images/office_web_apps.jpg"; }
        }
        public bool SupportVerb(string Verb, string File)
        {
            // When TallanorCloud.IsInstalledApp() is false, this check is skipped and the flag has
            // no effect on support.
            if ((TallanorCloud.IsInstalledApp()) && (m_Enabled == false))
                return false;

            if (string.Compare(Verb, "preview", true) != 0)
                return false;

            // Everything from the last dot onward is the extension, so "report.final.DOCX" gives
            // ".DOCX", which matches ".docx" ignoring case. A name such as "report" has no dot and
            // is rejected.
            int ind = File.LastIndexOf('.');
            if (ind == (-1))
                return false;

            string ext = File.Substring(ind);

            if ((string.Compare(ext, ".doc", true) == 0) || (string.Compare(ext, ".docx", true) == 0))
                return true;

            if ((string.Compare(ext, ".xls", true) == 0) || (string.Compare(ext, ".xlsx", true) == 0))
                return true;

            if ((string.Compare(ext, ".ppt", true) == 0) || (string.Compare(ext, ".pptx", true) == 0))
                return true;

            return false;
        }

        public TallanorAppInvokeResponse Invoke(string DomainId, string UserId, string Verb, string File)
        {
            TallanorAppInvokeResponse resp = new TallanorAppInvokeResponse();


            // Every failure path sets only Reason and returns at once, leaving Operation, Data and
            // Success as the new response had them.
            if (SupportVerb(Verb, File) == false)
            {
                resp.Reason = "Verb not supported";
                return resp;
            }


            string OneTimeUrl = TallanorAppMgr.GetOneTimeFileLink(DomainId, UserId, Verb, File);

            // A null or empty link is treated as failure before any redirect is built.
            if (string.IsNullOrEmpty(OneTimeUrl) == true)
            {
                resp.Reason = "Failed to create file access ticket";
                return resp;
            }

            resp.Operation = TallanorAppInvokeAction.url_redirect;
            // The external page receives only the encoded one-time link, never the file contents
            // or the caller's identifiers.
            resp.Data = "http://view.officeapps.live.com/op/view.aspx?src=" + HttpUtility.UrlEncode(OneTimeUrl);
            resp.Success = true;

            return resp;
        }

        #endregion
    }
}
