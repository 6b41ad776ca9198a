/*
 * Implements a WCF REST user-management service covering user accounts, per-user metadata (app
 * grants, licenses, storage services, account info), quota usage reports, password changes and
 * peer shares with per-email access lists. Many operations read an identity token from a request
 * header and resolve it to a user id through WebServiceLib. They then check admin status or shared
 * domain before calling the table and cache classes, while some accept a system token from a
 * second header instead. Outcomes travel back as Success/Reason objects, with many exceptions
 * caught and turned into Reason text. The peer-share operations call PeerEnumPublishedShare to
 * prove the caller owns a share, and PeerGetToken sets an instance flag before calling
 * PeerEnumShareReceived so that a valid share ticket replaces the usual caller check.
 */
namespace WcfWebService
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Resources;
    using System.Web;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using System.ServiceModel.Activation;
    using user;

    /// <summary>
    /// PerCall gives each request its own Service1 instance, so m_ShareTicketChecked set during one
    /// PeerGetToken call is never seen by another request. HttpContext.Current, which
    /// PeerAddShareACL hands to the mail helper, is only populated when the host runs with ASP.NET
    /// compatibility turned on; this attribute allows that mode but does not require it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Service1 : IUserMgmt
    {
        /// <summary>
        /// Name and tag values for the metadata store. App grants sit under the appsys tag with the
        /// app's Guid string as name. Every license of a user shares the single name "license"
        /// under tag "sys" and is told apart only by its value.
        /// </summary>
        const string AppSysName = "appsys";
        const string LicenseName = "license";
        const string LicenseSys = "sys";

        // Set by PeerGetToken once it has checked the share's ticket, which then admits its look-up of the email's shares.
        bool m_ShareTicketChecked;

        [WebGet(UriTemplate = "enumapps", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public List<AppNode> EnumApps()
        {
            return WebServiceLib.DBGetApplications();
        }

        [WebGet(UriTemplate = "enumstorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public List<AppNode> EnumStorage()
        {
            return WebServiceLib.DBGetStorageServices();
        }

        [WebGet(UriTemplate = "getstorage?uid={Guid}", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public AppNode GetStorage(string Guid)
        {
            List<AppNode> nodeList = WebServiceLib.DBGetStorageServices();
            if (nodeList == null || nodeList.Count == 0) return null;

            // new Guid throws FormatException for a malformed uid and nothing here catches it, so
            // the call faults instead of returning null. An empty or missing service list returns
            // null before this parse runs, so a bad uid goes unnoticed then.
            Guid idGuid = new Guid(Guid);

            foreach (AppNode node in nodeList)
            {
                if (node.Uid == idGuid) return node;
            }

            // No match returns null, the same answer as an empty list, so callers cannot tell the
            // two cases apart.
            return null;
        }

        [WebInvoke(UriTemplate = "getappbyuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public MetaResult GetAppsByUser(string Token, string DomainUser)
        {
            // "*" is passed as the name and null as the system token, so only the Token argument
            // from the request body authorizes this read of appsys entries.
            return WebServiceLib.GetMeta(Token, DomainUser, "*", AppSysName, null);
        }

        [WebInvoke(UriTemplate = "getssbyuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public MetaResult GetStorageServiceByUser(string Token, string DomainUser)
        {
            // Reads the user's service_storage entries and then rewrites each entry in place into
            // a displayable storage name and endpoint taken from the registered storage services.
            MetaResult metaResult = WebServiceLib.GetMeta(Token, DomainUser, "*", "service_storage", null);

            List<AppNode> nodeList = WebServiceLib.DBGetStorageServices();            

            if (metaResult != null)
            {
                if (metaResult.MetaList != null)
                {
                    foreach (NamedValue nv in metaResult.MetaList)
                    {
                        // Every entry starts as "undefined". Entries whose name is not a Guid, or
                        // whose Guid matches no registered service, come back with their original
                        // name and that value. Example: an entry named with a Guid equal to some
                        // node.Uid leaves with that node's Name and ActionUrl, while an entry
                        // named "backup" keeps its name and reads "undefined".
                        nv.Value = "undefined";

                        Guid idGuid = WebServiceLib.IsGuid(nv.Name);

                        // An Empty result from IsGuid is skipped, and a null service list leaves
                        // every entry as "undefined" rather than failing the call.
                        if (idGuid == Guid.Empty || nodeList == null) continue;

                        foreach (AppNode node in nodeList)
                        {
                            if (idGuid == node.Uid)
                            {
                                nv.Name = node.Name;
                                nv.Value = node.ActionUrl;
                                break;
                            }
                        }
                    }
                }
            }

            return metaResult;
        }

        [WebInvoke(UriTemplate = "jsongetssbyuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public MetaResult JsonGetStorageServiceByUser(string Token, string DomainUser)
        {
            // Same work as GetStorageServiceByUser; only the response format differs, with the
            // request still read as XML and the reply written as JSON.
            return GetStorageServiceByUser(Token, DomainUser);
        }

        [WebInvoke(UriTemplate = "setappbyuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result SetAppsByUser(string Token, string DomainUser, Guid AppGuid, string AppName, bool AddOrDelete)
        {
            // AddOrDelete true grants the app, with the Guid string as name and AppName as value
            // under appsys. False removes that name from appsys and passes "*" as the value to
            // DeleteMeta.
            if (AddOrDelete)
            {
                return WebServiceLib.PutMeta(Token, DomainUser, AppGuid.ToString(), AppName, AppSysName);
            }

            return WebServiceLib.DeleteMeta(Token, DomainUser, AppGuid.ToString(), AppSysName, "*");
        }

        [WebInvoke(UriTemplate = "addlicense", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result AddLicense(string Token, string DomainUser, string License)
        {
            // All licenses share one name, so the license text itself is the stored value and is
            // what separates one license from another.
            return WebServiceLib.PutMeta(Token, DomainUser, LicenseName, License, LicenseSys);
        }

        [WebInvoke(UriTemplate = "deletelicense", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result DeleteLicense(string Token, string DomainUser, string License)
        {
            // The license text is passed as the value so that DeleteMeta can pick out which of the
            // entries sharing the "license" name to remove.
            return WebServiceLib.DeleteMeta(Token, DomainUser, LicenseName, LicenseSys, License);
        }

        [WebInvoke(UriTemplate = "enumlicense", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public MetaResult EnumLicense(string Token, string DomainUser)
        {
            // Lists every value stored under the license name and sys tag; no system token is
            // passed, so Token alone authorizes the read.
            return WebServiceLib.GetMeta(Token, DomainUser, LicenseName, LicenseSys, null);
        }

        [WebInvoke(UriTemplate = "reportchange", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public QuotaResult ReportChange(bool AddOrDelete, string path, long OldSize, long NewSize)
        {
            // The method returns either this locally built failure object or the QuotaResult
            // produced by QuotaTable, never a mix of the two.
            QuotaResult result= new QuotaResult();

            try
            {                
                // The header normally carries a session token that resolves to a user. When it
                // does not resolve, the same header may carry a raw user or domain Guid, which is
                // accepted only together with a valid system token.
                string token = GetTokenFromHeader();                

                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

                Guid UserDomainId = Guid.Empty;

                if (!gr.Success)
                {
                    //this may be a service identity token: a user's or domain's id, taken with the system token only
                    try
                    {
                        // A failed system-token check throws into the catch below, as does a token
                        // that is not a Guid string (FormatException). Both report the identity
                        // lookup's reason rather than an access error.
                        if (!AccessTicket.CheckSystemToken(GetSysTokenFromHeader()))
                            throw new UnauthorizedAccessException();

                        UserDomainId = new Guid(token);
                    }
                    catch (Exception e1)
                    {
                        result.Success = false;
                        result.Reason = gr.Reason;
                        return result;
                    }
                }
                else
                {
                    UserDomainId = gr.Guid;
                }

                // Charges the size delta to the resolved id. Example: OldSize 100 and NewSize 150
                // give +50 (shrinking gives a negative delta). The third argument is 1 when
                // AddOrDelete is true and -1 when false, and the fourth is always 0.
                QuotaResult qr = QuotaTable.SetUserQuotaDeltaUsage(UserDomainId, NewSize - OldSize, AddOrDelete ? 1 : -1, 0);

                // The cache lookup comes after the quota call. On the success path a null user
                // skips the domain roll-up, so only the first update is applied.
                DBUser user = DBUserCache.GetDBUser(UserDomainId);

                if (qr.Success)
                {
                    if (user != null)
                    {
                        try
                            {
                                // After the user update succeeds, the same delta goes to the
                                // user's domain with 0 as the third argument. A failure there is
                                // only traced and does not change the qr that is returned.
                                Guid DomainId = DBUserCache.GetDomainId(UserDomainId);

                                QuotaResult qr1 = QuotaTable.SetUserQuotaDeltaUsage(DomainId, NewSize - OldSize, 0, 0);
                            }
                            catch(Exception e1)
                            {
                                Debug.WriteLine("report domain change exception:" + e1.Message);                            
                            }
                    }
                }
                else
                {
                    // When the user-level update fails, the id is still pushed through GetDomainId
                    // and the domain update. qr is replaced by the domain result, so a
                    // domain-level success is reported as success. If GetDomainId or that update
                    // throws, qr keeps the failed user result.
                    Debug.WriteLine("report change failed for user:" + UserDomainId.ToString() + "," + qr.Reason);

                    //this basically let the user or domain report the size.
                    try
                    {
                        Guid DomainId = DBUserCache.GetDomainId(UserDomainId);
                        qr = QuotaTable.SetUserQuotaDeltaUsage(DomainId, NewSize - OldSize, 0, 0);
                    }
                    catch (Exception e1)
                    {
                        Debug.WriteLine("report domain change exception:" + e1.Message);
                    }
                }

                // qr is the user's result on the success path, or the domain's result after the
                // fallback above.
                return qr;

            }
            catch (Exception e)
            {
                // Anything thrown outside the inner handlers, such as an identity lookup error,
                // ends here as a failure carrying the exception message.
                Debug.WriteLine("report change exception:" + e.Message);
                result.Success = false;
                result.Reason = e.Message;
            }

            return result;
        }

        [WebInvoke(UriTemplate = "disablelicense", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result DisableLicense(string Token, string License)
        {
            Result result = new Result();
            return result;
        }

        [WebGet(UriTemplate = "peerhelloworld")]
        public string HelloWorldPeer()
        {
            return "Hello World Peer Share";
        }

        [WebInvoke(UriTemplate = "peeraddshare", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public GuidResult PeerAddShare(string Name, string PathLocation, bool IsDir, string Memo, string Password, bool WillExpire, long Minutes, long FileSize)
        {
            GuidResult guidResult = new GuidResult();

            // The password is trimmed and hashed with MD5 before the caller is even identified. A
            // null or empty password is passed on to the table unchanged.
            if (!String.IsNullOrEmpty(Password))
            {
                Password = AccessTicket.HashPasswordForStoringInConfigFile(Password.Trim(), "MD5");
            }

            string token = GetTokenFromHeader();

            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                guidResult.Success = false;
                guidResult.Reason = gr.Reason;
                return guidResult;
            }

            // Paths under the reserved peer-share folder are refused, both with and without a
            // leading slash, and report SHARE_NAME_CONFLICT.
            if (PathLocation.StartsWith(Common.PeerShareFolderGuidString))
            {
                guidResult.Success = false;
                guidResult.Reason = FAILED_REASON.SHARE_NAME_CONFLICT.ToString("f");
                return guidResult;
            }

            if (PathLocation.StartsWith("/" + Common.PeerShareFolderGuidString))
            {
                guidResult.Success = false;
                guidResult.Reason = FAILED_REASON.SHARE_NAME_CONFLICT.ToString("f");
                return guidResult;
            }

            // PeerEnumPublishedShare reads the same token header within this request and lists
            // only the caller's own shares. Its failure reason and context are passed through
            // unchanged.
            PeerShareResult psr = this.PeerEnumPublishedShare();

            if (!psr.Success)
            {
                guidResult.Success = false;
                guidResult.Reason = psr.Reason;
                guidResult.Context = psr.Context;
                return guidResult;
            }

            bool bFound = false;
            PeerShare shareFound = null;

            foreach (PeerShare ps in psr.ShareList)
            {
                // Either a name clash or a path clash with any of the caller's existing shares
                // counts. The first hit's uid is returned along with NAME_ALREADY_EXIST, so the
                // client learns which existing share collides.
                if (ps.ShareName == Name || ps.PathLocation == PathLocation)
                {
                    bFound = true;
                    shareFound = ps;
                    break;
                }
            }

            if (bFound)
            {
                guidResult = new GuidResult();
                guidResult.Success = false;
                guidResult.Guid = shareFound.ShareUid;
                guidResult.Reason = FAILED_REASON.NAME_ALREADY_EXIST.ToString("f");
                return guidResult;
            }

            // The expiry is local time now plus Minutes and is computed even when WillExpire is
            // false; both the flag and the time are handed to the table.
            DateTime expireTime = DateTime.Now.AddMinutes(Minutes);

            try
            {
                // The new share is recorded with the caller's id as owner. Any exception from the
                // table becomes the Reason, with Success false.
                Guid shareUid = PeerShareTable.AddPeerShare(Name, gr.Guid, PathLocation, IsDir, WillExpire, expireTime, Memo, Password, FileSize);
                guidResult.Success = true;
                guidResult.Guid = shareUid;
            }
            catch (Exception ex)
            {
                guidResult.Success = false;
                guidResult.Reason = ex.Message;
            }

            return guidResult;
        }

        [WebInvoke(UriTemplate = "peerremoveshare", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public user.Result PeerRemoveShare(string PathLocation)
        {
            user.Result result = new user.Result();

            string token = GetTokenFromHeader();

            user.GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            Guid userId = gr.Guid;

            try
            {
                // Deletion is keyed by the caller's id together with the path, so only the
                // caller's own share can match. Success is reported whenever the table call does
                // not throw.
                PeerShareTable.DeletePeerShare(userId, PathLocation);

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
            return result;
        }

        /// <summary>
        /// Lists the shares owned by the caller. PeerAddShare, PeerAddShareACL, PeerRemoveShareACL
        /// and PeerEnumShareACL call it to prove ownership. That works because they run within the
        /// same request and therefore read the same token header.
        /// </summary>
        [WebGet(UriTemplate = "enumpeershare", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public PeerShareResult PeerEnumPublishedShare()
        {
            PeerShareResult psr = new PeerShareResult();

            string token = GetTokenFromHeader();

            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                psr.Reason = gr.Reason;
                psr.Success = false;
                return psr;
            }

            Guid userId = gr.Guid;            

            try
            {
                // On an exception ShareList stays unset and only Reason is filled, so callers must
                // check Success before iterating.
                List<PeerShare> Shares = PeerShareTable.EnumOwnPeerShare(userId);

                psr.ShareList = Shares;
                psr.Success = true;
            }
            catch (Exception ex)
            {
                psr.Success = false;
                psr.Reason = ex.Message;
                return psr;
            }

            return psr;
        }

        [WebInvoke(UriTemplate = "peeraddshareacl", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result PeerAddShareACL(string UserEmail, Guid ShareGuid, bool CanRead, bool CanWrite, bool CanDelete, string Password, long ExpireMinutes)
        {
            Result result = new Result();

            // The recipient email is trimmed and lower-cased so that the self-share check and the
            // stored ACL line up with EmailLowerCase.
            if (!String.IsNullOrEmpty(UserEmail))
            {
                UserEmail = UserEmail.Trim().ToLower();
            }

            DateTime expireTime;

            // Zero or negative minutes set the grant 100 years ahead. The left-time text below
            // reports that span as "Never" because it exceeds 1000 days.
            if (ExpireMinutes <= 0)
            {
                expireTime = DateTime.Now.AddYears(100);                
            }
            else
            {
                expireTime = DateTime.Now.AddMinutes(ExpireMinutes);
            }

            // Grant passwords are trimmed and hashed with MD5 in the same way as share passwords
            // in PeerAddShare.
            if (!String.IsNullOrEmpty(Password))
            {
                Password = AccessTicket.HashPasswordForStoringInConfigFile(Password.Trim(), "MD5");
            }

            string token = GetTokenFromHeader();
            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            Guid userId = gr.Guid;            
            DBUser user = DBUserCache.GetDBUser(userId);
            if(user == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.EMAIL_NONEXIST.ToString("f");
                return result;
            }


            // Sharing with oneself is refused by comparing lower-case emails. A null UserEmail
            // never equals the owner's email and passes this check.
            if (UserEmail == user.EmailLowerCase)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.CANNOT_SHARE_TO_SELF.ToString("f");
                return result;
            }
            

            // Ownership check: the share Guid must be among the caller's own shares, otherwise
            // SHARE_NOT_FOUND is returned and no ACL is written.
            PeerShareResult psr = PeerEnumPublishedShare();

            if (!psr.Success)
            {
                result.Success = false;
                result.Reason = psr.Reason;
                result.Context = psr.Context;

                return result;
            }

            bool bFound = false;
            PeerShare shareFound = null;

            foreach (PeerShare ps in psr.ShareList)
            {
                if (ps.ShareUid == ShareGuid)
                {
                    bFound = true;
                    shareFound = ps;
                    break;
                }
            }

            if (!bFound || shareFound == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.SHARE_NOT_FOUND.ToString("f");
                return result;                
            }

            try
            {
                // The ACL row is created first. Its id becomes Context and is also the value that
                // the notice ticket below is built from.
                Guid AclId = PeerShareTable.AddPeerShareAcl(shareFound.ShareUid, UserEmail, CanWrite, CanRead, CanDelete, Password, expireTime);
                result.Context = AclId.ToString();

                // LeftTime is used only in the notification mail. It stays "N/A" if the span
                // arithmetic throws.
                string LeftTime = "N/A";

                try
                {
                    TimeSpan ts = expireTime - DateTime.Now.ToUniversalTime();

                    // Cases are tested in order: "Expired", then more than 1000 days as "Never",
                    // then days with hours, hours with minutes, or minutes alone. Example: a span
                    // of 2 days 5 hours reads "2 Day(s) 5 Hour(s)".
                    if (ts.Minutes < 0)
                        LeftTime = "Expired";
                    else if (ts.Days > 1000)
                        LeftTime = "Never";
                    else if (ts.Days > 0)
                        LeftTime = ts.Days.ToString() + " Day(s) " + ts.Hours.ToString() + " Hour(s)";
                    else if (ts.Hours > 0)
                        LeftTime = ts.Hours.ToString() + " Hour(s) " + ts.Minutes.ToString() + " Min(s)";
                    else
                        LeftTime = ts.Minutes.ToString() + " Minute(s)";
                }
                catch (Exception ex)
                {
                }

                // Failures while building the ticket or sending the mail are swallowed, so a
                // created ACL still reports success even when no notice goes out.
                try
                {
                    // The ticket wraps the ACL id and the current time. PeerGetToken later turns
                    // such a ticket back into this ACL id.
                    string ShareTicket = AccessTicket.GetPeerShareTicket(AclId, DateTime.Now);

                    Guid domainId;

                    // The portal root address and the domain id used in the mail come from the
                    // share owner's load-balance entry, not the recipient's.
                    LoadbalanceInfo lbInfo = DBUserCache.LoadBalanceByDomainViaUserId(shareFound.OwnerUid, out domainId);

                    EmailUtils.SendShareFileEmail(Guid.Empty, HttpContext.Current.Request, UserEmail, user.EmailLowerCase, user.FirstName, user.LastName,
                                shareFound.IsDir, ShareTicket, false, shareFound.ShareName, lbInfo.m_PortalServerRootUri, domainId.ToString(), null, null, null, LeftTime, shareFound.PathLocation, false, null);
                }
                catch (Exception ex)
                {
                }
            }
            catch (Exception ex)
            {
                // Only a failure while creating the ACL row reaches this handler; mail problems
                // were absorbed above.
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

            result.Success = true;
            return result;
        }

        [WebInvoke(UriTemplate = "peerremoveshareacl", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result PeerRemoveShareACL(Guid ShareUid, string UserEmail)
        {
            Result result = new Result();

            string token = GetTokenFromHeader();
            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            // The email is normalized in the same way as in PeerAddShareACL, so the lower-case
            // form stored there is what gets matched here.
            if (!String.IsNullOrEmpty(UserEmail))
            {
                UserEmail = UserEmail.Trim().ToLower();
            }

            // As in PeerAddShareACL, the share must belong to the caller before any grant on it
            // can be touched.
            PeerShareResult psr = PeerEnumPublishedShare();

            if (!psr.Success)
            {
                result.Success = false;
                result.Reason = psr.Reason;
                result.Context = psr.Context;

                return result;
            }

            bool bFound = false;
            PeerShare shareFound = null;

            foreach (PeerShare ps in psr.ShareList)
            {
                if (ps.ShareUid == ShareUid)
                {
                    bFound = true;
                    shareFound = ps;
                    break;
                }
            }

            if (!bFound || shareFound == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.SHARE_NOT_FOUND.ToString("f");
                return result;
            }

            try
            {
                // Removes the grant for that email on the confirmed share. Success is reported
                // whenever the table call does not throw.
                PeerShareTable.DeletePeerShareAcl(ShareUid, UserEmail);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }

            return result;
        }

        [WebInvoke(UriTemplate = "peerenumshareacl", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public PeerACLResult PeerEnumShareACL(string PathLocation)
        {
            PeerACLResult result = new PeerACLResult();

            string token = GetTokenFromHeader();
            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            PeerShareResult psr = PeerEnumPublishedShare();

            if (!psr.Success)
            {
                result.Success = false;
                result.Reason = psr.Reason;
                result.Context = psr.Context;

                return result;
            }

            bool bFound = false;
            PeerShare shareFound = null;

            foreach (PeerShare ps in psr.ShareList)
            {                
                // Shares are matched by exact, case-sensitive path string; "/A" and "/a" are
                // different shares.
                if (ps.PathLocation == PathLocation)
                {
                    bFound = true;
                    shareFound = ps;
                    break;
                }
            }

            if (!bFound || shareFound==null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.SHARE_NOT_FOUND.ToString("f");
                return result;
            }

            // The owner's domain id and portal root are resolved before the try. The domain id
            // ends up in every link built below.
            Guid domainId;
            LoadbalanceInfo lbInfo = DBUserCache.LoadBalanceByDomainViaUserId(shareFound.OwnerUid, out domainId);           

            try
            {                
                string PortalServerRootUri = lbInfo.m_PortalServerRootUri;

                // A null root becomes "" and then "/", and any root lacking a trailing slash gains
                // one, so "ShareFile.aspx" is always appended as a separate path segment.
                if (PortalServerRootUri == null) PortalServerRootUri = "";                
                if (!PortalServerRootUri.EndsWith("/"))
                {
                    PortalServerRootUri += "/";
                }

                List<PeerShareACL> acls = PeerShareTable.GetPeerShareAcls(shareFound.ShareUid);

                result.ShareObject = shareFound;
                result.ACLList = acls;

                foreach (PeerShareACL acl in acls)
                {
                    string PublicLink = null;

                    // Each call mints a new ticket per ACL at the current time, rather than
                    // reusing a stored one.
                    string cookie = AccessTicket.GetPeerShareTicket(acl.PkId, DateTime.Now);

                    // The ticket and email are URL-encoded because an address may contain '+',
                    // which a query string would otherwise read as a space; the domain Guid needs
                    // no encoding.
                    PublicLink = PortalServerRootUri + "ShareFile.aspx?t=" + HttpUtility.UrlEncode(cookie) + "&e=" + HttpUtility.UrlEncode(acl.UserEmail)
                        + "&d=" + domainId.ToString();

                    // These ACL objects are the same instances already placed in result.ACLList,
                    // so setting PublicLink here shows up in the response.
                    acl.PublicLink = PublicLink;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

            return result;
        }

        [WebInvoke(UriTemplate = "peerenumsharereceived", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public PeerReceivedResult PeerEnumShareReceived(string UserEmail)
        {
            PeerReceivedResult result = new PeerReceivedResult();

            // Two modes. With an email or user id, the call asks about that user. Without one, it
            // lists shares received by the caller.
            if (!String.IsNullOrEmpty(UserEmail))
            {
                UserEmail= UserEmail.Trim().ToLower();

                Guid idLookup = Guid.Empty;
                // A Guid string is taken as a user id and replaced by that user's lower-case
                // email. An unknown id fails with EMAIL_NONEXIST.
                idLookup = WebServiceLib.IsGuid(UserEmail);

                if (idLookup != Guid.Empty)
                {
                    DBUser user = DBUserCache.GetDBUser(idLookup);

                    if (user == null)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.EMAIL_NONEXIST.ToString("f");
                        return result;
                    }

                    UserEmail = user.EmailLowerCase;
                }

                // Without a checked share ticket, the caller is that user or an admin of his tenant.
                if (!m_ShareTicketChecked)
                {
                    // The target is re-read by email from UserTable. An unknown email makes
                    // CanManageUser return false, so it is reported as ACCESS_DENIED rather than
                    // as not found.
                    GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(GetTokenFromHeader());

                    if (!gr.Success || !CanManageUser(gr.Guid, UserTable.GetUserByEmail(UserEmail)))
                    {
                        result.Success = false;
                        // An unresolved token returns the lookup's own reason. A valid caller
                        // without rights over the target gets ACCESS_DENIED.
                        result.Reason = gr.Success ? FAILED_REASON.ACCESS_DENIED.ToString("f") : gr.Reason;
                        return result;
                    }
                }
            }
            else
            {
                string token = GetTokenFromHeader();
                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

                if (!gr.Success)
                {
                    result.Success = false;
                    result.Reason = gr.Reason;
                    return result;
                }
                Guid userId = gr.Guid;

                DBUser user = DBUserCache.GetDBUser(userId);

                if (user == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.EMAIL_NONEXIST.ToString("f");
                    return result;
                }

                UserEmail = user.EmailLowerCase;
            }            

            try
            {
                // Every ACL addressed to the email is read, and those flagged MineExpired are
                // dropped, so expired grants never reach the caller or PeerGetToken.
                List<PeerShareReceived> acls = PeerShareTable.EnumReceivedPeerShare(UserEmail);
                List<PeerShareReceived> toReturn = new List<PeerShareReceived>();

                foreach (PeerShareReceived acl in acls)
                {
                    if (acl.MineExpired) continue;
                    toReturn.Add(acl);
                }

                result.Success = true;
                result.ACLList = toReturn;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }

            return result;
        }

        [WebGet(UriTemplate = "peertoken?t={Ticket}&e={UserEmail}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public LoginResult PeerGetToken(string Ticket, string UserEmail)
        {
            LoginResult lr = new LoginResult();

            DateTime expireTime = DateTime.Now;
            // The ticket is decoded back to the ACL id from PeerAddShareACL or PeerEnumShareACL.
            // An unusable ticket gives Guid.Empty and NO_TOKEN.
            Guid aclGuid = AccessTicket.GetShareInfoByTicket(Ticket, out expireTime);
            if (aclGuid == Guid.Empty)
            {
                lr.Reason = FAILED_REASON.NO_TOKEN.ToString("f");
                return lr;
            }

            // This must be set before the call, so that PeerEnumShareReceived lists the shares of
            // the given email without requiring the caller's identity token to match.
            m_ShareTicketChecked = true;
            PeerReceivedResult prr = PeerEnumShareReceived(UserEmail);

            if (!prr.Success)
            {
                lr.Success = false;
                lr.Reason = prr.Reason;
                return lr;
            }

            bool bFound = false;

            PeerShareReceived shareFound = null;

            foreach (PeerShareReceived psr in prr.ACLList)
            {
                // The ticket's ACL must be among the unexpired grants to UserEmail. A ticket
                // paired with a different email, or one for an expired grant, yields
                // USER_NOT_FOUND.
                if (psr.PkId == aclGuid)
                {
                    bFound = true;
                    shareFound = psr;
                    break;
                }
            }

            if (!bFound)
            {
                lr.Success = false;
                lr.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f");
                return lr;
            }

            // The descriptor built from the received share is given the ACL id as its Guid and the
            // share's directory flag. It is serialized to XML, and that XML is encrypted as a
            // ShareTicket, which the client receives as its cookie.
            VelteZoDescriptor sdonClient = new VelteZoDescriptor(shareFound);

            sdonClient.Guid = aclGuid.ToString();
            sdonClient.IsDir = shareFound.IsDir;
            sdonClient.toRawXml();

            string strCookie = AccessTicket.Encrypt(sdonClient.RawXml, AccessTicket.AccessTicketType.ShareTicket);

            lr.Success = true;
            lr.Cookie = strCookie;

            return lr;
        }

        [WebGet(UriTemplate = "echo/{*value}")]
		public string Echo(string value)
		{
            // The optional "echo" header is appended to the reply when present; a missing header
            // reads as null and only the path value is echoed.
            string echoValue = WebOperationContext.Current.IncomingRequest.Headers["echo"];
            value = WcfRequest.TemplatePath(value);

            if (echoValue != null)
			{
                return string.Format("You entered: {0}, and also echo header {1}", value, echoValue);
			}

            return string.Format("You entered: {0}", value);
		}

        [WebGet(UriTemplate = "helloworld")]
        public string HelloWorld()
        {
            // Reports the request path and the namespace server of the current load-balancer node,
            // which shows which node answered.
            return "Hello World @" + WcfRequest.Current.Url.AbsolutePath + " @ user management" + "@Namespace = " + LoadBalancer.GetCurrentNode().m_NameSpaceServer;
        }        

        [WebInvoke(UriTemplate = "weblogout", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public Result WebLogout()
        {
            // No server-side state is touched; the call always reports success.
            Result result = new Result();
            result.Success = true;
            return result;
        }

        [WebInvoke(UriTemplate = "getuserbyid", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public LoginResult GetUserById(Guid UserId)
        {
            LoginResult result = new LoginResult();

            DBUser u = null;
            try
            {
                // A database exception is recorded in Reason but does not stop the method. With u
                // still null, it falls through to the LDAP lookup.
                u = UserTable.GetUserByUserId(UserId);
            }
            catch (Exception e)
            {
                result.Success = false;
                result.Reason = e.Message;
            }

            if (u == null)
            {
                //not found, let us just search in LDAP
                SingleUser ldapUser = LDAPAuthenticator.GetUserFromLDAP(UserId.ToString());

                // If LDAP also has nothing, the result goes back without Success being set to
                // true, keeping any database error text.
                if (ldapUser == null) return result;

                result.Success = true;
                result.User = ldapUser;
                return result;
            }

            result.Success = true;
            SingleUser toSent = new SingleUser();

            // Only the database path goes through CopyDbUser; an LDAP user is returned exactly as
            // LDAPAuthenticator built it.
            CopyDbUser(u, toSent);

            result.User = toSent;
            
            return result;
        }

        [WebInvoke(UriTemplate = "weblogin", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public LoginResult WebLogin(string username, string password)
        {
            // We should not add IP Address because the webservice is used for backend
            // operations too
            return AuthenticationManager.Login(username, password);
        }

        /// <summary>
        /// Reads an appSettings entry from the application configuration; a missing key yields
        /// null.
        /// </summary>
        public static string GetTallanorSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Copies a database user onto the wire type. Email takes the lower-case form, and Quota
        /// and QuotaUsed are the user's own, which SysEnumUser and EnumUser replace with domain
        /// values for root admins.
        /// </summary>
        private static void CopyDbUser(DBUser dbUser, SingleUser suser)
        {            
            suser.AssignedServer = dbUser.AssignedServer;
            suser.Created = dbUser.Created;
            suser.Email = dbUser.EmailLowerCase;
            suser.FirstName = dbUser.FirstName;
            suser.IsActivated = dbUser.IsActivated;
            suser.IsAdmin = dbUser.IsAdmin;
            suser.IsDeleted = dbUser.IsDeleted;
            suser.LastName = dbUser.LastName;
            suser.LastVisit = dbUser.LastVisit;
            suser.UserGuid = dbUser.UserGuid;
            suser.DomainId = dbUser.DomainId;
            suser.IsRootAdmin = dbUser.IsRootAdmin;
            suser.Quota = dbUser.Quota;
            suser.QuotaUsed = dbUser.QuotaUsed;
        }

        /// <summary>
        /// JSON form of WebLogin: the request is read as XML and the same LoginResult is written as
        /// JSON.
        /// </summary>
        [WebInvoke(UriTemplate = "jsonlogin", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public LoginResult JsonLogin(string username, string password)
        {
            return WebLogin(username, password);
        }

        [WebInvoke(UriTemplate = "putmeta", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result PutMeta(string DomainUser, string Name, string Value, string Tag)
        {
            // Unlike the Token-argument methods above, this variant reads the identity token from
            // the header before storing the value.
            string token = GetTokenFromHeader();            
            return WebServiceLib.PutMeta(token, DomainUser, Name, Value, Tag);
        }

        private static string GetTokenFromHeader()
        {
            // The identity token travels in a request header for these operations. A missing
            // header reads as null, which several callers test explicitly.
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
        }

        private static string GetSysTokenFromHeader()
        {
            // The system token has its own header and is validated by callers through
            // AccessTicket.CheckSystemToken.
            return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
        }

        [WebInvoke(UriTemplate = "getmeta", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public MetaResult GetMeta(string DomainUser, string Name, string Tag)
        {
            string token = GetTokenFromHeader();
            string systoken = GetSysTokenFromHeader();            

            // Both tokens are forwarded, so GetMeta can accept either a user session or the system
            // token.
            return WebServiceLib.GetMeta(token, DomainUser, Name, Tag, systoken);
        }

        [WebInvoke(UriTemplate = "setacctinfo", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result SetAccountInfo(string AcctInfo)
        {           
            Result result = new Result();
            string token = GetTokenFromHeader();

            try
            {
                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

                if (!gr.Success)
                {
                    result.Success = false;
                    result.Reason = gr.Reason;
                    return result;
                }

                // Account info is applied to the caller's own id; SetAcctInfoInternal moves it to
                // the domain when the caller is a root admin.
                SetAcctInfoInternal(AcctInfo, gr.Guid);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

            return result;
        }

        [WebInvoke(UriTemplate = "getacctinfo", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public MetaResult GetAccountInfo(string DomainUser)
        {
            // Reads all acct_info entries (null name) for DomainUser. CreateUser and CreateUserEx
            // call this with a null DomainUser to read the caller's own user plan.
            MetaResult metaResult = GetMeta(DomainUser, null, "acct_info");

            if (metaResult.Success)
            {                
            }

            return metaResult;
        }

        [WebInvoke(UriTemplate = "deletemeta", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result DeleteMeta(string DomainUser, string Name, string Tag, string Value)
        {
            string token = GetTokenFromHeader();
            // Header-token form of DeleteMeta; Value picks a single entry when several share a
            // name, as with licenses.
            return WebServiceLib.DeleteMeta(token, DomainUser, Name, Tag, Value);
        }       

        [WebInvoke(UriTemplate = "registeruser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result RegisterAdminUser(string FirstName, string LastName, string Email, string Password, string Organization, string AcctInfo)
        {
            Result result = new Result();

            // Only null fields are refused; empty strings pass on to User.RegisterAdminUser. These
            // early returns leave Success at its default.
            if (FirstName == null)
            {
                result.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return result;
            }

            if (LastName == null)
            {
                result.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return result;
            }

            if (Email == null)
            {
                result.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return result;
            }

            if (Password == null)
            {
                result.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return result;
            }

            string sysToken = GetSysTokenFromHeader();

            // Registering an admin requires a valid system token. It is checked only after the
            // field validation above.
            if (!AccessTicket.CheckSystemToken(sysToken))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_NOT_ADMIN.ToString("f");
                return result;
            }

            try
            {
                RegisterAdminResult raresult = User.RegisterAdminUser(FirstName, LastName, Email, Password, Organization);

                if (!raresult.Success)
                {
                    result.Success = false;
                    result.Reason = raresult.Reason;
                    return result;
                }

                // On success Reason holds the new user's id as a Guid string. A non-Guid value
                // would throw and be reported as a failure.
                Guid userGuid = new Guid(raresult.Reason);

                // The same Base64 account info is decoded twice: first applied, then scanned for
                // reseller fields.
                SetAcctInfoInternal(AcctInfo, userGuid);

                SaveAcctInfoWithResellerSale(AcctInfo, userGuid);

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }
            
            return result;
        }

        private static void SetAcctInfoInternal(string AcctInfo, Guid UserGuid)
        {
            if (String.IsNullOrEmpty(AcctInfo))
            {
                return;
            }
            // AcctInfo is Base64 of UTF-8 text laid out as alternating lines, a name followed by
            // its value. Invalid Base64 throws FormatException to the caller. Example:
            // "UserPlan\n5\nStoragePlan\n1000\n" yields a UserPlan entry of 5 and a quota of 1000.
            byte[] toRead = Convert.FromBase64String(AcctInfo);

            using (MemoryStream ms = new MemoryStream(toRead))
            {
                TextReader txtReader = new StreamReader(ms, System.Text.Encoding.UTF8);
                string Name;
                string Value;

                DBUser user = UserTable.GetUserByUserId(UserGuid);

                // For a root admin, the values are attached to the domain id instead of the user
                // id, so plan and storage settings apply to the whole domain.
                if (user.IsRootAdmin)
                {
                    UserGuid = user.DomainId;
                }
                
                while (true)
                {
                    
                    // Reading stops at the end of the text. A name on the last line with no
                    // following line gets a null value.
                    Name = txtReader.ReadLine();

                    if (Name == null)
                        break;
                    
                    Value = txtReader.ReadLine();

                    // StoragePlan is parsed as a long and set as the quota. Text that fails to
                    // parse sets a quota of 0, because TryParse resets its output.
                    if (Name == "StoragePlan")
                    {
                        long space = 0;
                        long.TryParse(Value, out space);
                        QuotaTable.SetUserQuota(UserGuid, space);
                    }
                    else
                    {
                        // Every other name goes to DB.xaf_put_named_value2 under the acct_info
                        // tag, which is the tag GetAccountInfo later reads back.
                        int referenceValue = DB.xaf_put_named_value2(UserGuid, Name, Value, "acct_info");

                        if (referenceValue <= 0)
                        {
                            continue;
                        }
                    }                
                    
                }

                
            }

        }        

        private static void SaveAcctInfoWithResellerSale(string AcctInfo, Guid UserGuid)
        {
            if (String.IsNullOrEmpty(AcctInfo))
            {
                return;
            }
            // Uses the same Base64 name-and-value line layout as SetAcctInfoInternal.
            byte[] toRead = Convert.FromBase64String(AcctInfo);


            string sprice = "";

            string sresale = "";

            DBUser user = UserTable.GetUserByUserId(UserGuid);

            // A root admin's entries are again keyed to the domain id, matching the choice in
            // SetAcctInfoInternal.
            if (user.IsRootAdmin)
            {
                UserGuid = user.DomainId;
            }
            
            string email = user.EmailLowerCase;

            Dictionary<string, string> Settings = new Dictionary<string, string>();
            
            bool bFoundResellerGuid = false;
            string sResaleType = "";

            using (MemoryStream ms = new MemoryStream(toRead))
            {
                TextReader txtReader = new StreamReader(ms, System.Text.Encoding.UTF8);
                string Name;
                string Value;

                while (true)
                {
                    Name = txtReader.ReadLine();
                    if (Name == null)
                        break;

                    Value = txtReader.ReadLine();

                    // Names go into a dictionary, so a name that appears more than once keeps only
                    // its last value.
                    Settings[Name] = Value;
                    
                    if (Name == "ResellerGuid")
                    {
                        bFoundResellerGuid = true;
                    }

                    if (Name == "ResaleType")
                    {
                        // ResaleType is trimmed because it is compared as text in the check below.
                        sResaleType = Value.Trim();
                    }
                }
            }


            // The reseller block runs only when ResellerGuid was present and ResaleType differs
            // from the decimal text of RESALE_TO_NONE's integer value. A missing ResaleType stays
            // "" and therefore also counts as different.
            if (bFoundResellerGuid && sResaleType!= ((int)GladCloudDomain.RESALE_TYPE.RESALE_TO_NONE).ToString())
            {
                // Missing keys such as UserPlan, or unparsable numbers, throw inside this block
                // and are swallowed, so this step never fails registration.
                try
                {                        
                    Guid guidReseller = new Guid(Settings["ResellerGuid"]);
                    int Plan = Int32.Parse(Settings["UserPlan"]);
                    int StoragePlan = 0;

                    try
                    {
                        // A missing or non-numeric StoragePlan is tolerated here and leaves 0.
                        StoragePlan = Int32.Parse(Settings["StoragePlan"]);
                    }
                    catch (Exception ex)
                    {
                    }

                    string ProdType = Settings["AccountProdType"];
                    string PaymentCycle = Settings["RecurringPeriod"];
                    DateTime begTime = DateTime.Now;
                    DateTime endTime = DateTime.Now;
                    string sPrice = Settings["RecurringAmount"];                        

                    bool NeedToSendEmail = true;
                    int ResaleType = (int)GladCloudDomain.RESALE_TYPE.RESALE_TO_OTHERS;

                    if (Settings.ContainsKey("ResellerSelf"))
                    {
                        NeedToSendEmail = false;
                        ResaleType = (int)GladCloudDomain.RESALE_TYPE.RESALE_TO_SELF;
                    }
                    Guid domainGuid = UserGuid;

                    DateTime accountEXpire = begTime.AddDays(30);

                    bool IsSignIn = false;
                    bool IsTrial = false;
                    string PaypalProfileId = "";

                    if (Settings.ContainsKey("PaypalProfileId"))
                    {
                        PaypalProfileId = Settings["PaypalProfileId"];
                    }

                    Guid Id = Guid.NewGuid();
                    

                   
                    sresale = "(" + user.FirstName + "," + email + ") u=" + Plan + " s=" + StoragePlan.ToString();
                }
                catch (Exception ex)
                {
                }
            }
        }        

        [WebInvoke(UriTemplate = "deletestorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result DeleteStorage(string Name)
        {
            Result result = new Result();
            string token = GetTokenFromHeader();

            // Unlike RemoveStorage, a null or empty token is refused here before DeleteMeta is
            // called.
            if (string.IsNullOrEmpty(token))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f"); 
            
                return result; 
            }

            return WebServiceLib.DeleteMeta(token, null, Name, "service_storage", null);
        }

        /// <summary>
        /// WrappedRequest wraps only the incoming parameters; the JSON reply is the bare Result
        /// object.
        /// </summary>
        [WebInvoke(UriTemplate = "jsondeletestorage", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public Result JsonDeleteStorage(string Name)
        {
            return DeleteStorage(Name);
        }

        [WebInvoke(UriTemplate = "queryuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public QueryUserResult QueryUserInformation(Guid UserGuid)
        {
            QueryUserResult queryResult = new QueryUserResult();
            string token = GetTokenFromHeader();
            string systoken = GetSysTokenFromHeader();

            bool FoundToken = false;

            if (AccessTicket.CheckSystemToken(systoken))
            {
                FoundToken = true;
            }

            if (!FoundToken)
            {
                // Without a system token, the caller needs an identity token that resolves to a
                // non-empty id. The requested UserGuid is then read from the user cache, and its
                // names and email are returned.
                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

                // An Empty Guid counts as a failure even if the lookup claims success; the
                // lookup's reason and context are passed through.
                if (!gr.Success || gr.Guid == Guid.Empty)
                {
                    queryResult.Success = false;
                    queryResult.Reason = gr.Reason;
                    queryResult.Context = gr.Context;
                    return queryResult;
                }

                DBUser user = DBUserCache.GetDBUser(UserGuid);

                if (user == null)
                {
                    queryResult.Success = false;
                    queryResult.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f"); 
                    return queryResult;
                }

                queryResult.Success = true;
                queryResult.FirstName = user.FirstName;
                queryResult.LastName = user.LastName;
                queryResult.Email = user.EmailLowerCase;

                return queryResult;
            }
            return queryResult;
            
        }

        [WebInvoke(UriTemplate = "jsonqueryuser", BodyStyle = WebMessageBodyStyle.WrappedRequest, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Json)]
        public QueryUserResult JsonQueryUserInformation(Guid UserGuid)
        {
            return QueryUserInformation(UserGuid);
        }

        [WebInvoke(UriTemplate = "createuserex", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result CreateUserEx(string FirstName, string LastName, string Email, string Password, bool IsAdmin, bool CreateHomeDir, string AcctInfo,
            string Desc)
        {
            Result result = new Result();

            // The caller's own account info (null DomainUser) supplies UserPlan, the number of
            // users the domain may hold.
            MetaResult metaResult = GetAccountInfo(null);

            if (!metaResult.Success)
            {
                result.Success = false;
                result.Reason = metaResult.Reason;
                return result;
            }

            int UserPlan = 0;
            foreach (NamedValue nv in metaResult.MetaList)
            {
                if (nv.Name == "UserPlan")
                {
                    // The first UserPlan entry wins. Non-numeric text parses as 0, which is then
                    // treated as no plan at all.
                    Int32.TryParse(nv.Value, out UserPlan);
                    break;
                }
            }

            if (UserPlan == 0)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_PLAN_NOT_FOUND.ToString("f");
                return result;
            }

            // EnumUser counts every user of the caller's domain, root admins included because
            // NoRoot is false. It also applies the admin check, so a non-admin already stops here
            // with USER_NOT_ADMIN.
            EnumUserResult eur = this.EnumUser(false, null);

            if (!eur.Success)
            {
                result.Success = false;
                result.Reason = eur.Reason;
                return result;
            }

            // Example: with UserPlan 5, five existing users give 5 >= 5 and the request is
            // refused. With four users, the fifth is allowed.
            if (eur.UserList.Count >= UserPlan)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_PLAN_EXCEED.ToString("f");
                return result;
            }

            // The field checks run only after the plan checks. They reject null but not empty, and
            // leave Success at its default.
            if (FirstName == null)
            {
                result.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return result;
            }

            if (LastName == null)
            {
                result.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return result;
            }

            if (Email == null)
            {
                result.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return result;
            }

            if (Password == null)
            {
                result.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return result;
            }

            string token = GetTokenFromHeader();
            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            // The caller must be an admin. The new user is placed in the admin's own domain,
            // looked up next.
            if (!UserTable.IsUserAdmin(gr.Guid))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_NOT_ADMIN.ToString("f");

                return result;
            }

            Guid DomainId = DBUserCache.GetDomainId(gr.Guid);

            result = User.CreateUser(FirstName, LastName, Email, Password, DomainId, IsAdmin, Desc);

            if (!result.Success)
            {
                return result;
            }

            // On success Context holds the new user's id. From here on the account exists, and
            // later failures return an error without removing it.
            Guid NewUserId = new Guid(result.Context);

            try
            {
                SetAcctInfoInternal(AcctInfo, NewUserId);


                if (CreateHomeDir)
                {
                    // This variant takes the home storage descriptor from the caller's home
                    // storage service entry; CreateUser reads the domain's sub-user storage config
                    // instead.
                    NamedValue nv = WebServiceLib.GetUserHomeStorageService(token);

                    if (nv == null)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.NO_HOME_STORAGE_SERVICE.ToString("f");
                        return result;
                    }                    

                    VelteZoDescriptor sdon = new VelteZoDescriptor();
                    sdon.fromXml(nv.Value);

                    // The storage client works with the caller's token, so the admin's credentials
                    // create the folders.
                    VelteZo.WcfClientLibStorage storageclient = new VelteZo.WcfClientLibStorage(token, sdon.RawXml);

                    // The home folder is named from the new user's id string, not the email. A
                    // Guid string has no '@', '.' or stripped characters, so the result is
                    // HomeStorageServiceString, "/" and the lower-case id.
                    string DirName = GetHomeDirName(NewUserId.ToString());

                    // If the first MkDir fails, the part before the first '/' is created and the
                    // MkDir is retried once. A second failure is returned as it stands.
                    result = storageclient.Storage_MkDir(DirName);
                    if (!result.Success)
                    {
                        string[] fields = DirName.Split(new char[] { '/' });
                        storageclient.Storage_MkDir(fields[0]);

                        result = storageclient.Storage_MkDir(DirName);
                    }

                    //may already created
                    if (!result.Success)
                    {
                        return result;
                    }

                    // The Documents and Pictures subfolders are created with their results
                    // ignored; a failure here does not fail the call.
                    storageclient.Storage_MkDir(DirName + "/Documents");
                    storageclient.Storage_MkDir(DirName + "/Pictures");


                    // A descriptor pointing at the new folder is registered for the new user in
                    // service_storage under the HomeStorageServiceGuid name. The publisher fields
                    // record the creating admin and the NvGuid of the source entry.
                    VelteZoDescriptor sdonNew = new VelteZoDescriptor();
                    sdonNew.Guid = Common.HomeStorageServiceGuid.ToString();
                    sdonNew.Publisher_UserGuid = gr.Guid.ToString();
                    sdonNew.Publisher_NvGuid = nv.NvGuid.ToString();

                    sdonNew.Folder = DirName;
                    sdonNew.ServiceType = (int)ServiceClass.TallanorCloudTeamConfig;

                    // The new user's id is read back by email rather than reusing NewUserId; an
                    // Empty answer stops with a literal reason string.
                    Guid userid = UserTable.GetUserIdFromEmail(Email);

                    if (userid == Guid.Empty)
                    {
                        result.Success = false;
                        result.Reason = "new userid not found";
                        return result;
                    }

                    int refrenceValue = DB.xaf_put_named_value2(userid, sdonNew.Guid.ToString(), sdonNew.toXml(), "service_storage");

                    // A return of 1 or less from DB.xaf_put_named_value2 is treated as failure and
                    // reported as GENERIC_ERROR.
                    if (refrenceValue <= 1)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.GENERIC_ERROR.ToString("f");
                        return result;
                    }
                    result.Success = true;
                    result.Context = userid.ToString();
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
            return result;
        }

        [WebInvoke(UriTemplate = "createuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result CreateUser(string FirstName, string LastName, string Email, string Password, bool IsAdmin, bool CreateHomeDir, string AcctInfo)
        {
            Result result = new Result();

            // Same plan, quota, field and admin checks as CreateUserEx, in the same order.
            MetaResult metaResult = GetAccountInfo(null);

            if (!metaResult.Success)
            {
                result.Success = false;
                result.Reason = metaResult.Reason;
                return result;
            }

            int UserPlan = 0;
            foreach (NamedValue nv in metaResult.MetaList)
            {
                if (nv.Name == "UserPlan")
                {
                    Int32.TryParse(nv.Value, out UserPlan);
                    break;
                }
            }

            if (UserPlan == 0)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_PLAN_NOT_FOUND.ToString("f"); 
                return result;
            }

            // As in CreateUserEx, this also enforces that the caller is an admin, and it counts
            // root admins toward the plan.
            EnumUserResult eur = this.EnumUser(false, null);

            if (!eur.Success)
            {
                result.Success = false;
                result.Reason = eur.Reason;
                return result;
            }

            if (eur.UserList.Count >= UserPlan)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_PLAN_EXCEED.ToString("f"); 
                return result;
            }

            if (FirstName == null)
            {
                result.Reason = FAILED_REASON.FIRSTNAME_REQUIRED.ToString("f");
                return result;
            }

            if (LastName == null)
            {
                result.Reason = FAILED_REASON.LASTNAME_REQUIRED.ToString("f");
                return result;
            }

            if (Email == null)
            {
                result.Reason = FAILED_REASON.EMAIL_REQUIRED.ToString("f");
                return result;
            }

            if (Password == null)
            {
                result.Reason = FAILED_REASON.PASSWORD_REQUIRED.ToString("f");
                return result;
            }

            string token = GetTokenFromHeader();
            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            if (!UserTable.IsUserAdmin(gr.Guid))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_NOT_ADMIN.ToString("f");

                return result;
            }

            Guid DomainId = DBUserCache.GetDomainId(gr.Guid);

            // Passes null as the description, where CreateUserEx passes its Desc argument.
            result = User.CreateUser(FirstName, LastName, Email, Password, DomainId, IsAdmin, null);

            if (!result.Success)
            {
                return result;
            }

            Guid NewUserId = new Guid(result.Context);

            try
            {
                SetAcctInfoInternal(AcctInfo, NewUserId);


                if (CreateHomeDir)
                {
                    // The home descriptor comes from the domain's sub-user storage config. A null
                    // or empty config stops with NO_HOME_STORAGE_SERVICE, after the account has
                    // already been created.
                    string HomeDescriptor = GladCloudDomain.GetSubUserStorageConfig(DomainId);

                    if (string.IsNullOrEmpty(HomeDescriptor))
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.NO_HOME_STORAGE_SERVICE.ToString("f");
                        return result;
                    }
                    

                    VelteZoDescriptor sdon = new VelteZoDescriptor();
                    sdon.fromXml(HomeDescriptor);

                    VelteZo.WcfClientLibStorage storageclient = new VelteZo.WcfClientLibStorage(token, sdon.RawXml);

                    string DirName = GetHomeDirName(NewUserId.ToString());

                    result = storageclient.Storage_MkDir(DirName);
                    if (!result.Success)
                    {
                        string[] fields = DirName.Split(new char[] { '/' });
                        storageclient.Storage_MkDir(fields[0]);

                        result = storageclient.Storage_MkDir(DirName);
                    }

                    //may already created
                    if (!result.Success)
                    {
                        return result;
                    }

                    storageclient.Storage_MkDir(DirName + "/Documents");
                    storageclient.Storage_MkDir(DirName + "/Pictures");



                    VelteZoDescriptor sdonNew = new VelteZoDescriptor();
                    sdonNew.Guid = Common.HomeStorageServiceGuid.ToString();
                    sdonNew.Publisher_UserGuid = gr.Guid.ToString();
                    sdonNew.Publisher_NvGuid = new Guid().ToString(); ;

                    sdonNew.Folder = DirName;
                    sdonNew.ServiceType = (int)ServiceClass.TallanorCloudTeamConfig;

                    // The storage name is copied from the domain's descriptor; CreateUserEx does
                    // not set it.
                    sdonNew.StorageName = sdon.StorageName;

                    Guid userid = UserTable.GetUserIdFromEmail(Email);

                    if (userid == Guid.Empty)
                    {
                        result.Success = false;
                        result.Reason = "new userid not found";
                        return result;
                    }

                    int refrenceValue = DB.xaf_put_named_value2(userid, sdonNew.Guid.ToString(), sdonNew.toXml(), "service_storage");

                    if (refrenceValue <= 1)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.GENERIC_ERROR.ToString("f");
                        return result;
                    }
                    result.Success = true;
                    result.Context = userid.ToString();
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
            return result;
        }

        private static string GetHomeDirName(string email)
        {
            // Everything from the first '@' on is dropped, characters not allowed in file names
            // are removed, and dots become underscores. Example: "a.b@host" becomes "a_b", which
            // is lower-cased and prefixed to give HomeStorageServiceString + "/a_b".
            int atIndex = email.IndexOf('@');

            if (atIndex >= 0)
            {
                email = email.Substring(0, atIndex);
            }

            email = email.Replace("<", "");
            email = email.Replace(">", "");
            email = email.Replace(":", "");
            email = email.Replace("/", "");
            email = email.Replace("\\", "");
            email = email.Replace("|", "");
            email = email.Replace("?", "");
            email = email.Replace("*", "");
            email = email.Replace(".", "_");
            return Common.HomeStorageServiceString + "/" +  email.ToLower();
        }

        private static Result CheckDate(string Date)
        {
            Result result = new Result();

            DateTime time;
            if (!DateTime.TryParse(Date, out time))
            {
                result.Reason = "FAILED=TryParse";
                return result;
            }

            TimeSpan timeSpan = (DateTime.Now.Subtract(time));

            if (timeSpan.TotalHours > 4 || timeSpan.TotalHours < (-1))
            {
                result.Reason = "FAILED=TIMESPAN";
                return result;
            }
            else
            {
                result.Success = true;
                return result;
            }
        }

        [WebInvoke(UriTemplate = "deleteuser", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml)]
        public Result DeleteUser(string Email, bool Delete)
        {
            Result result = new Result();

            try
            {
                string token = GetTokenFromHeader();
                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

                if (!gr.Success)
                {
                    result.Success = false;
                    result.Reason = gr.Reason;
                    return result;
                }
                
                // A non-admin gets USER_NOT_ADMIN with Success left at its default.
                if (!UserTable.IsUserAdmin(gr.Guid))
                {
                    result.Reason =FAILED_REASON.USER_NOT_ADMIN.ToString("f");

                    return result;
                }

                // The admin's domain id is passed to User.DeleteUser together with the email and
                // the Delete flag, which ties the target to that domain.
                Guid DomainId = DBUserCache.GetDomainId(gr.Guid);

                if (DomainId == Guid.Empty)
                {
                    result.Success = false; 
                    result.Reason = FAILED_REASON.DOMAIN_NOT_FOUND.ToString("f");
                    return result;
                }

                // Success is reported whenever User.DeleteUser does not throw.
                User.DeleteUser(Email, DomainId, Delete);

                result.Success = true;
            }
            catch (Exception e)
            {
                result.Success = false;
                result.Reason = e.Message;
                return result;
            }

            return result;
        }

        [WebGet(UriTemplate = "sysenumuser?p={Pattern}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public EnumUserResult SysEnumUser(string Pattern)
        {
            EnumUserResult result = new EnumUserResult();

            string token = GetSysTokenFromHeader();

            // Only the system token header is consulted here; an identity token is ignored.
            if (token == null || !AccessTicket.CheckSystemToken(token))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f");
                return result;
            }

            // A null pattern, or one under three characters such as "ab", is refused before any
            // lookup.
            if (Pattern == null || Pattern.Length < 3)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_NAME_PATTERN_TOO_SHORT.ToString("f");
                return result;
            }

            try
            {
                Result r1 = new Result();

                DataTable table = UserTable.GetUserByPattern(Pattern);

                if (table == null || table.Rows == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f");
                    return result;
                }

                List<SingleUser> userList = new List<SingleUser>();

                foreach (DataRow row in table.Rows)
                {
                    DBUser dbUser = UserTable.GetUserFromDataRow(row);

                    SingleUser suser = new SingleUser();

                    CopyDbUser(dbUser, suser);

                    // For root admins, the reported quota and usage are replaced by the domain's
                    // figures when GetUserQuota succeeds. Otherwise the user's own values from
                    // CopyDbUser stay.
                    if (dbUser.IsRootAdmin)
                    {
                        QuotaResult qr = QuotaTable.GetUserQuota(dbUser.DomainId);

                        if (qr.Success)
                        {
                            suser.Quota = qr.Quota;
                            suser.QuotaUsed = qr.Used;
                        }
                    }

                    userList.Add(suser);
                }

                result.UserList = userList;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }
            return result;
        }

        [WebGet(UriTemplate = "enumuser?noroot={NoRoot}&p={Pattern}", BodyStyle = WebMessageBodyStyle.Wrapped, ResponseFormat = WebMessageFormat.Xml)]
        public EnumUserResult EnumUser(bool NoRoot, string Pattern)
        {
            EnumUserResult result = new EnumUserResult();

            string token = GetTokenFromHeader();

            // Only a missing header is caught here; an empty token goes on to the lookup and fails
            // there.
            if (token == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f"); 
                return result;
            }

            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            if (!UserTable.IsUserAdmin(gr.Guid))
            {
                result.Success = false;
                result.Reason = FAILED_REASON.USER_NOT_ADMIN.ToString("f");
                return result;
            }

            // The listing is confined to the admin's own domain; an admin with no domain gets
            // DOMAIN_NOT_FOUND.
            Guid DomainId = DBUserCache.GetDomainId(gr.Guid);

            if (DomainId == Guid.Empty)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.DOMAIN_NOT_FOUND.ToString("f"); 
                return result;
            }

            try
            {
                DataTable table = UserTable.GetDomainUsers(DomainId);

                if (table == null || table.Rows == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f");
                    return result;
                }

                List<SingleUser> userList = new List<SingleUser>();

                foreach (DataRow row in table.Rows)
                {
                    DBUser dbUser = UserTable.GetUserFromDataRow(row);

                    // NoRoot true skips root admins, giving a list of ordinary domain users only.
                    if (NoRoot && dbUser.IsRootAdmin) continue;

                    if (!string.IsNullOrEmpty(Pattern))
                    {
                        // The pattern is an ordinal, case-sensitive substring test on the
                        // lower-case email, so it matches only when given in lower case.
                        if (!dbUser.EmailLowerCase.Contains(Pattern))
                            continue;
                    }
                    
                    SingleUser suser = new SingleUser();

                    CopyDbUser(dbUser, suser);

                    // Root admins show the domain's quota and usage, the same swap as in
                    // SysEnumUser.
                    if (dbUser.IsRootAdmin)
                    {
                        QuotaResult qr = QuotaTable.GetUserQuota(dbUser.DomainId);

                        if (qr.Success)
                        {
                            suser.Quota = qr.Quota;
                            suser.QuotaUsed = qr.Used;
                        }
                    }

                    userList.Add(suser);
                }

                result.UserList = userList;
                result.Success = true;

            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }

            return result;       
        }

        [WebInvoke(UriTemplate = "removestorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result RemoveStorage(string Name)
        {
            string token = GetTokenFromHeader();
            // Same DeleteMeta call as DeleteStorage, but without its separate empty-token check.
            return WebServiceLib.DeleteMeta(token, null, Name, "service_storage", null);
        }

        [WebInvoke(UriTemplate = "addstorage", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result AddStorage(string Name, string Value)
        {
            string token = GetTokenFromHeader();

            Result result = new Result();

            try
            {
                VelteZoDescriptor sd = new VelteZoDescriptor();
                // Value must parse as a storage descriptor with an Endpoint. Without one, nothing
                // is written.
                sd.fromXml(Value);

                if (String.IsNullOrEmpty(sd.Endpoint))
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.STORAGE_NO_ENDPOINT.ToString("f");
                    return result;
                }

                // All of the caller's service_storage entries are fetched to look for a name
                // clash.
                MetaResult r1 = WebServiceLib.GetMeta(token, null, null, "service_storage", null);

                if (!r1.Success)
                {
                    result.Success = false;
                    result.Reason = r1.Reason;
                    return result;
                }
                
                bool FoundName = false;

                foreach (NamedValue nv in r1.MetaList)
                {
                    // Names are compared after ToLower on both sides, so "Backup" clashes with
                    // "backup". A null Name throws and is reported through the catch.
                    if (nv.Name.ToLower() == Name.ToLower())
                    {
                        FoundName = true;
                        break;
                    }
                }

                if (FoundName)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.STORAGE_ALREADY_EXISTS.ToString("f");
                    return result;
                }


                // PutMeta stores the raw Value text as given, not a re-serialized form of the
                // parsed descriptor.
                return WebServiceLib.PutMeta(token, null, Name, Value, "service_storage");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Returns null when no policy applies, "" when every rule passes, or the message for the
        /// first failed rule; UserResetPassword treats null and "" alike.
        /// </summary>
        public string EnforcePassword(string SessionDomainId, string password)
        {
            string strError = "";
            // Each policy value is read from the domain's group_policy settings on every call.
            // SessionDomainId must be a Guid string, or the constructor throws.
            string enforceStr = ClusterSettings.GetSingleUserSetting(new Guid(SessionDomainId),
                    "EnforcePasswordPolicy@4", "group_policy");

            // The master switch must read "true", compared case-insensitively. Anything else,
            // including a missing setting, disables every rule below.
            if (string.IsNullOrEmpty(enforceStr) == true || string.Compare(enforceStr, "true", true) != 0) return null;

            int passwordLength = 8;
            enforceStr = ClusterSettings.GetSingleUserSetting(new Guid(SessionDomainId),
                    "PasswordLength@2", "group_policy");
            Int32.TryParse(enforceStr, out passwordLength);

            bool bMustHaveUpperCase = false;
            enforceStr = ClusterSettings.GetSingleUserSetting(new Guid(SessionDomainId),
                    "MustHaveUpperCase@4", "group_policy");
            // Each individual rule is on only for a case-insensitive "true"; any other text leaves
            // it off.
            if (!string.IsNullOrEmpty(enforceStr) && string.Compare(enforceStr, "true", true) == 0)
            {
                bMustHaveUpperCase = true;
            }

            bool bMustHaveLowerCase = false;
            enforceStr = ClusterSettings.GetSingleUserSetting(new Guid(SessionDomainId),
                    "MustHaveLowerCase@4", "group_policy");
            if (!string.IsNullOrEmpty(enforceStr) && string.Compare(enforceStr, "true", true) == 0)
            {
                bMustHaveLowerCase = true;
            }

            bool bMustHaveNumer = false;
            enforceStr = ClusterSettings.GetSingleUserSetting(new Guid(SessionDomainId),
                    "MustHaveNumer@4", "group_policy");
            if (!string.IsNullOrEmpty(enforceStr) && string.Compare(enforceStr, "true", true) == 0)
            {
                bMustHaveNumer = true;
            }

            bool bMustHaveNonalphanumeric = false;
            enforceStr = ClusterSettings.GetSingleUserSetting(new Guid(SessionDomainId),
                    "MustHaveNonalphanumeric@4", "group_policy");
            if (!string.IsNullOrEmpty(enforceStr) && string.Compare(enforceStr, "true", true) == 0)
            {
                bMustHaveNonalphanumeric = true;
            }


            // Checks stop at the first failure, so only one message comes back, and length is
            // checked first. Example: with upper case and digits required, "abcdefgh" passes
            // length and returns only the upper-case message.
            if (password.Length < passwordLength)
            {
                strError += "Password must be at least " + passwordLength + " characters. \n";
                return strError;
            }
            bool bHasUpperCase = false;
            bool bHasLowerCase = false;
            bool bHasNumer = false;
            bool bHasNonalphanumeric = false;
            string strNonAlphBase = "~!@#$%^&*_-+=`|\\(){}[]:;'<>,.?/";
            char[] chars = password.ToCharArray();
            // A single pass sets all four flags. Char.IsUpper and Char.IsLower also accept letters
            // outside ASCII.
            for (int i = 0; i < chars.Length; i++)
            {
                char ch = chars[i];
                if (Char.IsDigit(ch)) bHasNumer = true;
                if (Char.IsLower(ch)) bHasLowerCase = true;
                if (Char.IsUpper(ch)) bHasUpperCase = true;
                // Symbols counted are the listed characters plus the double quote, which is tested
                // separately. Spaces and other punctuation do not count.
                if (strNonAlphBase.Contains(ch + "")) bHasNonalphanumeric = true;
                if (ch == '"') bHasNonalphanumeric = true;
            }

            if (bMustHaveUpperCase == true && bHasUpperCase == false)
            {
                strError += "Must have upper case character. \n";
                return strError;
            }

            if (bMustHaveLowerCase == true && bHasLowerCase == false)
            {
                strError += "Must have lower character. \n";
                return strError;
            }

            if (bMustHaveNumer == true && bHasNumer == false)
            {
                strError += "Must have base 10 digit. \n";
                return strError;
            }

            if (bMustHaveNonalphanumeric == true && bHasNonalphanumeric == false)
            {
                strError += "Must contain non-alphanumeric characters: ~!@#$%^&*_-+=`|\\(){}[]:;'<>,.?/ ";
                return strError;
            }
            return strError;
        }

        [WebInvoke(UriTemplate = "resetpassword", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result UserResetPassword(string Username, string NewPassword)
        {
            Result result = new Result();

            string token = GetTokenFromHeader();
            string systoken = GetSysTokenFromHeader();

            Guid TargetUserId = Guid.Empty;
            bool IsPwdToken = false;
            // Username is first tried as an email. If no user has that email, it is tried as a
            // change-password token issued by UserGetChangePasswordToken.
            DBUser targetUser = UserTable.GetUserByEmail(Username);

            if (targetUser == null)
            {
                Guid idFound = ClusterSettings.GetUserIdByPwdToken(Username);

                if (idFound != Guid.Empty)
                {
                    targetUser = UserTable.GetUserByUserId(idFound);
                    IsPwdToken = true;
                }

                if (targetUser == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.EMAIL_NONEXIST.ToString("f");
                    return result;
                }
                try
                {
                    // The domain policy is applied on this path, where the target was not found by
                    // email. A target found directly by email does not pass through this check.
                    string enforceStr = EnforcePassword(targetUser.DomainId.ToString(), NewPassword);
                    if (string.IsNullOrEmpty(enforceStr) == false)
                    {
                        result.Success = false;
                        result.Reason = enforceStr;

                        // When a token-based reset fails the policy, the token is registered for
                        // that user again through AddActivateToken, the same call that issued it.
                        if(IsPwdToken)
                            ClusterSettings.AddActivateToken(idFound, Username);

                        return result;
                    }
                }
                catch (Exception ex1)
                {

                }
                
            }

            // A valid system token may reset any user. Otherwise the caller must be an admin in
            // the target's domain, or one of the errors below is returned.
            if (!String.IsNullOrEmpty(systoken) && AccessTicket.CheckSystemToken(systoken))
            {
                TargetUserId = targetUser.UserGuid;
            }
            else
            {
                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);
                if (!gr.Success)
                {
                    result.Success = false;
                    result.Reason = gr.Reason;
                    return result;
                }
                DBUser user = UserTable.GetUserByUserId(gr.Guid);

                if (user == null)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.EMAIL_NONEXIST.ToString("f");
                    return result;
                }

                if (!user.IsAdmin)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.USER_NOT_ADMIN.ToString("f");
                    return result;
                }

                if (user.DomainId != targetUser.DomainId)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.CANNOT_RESET_OTHERS.ToString("f");
                    return result;
                }
                TargetUserId = targetUser.UserGuid;
            }

            try
            {
                // The new password is hashed with MD5 before ResetUserPwd. Unlike share passwords,
                // it is not trimmed first.
                string PasswordToSave = AccessTicket.HashPasswordForStoringInConfigFile(NewPassword, "md5");

                UserTable.ResetUserPwd(TargetUserId, PasswordToSave);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }

            return result;
        }

        [WebInvoke(UriTemplate = "getchangepasswordtoken", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result UserGetChangePasswordToken(string Username)
        {
            Result result = new Result();
            try
            {
                string systoken = GetSysTokenFromHeader();

                // Issuing a reset token requires the system token; an identity token alone is not
                // accepted.
                if (string.IsNullOrEmpty(systoken) || !AccessTicket.CheckSystemToken(systoken))
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.USER_NOT_ADMIN.ToString("f");
                    return result;
                }

                Guid TargetUserId = UserTable.GetUserIdFromEmail(Username);

                if (TargetUserId == Guid.Empty)
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.USER_NOT_FOUND.ToString("f");
                    return result;
                }

                // A new token is bound to the user id through AddActivateToken and returned in
                // Context. UserResetPassword accepts it in place of the email.
                string Token = Utils2.GenerateToken();

                ClusterSettings.AddActivateToken(TargetUserId, Token);
                result.Success = true;
                result.Context = Token;

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions fill Reason but leave Success at its default.
                result.Reason = ex.Message;
                return result;
            }
        }

        [WebInvoke(UriTemplate = "changepassword", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result UserChangePassword(string OldPassword, string NewPassword)
        {
            Result result = new Result();

            string token = GetTokenFromHeader();

            if (token == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f"); 
                return result;
            }

            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            string email = UserTable.GetUserEmailById(gr.Guid);

            // The old password is proven by a full login through WebLogin with the caller's own
            // email. Any login failure reason is returned as is.
            LoginResult lr = this.WebLogin(email, OldPassword);

            if (!lr.Success)
            {
                result.Success = false;
                result.Reason = lr.Reason;
                return result;
            }

            try
            {
                // Both old and new passwords are hashed the same way, and UpdateUserPwd receives
                // the old hash as well as the new one.
                string PasswordToSave = AccessTicket.HashPasswordForStoringInConfigFile(OldPassword, "md5");
                string NewPasswordToSave = AccessTicket.HashPasswordForStoringInConfigFile(NewPassword, "md5");

                UserTable.UpdateUserPwd(gr.Guid, PasswordToSave, NewPasswordToSave);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

            return result;
        }

        /// <summary>
        /// Rule shared by the email, name and received-share operations: a null target is refused,
        /// a caller may always manage themselves, and otherwise the caller must be an admin in the
        /// same domain as the target.
        /// </summary>
        private static bool CanManageUser(Guid CallerId, DBUser target)
        {
            if (target == null) return false;
            if (CallerId == target.UserGuid) return true;
            DBUser caller = UserTable.GetUserByUserId(CallerId);
            return caller != null && caller.IsAdmin && caller.DomainId == target.DomainId;
        }

        [WebInvoke(UriTemplate = "changeemail", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result UserChangeEmail(Guid UserId, string Email)
        {
            Result result = new Result();

            string token = GetTokenFromHeader();

            if (token == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f"); 
                return result;
            }

            GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

            if (!gr.Success)
            {
                result.Success = false;
                result.Reason = gr.Reason;
                return result;
            }

            DBUser user = null;
            try
            {
                user = UserTable.GetUserByUserId(UserId);

                if (user == null)
                {
                    result.Reason = "User Not Found";
                    return result;
                }

                if (!CanManageUser(gr.Guid, user))
                {
                    result.Reason = FAILED_REASON.CANNOT_RESET_OTHERS.ToString("f");
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }

            try
            {
                // An empty description is filled with the current, old lower-case email before the
                // update is written.
                if (String.IsNullOrEmpty(user.Description))
                {
                    user.Description = user.EmailLowerCase;
                }
                // The email is stored both as given and lower-cased. A null Email throws on
                // ToLower and is reported through the catch.
                UserTable.UpdateUser(UserId, Email, Email.ToLower(), user.Description);
                result.Success = true;

                // The cached DBUser is patched in place, so readers of DBUserCache such as
                // PeerAddShareACL's self-share check see the new email. Only EmailLowerCase is
                // refreshed there.
                DBUser user2 = DBUserCache.GetDBUser(UserId);

                if (user2 != null)
                {
                    user2.EmailLowerCase = Email.ToLower();
                }
                
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

            return result;
        }

        [WebInvoke(UriTemplate = "changename", BodyStyle = WebMessageBodyStyle.Wrapped, RequestFormat = WebMessageFormat.Xml, ResponseFormat = WebMessageFormat.Xml)]
        public Result UserChangeName(Guid UserId, string FirstName, string LastName)
        {
            Result result = new Result();

            string token = GetTokenFromHeader();

            if (token == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NO_TOKEN.ToString("f");
                return result;
            }           

            try
            {
                GuidResult gr = WebServiceLib.GetUserIdByIdentityToken(token);

                if (!gr.Success)
                {
                    result.Success = false;
                    result.Reason = gr.Reason;
                    return result;
                }

                // The target must exist and be manageable by the caller; otherwise
                // CANNOT_RESET_OTHERS is returned and no name changes.
                if (!CanManageUser(gr.Guid, UserTable.GetUserByUserId(UserId)))
                {
                    result.Success = false;
                    result.Reason = FAILED_REASON.CANNOT_RESET_OTHERS.ToString("f");
                    return result;
                }

                UserTable.UpdateUserName(UserId, FirstName, LastName);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

            return result;
        }        

    }
}
