/*
 * Shows a health scan of a cluster whose access point arrives in the "ap" query string. The first
 * request stores that address in a hidden field. Later postbacks from the initial-scan or refresh
 * button call LoadInfo, which checks the address against the partner's registered accounts,
 * fetches the scan over HTTP GET and deserializes the element named SystemScanResult. Each
 * returned node then gets a status icon, colour and localized display name before the list is
 * bound to the repeater, while any failure stops early and puts the localized scan-failure text in
 * ErrorMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using WelreTor;

namespace WelreTor
{
    public class ClusterScan : BasePage
    {
        /// <summary>
        /// Localized labels whose Text becomes the display names set in PrepareInfoNodes;
        /// LocFaiToSca supplies the failure message.
        /// </summary>
        protected Localize LocAppPooNam;
        protected Localize LocAppPooSto;
        protected Localize LocWorNod;
        protected Localize LocDat;
        protected Localize LocLic;
        protected Localize LocDevSynSta;
        protected Localize LocSerAgeSta;
        protected Localize LocSerWorNodBui;
        protected Localize LocEmaSer;
        protected Localize LocFaiToSca;
        protected Label ErrorMsg;
        protected LinkButton RefreshBtn;
        protected Panel InitialScanPanel;
        protected LinkButton InitailScan;
        protected Panel ResultPanel;
        protected Repeater NodeList;
        /// <summary>
        /// Keeps the access point across postbacks, because Page_Load reads the query string only
        /// on the first request.
        /// </summary>
        protected HiddenField HiddenAP;

        protected void Page_Load(object sender, EventArgs e)
        {
            // On postbacks the value already in HiddenAP is kept, so the query string is read just
            // once.
            if (Page.IsPostBack)
                return;

            string AccessPoint = Request.QueryString["ap"];
            HiddenAP.Value = AccessPoint;
        }

        /// <summary>
        /// Http Get method for accessing a Rest webservice
        /// </summary>
        /// <param name="uri">Uri for get operation</param>
        /// <param name="ObjectType">Type of object to return</param>
        /// <param name="ObjectTag">Object tag of XML object to parse</param>
        /// <returns>de-serialized object</returns>
        public object HttpGet(string uri, Type ObjectType, string ObjectTag)
        {
            // The request is only built here; GetObjectFromResponse sends it and parses the reply.
            WebRequest req = WebRequest.Create(uri);
            req.ContentType = "application/xml; charset=utf-8";
            req.Method = "GET";

            // Get de-serialized response
            return GetObjectFromResponse(ObjectType, ObjectTag, req);
        }

        // Namespace on the object node
        public const string defaultns = "http://tempuri.org/";
        /// <summary>
        /// Read response as object
        /// </summary>
        /// <param name="ObjectType">Type of Object to create</param>
        /// <param name="ObjectTag">Tag of XML object to be parsed</param>
        /// <param name="webRequest">Response from webservice</param>
        /// <returns>De-serialized object</returns>
        private static object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse webResponse = null;
            try
            {
                // Only WebException is caught below; any other exception, such as an XML or
                // serialization error, reaches the caller.
                using (webResponse = webRequest.GetResponse())
                {
                    if (webResponse == null)
                        return null;

                    Stream stream = webResponse.GetResponseStream();
                    if (stream == null)
                        return null;
                    using (XmlTextReader reader = new XmlTextReader(stream))
                    {
                        // With no resolver the reader does not fetch external resources, such as
                        // DTDs, that the response refers to.
                        reader.XmlResolver = null;
                        bool found = false;
                        // Reads forward to the first start element named ObjectTag and leaves the
                        // reader on it so ReadObject begins there; if the document ends first,
                        // null is returned.
                        while (reader.Read())
                        {
                            if (reader.IsStartElement(ObjectTag))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found == false)
                            return null;

                        // The serializer expects the root element ObjectTag in the defaultns
                        // namespace; a matching local name in another namespace does not
                        // deserialize.
                        DataContractSerializer ser = new DataContractSerializer(ObjectType, ObjectTag, defaultns);
                        return ser.ReadObject(reader);
                    }
                }
            }
            catch (WebException exp)
            {
                System.Diagnostics.Trace.WriteLine("[GetObjectFromResponse]:" + exp.Message);
                System.Diagnostics.Trace.WriteLine("failed " + exp.Message);

                // A message string comes back instead of a result object; LoadInfo's "as" cast
                // turns it into null, so the page shows only the generic failure text.
                return exp.Message;
            }
        }

        protected void LoadInfo()
        {
            user.SysInfoResult an = null;
            // This instance is created only so its runtime type can be passed to HttpGet.
            user.SysInfoResult ob = new user.SysInfoResult();

            // Only a cluster that the signed-in partner registered is scanned, at the address it was registered with.
            if (!user.GladGCEAccountMgr.GetAllPartnerGCEAccounts(PageCompanyId.ToString()).Exists(a => string.Compare(a.ExtDNS, HiddenAP.Value, true) == 0))
            {
                ErrorMsg.Text = LocFaiToSca.Text;
                return;
            }

            // The scan path is appended to the stored access point as it is, with no separator
            // handling.
            object m = HttpGet(HiddenAP.Value + "/namespace/n.svc/sysscan", ob.GetType(), "SystemScanResult");
            an = m as user.SysInfoResult;

            if (an == null)
            {
                ErrorMsg.Text = LocFaiToSca.Text;
                return;
            }

            // A result that parsed but reports failure shows its Reason after the failure text.
            if (!an.Success)
            {
                ErrorMsg.Text = LocFaiToSca.Text + ": " + an.Reason;
                return;
            }

            // Nodes are decorated before binding so the repeater can read StatusIcon, StatusColor
            // and DisplayName.
            PrepareInfoNodes(an.InfoNodes);

            ResultPanel.Visible = true;
            NodeList.DataSource = an.InfoNodes;
            NodeList.DataBind();
        }

        private void PrepareInfoNodes(List < user.SysInfoNode > ls)
        {
            foreach(user.SysInfoNode n in ls)
            {
                // In the UI it's only X, V and Question 
                switch (n.Status)
                {
                    // error maps to the question icon in dark red, good to check in green and
                    // warning to question-sign in orange; any other status leaves the icon and
                    // colour as they were.
                    case user.SysInfoStatus.error:
                        n.StatusIcon = "question";
                        n.StatusColor = "#800000";
                        break;

                    case user.SysInfoStatus.good:
                        n.StatusIcon = "check";
                        n.StatusColor = "green";
                        break;

                    case user.SysInfoStatus.warning:
                        n.StatusIcon = "question-sign";
                        n.StatusColor = "orange";
                        break;
                }

                // The enum member's name is the default, kept for any Name not matched below.
                n.DisplayName = n.Name.ToString();

                switch (n.Name)
                {
                    case user.SysInfoName.AppPoolName:
                        n.DisplayName = LocAppPooNam.Text;
                        break;

                    case user.SysInfoName.AppPoolState:
                        n.DisplayName = LocAppPooSto.Text;
                        break;

                    case user.SysInfoName.worker_node:
                        n.DisplayName = LocWorNod.Text;
                        break;

                    case user.SysInfoName.database:
                        n.DisplayName = LocDat.Text;
                        break;

                    case user.SysInfoName.license:
                        n.DisplayName = LocLic.Text;
                        break;

                    case user.SysInfoName.device:
                        n.DisplayName = LocDevSynSta.Text;
                        break;

                    case user.SysInfoName.server_agent:
                        n.DisplayName = LocSerAgeSta.Text;
                        break;

                    case user.SysInfoName.ServiceWorkNodeBuiltin:
                        n.DisplayName = LocSerWorNodBui.Text;
                        break;

                    case user.SysInfoName.emain_svc:
                        n.DisplayName = LocEmaSer.Text;
                        break;
                }

                // Example: a database node with InstanceName db1 shows as the LocDat text followed
                // by " (db1)".
                if(!string.IsNullOrEmpty(n.InstanceName))
                    n.DisplayName = n.DisplayName + " (" + n.InstanceName + ")";
            }
        }

        /// <summary>
        /// Rescans with the address in HiddenAP and leaves the initial-scan panel's visibility as
        /// it is.
        /// </summary>
        protected void RefreshBtn_Click(object sender, EventArgs e)
        {
            LoadInfo();
        }

        protected void InitailScan_Click(object sender, EventArgs e)
        {
            LoadInfo();
            // The panel is hidden even when LoadInfo returned early with an error.
            InitialScanPanel.Visible = false;
        }
    }
}
