/*
 * Sends documents to a remote editing service and redirects the user to the session that service
 * returns. The constructor loads an API key, taken from a cluster setting or, failing that, from
 * application config, and also the enabled flag. GetFileDocType maps an extension to a document
 * family, and both SupportVerb and Invoke use it. Invoke builds a form body, posts it through
 * HttpPost to the endpoint for that family, and parses the key=value reply. It redirects to the
 * returned URL on success; otherwise Reason carries a warning or an error body.
 */
using System;
using System.Linq;
using System.Text;

using System.Web;
using System.IO;
using System.Net;



namespace user
{
    public class ZohoWebAppViewer : TallanorApp
    {
        /// <summary>
        /// unknown means the file is unsupported. Each of the other three values picks exactly one
        /// endpoint in Invoke.
        /// </summary>
        public enum DocType { unknown = 0, word = 1, xls = 2, show = 3 };

        /// <summary>
        /// Each list is wrapped and separated by semicolons. GetFileDocType does a plain substring
        /// search of the lowercased extension within these strings.
        /// </summary>
        public const string m_SupportedWordFileType = ";.doc;.docx;.html;.htm;.odt;.rtf;.txt;";
        public const string m_SupportedXLSFileType = ";.xls;.xlsx;.ods;.sxc;.csv;.tsv;";
        public const string m_SupportedShowFileType = ";.ppt;.pptx;.pps;.ppsx;.odp;.sxi;";

        /// <summary>
        /// A null or empty key makes SupportVerb return false and Invoke fail with a configuration
        /// reason.
        /// </summary>
        public string m_ApiKey = null;
        bool m_Enabled = false;


        public ZohoWebAppViewer()
        {
            // The cluster setting takes precedence, and the config-file AppSettings entry is read
            // only when that setting is null or empty.
            m_ApiKey = ClusterSettings.GetSingleSetting("ZohoApiKey", "applications");
            if (string.IsNullOrEmpty(m_ApiKey))
            {
                m_ApiKey = System.Configuration.ConfigurationManager.AppSettings["ZohoApiKey"];
            }

            string Setting = ClusterSettings.GetSingleSetting(this.ApplicationId, "cluster_apps");

            //Default should be false
            if (!string.IsNullOrEmpty(Setting))
            {
                // Only a case-insensitive "true" sets the flag. Any other non-empty value clears
                // it, and an absent setting keeps false.
                if (string.Compare(Setting, "true", true) == 0)
                    m_Enabled = true;
                else
                    m_Enabled = false;
            }
        }

        #region PluginEnableInterface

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
                return "";
            }

        }

        public string ConfigPageUrl
        {
            get
            {
                return "/management/webapps/zoho.aspx";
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
            get { return "2A82EFEE-019B-40AB-9328-6A914A4A4D2B"; }
        }
        public string ApplicationName
        {
            get { return "Zoho Web App"; }
        }
        public string ApplicationDescription
        {
            get { return "Zoho Web App"; }
        }
        public string ApplicationLogo
        {
            get { return "/portal/images/zoho.png"; }
        }


        /// <summary>
        /// The lists are searched in order: word, then spreadsheet, then presentation, and the
        /// first hit wins. For example, "Budget.XLSX" lowercases to ".xlsx", is not found in the
        /// word list, is found in the spreadsheet list, and returns xls. A name with no dot returns
        /// unknown.
        /// </summary>
        DocType GetFileDocType(string File)
        {
            int ind = File.LastIndexOf('.');
            if (ind == (-1))
                return DocType.unknown;

            string ext = File.Substring(ind).ToLower();

            if (m_SupportedWordFileType.Contains(ext))
                return DocType.word;

            if (m_SupportedXLSFileType.Contains(ext))
                return DocType.xls;

            if (m_SupportedShowFileType.Contains(ext))
                return DocType.show;

            return DocType.unknown;
        }

        /// <summary>
        /// The checks run in order: API key, the enabled gate when TallanorCloud.IsInstalledApp()
        /// is true, a verb of "preview" or "edit" in any case, and finally a known document family.
        /// </summary>
        public bool SupportVerb(string Verb, string File)
        {
            if (string.IsNullOrEmpty(m_ApiKey) == true)
                return false;

            if ((TallanorCloud.IsInstalledApp()) && (m_Enabled == false))
                return false;

            if ((string.Compare(Verb, "preview", true) != 0) && (string.Compare(Verb, "edit", true) != 0))
            {
                return false;
            }

            if (GetFileDocType(File) == DocType.unknown)
                return false;

            return true;
        }



        public TallanorAppInvokeResponse Invoke(string DomainId, string UserId, string Verb, string File)
        {
            System.Diagnostics.Trace.WriteLine("[webapp] Invoke:" + File);
            TallanorAppInvokeResponse resp = new TallanorAppInvokeResponse();

            // Each check here sets its own Reason, so the caller can tell a bad verb, a missing
            // key and an unknown format apart.
            if ((string.Compare(Verb, "preview", true) != 0) && (string.Compare(Verb, "edit", true) != 0))
            {
                resp.Reason = "Verb not supported";
                return resp;
            }

            if (string.IsNullOrEmpty(m_ApiKey) == true)
            {
                resp.Reason = "Application is not configured correctly";
                return resp;
            }

            DocType type = GetFileDocType(File);
            if (type == DocType.unknown)
            {
                resp.Reason = "File format not supported";
                return resp;
            }

            string OneTimeUrl = TallanorAppMgr.GetOneTimeFileLink(DomainId, UserId, Verb, File);

            if (string.IsNullOrEmpty(OneTimeUrl) == true)
            {
                resp.Reason = "Failed to create file access ticket";
                return resp;
            }

            //Create the post
            int ind = File.LastIndexOf('.');

            // The format value is the extension without its dot, lowercased, so "Plan.DOCX" sends
            // "docx". At this point the earlier type check guarantees a dot exists.
            string PostData = "output=url&submit=open&format=" + System.Web.HttpUtility.UrlEncode(File.Substring(ind + 1).ToLower()) + "&id=";

            // The ticket is everything after the last "tid=" in the one-time link. It serves as
            // the id field and is also reused in the save URL.
            int indT = OneTimeUrl.LastIndexOf("tid=");
            string Ticket = OneTimeUrl.Substring(indT + 4);

            PostData += Ticket;

            PostData += "&filename=";

            // Only the last path segment is sent as the filename, so "team/Plan.docx" sends
            // "Plan.docx".
            ind = File.LastIndexOf('/');
            if (ind == -1)
            {
                PostData += System.Web.HttpUtility.UrlEncode(File);
            }
            else
            {
                PostData += System.Web.HttpUtility.UrlEncode(File.Substring(ind + 1));
            }

            PostData += "&mode=";
            // Both verbs send the same mode value, "normaledit".
            if (string.Compare(Verb, "preview", true) == 0)
            {
                PostData += "normaledit"; 
            }
            else
                PostData += "normaledit";

            // The key is appended as stored, without URL encoding.
            PostData += "&apikey=" + m_ApiKey;

            PostData += "&url=";
            System.Diagnostics.Trace.WriteLine("[webapp] Invoke:ticketed url:" + OneTimeUrl);
            PostData += System.Web.HttpUtility.UrlEncode(OneTimeUrl);

            PostData += "&saveurl=";
            // The save URL is the upload endpoint followed by "?tid=" and the ticket, and the
            // whole string is encoded as one field value.
            PostData += System.Web.HttpUtility.UrlEncode(TallanorAppMgr.GetUploadEndPoint(DomainId, UserId, Verb, File) + "?tid=" + Ticket);


            //Prepare Endpoint
            string Endpoint = "";
            // Because unknown types were rejected above, one of these three cases always runs and
            // Endpoint is never left empty.
            switch (type)
            {
                case DocType.show:
                    Endpoint = "https://show.zoho.com/remotedoc.im";                    
                    break;

                case DocType.word:
                    Endpoint = "https://exportwriter.zoho.com/remotedoc.im";
                    break;

                case DocType.xls:
                    Endpoint = "https://sheet.zoho.com/remotedoc.im";                    
                    break;
            }

            //Get Session Url
            
            string Reason = null;
            // HttpPost returns the response body, or null with Reason holding whatever error
            // detail it could read.
            string ret = HttpPost(Endpoint, PostData, ref Reason);

            if (string.IsNullOrEmpty(ret) == false)
            {
                // The reply is split on '\n', and each line is split at its first '='. A line
                // "URL=abc=def" therefore gives the key URL and the value "abc=def". Lines without
                // '=' are skipped, and a repeated key keeps its last value.
                string[] lines = ret.Split(new char[] { '\n' });
                string URL = null;
                string RESULT = null;
                string WARNING = null;

                System.Diagnostics.Trace.WriteLine("[webapp] Invoke:result:" + ret);

                foreach (string line in lines)
                {
                    int ind1 = line.IndexOf('=');

                    if (ind1 == (-1))
                        continue;

                    string part1 = line.Substring(0, ind1);
                    string part2 = line.Substring(ind1 + 1);

                    if (string.Compare(part1, "URL", true) == 0)
                        URL = part2;
                    else if (string.Compare(part1, "RESULT", true) == 0)
                        RESULT = part2;
                    else if (string.Compare(part1, "WARNING", true) == 0)
                        WARNING = part2;
                }

                // Success needs a non-empty URL and a RESULT equal to "TRUE" in any case. On
                // failure, a missing WARNING concatenates as an empty string, so Reason starts
                // with the comma.
                if ((string.IsNullOrEmpty(URL)) || (string.IsNullOrEmpty(RESULT)) || (string.Compare(RESULT, "TRUE", true) != 0))
                {
                    resp.Reason = WARNING + "," + OneTimeUrl;
                }
                else
                {
                    resp.Operation = TallanorAppInvokeAction.url_redirect;
                    resp.Success = true;
                    resp.Data = URL;
                }
            }
            else
            {
                // This branch is reached when the body is null or empty. Reason is whatever
                // HttpPost set and may still be null.
                resp.Reason = Reason;
                System.Diagnostics.Trace.WriteLine("[webapp] Invoke:null result:" + OneTimeUrl + "," + Reason);
            }

            return resp;
        }



        /// <summary>
        /// Posts a UTF-8 form-encoded body and returns the response text. If a WebException carries
        /// a response, the error body is read into Reason and null is returned. If it carries none,
        /// null is returned and Reason is left unchanged. Exceptions other than WebException are
        /// not caught.
        /// </summary>
        string HttpPost(string Url, string body, ref string Reason)
        {
            WebRequest request = WebRequest.Create(Url);

            System.Diagnostics.Trace.WriteLine("[webapp] HttpPost:" + Url);

            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);

            Stream os = null;
            try
            { // send the Post
                // ContentLength must be the UTF-8 byte count rather than the character count; for
                // example, "é" is one character but two bytes.
                request.ContentLength = bytes.Length;   //Count bytes to send
                os = request.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);         //Send it
                os.Flush();

                // The using block disposes the response on every path out of it, including the
                // early null returns.
                using (WebResponse aresponse = request.GetResponse())
                {
                    if (aresponse == null)
                    {
                        Reason = "Failed to create session: No response";                        
                        return null;
                    }

                    Stream dataStream = aresponse.GetResponseStream();
                    if (dataStream == null)
                    {
                        Reason = "Failed to create session: No response stream";
                        return null;
                    }

                    StreamReader reader = new StreamReader(dataStream);

                    return reader.ReadToEnd();
                }
            }
            catch (System.Net.WebException we)
            {
                System.Diagnostics.Trace.WriteLine("failed : " + we.Message);

                // When the failure carried no HTTP response, there is no body to read, so Reason
                // is not touched.
                if (we.Response == null)
                    return null;

                using (WebResponse errResponse = we.Response)
                {
                    Stream dataStream = errResponse.GetResponseStream();
                    if (dataStream == null)
                    {
                        return null;
                    }

                    using (StreamReader reader = new StreamReader(dataStream))
                    {
                        // The server's error body becomes Reason, which Invoke then passes on in
                        // the response.
                        Reason = reader.ReadToEnd();
                    }
                }
            }

            finally
            {
                // The finally block closes the request stream on every exit, whether a normal
                // return, an early return or a caught exception.
                if (os != null)
                {  //Clean up
                    os.Close();
                }
            }

            return null;
        }
        #endregion
    }
}
