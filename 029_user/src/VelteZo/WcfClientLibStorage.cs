/*
 * Gives callers one storage API over many storage services. Init resolves the store configuration,
 * following team-config descriptors to the host's home storage, then parses it, and the descriptor
 * endpoint decides which worker, if any, serves the directory, file, lock, timestamp and snapshot
 * calls. With a worker set, most file-system methods delegate to it; without one they send HTTP
 * GET, PUT or DELETE requests to UserEndPoint and deserialize a named result element from the XML
 * reply. Most other methods write a small XML body with XmlTextWriter into a MemoryStream and post
 * it through HttpPost to UserEndPoint plus a fixed suffix; a few post to the local namespace
 * server instead. Per-call values such as x_glad_altpath, x_glad_vercount, x_glad_newname and
 * x_glad_copyonly are plain instance fields written without locking, so calls running at the same
 * time on one instance overwrite each other's values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Http;

namespace VelteZo
{    
    /// <summary>
    /// Each instance is bound to one token and one resolved descriptor, and every constructor
    /// except the parameterless one ends in Init, which sets the endpoint and the worker. The
    /// parameterless constructor applies only the baseInit defaults, so m_Worker stays null and the
    /// calls that check for a store config or token report SERVICE_CONFIGURATION_NOT_FOUND until
    /// one of them is set.
    /// </summary>
    public class WcfClientLibStorage : WcfClientLibBase
    {
        /// <summary>
        /// Init calls this first, so running Init again on an instance resets the endpoint and both
        /// home-storage values before the new descriptor is applied.
        /// </summary>
        private void baseInit()
        {
            // This default endpoint stays in effect only when Init gets no config, a config that
            // fails to parse, a config whose resolution returns null, or a descriptor with an
            // empty Endpoint.
            UserEndPoint = "http://localhost:8080/gladstor/g.svc/";

            //All namespace always use full path operation style
            IsTallanorBasedHomeStorage = false;
            VelteZoRootFolder = null;
        }

        /// <summary>
        /// Stays null until Init matches the descriptor endpoint against one of the known service
        /// paths. While it is null, the file-system methods below send HTTP requests to
        /// UserEndPoint instead of delegating.
        /// </summary>
        user.VelteZoWorkerInterface m_Worker = null;
        /// <summary>
        /// Short label that Init sets next to the worker. It stays null when no path matches, and
        /// the git and file-server endpoints both set it to FILESVR.
        /// </summary>
        public string m_StorageId = null;

        /// <summary>
        /// Only read and written through the RawDelete property; nothing else in this class
        /// consults it.
        /// </summary>
        bool _RawDelete = false;
        /// <summary>
        /// The default comes from the static m_DefaultResolvePath, which the runtime fills from the
        /// ResolveCasePath app setting before any instance is built. Each instance can then
        /// override it through ResolveCasePath.
        /// </summary>
        bool _ResolveCasePath = m_DefaultResolvePath; //send back the real case case, provided the case the user give us ... example config/firewall/Rule vs Config/Firewall/RULE

        /// <summary>
        /// Runs base() and then the defaults only; no descriptor is parsed, so the instance has no
        /// worker, no token and the default endpoint.
        /// </summary>
        public WcfClientLibStorage()
            : base()
        {
            baseInit();
        }

        /// <summary>
        /// Copies only the token and the already resolved store config of the other client, then
        /// runs Init again with Guid.Empty. The load-balancer lookup is therefore skipped, and the
        /// new client uses the descriptor's own endpoint even if the old one had a load-balanced
        /// endpoint. No other header field of the old client is carried over.
        /// </summary>
        public WcfClientLibStorage(WcfClientLibStorage old)
        {
            Init(old.x_glad_token, old.x_glad_storeconfig, Guid.Empty);
        }
        /// <summary>
        /// Order matters. The config is resolved before it is stored, so x_glad_storeconfig holds
        /// the host descriptor for team configs, or null when resolution fails. The token is stored
        /// either way. Worker choice then tests the endpoint in the order written below, and the
        /// first match wins. An unmatched endpoint leaves m_Worker null, but UserEndPoint still
        /// takes the descriptor's endpoint, so HTTP fallbacks go there.
        /// </summary>
        public void Init(string token, string config, Guid DomainId)
        {            
            baseInit();

            // Returns the input unchanged for non-team or unparsable configs and a re-serialized
            // host descriptor for team configs. It returns null when the publisher or its storage
            // setting cannot be found, and in that case no worker is chosen.
            config = GetActualStorageDesciptorXML( config);

            x_glad_token = token;
            //We are not using xml extension so we need to pass everything through http headerx
            x_glad_storeconfig = config;

            // A null config, as from the token-only constructor, stops here: the token is set, the
            // endpoint keeps its default and no worker is chosen.
            if (config != null)
            {
                user.VelteZoDescriptor sd = null;

                // Parse errors are swallowed. A malformed config then behaves like one with no
                // endpoint (default endpoint, no worker), while x_glad_storeconfig still holds the
                // malformed text.
                try
                {
                    sd = new user.VelteZoDescriptor();
                    sd.fromXml(config);
                }
                catch (Exception)
                {
                    sd = null;
                }

                // Each test lower-cases the whole endpoint and looks for a path fragment anywhere
                // in it. For example, an endpoint containing "/GladStor/G.svc/" in any letter case
                // selects the first branch.
                if (sd != null && !string.IsNullOrEmpty(sd.Endpoint))
                {
                    //we need a factory here to avoid such composition of services
                    if(sd.Endpoint.ToLower().Contains("/gladstor/g.svc/"))
                    {                        
                        // m_AlwaysUseNewS3Plugin is true unless the AlwaysUseNewS3Plugin app
                        // setting is exactly "false" (any case). The older S3 worker was written for
                        // the version 1 AWS SDK, which is not available, so the V4 worker serves
                        // that case too.
                        if (m_AlwaysUseNewS3Plugin)
                            m_Worker = new user.S3V4StorageWorker(this);
                        else
                        {
                            //V3 call createwithxml createfolder and is not compatible with the 6.2 code
                            if (string.IsNullOrEmpty(sd.StorageRegion) && !user.GladS3KeyMgr.IsTallanorEnv()) //New worker does not seems to support the configuration
                                m_Worker = new user.S3V4StorageWorker(this);
                            else //StorageRegion unknown on Client
                                m_Worker = new user.S3V4StorageWorker(this);
                        }
                        // Every path through the setting and region test above creates
                        // S3V4StorageWorker, so for this endpoint only the endpoint itself decides
                        // the worker, and the label is S3 either way.
                        m_StorageId = "S3";
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladbackupview/b.svc/"))
                    {
                        m_StorageId = "BACKUPVIEW";
                        m_Worker = new user.BackupViewWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladfilesvr/f.svc/"))
                    {
                        m_StorageId = "FILESVR";
                        m_Worker = new user.FileSysWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladgit/g.svc/"))
                    {
                        // The git endpoint reuses the FILESVR label of the file-server branch but
                        // gets GITWorker, so m_StorageId alone cannot tell the two apart.
                        m_StorageId = "FILESVR";
                        m_Worker = new user.GITWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/wasabi/w.svc/"))
                    {
                        m_StorageId = "Wasabi";
                        m_Worker = new user.WasabiWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/glads3clone/g.svc/"))
                    {
                        //s3 clone 

                        if (!string.IsNullOrEmpty(sd.AccessPoint) && sd.AccessPoint.ToLower().Contains("s3.wasabisys.com"))
                        { //wasabi
                            //This way we don't break things with the WSTD2 client
                            m_StorageId = "Wasabi";
                            // An S3-clone descriptor whose AccessPoint, lower-cased, contains the
                            // host literal tested above gets the same label and worker as the
                            // /wasabi/w.svc/ endpoint branch.
                            m_Worker = new user.WasabiWorker(this);
                        }
                        else 
                        {
                            m_StorageId = "S3Clone";

                            // Only a VendorData equal to the literal compared here, ignoring case,
                            // selects S3CloneWorker. An empty VendorData or any other value
                            // selects S3V4StorageWorker.
                            if (string.IsNullOrEmpty(sd.VendorData) || string.Compare(sd.VendorData, "1.3.4", true) != 0) //New native api
                                m_Worker = new user.S3V4StorageWorker(this);
                            else
                                m_Worker = new user.S3CloneWorker(this);
                        }                        
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladhp/g.svc/"))
                    {
                        m_StorageId = "OPENSTACK";
                        m_Worker = new user.OpenStackWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladopens/g.svc/"))
                    {
                        m_StorageId = "RACKSPACE";
                        m_Worker = new user.RackSpaceWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladatmos2/g.svc/"))
                    {
                        m_StorageId = "ATMOS2";
                        m_Worker = new user.AtmosWorker(this);
                    }
                    
                    else if (sd.Endpoint.ToLower().Contains("/gladskydrive/g.svc/"))
                    {
                        m_StorageId = "SKYDrive";
                        m_Worker = new user.OneDriveWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladsharepoint/g.svc/"))
                    {
                        m_StorageId = "SharepointOnline";
                        m_Worker = new user.SharePointOnlineWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladonedrive/g.svc/"))
                    {
                        m_StorageId = "OneDriveBiz";
                        // The gladskydrive and gladonedrive endpoints share OneDriveWorker and
                        // differ only in the m_StorageId label.
                        m_Worker = new user.OneDriveWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/gladazure/g.svc/"))
                    {
                        m_StorageId = "Windows Azure";
                        m_Worker = new user.AzureStorageWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/googdrive/g.svc/"))
                    {
                        m_StorageId = "Google Drive";
                        m_Worker = new user.GoogleDriveStorageWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/sharepoint/g.svc/"))
                    {
                        m_StorageId = "SharePoint";
                        m_Worker = new user.SharePointWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/googlestor/g.svc/"))
                    {
                        m_StorageId = "GoogleStor";
                        m_Worker = new user.GoogleStorWorker(this);
                    }
                    else if (sd.Endpoint.ToLower().Contains("/dorritix/g.svc/"))
                    {
                        m_StorageId = "Web Dav";
                        m_Worker = new user.WebDavWorker(this);
                    }

                    // Assigned even when no worker branch matched, and before the load-balance
                    // check so that check can overwrite it.
                    UserEndPoint = sd.Endpoint;

                    //Check if it LB aware and find the correct LB end point
                    if (DomainId != Guid.Empty)
                    {
                        // Only a descriptor whose Guid text equals this fixed value, ignoring
                        // case, is routed through the load balancer, and only when the caller
                        // passed a non-empty DomainId.
                        if (string.Compare(sd.Guid, "5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5", true) == 0)
                        {
                            // The load balancer gets the domain id and a null second argument. Its
                            // local storage endpoint replaces the descriptor's endpoint, while the
                            // worker chosen above is kept.
                            user.LoadbalanceInfo lbi = user.LoadBalancer.LoadBalance(DomainId, null);
                            UserEndPoint = lbi.m_LocalStorageEndPoint;
                        }
                    }
                    
                    // Unlike the worker tests, this check does not lower-case the endpoint. An
                    // endpoint spelled with capitals still gets a worker from the first branch but
                    // skips this home-storage detection, so IsTallanorBasedHomeStorage stays false
                    // from baseInit.
                    if (sd.Endpoint.Contains("/gladstor/"))
                    {
                        user.VelteZoDescriptor desc = new user.VelteZoDescriptor();
                        // Parses the stored config again instead of reusing sd; both come from the
                        // same resolved text.
                        desc.fromXml(x_glad_storeconfig);

                        // An AccessKeyId of exactly "*" marks home storage and makes the
                        // descriptor's Folder the root folder. Any other key, including null, is
                        // treated as external, and VelteZoRootFolder stays null as baseInit left
                        // it.
                        if (desc.AccessKeyId == "*")//This is a Tallanor based home storage
                        {
                            IsTallanorBasedHomeStorage = true;
                            VelteZoRootFolder = desc.Folder;
                        }
                        else //External S3
                        {
                            IsTallanorBasedHomeStorage = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Token-only clients pass a null config, so Init sets the token and the default endpoint
        /// and chooses no worker.
        /// </summary>
        public WcfClientLibStorage(string token)
            : this(token, null)
        {
        }
        /// <summary>
        /// Same as the three-argument constructor with Guid.Empty, which skips the load-balancer
        /// lookup.
        /// </summary>
        public WcfClientLibStorage(string token, string config)
            : base()
        {
            Init(token, config, Guid.Empty);     
        }
        /// <summary>
        /// A non-empty DomainId lets Init replace the endpoint through the load balancer for
        /// descriptors that carry the matching Guid.
        /// </summary>
        public WcfClientLibStorage(string token, string config, Guid DomainId)
            : base()
        {
            Init(token, config, DomainId);                
        }
        /// <summary>
        /// Returns false only when the setting is present and equals "false", ignoring case. A
        /// missing, empty or other value, for example "no" or "0", returns true.
        /// </summary>
        public static bool GetS3Setting()
        {
            string TrivialS3Needed = System.Configuration.ConfigurationManager.AppSettings["AlwaysUseNewS3Plugin"];            
            if (string.IsNullOrEmpty(TrivialS3Needed) || string.Compare(TrivialS3Needed, "false", true) != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same rule as GetS3Setting, applied to ResolveCasePath: "FALSE" gives false, while a
        /// missing key or "off" gives true.
        /// </summary>
        public static bool GetResolvePath()
        {
            string TrivialS3Needed = System.Configuration.ConfigurationManager.AppSettings["ResolveCasePath"];
            if (string.IsNullOrEmpty(TrivialS3Needed) || string.Compare(TrivialS3Needed, "false", true) != 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Follows team-config descriptors to the publisher's storage. Each step looks up the
        /// publisher's user id, reads that user's storage setting and nests the team folder under
        /// the host folder, and the loop repeats while the result is itself a team config. For
        /// example, a team descriptor with Folder "Projects" whose host has Folder "Home" comes
        /// back as the host descriptor with Folder "Home/Projects". A further hop to a host with
        /// Folder "Root" gives "Root/Home/Projects".
        /// </summary>
        public static string GetActualStorageDesciptorXML(string config)
        {
            user.VelteZoDescriptor desc = null;
            // Empty input is returned as it is, so null stays null and "" stays "".
            if (string.IsNullOrEmpty(config))
                return config;

            try
            {
                desc = new user.VelteZoDescriptor();
                desc.fromXml(config);

                // Non-team descriptors, and configs that fail to parse, return the caller's
                // original string, not a re-serialized copy, so their text is untouched.
                if (desc.ServiceType != (int)user.ServiceClass.TallanorCloudTeamConfig)
                    return config;
            }
            catch (Exception)
            {
                return config;
            }

            while (desc != null && desc.ServiceType == (int)user.ServiceClass.TallanorCloudTeamConfig)
            {
                string UserString = desc.Publisher_UserGuid;
                // An empty or unparsable Publisher_UserGuid ends the walk. The current descriptor,
                // still a team config, is then serialized and returned instead of null.
                if (IsGoodGuid(UserString) == false){
                    break;
                }                    

                user.VelteZoDescriptor hostdesc = null;

                try
                {
                    string HostHomeStorageConfig = null;

                    // An unknown user, signalled by Guid.Empty, returns null at once, which leaves
                    // Init with no store config and no worker.
                    Guid UserId = user.FenlaLix.GetUserConfigId(UserString);
                    if (UserId == Guid.Empty)
                        return null;

                    // The team descriptor can name which of the host's storage services to read.
                    // Without a name, the home storage service string is used.
                    string StorageServiceString = desc.StorageName;
                    if (string.IsNullOrEmpty(StorageServiceString))
                        StorageServiceString = user.Common.HomeStorageServiceString;

                    HostHomeStorageConfig = user.ClusterSettings.GetSingleUserSetting(UserId, StorageServiceString, "service_storage");

                    if (!string.IsNullOrEmpty(HostHomeStorageConfig))
                    {
                        hostdesc = new user.VelteZoDescriptor();
                        hostdesc.fromXml(HostHomeStorageConfig);
                    }
                }
                catch (Exception)
                {
                    // Any failure while looking up or parsing the host setting becomes a null host
                    // descriptor, and so does an empty setting. The check below turns either case
                    // into a null result.
                    hostdesc = null;
                }

                if (hostdesc == null)
                    return null;

                //Combain the two

                if (!string.IsNullOrEmpty(hostdesc.Folder))
                {
                    // Joined with one slash and no trimming. A host folder "Home" with a null or
                    // empty team folder therefore gives "Home/", and a host folder ending in "/"
                    // gives a double slash.
                    hostdesc.Folder = hostdesc.Folder + "/" + desc.Folder;
                }
                else
                {
                    hostdesc.Folder = desc.Folder;
                }

                // The host descriptor becomes the current one, so its endpoint and credentials are
                // what Init will use. The loop test then decides whether another hop is needed.
                desc = hostdesc;
            }

            // Every path that reaches here re-serializes, so even a chain of one hop returns toXml
            // output, not text read from settings.
            config = desc.toXml();

            return config;
            
        }

        /// <summary>
        /// Set by Init from the descriptor's AccessKeyId for /gladstor/ endpoints; baseInit resets
        /// it to false on every Init.
        /// </summary>
        public bool IsTallanorBasedHomeStorage { get; set; }

        /// <summary>
        /// Folder of a home-storage descriptor; null for every other descriptor.
        /// </summary>
        public string VelteZoRootFolder { get; set; }

        /// <summary>
        /// The worker Init chose, or null; the methods below test it to decide between delegating
        /// and sending HTTP.
        /// </summary>
        public user.VelteZoWorkerInterface Worker
        {
            get { return m_Worker; }
        }      

        public bool IsShortCircuitUrl
        {
            get 
            {
                // True only when UserEndPoint equals this literal exactly, letter case included.
                return ("ShortCircuitUrlToNamespace" == this.UserEndPoint);
            }
        }

        /// <summary>
        /// Accepts any text the Guid constructor parses, such as the 32-digit form, the hyphenated
        /// form or either one wrapped in braces. Null, empty or malformed text returns false, the
        /// last case through the caught parse exception.
        /// </summary>
        static bool IsGoodGuid(string GuidString)
        {
            if (string.IsNullOrEmpty(GuidString))
                return false;

            Guid Test = Guid.Empty;

            try 
            {
                Test = new Guid(GuidString);
            }
            catch (Exception) {
                return false;
            }

            return true;
        }        

        /// <summary>
        /// Builds a second client for the home configuration. The home descriptor is re-serialized
        /// with InplaceVersioned forced to "false" and passed to the two-argument constructor, so
        /// Init resolves it and picks its own worker; most header fields are then copied across.
        /// Fields not copied, such as x_glad_vercount, x_glad_newname and RawDelete, keep the new
        /// client's own values.
        /// </summary>
        public WcfClientLibStorage GetHomeClient()
        {
            user.VelteZoDescriptor desc = new user.VelteZoDescriptor();
            desc.fromXml(this.x_glad_homeconfig);
            desc.InplaceVersioned = "false";

            string homeconfig = desc.toXml();

            WcfClientLibStorage client = new WcfClientLibStorage(x_glad_token, homeconfig);
            // Set after construction, because the constructor only takes the token and the store
            // config.
            client.x_glad_homeconfig = homeconfig;
            client.x_glad_vendor = x_glad_vendor;
            client.x_glad_incomingdns = x_glad_incomingdns;
            client.x_glad_pvendor = x_glad_pvendor;
            client.x_glad_uploadcap = x_glad_uploadcap;
            client.x_glad_etag = x_glad_etag;
            client.x_glad_size = x_glad_size;
            client.IncomingContentType = IncomingContentType;
            client.x_glad_uploadpara = x_glad_uploadpara;
            client.x_glad_requestip = x_glad_requestip;
            client.x_glad_useragent = x_glad_useragent;
            client.x_glad_sid = x_glad_sid;
            client.x_glad_ltoken = x_glad_ltoken;
            client.x_glad_domainid = x_glad_domainid;
            client.x_glad_dirfilter = x_glad_dirfilter; //directory filter
            client.x_glad_userid = x_glad_userid;
            client.x_glad_showdeleted = x_glad_showdeleted;
            client.x_glad_purge = x_glad_purge;
            client.x_glad_srctime = x_glad_srctime;
            // Forcing false and clearing the alternate path means the home client starts without
            // the in-place versioning flag or the path of the last call on this client.
            client.x_glad_inplacever = false; //Push this out
            client.x_glad_altpath = null;
            return client;
        }

        /// <summary>
        /// Raw delete will delete old versions, current etc...
        /// </summary>
        public bool RawDelete
        {
            get
            {
                return _RawDelete;
            }
            set
            {
                _RawDelete = value;
            }
        }


        /// <summary>
        /// Per-instance switch seeded from the app setting at type load; changing it affects only
        /// this client.
        /// </summary>
        public bool ResolveCasePath
        {
            get
            {
                return _ResolveCasePath;
            }
            set
            {
                _ResolveCasePath = value;
            }
        }

        public user.DirResult Echo(string token, string path, string marker, int maxKeys)
        {
            // Sends a GET to the echo path with a custom header and a 120000 ms timeout, which is
            // two minutes.
            string url = UserEndPoint + @"echo/mynews";
            System.Net.HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
            req.Headers["echo"] = "old news in header";
            req.Timeout = 120000;

            var response = (HttpWebResponse)req.GetResponse();
            var stream = response.GetResponseStream();
            var streamReader = new StreamReader(stream);
            string result = streamReader.ReadToEnd();

            return null;
        }        

        #region storage old api

        //
        // Storage
        //
        //Fast Cache
        //Create/Remove/Enum/Upload/Download/Rename/MoveFile/MoveFolder

        public user.Result Storage_CommitGITUpload(string Path)
        {
            // Creates a new GITWorker bound to this client on every call, whatever worker Init
            // picked, so the commit always goes through the git worker.
            user.GITWorker worker = new user.GITWorker(this);
            return worker.FinalizeFileUpload(Path);
        }

        public user.Result Storage_AddVersionedFolder(string Name)
        {
            // Builds a descriptor by string concatenation and registers it under Name with the
            // namespace service. Only Name is escaped, so "R&D" is written as "R&amp;D". The
            // constant elements and the load-balancer endpoint are inserted as they are.
            StringBuilder xmlBuilder = new StringBuilder();
            if (string.IsNullOrEmpty(Name))
            {
                user.Result Failed = new user.Result();
                // A null or empty name fails before any request is sent. Only Reason is set, so
                // Success keeps whatever default Result gives it.
                Failed.Reason = "Name is empty";
                return Failed;
            }

            xmlBuilder.Append("<StorageDescriptor>");
            xmlBuilder.Append("<Name>");
            xmlBuilder.Append(System.Security.SecurityElement.Escape(Name));
            xmlBuilder.Append("</Name>");
            xmlBuilder.Append("<Guid>{5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5}</Guid>"); //Change it to gateway's guid
            
            xmlBuilder.Append("<Endpoint>");
            // The endpoint comes from the default load-balancer node at call time, not from this
            // client's UserEndPoint.
            xmlBuilder.Append(user.LoadBalancer.GetDefaultLBNode().m_LocalStorageEndPoint);
            xmlBuilder.Append("</Endpoint>");

            xmlBuilder.Append("<HostId>");
            xmlBuilder.Append("{8C1737B4-0778-4594-91CD-C6DD0511C6E5}");
            xmlBuilder.Append("</HostId>");

            xmlBuilder.Append("<LocalMode>"); //Deprecated
            xmlBuilder.Append("Versioned");
            xmlBuilder.Append("</LocalMode>");

            xmlBuilder.Append("<VendorData>");
            xmlBuilder.Append("{8C1737B4-0778-4594-91CD-C6DD0511C6E5}:Versioned:Web:web:\\TeamFolder");
            xmlBuilder.Append("</VendorData>");
            
            xmlBuilder.Append("<Loc>");
            xmlBuilder.Append("Web:TeamFolder");
            xmlBuilder.Append("</Loc>");

            xmlBuilder.Append("</StorageDescriptor>");


            //Add with a Versioned Folder type - to be supported
            return User_AddStorageNameSpace(Name, xmlBuilder.ToString());

        }

        /// <summary>
        /// Posts to this node's namespace service, not to UserEndPoint. A null Name or Value is
        /// omitted from the request instead of being sent as an empty element.
        /// </summary>
        public user.Result User_AddStorageNameSpace(string Name, string Value)
        {
            // Unlike most posts here, a reply that is not a Result does not come back as null. It
            // is wrapped in a failed Result whose Reason holds the returned object if that object
            // is a string, and null otherwise.
            string endpoint = user.LoadBalancer.LocalNamespaceServer + "xmladdstorage";
            using (MemoryStream ms = new MemoryStream())
            {
                // The parameterless UTF8Encoding writes no byte-order mark, so the text read back
                // below starts with the XML declaration. XmlTextWriter escapes element values, so
                // "a<b" is written as "a&lt;b".
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("XMLAddStorage", defaultns);
                if (Name != null)
                {
                    writer.WriteElementString("Name", Name);
                }
                if (Value != null)
                {
                    writer.WriteElementString("Value", Value);
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                // Flush must come before the seek and read; otherwise bytes still buffered in the
                // writer would be missing from postdata.
                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();

                    user.Result result = new user.Result();
                    // The last argument names the reply element HttpPost deserializes into the
                    // given type, here XMLAddStorageResult.
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), "XMLAddStorageResult");
                    writer.Close();

                    user.Result r = obj as user.Result;
                    if (r == null)
                    {
                        result.Success = false;
                        result.Reason = obj as string;
                        return result;
                    }

                    return r;                    
                }
            }
        }

        public user.GuidResult CreateTeamFolderForTenant(Guid TenantId, string TeamFolderName, bool DisableShare, bool DisableCache, bool EnableCifs)
        {
            user.GuidResult bar = new user.GuidResult();
            // Posts TenantId and TeamFolderName to this path. The reply element is the root name
            // plus "Result", giving CreateTeamFolderForTenantResult.
            string endpoint = UserEndPoint + "jsoncreateteamfolderfortenant";
            string rootname = "CreateTeamFolderForTenant";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                // Guid.ToString writes the hyphenated 32-digit form without braces.
                writer.WriteElementString("TenantId", TenantId.ToString());
                writer.WriteElementString("TeamFolderName", TeamFolderName);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, bar.GetType(), rootname + "Result");
                    // If HttpPost returns anything that is not a GuidResult, the as cast yields
                    // null and null is returned; the empty instance created first is discarded.
                    // The same rule applies to every post below that assigns through "as".
                    bar = obj as user.GuidResult;
                }
                writer.Close();
            }
            return bar;
        }

        public user.ACLResult GetTeamFolderAclsForTenant(Guid TenantId, string TeamFolderName)
        {
            user.ACLResult bar = new user.ACLResult();
            // Same request shape as CreateTeamFolderForTenant, with a different path and reply
            // type. A null return means HttpPost gave back something other than an ACLResult.
            string endpoint = UserEndPoint + "jsongetteamfolderaclsfortenant";
            string rootname = "GetTeamFolderAclsForTenant";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                writer.WriteElementString("TenantId", TenantId.ToString());
                writer.WriteElementString("TeamFolderName", TeamFolderName);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, bar.GetType(), rootname + "Result");
                    bar = obj as user.ACLResult;
                }
                writer.Close();
            }
            return bar;
        }

        /// <summary>
        /// No request is sent. The descriptor is built locally from the signup info with service
        /// type TallanorCloudStor and this client's endpoint, and returned as XML in Context with
        /// Success true.
        /// </summary>
        public user.Result Storage_SignupService(string DomainUser, SignupInfo si, string WcfEndPoint)
        {            
            user.Result result = new user.Result();            

            user.VelteZoDescriptor sd = null;

            sd = new user.VelteZoDescriptor();
            sd.AccessKeyId = si.AccessKeyId;
            sd.SecretKey = si.SecretKey;
            sd.Bucket = si.Bucket;
            sd.Folder = si.Folder;
            sd.AccessPoint = si.AuthUrl;
            sd.UserName = si.UserName;
            sd.StorageRegion = si.StorageRegion;

            sd.ServiceType = (int)user.ServiceClass.TallanorCloudStor; 

            // The descriptor takes this client's current UserEndPoint, which may be the
            // load-balanced endpoint chosen in Init.
            sd.Endpoint = UserEndPoint;
            sd.Guid = si.ServiceGuid.ToString();

            sd.InplaceVersioned = si.InplaceVersioned;
            sd.VendorData = si.VendorData;

            // Only the local descriptor is produced; the caller must store Context itself for it
            // to take effect anywhere.
            string desc = sd.toXml();

            result.Context = desc;
            result.Success = true;

            return result;
        }

        public user.Result Storage_SignupServiceEx(string DomainUser, SignupInfo si, string WcfEndPoint)
        {
            user.Result result = new user.Result();

            // Unlike Storage_SignupService, this variant does post to the server.
            string endpoint = UserEndPoint + "signupservice";
            string rootname = "SignupService";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                // DomainUser and WcfEndPoint are written only when non-empty, so an empty string
                // is left out, not sent as an empty element.
                if (!string.IsNullOrEmpty(DomainUser))
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }

                // The SignupInfo is serialized by its own toXml and embedded as the text of
                // Descriptor. Its markup is therefore escaped by the writer, with "<" becoming
                // "&lt;", and the server receives it as a string value.
                writer.WriteElementString("Descriptor", si.toXml());

                if (!string.IsNullOrEmpty(WcfEndPoint))
                {
                    writer.WriteElementString("WcfEndPoint", WcfEndPoint);
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();                    
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_CancelService(string Token, string DomainUser, string License)
        {
            user.Result result = new user.Result();

            string endpoint = UserEndPoint + "cancelservice";
            string rootname = "CancelService";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                // Token is always written. A null token produces an empty Token element, because
                // WriteElementString with a null value still writes the element.
                writer.WriteElementString("Token", Token);

                if (!string.IsNullOrEmpty(DomainUser))
                {
                    writer.WriteElementString("DomainUser", DomainUser);
                }
                writer.WriteElementString("License", "Dummy");

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_EmailChanged(Guid UserId, string NewEmail)
        {
            user.Result result = new user.Result();

            // UserId goes out in hyphenated Guid form. A null NewEmail produces an empty element
            // instead of being omitted.
            string endpoint = UserEndPoint + "useremailchanged";
            string rootname = "UserEmailChanged";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId.ToString());
                writer.WriteElementString("NewEmail", NewEmail);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.TallanorGroupResult Storage_GetGroupById(string GroupId)
        {
            user.TallanorGroupResult result = new user.TallanorGroupResult();

            string endpoint = UserEndPoint + "getgroupbyid";
            // The path is getgroupbyid while the root is GetTallanorGroupById, so the reply
            // element deserialized is GetTallanorGroupByIdResult.
            string rootname = "GetTallanorGroupById";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("GroupId", GroupId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.TallanorGroupResult;
                }
                writer.Close();
            }
            return result;
        }

        public long Storage_GetChangeNumber(Guid Id)
        {
            // Returns the number parsed from the reply's Context. It returns 0 when the reply is
            // null or unsuccessful, when Context is null, or when long.Parse rejects the text. For
            // example, "1532" gives 1532, while "n/a" (FormatException) and a 25-digit number
            // (OverflowException) both give 0. A real 0 cannot be told apart from a failure.
            user.Result result = new user.Result();

            string endpoint = UserEndPoint + "getchangenumber";
            string rootname = "GetChangeNumber";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Id", Id.ToString());
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }

            try
            {
                if ((result != null) && result.Success)
                {
                    return long.Parse(result.Context);
                }
            }
            catch (Exception)
            { }

            return 0;
        }

        public long Storage_SetChangeNumber(Guid Id)
        {
            // Posts to setchangenumber and reads the returned number exactly as
            // Storage_GetChangeNumber does, with 0 for any failed, null or unparsable reply.
            user.Result result = new user.Result();

            string endpoint = UserEndPoint + "setchangenumber";
            string rootname = "SetChangeNumber";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Id", Id.ToString());
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }

            try
            {
                if ((result != null) && result.Success)
                {
                    return long.Parse(result.Context);
                }
            }
            catch (Exception)
            { }



            return 0;
        }
        
        public user.ChangeNotificationResult Storage_LoadRecentChangeNumber(string LastTime)
        {
            // LastTime is sent as the given text; no parsing or date formatting happens here.
            user.ChangeNotificationResult result = new user.ChangeNotificationResult();

            string endpoint = UserEndPoint + "getrecentchangenumber";
            string rootname = "GetRecentChangeNumber";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("LastTime", LastTime);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.ChangeNotificationResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_InvalidateUserCache(Guid UserId)
        {
            user.Result result = new user.Result();

            // The root InvalidateUserObjectCachebyUserId also fixes the reply element name,
            // InvalidateUserObjectCachebyUserIdResult.
            string endpoint = UserEndPoint + "invalidatecacheex";
            string rootname = "InvalidateUserObjectCachebyUserId";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId.ToString());
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }                

        public void Storage_InvalidateCache() //old - going to be phased out
        {
            // Sends a bare GET with this client's headers and discards the reply.
            string url = UserEndPoint + "invalidatecache";
            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "GET";
                AddHeaders(req);

                using (System.Net.WebResponse resp = req.GetResponse())
                {                    
                    resp.Close();
                }
            }
            catch (Exception)
            {


            }
        }

        public user.Result Storage_LoadChangeLog(string LogName)
        {
            user.Result result = new user.Result();

            // Posts only the log name; a null return means the reply was not a Result.
            string endpoint = UserEndPoint + "loadchangelog";
            string rootname = "LoadChangeLog";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("LogName", LogName);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.TallanorChangesResult Storage_GetFolderChanges(string Path, int count)
        {
            user.TallanorChangesResult gcr = new user.TallanorChangesResult();
            string endpoint = UserEndPoint + "getfolderchanges";
            string rootname = "GetFolderChanges";
            // count is not in the XML body. It is stored as text in x_glad_vercount (25 becomes
            // "25") and the field keeps that value for later calls on this client.
            x_glad_vercount = count.ToString();
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, gcr.GetType(), rootname + "Result");
                    gcr = obj as user.TallanorChangesResult;
                }
                writer.Close();
            }
            return gcr;
        }

        public user.FileResolveResult Storage_ResolveFile(string Path)
        {
            user.FileResolveResult fres = new user.FileResolveResult();

            // Posts only the path; a null return means the reply could not be taken as a
            // FileResolveResult.
            string endpoint = UserEndPoint + "resolvefile";
            string rootname = "ResolveFile";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, fres.GetType(), rootname + "Result");
                    fres = obj as user.FileResolveResult;
                }
                writer.Close();
            }
            return fres;
        }
        
        public user.TallanorChangesResult Storage_GetFileChanges(string Path, int count)
        {
            user.TallanorChangesResult gcr = new user.TallanorChangesResult();
            string endpoint = UserEndPoint + "getfilechanges";
            string rootname = "GetFileChanges";
            // Same handling of count as Storage_GetFolderChanges: it is stored in x_glad_vercount
            // rather than written into the request.
            x_glad_vercount = count.ToString();
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, gcr.GetType(), rootname + "Result");
                    gcr = obj as user.TallanorChangesResult;
                }
                writer.Close();
            }
            return gcr;
        }        

        public user.Result Storage_LoadMetaData(string Path)
        {
            user.Result result = new user.Result();

            // The path is loadmeta while the root and reply names use LoadMetaFile, so the two
            // names must stay paired with the server.
            string endpoint = UserEndPoint + "loadmeta";
            string rootname = "LoadMetaFile";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_CanShare(string Path)
        {
            user.Result result = new user.Result();

            // Posts only the path; a null return means the reply was not a Result.
            string endpoint = UserEndPoint + "canshare";
            string rootname = "CanShare";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_GetTicket(string TicketInfo)
        {
            user.Result result = new user.Result();

            // The argument is sent in an element named Uri, and the path is getrawticket.
            string endpoint = UserEndPoint + "getrawticket";
            string rootname = "GetRawTicket";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Uri", TicketInfo);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_GetTicketInfo(string Ticket)
        {
            user.Result result = new user.Result();

            // The path is getticket while the root is GetTicketInfo; compare Storage_GetTicket,
            // which uses getrawticket.
            string endpoint = UserEndPoint + "getticket";
            string rootname = "GetTicketInfo";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Ticket", Ticket);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }
        
        public user.Result Storage_LockFile(string Path, string FullName, string Email, string UserId)
        {
            user.Result result = new user.Result();

            // This overload always posts the holder's full name, email and user id to lockfile.
            // The one-argument Storage_LockFile further down goes through the worker's
            // VelteZoWorkerInterface4 instead and never posts.
            string endpoint = UserEndPoint + "lockfile";
            string rootname = "LockFile";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteElementString("FullName", FullName);
                writer.WriteElementString("Email", Email);
                writer.WriteElementString("UserId", UserId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_WhoHasLockFile(string Path)
        {
            user.Result result = new user.Result();

            // Posts only the path; the lock holder, if any, comes back in the Result.
            string endpoint = UserEndPoint + "whohaslock";
            string rootname = "WhoHasLockFile";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_UnLockFile(string Path, string UserId)
        {
            user.Result result = new user.Result();

            // Sends the path and the user id; nulls become empty elements.
            string endpoint = UserEndPoint + "unlockfile";
            string rootname = "UnLockFile";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteElementString("UserId", UserId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        

        public user.Result Storage_SubscribeToFolderChange(string Path)
        {
            user.Result result = new user.Result();

            // Posts only the path; a null return means the reply was not a Result.
            string endpoint = UserEndPoint + "subscribetofolderchange";
            string rootname = "SubscribeToFolderChange";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_UnSubscribeToFolderChange(string Path)
        {
            user.Result result = new user.Result();

            // Mirror of Storage_SubscribeToFolderChange with a different path and root.
            string endpoint = UserEndPoint + "unsubscribetofolderchange";
            string rootname = "UnSubscribeToFolderChange";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.TallanorFolderInfo Storage_GetFolderInfo(string Path)
        {
            user.TallanorFolderInfo result = new user.TallanorFolderInfo();

            // The reply is deserialized straight into TallanorFolderInfo, not into a Result.
            string endpoint = UserEndPoint + "getfolderinfo";
            string rootname = "GetFolderInfo";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.TallanorFolderInfo;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_GetFolderSubscribeInfo(string Path)
        {
            user.Result result = new user.Result();

            // Posts only the path; a null return means the reply was not a Result.
            string endpoint = UserEndPoint + "getfoldersubscribeinfo";
            string rootname = "GetFolderSubscribeInfo";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        // Folder and Files ACL control

        public user.FolderACL Storage_GetFolderAcl(string Path)
        {
            // Returns the FolderACL the server sends, or null when the reply has another type.
            // Storage_GetFolderPermission below returns every entry as parsed text instead.
            user.FolderACL result = new user.FolderACL();

            string endpoint = UserEndPoint + "getfolderacl";
            string rootname = "GetFolderAcl";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.FolderACL;
                }
                writer.Close();
            }
            return result;
        }

        public user.ShareForSysResult GetPublishedFolders(string UserId)
        {
            user.ShareForSysResult result = new user.ShareForSysResult();

            // Posts the user id; a null return means the reply was not a ShareForSysResult.
            string endpoint = UserEndPoint + "getpublishedfolders";

            string rootname = "GetPublishedFolders";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.ShareForSysResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_GetFolderPermission(string Path, out List<user.FolderACL> acls)
        {
            user.Result result = new user.Result();

            string endpoint = UserEndPoint + "getfolderpermission";
            string rootname = "GetFolderPermission";

            // Set to null up front so that every return leaves it defined. It only becomes a list
            // when the reply succeeds with a non-null Context.
            acls = null;

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }

            if (result != null && result.Success && result.Context != null)
            {
                //lets parse the output
                acls = new List<user.FolderACL>();

                // Context holds entries separated by ";" with fields separated by ",". For
                // example, "u1,true,true,false,false,true,false,sub_folder,/Team" gives UserId u1,
                // CanList and CanRead true, CanWrite and CanDelete false, CanShare true, DenyAcl
                // false, InheritClass Inherited_true and InheritedFrom "/Team".
                string[] AclArray = result.Context.Split(new char[] { ';' });
                for (int i = 0; i < AclArray.Length; i++)
                {
                    string[] ParameterArray = AclArray[i].Split(new char[] { ',' });
                    // Entries with fewer than five fields are skipped, which also drops the empty
                    // entry left by a trailing semicolon.
                    if (ParameterArray.Length < 5)
                        continue;

                    user.FolderACL acl = new user.FolderACL();

                    acl.UserId = ParameterArray[0];
                    // A flag is true only for the text "true" in any letter case; "1", "yes" or an
                    // empty field read as false.
                    acl.CanList = (String.Compare(ParameterArray[1], "true", true) == 0);
                    acl.CanRead = (String.Compare(ParameterArray[2], "true", true) == 0);
                    acl.CanWrite = (String.Compare(ParameterArray[3], "true", true) == 0);
                    acl.CanDelete = (String.Compare(ParameterArray[4], "true", true) == 0);

                    // Fields six to nine are optional, so a five-field entry leaves CanShare,
                    // DenyAcl, InheritClass and InheritedFrom at the FolderACL defaults.
                    if (ParameterArray.Length >= 6)
                        acl.CanShare = (String.Compare(ParameterArray[5], "true", true) == 0);

                    if (ParameterArray.Length >= 7)
                        acl.DenyAcl = (String.Compare(ParameterArray[6], "true", true) == 0);

                    if (ParameterArray.Length >= 8)
                    {
                        // The inheritance token is compared case-sensitively. "Sub_Folder", an
                        // empty field or any unknown token maps to Removed.
                        if (ParameterArray[7] == "this_folder")
                            acl.InheritClass = user.FolderAclInheriteClass.Inherited_false;
                        else if (ParameterArray[7] == "sub_folder")
                            acl.InheritClass = user.FolderAclInheriteClass.Inherited_true;
                        else if (ParameterArray[7] == "inherited")
                            acl.InheritClass = user.FolderAclInheriteClass.ParentNoInheriteNeeded;
                        else if (ParameterArray[7] == "this_and_subfolder") //new complicated one
                            acl.InheritClass = user.FolderAclInheriteClass.Folder_Old_Permission_Replace_Subfolder;
                        else
                            acl.InheritClass = user.FolderAclInheriteClass.Removed;
                    }

                    if (ParameterArray.Length >= 9)
                        acl.InheritedFrom = ParameterArray[8];

                    acls.Add(acl);
                }
            }            
            return result;
        }

        public user.TallanorRoleResult User_GetRole(string UserId)
        {
            user.TallanorRoleResult result = new user.TallanorRoleResult();

            // Posts the user id to getuserrole; the reply must be a TallanorRoleResult, or null is
            // returned.
            string endpoint = UserEndPoint + "getuserrole";
            string rootname = "GetUserRole";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.TallanorRoleResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.MetaResult User_GetGroups(string UserId)
        {
            user.MetaResult result = new user.MetaResult();

            // The path is getusergroup while the root is GetGroupsForUser; the reply element is
            // GetGroupsForUserResult.
            string endpoint = UserEndPoint + "getusergroup";
            string rootname = "GetGroupsForUser";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.MetaResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.GladDeviceListResult User_GetConnectedNodesForUser(string UserId)
        {
            user.GladDeviceListResult result = new user.GladDeviceListResult();

            // Posts the user id; a null return means the reply was not a GladDeviceListResult.
            string endpoint = UserEndPoint + "getuserconnectednodes";
            string rootname = "GetConnectedNodesForUser";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId);                
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.GladDeviceListResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.GladDeviceListResult User_GetServerAgents(string UserId)
        {
            user.GladDeviceListResult result = new user.GladDeviceListResult();

            // Same reply type as User_GetConnectedNodesForUser but a different path and root.
            string endpoint = UserEndPoint + "getclusterserveragents";
            string rootname = "GetClusterServerAgents";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("UserId", UserId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.GladDeviceListResult;
                }
                writer.Close();
            }
            return result;
        }        

        public user.Result User_WipeDevice(string InstanceId)
        {
            user.Result result = new user.Result();

            // Sends only the instance id; nothing on this side confirms the device state
            // afterwards.
            string endpoint = UserEndPoint + "wipedevice";
            string rootname = "WipeDevice";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("InstanceId", InstanceId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.NodeResponseResult User_DeviceCmd(string InstanceId, string Cmd, string Para)
        {
            user.NodeResponseResult result = new user.NodeResponseResult();

            string endpoint = UserEndPoint + "devicecmd";
            string rootname = "DeviceCmd";

            // Passed to HttpPost as its timeout argument; the base class decides what -1 means.
            int HttpReadWriteAndRequestTimeout = -1;

            // Only the exact, case-sensitive command name gets the long timeout; every other
            // command keeps -1.
            if (Cmd == "ScanFolderSharePerms")
                HttpReadWriteAndRequestTimeout = 7200000; //2 hours

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("InstanceId", InstanceId);
                writer.WriteElementString("Cmd", Cmd);
                writer.WriteElementString("Para", Para);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", HttpReadWriteAndRequestTimeout);
                    result = obj as user.NodeResponseResult;
                }
                writer.Close();
            }
            return result;
        }        

        public user.FolderAclResult Storage_GetUserFolderAcl(string OwnerUserId, string Path)
        {
            user.FolderAclResult result = new user.FolderAclResult();

            string endpoint = UserEndPoint + "getuserfolderacl";
            string rootname = "GetUserFolderAcl";

            // The path is traced before the request, so it appears in the trace even when the post
            // fails.
            Trace.WriteLine("[GetUserFolderAcl][client]:" + Path);

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("OwnerUserId", OwnerUserId);
                writer.WriteElementString("Path", Path);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.FolderAclResult;
                }
                writer.Close();
            }
            return result;
        }


        public user.Result Storage_SetFolderPermission(string Path, List<user.FolderACL> acls)
        {
            user.Result result = new user.Result();

            //Set folder does not use worker support
            string acl_param = "";
            string endpoint = UserEndPoint + "setfolderpermission"; 
            string rootname = "SetFolderPermission";

            Trace.WriteLine("[SetFolderPermission][client]:" + Path);

            // acls must not be null, because a foreach over a null list throws.
            foreach (user.FolderACL acl in acls)
            {
                //Skip all inherited
                if (acl.InheritClass == user.FolderAclInheriteClass.ParentNoInheriteNeeded)
                    continue;

                // A separator goes before every written entry except the first, so skipped
                // inherited entries leave no empty slots.
                if (!string.IsNullOrEmpty(acl_param))
                    acl_param += ";";

                acl_param += acl.UserId;
                acl_param += ",";

                // bool.ToString writes "True" or "False", and the enum writes its member name. One
                // ACL therefore becomes, for example,
                // "u1,True,True,False,False,True,False,Inherited_true", not the lower-case
                // inheritance tokens that Storage_GetFolderPermission parses.
                acl_param += acl.CanList.ToString();
                acl_param += ",";

                acl_param += acl.CanRead.ToString();
                acl_param += ",";

                acl_param += acl.CanWrite.ToString();
                acl_param += ",";

                acl_param += acl.CanDelete.ToString();
                acl_param += ",";

                acl_param += acl.CanShare.ToString();
                acl_param += ",";

                acl_param += acl.DenyAcl.ToString();
                acl_param += ",";

                acl_param += acl.InheritClass.ToString();
            }
                        
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                // An empty list, or one holding only inherited entries, sends an empty Permission
                // element.
                writer.WriteElementString("Permission", acl_param);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        //EnumActiveUser
        public user.EnumUserResult EnumActiveUser(string DomainId)
        {
            user.EnumUserResult result = new user.EnumUserResult();

            // DomainId is taken as a string and posted as given, with no Guid check.
            string endpoint = UserEndPoint + "enumactiveuser";
            string rootname = "EnumActiveUser";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("DomainId", DomainId);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.EnumUserResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result Storage_UpdateDescription(string Path, string Desc)
        {
            user.Result result = new user.Result();

            // Sends the path and the new description; a null description becomes an empty element.
            string endpoint = UserEndPoint + "updatedescription";
            string rootname = "UpdateDescription";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteElementString("Desc", Desc);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }        

        public user.Result Storage_AddComment(string Path, string User, string Comment)
        {
            user.Result result = new user.Result();

            // Sends the path, the user text and the comment; a null return means the reply was not
            // a Result.
            string endpoint = UserEndPoint + "addcomment";
            string rootname = "AddComment";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                writer.WriteElementString("User", User);
                writer.WriteElementString("Comment", Comment);
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        //Storage engine purging - Tallanor.Net 8.0 
        //path include any folder after the Cloud Service Root folder 
        //CloudFolder/folder1/folder2 - will calulate size of this folder and folder under it
        //if path is null or "/" will calulate the size of the whole CloudFolder...(access key/secret key context)
        public long Storage_GetFolderSize(string path)
        {
            // Codes below zero come from this method: -1 when there is no worker, -2 when the
            // plugin info is missing, unsuccessful or lacks BacthOperation, and -3 for any
            // exception. A worker that does not implement VelteZoWorkerInterface6x leaves worker1
            // null, and the call on it throws, which also gives -3. x_glad_altpath is set before
            // any of these checks.
            x_glad_altpath = path;

            if (m_Worker == null)
                return -1;

            try
            {
                user.StoragePluginInfo csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.BacthOperation)
                    return -2;

                user.VelteZoWorkerInterface6x worker1 = m_Worker as user.VelteZoWorkerInterface6x;

                return worker1.CalulateFolderStorageSize(path);
            }
            catch (Exception)
            {
                return -3;
            }           
        }

        //Storage engine purging - Tallanor.Net 8.0 
        //path include any folder after the Cloud Service Root folder 
        //CloudFolder/folder1/folder2 - will purge the storage of this folder and folder under it
        //if path is null or "/" will purge the storage of the whole CloudFolder...(access key/secret key context)
        public long Storage_PurgeFolderStorage(string path)
        {
            // Same gating and the same -1, -2 and -3 codes as Storage_GetFolderSize; non-negative
            // values come from the worker's purge.
            x_glad_altpath = path;

            if (m_Worker == null)
                return -1;

            try
            {
                user.StoragePluginInfo csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.BacthOperation)
                    return -2;

                user.VelteZoWorkerInterface6x worker1 = m_Worker as user.VelteZoWorkerInterface6x;

                return worker1.PurgeFolderStorage(path);
            }
            catch (Exception) 
            {
                return -3;
            }
        }
        
        

        #region directory

        public user.DirResult Storage_Dir(string path, string marker=null, int maxkey=0, bool folderOnly=false)
        {
            x_glad_altpath = path;    

            // With a worker, the listing is delegated before the configuration check below, so a
            // worker-backed client lists even without a token. A null marker becomes "", and
            // maxkey is passed as text, so 0 becomes "0".
            if (m_Worker != null)
            {                
                return m_Worker.Dir(path, folderOnly, marker == null?"":marker, ""+maxkey);
            }

            user.DirResult result = new user.DirResult();

            // The HTTP path also accepts a share token on its own, unlike MkDir and most other
            // calls, which check only the store config and the token.
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token) && string.IsNullOrEmpty(y_glad_sharetoken))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            string url = UserEndPoint + "dir";
            if (folderOnly)
            {
                // Only the folder-only flag goes into the URL; the path, marker and limit travel
                // outside it.
                url += "?f=true";
            }

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "GET";
                AddHeaders(req);

                if (!String.IsNullOrEmpty(marker))
                {
                    req.Headers["key-marker"] = marker;
                }
                // max-keys is sent only for a non-zero maxkey, so 0 sends no limit header.
                if (maxkey != 0)
                {
                    req.Headers["max-keys"] = maxkey.ToString();
                }


                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            // A null resolver means no DTD or external entity referenced by the
                            // reply is fetched.
                            textreader.XmlResolver = null;
                            // Skips everything before the DirResult element. If none is found, the
                            // reader ends at end of input, ReadObject throws, and the catch below
                            // turns that into a failed result.
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("DirResult"))
                                {
                                    break;
                                }
                            }

                            // The root name and namespace must match the reply element, DirResult
                            // in defaultns, or ReadObject throws.
                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "DirResult", defaultns);

                            result = ser.ReadObject(textreader) as user.DirResult;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }        

        /// <summary>
        /// Posts to this node's namespace service. A null InstanceId is left out, but Filter is
        /// always written.
        /// </summary>
        public user.MetaResult User_EnumADSUsers(string InstanceId, string Filter)
        {
            string endpoint = user.LoadBalancer.LocalNamespaceServer + "enumadsuser";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("EnumADSUser", defaultns);
                if (InstanceId != null)
                {
                    writer.WriteElementString("InstanceId", InstanceId);
                }
                writer.WriteElementString("Filter", Filter);
                writer.WriteEndElement();
                writer.WriteEndDocument();
                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();

                    user.MetaResult result = new user.MetaResult();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), "EnumADSUserResult");

                    // A reply that is not a MetaResult becomes a failed MetaResult, with the
                    // returned string, if any, as Reason.
                    user.MetaResult r = obj as user.MetaResult;
                    if (r == null)
                    {
                        result.Success = false;
                        result.Reason = obj as string;
                        return result;
                    }
                    writer.Close();//Just to be safe - put writer.Close after the pipeline ran

                    return obj as user.MetaResult;
                }
            }
        }

        #endregion

        #region mkdir
        public user.Result Storage_MkDir(string path)
        {
            x_glad_altpath = path;
            Trace.WriteLine("[Storage_MkDir]:" + path);
            user.Result result = new user.Result();

            // Without store config or token, the call fails before the worker check.
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            if (m_Worker != null)
            {
                Trace.WriteLine("[Storage_MkDir]Worker:" + path);
                return m_Worker.MkDir(path);
            }

            string url = UserEndPoint + "dir";
            Trace.WriteLine("[Storage_MkDir]:" + path + "," + url);

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "PUT";
                AddHeaders(req);
                // A PUT with an empty body. The path is not in the URL; it is held only in
                // x_glad_altpath, which was set above before AddHeaders runs.
                req.ContentLength = 0;

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("MkDirResult"))
                                {
                                    break;
                                }
                            }

                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "MkDirResult", defaultns);

                            result = ser.ReadObject(textreader) as user.Result;
                            return result;
                        }
                    }
                }
            }
            catch (WebException ex)
            {                 
                // Only WebException is caught here, so a deserialization error from ReadObject
                // reaches the caller. For HTTP errors that carry a body, the body is kept in
                // Context and traced.
                result.Success = false;
                result.Reason = ex.Message;

                WebResponse response = ex.Response;
                if (response != null)
                {
                    using (System.IO.Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string outputXml = reader.ReadToEnd();
                            result.Context = outputXml;
                            Trace.WriteLine(outputXml);
                        }
                    }
                }

                return result;
            }
        }
        #endregion

        #region rmdir
        public user.Result Storage_RmDir(string path)
        {
            x_glad_altpath = path;
            user.Result result = new user.Result();

            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            if (m_Worker != null)            
                return m_Worker.RmDir(path);                            

            // Sends DELETE to the same dir route MkDir sends PUT to. Unlike MkDir, every exception
            // is caught.
            string url = UserEndPoint + "dir";

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "DELETE";
                AddHeaders(req);
                req.ContentLength = 0;

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("RmDirResult"))
                                {
                                    break;
                                }
                            }

                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "RmDirResult", defaultns);

                            result = ser.ReadObject(textreader) as user.Result;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;                
                return result;               
            }
        }
        #endregion

        #region delete

        public user.Result Storage_DeleteFile(string path)
        {
            x_glad_altpath = path;
            user.Result result = new user.Result();

            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result; 
            }
            
            if (m_Worker != null)            
                return m_Worker.DeleteFile(path);                
            
            // Files use the file route. The path again travels outside the URL, through
            // x_glad_altpath.
            string url = UserEndPoint + "file";

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "DELETE";
                AddHeaders(req);
                req.ContentLength = 0;

                // The only explicit timeout among these directory and file calls: 120000 ms, two
                // minutes.
                req.Timeout = 120000;

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("DeleteFileResult"))
                                {
                                    break;
                                }
                            }

                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "DeleteFileResult", defaultns);

                            result = ser.ReadObject(textreader) as user.Result;
                            return result;
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {                 
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        #endregion

        #region SnapShot

        //EnumSnapshots - return f.Name, f.CreateTime and f.Description - everything else is internal to the namespace
        //CreateSnapshot
        //DeleteSnapshot
        //RestoreToSnapshot
        public user.EnumSnapshotResult Storage_EnumDeviceSnapshots(string RootPath, string UserId, string HostName)
        {
            // The snapshot calls wrap the whole request in try/catch, so transport errors come
            // back as a failed result carrying the exception message. A reply of the wrong type
            // still yields null through the as cast.
            user.EnumSnapshotResult result = new user.EnumSnapshotResult();
            try
            {
                string endpoint = UserEndPoint + "enumdevsnapshots";
                string rootname = "EnumDeviceSnapshots";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("RootPath", RootPath);
                    writer.WriteElementString("UserId", UserId);
                    writer.WriteElementString("HostName", HostName);                    
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        // The fifth argument is the timeout in milliseconds; 3600000 is an hour,
                        // against the default that other posts use.
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", 3600000); //1 hour
                        result = obj as user.EnumSnapshotResult;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.EnumSnapshotResult Storage_EnumSnapshots(string RootPath)
        {
            // Same shape as Storage_EnumDeviceSnapshots with only RootPath; device-specific fields
            // are not sent.
            user.EnumSnapshotResult result = new user.EnumSnapshotResult();
            try
            {
                string endpoint = UserEndPoint + "enumsnapshots";
                string rootname = "EnumSnapshots";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("RootPath", RootPath);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", 3600000); //1 hour
                        result = obj as user.EnumSnapshotResult;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_CreateSnapshot(string RootPath, string SnapshotName)
        {
            // Sends the root path and the chosen snapshot name with the one-hour timeout.
            user.Result result = new user.Result();
            try
            {
                string endpoint = UserEndPoint + "createsnapshot";
                string rootname = "CreateSnapshot";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("RootPath", RootPath);
                    writer.WriteElementString("SnapshotName", SnapshotName);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", 3600000); //1 hour
                        result = obj as user.Result;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_RestoreToSnapshot(string RootPath, string SnapshotId)
        {
            // Identifies the snapshot by id, not by name, unlike Storage_CreateSnapshot.
            user.Result result = new user.Result();
            try
            {
                string endpoint = UserEndPoint + "restoresnapshot";
                string rootname = "RestoreToSnapshot";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("RootPath", RootPath);
                    writer.WriteElementString("SnapshotId", SnapshotId);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", 3600000); //1 hour
                        result = obj as user.Result;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_DeleteSnapshot(string RootPath, string SnapshotId)
        {
            // Same request as Storage_RestoreToSnapshot against deletesnapshot.
            user.Result result = new user.Result();
            try
            {
                string endpoint = UserEndPoint + "deletesnapshot";
                string rootname = "DeleteSnapshot";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("RootPath", RootPath);
                    writer.WriteElementString("SnapshotId", SnapshotId);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", 3600000); //1 hour
                        result = obj as user.Result;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }        
        #endregion


        //bool Recursive is useless
        public user.Result Storage_RestoreFolder(string Path, string RestoreTime, bool Recursive)
        {
            // Recursive is written with bool.ToString, as "True" or "False", and RestoreTime is
            // posted as given.
            user.Result result = new user.Result();
            try
            {
                string endpoint = UserEndPoint + "restorefolder";
                string rootname = "RestoreFolder";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("Path", Path);
                    writer.WriteElementString("RestoreTime", RestoreTime);
                    writer.WriteElementString("Recursive", Recursive.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result", 3600000); //1 hour
                        result = obj as user.Result;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_RestoreFile(string Path)
        {
            // Uses HttpPost's default timeout, unlike the one-hour value of the folder restore.
            user.Result result = new user.Result();
            try
            {
                string endpoint = UserEndPoint + "restorefile";
                string rootname = "RestoreFile";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("Path", Path);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                        result = obj as user.Result;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        #region download

        public user.DownloadResult Storage_DownloadFile(string path)
        {
            x_glad_altpath = path;
            user.DownloadResult result = new user.DownloadResult();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))             
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }            

            string url = UserEndPoint + "file";
            // The path is joined to the file route with exactly one slash: "docs/a.txt" and
            // "/docs/a.txt" both give a URL ending in "file/docs/a.txt". A null path throws here,
            // outside the try.
            if (path.StartsWith("/"))
            {
                url += path;
            }
            else
            {
                url = url + "/" + path;
            }

            System.Net.WebRequest req = System.Net.WebRequest.Create(url);
            req.Method = "GET";
            AddHeaders(req);
            req.ContentLength = 0;

            System.Net.HttpWebResponse objresp=null;

            try
            {
                // The body is never read. Only the alternateurl header and the status are kept.
                using (objresp = (System.Net.HttpWebResponse)req.GetResponse())
                {
                    result.Url = objresp.Headers["alternateurl"];
                    result.StatusCode = objresp.StatusCode;
                    result.StatusDescription = objresp.StatusDescription;                    
                }
            }
            catch (System.Net.WebException wex)
            {
                // HTTP error statuses arrive as WebException. When a response exists, its status
                // is kept and Url is cleared; when none exists, as after a failed connection, the
                // result comes back with nothing set. Other exception types are not caught.
                System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)wex.Response;
                if (resp != null)
                {
                    result.StatusCode = resp.StatusCode;
                    result.StatusDescription = resp.StatusDescription;

                    result.Url = null;
                }
            }
            return result;
        }

        #endregion

        public user.Result RenameFileWithLockId(string User, string Pwd, string Path, string LockId, string NewFileName)
        {
            // Always uses a new FileSysWorker over this client, whatever worker Init picked.
            user.FileSysWorker worker = new user.FileSysWorker(this);

            return worker.RenameFileWithLockId(User, Pwd, Path, LockId, NewFileName);
        }

        public user.Result Storage_RenameFileWithLockId(string User, string Pwd, string Path, string LockId, string NewFileName)
        {
            user.Result result = new user.Result();
            try
            {
                // Posts the user name and password as elements of the XML body together with the
                // lock id and new name; exceptions come back as a failed result.
                string endpoint = UserEndPoint + "renamefilebylock";
                string rootname = "RenameFileWithLockId";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);
                    writer.WriteElementString("User", User);
                    writer.WriteElementString("Pwd", Pwd);
                    writer.WriteElementString("Path", Path);
                    writer.WriteElementString("LockId", LockId);
                    writer.WriteElementString("NewFileName", NewFileName);
                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                        result = obj as user.Result;
                    }
                    writer.Close();
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        //Lazy SetFolderLastModified that used worker.  Eventually the worker here should implement this engine function - using the same C# client
        public user.Result Storage_SetFolderLastModified(string path, System.DateTime d)
        {
            // The worker's plugin info must report success and SetFolderTimeStamp before the cast
            // to VelteZoWorkerInterface3. Failures set only Reason, so Success keeps the Result
            // default. A worker that reports the flag but lacks the interface leaves worker1 null,
            // and the resulting exception is reported through Reason.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = "Not supported"; //FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.SetFolderTimeStamp)
                {
                    result.Reason = "Not supported";
                    return result;
                }

                user.VelteZoWorkerInterface3 worker1 = m_Worker as user.VelteZoWorkerInterface3;

                return worker1.SetFolderLastModified(path, d);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_LockFile(string path)
        {
            // Same gating with the LockFile flag and VelteZoWorkerInterface4. A missing worker and
            // a missing capability both report the enum member name
            // NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = user.FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.ToString();
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.LockFile)
                {
                    result.Reason = user.FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface4 worker1 = m_Worker as user.VelteZoWorkerInterface4;

                return worker1.LockFile(path); 
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_UnlockFile(string lockid)
        {
            // Gated by the same LockFile flag as locking; the lock id is passed straight to the
            // worker.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = user.FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.ToString();
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.LockFile)
                {
                    result.Reason = user.FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface4 worker1 = m_Worker as user.VelteZoWorkerInterface4;

                return worker1.UnlockFile(lockid); 
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_RefreshLockFile(string lockid)
        {
            // Refreshing also checks the LockFile flag, not a separate one, and calls
            // RefreshFileLock with the lock id.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = user.FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.ToString();
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.LockFile)
                {
                    result.Reason = user.FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface4 worker1 = m_Worker as user.VelteZoWorkerInterface4;

                return worker1.RefreshFileLock(lockid);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        //Remote SetLastModified - used to be Storage_SetLastModified without worker involved - not specialized version
        public user.Result RemoteSetLastModifiedWithWorker(string Path, DateTime d)
        {
            user.Result result = new user.Result();

            string endpoint = UserEndPoint + "setlastmodified";
            string rootname = "SetLastModified";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);
                writer.WriteElementString("Path", Path);
                // Converted to UTC and written in the "u" pattern, yyyy-MM-dd HH:mm:ssZ.
                // ToUniversalTime treats a DateTime of unspecified kind as local time.
                writer.WriteElementString("LastModified", d.ToUniversalTime().ToString("u"));
                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }        

        public user.Result Storage_SetLastModified(string path, DateTime d)
        {
            // Without a worker, this falls back to the remote post above; with one, it needs the
            // SetTimeStamp flag and VelteZoWorkerInterface2. Unlike the void SetLastModified
            // further down, which fires and forgets a preformatted string, this one returns a
            // result.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();
            if (m_Worker == null)
            {
                return RemoteSetLastModifiedWithWorker(path, d);
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.SetTimeStamp)
                {
                    result.Reason = "Not supported";
                    return result;
                }

                user.VelteZoWorkerInterface2 worker1 = m_Worker as user.VelteZoWorkerInterface2;

                return worker1.SetLastModified(path, d);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        //Lazy SetLastUpdaterId that used worker.  Eventually the worker here should implement this engine function - using the same C# client
        public user.Result Storage_SetLastUpdaterId(string path, string Id)
        {
            // Needs the SetLastUpdater flag and casts to VelteZoWorkerInterface5; failures set
            // only Reason.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = "Not supported"; //FAILED_REASON.NOT_RECOGNIZED_STORAGE_SERVICE_CONFIG
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.SetLastUpdater)
                {
                    result.Reason = "Not supported";
                    return result;
                }

                user.VelteZoWorkerInterface5 worker1 = m_Worker as user.VelteZoWorkerInterface5;

                return worker1.SetLastUpdaterId(path, Id);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        //Lazy wrapper that will do a worker check and call the engine feature.  Eventually the worker here should implement this engine function - the same as in the C# client
        public user.EnumSnapshotResult Storage_WokerEnumsnapshots()
        {
            // A missing worker reports "Not supported", but a worker without the Snapshot flag
            // reports the Storage_Type_Unsupported enum name, so code comparing Reason must handle
            // both texts.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.EnumSnapshotResult result = new user.EnumSnapshotResult();

            if (m_Worker == null)
            {
                result.Reason = "Not supported"; 
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.Snapshot)
                {
                    result.Reason = user.FAILED_REASON.Storage_Type_Unsupported.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface6 worker1 = m_Worker as user.VelteZoWorkerInterface6;

                return worker1.EnumSnapshots();
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }


        //Lazy wrapper that will do a worker check and call the engine feature.  Eventually the worker here should implement this engine function - the same as in the C# client
        public user.Result Storage_WokerRestoreToSnapshot(string SnapshotId)
        {
            // Same Snapshot gating and VelteZoWorkerInterface6 cast as Storage_WokerEnumsnapshots;
            // the id goes straight to the worker.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = "Not supported"; 
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.Snapshot)
                {
                    result.Reason = user.FAILED_REASON.Storage_Type_Unsupported.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface6 worker1 = m_Worker as user.VelteZoWorkerInterface6;

                return worker1.RestoreToSnapshot(SnapshotId);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        //Lazy wrapper that will do a worker check and call the engine feature.  Eventually the worker here should implement this engine function - the same as in the C# client
        public user.Result Storage_WokerDeleteSnapshot(string SnapshotId)
        {
            // Same gating as the other worker snapshot wrappers, ending in DeleteSnapshot.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = "Not supported"; 
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.Snapshot)
                {
                    result.Reason = user.FAILED_REASON.Storage_Type_Unsupported.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface6 worker1 = m_Worker as user.VelteZoWorkerInterface6;

                return worker1.DeleteSnapshot(SnapshotId);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }

        //Lazy wrapper that will do a worker check and call the engine feature.  Eventually the worker here should implement this engine function - the same as in the C# client
        public user.Result Storage_WokerCreateSnapshot(string SnapshotName)
        {
            // Same gating, ending in CreateSnapshot with the given name.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = "Not supported"; 
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.Snapshot)
                {
                    result.Reason = user.FAILED_REASON.Storage_Type_Unsupported.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface6 worker1 = m_Worker as user.VelteZoWorkerInterface6;

                return worker1.CreateSnapshot(SnapshotName);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }       

        //Lazy wrapper that will do a worker check and call the engine feature.  Eventually the worker here should implement this engine function - the same as in the C# client
        public user.Result Storage_WokerRestoreFolder(string Path, string RestoreTime, bool Recursive)
        {
            // Gated by the RestoreFolder flag but cast to VelteZoWorkerInterface5, the interface
            // SetLastUpdaterId also uses.
            user.StoragePluginInfo csm = new user.StoragePluginInfo();
            user.Result result = new user.Result();

            if (m_Worker == null)
            {
                result.Reason = "Not supported";
                return result;
            }

            try
            {
                csm = m_Worker.GetStoragePluginInfo();
                if (csm == null || !csm.Success || !csm.RestoreFolder)
                {
                    result.Reason = user.FAILED_REASON.Storage_Type_Unsupported.ToString();
                    return result;
                }

                user.VelteZoWorkerInterface5 worker1 = m_Worker as user.VelteZoWorkerInterface5;

                return worker1.RestoreFolder(Path, RestoreTime, Recursive);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
                return result;
            }
        }        

        public user.StoragePluginInfo Storage_GetPluginInfo(string path)
        {
            x_glad_altpath = path;

            //Delegate to worker
            user.StoragePluginInfo result = new user.StoragePluginInfo();            
            // Without config or token, this returns Success false with no Reason.
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {
                result.Success = false;
                return result;
            }
            
            if (m_Worker != null)            
                return m_Worker.GetStoragePluginInfo();

            string url = UserEndPoint + "storageplugininfo";
            // Read with HttpGet rather than a post. A reply that is not a StoragePluginInfo
            // becomes a failed result, with any returned string as Reason.
            object obj = this.HttpGet(url, result.GetType(), "GetStoragePluginInfoResult");

            user.StoragePluginInfo r = obj as user.StoragePluginInfo;
            if (r == null)
            {
                result.Success = false;
                result.Reason = obj as string;
                return result;
            }

            return r;         
        }

        public user.Result Storage_MoveFolderFiles(string path, string name, bool copyonly)
        {
            x_glad_altpath = path;
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }
            
            if (m_Worker != null)            
                return m_Worker.MoveFolderFiles(path, name, copyonly);              

            string url = UserEndPoint + "movefolderfiles";

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "PUT";
                AddHeaders(req);
                req.ContentLength = 0;
                req.ContentType = "application/xml";
                // The new name is URL-encoded, so "Q1 report&notes" goes out as
                // "Q1+report%26notes". x-glad-copyonly is added only when copyonly is true;
                // otherwise the header is absent.
                req.Headers["x-glad-newname"] = HttpUtility.UrlEncode(name);

                if (copyonly)
                    req.Headers["x-glad-copyonly"] = "true";

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703                            
                            textreader.XmlResolver = null;
                            // ReadOuterXml advances the reader before the loop below scans for
                            // MoveFolderFilesResult.
                            string output = textreader.ReadOuterXml();

                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("MoveFolderFilesResult"))
                                {
                                    break;
                                }
                            }

                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "MoveFolderFilesResult", defaultns);

                            result = ser.ReadObject(textreader) as user.Result;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_MoveFile(string path, string name, bool copyonly)
        {
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }
            
            try
            {
                // Differs from Storage_Move: no worker check and no x_glad_altpath. The new name
                // and the copy flag go through the x_glad_newname and x_glad_copyonly fields,
                // which keep their values afterwards, and the path goes in the File element.
                x_glad_newname = name;
                if (copyonly)
                    x_glad_copyonly = "true";
                else
                    x_glad_copyonly = "false";

                string endpoint = UserEndPoint + "xmlmovefile";
                string rootname = "XMLMoveFile";
                using (MemoryStream ms = new MemoryStream())
                {
                    XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                    writer.WriteStartDocument();
                    writer.WriteStartElement(rootname, defaultns);

                    writer.WriteElementString("File", path);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();

                    writer.Flush();
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader reader = new StreamReader(ms))
                    {
                        string postdata = reader.ReadToEnd();
                        object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                        result = obj as user.Result;
                    }
                    writer.Close();
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.Result Storage_Move(string path, string name, bool copyonly)
        {
            x_glad_altpath = path;
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            // Worker first; otherwise a PUT to movefile with the same header scheme as
            // Storage_MoveFolderFiles.
            if (m_Worker != null)            
                return m_Worker.MoveFile(path, name, copyonly);                                

            string url = UserEndPoint + "movefile";

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "PUT";
                AddHeaders(req);
                req.ContentLength = 0;
                req.ContentType = "application/xml";
                req.Headers["x-glad-newname"] = HttpUtility.UrlEncode(name);

                if (copyonly)
                    req.Headers["x-glad-copyonly"] = "true";

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            string output = textreader.ReadOuterXml();

                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("MoveFileResult"))
                                {
                                    break;
                                }
                            }

                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "MoveFileResult", defaultns);

                            result = ser.ReadObject(textreader) as user.Result;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }

        }

        public user.Result Storage_Rename(string path, string name)
        {
            x_glad_altpath = path;
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            if (m_Worker != null)            
                return m_Worker.Rename(path, name);

            string url = UserEndPoint + "rename";
            // The encoded name is sent twice: in the name query parameter and in the
            // x-glad-newname header.
            url = url + "?name=" + System.Web.HttpUtility.UrlEncode(name);

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "PUT";
                AddHeaders(req);
                req.ContentLength = 0;
                req.ContentType = "application/xml";
                req.Headers["x-glad-newname"] = HttpUtility.UrlEncode(name);

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("RenameResult"))
                                {
                                    break;
                                }
                            }

                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "RenameResult", defaultns);

                            result = ser.ReadObject(textreader) as user.Result;
                            return result;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.UploadResult Storage_CreateUploadSession(string path, string useragent)
        {
            x_glad_altpath = path;
            user.UploadResult result = new user.UploadResult();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                // Missing configuration is reported through Status as the text "Forbidden", not
                // through Success and Reason.
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }

            // A worker handles session creation through UploadFile; useragent is only used on the
            // HTTP path.
            if (m_Worker != null)            
                return m_Worker.UploadFile(path, useragent);             

            string url = UserEndPoint + "session/";
            if (useragent != null)
            {
                url = url + "?u=" + useragent;
            }

            System.Net.WebRequest req = null;
            try
            {
                req = System.Net.WebRequest.Create(url);
                req.Method = "PUT";
                
                AddHeaders(req);

                req.ContentType = "application/xml";

                req.ContentLength = 0;

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("UploadResult"))
                                {
                                    break;
                                }
                            }

                            // Read with an empty namespace instead of defaultns, so the reply's
                            // UploadResult element must carry no namespace.
                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "UploadResult", "");

                            result = ser.ReadObject(textreader) as user.UploadResult;
                            textreader.Close();
                        }
                        resp.Close();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public user.BasicFileInfo Storage_GetBasicFileInfo(string path)
        {
            x_glad_altpath = path;
            user.BasicFileInfo result = new user.BasicFileInfo();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token)) 
            {
                result.Success = false;
                return result;
            }

            if (m_Worker != null)            
                return m_Worker.GetBasicFileInfo(path);                                

            // Read with HttpGet; a reply that is not a BasicFileInfo becomes a failed result with
            // any returned string as Reason.
            string url = UserEndPoint + "fileinfo/";

            object obj = this.HttpGet(url, result.GetType(), "GetBasicFileInfoResult");

            user.BasicFileInfo r = obj as user.BasicFileInfo;
            if (r == null)
            {
                result.Success = false;
                result.Reason = obj as string;
                return result;
            }

            return r;  
        }

        public user.DownloadResult Storage_CreateDownloadSession(string path)
        {
            x_glad_altpath = path;

            Trace.WriteLine("[FileSvr]download, wcfclientlibe-create download sessoion:"+path+","+UserEndPoint);

            string device = null;
            // Outside a web request, HttpContext.Current is null and no device is forwarded.
            // Inside one, the incoming x-glad-device header is URL-decoded here, "my%20laptop"
            // becoming "my laptop", before it is set on the outgoing request.
            if (HttpContext.Current != null)
            {
                if (HttpContext.Current.Request != null)
                {
                    device = HttpContext.Current.Request.Headers["x-glad-device"];
                }
            }
            
            if (device != null)
            {
                device = System.Web.HttpUtility.UrlDecode(device);
            }

            user.DownloadResult result = new user.DownloadResult();
            // A share token alone is also enough here, as in Storage_Dir; missing configuration is
            // reported as a Forbidden status code.
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token) && string.IsNullOrEmpty(y_glad_sharetoken))
            {
                result.StatusCode = HttpStatusCode.Forbidden;
                return result;
            }

            // The worker path does not receive the device value.
            if (m_Worker != null)            
                return m_Worker.CreateDownloadSession(path);

            Trace.WriteLine("[FileSvr]download, wcfclientlibe:" + path + "," + UserEndPoint);

            string url = UserEndPoint + "session/";

            try
            {
                System.Net.WebRequest req = System.Net.WebRequest.Create(url);
                req.Method = "GET";
                AddHeaders(req);


                if (!string.IsNullOrEmpty(device))
                    req.Headers["x-glad-device"] = device;

                using (System.Net.WebResponse resp = req.GetResponse())
                {
                    using (System.IO.Stream dataStream = resp.GetResponseStream())
                    {
                        if (dataStream == null)
                        {
                            return null;
                        }
                        using (XmlTextReader textreader = new XmlTextReader(dataStream))
                        {//Fixed Deserialization failed size  13da12e5-2477-46da-99dc-93f2636d0703
                            textreader.XmlResolver = null;
                            while (textreader.Read())
                            {
                                if (textreader.IsStartElement("DownloadResult"))
                                {
                                    break;
                                }
                            }

                            // Read with an empty namespace, like UploadResult, rather than
                            // defaultns.
                            DataContractSerializer ser = new DataContractSerializer(result.GetType(), "DownloadResult", "");

                            result = ser.ReadObject(textreader) as user.DownloadResult;
                            textreader.Close();
                        }
                        resp.Close();
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        public void ReportDirChange(string path)
        {
            user.Result result = new user.Result();
            // Fire and forget: the body goes to HttpAsyncPost and nothing is returned. The method
            // does nothing when neither store config nor token is set.
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {

                return;
            }
            string url = UserEndPoint + "reportdirchange";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("ReportDirChange", defaultns);

                // The element name is lower-case path here, unlike the capitalised Path used by
                // the synchronous posts.
                writer.WriteElementString("path", path);


                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    HttpAsyncPost(url, postdata);
                    return;
                }
            }
        }

        public void ReportChange(bool AddOrDelete, string path, long OldSize, long NewSize)
        {
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {

                return;
            }
            string url = UserEndPoint + "reportchange";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("ReportChange", defaultns);
                // Written as lower-case "true" or "false", unlike the bool.ToString text other
                // methods send.
                if (AddOrDelete)
                {
                    writer.WriteElementString("AddOrDelete", "true");
                }
                else
                {
                    writer.WriteElementString("AddOrDelete", "false");
                }
                writer.WriteElementString("path", path);
                // Sizes go out as decimal text, so 4096 becomes "4096" and -1 becomes "-1".
                writer.WriteElementString("OldSize", "" + OldSize);
                writer.WriteElementString("NewSize", "" + NewSize);


                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    HttpAsyncPost(url, postdata);
                    return;
                }
            }
        }

        public void SetLastModified(string Path, string LastModified)
        {
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {
                return;
            }

            // Posts to the same setlastmodified route as RemoteSetLastModifiedWithWorker, but
            // asynchronously and with no result.
            string url = UserEndPoint + "setlastmodified";
            

            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement("SetLastModified", defaultns);

                writer.WriteElementString("Path", Path);


                // Sent exactly as given, so the caller chooses the format;
                // RemoteSetLastModifiedWithWorker formats a DateTime itself.
                writer.WriteElementString("LastModified", LastModified);


                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();                   
                    HttpAsyncPost(url, postdata);
                    return;
                }
            }
        }

        public user.Result FireChangeNotification(string OpType, string Target, string Desc)
        {
            user.Result result = new user.Result();

            // No configuration check here, unlike the neighbouring methods; all three fields are
            // always written.
            string endpoint = UserEndPoint + "firechangenotification";
            string rootname = "FireChangeNotification";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                writer.WriteElementString("OpType", OpType);
                writer.WriteElementString("Target", Target);
                writer.WriteElementString("Desc", Desc);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        public user.GetVerListConfig GetVersionListCfg(string path)
        {
            user.GetVerListConfig result = new user.GetVerListConfig();
            // Fails before any request when neither store config nor token is set; otherwise posts
            // the path to getverlistcfg.
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            string endpoint = UserEndPoint + "getverlistcfg";
            string rootname = "GetVersionListConfig";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                writer.WriteElementString("Path", path);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.GetVerListConfig;
                }
                writer.Close();
            }
            return result;
        }

        public user.EnumFileVersionResult Storage_GetVersionList(string path)
        {
            user.EnumFileVersionResult result = new user.EnumFileVersionResult();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            // The version list comes from this node's namespace service, not from
            // UserEndPoint, even though the configuration check above uses this client's headers.
            string endpoint = user.LoadBalancer.LocalNamespaceServer + "getverlist";

            string rootname = "GetVersionList";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                writer.WriteElementString("Path", path);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname + "Result");
                    result = obj as user.EnumFileVersionResult;
                }
                writer.Close();
            }
            return result;
        }

        public user.Result GetDisplayName(string UserId)
        {
            user.Result result = new user.Result();
            if (string.IsNullOrEmpty(x_glad_storeconfig) && string.IsNullOrEmpty(x_glad_token))
            {
                result.Success = false;
                result.Reason = user.FAILED_REASON.SERVICE_CONFIGURATION_NOT_FOUND.ToString("f");
                return result;
            }

            // The path is getdisplaynamexml and the root GetDisplayNameXML; the configuration
            // check returns a failed Result before any request.
            string endpoint = UserEndPoint + "getdisplaynamexml";
            string rootname = "GetDisplayNameXML";
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, new System.Text.UTF8Encoding());
                writer.WriteStartDocument();
                writer.WriteStartElement(rootname, defaultns);

                writer.WriteElementString("UserId", UserId);

                writer.WriteEndElement();
                writer.WriteEndDocument();

                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                using (StreamReader reader = new StreamReader(ms))
                {
                    string postdata = reader.ReadToEnd();
                    object obj = this.HttpPost(endpoint, postdata, result.GetType(), rootname+"Result");
                    result = obj as user.Result;
                }
                writer.Close();
            }
            return result;
        }

        #endregion
        #region store context ...

        public string GetHdr(string name)
        {
            // The name is compared ignoring case, so "X-Glad-Size" and "x-glad-size" both return
            // x_glad_size. Only x-glad-altpath is URL-decoded on the way out ("a%20b" gives "a
            // b"), and x-glad-inplacever returns the bool's text, "True" or "False".
            if (string.Compare(name, "x-glad-homeconfig", true) == 0)
                return x_glad_homeconfig;
            else if (string.Compare(name, "x-glad-altpath", true) == 0)
                return System.Web.HttpUtility.UrlDecode(x_glad_altpath);
            else if (string.Compare(name, "x-glad-storeconfig", true) == 0)
                return x_glad_storeconfig;
            else if (string.Compare(name, "x-glad-vendor", true) == 0)
                return x_glad_vendor;
            else if (string.Compare(name, "x-glad-incomingdns", true) == 0)
                return x_glad_incomingdns;
            else if (string.Compare(name, "x-glad-pvendor", true) == 0)
                return x_glad_pvendor;
            else if (string.Compare(name, "x-glad-uploadcap", true) == 0)
                return x_glad_uploadcap;
            else if (string.Compare(name, "x-glad-etag", true) == 0)
                return x_glad_etag;
            else if (string.Compare(name, "x-glad-size", true) == 0)
                return x_glad_size;
            else if (string.Compare(name, "x-glad-contenttype", true) == 0)
                return IncomingContentType;
            else if (string.Compare(name, "x-glad-uploadpara", true) == 0)
                return x_glad_uploadpara;
            else if (string.Compare(name, "x-glad-requestip", true) == 0)
                return x_glad_requestip;
            else if (string.Compare(name, "x-glad-useragent", true) == 0)
                return x_glad_useragent;
            else if (string.Compare(name, "x-glad-sid", true) == 0)
                return x_glad_sid;
            else if (string.Compare(name, "x-glad-ltoken", true) == 0)
                return x_glad_ltoken;
            else if (string.Compare(name, "x-glad-domainid", true) == 0)
                return x_glad_domainid;
            else if (string.Compare(name, "x-glad-dirfilter", true) == 0)
                return x_glad_dirfilter;
            else if (string.Compare(name, "x-glad-userid", true) == 0)
                return x_glad_userid;
            else if (string.Compare(name, "x-glad-showdeleted", true) == 0)
                return x_glad_showdeleted;
            else if (string.Compare(name, "x-glad-purge", true) == 0)
                return x_glad_purge;
            else if (string.Compare(name, "x-glad-srctime", true) == 0)
                return x_glad_srctime;
            else if (string.Compare(name, "x-glad-inplacever", true) == 0)
                return x_glad_inplacever.ToString();
            else if (string.Compare(name, "x-glad-git", true) == 0)
            {
                return x_glad_git;
            }
            else if (string.Compare(name, "x-glad-snapshotid", true) == 0)
                return x_glad_snapshotid;

            else if (string.Compare(name, "x-glad-filter", true) == 0)
                return x_glad_filter;
            else if (string.Compare(name, "x-glad-filehash", true) == 0)
                return x_glad_filehash;

            // Reached for any name not listed, including null and names such as x-glad-vercount,
            // x-glad-newname and x-glad-copyonly, even though this class sets those fields.
            return null;
        }
        #endregion

        /*Utility*/
        public static bool m_AlwaysUseNewS3Plugin = GetS3Setting();
        /// <summary>
        /// Both static settings are read once when the type is initialized, before any instance
        /// field initializer such as _ResolveCasePath's runs. Changing the app settings later does
        /// not affect them for the life of the application domain.
        /// </summary>
        public static bool m_DefaultResolvePath = GetResolvePath();


    }    
}
