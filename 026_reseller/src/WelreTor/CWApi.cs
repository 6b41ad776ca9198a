/*
 * Wraps a remote REST management API reached at a site address plus a fixed versioned path,
 * signing each call with a Basic header built from a company id and a public/private key pair.
 * Nearly every operation goes through RequestService, which sends the request, parses JSON or
 * text, and returns a CWResult whose ResultObject callers then turn into typed lists or single
 * objects. The tab and menu methods are idempotent: they look up an existing record by URL
 * fragment, leave it alone when caption, origin and link already match, and otherwise delete it
 * and post a fresh one. Settings are stored as user-defined fields keyed by caption. The document
 * methods walk companies, contacts and tickets to gather attached documents. The agreement helpers
 * find one agreement addition by company, agreement type and product type and patch its quantity.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Text;

using System.Web;

using System.Net;

using System.IO;
using System.Diagnostics;

using System.Web.Security;
using System.Collections.Generic;
using System.Collections;



using System.Data.SqlTypes;

using System.Web.Script.Serialization;

using System.Configuration;
using System.Data.SqlClient;


using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using System.Linq;
using System.Data;

namespace WelreTor
{
    /// <summary>
    /// Each instance is bound to the one site, company id and key pair given to its constructor.
    /// The tab origin and tab URLs are static, so every instance shares them.
    /// </summary>
    public class CWApi
    {
        /// <summary>
        /// Appended to Site in the constructor, so every endpoint below is this prefix plus a
        /// relative path. A Site ending in a slash would produce a doubled slash.
        /// </summary>
        public const string m_ApiVer = "/v4_6_release/apis/3.0/";
        /// <summary>
        /// Read only by getAuthHeader, where it becomes the user part of the Basic credentials
        /// after the company id and a plus sign.
        /// </summary>
        private string CW_PublicKey;
        /// <summary>
        /// Read only by getAuthHeader, where it becomes the password part of the Basic credentials.
        /// </summary>
        private string CW_PrivateKey;
        
        /// <summary>
        /// Sent as the clientId header on every request that AddHeaders decorates.
        /// </summary>
        private string CW_CLientId = "YOUR_CONNECTWISE_CLIENT_ID";
        private const string m_ApplicationId = "CentreStack";

        /// <summary>
        /// Written as the origin of every tab and menu entry created here, and compared with the
        /// stored origin to decide whether an existing record is already current. The static
        /// constructor may replace it.
        /// </summary>
        public static string m_TabOrig = "https://access.tabhost.example";
        /// <summary>
        /// Base link for document tabs. AddOrUpdateScreenDocumentTab appends "/" plus the caller's
        /// Id, and the fragment "/DocumentsTab.aspx" is what GetHostSetupByUrl searches for.
        /// </summary>
        public static string m_DocTabUrl = "https://access.tabhost.example/management/ConnectWise/DocumentsTab.aspx";
        /// <summary>
        /// Base link for the company-screen tab managed by EnableMFSSTab. The stored URL is this
        /// value plus "/" plus the Id.
        /// </summary>
        public static string m_MFSSTabUrl = "https://access.tabhost.example/management/ConnectWise/MFSSTab.aspx";
        
        /// <summary>
        /// Base link for the menu entry managed by EnableTMTab. The fragment "/CWTenantMgr.aspx" is
        /// what GetMenuEntryByUrl searches for.
        /// </summary>
        public static string m_TMTabUrl = "https://access.tabhost.example/management/ConnectWise/CWTenantMgr.aspx";
        
        /// <summary>
        /// Sent as the leading part of the Basic auth user name. It is public and can be changed
        /// after construction, and every later request picks up the new value.
        /// </summary>
        public string m_CompanyId = "";
        /// <summary>
        /// Site plus m_ApiVer, fixed in the constructor. It is public, so reassigning it redirects
        /// every later call.
        /// </summary>
        public string m_ApiEndpoint = "";

        //Screen numbers
        //1=Company	2=Contact	4=Service Ticket/Project Ticket	5=Project Ticket
        // 6=Sales order	8=Agreement/Contract  7=company fin
        public const int SCREEN_COMPANY = 1;
        /// <summary>
        /// These screen ids are matched against a hosted setup's screenId in GetHostSetupByUrl and
        /// sent as screenId when a tab is added.
        /// </summary>
        public const int SCREEN_CONTACT = 2;
        public const int SCREEN_SERVICE_TICKET = 4;
        public const int SCREEN_PROJECT_TICKET = 5;
        public const int SCREEN_SALES_ORDER = 6;

        /// <summary>
        /// Its add or remove result is ignored by EnableDocumentTab and DisableDocumentTab, like
        /// sales order and agreement.
        /// </summary>
        public const int SCREEN_COMPANY_FIN = 7;

        public const int SCREEN_AGREEMENT = 8;

        /// <summary>
        /// Not used by any method here.
        /// </summary>
        public const int SCREEN_SYSTEM = 3;

        /// <summary>
        /// Runs once per process before first use. When the ConnectWiseTabOrig app setting is
        /// present and non-empty, it replaces the origin and rebuilds all three tab URLs from it.
        /// Otherwise the initializer values stay. Tab records made under one origin therefore stop
        /// matching after the setting changes, and the Enable methods will delete and re-add them.
        /// </summary>
        static CWApi()
        {
            string temp = System.Configuration.ConfigurationManager.AppSettings["ConnectWiseTabOrig"];
            if (!string.IsNullOrEmpty(temp))
            {
                m_TabOrig = temp;

                // Each URL is the configured origin plus a fixed path. A trailing slash on the
                // setting would therefore give a doubled slash in the stored links.
                m_DocTabUrl = temp + "/management/ConnectWise/DocumentsTab.aspx";
                m_MFSSTabUrl = temp + "/management/ConnectWise/MFSSTab.aspx";
                
                m_TMTabUrl = temp + "/management/ConnectWise/CWTenantMgr.aspx";
            }
        }

        /// <summary>
        /// Menu location id that both the lookup and the new entry use. MENU_CAP_SD is sent as that
        /// location's name when an entry is added.
        /// </summary>
        public const int MENU_SERVICE_DESK = 98;
        public const string MENU_CAP_SD = "Service Desk";

        /// <summary>
        /// Builds the endpoint prefix by simple concatenation. Site "S" gives
        /// "S/v4_6_release/apis/3.0/". No request is made here, so bad credentials only show up on
        /// the first call.
        /// </summary>
        public CWApi(string Site, string CompanyId, string PublicKey, string PrivateKey)
        {
            m_CompanyId = CompanyId;
            m_ApiEndpoint = Site + m_ApiVer;
            CW_PublicKey = PublicKey;
            CW_PrivateKey = PrivateKey;
        }

        /// <summary>
        /// Ensures exactly the wanted menu entry exists: the first entry in location 98 whose link
        /// contains "/CWTenantMgr.aspx" is kept if its caption equals Name, its origin equals
        /// m_TabOrig and its link equals m_TMTabUrl + "/" + Id, and is otherwise deleted and
        /// replaced. With Id "42" the expected link ends in "/CWTenantMgr.aspx/42". A failed lookup
        /// is returned unchanged, including a null result.
        /// </summary>
        public CWResult EnableTMTab(string Name,string Id)
        {
            CWResult r = GetMenuEntryByUrl(MENU_SERVICE_DESK, "/CWTenantMgr.aspx");
            if(r == null || r.success == false)
                return r;

            try
            {
                // A null ResultObject here means the lookup succeeded but found no entry, so the
                // code goes straight to adding one.
                if (r.ResultObject != null)
                {
                    CWMenuEntry entry = r.ResultObject as CWMenuEntry;
                    // All three comparisons are ordinal and case-sensitive. A change in any of
                    // them, such as a new Name, forces a delete and re-add rather than an update.
                    if (string.Compare(Name, entry.caption) == 0 &&
                        string.Compare(m_TabOrig, entry.origin) == 0 &&
                        string.Compare(m_TMTabUrl + "/" + Id, entry.link) == 0)
                    {
                        r.success = true;
                        return r;
                    }

                    // The old entry must be removed first. Otherwise a second entry with the same
                    // link fragment would exist, and later lookups would return whichever the
                    // server lists first.
                    r = DeleteMenuEntry(entry.id);
                    if (r == null || r.success == false)
                        return r;
                }

                // The result of the POST is returned as is, so on success ResultObject holds the
                // parsed server reply, not a CWMenuEntry.
                return AddMenuEntry(MENU_SERVICE_DESK, MENU_CAP_SD, Name, m_TabOrig, m_TMTabUrl + "/" + Id);
            }
            catch (Exception ex)
            {
                r = new CWResult();
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Removes the first matching menu entry, if any. When none exists, the successful lookup
        /// result is returned with a null ResultObject, so callers see success.
        /// </summary>
        public CWResult DisableTMSTab()
        {
            CWResult r = GetMenuEntryByUrl(MENU_SERVICE_DESK, "/CWTenantMgr.aspx");
            if (r == null || r.success == false)
                return r;

            try
            {
                if (r.ResultObject != null)
                {
                    CWMenuEntry entry = r.ResultObject as CWMenuEntry;
                    r = DeleteMenuEntry(entry.id);
                }
            }
            catch (Exception ex)
            {
                r = new CWResult();
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Same keep-or-replace logic as EnableTMTab, applied to the hosted setup on screen 1 whose
        /// URL contains "/MFSSTab.aspx". Here the setup's description plays the role of the
        /// caption. CreatedBy is stored only on a newly added setup and is not part of the match.
        /// </summary>
        public CWResult EnableMFSSTab(string Name, string CreatedBy, string Id)
        {
            Trace.WriteLine("[cw][EnableMFSSTab]" + Name + "," + CreatedBy + "," + Id);

            // The literal 1 equals SCREEN_COMPANY, and the add below uses SCREEN_COMPANY, so
            // lookup and insert target the same screen.
            CWResult r = GetHostSetupByUrl(1, "/MFSSTab.aspx");
            if (r == null || r.success == false)
                return r;

            try
            {
                if (r.ResultObject != null)
                {
                    HostedSetup setup = r.ResultObject as HostedSetup;

                    // A setup whose only difference is CreatedBy counts as current and is left
                    // untouched.
                    if (string.Compare(Name, setup.description) == 0 &&
                        string.Compare(m_TabOrig, setup.origin) == 0 &&
                        string.Compare(m_MFSSTabUrl + "/" + Id, setup.url) == 0)
                    {
                        Trace.WriteLine("[cw][EnableMFSSTab]already exists:" + Name + "," + CreatedBy + "," + Id);
                        r.success = true;
                        return r;
                    }

                    // Deletion by the setup's own id. A failed delete stops the method, so no
                    // duplicate tab is created beside the old one.
                    r = DeleteHostSetup(setup.id);
                    if (r == null || r.success == false)
                    {
                        Trace.WriteLine("[cw][EnableMFSSTab]failed to delete:" + Name + "," + CreatedBy + "," + Id + "," + setup.id);
                        return r;
                    }
                }

                // The first argument 1 goes into the new setup's id field. The server response to
                // the POST is returned as the method's result.
                return AddHostedSetup(1, SCREEN_COMPANY, "Tab", Name, m_TabOrig, m_MFSSTabUrl + "/" + Id, CreatedBy);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cw][EnableMFSSTab]excep:" + Name + "," + CreatedBy + "," + Id + "," + ex.Message); 
                r = new CWResult();
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Deletes the first company-screen setup whose URL contains "/MFSSTab.aspx". With none
        /// present, the successful lookup is returned with a null ResultObject.
        /// </summary>
        public CWResult DisableMFSSTab()
        {
            CWResult r = GetHostSetupByUrl(1, "/MFSSTab.aspx");
            if (r == null || r.success == false)
                return r;

            try
            {
                if (r.ResultObject != null)
                {
                    HostedSetup setup = r.ResultObject as HostedSetup;
                    r = DeleteHostSetup(setup.id);
                }
            }
            catch (Exception ex)
            {
                r = new CWResult();
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Applies the document tab to seven screens in a fixed order. A failure on company,
        /// project ticket or service ticket stops the chain and is returned. Failures on sales
        /// order, company finance and agreement are ignored. The contact result is the one
        /// returned. A success therefore says nothing about those three ignored screens.
        /// </summary>
        public CWResult EnableDocumentTab(string Name, string CreatedBy, string Id)
        {
            CWResult r = AddOrUpdateScreenDocumentTab(SCREEN_COMPANY, Name, CreatedBy, Id);
            if (r == null || r.success == false)
                return r;

           r = AddOrUpdateScreenDocumentTab(SCREEN_PROJECT_TICKET, Name, CreatedBy, Id);
            if (r == null || r.success == false)
                return r;


            r = AddOrUpdateScreenDocumentTab(SCREEN_SERVICE_TICKET, Name, CreatedBy, Id);
            if (r == null || r.success == false)
                return r;

            AddOrUpdateScreenDocumentTab(SCREEN_SALES_ORDER, Name, CreatedBy, Id);
            AddOrUpdateScreenDocumentTab(SCREEN_COMPANY_FIN, Name, CreatedBy, Id);
            AddOrUpdateScreenDocumentTab(SCREEN_AGREEMENT, Name, CreatedBy, Id);

            r = AddOrUpdateScreenDocumentTab(SCREEN_CONTACT, Name, CreatedBy, Id);
            return r;
        }

        /// <summary>
        /// Mirrors EnableDocumentTab screen for screen. It stops at the first failure among the
        /// first three screens, ignores the middle three, and returns the contact screen's result.
        /// </summary>
        public CWResult DisableDocumentTab()
        {
            CWResult r = DisableScreenDocumentTab(SCREEN_COMPANY);
            if (r == null || r.success == false)
                return r;

           r = DisableScreenDocumentTab(SCREEN_PROJECT_TICKET);
            if (r == null || r.success == false)
                return r;


            r = DisableScreenDocumentTab(SCREEN_SERVICE_TICKET);
            if (r == null || r.success == false)
                return r;

          
            DisableScreenDocumentTab(SCREEN_SALES_ORDER);
            DisableScreenDocumentTab(SCREEN_COMPANY_FIN);
            DisableScreenDocumentTab(SCREEN_AGREEMENT);

            r = DisableScreenDocumentTab(SCREEN_CONTACT);
            return r;
        }

        /// <summary>
        /// Keep-or-replace for one screen: the first hosted setup on ScreenId whose URL contains
        /// "/DocumentsTab.aspx" is kept when description, origin and URL equal Name, m_TabOrig and
        /// m_DocTabUrl + "/" + Id. Otherwise it is deleted and a new one posted. Because each
        /// screen is searched separately, the same link can exist once per screen.
        /// </summary>
        public CWResult AddOrUpdateScreenDocumentTab(int ScreenId, string Name, string CreatedBy, string Id)
        {
            CWResult r = GetHostSetupByUrl(ScreenId, "/DocumentsTab.aspx");
            if (r == null || r.success == false)
            {
                Trace.WriteLine("[cw][AddOrUpdateScreenDocumentTab]" + ScreenId + "," + Name + "," + CreatedBy + "," + Id);
                return r;
            }

            try
            {
                if (r.ResultObject != null)
                {
                    HostedSetup setup = r.ResultObject as HostedSetup;
                    Trace.WriteLine("[cw][AddOrUpdateScreenDocumentTab]exits:" + ScreenId + "," + Name + "," + CreatedBy + "," + Id + "," + setup.origin + "," + setup.url);

                    if(string.Compare(Name, setup.description) == 0 && 
                        string.Compare(m_TabOrig,setup.origin) == 0 &&
                        string.Compare(m_DocTabUrl + "/" + Id, setup.url) == 0)
                    {
                        Trace.WriteLine("[cw][AddOrUpdateScreenDocumentTab]already exits:" + ScreenId + "," + Name + "," + CreatedBy + "," + Id);
                        r.success = true;
                        return r;
                    }

                    r = DeleteHostSetup(setup.id);
                    if (r == null || r.success == false)
                    {
                        Trace.WriteLine("[cw][AddOrUpdateScreenDocumentTab]failed to delete:" + ScreenId + "," + Name + "," + CreatedBy + "," + Id);
                        return r;
                    }
                }

                // The new setup carries ScreenId, so the next call for this screen finds it by the
                // same fragment.
                return AddHostedSetup(1, ScreenId, "Tab", Name, m_TabOrig, m_DocTabUrl + "/" + Id, CreatedBy);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cw][AddOrUpdateScreenDocumentTab]excep:" + ScreenId + "," + Name + "," + CreatedBy + "," + Id + "," + ex.Message); 
            
                r = new CWResult();
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Deletes the first document tab found on ScreenId. A screen without one still yields
        /// success, which lets DisableDocumentTab carry on.
        /// </summary>
        public CWResult DisableScreenDocumentTab(int ScreenId)
        {
            CWResult r = GetHostSetupByUrl(ScreenId, "/DocumentsTab.aspx");
            if (r == null || r.success == false)
                return r;

            try
            {
                if (r.ResultObject != null)
                {
                    HostedSetup setup = r.ResultObject as HostedSetup;
                    r = DeleteHostSetup(setup.id);
                }
            }
            catch (Exception ex)
            {
                r = new CWResult();
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Fetches one contact by id and converts the parsed JSON object with CWContact.FromJson. A
        /// failed request returns null rather than the failure result, so the server's error
        /// message is lost to the caller. A failed conversion returns the result with success false
        /// and the exception message.
        /// </summary>
        public CWResult GetContact(string id)
        {
            string endpoint = m_ApiEndpoint + "company/contacts/" + id;
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r.success == false)
                return null;

            try
            {
                CWContact cont = new CWContact();
                cont.FromJson(r.ResultObject as Dictionary<string, object>);

                r.ResultObject = cont;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
                r.success = false;

                return r;
            }

            return r;
        }

        public CWResult GetAllContacts()
        {
            // Only one page of at most 1000 contacts is requested, so GetAllContactDocuments never
            // sees contacts beyond the first page.
            string endpoint = m_ApiEndpoint + "company/contacts?pageSize=1000";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<CWContact> list = new List<CWContact>();
                // The JSON parser returns the top-level array as an IList of dictionaries. Any
                // other shape throws here and lands in the catch, leaving the raw parsed object in
                // ResultObject alongside the message.
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object>  entry = (Dictionary<string, object>)obj;

                    CWContact q = new CWContact();
                    q.FromJson(entry);

                    list.Add(q);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                // success is still true from RequestService at this point, so a caller that checks
                // only success will read the unconverted parsed JSON from ResultObject.
                r.message = ex.Message;
            }

            return r;
        }

        public CWResult GetAllTickets()
        {
            // One page of at most 1000 tickets, the same limit as the contact and company
            // listings.
            string endpoint = m_ApiEndpoint + "service/tickets?pageSize=1000";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<CWTicket> list = new List<CWTicket>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    CWTicket q = new CWTicket();
                    q.FromJson(entry);

                    list.Add(q);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Single-company counterpart of GetContact, with the same rules: null on a failed request,
        /// and success false with the message on a failed conversion.
        /// </summary>
        public CWResult getCompanie(string id)
        {
            string endpoint = m_ApiEndpoint + "company/companies/" + id;
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r.success == false)
                return null;

            try
            {
                CWCompany com = new CWCompany();
                com.FromJson(r.ResultObject as Dictionary<string, object>);

                r.ResultObject = com;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
                r.success = false;

                return r;
            }

            return r;
        }

        public CWResult GetAllCompanies()
        {
            // One page of at most 1000 companies. Each company found later costs its own documents
            // request in GetAllCompanyDocuments.
            string endpoint = m_ApiEndpoint + "company/companies?pageSize=1000";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<CWCompany> list = new List<CWCompany>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    CWCompany q = new CWCompany();
                    q.FromJson(entry);

                    list.Add(q);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Builds an authenticated GET for a document's download URL but does not send it. The
        /// caller calls GetResponse and owns the response stream. The two-minute timeout equals 2 ×
        /// 60 × 1000 = 120000 ms, the same as RequestService.
        /// </summary>
        public HttpWebRequest GetDownloadRequest(string fid)
        {
            string endpoint = m_ApiEndpoint + "system/documents/" + fid + "/download";
            HttpWebRequest request = System.Net.WebRequest.Create(endpoint) as HttpWebRequest;
            request.Method = "GET";
            request.Timeout = 2 * 60 * 1000;

            AddHeaders(request);

            return request;
        }

        /// <summary>
        /// Concatenates company, contact and ticket documents in that order. A null from any
        /// source, meaning its record listing failed, is treated as empty, so one failing source
        /// does not hide the others.
        /// </summary>
        public List<CW_Document> GetAllDocuments()
        {
            List<CW_Document> list = new List<CW_Document>();

            List<CW_Document> _list = GetAllCompanyDocuments();
            foreach (CW_Document doc in _list ?? new List<CW_Document>())
            {
                list.Add(doc);
            }

            _list = GetAllContactDocuments();
            foreach (CW_Document doc in _list ?? new List<CW_Document>())
            {
                list.Add(doc);
            }

            _list = GetAllTicketDocuments();
            foreach (CW_Document doc in _list ?? new List<CW_Document>())
            {
                list.Add(doc);
            }

            return list;
        }

        /// <summary>
        /// Returns null only when the company listing itself fails. Companies whose document
        /// request fails are skipped silently. The cost is one listing call plus one call per
        /// company.
        /// </summary>
        public List<CW_Document> GetAllCompanyDocuments()
        {
            List<CW_Document> list = new List<CW_Document>();

            CWResult r = GetAllCompanies();
            if (r == null  || r.success == false)
                return null;

            List<CWCompany> list_comp = (List<CWCompany>)r.ResultObject;
            if(list_comp == null)
                return null;

            foreach (CWCompany com in list_comp)
            {
                // The empty-string prefix turns the numeric company id into the recordId query
                // value.
                r = GetDocuments(DocumentType.Company, "" + com.id);
                if (r == null || r.success == false)
                {
                    continue;
                }

                List<CW_Document> _list = r.ResultObject as List<CW_Document>;

                foreach (CW_Document doc in _list)
                {
                    // Overwrites m_TypeItemId, which GetDocuments set to the numeric id, with the
                    // company's identifier, and labels each document with the company name.
                    doc.m_TypeDesc = com.name;
                    doc.m_TypeItemId = com.identifier;

                    list.Add(doc);
                }
            }

            return list;
        }

        /// <summary>
        /// Same walk as GetAllCompanyDocuments, but for contacts. Each document is labeled with
        /// first and last name joined by one space, and m_TypeItemId keeps the numeric contact id
        /// from GetDocuments.
        /// </summary>
        public List<CW_Document> GetAllContactDocuments()
        {
            List<CW_Document> list = new List<CW_Document>();

            CWResult r = GetAllContacts();
            if (r == null || r.success == false)
                return null;

            List<CWContact> list_comp = (List<CWContact>)r.ResultObject;
            if (list_comp == null)
                return null;

            foreach (CWContact cont in list_comp)
            {
                r = GetDocuments(DocumentType.Contact, "" + cont.id);
                if (r == null || r.success == false)
                {
                    continue;
                }

                List<CW_Document> _list = r.ResultObject as List<CW_Document>;

                foreach (CW_Document doc in _list)
                {
                    doc.m_TypeDesc = cont.firstName + " " + cont.lastName;

                    list.Add(doc);
                }
            }

            return list;
        }

        /// <summary>
        /// Same walk for tickets. Each document is labeled with the ticket summary and keeps the
        /// numeric ticket id.
        /// </summary>
        public List<CW_Document> GetAllTicketDocuments()
        {
            List<CW_Document> list = new List<CW_Document>();

            CWResult r = GetAllTickets();
            if (r == null || r.success == false)
                return null;

            List<CWTicket> list_comp = (List<CWTicket>)r.ResultObject;
            if (list_comp == null)
                return null;

            foreach (CWTicket tic in list_comp)
            {
                r = GetDocuments(DocumentType.Ticket, "" + tic.id);
                if (r == null || r.success == false)
                {
                    continue;
                }

                List<CW_Document> _list = r.ResultObject as List<CW_Document>;

                foreach (CW_Document doc in _list)
                {
                    doc.m_TypeDesc = tic.summary;

                    list.Add(doc);
                }
            }

            return list;
        }

        /// <summary>
        /// Fetches one document's metadata, not its content, and follows the same
        /// null-on-request-failure rule as GetContact.
        /// </summary>
        public CWResult GetDocument(string id)
        {
            string endpoint = m_ApiEndpoint + "system/documents/" + id;
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r.success == false)
                return null;

            try
            {
                CW_Document doc = new CW_Document();
                doc.FromJson(r.ResultObject as Dictionary<string, object>);

                r.ResultObject = doc;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
                r.success = false;

                return r;
            }

            return r;
        }

        /// <summary>
        /// Lists the documents attached to one record. recordType is the enum name from
        /// ToString("f"), for example DocumentType.Ticket gives "Ticket", and recordId is TypeId as
        /// given. Each parsed document is stamped with that type name and record id so callers know
        /// where it came from.
        /// </summary>
        public CWResult GetDocuments(DocumentType docType, string TypeId)
        {
            string endpoint = m_ApiEndpoint + "system/documents?recordType=" + docType.ToString("f") + "&recordId=" + TypeId; 

            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<CW_Document> list = new List<CW_Document>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    CW_Document doc = new CW_Document();
                    doc.FromJson(entry);

                    doc.m_Type = docType.ToString();
                    doc.m_TypeItemId = TypeId;
                    
                    list.Add(doc);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Returns the number of system members. It returns 3 when the fetch is null or
        /// unsuccessful and 4 when any exception is thrown, so a caller cannot tell these fixed
        /// values from a real count.
        /// </summary>
        public int GetSysMemberCount()
        {
            try
            {
                CWResult r = GetSystemMembers();
                if (r == null)
                    return 3;

                if (r.success == false)
                    return 3;
                
                // An unconverted result, where success is true but the list conversion failed,
                // makes this cast throw, which leads to the return of 4 below.
                List<SysMember> list =(List<SysMember>) r.ResultObject;

                return list.Count;
            }
            catch (Exception)
            {
            }

            return 4;
        }
        

        public CWResult GetSystemMembers()
        {
            // No pageSize is given here, so the count covers only the server's default first page.
            string endpoint = m_ApiEndpoint + "system/members";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<SysMember> list = new List<SysMember>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    SysMember q = new SysMember();
                    q.FromJson(entry);

                    list.Add(q);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Builds and posts a new hosted setup as JSON. podHeight is 1, the setup is enabled, and
        /// dateCreated is the current UTC time in the current culture's default DateTime format.
        /// The returned result holds the server's reply, not a HostedSetup.
        /// </summary>
        public CWResult AddHostedSetup(int id, int ScreenId, string Type, string Desc, string Orig, string Url, string CreatedBy)
        {                   
            HostedSetup setup = new HostedSetup();
            setup.id = id;
            setup.screenId = ScreenId;
            setup.description = Desc;
            setup.origin = Orig;
            setup.url = Url;
            setup.podHeight = 1;
            setup.type = Type;
            setup.disabledFlag = false;
            setup.createdBy = CreatedBy;
            setup.dateCreated = DateTime.Now.ToUniversalTime().ToString();

            string endpoint = m_ApiEndpoint + "system/connectwisehostedsetups";

            return RequestService(endpoint, RequestType.POST, setup.ToJsonString(), true, ResponseType.JSON);
        }

        //connectwisehostedsetups
        public CWResult GetHostedSetups()
        {
            string endpoint = m_ApiEndpoint + "system/connectwisehostedsetups";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<HostedSetup> list = new List<HostedSetup>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    HostedSetup setup = new HostedSetup();
                    setup.FromJson(entry);

                    list.Add(setup);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// A DELETE with an empty response body counts as success in RequestService.
        /// </summary>
        public CWResult DeleteHostSetup(int id)
        {
            string endpoint = m_ApiEndpoint + "system/connectwisehostedsetups/" + id;
            return RequestService(endpoint, RequestType.DELETE, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// Returns the first hosted setup on ScreenId whose URL contains the fragment, matched by a
        /// case-sensitive substring test. Success with a null ResultObject means none was found,
        /// and every caller treats that as "nothing to keep or delete".
        /// </summary>
        public CWResult GetHostSetupByUrl(int ScreenId,string url)
        {
            CWResult r = GetHostedSetups();
            if (r == null || r.success == false)
                return r;

            try
            {
                List<HostedSetup> list = (List<HostedSetup>)r.ResultObject;
                // Cleared before the search so that a miss leaves null rather than the whole list.
                r.ResultObject = null;

                foreach (HostedSetup setup in list)
                {
                    if (setup.screenId == ScreenId &&
                        setup.url.Contains(url))
                    {
                        r.ResultObject = setup;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                r.success = false;
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Stores Value under Name as a user-defined field. An existing field, matched
        /// case-insensitively by caption, is replaced with a PUT. A missing one is created in the
        /// lowest free sequence slot from GetSetting. Any failure other than not-found is returned
        /// unchanged. With a null Value and no existing field, nothing is written and the not-found
        /// result is returned.
        /// </summary>
        public CWResult AddOrUpdateSetting(string Name, string Value)
        {
            CWResult r = GetSetting(Name);
            if (r == null)
                return r;
            // "no parameter found" is the exact message GetSetting leaves when the list loaded but
            // no caption matched, so only that case continues to the add.
            if (r.success == false && r.message != "no parameter found")
                return r;

            int id = r.MaxSeq;

            if (r.ResultObject != null)
            {
                UserDefinedFields p = r.ResultObject as UserDefinedFields;
                if (p != null)
                {
                    // This assignment is not read afterwards, because the update is sent with the
                    // field's own id.
                    id = p.sequenceNumber;
                    // The update keeps the field's id but PUTs sequenceNumber equal to that id as
                    // well. Fields whose id and sequence number differ therefore get their
                    // sequence number changed.
                    return UpdateUserData(p.id, Name, Value);
                }
            }
            if (Value == null)
                return r;

            // The free slot number is used both as the new field's id and as its sequence number.
            return AddUserData(id, Name, Value);
        }

        /// <summary>
        /// Reads a setting's value, which is stored in the field's helpText, and returns it in
        /// r.code rather than ResultObject. code is cleared first, so a caller never sees a stale
        /// value.
        /// </summary>
        public CWResult GetSettingValue(string Name)
        {
            CWResult r = GetSetting(Name);
            if (r == null || r.success == false)
                return r;

            r.code = null;

            UserDefinedFields p = r.ResultObject as UserDefinedFields;
            if (p != null)
            {
                r.success = true;
                r.code = p.helpText;
            }
            else
            {
                r.message = "bad parameter config";
            }
            
            return r;
        }

        /// <summary>
        /// Loads every user-defined field and looks for a caption equal to Name, ignoring case.
        /// Alongside the search it computes MaxSeq, the lowest unused sequence number from 1 to 50.
        /// If fields use 1, 2 and 4, MaxSeq is 3. If all 50 are taken, MaxSeq stays 1.
        /// </summary>
        public CWResult GetSetting(string Name)
        {
            CWResult r = new CWResult();

            List<UserDefinedFields> list = null;

            list = GetAllUserData();
            if (list == null)
            {
                // GetAllUserData as shown always returns a list, so this branch covers only a null
                // from it.
                r.message = "failed to get existing values";
                return r;
            }

            r.message = "no parameter found";
            r.ResultObject = null;
            r.MaxSeq = 1;

            // Index 0 is reserved and never offered, which is why the search below starts at 1.
            // Sequence numbers of 51 and above are ignored, so they never block a slot.
            int[] usedArray = new int[51];
            for (int i = 0; i < 51; i++)
                usedArray[i] = 0;

            foreach (UserDefinedFields p in list)
            {
                if (p.sequenceNumber < 51)
                    usedArray[p.sequenceNumber] = 1;

                if (string.Compare(p.caption, Name, true) == 0)
                {
                    r.ResultObject = p;
                    r.success = true;
                    // Stopping at the match leaves later fields unmarked, so MaxSeq can be wrong
                    // in that case. It is only used when no match is found, and then the whole
                    // list has been scanned.
                    break;
                }
            }

            for (int i = 1; i < 51; i++)
            {
                if (usedArray[i] == 0)
                {
                    r.MaxSeq = i;
                    break;
                }
            }

            return r;
        }

        /// <summary>
        /// Posts a new read-only text field whose caption is the setting name and whose helpText is
        /// the value. It is listed but not displayed on screen, and it is not required.
        /// </summary>
        public CWResult AddUserData(int id, string Name, string Value)
        {
            UserDefinedFields obj = new UserDefinedFields();
            obj.id = id;
            obj.podId = 1;
            obj.caption = Name;
            obj.sequenceNumber = id;
            obj.helpText = Value;
            obj.fieldTypeIdentifier = "Text";
            obj.numberDecimals = 0;
            obj.entryTypeIdentifier = "EntryField";
            obj.requiredFlag = false;
            obj.listViewFlag = true;
            obj.displayOnScreenFlag = false;
            obj.readOnlyFlag = true;
            obj.buttonUrl = "button";
            obj.addAllBusinessUnits = false;
            obj.addAllLocations = false;
            obj.removeAllBusinessUnits = false;
            obj.removeAllLocations = false;
            // The "u" format gives a universal sortable string with a space between date and time
            // and a trailing Z. Swapping the space for T gives the ISO 8601 shape the server
            // parses.
            obj.dateCreated = DateTime.Now.ToUniversalTime().ToString("u").Replace(" ", "T");
           
            string endpoint = m_ApiEndpoint + "system/userDefinedFields";
            return RequestService(endpoint, RequestType.POST, obj.ToJsonString(), true, ResponseType.JSON);
        }

        /// <summary>
        /// Sends the same field layout as AddUserData, but as a PUT to the field's own URL,
        /// replacing every property rather than only helpText.
        /// </summary>
        public CWResult UpdateUserData(int id, string Name, string Value)
        {
            UserDefinedFields obj = new UserDefinedFields();
            obj.id = id;
            obj.podId = 1;
            obj.caption = Name;
            obj.sequenceNumber = id;
            obj.helpText = Value;
            obj.fieldTypeIdentifier = "Text";
            obj.numberDecimals = 0;
            obj.entryTypeIdentifier = "EntryField";
            obj.requiredFlag = false;
            obj.listViewFlag = true;
            obj.displayOnScreenFlag = false;
            obj.readOnlyFlag = true;
            obj.buttonUrl = "button";
            obj.addAllBusinessUnits = false;
            obj.addAllLocations = false;
            obj.removeAllBusinessUnits = false;
            obj.removeAllLocations = false;
            obj.dateCreated = DateTime.Now.ToUniversalTime().ToString("u").Replace(" ", "T");

            string endpoint = m_ApiEndpoint + "system/userDefinedFields/" + id;
            return RequestService(endpoint, RequestType.PUT, obj.ToJsonString(), true, ResponseType.JSON);
        }

        /// <summary>
        /// Fetches one field by id. A failed request returns null. Unlike RequestService's other
        /// callers here, there is no catch, so a conversion error propagates to the caller.
        /// </summary>
        public UserDefinedFields GetUserData(int id)
        {
            string endpoint = m_ApiEndpoint + "system/userDefinedFields/" + id;
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r.success == false)
                return null;

            UserDefinedFields fields = new  UserDefinedFields();
            fields.FromJson(r.ResultObject as Dictionary<string, object>);

            return fields;
        }

        /// <summary>
        /// Fetches one page of fields, appends them to the shared list, and reports whether the
        /// caller should ask for the next page. It returns false on a request failure or an empty
        /// page. Fields from earlier pages stay in the list either way.
        /// </summary>
        bool GetUserDataByPage(int page, List<UserDefinedFields> fields)
        {
            string endpoint = m_ApiEndpoint + "system/userDefinedFields?page=" + page;
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r.success == false)
                return false;

            IList resultObject = (IList)r.ResultObject;

            foreach (var obj in resultObject)
            {
                Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                UserDefinedFields udf = new UserDefinedFields();
                udf.FromJson(entry);

                fields.Add(udf);
                // Writes each field to the console as a trace of what was loaded.
                Console.WriteLine(udf.ToString());
            }

            // Checked after the loop, so a non-empty final page is still kept before paging stops.
            if (resultObject.Count == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Pages 0 to 9 are requested in order, stopping at the first failure or empty page. At
        /// most ten pages are read. A failure on page 0 yields an empty list, not null, so
        /// GetSetting then reports not-found rather than a load failure.
        /// </summary>
        public List<UserDefinedFields> GetAllUserData()
        {
            List<UserDefinedFields> fields = new List<UserDefinedFields>();

            for (int i = 0; i < 10; i++)
            {
                if (GetUserDataByPage(i, fields) == false)
                {
                    break;
                }
            }

            return fields;
        }

        public CWResult DeleteUserData(int id)
        {
            string endpoint = m_ApiEndpoint + "system/userDefinedFields/" + id;
            return RequestService(endpoint, RequestType.DELETE, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// Lists all menu entries as CWMenuEntry objects, with the same conversion and failure
        /// rules as GetAllContacts.
        /// </summary>
        public CWResult GetMenuEntryList()
        {
            string endpoint = m_ApiEndpoint + "system/menuentries";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<CWMenuEntry> list = new List<CWMenuEntry>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    CWMenuEntry q = new CWMenuEntry();
                    q.FromJson(entry);

                    list.Add(q);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns the first menu entry in LocationId whose link contains the fragment, using a
        /// case-sensitive substring test. Success with a null ResultObject means none matched.
        /// </summary>
        public CWResult GetMenuEntryByUrl(int LocationId, string url)
        {
            CWResult r = GetMenuEntryList();
            if (r == null || r.success == false)
                return r;

            try
            {
                List<CWMenuEntry> list = (List<CWMenuEntry>)r.ResultObject;
                r.ResultObject = null;

                foreach (CWMenuEntry entry in list)
                {
                    // An entry with no menuLocation or no link throws here and fails the whole
                    // lookup.
                    if (entry.menuLocation.id == LocationId && entry.link.Contains(url))
                    {
                        r.ResultObject = entry;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                r.success = false;
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Posts a new menu entry with id 0, which leaves the id for the server to assign. The
        /// entry opens in the same window, and the location id and name come from the caller.
        /// </summary>
        public CWResult AddMenuEntry(int LocationId, string LocationName, string Caption, string Orig, string Url)
        {
            CWMenuEntry entry = new CWMenuEntry();

            entry.id = 0;
            entry.menuLocation = new CWMenuEntryLocation();
            entry.menuLocation.id = LocationId;
            entry.menuLocation.name = LocationName;
            entry.newWindowFlag = false;
            entry.caption = Caption;
            entry.origin = Orig;
            entry.link = Url;
            entry.addAllLocations = true;
            entry.removeAllLocations = true;

            string endpoint = m_ApiEndpoint + "system/menuentries";
            return RequestService(endpoint, RequestType.POST, entry.ToJsonString(), true, ResponseType.JSON);
        }

        /// <summary>
        /// Takes a 64-bit id, unlike DeleteHostSetup, because CWMenuEntry.id is passed straight
        /// through.
        /// </summary>
        public CWResult DeleteMenuEntry(Int64 id)
        {
            string endpoint = m_ApiEndpoint + "system/menuentries/" + id;
            return RequestService(endpoint, RequestType.DELETE, null, true, ResponseType.JSON);
        }

        /// <summary>
        /// Lists reports as ReportEntry objects, with the same conversion and failure rules as
        /// GetAllContacts.
        /// </summary>
        public CWResult GetReportList()
        {
            string endpoint = m_ApiEndpoint + "system/reports";
            CWResult r = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON);
            if (r == null)
                return null;
            if (r.success == false)
                return r;

            try
            {
                List<ReportEntry> list = new List<ReportEntry>();
                IList resultObject = (IList)r.ResultObject;

                foreach (var obj in resultObject)
                {
                    Dictionary<string, object> entry = (Dictionary<string, object>)obj;

                    ReportEntry q = new ReportEntry();
                    q.FromJson(entry);

                    list.Add(q);
                }

                r.ResultObject = list;
                r.success = true;

                return r;
            }
            catch (Exception ex)
            {
                r.message = ex.Message;
            }

            return r;
        }

        /// <summary>
        /// Returns the report's raw response body as a string in ResultObject, because
        /// ResponseType.TEXT skips JSON parsing. Name is inserted into the path as given, without
        /// encoding.
        /// </summary>
        public CWResult GetReport(string Name)
        {
            string endpoint = m_ApiEndpoint + "system/reports/" + Name + "?pageSize=1000";
            return RequestService(endpoint, RequestType.GET, null, true, ResponseType.TEXT);
        }


        /// <summary>
        /// Builds the Basic credential from "companyId+publicKey:privateKey" encoded as UTF-8 and
        /// then Base64. Company "acme" with keys "pk" and "sk" gives the Base64 of "acme+pk:sk".
        /// </summary>
        string getAuthHeader()
        {
            string pass_concetenated = m_CompanyId + "+" + CW_PublicKey + ":" + CW_PrivateKey;
            return ("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pass_concetenated)));
        }

        /// <summary>
        /// Adds the two headers every authenticated call needs: the client id and the Basic
        /// authorization value.
        /// </summary>
        protected void AddHeaders(HttpWebRequest webRequest)
        {
            webRequest.Headers["clientId"] = CW_CLientId;
            webRequest.Headers["Authorization"] = getAuthHeader();
        }

        // Authentication
        // username - "companyid+publickey"
        //password - privatekey
        public CWResult RequestService(string url, RequestType reqType, string requestContent = null, bool RequiredPermission = true, ResponseType responseType = ResponseType.JSON)
        {
            // The fresh result is what every return path fills in. Paths that never set success
            // leave it at its default.
            CWResult r = new CWResult();
         
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json; charset=utf-8";
            request.Method = reqType.ToString();
            request.Timeout = 2 * 60 * 1000;
           
            // Asks for a specific versioned JSON media type, so response shapes follow that API
            // version whatever the server's default is.
            request.Accept = "application/vnd.connectwise.com+json; version=2019.1";
            
            if (RequiredPermission)
            {
                // With RequiredPermission false, the request carries neither the client id nor the
                // credentials.
                AddHeaders(request);
            }

            // POST, PUT and PATCH with no body still send Content-Length 0. Other methods send no
            // body at all.
            if (reqType == RequestType.POST || reqType == RequestType.PUT || reqType == RequestType.PATCH)
            {
                if (requestContent != null)
                {
                    // The body is encoded as UTF-8, matching the declared charset, and
                    // ContentLength is set from the byte count, not the character count. A
                    // multi-byte character adds more than one byte.
                    var postBytes = System.Text.Encoding.UTF8.GetBytes(requestContent);
                    Stream dataStream = null;
                    try
                    {
                        // Set the ContentLength property of the WebRequest.
                        request.ContentLength = postBytes.Length;
                        // Get the request stream.
                        dataStream = request.GetRequestStream();
                        // Write the data to the request stream.
                        dataStream.Write(postBytes, 0, postBytes.Length);
                        // Close the Stream object.
                        dataStream.Flush();
                    }
                    catch (WebException we)
                    {
                        r.success = false;
                        r.message = we.Message;

                        // A failure while sending the body returns at once with the network
                        // message. No response is read.
                        return r;
                    }
                    finally 
                    {
                        // Closing the request stream finishes the body before GetResponse is
                        // called.
                        if (dataStream != null)
                           dataStream.Close();
                    }
                }
                else
                {
                    request.ContentLength = 0;
                }
            }
            else if (reqType == RequestType.GET)
            {

            }
            
            try
            {
                HttpWebResponse myHttpWebResponse = (HttpWebResponse)request.GetResponse();
                // Obtain a 'Stream' object associated with the response object.
                string content = new StreamReader(myHttpWebResponse.GetResponseStream()).ReadToEnd();
                // A successful DELETE usually has an empty body. Treating that as success stops
                // the JSON parser from failing on empty input. Other empty responses go on to
                // parsing.
                if (string.IsNullOrEmpty(content) && reqType == RequestType.DELETE)
                {
                    r.success = true;
                }
                else
                {
                    if (responseType == ResponseType.JSON)
                    {
                        // The parser yields dictionaries for objects and lists for arrays. Callers
                        // cast ResultObject according to the endpoint they called.
                        user.JsonParser parser = new user.JsonParser(content, false);
                        object json = parser.Decode();

                        if (json == null)
                        {
                            r.success = false;
                            r.message = "JSONISNULLERROR";
                        }

                        else
                        {
                            r.ResultObject = json;
                            r.success = true;
                        }
                    }

                    else if (responseType == ResponseType.TEXT)
                    {
                        r.ResultObject = content;
                        r.success = true;
                    }
                }

                return r;
            }
            catch (WebException webEx)
            {
                // Error status codes arrive as WebException. A null Response means no HTTP reply
                // came back at all, such as a timeout or DNS failure, so only the exception
                // message is available.
                HttpWebResponse errorResponse = (HttpWebResponse)webEx.Response;
                if (errorResponse == null)
                {
                    r.success = false;
                    r.message = webEx.Message;
                    return r;
                }

                // The error body is read and trimmed so that whitespace-only bodies count as empty
                // and fall through to the exception message.
                string content = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                content = content.Trim();

                if (responseType == ResponseType.JSON && !string.IsNullOrEmpty(content))
                {
                    try
                    {
                        user.JsonParser parser = new user.JsonParser(content, false);
                        // An error body that is a JSON array rather than an object fails this cast
                        // and is caught below, which puts the raw body in message.
                        Dictionary<string, object> json = (Dictionary<string, object>)parser.Decode();

                        if (json == null)
                        {
                            r.success = false;
                            r.message = "JSONISNULLERROR";
                        }

                        else
                        {
                            // The error object's own fields are copied into the result first. Then
                            // the first entry of an "errors" array, if it has a message, overrides
                            // message with the more specific text.
                            r.FromJson(json);
                            if (json.ContainsKey("errors"))
                            {
                                List<object> errors = (List<object>)json["errors"];
                                if (errors != null && errors.Count != 0)
                                {
                                    Dictionary<string, object> error = (Dictionary<string, object>)errors[0];
                                    if (error.ContainsKey("message"))
                                        r.message = error["message"].ToString();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        r.success = false;
                        // Any parsing problem falls back to the trimmed raw body as the message,
                        // so the caller still sees what the server returned.
                        r.message = content;
                    }
                }
                else
                {
                    r.message = webEx.Message;
                }

                return r;
            }
        }


        /// <summary>
        /// Variant for raw byte bodies with a caller-chosen content type. Only POST and PUT send a
        /// body, and no versioned Accept header is added. Unlike RequestService, an error reply's
        /// JSON is returned in ResultObject with success false. A failure while writing the body
        /// returns with no message at all.
        /// </summary>
        public CWResult RequestServicePostData(string url, RequestType reqType, string contentType, byte[] requestContent, bool RequiredPermission = true, ResponseType responseType = ResponseType.JSON)
        {
            CWResult r = new CWResult();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = contentType;
            request.Method = reqType.ToString();
            request.Timeout = 2 * 60 * 1000;

            if (RequiredPermission)
            {
                AddHeaders(request);
            }

            if (reqType == RequestType.POST || reqType == RequestType.PUT)
            {
                if (requestContent != null)
                {
                    var postBytes = requestContent;
                    Stream dataStream = null;
                    try
                    {
                        // Set the ContentLength property of the WebRequest.
                        request.ContentLength = postBytes.Length;
                        // Get the request stream.
                        dataStream = request.GetRequestStream();
                        // Write the data to the request stream.
                        dataStream.Write(postBytes, 0, postBytes.Length);
                        // Close the Stream object.
                        dataStream.Flush();
                    }
                    catch (WebException)
                    {
                        return r;
                    }
                    finally
                    {
                        if (dataStream != null)
                            dataStream.Close();
                    }
                }
                else
                {
                    request.ContentLength = 0;
                }
            }
            else if (reqType == RequestType.GET)
            {
            }

            try
            {
                HttpWebResponse myHttpWebResponse = (HttpWebResponse)request.GetResponse();
                // Obtain a 'Stream' object associated with the response object.
                string content = new StreamReader(myHttpWebResponse.GetResponseStream()).ReadToEnd();
                if (string.IsNullOrEmpty(content) && reqType == RequestType.DELETE)
                {
                    r.success = true;
                }
                else
                {
                    if (responseType == ResponseType.JSON)
                    {
                        user.JsonParser parser = new user.JsonParser(content, false);
                        object json = parser.Decode();

                        if (json == null)
                        {
                            r.success = false;
                            r.message = "JSONISNULLERROR";
                        }

                        else
                        {
                            // A top-level JSON array fails this conversion and leaves ResultObject
                            // null while success is still true, so callers of this method can
                            // expect only object responses.
                            Dictionary<string, object> _dic = json as Dictionary<string, object>;
                            r.success = true;
                            r.ResultObject = _dic;
                        }
                    }
                }

                return r;
            }
            catch (WebException webEx)
            {
                HttpWebResponse errorResponse = (HttpWebResponse)webEx.Response;
                if (errorResponse == null)
                {
                    r.message = webEx.Message;
                    return r;
                }

                string content = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                content = content.Trim();

                if (responseType == ResponseType.JSON && !string.IsNullOrEmpty(content))
                {
                    user.JsonParser parser = new user.JsonParser(content, false);
                        // There is no catch around this parse, so a non-JSON or array error body
                        // throws out of the method.
                        Dictionary<string, object> json = (Dictionary<string, object>)parser.Decode();

                        if (json == null)
                        {
                            r.success = false;
                            r.message = "JSONISNULLERROR";
                        }

                        else
                        {
                            Dictionary<string, object> _dic = json;
                            r.success = false;
                            r.ResultObject = _dic;
                        }
                }

                else
                {
                    r.message = webEx.Message;
                }

                return r;
            }
        }


        /// <summary>
        /// Sends a JSON Patch that replaces /quantity on one agreement addition. The quantity goes
        /// in as a string built from the double in the current culture, so 5 is sent as "5". The
        /// patched addition from the reply is returned with its agreement id filled in, or null on
        /// failure.
        /// </summary>
        CW_AgreementAddition updateAdditionQuantity(long agreementId, long additionId, double quantity)
        {
            string url_path = "finance/agreements/" + agreementId + "/additions/" + additionId;
            string request = m_ApiEndpoint + url_path;

            string data = "[{ \"op\" :\"replace\", \"path\" : \"/quantity\", \"value\" : \"" + quantity + "\"}]";

            CWResult result = RequestService(request, RequestType.PATCH, data, true, ResponseType.JSON);
            if (result == null || result.success == false)
                return null;
            object _type = result.ResultObject;

            CW_AgreementAddition _add = new CW_AgreementAddition();
            _add.AgreementId = agreementId;
            _add.FromJson((Dictionary<string, object>)_type);

            return _add;
        }

        List<CW_CatalogItem> getCatalogItemById(long id)
        {
            string url_path = "procurement/catalog";
            string request = m_ApiEndpoint + url_path;
            // The filter is sent unencoded. The numeric id needs no escaping.
            request += "?conditions=id=" + id;

            // ResultObject is read straight from the call, so a failed request gives a null or
            // error object here and the method returns null.
            object _type = RequestService(request, RequestType.GET, null, true, ResponseType.JSON).ResultObject;

            // Only a parsed JSON array passes this check, because the parser's lists are generic.
            // A single error object fails it and yields null.
            if (_type is IList && _type.GetType().IsGenericType)
            {
                //yes it is a list
                Console.WriteLine("returned a list");
                List<CW_CatalogItem> itemsList = new List<CW_CatalogItem>();
                IList list = (IList)_type;
                foreach (var obj in list)
                {
                    Dictionary<string, object> _dic = (Dictionary<string, object>)obj;

                    CW_CatalogItem _type2 = new CW_CatalogItem();
                    _type2.FromJson(_dic);
                    itemsList.Add(_type2);
                    Console.WriteLine(_type2.ToString());
                }

                return itemsList;
            }
            else
                return null;
        }

        /// <summary>
        /// Finds the matching addition and patches its quantity, and returns true only when the
        /// reply's quantity has the same whole part as the requested one. Adding 0.01 before
        /// truncating absorbs tiny floating error: a reply of 4.9999 becomes 5.0099 and truncates
        /// to 5, matching a request of 5.
        /// </summary>
        public bool updateAgreementWithQuantityByCompanyIdTypeIdAndProductTypeId(long companyId, long agreementTypeId, long productTypeId, double quantity)
        {
            List<CW_AgreementAddition> ListAdditions = getAgreementAdditionsByCompanyIdAndTypeIdAndProductTypeId(companyId, agreementTypeId, productTypeId);
            if (ListAdditions == null || ListAdditions.Count == 0)
            {
                return false;
            }
            // The search below returns at most one addition, so First is the only candidate.
            CW_AgreementAddition firstAddition = ListAdditions.First();

            CW_AgreementAddition addition = updateAdditionQuantity(firstAddition.AgreementId, firstAddition.id, quantity);
            if (addition != null && ((long)(addition.quantity + 0.01) == (long)(quantity + 0.01)))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Walks the additions of every matching agreement, looking up each addition's catalog
        /// item, and keeps the first addition whose item has the wanted product type id. The result
        /// is empty when none matches and null when no additions were found at all. Each addition
        /// checked costs one catalog request.
        /// </summary>
        List<CW_AgreementAddition> getAgreementAdditionsByCompanyIdAndTypeIdAndProductTypeId(long companyId, long agreementTypeId, long productTypeId)
        {
            List<CW_AgreementAddition> addition = getAgreementAdditionsByCompanyIdAndTypeId(companyId, agreementTypeId);
            if(addition == null || addition.Count == 0)
            {
                return null;
            }
            List<CW_AgreementAddition> productsList = new List<CW_AgreementAddition>();

            foreach(var additionItem in addition)
            {
                long productId = additionItem.product.id;

                List<CW_CatalogItem> itemsList = getCatalogItemById(productId);
                if (itemsList == null || itemsList.Count == 0)
                {
                    continue;
                }

                bool found = false;
                foreach(var item in itemsList)
                {
                    if(item.type.id == productTypeId)
                    {
                        found = true;
                        break;
                    }
                }

                if (found)
                {
                    productsList.Add(additionItem);
                    // Stops at the first match, so the list never holds more than one addition.
                    break;
                }
            }

            return productsList;
        }


        /// <summary>
        /// GETs the given full URL and converts a JSON array into agreements. Any non-array reply,
        /// including a failed request, yields null.
        /// </summary>
        public List<CW_Agreement> GetAgreementsWithEndpoint(string endpoint)
        {
            object _type = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON).ResultObject;

            if (_type is IList && _type.GetType().IsGenericType)
            {
                //yes it is a list
                Console.WriteLine("returned a list");
                List<CW_Agreement> agreementsList = new List<CW_Agreement>();
                IList list = (IList)_type;
                foreach (var obj in list)
                {
                    Dictionary<string, object> _dic = (Dictionary<string, object>)obj;

                    CW_Agreement _agreement = new CW_Agreement();
                    _agreement.FromJson(_dic);
                    agreementsList.Add(_agreement);
                    Console.WriteLine(_agreement.ToString());
                }

                return agreementsList;
            }

            else
                return null;

	    }

        /// <summary>
        /// Same array-or-null conversion as GetAgreementsWithEndpoint, producing agreement
        /// additions.
        /// </summary>
        private List<CW_AgreementAddition> GetAgreementAdditionsByEndPoint(string endpoint)
        {
            object _type = RequestService(endpoint, RequestType.GET, null, true, ResponseType.JSON).ResultObject;

            if (_type is IList && _type.GetType().IsGenericType)
            {
                //yes it is a list
                Console.WriteLine("returned a list");
                List<CW_AgreementAddition> additionsList = new List<CW_AgreementAddition>();
                IList list = (IList)_type;
                foreach (var obj in list)
                {
                    Dictionary<string, object> _dic = (Dictionary<string, object>)obj;

                    CW_AgreementAddition _addition = new CW_AgreementAddition();
                    _addition.FromJson(_dic);
                    additionsList.Add(_addition);
                    Console.WriteLine(_addition.ToString());
                }

                return additionsList;
            }

            else
                return null;
        }

        List<CW_Agreement> getAgreementsByCompanyIdAndTypeId(long companyId, long typeId)
        {
            string url_path = "finance/agreements";
            string request = m_ApiEndpoint + url_path;
            // The two conditions are joined by " and " with the spaces already percent-encoded, so
            // the request filters on both agreement type and company.
            request += "?conditions=type/id=" + typeId + "%20and%20company/id=" + companyId;

            return GetAgreementsWithEndpoint(request);
	    }

        List<CW_AgreementAddition> getAgreementAdditionbyAgreementId(long agreementId)
        {
             string url_path = "finance/agreements/" + (agreementId) + "/additions";
             string request = m_ApiEndpoint + url_path;
             
             return GetAgreementAdditionsByEndPoint(request);
        }

        /// <summary>
        /// Gathers the additions of every agreement of the given type for the company. It returns
        /// null when the agreement lookup fails or finds nothing, and otherwise returns a list that
        /// may be empty.
        /// </summary>
        List<CW_AgreementAddition> getAgreementAdditionsByCompanyIdAndTypeId(long companyId, long agreementTypeId)
        {
            List<CW_Agreement> agreementsList = getAgreementsByCompanyIdAndTypeId(companyId, agreementTypeId);
            if (agreementsList == null)
            {
                Debug.WriteLine("did not get any  list ");
                return null;
            }
            if (agreementsList.Count == 0)
            {
                Debug.WriteLine("List is empty ");
                return null;
            }

            List<CW_AgreementAddition> additionsList = new List<CW_AgreementAddition>();
            foreach ( var item in agreementsList)
            {
                List<CW_AgreementAddition> _list = getAgreementAdditionbyAgreementId(item.id);
                if (_list != null && _list.Count > 0)
                {
                    foreach (var subItem in _list)
                    {
                        additionsList.Add(subItem);
                        // Each addition is stamped with its parent agreement id, which
                        // updateAgreementWithQuantityByCompanyIdTypeIdAndProductTypeId needs to
                        // build the PATCH path.
                        subItem.AgreementId = item.id;
                    }
                }
            }
            return additionsList;
        }
    }

}
