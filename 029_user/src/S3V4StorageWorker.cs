/*
 * Maps the host's file operations (listing, upload, download, move, rename, delete, folder restore
 * and size counting) onto an S3 bucket through the AWS SDK. Each public call reads the account
 * from the x-glad-storeconfig request header via GetInfoFromHeader. It turns the request path into
 * a bucket key with GetRequestObjectPath and the GetRealPath overloads, then opens a short-lived
 * AmazonS3Client for the work. In stores with in-place versioning, overwrites, moves and deletes
 * first copy the current object into a sibling __vers__ folder under a name ending in "@@" plus
 * upload ticks, and a folder delete only records a last_delete entry in GladDBFileMeta. Listings
 * then hide marked folders and merge the __vers__ entries back in as deleted items or version
 * stacks. The static constructor loads process-wide switches once from app settings: presigned
 * uploads, path-style keys, URL-encoded listings and a limit on metadata reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Xml;

using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using System.Diagnostics;
using VelteZo;
using userlib;

namespace user
{
    /// <summary>
    /// One instance serves one request context. When m_Client is set, it supplies headers and the
    /// RawDelete and ResolveCasePath switches; when m_Client is null, headers come from the current
    /// HttpContext and both switches take their defaults.
    /// </summary>
    public class S3V4StorageWorker: VelteZoWorkerInterface6x
    {
        /// <summary>
        /// When true, uploads hand the caller presigned S3 URLs, or this server's s3.up handler for
        /// the multipart begin and commit steps. When false, they go through NoHttpAmazonS3Client
        /// create-session calls that return a URL plus signed headers. Set from the S3UsePresigned
        /// app setting.
        /// </summary>
        static bool m_UsePresigned = false;
        /// <summary>
        /// When true, GetRealPath(path, info) returns "/" + bucket + "/" + path, built from the
        /// path as passed, in place of the folder-prefixed, encoded key.
        /// </summary>
        static bool m_UsePathUrl = false;
        /// <summary>
        /// When true, directory listings ask S3 for URL-encoded keys from the first request. When
        /// false, they switch to URL encoding only after the SDK fails to unmarshal a response.
        /// </summary>
        static bool mUrlEncodingDir = false;
        /// <summary>
        /// Upper bound on the entry count of a Dir page for which last_modified metadata is loaded;
        /// 0 means no bound. Example: with 500, a page of 300 prefixes and 250 objects (550
        /// entries) skips the metadata read and shows plain S3 times.
        /// </summary>
        static int mMaxMetaCount = 0;

        /// <summary>
        /// Runs once per process, before the class is first used. Each boolean setting is compared
        /// with "true" and "false" ignoring case; any other non-empty value, like an absent one,
        /// leaves the field at false. Every value read is traced, including empty ones.
        /// </summary>
        static S3V4StorageWorker()
        {
            string v = System.Configuration.ConfigurationManager.AppSettings["S3UsePresigned"];
            GladTrace.WriteLine("[s3perf]use presigned setting:" + v);
            if (!string.IsNullOrEmpty(v))
            {
                if (string.Compare(v, "true", true) == 0)
                    m_UsePresigned = true;

                else if (string.Compare(v, "false", true) == 0)
                    m_UsePresigned = false;
            }

             v = System.Configuration.ConfigurationManager.AppSettings["S3UsePathUrl"];
            GladTrace.WriteLine("[s3perf]use UsePathUrl setting:" + v);
            if (!string.IsNullOrEmpty(v))
            {
                if (string.Compare(v, "true", true) == 0)
                    m_UsePathUrl = true;

                else if (string.Compare(v, "false", true) == 0)
                    m_UsePathUrl = false;
            }

             v = System.Configuration.ConfigurationManager.AppSettings["S3UrlEncodingDir"];
             GladTrace.WriteLine("[s3perf]use UrlEncodingDir setting:" + v);
            if (!string.IsNullOrEmpty(v))
            {
                if (string.Compare(v, "true", true) == 0)
                    mUrlEncodingDir = true;

                else if (string.Compare(v, "false", true) == 0)
                    mUrlEncodingDir = false;
            }

            // The app setting key is the field name itself. A value int.Parse cannot read is
            // swallowed, so mMaxMetaCount stays 0 and the limit stays off.
            v = System.Configuration.ConfigurationManager.AppSettings["mMaxMetaCount"];
            GladTrace.WriteLine("[s3perf]use max meta count:" + v);
            if (!string.IsNullOrEmpty(v))
            {
                try
                {
                    int mmc = int.Parse(v);
                    mMaxMetaCount = mmc;
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Optional host-side client. It is null when the worker runs directly inside an HTTP
        /// request, in which case GetHdr reads headers from HttpContext.Current.
        /// </summary>
        private WcfClientLibStorage m_Client = null;

        public S3V4StorageWorker(WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Reads one plain app setting. GetInfoFromHeader uses it for the server's own key, secret
        /// and bucket when the descriptor asks for the default account.
        /// </summary>
        private string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Without m_Client, deletes are never raw. The versioning and trash-bin paths in
        /// DeleteFile, RmDir and MoveFile therefore stay active unless the host client turns them
        /// off.
        /// </summary>
        public bool RawDelete
        {
            get
            {
                if (m_Client != null)
                    return m_Client.RawDelete;
                return false;
            }
        }

        /// <summary>
        /// Defaults to true without m_Client. True makes the client-taking GetRealPath overloads
        /// run the case-insensitive NormalizeKey lookups, which cost one or more extra S3 requests
        /// per path.
        /// </summary>
        public bool ResolveCasePath
        {
            get
            {
                if (m_Client != null)
                    return m_Client.ResolveCasePath;
                return true;
            }
        }

        /// <summary>
        /// Without m_Client the header is URL-decoded, which turns '+' into a space;
        /// GetInfoFromHeader restores '+' in the secret for that reason. A null header value passes
        /// through UrlDecode as null.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[name]);
            return m_Client.GetHdr(name);
        }

        /// <summary>
        /// Returns the bucket-relative path for the request. A non-empty x-glad-altpath header
        /// takes precedence over DefaultPath, and whichever is used loses one leading slash.
        /// Example: altpath "/Docs/a.txt" gives "Docs/a.txt"; with no header, "/x" gives "x", and a
        /// null DefaultPath stays null.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string altPath = null;
            altPath = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(altPath))
            {
                if (altPath.StartsWith("/"))
                {
                    altPath = altPath.Substring(1);
                }
                return altPath;
            }

            if (DefaultPath != null && DefaultPath.StartsWith("/"))
            {
                DefaultPath = DefaultPath.Substring(1);
            }
            return DefaultPath;
        }

        /// <summary>
        /// Builds a StorageInfo from the XML descriptor in x-glad-storeconfig. It returns null when
        /// the header is absent, and every public caller turns null into a forbidden result. An
        /// AccessKeyId of "*" swaps in the configured key, secret and bucket; "*2" swaps in only
        /// key and secret and keeps the descriptor's bucket; any other id is used as given.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo StorageInfo = new StorageInfo();
            string storeconfig = GetHdr("x-glad-storeconfig");
            if (storeconfig == null)
            {
                return null;
            }

            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(storeconfig);
            // UseDefaultConfigAccout records whether the server's own account replaced the
            // descriptor's keys.
            if (gsd.AccessKeyId == "*")
            {
                string accessKey = GetTallanorSetting("AccessKey");
                string secret = GetTallanorSetting("Secret");
                string bucket = GetTallanorSetting("Bucket");
                gsd.AccessKeyId = accessKey;
                gsd.SecretKey = secret;
                gsd.Bucket = bucket;
                StorageInfo.UseDefaultConfigAccout = true;
            }
            else if (gsd.AccessKeyId == "*2")
            {
                string accessKey = GetTallanorSetting("AccessKey");
                string secret = GetTallanorSetting("Secret");
                gsd.AccessKeyId = accessKey;
                gsd.SecretKey = secret;
                StorageInfo.UseDefaultConfigAccout = true;
            }
            else
            {
                StorageInfo.UseDefaultConfigAccout = false;
            }

            // A descriptor that is not already in-place versioned can be switched on for this
            // request by x-glad-inplacever equal to "true", ignoring case. The switch lasts only
            // for this StorageInfo.
            if (!gsd.IsInplaceVersioned())
            {
                string inplacever = GetHdr("x-glad-inplacever");
                if (!string.IsNullOrEmpty(inplacever) && string.Compare(inplacever, "true", true) == 0)
                {
                    gsd.InplaceVersioned = "true";
                }
            }

            GladS3KeyMgr.TranslateS3Key(gsd);
            // TranslateS3Key runs first, so the repair applies to whatever secret it leaves. URL
            // decoding of the header turns every '+' into a space, and this Replace turns spaces
            // back into '+'. The secret must be non-null here.
            gsd.SecretKey = gsd.SecretKey.Replace(" ", "+");
            StorageInfo.GSD = gsd;
            return StorageInfo;
        }

        /// <summary>
        /// Normally returns the encoded, folder-prefixed key from InternalGetRealPath. With
        /// m_UsePathUrl that value is replaced by "/" + bucket + "/" + path, so the folder prefix
        /// and BiDirChar encoding do not appear in that mode. This overload never contacts S3; the
        /// client-taking overloads add case normalization on top of it.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            string realPath = InternalGetRealPath(path, info);
            if (m_UsePathUrl)
            {
                realPath = "/" + info.bucket + "/" + path;
                Trace.WriteLine("[s3v4][pathurl]" + realPath);
            }
            return realPath;
        }

        /// <summary>
        /// Prefixes the descriptor folder, collapses a doubled slash, then applies
        /// BiDirChar.Encode. Example: folder "root/" and path "a.txt" give "root//a.txt", which
        /// becomes "root/a.txt" before encoding. With no info, or an empty folder, only the
        /// encoding is applied.
        /// </summary>
        private static string InternalGetRealPath(string path, StorageInfo info)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                return BiDirChar.Encode(path);
            }

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            return BiDirChar.Encode(path);
        }

        /// <summary>
        /// Builds a client from the config chosen by GetAmazonS3ConfigByStorageInfo. If the secret
        /// equals the literal "{{IAMROLE}}", that client is replaced by one using instance-profile
        /// credentials, with the access key passed as the role name. Callers own the returned
        /// client and dispose it in a using block.
        /// </summary>
        public static AmazonS3Client GetS3Client(StorageInfo StorageInfo)
        {
            AmazonS3Config s3config = GetAmazonS3ConfigByStorageInfo(StorageInfo);
            AmazonS3Client s3Client = new AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, s3config);
            if (StorageInfo.secretkey == "{{IAMROLE}}")
                s3Client = new AmazonS3Client(new InstanceProfileAWSCredentials(StorageInfo.accesskey), s3config);
            return s3Client;
        }

        /// <summary>
        /// Maps the descriptor's region text to a RegionEndpoint; an empty region means USEast1.
        /// Any name not in the list returns null, which sends GetAmazonS3ConfigByStorageInfo to the
        /// unknown-zone config.
        /// </summary>
        private static RegionEndpoint GetRegionEndPoint(StorageInfo StorageInfo)
        {
            string region = StorageInfo.GSD.StorageRegion;
            if (string.IsNullOrEmpty(region))
                return RegionEndpoint.USEast1;

            switch (region)
            {
                case "us-gov-west-1": return RegionEndpoint.USGovCloudWest1;
                case "us-gov-east-1": return RegionEndpoint.USGovCloudEast1;
                case "us-east-1": return RegionEndpoint.USEast1;
                case "us-east-2": return RegionEndpoint.USEast2;
                case "us-west-1": return RegionEndpoint.USWest1;
                case "us-west-2": return RegionEndpoint.USWest2;
                case "ca-central-1": return RegionEndpoint.CACentral1;
                case "ap-south-1": return RegionEndpoint.APSouth1;
                case "ap-northeast-2": return RegionEndpoint.APNortheast2;
                case "ap-southeast-1": return RegionEndpoint.APSoutheast1;
                case "ap-southeast-2": return RegionEndpoint.APSoutheast2;
                case "ap-northeast-1": return RegionEndpoint.APNortheast1;
                case "eu-central-1": return RegionEndpoint.EUCentral1;
                case "eu-west-1": return RegionEndpoint.EUWest1;
                case "eu-west-2": return RegionEndpoint.EUWest2;
                case "eu-south-1": return RegionEndpoint.EUSouth1;
                case "sa-east-1": return RegionEndpoint.SAEast1;
            }
            return null;
        }

        private static AmazonS3Config GetAmazonS3ConfigByStorageInfoForS3Clone(StorageInfo StorageInfo)
        {
            AmazonS3Config s3config = new AmazonS3Config();
            s3config.UseHttp = false;
            if (string.IsNullOrEmpty(StorageInfo.accesspoint))
                return null;

            if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
            {
                s3config.UseHttp = true;
                s3config.ServiceURL = StorageInfo.accesspoint;
            }
            else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
            {
                s3config.UseHttp = true;
                s3config.ServiceURL = StorageInfo.accesspoint;
            }
            return s3config;
        }

        private static AmazonS3Config GetAmazonS3ConfigByStorageInfoForUnknownZone(StorageInfo StorageInfo)
        {
            AmazonS3Config s3config = new AmazonS3Config();
            s3config.UseHttp = false;
            if (string.IsNullOrEmpty(StorageInfo.GSD.StorageRegion))
                StorageInfo.GSD.AccessPoint = "https://s3.us-east-1.amazonaws.com";
            else
                StorageInfo.GSD.AccessPoint = "https://s3." + StorageInfo.GSD.StorageRegion + ".amazonaws.com";

            if (!string.IsNullOrEmpty(StorageInfo.accesspoint))
            {
                if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
                {
                    s3config.UseHttp = true;
                    s3config.ServiceURL = StorageInfo.accesspoint;
                }
                else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
                {
                    s3config.UseHttp = true;
                    s3config.ServiceURL = StorageInfo.accesspoint;
                }
            }
            return s3config;
        }

        /// <summary>
        /// Chooses one of three configs: the clone service config when the descriptor endpoint
        /// contains /glads3clone/g.svc/, the unknown-zone config when the region is not recognised,
        /// and otherwise a regional config. The endpoint must be non-null, since ToLower is called
        /// on it directly.
        /// </summary>
        private static AmazonS3Config GetAmazonS3ConfigByStorageInfo(StorageInfo StorageInfo)
        {
            if (StorageInfo.GSD.Endpoint.ToLower().Contains("/glads3clone/g.svc/"))
                return GetAmazonS3ConfigByStorageInfoForS3Clone(StorageInfo);

            AmazonS3Config s3config = new AmazonS3Config();
            s3config.UseHttp = false;
            s3config.RegionEndpoint = GetRegionEndPoint(StorageInfo);
            if (s3config.RegionEndpoint == null)
                return GetAmazonS3ConfigByStorageInfoForUnknownZone(StorageInfo);

            if (!string.IsNullOrEmpty(StorageInfo.accesspoint))
            {
                if (StorageInfo.accesspoint.ToLower().EndsWith(".s3-accelerate.amazonaws.com"))
                {
                    // An access point ending in .s3-accelerate.amazonaws.com turns on transfer
                    // acceleration on top of the region, and ServiceURL stays unset.
                    s3config.UseAccelerateEndpoint = true;
                }
                // The SDK takes the access point whole, with its scheme and port.
                else if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
                {
                    s3config.UseHttp = true;
                    s3config.ServiceURL = StorageInfo.accesspoint;
                }
                else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
                {
                    s3config.UseHttp = true;
                    s3config.ServiceURL = StorageInfo.accesspoint;
                }
            }
            return s3config;
        }

        #region http multipart
        /// <summary>
        /// Entry point for the s3partcomplete upload step. Without x-glad-uploadpara, which carries
        /// the upload id, it returns an empty UploadResult. Otherwise m_UsePresigned picks the
        /// presigned commit or the session-based commit.
        /// </summary>
        private UploadResult CompletePartUploadFile(string path)
        {
            string para = GetHdr("x-glad-uploadpara");
            UploadResult ur = new UploadResult();
            if (string.IsNullOrEmpty(para))
                return ur;
            if (m_UsePresigned)
                return CompletePartUploadPresigned(path);

            return CompletePartUploadFileNonHttp(path);
        }

        /// <summary>
        /// Entry point for the s3multipart upload step. A non-empty x-glad-uploadpara means one
        /// part of an upload already begun; its absence means the upload is being started. Each
        /// case then splits by m_UsePresigned, giving four possible handlers.
        /// </summary>
        private UploadResult MultiPartUploadFile(string path)
        {
            UploadResult ur = new UploadResult();
            string para = GetHdr("x-glad-uploadpara");

            if (!string.IsNullOrEmpty(para))
            {
                if (m_UsePresigned)
                    return UploadFilePartPresigned(para, path);

                return UploadFilePartNonHttp(para, path); 
            }

            if (m_UsePresigned)
                return BeginMultiPartUploadFilePresigned(path);

           return BeginMultiPartUploadFileNonHttp(path);
        }


        /// <summary>
        /// Starts a multipart upload through NoHttpAmazonS3Client:
        /// InitiateMultipartUploadCreateSession returns a URL and a header set, which are passed
        /// back as ur.Url and ur.Meta with method POST. The key is resolved on a regular client
        /// first. Under in-place versioning, the current object is copied into __vers__ before the
        /// session is created.
        /// </summary>
        private UploadResult BeginMultiPartUploadFileNonHttp(string path)
        {
            UploadResult ur = new UploadResult();
            // The object path is computed before the store header is read. A missing store header
            // yields Status "Forbidden" and no further work.
            path = GetRequestObjectPath(path);
            
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = HttpStatusCode.Forbidden.ToString();
                return ur;
            }

            try
            {
                string RealKey = "";
                using (var client = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                    // Paths holding either fixed marker string, gsync_, __vers__ or g_trashbin get
                    // no version copy. The same exclusion list guards the pre-upload backups in
                    // the other upload paths.
                    if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                    {
                        // BackupFileWithRealPathEx reports success for a failed lookup, a missing
                        // object, an object above its size limit and a version that already
                        // exists. Only a failed copy stops the upload here.
                        Result bresult = BackupFileWithRealPathEx(RealKey, StorageInfo, false, client, null);
                        if (bresult == null || bresult.Success == false)
                        {
                            ur.Reason = bresult.Reason;
                            return ur;
                        }
                    }
                }

                // The NoHttp client comes from GetNoHttpS3Client, which applies the same config
                // and credentials as the regular one. Its create-session call yields the URL and
                // headers that are copied into ur below.
                using (var noHttpClient = GetNoHttpS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    Amazon.S3.Model.InitiateMultipartUploadRequest request = new Amazon.S3.Model.InitiateMultipartUploadRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = RealKey;
                    if (!string.IsNullOrEmpty(contenttype))
                    {
                        request.ContentType = contenttype;
                    }
                    // With data-at-rest encryption, the initiate request carries AES256
                    // server-side encryption.
                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
                    }


                    GetUploadSessionResponse uploadResponse = noHttpClient.InitiateMultipartUploadCreateSession(request);

                    ur.Success = true;
                    ur.Url = uploadResponse.URL;
                    ur.Meta = new List<NamedValue>();

                    // Every returned header except host is handed to the caller as a Meta
                    // name/value pair.
                    foreach (string header in uploadResponse.Headers.Keys)
                    {
                        if (header == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = header;
                        nv.Value = uploadResponse.Headers[header];

                        ur.Meta.Add(nv);
                    }
                    ur.NextStep = "s3multipart";
                    ur.Method = "POST";
                    ur.IsHomeDirectory = true;

                    // ur.Success was set just above, so this block always runs. It scans Meta
                    // ignoring case, then adds empty Content-Type and Date entries to Meta, and an
                    // empty Content-MD5 entry to Para, for whichever name is absent.
                    if (ur.Success)
                    {
                        bool bContentTyupe = false;
                        bool bMd5 = false;
                        bool bDate = false;

                        foreach (NamedValue nv in ur.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                bContentTyupe = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                bMd5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                bDate = true;
                            }
                        }
                        //If not we add it to avoid security check error
                        if (bContentTyupe == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                        if (bMd5 == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ur.Para.Add(nv);
                        }
                        if (bDate == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported as Status "fail" with the exception message in NextStep,
                // not in Reason.
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }

        /// <summary>
        /// Creates the signed request for one part. up is split on ';' and needs at least three
        /// fields: field 0 is the part number and field 2 the upload id; fewer fields return an
        /// empty UploadResult. Example: "3;x;abc" signs part 3 of upload "abc". No version copy is
        /// made here, because the begin step already made one.
        /// </summary>
        private UploadResult UploadFilePartNonHttp(string up, string path)
        {
            UploadResult ur = new UploadResult();
            string[] paras = up.Split(new char[] { ';' });
            if (paras.Length < 3)
                return ur;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = HttpStatusCode.Forbidden.ToString();
                return ur;
            }

            try
            {
                string RealKey = "";


                using (var client = GetS3Client(StorageInfo))
                {
                    // This client only resolves the key; it is disposed before the session client
                    // is built.
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                }

                using (var noHttpClient = GetNoHttpS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    Amazon.S3.UploadPartCreateSessionRequest reuqest = new UploadPartCreateSessionRequest();
                    reuqest.BucketName = StorageInfo.bucket;
                    reuqest.Key = RealKey;
                    // int.Parse throws on a non-numeric part number, and the catch below reports
                    // that as Status "fail".
                    reuqest.PartNumber = int.Parse(paras[0]);
                    reuqest.UploadId = paras[2];

                    GetUploadSessionResponse uploadResponse = noHttpClient.UploadPartCreateSession(reuqest);

                    ur.Success = true;

                    ur.Url = uploadResponse.URL;
                    ur.Meta = new List<NamedValue>();

                    foreach (string header in uploadResponse.Headers.Keys)
                    {
                        if (header == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = header;
                        nv.Value = uploadResponse.Headers[header];

                        ur.Meta.Add(nv);
                    }
                    ur.NextStep = "s3multipart-part";
                    ur.Method = "PUT";
                    ur.IsHomeDirectory = true;

                    if (ur.Success)
                    {
                        bool bContentTyupe = false;
                        bool bMd5 = false;
                        bool bDate = false;

                        foreach (NamedValue nv in ur.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                bContentTyupe = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                bMd5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                bDate = true;
                            }
                        }
                        //If not we add it to avoid security check error
                        if (bContentTyupe == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                        if (bMd5 == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ur.Para.Add(nv);
                        }
                        if (bDate == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }

        /// <summary>
        /// Signs the complete-upload request for the caller, using the whole x-glad-uploadpara
        /// value as the upload id. No part list is added to the request here. The returned headers
        /// go through the same placeholder step as in the other session methods.
        /// </summary>
        private UploadResult CompletePartUploadFileNonHttp(string path)
        {
            string para = GetHdr("x-glad-uploadpara");
            UploadResult ur = new UploadResult();
            if (string.IsNullOrEmpty(para))
                return ur;
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = HttpStatusCode.Forbidden.ToString();
                return ur;
            }

            try
            {
                string RealKey = "";

                using (var client = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                }
                using (var noHttpClient = GetNoHttpS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    Amazon.S3.CompleteMultipartUploadCreateSessionRequest reuqest = new CompleteMultipartUploadCreateSessionRequest();
                    reuqest.BucketName = StorageInfo.bucket;
                    reuqest.Key = RealKey;
                    // The header holds only the upload id in this step, unlike the part step,
                    // where the id is field 2 of a ';' list.
                    reuqest.UploadId = para;

                    GetUploadSessionResponse uploadResponse = noHttpClient.CompleteMultipartUploadCreateSession(reuqest);

                    ur.Success = true;

                    ur.Url = uploadResponse.URL;
                    ur.Meta = new List<NamedValue>();
                    ur.NextStep = "s3multipart-part";
                    ur.Method = "POST";

                    foreach (string header in uploadResponse.Headers.Keys)
                    {
                        if (header == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = header;
                        nv.Value = uploadResponse.Headers[header];
                        ur.Meta.Add(nv);
                    }
                    ur.IsHomeDirectory = true;

                    if (ur.Success)
                    {
                        bool bContentTyupe = false;
                        bool bMd5 = false;
                        bool bDate = false;

                        foreach (NamedValue nv in ur.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                bContentTyupe = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                bMd5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                bDate = true;
                            }
                        }
                        //If not we add it to avoid security check error
                        if (bContentTyupe == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                        if (bMd5 == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ur.Para.Add(nv);
                        }
                        if (bDate == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }


        /// <summary>
        /// Presigned variant of the begin step. It calls InitiateMultipartUpload itself, then
        /// points the caller at this server's s3.up handler with headers giving the upload id,
        /// method "begin", bucket, target key and a zero Content-Length. The pre-upload version
        /// copy follows the same rules as the session-based begin.
        /// </summary>
        private UploadResult BeginMultiPartUploadFilePresigned(string path)
        {
            UploadResult ur = new UploadResult();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = HttpStatusCode.Forbidden.ToString();
                return ur;
            }

            try
            {
                string RealKey = "";

                using (var client = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                    if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                    {
                        Result bresult = BackupFileWithRealPathEx(RealKey, StorageInfo, false, client, null);
                        if (bresult == null || bresult.Success == false)
                        {
                            ur.Reason = bresult.Reason;
                            return ur;
                        }
                    }
                }

                // A second client is opened for the initiate call; the first was disposed when its
                // using block ended.
                using (var AmazonS3Client = GetS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    Amazon.S3.Model.InitiateMultipartUploadRequest request = new Amazon.S3.Model.InitiateMultipartUploadRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = RealKey;
                    if (!string.IsNullOrEmpty(contenttype))
                        request.ContentType = contenttype;
                    if (StorageInfo.GSD.DataAtRestEncryption)
                        request.ServerSideEncryptionMethod = Amazon.S3.ServerSideEncryptionMethod.AES256;

                    Amazon.S3.Model.InitiateMultipartUploadResponse respone = AmazonS3Client.InitiateMultipartUpload(request);

                    ur.Success = true;

                    ur.IsHomeDirectory = true;
                    // ur.Url is this server's own handler, not the S3 endpoint, so the caller's
                    // next request returns through S3HandlerDNS.
                    ur.Url = S3HandlerDNS;
                    ur.Meta = new List<NamedValue>();
                    NamedValue nv = new NamedValue();
                    nv.Name = "x-glad-uploadid";
                    nv.Value = respone.UploadId;
                    ur.Meta.Add(nv);

                    nv = new NamedValue();
                    nv.Name = "x-glad-s3method";
                    nv.Value = "begin";
                    ur.Meta.Add(nv);

                    nv = new NamedValue();
                    nv.Name = "x-glad-bucket";
                    nv.Value = StorageInfo.bucket;
                    ur.Meta.Add(nv);

                    nv = new NamedValue();
                    nv.Name = "x-glad-target";
                    nv.Value = RealKey;
                    ur.Meta.Add(nv);

                    nv = new NamedValue();
                    nv.Name = "Content-Length";
                    nv.Value = "0";

                    ur.Meta.Add(nv);
                    ur.NextStep = "s3multipart";
                    ur.Method = "POST";
                }
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }

        /// <summary>
        /// Signs a PUT URL for one part, valid ten minutes from local now. It reads the same
        /// "part;…;uploadId" format as UploadFilePartNonHttp. The key is resolved on its own
        /// client, which is disposed before the signing client is created.
        /// </summary>
        private UploadResult UploadFilePartPresigned(string up, string path)
        {
            UploadResult ur = new UploadResult();
            string[] paras = up.Split(new char[] { ';' });
            if (paras.Length < 3)
                return ur;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = HttpStatusCode.Forbidden.ToString();
                return ur;
            }

            try
            {
                string RealKey = "";

                using (var client = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                }

                using (var AmazonS3Client = GetS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    // PartNumber and UploadId are part of the signed URL, so the PUT uploads
                    // exactly that part of that upload.
                    Amazon.S3.Model.GetPreSignedUrlRequest gpsur = new Amazon.S3.Model.GetPreSignedUrlRequest()
                    {
                        BucketName = StorageInfo.bucket,
                        Key = RealKey,
                        Verb = HttpVerb.PUT,
                        Expires = DateTime.Now.AddMinutes(10),
                        PartNumber = int.Parse(paras[0]),
                        UploadId = paras[2]
                    };

                    if (!string.IsNullOrEmpty(contenttype))
                        gpsur.ContentType = contenttype;
                    // A part takes the server-side encryption its upload began with (InitiateMultipartUpload);
                    // S3 refuses the encryption header on a part.
                    ur.NextStep = "s3multipart-part";
                    ur.Method = "PUT";
                    ur.IsHomeDirectory = true;
                    ur.Success = true;
                    ur.Url = AmazonS3Client.GetPreSignedURL(gpsur);
                    return ur;
                }
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }


        /// <summary>
        /// Presigned commit. Apart from key resolution it calls no S3 operation. It returns the
        /// s3.up handler URL with the target key, method "commit" and the upload id. It also adds
        /// the store descriptor, compressed and then sealed by AccessTicket.Encrypt with the
        /// SIXTY_MIN timeout.
        /// </summary>
        private UploadResult CompletePartUploadPresigned(string path)
        {
            string para = GetHdr("x-glad-uploadpara");
            UploadResult ur = new UploadResult();
            if (string.IsNullOrEmpty(para))
                return ur;
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = HttpStatusCode.Forbidden.ToString();
                return ur;
            }

            try
            {
                string RealKey = "";

                using (var client = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                }

                ur.Success = true;
                ur.Url = S3HandlerDNS;

                ur.NextStep = "s3multipart-part";
                ur.Method = "PUT";
                ur.Meta = new List<NamedValue>();

                NamedValue nv = new NamedValue();
                nv.Name = "x-glad-target";
                nv.Value = RealKey;
                ur.Meta.Add(nv);

                nv = new NamedValue();
                nv.Name = "x-glad-s3method";
                nv.Value = "commit";
                ur.Meta.Add(nv);

                nv = new NamedValue();
                nv.Name = "x-glad-uploadid";
                nv.Value = para;
                ur.Meta.Add(nv);

                string storeconfig = GetHdr("x-glad-storeconfig");
                // The raw descriptor header is compressed before it is encrypted into
                // x-glad-targetstore.
                storeconfig = StringCompressor.CompressStorageDesc(storeconfig);
                nv = new NamedValue();
                nv.Name = "x-glad-targetstore";
                nv.Value = AccessTicket.Encrypt(storeconfig, (int)ACCESS_TICKET_TIMEOUT.SIXTY_MIN);
                ur.Meta.Add(nv);
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }
        #endregion


        /// <summary>
        /// Absolute URL of this server's s3.up upload handler: the result of GetExternalDNS
        /// followed by "/storage/s3.up".
        /// </summary>
        private string S3HandlerDNS { get { return GetExternalDNS() + "/storage/s3.up"; } }

        /// <summary>
        /// Picks the scheme and host a caller should use to reach this server. With the default
        /// load balancer disabled, it tries the base URI of the current WCF request first and then
        /// the x-glad-incomingdns header. Otherwise, or when neither yields a value, it uses the
        /// current load-balancer node's m_ExtDNS. An http value is upgraded to https when the
        /// group_policy setting ForceClientSSL is "true", ignoring case.
        /// </summary>
        private string GetExternalDNS(){
            Trace.WriteLine("[s3v4]:GetExternalDNS");

            string ExtDNS;

            if (LoadBalancer.DisableDefaultLB)
            {
                Trace.WriteLine("[s3v4]:GetExternalDNS: no default lb");

                string incomingDns;
                try
                {
                    if (WebOperationContext.Current != null)
                    {
                        Uri uri = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.BaseUri;

                        incomingDns = uri.Scheme + "://" + uri.DnsSafeHost;

                        //likely local only or dev appliance
                        if (string.Compare(uri.DnsSafeHost, "localhost", true) == 0 || uri.IsLoopback)
                        {
                            // Loopback and localhost answers are returned as they are, without the
                            // ForceClientSSL upgrade.
                            Trace.WriteLine("[s3v4]:GetExternalDNS, local host:[" + incomingDns + "]");
                            return incomingDns;
                        }

                        Trace.WriteLine("[s3v4]:GetExternalDNS:[" + incomingDns + "]");
                        if (incomingDns.ToLower().StartsWith("http:"))
                        {
                            // ForceClientSSL is read from the group_policy section on each call;
                            // no value is cached.
                            string force_ssl = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                            Trace.WriteLine("[s3v4]:GetExternalDNS:" + incomingDns + "," + force_ssl);
                            if (!string.IsNullOrEmpty(force_ssl) && string.Compare(force_ssl, "true", true) == 0)
                            {
                                Trace.WriteLine("[s3v4]:GetExternalDNS, force ssl:" + incomingDns + "," + force_ssl);
                                incomingDns = "https://"+ uri.DnsSafeHost;
                            }
                        }

                        return incomingDns;
                    }
                }
                catch (System.Exception)
                {
                }

                // Reached when there is no WCF context or reading it threw. The header value is
                // returned as given, apart from the http-to-https swap.
                incomingDns = GetHdr("x-glad-incomingdns");
                if (!string.IsNullOrEmpty(incomingDns))
                {
                    Trace.WriteLine("[s3v4]:GetExternalDNS-passed in:[" + incomingDns + "]");
                    if (incomingDns.ToLower().StartsWith("http:"))
                    {
                        string force_ssl = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                        Trace.WriteLine("[s3v4]:GetExternalDNS:" + incomingDns + "," + force_ssl);
                        if (!string.IsNullOrEmpty(force_ssl) && string.Compare(force_ssl, "true", true) == 0)
                        {
                            Trace.WriteLine("[s3v4]:GetExternalDNS, force ssl:" + incomingDns + "," + force_ssl);
                            incomingDns = incomingDns.Replace("http:", "https:");
                        }
                    }
                    return incomingDns;
                }

            }

            // m_ExtDNS must be non-null here, because StartsWith is called on it directly.
            ExtDNS = LoadBalancer.GetCurrentNode().m_ExtDNS;
            Trace.WriteLine("[s3v4]:GetExternalDNS, get lb setting:" + ExtDNS);
            
            if (ExtDNS.StartsWith("http:"))
            {
                string force_ssl = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                //this has to be https
                Trace.WriteLine("[s3v4]:use lb setting:" + ExtDNS + "," + force_ssl);
                if (!string.IsNullOrEmpty(force_ssl) && string.Compare(force_ssl, "true", true) == 0)
                {
                    ExtDNS = ExtDNS.Replace("http:", "https:");
                    Trace.WriteLine("[s3v4]:GetExternalDNS, use lb setting, force ssl:" + ExtDNS + "," + force_ssl);
                }
            }
            return ExtDNS;
        }

        /// <summary>
        /// Same config and credential rules as GetS3Client, for the client whose create-session
        /// calls return a URL and headers. fixHttpHandler runs after whichever constructor was
        /// used, so it also applies to the instance-profile client.
        /// </summary>
        private static NoHttpAmazonS3Client GetNoHttpS3Client(StorageInfo StorageInfo)
        {
            AmazonS3Config s3config = GetAmazonS3ConfigByStorageInfo(StorageInfo);
            NoHttpAmazonS3Client s3Client = new NoHttpAmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, s3config);
            if (StorageInfo.secretkey == "{{IAMROLE}}")
                s3Client = new NoHttpAmazonS3Client(new InstanceProfileAWSCredentials(StorageInfo.accesskey), s3config);
            s3Client.fixHttpHandler();
            return s3Client;
        }

        #region ux
        /// <summary>
        /// Setup-screen helper that reaches any endpoint with explicit credentials, independent of
        /// request headers. ServiceURL is always the given access point, and no region is set.
        /// </summary>
        public static AmazonS3Client GetS3Client(string AccessPoint, string Key, string Secret)
        {
            AmazonS3Config s3config = new AmazonS3Config();
            s3config.UseHttp = false;

            s3config.ServiceURL = AccessPoint;

            if (AccessPoint.ToLower().StartsWith("https://"))
                s3config.UseHttp = true;

            return new AmazonS3Client(Key, Secret, s3config);
        }

        /// <summary>
        /// Returns bucket names for a picker. Entry 0 is always the "{Create New Bucket}"
        /// placeholder, so an account with no buckets still yields one element.
        /// </summary>
        public static List<string> ListBuckets(string AccessPoint, string Key, string Secret)
        {
            AmazonS3Client s3Client = GetS3Client(AccessPoint, Key, Secret);

            List<string> buckets = new List<string>();
            buckets.Add("{Create New Bucket}");

            Amazon.S3.Model.ListBucketsRequest request = new ListBucketsRequest();
            Amazon.S3.Model.ListBucketsResponse response = s3Client.ListBuckets();
            foreach (S3Bucket bucket in response.Buckets)
            {
                buckets.Add(bucket.BucketName);
            }
            return buckets;
        }

        /// <summary>
        /// Lists the top-level folders of a bucket through the "/" delimiter, from one page of
        /// results. Entry 0 is the root placeholder, and each common prefix loses its trailing
        /// slash. Example: "photos/" is shown as "photos".
        /// </summary>
        public static List<string> ListFolders(string AccessPoint, string Key, string Secret, string BucketName)
        {
            AmazonS3Client s3Client = GetS3Client(AccessPoint, Key, Secret);

            List<string> folders = new List<string>();
            folders.Add("blank - {root folder}");
            Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
            request.BucketName = BucketName;
            request.Delimiter = "/";
            Amazon.S3.Model.ListObjectsResponse response = s3Client.ListObjects(request);
            foreach (string prefix in response.CommonPrefixes)
            {
                string prefix_t = prefix;
                if (prefix_t.EndsWith("/"))
                {
                    prefix_t = prefix_t.Substring(0, prefix_t.Length - 1);
                }
                folders.Add(prefix_t);
            }


            return folders;
        }

        /// <summary>
        /// Creates the bucket in the S3Region.US location. The response is not inspected, so
        /// failures surface only as SDK exceptions to the caller.
        /// </summary>
        public static void CreateBucket(string AccessPoint, string Key, string Secret, string BucketName)
        {
            AmazonS3Client s3Client = GetS3Client(AccessPoint, Key, Secret);

            Amazon.S3.Model.PutBucketRequest request = new PutBucketRequest();
            request.BucketName = BucketName;
            request.BucketRegion = S3Region.US;
            Amazon.S3.Model.PutBucketResponse response = s3Client.PutBucket(request);
        }
        #endregion ux

        #region v6.x api

        /// <summary>
        /// Locking is not available on this backend. This call and the three below return a Result
        /// whose Reason is ERROR_ACTION_NOT_SUPPORTED, with Success left unset.
        /// </summary>
        public Result LockFile(string path)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.ERROR_ACTION_NOT_SUPPORTED.ToString();
            return result;
        }

        public Result UnlockFile(string lockid)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.ERROR_ACTION_NOT_SUPPORTED.ToString();
            return result;
        }

        public Result RefreshFileLock(string lockid)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.ERROR_ACTION_NOT_SUPPORTED.ToString();
            return result;
        }

        public Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname)
        {
            Result result = new Result();
            result.Reason = FAILED_REASON.ERROR_ACTION_NOT_SUPPORTED.ToString();
            return result;
        }

        /// <summary>
        /// Sums the sizes of all objects under the folder's prefix, walking pages with Marker and
        /// NextMarker. It returns -4 when the store header is absent and -5 on any failure after
        /// that; an empty folder returns 0. Example: objects of 10, 20 and 30 bytes across two
        /// pages return 60.
        /// </summary>
        public long CalulateFolderStorageSize(string path)
        {
            string marker = null;
            long size = 0;

            StorageInfo StorageInfo = GetInfoFromHeader();
            if(StorageInfo == null)
                return -4;

            using (var client = GetS3Client(StorageInfo))
            {
                try
                {
                    string realPath = GetRealPath(GetRequestObjectPath(path), StorageInfo, client);

                    // The trailing slash keeps siblings out of the count: the prefix "a/b" alone
                    // would also match "a/bc.txt".
                    if(realPath.EndsWith("/") == false)
                    {
                        realPath = realPath + "/";
                    }

                    do
                    {
                        if (string.IsNullOrEmpty(marker))
                            Trace.WriteLine("[DTSS][batch][load]begin");
                        else
                            Trace.WriteLine("[DTSS][batch][load]contd:" + marker);

                        Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                        request.BucketName = StorageInfo.bucket;
                        request.Prefix = realPath;

                        if (!string.IsNullOrEmpty(marker))
                            request.Marker = marker;

                        Amazon.S3.Model.ListObjectsResponse response = null;
                        try
                        {
                            response = client.ListObjects(request);
                        }
                        catch (AmazonUnmarshallingException)
                        {
                            // A response the SDK cannot parse is requested once more with
                            // URL-encoded keys. A second failure reaches the outer catch, which
                            // returns -5.
                            request.Encoding = EncodingType.Url;
                            response = client.ListObjects(request);
                        }
                        // NextMarker is empty on the last page, which ends the loop.
                        marker = response.NextMarker;
                        foreach (S3Object obj in response.S3Objects)
                        {
                            try
                            {
                                size = size + obj.Size;
                            }
                            catch (Exception)
                            {
                            }
                        }

                    } while (!string.IsNullOrEmpty(marker));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[DTSS][batch]excep:" +  ex.Message);
                    return -5;
                }
            }
            return size;
        }

        /// <summary>
        /// Deletes every object under the folder's prefix, page by page, and returns the total size
        /// of the objects it listed. It uses the same -4 and -5 codes as CalulateFolderStorageSize.
        /// Delete failures are traced and do not stop the loop or change the returned size.
        /// </summary>
        public long PurgeFolderStorage(string path)
        {
            string marker = null;
            long size = 0;

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
                return -4;

            using (var client = GetS3Client(StorageInfo))
            {
                try
                {
                    string realPath = GetRealPath(GetRequestObjectPath(path), StorageInfo, client);
                    if (realPath.EndsWith("/") == false)
                    {
                        realPath = realPath + "/";
                    }
                    do
                    {
                        Amazon.S3.Model.ListObjectsRequest request = new Amazon.S3.Model.ListObjectsRequest();
                        request.BucketName = StorageInfo.bucket;

                        request.Prefix = realPath;

                        if (!string.IsNullOrEmpty(marker))
                            request.Marker = marker;

                        ListObjectsResponse response = null;

                        try
                        {
                            response = client.ListObjects(request);
                        }
                        catch (AmazonUnmarshallingException)
                        {
                            request.Encoding = EncodingType.Url;
                            response = client.ListObjects(request);
                        }

                        // The marker is read before the batch delete, so the next request starts
                        // after this page's last key even though those keys are removed.
                        marker = response.NextMarker;

                        if(string.IsNullOrEmpty(marker))
                            Trace.WriteLine("[DTSS][batchpurge][load]begin:" + response.MaxKeys);
                        else
                            Trace.WriteLine("[DTSS][batchpurge][load]contd:" + response.MaxKeys + ", " + marker);

                        DeleteObjectsRequest req = new DeleteObjectsRequest();
                        req.BucketName = StorageInfo.bucket;
                        // Quiet mode makes S3 report only the keys it failed to delete.
                        req.Quiet = true;

                        
                        foreach (S3Object obj in response.S3Objects)
                        {
                            try
                            {
                                size = size + obj.Size;
                                // Keys outside the prefix are traced and left in place.
                                if (obj.Key.StartsWith(realPath))
                                {
                                    req.AddKey(obj.Key);
                                }
                                else
                                {
                                    Trace.WriteLine("[DTSS][batchpurge][bad]" + obj.Key);                                    
                                }

                            }
                            catch (Exception)
                            {
                            }
                        }

                        try
                        {
                            int count = req.Objects.Count;
                            Trace.WriteLine("[DTSS][batchpurge][deletecount]" + count);
                            // An empty batch is not sent. An error whose message contains "does
                            // not exist" is ignored; any other error is traced by the catches
                            // below, and the next page is still processed.
                            if(count != 0)
                            {
                                try
                                {
                                    var deleteReq = client.DeleteObjects(req);
                                }
                                catch(Exception dd)
                                {
                                    if (!dd.Message.Contains("does not exist"))
                                        throw dd;
                                }
                            }
                        }
                        catch (DeleteObjectsException ddexp)
                        {
                            Trace.WriteLine("[DTSS][batchpurge][delete]excep:" + ddexp.Message + "," + ddexp.ErrorCode);
                        }
                        catch (Exception ddexp)
                        {
                            Trace.WriteLine("[DTSS][batchpurge][delete]excep1:" + ddexp.Message);
                        }
                    } while (!string.IsNullOrEmpty(marker));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[DTSS][batchpurge]excep:" + ex.Message);
                    return -5;
                }
            }
            return size;
        }

        /// <summary>
        /// Stores "&lt;UTC time in u format&gt;|&lt;Id&gt;" under the file's last_updater meta; the
        /// S3 object is not touched. GetVersionList later splits this value on '|' into the time
        /// and the updater Guid.
        /// </summary>
        public Result SetLastUpdaterId(string path, string Id)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (var client = GetS3Client(StorageInfo))
                {

                    path = GetRealPath(path, StorageInfo, client, false);
                    GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, path, DateTime.Now.ToUniversalTime().ToString("u") + "|" + Id, "last_updater");
                    result.Success = true;
                }
            }
            catch (AmazonS3Exception ex)
            {
                result.Reason = ex.Message;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Rolls each file directly in a folder back to its state at RestoreTime. It lists the
        /// folder with meta, merges the __vers__ entries in through InternalAdjustDirResult, and
        /// calls RestorePreviousFile for each file against the cutoff ticks. Subfolders are not
        /// descended into; their names are joined by '|' in Context. Context1 returns how many
        /// files went through RestorePreviousFile.
        /// </summary>
        public Result RestoreFolder(string path, string RestoreTime, bool Recursive)
        {
            Result result = new Result();

            Trace.WriteLine("[s3v4][RestoreFolder]:" + path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            path = GetRequestObjectPath(path);

            try
            {
                int count = 0;
                // Formatting as "u" and parsing back drops any fraction of a second, so rver is
                // the tick count of a whole-second time.
                DateTime dt = DateTime.Parse(RestoreTime);
                dt = dt.ToUniversalTime();
                string dtStr = dt.ToString("u");
                dt = DateTime.Parse(dtStr);

                long rver = dt.Ticks;

                Trace.WriteLine("[s3v4][RestoreFolder]:" + path  + "," + dtStr + "," + rver);
                
                result.Context = "";
                // LoadMeta true attaches the last_modified and last_delete meta.
                // RestorePreviousDeletedFile compares the resulting LastDeleteTick with rver.
                List<FileNode> contents = ListContent(path, StorageInfo, true);
                if (contents == null)
                {
                    Trace.WriteLine("[s3v4][RestoreFolder], bad dir result:" + path + "," + dtStr + "," + rver);
                    result.Reason = FAILED_REASON.ERROR_DIR_INTERNAL_ERROR.ToString();
                    return result;
                }
                InternalAdjustDirResult(contents, path, StorageInfo);

                //x-glad-filter handling - used to purge contents in a folder from the downloadable package
                string filter = GetHdr("x-glad-filter");

                List<string> purgeItems = new List<string>();
                foreach (FileNode fn in contents)
                {
                    if (fn.IsFolder)
                    {
                        if (!string.IsNullOrEmpty(result.Context))
                            result.Context += "|";

                        result.Context += fn.Key;
                    }
                    else
                    {
                        // Live files have no OrigKey yet, so the display key stands in for it.
                        // This lets purge items be addressed the same way for live and version
                        // entries.
                        if (string.IsNullOrEmpty(fn.OrigKey))
                            fn.OrigKey = fn.Key;

                        if (!string.IsNullOrEmpty(filter))
                        {
                            // A file whose name contains the x-glad-filter text is moved into
                            // __vers__ instead of restored. Example: filter "~tmp" purges
                            // "a~tmp.doc" and restores "a.doc".
                            if (fn.Key.Contains(filter))
                            {
                                Trace.WriteLine("[s3v4][RestoreFolder]add purge item:" + path + "," + fn.Key);
                                purgeItems.Add(fn.OrigKey);
                                continue;
                            }
                        }


                        // The first failing file ends the call with "<name>,<reason>". Files
                        // already restored stay restored, and purge items gathered so far are not
                        // processed.
                        Result rresult = RestorePreviousFile(path, fn, rver, StorageInfo);
                        if (!rresult.Success)
                        {
                            result.Reason = fn.Key + "," + rresult.Reason;
                            return result;
                        }
                        count++;
                    }
                }

                //do purge
                foreach (string p in purgeItems)
                {
                    Result presult = null;

                    // Purge keys are relative to the folder, so the folder is prefixed unless the
                    // restore is at the root. Purge failures are only traced and do not change the
                    // result.
                    if (string.IsNullOrEmpty(path))
                        presult = BackupFileForDelete(p, StorageInfo, false);
                    else
                        presult = BackupFileForDelete(path + "/" + p, StorageInfo, false);

                    if (presult == null)
                    {
                        Trace.WriteLine("[s3v4][RestoreFolder]purge item failed:" + path + "," + p);
                    }
                    else if (!presult.Success)
                    {
                        Trace.WriteLine("[s3v4][RestoreFolder]purge item failed:" + path + "," + p + "," + presult.Reason);
                    }
                    else
                    {
                        Trace.WriteLine("[s3v4][RestoreFolder]purge item:" + path + "," + p);
                    }

                }

                result.Context1 = "" + count;
                result.Success = true;

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Copies within the bucket using GetRealPath(path, info) only, without case normalization,
        /// then copies the GladDBFileMeta entries to the new key. Any error becomes Reason, with
        /// Success left unset.
        /// </summary>
        public Result InternalCopyFile(string File, string newname, StorageInfo StorageInfo)
        {
            Result result = new Result();
            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    File = GetRealPath(File, StorageInfo);
                    newname = GetRealPath(newname, StorageInfo);
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, File, newname);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes one object and all its meta. Success is set only when the SDK returned a
        /// response; the meta is removed in either case once the delete call returns.
        /// </summary>
        public Result InternalDeleteFile(string File, StorageInfo StorageInfo)
        {
            Result result = new Result();
            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = GetRealPath(File, StorageInfo);
                    Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);

                    GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, request.Key);
                    if (response != null)
                    {
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        public Result InternalBackupFileForDeleteWithTag(string path, StorageInfo StorageInfo, string LastUpload, string UserId)
        {
            Trace.WriteLine("[s3v4][InternalBackupFileForDeleteWithTag]" + path);
            string versionPath;
            int lastpos = path.LastIndexOf('/');
            if (lastpos == -1)
            {
                versionPath = "__vers__/" + path;
            }
            else
            {
                versionPath = path.Substring(0, lastpos) + "/__vers__/" + path.Substring(lastpos + 1);
            }

            versionPath += "@@" + DateTime.Parse(LastUpload).Ticks;

            Result result = InternalCopyFile(path, versionPath, StorageInfo);
            if (!result.Success)
            {
                Trace.WriteLine("[s3v4][InternalBackupFileForDeleteWithTag]copy failed:" + path + "," + versionPath + "," + result.Reason);
                return result;
            }

            result = InternalDeleteFile(path, StorageInfo);
            Trace.WriteLine("[s3v4][InternalBackupFileForDeleteWithTag]copy failed:" + path + "," + versionPath + "," + result.Success.ToString() + "," + result.Reason);
            return result;
        }

        //For new versioning, now do fine with rver
        private Result RestorePreviousDeletedFile(string Folder, FileNode fn, long rver, StorageInfo StorageInfo)
        {
            // Restores the newest version older than the cutoff. InternalAdjustDirResult keeps
            // VerList newest first, so the loop stops at the first entry whose Version is below
            // rver. That entry is copied back only if it was never marked deleted or was marked
            // after the cutoff. Example: versions 900, 600 and 300 with rver 700 select 600. An
            // empty VerList, or no entry below the cutoff, counts as success.
            Result result = new Result();

            Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile:" + Folder + "," + fn.Key);

            if (fn.VerList == null || fn.VerList.Count == 0)
            {
                result.Success = true;
                return result;
            }

            for (int i = 0; i < fn.VerList.Count; i++)
            {
                Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile:" + Folder + "/" + "__vers__" + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);

                if (fn.VerList[i].Version < rver)
                {
                    Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile, match-1:" + Folder + "/" + "__vers__" + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);
                    // A LastDeleteTick of 0 means the version never had a delete mark. A mark
                    // later than the cutoff means the file still existed at the restore time.
                    if (fn.VerList[i].LastDeleteTick == 0 || fn.VerList[i].LastDeleteTick > rver)
                    {
                        Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousDeletedFile, match-2:" + Folder + "/" + "__vers__" + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + rver + "," + fn.VerList[i].Version + "," + fn.VerList[i].LastDeleteTick);
                        string prefix = string.IsNullOrEmpty(Folder) ? "" : Folder + "/";
                        // Copies "<folder>/__vers__/<name>@@<ticks>" back to "<folder>/<name>";
                        // the version entry stays where it is.
                        Result copyresult = InternalCopyFile(prefix + "__vers__" + "/" + fn.VerList[i].OrigKey, prefix + fn.Key, StorageInfo);
                        if (!copyresult.Success)
                        {
                            Trace.WriteLine("[s3v4][RestorePreviousDeletedFile], not success:" + Folder + "/" + "__vers__" + "/" + fn.VerList[i].OrigKey + "," + Folder + "/" + fn.Key + "," + copyresult.Reason);
                            return copyresult;
                        }
                    }
                    // Only the newest pre-cutoff version is considered. If it is skipped because
                    // of its delete mark, older versions are not tried.
                    result.Success = true;
                    return result;
                }
            }
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Decides the action for one file in a point-in-time folder restore. A file known only
        /// from __vers__ (LastOp 'd') gets its pre-cutoff version copied back. A live file newer
        /// than the cutoff is first moved into __vers__ and then replaced the same way. An older
        /// live file is left alone. Example: with a cutoff of 10:00, a file written at 11:00 is
        /// moved aside and its newest version from before 10:00 is restored.
        /// </summary>
        private Result RestorePreviousFile(string Folder, FileNode fn, long rver, StorageInfo StorageInfo)
        {
            Result result = new Result();
            string uid = GetHdr("x-glad-userid");

            Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousFile:" + Folder + "," + fn.Key + "," + fn.LastModified + "," + fn.LastUpload + "," + fn.Version + "," + rver);

            if (fn.LastOp == 'd')
            {
                return RestorePreviousDeletedFile(Folder, fn, rver, StorageInfo);
            }

            if (fn.Version > rver) //need to delete current
            {
                Trace.WriteLine("[s3v4][RestoreFolder]RestorePreviousFile, current file too new:" + Folder + "," + fn.Key + "," + fn.Version + "," + rver);

                Result backup;
                if (string.IsNullOrEmpty(Folder)) //don't attach initial slash
                    backup = InternalBackupFileForDeleteWithTag(fn.Key, StorageInfo, fn.LastUpload, uid);
                else
                    backup = InternalBackupFileForDeleteWithTag(Folder + "/" + fn.Key, StorageInfo, fn.LastUpload, uid);
                // A failed move is returned as it is, so no older version is copied over the file.
                if (backup == null || backup.Success != true)
                    return backup;

                return RestorePreviousDeletedFile(Folder, fn, rver, StorageInfo);
            }

            result.Success = true;
            return result;
        }

        private void InternalAdjustDirResult(List<FileNode> Contents, string folder, StorageInfo StorageInfo)
        {
            //this is used by the folder restore call

            if (folder == "")
                folder = "__vers__/";
            else
                folder += "/__vers__/";

            //only need to get file level responses
            List<FileNode> newContent = ListContent(folder, StorageInfo, true);
            // ListContent swallows errors and returns an empty list, so a failed version listing
            // looks the same as having no versions.
            if (newContent.Count == 0)
                return;

            Dictionary<string, FileNode> fnDir = new Dictionary<string, FileNode>();

            foreach (FileNode fn in Contents)
            {
                fnDir[fn.Key] = fn;
            }

            foreach (FileNode fn in newContent)
            {
                try
                {
                    //old.txt@@135944565059880054
                    //patch.txt@@635944902240423753
                    string[] parts = fn.Key.Split(new char[] { '@' });
                    // Example: "patch.txt@@635944902240423753" splits into "patch.txt", an empty
                    // string and the ticks. The name becomes the display key, and the full version
                    // name is kept as OrigKey.
                    long Version = long.Parse(parts[2]);
                    fn.OrigKey = fn.Key; //patch.txt@@ID
                    fn.Key = parts[0];
                    fn.Version = Version;

                    // A version whose name has no live entry becomes the head of its own stack and
                    // is indexed, so later versions of the same name join it.
                    if (!fnDir.ContainsKey(parts[0]))
                    {
                        Contents.Add(fn);
                        fnDir[parts[0]] = fn;
                        //mark original file as a deleted item
                        fn.LastOp = 'd';
                        // A folder that exists only in __vers__ is tagged "InplaceVer" in Context.
                        if (fn.IsFolder)
                            fn.Context = "InplaceVer";
                        //new entry with __vers__ path - set fn to head of stack for easier clients
                        fn.VerList = new List<FileNode>();
                        fn.VerList.Add(fn);
                    }
                    else
                    {
                        //we do need to keep a history of all filenodes with a __vers__ reference and the related base file
                        //UI needs this to step thrue a file's history easily

                        FileNode n = fnDir[parts[0]];
                        // Starting from 0, the first version raises the count to 1, which is
                        // bumped to 2 to count the live file and one version; each further version
                        // adds one.
                        n.VersionCount++;
                        if (n.VersionCount == 1)
                            n.VersionCount = 2;
                        // For a name that exists only in __vers__, the head entry takes the size,
                        // dates and tags of the newest version seen so far.
                        if (n.LastOp == 'd')
                        {
                            if (fn.Version > n.Version)
                            {
                                n.Version = fn.Version;
                                n.OrigKey = fn.OrigKey;
                                n.Size = fn.Size;
                                n.LastModified = fn.LastModified;
                                n.EDTTag = fn.EDTTag;
                                n.ETag = fn.ETag;
                            }
                        }

                        if (n.VerList == null)
                        {
                            n.VerList = new List<FileNode>();
                            n.VerList.Add(fn); //initial stack ref
                        }
                        else
                        {
                            //interate and look for the insert position by comparing versions
                            bool added = false;
                            // Keeps VerList newest first. Example: [300, 100] with 200 inserted
                            // becomes [300, 200, 100], and a version older than every entry is
                            // appended at the end.
                            for (int i = 0; i < n.VerList.Count; i++)
                            {
                                if (fn.Version > n.VerList[i].Version)
                                {
                                    n.VerList.Insert(i, fn);
                                    added = true;
                                    break;
                                }
                            }
                            if (!added)
                                n.VerList.Add(fn); //append to end of stack ref - oldest item

                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// HEADs the exact key. On success, LastUpload keeps the S3 time, while LastModified is
        /// replaced by the last_modified meta when that meta exists. A NoSuchKey or NotFound error
        /// is retried as a folder through InternalGetFolderInfo. Other errors return Success false
        /// with the message.
        /// </summary>
        private BasicFileInfo InternalGetBasicFileInfoWithRealPath(string RealPath, StorageInfo StorageInfo, AmazonS3Client client, bool TestFolder)
        {
            BasicFileInfo bfi = new BasicFileInfo();

            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = RealPath;

                GetObjectMetadataResponse response = client.GetObjectMetadata(request);

                bfi.Success = true;
                bfi.FileExist = true;
                bfi.Size = response.ContentLength;
                bfi.ETag = response.ETag;
                // The date is stored as UTC "u" text, the same form the meta values use, so either
                // can be shown or parsed the same way.
                bfi.LastModified = response.LastModified.ToUniversalTime().ToString("u");
                bfi.LastUpload = bfi.LastModified;
                string UploadTime = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, request.Key, "last_modified");
                if (!string.IsNullOrEmpty(UploadTime))
                    bfi.LastModified = UploadTime;

                return bfi;
            }
            catch (AmazonS3Exception ex)
            {
                Trace.WriteLine("[InternalGetBasicFileInfoWithRealPath]ase:" + StorageInfo.bucket + "," + RealPath + "," + ex.ErrorCode);
                // Both error codes are treated as an absent key and lead to the folder lookup; any
                // other S3 error is returned as a failure.
                if(ex.ErrorCode == "NoSuchKey" || ex.ErrorCode == "NotFound")
                    return InternalGetFolderInfo(RealPath, StorageInfo, client, TestFolder);

                bfi.Success = false;
                bfi.Reason = ex.Message;
                return bfi;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[InternalGetBasicFileInfoWithRealPath]ex:" + StorageInfo.bucket + "," + RealPath + "," + ex.Message);
                bfi.Success = false;
                bfi.Reason = ex.Message;
                return bfi;
            }
        }

        /// <summary>
        /// Opens its own client, resolves the key with case normalization, and delegates. Callers
        /// that already hold a client use the WithRealPath form instead. Errors from resolution
        /// become a failed result.
        /// </summary>
        private BasicFileInfo InternalGetBasicFileInfo(string path, StorageInfo StorageInfo, bool TestFolder)
        {
            BasicFileInfo bfi = new BasicFileInfo();

            try
            {
                using (var client = GetS3Client(StorageInfo))
                {
                    string realPath = GetRealPath(path, StorageInfo, client);

                    return InternalGetBasicFileInfoWithRealPath(realPath, StorageInfo, client, TestFolder);
                }
            }
            catch (Exception ex)
            {
                bfi.Success = false;
                bfi.Reason = ex.Message;
                return bfi;
            }
        }

        /// <summary>
        /// Folders are zero-length objects whose key ends in "/", so the folder test HEADs RealPath
        /// + "/". If that marker is absent and TestFolder is set, InternalGetFolderInfoEx checks
        /// for any child instead. Without TestFolder, or on other S3 errors, the result is Success
        /// true with FileExist false.
        /// </summary>
        private BasicFileInfo InternalGetFolderInfo(string RealPath, StorageInfo StorageInfo, AmazonS3Client client, bool TestFolder)
        {
            BasicFileInfo bfi = new BasicFileInfo();

            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = RealPath + "/";

                GetObjectMetadataResponse response = client.GetObjectMetadata(request);

                bfi.Success = true;
                bfi.FileExist = true;
                bfi.IsFolder = true;
                bfi.Size = response.ContentLength;
                // The folder date is the raw Last-Modified header text, not the "u" form used for
                // files.
                bfi.LastModified = response.Headers["Last-Modified"];
                bfi.ETag = response.ETag;

                return bfi;
            }
            catch (AmazonS3Exception ex)
            {
                if (TestFolder)
                {
                    if (ex.ErrorCode == "NoSuchKey" || ex.ErrorCode == "NotFound")
                        return InternalGetFolderInfoEx(RealPath, StorageInfo, client);
                }

                bfi.Success = true;
                bfi.FileExist = false;
                return bfi;
            }
            catch (System.Exception ex)
            {
                bfi.Success = false;
                bfi.Reason = ex.Message;
                return bfi;
            }
        }

        /// <summary>
        /// Treats RealPath as an existing folder without a marker object when one listing page
        /// under RealPath + "/" holds at least one object or subfolder. LastModified is then the
        /// current UTC time. An S3 error means not found; other errors return Success false.
        /// </summary>
        private BasicFileInfo InternalGetFolderInfoEx(string RealPath, StorageInfo StorageInfo, AmazonS3Client client)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            string prefix = RealPath + "/";

            bool fileExist = false;

            int pos = RealPath.LastIndexOf('/');
            if (pos > 0)
            {
                prefix = RealPath.Substring(pos + 1) + "/";
            }

            try
            {
                ListObjectsRequest request = new ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                request.Prefix = RealPath + "/";

                ListObjectsResponse response = client.ListObjects(request);

                // One page is enough, because any single child proves the folder exists.
                if (response.S3Objects.Count != 0)
                {
                    fileExist = true;
                }
                else if (response.CommonPrefixes.Count > 0)
                {
                    fileExist = true;
                }
                if (fileExist)
                {
                    bfi.Success = true;
                    bfi.FileExist = true;
                    bfi.IsFolder = true;
                    bfi.LastModified = DateTime.Now.ToUniversalTime().ToString("u");
                }

                return bfi;
            }
            catch (AmazonS3Exception)
            {
                bfi.Success = true;
                bfi.FileExist = false;
                return bfi;
            }
            catch (System.Exception ex)
            {
                bfi.Success = false;
                bfi.Reason = ex.Message;
                return bfi;
            }
        }

        /// <summary>
        /// Reads the "time|userid" last_updater meta for a real key; any lookup error yields null.
        /// </summary>
        private string GetLastUpdate(string Path, StorageInfo StorageInfo, AmazonS3Client client)
        {
            try
            {
                return GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, Path, "last_updater");

            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// Same lookup as GetLastUpdate, for the last_delete meta.
        /// </summary>
        private string GetLastDelete(string Path, StorageInfo StorageInfo, AmazonS3Client client)
        {
            try
            {
                return GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, Path, "last_delete");

            }
            catch (Exception)
            { 
            }
            return null;
        }

        /// <summary>
        /// Resolves the path on its own client and copies the current object into __vers__; the
        /// original stays in place for the caller to overwrite or delete.
        /// </summary>
        private Result BackupFile(string path, StorageInfo StorageInfo, bool AddDeleteMark)
        {
            using (var client = GetS3Client(StorageInfo))
            {
                string realPath = GetRealPath(path, StorageInfo, client, false);
                return BackupFileWithRealPath(realPath, StorageInfo, AddDeleteMark, client, null);
            }
        }

        /// <summary>
        /// Copies path to "&lt;folder&gt;/__vers__/&lt;name&gt;@@&lt;ticks of LastUpload&gt;" and
        /// keeps the original. With AddDeleteMark, the copy also gets a last_delete meta with time
        /// and user. When bfi is not supplied it is looked up: a failed lookup returns a failed
        /// Result with its reason, and a missing object returns success with nothing copied.
        /// </summary>
        private Result BackupFileWithRealPath(string path, StorageInfo StorageInfo, bool AddDeleteMark, AmazonS3Client client, BasicFileInfo bfi)
        {
            Trace.WriteLine("[s3v4][BackupFileWithRealPath]" + path);

            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || bfi.Success != true)
                {
                    Trace.WriteLine("[s3v4][BackupFileWithRealPath] failed to find" + path);

                    Result bad = new Result();
                    if (bfi != null)
                        bad.Reason = bfi.Reason;
                    return bad;
                }

                if (bfi.FileExist == false)
                {
                    Trace.WriteLine("[s3v4][BackupFileWithRealPath]not found" + path);

                    Result bad = new Result();
                    bad.Success = true;
                    return bad;
                }
            }

            string versionPath;
            // Example: "a/b/c.txt" gives "a/b/__vers__/c.txt", and a key with no slash gives
            // "__vers__/c.txt".
            int lastpos = path.LastIndexOf('/');
            if (lastpos == -1)
            {
                versionPath = "__vers__/" + path;
            }
            else
            {
                versionPath = path.Substring(0, lastpos) + "/__vers__/" + path.Substring(lastpos + 1);
            }

            // LastUpload is the "u" text from the lookup. Its ticks tag the version, so two
            // backups of an unchanged object write the same version key.
            versionPath += "@@" + DateTime.Parse(bfi.LastUpload).Ticks;

            Trace.WriteLine("[s3v4][BackupFileWithRealPath]" + path + "," + versionPath);
            return InternalMoveFileExWithRealPath(path, versionPath, true, AddDeleteMark, StorageInfo, client);
        }

        /// <summary>
        /// Like BackupFile, but the object is moved into __vers__, which deletes the original.
        /// </summary>
        private Result BackupFileForDelete(string path, StorageInfo StorageInfo, bool AddDeleteMark)
        {
            using (var client = GetS3Client(StorageInfo))
            {
                string realPath = GetRealPath(path, StorageInfo, client, false);
                return BackupFileWithRealPathForDelete(realPath, StorageInfo, AddDeleteMark, client, null);
            }
        }

        /// <summary>
        /// Differs from BackupFileWithRealPath in two ways: the object is moved rather than copied,
        /// and a failed lookup counts as success, the same as a missing object.
        /// </summary>
        private Result BackupFileWithRealPathForDelete(string path, StorageInfo StorageInfo, bool AddDeleteMark, AmazonS3Client client, BasicFileInfo bfi)
        {
            Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]" + path);

            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || bfi.Success != true)
                {
                    Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete] failed to find" + path);

                    Result bad = new Result();
                    bad.Success = true;
                    return bad;
                }

                if (bfi.FileExist == false)
                {
                    Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]not found" + path);

                    Result bad = new Result();
                    bad.Success = true;
                    return bad;
                }
            }

            string versionPath;
            int lastpos = path.LastIndexOf('/');
            if (lastpos == -1)
            {
                versionPath = "__vers__/" + path;
            }
            else
            {
                versionPath = path.Substring(0, lastpos) + "/__vers__/" + path.Substring(lastpos + 1);
            }

            versionPath += "@@" + DateTime.Parse(bfi.LastUpload).Ticks;

            Trace.WriteLine("[s3v4][BackupFileWithRealPathForDelete]" + path + "," + versionPath);
            return InternalMoveFileExWithRealPath(path, versionPath, false, AddDeleteMark, StorageInfo, client);
        }

        //similar function with consitent filter checks, ignores username checks and tweaks the return status for ease of use
        private Result BackupFileWithRealPathEx(string path, StorageInfo StorageInfo, bool AddDeleteMark, AmazonS3Client client, BasicFileInfo bfi)
        {
            // Copy-only backup used before uploads. Any lookup failure or missing object returns
            // success. An object above the 2 GB limit below gets no version. An object above 2 MB
            // skips the copy when its version key already exists.
            if (bfi == null)
            {
                bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                if (bfi == null || bfi.Success != true)
                {
                    Result bad = new Result();
                    bad.Success = true;
                    return bad;
                }

                if (bfi.FileExist == false)
                {
                    Result bad = new Result();
                    bad.Success = true;
                    return bad;
                }
            }

            //no version is kept for very large files
            if (bfi.Size > 0x80000000) //2GB
            {
                Result bad = new Result();
                bad.Success = true;
                return bad;
            }

            string versionPath;
            int lastpos = path.LastIndexOf('/');
            if (lastpos == -1)
            {
                versionPath = "__vers__/" + path;
            }
            else
            {
                versionPath = path.Substring(0, lastpos) + "/__vers__/" + path.Substring(lastpos + 1);
            }

            versionPath += "@@" + DateTime.Parse(bfi.LastUpload).Ticks;

            //for a large file, check for an existing version before calling the move
            //this will avoid the timeout and also will be faster in the negative/fail case
            if (bfi.Size > 0x200000)//2MB
            {
                // An existing version key means this same LastUpload was already backed up, so the
                // copy would produce an identical object.
                BasicFileInfo vfi = InternalGetBasicFileInfoWithRealPath(versionPath, StorageInfo, client, false);

                if (vfi != null && vfi.Success == true && vfi.FileExist == true)
                {
                    Result bad = new Result();
                    bad.Success = true;
                    return bad;
                }
            }

            return InternalMoveFileExWithRealPath(path, versionPath, true, AddDeleteMark, StorageInfo, client);
        }

        private Result RestoreFile(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();
            string Folder;
            string File;
            FileNode findfn = null;
            if (path.Contains("__vers__"))
                return RestoreFileOldVersion(path, StorageInfo);

            int lastpos = path.LastIndexOf('/');
            if (lastpos == -1)
            {
                Folder = "";
                File = path;
            }
            else
            {
                // Folder keeps its trailing slash, so "__vers__/" can be appended directly.
                // Example: "docs/a.txt" gives "docs/" and "a.txt".
                Folder = path.Substring(0, lastpos + 1);
                File = path.Substring(lastpos + 1);
            }

            try
            {
                if (Folder == "")
                    Folder = "__vers__/";
                else
                    Folder += "__vers__/";
                List<FileNode> contents = ListContent(Folder, StorageInfo, false);

                for (int i = 0; i < contents.Count; i++)
                {
                    if (contents[i].IsFolder)
                    {
                        continue;
                    }

                    // A version name splits on '@' into the name, an empty string and the ticks;
                    // any other shape is ignored.
                    string[] parts = contents[i].Key.Split(new char[] { '@' });

                    if (parts.Length != 3)
                    {
                        continue;
                    }
                    if (string.Compare(parts[0], File) != 0)
                    {
                        continue;
                    }

                    long Version = long.Parse(parts[2]);
                    contents[i].Version = Version;
                    // The largest ticks wins, so the newest version is the one restored.
                    if (findfn == null || contents[i].Version > findfn.Version)
                        findfn = contents[i];
                }
                if (findfn == null)
                {
                    result.Reason = FAILED_REASON.ERROR_ALREADY_IN_VERSION.ToString();
                    return result;
                }

                // InternalMoveFileEx resolves both keys, moves the version back, removes the
                // source meta and writes a last_updater entry for the caller.
                result = InternalMoveFileEx(Folder + findfn.Key, path, false, false);
                return result;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Copy-then-delete move that resolves both keys with case normalization. Only the source
        /// goes through GetRequestObjectPath. Success requires a non-null delete response, or only
        /// a successful copy when copyonly is set.
        /// </summary>
        private Result InternalMoveFile(string File, string newname, bool copyonly)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);

                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, File, newname);
                    if (copyonly == false)
                    {
                        Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                        request.BucketName = StorageInfo.bucket;
                        request.Key = File;
                        Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);
                        GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, File);
                        if (response != null)
                        {
                            result.Success = true;
                        }
                    }
                    else
                    {
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Move on keys that are already real, reusing the caller's client; newname must be
        /// non-empty. When the source is deleted, its meta is removed too. In copy-only mode, the
        /// source and its meta remain.
        /// </summary>
        private Result InternalMoveFileExWithRealPath(string File, string newname, bool copyonly, bool AddDeleteMark, StorageInfo StorageInfo, AmazonS3Client client)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            try
            {
                CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, File, newname);
                // The delete mark goes on the copy (newname) and records the time and
                // x-glad-userid.
                if (AddDeleteMark == true)
                {
                    string uid = GetHdr("x-glad-userid");
                    GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, newname, DateTime.Now.ToUniversalTime().ToString("u") + "|" + uid, "last_delete");
                }
                //without copyonly the source is deleted after the copy
                if (copyonly == false)
                {
                    Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = File;
                    Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);
                    // Source meta is removed only after the delete returned a response.
                    if (response != null)
                    {
                        GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, File);
                        result.Success = true;
                    }
                }
                else
                {
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Move that resolves both keys on its own client. Besides the meta copy, it stamps
        /// last_updater on the target with the caller's x-glad-userid, and also last_delete when
        /// AddDeleteMark is set.
        /// </summary>
        private Result InternalMoveFileEx(string File, string newname, bool copyonly, bool AddDeleteMark)
        {
            Result result = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);
                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, File, newname);

                    string uid = GetHdr("x-glad-userid");
                    if (AddDeleteMark == true)
                    {
                        GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, newname, DateTime.Now.ToUniversalTime().ToString("u") + "|" + uid, "last_delete");
                    }
                    GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, newname, DateTime.Now.ToUniversalTime().ToString("u") + "|" + uid, "last_updater");

                    //without copyonly the source is deleted after the copy
                    if (copyonly == false)
                    {
                        Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                        request.BucketName = StorageInfo.bucket;
                        request.Key = File;
                        Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);
                        if (response != null)
                        {
                            GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, File);
                            result.Success = true;
                        }
                    }
                    else
                    {
                        result.Success = true;
                    }
                }

            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        private Result RestoreFileOldVersion(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();

            int vpos = path.IndexOf("__vers__");
            string folder = path.Substring(0, vpos);
            string filename = path.Substring(vpos + 9);
            string[] parts = filename.Split(new char[] { '@' });
            // The current "docs/a.txt" is copied into __vers__ first, and a failed copy stops the
            // restore before the version is moved over it.
            Result backup = BackupFile(folder + parts[0], StorageInfo, false);
            if (backup == null || backup.Success != true)
                return backup;
            return InternalMoveFileEx(path, folder + parts[0], false, false);
        }

        /// <summary>
        /// Empties a folder that is being revived. For the direct children of path, which is a real
        /// key, it adds a last_delete mark to each subfolder not already marked; each file is
        /// copied into __vers__ and then deleted. Files are backed up through OrigPath, the
        /// unresolved request path, because BackupFile resolves paths itself. A listing failure
        /// returns quietly and changes nothing.
        /// </summary>
        private void MarkChildDelete(AmazonS3Client client, string path, StorageInfo StorageInfo, string OrigPath)
        {
            try
            {
                ListObjectsV2Request request = new ListObjectsV2Request();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                request.Prefix = path + "/";

                ListObjectsV2Response response = null;

                string uid = GetHdr("x-glad-userid");
                // One page of ListObjectsV2 is processed; no continuation token is followed.
                try {
                    response = client.ListObjectsV2(request);
                } catch (AmazonUnmarshallingException)
                {
                    Trace.WriteLine("[MarkChildDelete]s3-unmarshal:" + path);
                    try
                    {
                        request.Encoding = EncodingType.Url;
                        response = client.ListObjectsV2(request);
                        Trace.WriteLine("[MarkChildDelete]s3-unmarshal-response:" + path);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                }
                catch (Exception) {
                    return;
                }

                bool bEncoded = false;
                // When S3 returned URL-encoded keys, they are URL-decoded before BiDirChar.Decode;
                // otherwise only BiDirChar.Decode is applied.
                if (!string.IsNullOrEmpty((string)response.Encoding) && string.Compare((string)response.Encoding, "url", true) == 0)
                    bEncoded = true;

                foreach (string fdr in response.CommonPrefixes)
                {
                    string normalized = null;
                    if (bEncoded) //backward compatability for url encoded file names
                        normalized = BiDirChar.Decode(HttpUtility.UrlDecode(fdr));
                    else
                        normalized = BiDirChar.Decode(fdr);
                    FileNode n = new FileNode(normalized);

                    // Subfolder marks are keyed by the real parent path plus the child's name.
                    string deleteTime = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, path + "/" + n.Key, "last_delete");
                    if (string.IsNullOrEmpty(deleteTime))
                    {
                        GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, path + "/" + n.Key, DateTime.Now.ToUniversalTime().ToString("u") + "|" + uid, "last_delete");
                    }
                }

                foreach (S3Object obj in response.S3Objects)
                {
                    FileNode n = new FileNode();
                    GladTrace.WriteLine("[MarkChildDelete]Dir, prefix:" + path + "," + obj.Key);

                    string normalized = null;
                    if (bEncoded) //backward compatability for url encoded file names
                        normalized = BiDirChar.Decode(HttpUtility.UrlDecode(obj.Key));
                    else
                        normalized = BiDirChar.Decode(obj.Key);
                    int pos = normalized.LastIndexOf("/");
                    if (pos >= 0)
                    {
                        normalized = normalized.Substring(pos + 1);
                    }
                    // A zero-size key ending in '/' is the folder's own marker and is skipped.
                    if (normalized.Length == 0 && obj.Size == 0)
                    {
                        continue;
                    }

                    //need to backup version file first
                    Result fr = BackupFile(OrigPath + "/" + normalized, StorageInfo, false);
                    // A file whose backup failed is left in place.
                    if (fr != null && fr.Success)
                    {
                        Amazon.S3.Model.DeleteObjectRequest request2 = new Amazon.S3.Model.DeleteObjectRequest();
                        request2.BucketName = StorageInfo.bucket;
                        GladTrace.WriteLine("[MarkChildDelete]delete file:" + StorageInfo.bucket + "," + path + "/" + normalized);
                        request2.Key = path + "/" + normalized;
                        Amazon.S3.Model.DeleteObjectResponse response2 = client.DeleteObject(request2);
                        GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, path + "/" + normalized);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Creates a folder marker. An empty path is the root and succeeds at once. An existing
        /// path with a last_delete mark is revived: MarkChildDelete clears its old children, the
        /// mark is removed, and the result reflects only that meta delete. An existing unmarked
        /// path fails with DIR_ALREADY_EXIST. Otherwise an empty object with a trailing-slash key
        /// is written, and last_modified is set to now.
        /// </summary>
        private Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                using (var client = GetS3Client(StorageInfo))
                {
                    string oriPath = path;
                    path = GetRealPath(path, StorageInfo, client); //normalization

                    // The lookup also matches a folder marker, so an existing file or folder with
                    // this name blocks the create.
                    BasicFileInfo fileinfo = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, false);
                    if (fileinfo != null && fileinfo.Success == true && fileinfo.FileExist == true)
                    {
                        string fileinfodeleted = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, path, "last_delete");
                        if (!string.IsNullOrEmpty(fileinfodeleted))
                        {
                            MarkChildDelete(client, path, StorageInfo, oriPath);

                            result.Success = GladDBFileMeta.DeleteFileMeta("s3", StorageInfo.bucket, path, "last_delete");
                            return result;
                        }

                        result.Success = false;
                        result.Reason = FAILED_REASON.DIR_ALREADY_EXIST.ToString("f");
                        return result;
                    }

                    string RealPath = path;
                    if (!RealPath.EndsWith("/"))
                        RealPath = RealPath + "/";

                    PutObjectRequest request = new PutObjectRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = RealPath;
                    request.InputStream = new System.IO.MemoryStream();
                    PutObjectResponse response = client.PutObject(request);

                    // Any leftover delete mark is cleared so the new folder shows up in listings.
                    GladDBFileMeta.DeleteFileMeta("s3", StorageInfo.bucket, path, "last_delete");
                    GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, path, DateTime.Now.ToUniversalTime().ToString("u"), "last_modified");
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes the listed keys under Key with multi-object deletes, page by page. With
        /// FilesOnly, the "/" delimiter limits this to direct children. A single page is deleted on
        /// this thread. Once a page reports a NextMarker, that page and all later ones are queued
        /// on an AsynTaskPoolEx, and the result is that pool's WaitForResult.
        /// </summary>
        private Result RecurDelFolder(string Key, AmazonS3Client client, string Bucket, bool FilesOnly)
        {
            Result result = new Result();

            AsynTaskPoolEx asynPool = null;
            string marker = null;
            try
            {
                //every time this is called 1000 item limit applies
                //we need pagination of the response
                do
                {
                    ListObjectsRequest request = new ListObjectsRequest();
                    request.BucketName = Bucket;
                    if (FilesOnly)
                        request.Delimiter = "/";
                    request.Prefix = Key;

                    if (!string.IsNullOrEmpty(marker))
                        request.Marker = marker;

                    ListObjectsResponse response = client.ListObjects(request);

                    marker = response.NextMarker; //if response is large

                    DeleteObjectsRequest dor = new DeleteObjectsRequest();
                    dor.BucketName = Bucket;
                    dor.Quiet = true;
                    foreach (S3Object s3Obj in response.S3Objects)
                    {
                        dor.AddKey(s3Obj.Key);
                    }

                    // Each page becomes one MultiDeleteWorkItem_v4 carrying its own
                    // DeleteObjectsRequest.
                    MultiDeleteWorkItem_v4 mdwItem = new MultiDeleteWorkItem_v4(client, dor);

                    if (!string.IsNullOrEmpty(marker)) //do by pools if marker is set
                    {
                        if (asynPool == null)
                            asynPool = new AsynTaskPoolEx();
                        asynPool.AddTaskItem(mdwItem);
                    }
                    else //handle special case of 1 pass thru at the end of the loop
                    {
                        if (asynPool == null)
                            result = mdwItem.DoWork();
                        else
                            asynPool.AddTaskItem(mdwItem);
                    }
                } while (!string.IsNullOrEmpty(marker));

                if(asynPool != null)
                    result = asynPool.WaitForResult();
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;

            }
            return result;
        }

        /// <summary>
        /// Copies every object under OldPath to the same relative key under NewPath and, with
        /// DeleteSrc, deletes the sources afterwards. Copies run on an AsynTaskPoolEx. The per-page
        /// delete batches are collected on a separate pool and started only after the copy pool
        /// reports success. Example: OldPath "a/", NewPath "b/" and key "a/x/y.txt" give
        /// "b/x/y.txt".
        /// </summary>
        private Result RecureCopyFolder(AmazonS3Client client, StorageInfo StorageInfo, string OldPath, string NewPath, DateTime StartTime, bool FileOnly, bool DeleteSrc)
        {

            Result result = new Result();

            AsynTaskPoolEx asynCopy = new AsynTaskPoolEx();
            string marker = null;
            // baseLength marks where each key's tail begins; that tail is appended to NewPath.
            int baseLength = OldPath.Length;
            AsynTaskPool asynDelete = new AsynTaskPool();
            try
            {
                do
                {
                    ListObjectsRequest request = new ListObjectsRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Prefix = OldPath;
                    if (FileOnly)
                        request.Delimiter = "/";


                    if (!string.IsNullOrEmpty(marker))
                        request.Marker = marker;

                    ListObjectsResponse response = client.ListObjects(request);

                    marker = response.NextMarker; //if response is large

                    DeleteObjectsRequest dor = null;
                    if (DeleteSrc)
                    {
                        dor = new DeleteObjectsRequest();
                        dor.BucketName = StorageInfo.bucket;
                        dor.Quiet = true;
                    }

                    Dictionary<string, string> prepareFolder = new Dictionary<string, string>();
                    // The metas of the folder pair itself are copied once per page; the per-parent
                    // copies below cover subfolders.
                    GladDBFileMeta.CopyFolderMetas("s3", StorageInfo.bucket, OldPath, NewPath, DeleteSrc);

                    foreach (S3Object s3Obj in response.S3Objects)
                    {
                        string targetKey = NewPath + s3Obj.Key.Substring(baseLength);
                        string sourceKey = OldPath + s3Obj.Key.Substring(baseLength);
                        //make a prejoin for the directories, processing multiple under in the same prefix will cause a race condition errror
                        try
                        {
                            // prepareFolder makes each source parent's metas copy once per page. A
                            // key with no slash gives pos -1, so Substring throws, and the empty
                            // catch skips the meta copy for it.
                            int pos = sourceKey.LastIndexOf('/');
                            string parentDir = sourceKey.Substring(0, pos);
                            if (!prepareFolder.ContainsKey(parentDir))
                            {
                                pos = targetKey.LastIndexOf('/');
                                string parentTarget = targetKey.Substring(0, pos);
                                GladDBFileMeta.CopyFolderMetas("s3", StorageInfo.bucket, parentDir, parentTarget, DeleteSrc);
                                prepareFolder[parentDir] = "1";
                            }
                        }
                        catch (Exception)
                        {
                        }



                        // Each object becomes one copy work item on the shared client.
                        S3CopyWorkItem_v4 cmwItem = new S3CopyWorkItem_v4(StorageInfo, s3Obj.Key, targetKey, client);
                        asynCopy.AddTaskItem(cmwItem);

                        if (null != dor)
                            dor.AddKey(s3Obj.Key);
                    }

                    if (null != dor)
                        asynDelete.AddTaskItem(new MultiDeleteWorkItem_v4(client, dor));

                } while (!string.IsNullOrEmpty(marker));

                // All copies are awaited before any delete starts. A failed copy therefore leaves
                // every source in place.
                result = asynCopy.WaitForResult();
                if (null != result && result.Success && DeleteSrc)
                    result = asynDelete.StartExecute();
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Permanently removes what a versioned folder only hides. Children with a last_delete
        /// mark, found by hashed name in the folder's meta, are deleted recursively and lose the
        /// mark. Each __vers__ entry whose base name is not a live, unmarked child is then deleted.
        /// The first failing delete of a version entry ends the call with that result.
        /// </summary>
        private Result PurgeFolderDeleted(string folder, StorageInfo StorageInfo)
        {
            Result result = new Result();
            Dictionary<string, FileNode> fnDir = new Dictionary<string, FileNode>();

            using (AmazonS3Client client = GetS3Client(StorageInfo))
            {
                string realPath = GetRealPath(folder, StorageInfo, client, true);
                // ThrowOnError lets a listing failure escape to RmDir's catch instead of being
                // treated as an empty folder.
                List<FileNode> contents = ListContentWithRealPath(realPath, StorageInfo, false, client, true);

                Dictionary<string, string> metas = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, realPath, "last_delete");
                foreach (FileNode n in contents)
                {
                    string hashed = GladDBFileMeta.HashString(n.Key);
                    // Unmarked children are kept in fnDir so their versions survive the pass
                    // below.
                    if (metas == null || metas.ContainsKey(hashed) == false)
                        fnDir[n.Key] = n;
                    else
                    {
                        // A marked child is deleted with everything under it, and its mark is
                        // removed only when that delete succeeded.
                        result = RecurDelFolder(realPath + "/" + n.Key + "/", client, StorageInfo.bucket, false);
                        if (result != null && result.Success)
                            GladDBFileMeta.DeleteFileMeta("s3", StorageInfo.bucket, realPath + "/" + n.Key, "last_delete");
                    }                   
                }

                if (realPath == "")
                    realPath = "__vers__/";
                else
                    realPath += "/__vers__/";

                List<FileNode> newContent = ListContentWithRealPath(realPath, StorageInfo, false, client);
                if (newContent.Count == 0)
                {
                    result.Success= true;
                    return result;
                }

                foreach (FileNode fn in newContent)
                {
                    try
                    {
                        //old.txt@@135944565059880054
                        //patch.txt@@635944902240423753
                        string[] parts = fn.Key.Split(new char[] { '@' });
                        // A version whose live file still exists is kept; only versions of deleted
                        // names are purged.
                        if (fnDir.ContainsKey(parts[0]))
                        {
                            continue; //both version and real files exist
                        }
                        
                        if (fn.IsFolder)
                            result = RecurDelFolder(realPath + fn.Key, client, StorageInfo.bucket, false);
                        else {
                            try {
                                Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                                request.BucketName = StorageInfo.bucket;
                                string aa = realPath + fn.Key;
                                // Backslashes in the key become '/' before the delete.
                                aa = aa.Replace("\\", "/");
                                request.Key = aa;
                                Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);
                                GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, aa);
                                result.Success = true;

                            } catch(Exception ex) {
                                result.Success = false;
                                result.Reason = ex.Message;
                            }
                        }

                        if (result == null || result.Success == false)
                            return result;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Undeletes a folder in a versioned store. If the folder still exists with a last_delete
        /// mark, removing the mark is enough. Otherwise the parent's __vers__ listing is searched
        /// for folder entries named "&lt;name&gt;@@&lt;ticks&gt;". The newest one is copied back
        /// under the original path, with its source deleted. No match returns
        /// ERROR_ALREADY_IN_VERSION; exceptions are swallowed.
        /// </summary>
        private Result RestoreFolder(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();
            string Folder;
            string File;
            FileNode findfn = null;
            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    path = GetRealPath(path, StorageInfo, client, true);
                    Trace.WriteLine("[s3]Restore folder:" + path);
                    BasicFileInfo bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, true);
                    if (bfi != null && bfi.Success && bfi.FileExist)
                    {
                        Trace.WriteLine("[s3]Restore folder, get basic file info:" + path);
                        string fileinfodeleted = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, path, "last_delete");
                        if (!string.IsNullOrEmpty(fileinfodeleted))
                        {
                            result.Success = GladDBFileMeta.DeleteFileMeta("s3", StorageInfo.bucket, path, "last_delete");
                            return result;
                        }
                    }
                    else
                    {
                        string fileinfodeleted = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, path, "last_delete");
                        if (!string.IsNullOrEmpty(fileinfodeleted))
                        {
                            Trace.WriteLine("[s3]Restore folder, no basic file info, has delere mark:" + path);
                        }
                        else
                        {
                            Trace.WriteLine("[s3]Restore folder, no basic file info, no delere mark:" + path);
                        }
                    }

                    //path not found, recover from __vers__
                    int lastpos = path.LastIndexOf('/');
                    if (lastpos == -1)
                    {
                        Folder = "";
                        File = path;
                    }
                    else
                    {
                        Folder = path.Substring(0, lastpos + 1);
                        File = path.Substring(lastpos + 1);
                    }

                    if (Folder == "")
                        Folder = "__vers__/";
                    else
                        Folder += "__vers__/";
                    List<FileNode> contents = ListContentWithRealPath(Folder, StorageInfo, false, client);

                    //find the folder
                    for (int i = 0; i < contents.Count; i++)
                    {
                        // Only folder entries are candidates here, and version files are skipped.
                        if (!contents[i].IsFolder)
                        {
                            continue;
                        }

                        string[] parts = contents[i].Key.Split(new char[] { '@' });

                        if (parts.Length != 3)
                        {
                            continue;
                        }
                        if (string.Compare(parts[0], File) != 0)
                        {
                            continue;
                        }

                        long Version = long.Parse(parts[2]);
                        contents[i].Version = Version;
                        if (findfn == null || contents[i].Version > findfn.Version)
                            findfn = contents[i];
                    }

                    if (findfn == null)
                    {
                        result.Reason = FAILED_REASON.ERROR_ALREADY_IN_VERSION.ToString();
                        return result;
                    }

                    // Copies the version folder's contents back under path and deletes them from
                    // __vers__.
                    return RecureCopyFolder(client, StorageInfo, Folder + findfn.Key + "/", path + "/", DateTime.Now, false, true);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Resolves Folder on its own client and lists it. Any error, including one during
        /// resolution, gives an empty list.
        /// </summary>
        private List<FileNode> ListContent(string Folder, StorageInfo StorageInfo, bool LoadMeta)
        {
            List<FileNode> contentlist = new List<FileNode>();
            try
            {
                using (var lclient = GetS3Client(StorageInfo))
                {
                    Folder = GetRealPath(Folder, StorageInfo, lclient, true);
                    return ListContentWithRealPath(Folder, StorageInfo, LoadMeta, lclient);
                }
            }
            catch (Exception)
            {
            }
            return contentlist;
        }

        /// <summary>
        /// Lists the direct children of Folder, following continuation tokens until a page is not
        /// truncated. Subfolders come from common prefixes, with __vers__ hidden unless
        /// ClusterSettings.mIncludeVers is set. Files come from objects, skipping the folder's own
        /// marker. With LoadMeta, a file's LastModified comes from last_modified meta and its
        /// delete time and user from last_delete meta, both matched by GladDBFileMeta.HashString of
        /// the name.
        /// </summary>
        private List<FileNode> ListContentWithRealPath(string Folder, StorageInfo StorageInfo, bool LoadMeta, AmazonS3Client client, bool ThrowOnError = false)
        {
            List<FileNode> contentlist = new List<FileNode>();
            Dictionary<string, string> lastUpdateDir = null;
            Dictionary<string, string> lastDeleteDir = null;
            string contNextToken = null; //for v2 and on

            if (LoadMeta)
            {
                lastUpdateDir = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, Folder, "last_modified");
                lastDeleteDir = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, Folder, "last_delete");
            }

            do
            {
                try
                {
                ListObjectsV2Response response = null;
                ListObjectsV2Request request = new ListObjectsV2Request();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                if (!string.IsNullOrEmpty(contNextToken))
                    request.ContinuationToken = contNextToken;

                // The slash is appended once and reused for every page; an empty Folder lists the
                // bucket root.
                if (!string.IsNullOrEmpty(Folder))
                {
                    if (!Folder.EndsWith("/"))
                    {
                        Folder += "/";
                    }
                }
                string thisFolder = Folder;
                request.Prefix = thisFolder;

                try {
                    //files with special chars expose problem in the .NET sdk decoding the xml
                    if (mUrlEncodingDir)
                    {
                        Trace.WriteLine("[s3v4]use url encoding:" + Folder);
                        request.Encoding = EncodingType.Url;
                    }

                    response = client.ListObjectsV2(request);
                }
                catch (AmazonUnmarshallingException)
                {
                    Trace.WriteLine("[s3v4]s3-unmarshal:" + Folder );
                    //for some Chinese file name Unmarshaller throws:
                    //Amazon.Runtime.AmazonUnmarshallingException: Error encountered while parsing AWS response
                    //try again with urlencode
                    try
                    {
                        request.Encoding = EncodingType.Url;
                        response = client.ListObjectsV2(request);

                        Trace.WriteLine("[s3v4]s3-unmarshal-response:" + Folder );
                    }
                    catch (Exception)
                    {
                        // Unless ThrowOnError is set, a failing listing returns what was gathered
                        // so far, so callers cannot tell a partial listing from a complete one.
                        if (ThrowOnError)
                            throw;
                        return contentlist;
                    }
                }
                catch (Exception)
                {
                    if (ThrowOnError)
                        throw;
                    return contentlist;
                }

                bool bEncoded = false;
                if (!string.IsNullOrEmpty((string)response.Encoding) && string.Compare((string)response.Encoding, "url", true) == 0)
                    bEncoded = true;

                // Only a truncated response yields a continuation token; otherwise the loop ends
                // after this page.
                if (response.IsTruncated)
                    contNextToken = response.NextContinuationToken;
                else
                    contNextToken = null;


                foreach (string prefix in response.CommonPrefixes)
                {
                    string normalized = null;
                    if (bEncoded) //backward compatability for url encoded file names
                        normalized = BiDirChar.Decode(HttpUtility.UrlDecode(prefix));
                    else
                        normalized = BiDirChar.Decode(prefix);
                    FileNode n = new FileNode(normalized);

                    if (!string.IsNullOrEmpty(n.Key) && (ClusterSettings.mIncludeVers || string.Compare(n.Key, "__vers__") != 0))
                    {
                        contentlist.Add(n);
                    }
                }
                foreach (S3Object obj in response.S3Objects)
                {
                    FileNode n = new FileNode();

                    string normalized = null;
                    if (bEncoded) //backward compatability for url encoded file names
                        normalized = BiDirChar.Decode(HttpUtility.UrlDecode(obj.Key));
                    else
                        normalized = BiDirChar.Decode(obj.Key);
                    int pos = normalized.LastIndexOf("/");
                    if (pos >= 0)
                    {
                        normalized = normalized.Substring(pos + 1);
                    }

                    if (normalized.Length == 0 && obj.Size == 0)
                    {
                        continue;
                    }

                    n.ETag = obj.ETag;
                    n.Key = normalized;

                    Trace.WriteLine("[s3v4][ListContentWithRealPath]:" + Folder + "," + normalized + "," + obj.LastModified.ToUniversalTime().ToString("u"));
                    n.LastModified = obj.LastModified.ToUniversalTime().ToString("u");
                    // Version starts as the S3 modification ticks. InternalAdjustDirResult and
                    // GetVersionList overwrite it from version names or meta.
                    n.Version = obj.LastModified.ToUniversalTime().Ticks;

                    n.Size = obj.Size;
                    n.IsFolder = obj.Key.EndsWith("/");

                    n.LastUpload = n.LastModified;


                    try
                    {
                        if (lastUpdateDir != null)
                        {
                            string hashName = GladDBFileMeta.HashString(normalized);
                            if (lastUpdateDir.ContainsKey(hashName))
                            {
                                string lastUpdateMeta = lastUpdateDir[hashName];
                                if (!string.IsNullOrEmpty(lastUpdateMeta))
                                    n.LastModified = lastUpdateMeta;
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        if (lastDeleteDir != null)
                        {
                            string hashName = GladDBFileMeta.HashString(normalized);
                            if (lastDeleteDir.ContainsKey(hashName))
                            {
                                string lastDeleteMeta = lastDeleteDir[hashName]; //time|userid
                                if (!string.IsNullOrEmpty(lastDeleteMeta))
                                {
                                    // The meta has the form "time|userid". A value without '|'
                                    // throws on pp[1], and the catch leaves the node without
                                    // delete information.
                                    string[] pp = lastDeleteMeta.Split(new char[] { '|' });
                                    n.LastDeleteUserId = pp[1];
                                    n.LastDeleteTick = DateTime.Parse(pp[0]).Ticks;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    contentlist.Add(n);

                }
            }
            catch (Exception)
            {
                if (ThrowOnError)
                    throw;
                return contentlist;
            }
            } while (!string.IsNullOrEmpty(contNextToken));

            return contentlist;
        }

        //used when a file version is to be restored
        private DirResult GetVersionList(string path, StorageInfo StorageInfo)
        {
            string file;
            string folder;
            DirResult result = new DirResult();
            result.Success = true;
            result.Contents = new List<FileNode>();
            int lastpos = path.LastIndexOf('/');

            if (lastpos == -1)
            {
                folder = "";
                file = path;
            }
            else
            {
                folder = path.Substring(0, lastpos + 1);
                file = path.Substring(lastpos + 1);
            }

            try
            {
                using (var client = GetS3Client(StorageInfo))
                {

                    // folder keeps its trailing slash from the split, so folder plus name forms
                    // the real key used in the meta lookups below.
                    folder = GetRealPath(folder, StorageInfo, client, true);

                    List<FileNode> contents = ListContentWithRealPath(folder, StorageInfo, true, client);
                    foreach (FileNode fn in contents)
                    {
                        if (fn.IsFolder)
                        {
                            continue;
                        }

                        if (string.Compare(fn.Key, file) != 0)
                        {
                            continue;
                        }

                        fn.OrigKey = fn.Key;
                        // LastModified may already hold meta text rather than the S3 time, and
                        // Version is parsed from whichever it holds.
                        fn.Version = DateTime.Parse(fn.LastModified).Ticks;
                        fn.LastUpload = fn.LastModified;

                        // last_updater meta, when set, overrides Version and LastUpload and
                        // supplies the updater Guid. A second field that is not a Guid is ignored.
                        string lastUpdated = GetLastUpdate(folder + fn.Key, StorageInfo, client);
                        if (!string.IsNullOrEmpty(lastUpdated))
                        {
                            string[] lus = lastUpdated.Split(new char[] { '|' });
                            fn.Version = DateTime.Parse(lus[0]).Ticks;
                            fn.LastUpload = DateTime.Parse(lus[0]).ToUniversalTime().ToString("u");
                            try
                            {
                                fn.LastUpdaterGuid = new Guid(lus[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        try
                        {
                            lastUpdated = GetLastDelete(folder + fn.Key, StorageInfo, client);
                            if (!string.IsNullOrEmpty(lastUpdated))
                            {
                                string[] lus = lastUpdated.Split(new char[] { '|' });
                                fn.LastDeleteUserId = lus[1];
                                fn.LastDeleteTick = DateTime.Parse(lus[0]).Ticks;

                            }
                        }
                        catch (Exception)
                        {
                        }

                        result.Contents.Add(fn);
                    }

                    if (folder == "")
                        folder = "__vers__/";
                    else
                        folder += "__vers__/";
                    List<FileNode> newContent = ListContentWithRealPath(folder, StorageInfo, true, client);

                    foreach (FileNode fn in newContent)
                    {
                        if (fn.IsFolder)
                        {
                            continue;
                        }
                        string[] parts = fn.Key.Split(new char[] { '@' });

                        if (parts.Length != 3)
                        {
                            continue;
                        }

                        long Version = long.Parse(parts[2]);
                        fn.OrigKey = "__vers__/" + parts[0] + "@@" + parts[2];
                        if (string.Compare(parts[0], file) != 0)
                        {
                            continue;
                        }

                        fn.Version = Version;
                        fn.LastUpload = new DateTime(Version).ToUniversalTime().ToString("u");
                        fn.LastModified = fn.LastUpload;

                        // A version key's own last_modified meta replaces the time taken from its
                        // name.
                        string fileinfoLastModified = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, folder + parts[0] + "@@" + parts[2], "last_modified");
                        if (!string.IsNullOrEmpty(fileinfoLastModified))
                            fn.LastModified = fileinfoLastModified;

                        string lastUpdated = GetLastUpdate(folder + parts[0] + "@@" + parts[2], StorageInfo, client);
                        if (!string.IsNullOrEmpty(lastUpdated))
                        {
                            string[] lus = lastUpdated.Split(new char[] { '|' });
                            fn.Version = DateTime.Parse(lus[0]).Ticks;
                            fn.LastUpload = DateTime.Parse(lus[0]).ToUniversalTime().ToString("u");
                            try
                            {
                                fn.LastUpdaterGuid = new Guid(lus[1]);
                            }
                            catch (Exception)
                            {
                            }
                        }

                        //get lastDeleteMeta and get the last guid
                        try
                        {
                            lastUpdated = GetLastDelete(folder + parts[0] + "@@" + parts[2], StorageInfo, client);
                            if (!string.IsNullOrEmpty(lastUpdated))
                            {
                                string[] lastDeletes = lastUpdated.Split(new char[] { '|' });
                                fn.LastDeleteUserId = lastDeletes[1];
                                fn.LastDeleteTick = DateTime.Parse(lastDeletes[0]).Ticks;
                            }
                        }
                        catch (Exception)
                        {
                        }


                        result.Contents.Add(fn);
                    }
                }

                return result;
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Merges versioning state into one Dir page. A failed page, or a request from the desktop
        /// client, is returned unchanged. With x-glad-showdeleted "1", the hidden folders are added
        /// back as deleted entries. Each __vers__ entry then either marks the page HasDeleted, and
        /// when shown is appended as a deleted file, or raises the VersionCount of its live entry.
        /// Unlike InternalAdjustDirResult, it builds no VerList.
        /// </summary>
        private DirResult AdjustDirResult(DirResult dr, string folder, StorageInfo StorageInfo, AmazonS3Client client, List<FileNode> DeletedFolders)
        {
            //this is used for folder purges with version

            if (dr == null || dr.Success != true || dr.Contents == null || (m_Client != null && m_Client.FromDesktopClient))
            {
                GladTrace.WriteLine("[s3v4]adjustdir:" + folder + ", no need");
                return dr;
            }
            GladTrace.WriteLine("[s3v4]adjustdir:" + folder);

            Dictionary<string, FileNode> fnDir = new Dictionary<string, FileNode>();

            string showdeleted = GetHdr("x-glad-showdeleted");
            bool gotDeleted = false;
            if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                gotDeleted = true;
            if (gotDeleted)
            {
                foreach (FileNode fn in DeletedFolders)
                {
                    if (!fnDir.ContainsKey(fn.Key))
                    {
                        dr.HasDeleted = true;
                        if (!gotDeleted)
                            continue;

                        dr.Contents.Add(fn);
                        fnDir[fn.Key] = fn;
                        //mark original file as a deleted item
                        fn.LastOp = 'd';
                        fn.Context = "InplaceVer";
                    }
                }
            }

            // Example: "docs" and "docs/" both give "docs/__vers__/", and the root gives
            // "__vers__/".
            if (folder == "")
                folder = "__vers__/";
            else if(folder.EndsWith("/"))
                folder += "__vers__/";
            else
                folder += "/__vers__/";

            //only need to get file level responses
            List<FileNode> newContent = ListContentWithRealPath(folder, StorageInfo, true, client);
            // The version listing swallows errors, so a failed listing leaves the page as S3
            // returned it.
            if (newContent.Count == 0)
                return dr;

            // Live entries are indexed after the deleted folders, so a deleted folder keeps its
            // place in fnDir.
            foreach (FileNode fn in dr.Contents)
            {
                if (!fnDir.ContainsKey(fn.Key))
                    fnDir[fn.Key] = fn;
            }

            foreach (FileNode fn in newContent)
            {
                try
                {
                    //old.txt@@135944565059880054
                    //patch.txt@@635944902240423753
                    string[] parts = fn.Key.Split(new char[] { '@' });
                    long Version = long.Parse(parts[2]);
                    fn.OrigKey = fn.Key; //patch.txt@@ID
                    fn.Key = parts[0];
                    fn.Version = Version;

                    if (!fnDir.ContainsKey(parts[0]))
                    {
                        dr.HasDeleted = true;
                        if (!gotDeleted)
                            continue;

                        dr.Contents.Add(fn);
                        fnDir[parts[0]] = fn;

                        //mark original file as a deleted item
                        fn.LastOp = 'd';
                        if (fn.IsFolder)
                            fn.Context = "InplaceVer";
                    }
                    else
                    {
                        FileNode n = fnDir[parts[0]];
                        n.VersionCount++;

                        if (n.VersionCount == 1)
                            n.VersionCount = 2;
                        if (n.LastOp == 'd')
                        {
                            if (fn.Version > n.Version)
                            {
                                n.Version = fn.Version;
                                n.OrigKey = fn.OrigKey;
                                n.Size = fn.Size;
                                n.LastModified = fn.LastModified;
                                n.EDTTag = fn.EDTTag;
                                n.ETag = fn.ETag;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return dr;
        }

        /// <summary>
        /// Lists one page of a folder with ListObjectsV2. The continuation token reaches the caller
        /// Base64-encoded through GladEncoding and is decoded when it comes back. An
        /// x-glad-dirfilter of "$$verlist$$" returns the file's version history instead; any other
        /// filter adds its text before the first '.' to the prefix. Folders with a last_delete mark
        /// are hidden and handed to AdjustDirResult.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            DirResult result = new DirResult();
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            string dirfilter = GetHdr("x-glad-dirfilter");
            if (dirfilter == "$$verlist$$")
                return GetVersionList(path, StorageInfo);

            int maxKeys = 0;
            // A missing or non-numeric smaxKeys leaves maxKeys at 0, and no MaxKeys is sent.
            int.TryParse(smaxKeys, out maxKeys);

            // A marker that fails Base64 decoding is used as given.
            if (!string.IsNullOrEmpty(marker))
            {
                try
                {
                    Trace.WriteLine("[s3v4][dir][marker]before:" + marker);
                    marker = GladEncoding.FromBase64(marker);
                    Trace.WriteLine("[s3v4][dir][marker]after:" + marker);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[s3v4][dir][marker]ex:" + marker + "," + ex.Message);
                }
            }
            else if (maxKeys != 0)
            {
                // The first page asks S3 for one key more than requested, while continuation pages
                // use the count unchanged. Example: smaxKeys "50" requests 51 on the first page.
                maxKeys++;
            }

            List<FileNode> deletedFolders = new List<FileNode>();
            ListObjectsV2Response response = null;
            using (var client = GetS3Client(StorageInfo))
            {
                ListObjectsV2Request request = new ListObjectsV2Request();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                if (!string.IsNullOrEmpty(marker))
                    request.ContinuationToken = marker;
                if (maxKeys > 0)
                    request.MaxKeys = maxKeys;

                path = GetRealPath(path, StorageInfo, client, true);
                string prefix = path;
                if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                    prefix += "/";

                if (!string.IsNullOrEmpty(dirfilter))
                {
                    // Example: the filter "report.pdf" adds "report" to the prefix, so
                    // "report.pdf", "report-old.txt" and any folder starting with "report" all
                    // match.
                    string[] filterParts = dirfilter.Split(new char[] { '.' });
                    prefix += filterParts[0];
                }
                request.Prefix = prefix;

                if (!string.IsNullOrEmpty(marker))
                    Trace.WriteLine("[s3v4][dir]continue:[" + prefix + "]," + maxKeys + "," + marker);
                else
                    Trace.WriteLine("[s3v4][dir]begin:[" + prefix + "]," + maxKeys);

                DateTime start = DateTime.Now;
                try
                {
                    if (mUrlEncodingDir)
                    {
                        Trace.WriteLine("[s3v4]use url encoding:" + path);
                        request.Encoding = EncodingType.Url;
                    }
                    response = client.ListObjectsV2(request);
                }
                catch (AmazonUnmarshallingException)
                {
                    Trace.WriteLine("[s3v4]s3-unmarshal:" + path);
                    try
                    {
                        request.Encoding = EncodingType.Url;
                        response = client.ListObjectsV2(request);
                        Trace.WriteLine("[s3v4]s3-unmarshal-response:" + path);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[s3v4]s3-unmarshal-exce:" + path + "," + ex.Message);
                        result.Reason = ex.Message;
                        return result;
                    }
                }
                catch (WebException wex)
                {
                    try
                    {
                        // For a WebException, the body of the HTTP error response becomes Reason;
                        // if that body cannot be read, the exception message is used.
                        using (Stream stream = wex.Response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string body = reader.ReadToEnd();
                                result.Reason = body;
                            }
                            stream.Close();
                        }
                    }
                    catch (Exception)
                    {
                        result.Reason = wex.Message;
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    GladTrace.WriteLine("[s3v4]Dir,excep:" + path + "," + ex.Message);
                    result.Reason = ex.Message;
                    return result;
                }

                GladTrace.WriteLine("[s3v4]Dir:" + path + "," + (DateTime.Now - start).TotalMilliseconds + "," + (string)response.Encoding + "," + response.CommonPrefixes.Count + "," + response.S3Objects.Count);

                bool bEncoded = false;
                if (!string.IsNullOrEmpty((string)response.Encoding) && string.Compare((string)response.Encoding, "url", true) == 0)
                    bEncoded = true;

                Dictionary<string, string> lastUpdateDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Meta for the page is read only when the count limit allows it and the listing is
                // not a filtered listing of a path holding the fixed marker string. Otherwise
                // lastUpdateDir stays an empty case-insensitive dictionary, and entries keep their
                // S3 times.
                if (mMaxMetaCount == 0 || response.CommonPrefixes.Count + response.S3Objects.Count < mMaxMetaCount)
                {
                    if (!string.IsNullOrEmpty(dirfilter) && path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487"))
                    {
                        Trace.WriteLine("[Dir][meta]Dir, read meta ignore, versione folder:" + path + ",[" + dirfilter + "]," + mMaxMetaCount + "," + (response.CommonPrefixes.Count + response.S3Objects.Count));
                    }
                    else
                    {
                        lastUpdateDir = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, path, "last_modified");
                        Trace.WriteLine("[Dir][meta]Dir, read meta:" + path + "," + mMaxMetaCount + "," + (response.CommonPrefixes.Count + response.S3Objects.Count) + "," + lastUpdateDir.Values.Count);
                    }
                }
                else
                {
                    GladTrace.WriteLine("[s3v4]Dir, ignore meta:" + path + "," + mMaxMetaCount + "," + (response.CommonPrefixes.Count + response.S3Objects.Count));
                }

                // The truncation flag and the next token go back to the caller for the following
                // call.
                result.IsTruncated = response.IsTruncated;
                result.Marker = response.NextContinuationToken;
                if (!string.IsNullOrEmpty(result.Marker))
                {
                    GladTrace.WriteLine("[s3v4]Dir,next mark, before:" + path + "," + response.NextContinuationToken);
                    result.Marker = GladEncoding.ToBase64(response.NextContinuationToken);
                    GladTrace.WriteLine("[s3v4]Dir,next mark, after:" + path + "," + result.Marker);
                }
                result.Path = path;
                result.Contents = new List<FileNode>();

                // A folder whose hashed name has last_delete meta is left out of Contents; it sets
                // HasDeleted and is kept in deletedFolders for AdjustDirResult.
                Dictionary<string, string> lastDeleteDir = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, path, "last_delete");
                foreach (string commonPrefix in response.CommonPrefixes)
                {
                    GladTrace.WriteLine("[s3v4]Dir, prefix:" + path + "," + commonPrefix);
                    Trace.WriteLine("[s3v4][dir][foloders]:[" + prefix + "]," + response.CommonPrefixes.Count + "," + commonPrefix);

                    string normalized = null;
                    if (bEncoded) //backward compatability for url encoded file names
                        normalized = BiDirChar.Decode(HttpUtility.UrlDecode(commonPrefix));
                    else
                        normalized = BiDirChar.Decode(commonPrefix);
                    FileNode node = new FileNode(normalized);

                    if (!string.IsNullOrEmpty(node.Key) && (ClusterSettings.mIncludeVers || string.Compare(node.Key, "__vers__") != 0))
                    {
                        Trace.WriteLine("[dir]add folder:" + path + "," + normalized);
                        string hashName = GladDBFileMeta.HashString(node.Key);
                        if (lastUpdateDir != null)
                        {
                            if (lastUpdateDir.ContainsKey(hashName))
                            {
                                string lastUpdateMeta = lastUpdateDir[hashName];
                                if (!string.IsNullOrEmpty(lastUpdateMeta))
                                    node.LastModified = lastUpdateMeta;
                            }
                        }

                        if (lastDeleteDir == null || !lastDeleteDir.ContainsKey(hashName))
                        {
                            result.Contents.Add(node);
                        }
                        else
                        {
                            Trace.WriteLine("[s3v4][dir][hide]:[" + prefix + "]," + response.CommonPrefixes.Count + "," + commonPrefix);
                            result.HasDeleted = true;
                            deletedFolders.Add(node);
                        }
                    }
                }

                // With folderonly, the page ends after the folders, and AdjustDirResult does not
                // run.
                if (folderonly)
                {
                    result.Success = true;
                    return result;
                }

                foreach (S3Object obj in response.S3Objects)
                {
                    FileNode n = new FileNode();
                    GladTrace.WriteLine("[s3v4]Dir, prefix:" + path + "," + obj.Key);

                    string normalized = null;
                    if (bEncoded) //backward compatability for url encoded file names
                        normalized = BiDirChar.Decode(HttpUtility.UrlDecode(obj.Key));
                    else
                        normalized = BiDirChar.Decode(obj.Key);
                    int pos = normalized.LastIndexOf("/");
                    if (pos >= 0)
                    {
                        normalized = normalized.Substring(pos + 1);
                    }

                    if (normalized.Length == 0 && obj.Size == 0)
                    {
                        continue;
                    }

                    n.ETag = obj.ETag;
                    n.Key = normalized;
                    n.LastModified = obj.LastModified.ToUniversalTime().ToString("u");
                    n.Size = obj.Size;
                    n.IsFolder = obj.Key.EndsWith("/");

                    try
                    {
                        if (lastUpdateDir != null)
                        {
                            string hashName = GladDBFileMeta.HashString(normalized);
                            if (lastUpdateDir.ContainsKey(hashName))
                            {
                                string lastUpdateMeta = lastUpdateDir[hashName];
                                if (!string.IsNullOrEmpty(lastUpdateMeta))
                                    n.LastModified = lastUpdateMeta;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    result.Contents.Add(n);
                }

                result.Success = true;

                string useragent = GetHdr("x-glad-useragent");
                // Requests from the "mui" user agent skip the versioning merge. So do filtered
                // listings, paths holding the fixed marker string, and listings inside __vers__.
                if (string.IsNullOrEmpty(useragent) || useragent != "mui")
                {
                    if (StorageInfo.GSD.IsInplaceVersioned() && string.IsNullOrEmpty(dirfilter) && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("__vers__"))
                    {
                        result = AdjustDirResult(result, path, StorageInfo, client, deletedFolders);
                    }
                    else
                    {
                        GladTrace.WriteLine("[s3v4]Dir:" + path + "," + result.Marker + ", no need to check versioned:" + StorageInfo.GSD.IsInplaceVersioned().ToString());
                    }
                }
                else
                {
                    GladTrace.WriteLine("[s3v4]Dir:" + path + "," + result.Marker + ", no need to check versioned");
                }
            }
            return result;
        }

        /// <summary>
        /// V1 listing with the same shape as Dir, using ListObjects and Marker. The marker reaches
        /// the caller URL-encoded and comes back URL-decoded, dirfilter is appended whole rather
        /// than cut at '.', and last_modified meta is always read. URL-encoded keys are requested
        /// only after an unmarshalling failure.
        /// </summary>
        public DirResult DirV1(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            DirResult result = new DirResult();
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            string dirfilter = GetHdr("x-glad-dirfilter");
            if (dirfilter == "$$verlist$$")
                return GetVersionList(path, StorageInfo);

            if (!string.IsNullOrEmpty(marker))
            {
                try
                {
                    marker = HttpUtility.UrlDecode(marker);
                }
                catch (Exception)
                {
                }
            }

            int maxKeys = 0;
            int.TryParse(smaxKeys, out maxKeys);

            List<FileNode> deletedFolders = new List<FileNode>();
            ListObjectsResponse response = null;
            using (var client = GetS3Client(StorageInfo))
            {
                ListObjectsRequest request = new ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                if (!string.IsNullOrEmpty(marker))
                    request.Marker = marker;
                if (maxKeys > 0)
                    request.MaxKeys = maxKeys;

                path = GetRealPath(path, StorageInfo, client, true);
                string prefix = path;
                if (!string.IsNullOrEmpty(prefix) && !prefix.EndsWith("/"))
                    prefix += "/";
                if (!string.IsNullOrEmpty(dirfilter))
                    prefix += dirfilter;
                request.Prefix = prefix;

                DateTime start = DateTime.Now;
                try
                {
                    response = client.ListObjects(request);
                }
                catch (AmazonUnmarshallingException)
                {
                    Trace.WriteLine("[DTSS]s3-unmarshal:" + path);
                    try
                    {
                        request.Encoding = EncodingType.Url;
                        response = client.ListObjects(request);
                        Trace.WriteLine("[DTSS]s3-unmarshal-response:" + path);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[DTSS]s3-unmarshal-exce:" + path + "," + ex.Message);
                        result.Reason = ex.Message;
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.Reason = ex.Message;
                    return result;
                }

                GladTrace.WriteLine("[s3perf]Dir:" + path + "," + (DateTime.Now - start).TotalMilliseconds);

                Dictionary<string, string> lastUpdateDir = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, path, "last_modified");

                result.IsTruncated = response.IsTruncated;
                result.Marker = response.NextMarker;
                if (!string.IsNullOrEmpty(result.Marker))
                    result.Marker = HttpUtility.UrlEncode(response.NextMarker);
                result.Path = path;
                result.Contents = new List<FileNode>();

                Dictionary<string, string> lastDeleteDir = GladDBFileMeta.GetFolderMetas("s3", StorageInfo.bucket, path, "last_delete");
                foreach (string commonPrefix in response.CommonPrefixes)
                {
                    string normalized = BiDirChar.Decode(commonPrefix);
                    FileNode node = new FileNode(normalized);

                    if (!string.IsNullOrEmpty(node.Key) && (ClusterSettings.mIncludeVers || string.Compare(node.Key, "__vers__") != 0))
                    {
                        Trace.WriteLine("[dir]add folder:" + path + "," + normalized);
                        string hashName = GladDBFileMeta.HashString(node.Key);
                        if (lastUpdateDir != null)
                        {
                            if (lastUpdateDir.ContainsKey(hashName))
                            {
                                string lastUpdateMeta = lastUpdateDir[hashName];
                                if (!string.IsNullOrEmpty(lastUpdateMeta))
                                    node.LastModified = lastUpdateMeta;
                            }
                        }

                        if (lastDeleteDir == null || !lastDeleteDir.ContainsKey(hashName))
                        {
                            result.Contents.Add(node);
                        }
                        else
                        {
                            result.HasDeleted = true;
                            deletedFolders.Add(node);
                        }
                    }
                }

                if (folderonly)
                {
                    result.Success = true;
                    return result;
                }

                foreach (S3Object obj in response.S3Objects)
                {
                    FileNode n = new FileNode();

                    string normalized = BiDirChar.Decode(obj.Key);
                    int pos = normalized.LastIndexOf("/");
                    if (pos >= 0)
                    {
                        normalized = normalized.Substring(pos + 1);
                    }

                    if (normalized.Length == 0 && obj.Size == 0)
                    {
                        continue;
                    }

                    n.ETag = obj.ETag;
                    n.Key = normalized;
                    n.LastModified = obj.LastModified.ToUniversalTime().ToString("u");
                    n.Size = obj.Size;
                    n.IsFolder = obj.Key.EndsWith("/");

                    try
                    {
                        if (lastUpdateDir != null)
                        {
                            string hashName = GladDBFileMeta.HashString(normalized);
                            if (lastUpdateDir.ContainsKey(hashName))
                            {
                                string lastUpdateMeta = lastUpdateDir[hashName];
                                if (!string.IsNullOrEmpty(lastUpdateMeta))
                                    n.LastModified = lastUpdateMeta;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    result.Contents.Add(n);
                }

                result.Success = true;

                if (StorageInfo.GSD.IsInplaceVersioned() && string.IsNullOrEmpty(dirfilter) && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("__vers__"))
                {
                    result = AdjustDirResult(result, path, StorageInfo, client, deletedFolders);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a folder after the usual path and header handling; MkdirInternal decides between
        /// revive, already-exists and create.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result result = new Result();
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }
            return MkdirInternal(path, StorageInfo);
        }

        /// <summary>
        /// In a versioned store, outside the excluded paths, x-glad-showdeleted "1" restores the
        /// folder and x-glad-purge "1" purges its deleted content. Otherwise, unless RawDelete is
        /// set, the folder only gets a last_delete mark with time and user, and its objects stay
        /// untouched. Every other case deletes all objects under the folder's prefix.
        /// </summary>
        public Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);
            Result result = new Result();
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                string realPath = null;
                using (var client = GetS3Client(StorageInfo))
                {
                    if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                    {
                        string showdeleted = GetHdr("x-glad-showdeleted");
                        if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                            return RestoreFolder(path, StorageInfo);

                        string purge = GetHdr("x-glad-purge");
                        if (!string.IsNullOrEmpty(purge) && string.Compare(purge, "1", true) == 0)
                            return PurgeFolderDeleted(path, StorageInfo);

                        if (!RawDelete)
                        {
                            //only mark the folder as deleted
                            Result markResult = new Result();
                            realPath = GetRealPath(path, StorageInfo, client, true);
                            string uid = GetHdr("x-glad-userid");
                            markResult.Success = GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, realPath, DateTime.Now.ToUniversalTime().ToString("u") + "|" + uid, "last_delete");
                            return markResult;
                        }
                    }

                    realPath = GetRealPath(path, StorageInfo, client, true);
                    // The trailing slash keeps the delete from reaching siblings whose names start
                    // with the folder name.
                    result = RecurDelFolder(realPath + "/", client, StorageInfo.bucket, false);
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Has three delete modes. In a versioned store, x-glad-showdeleted "1" undeletes instead;
        /// otherwise, outside __vers__ and unless RawDelete, the object is first copied into
        /// __vers__ with a delete mark. In an unversioned store, unless RawDelete, the file is
        /// moved into g_trashbin at the same relative path, and that move's result is returned. All
        /// remaining cases end in a direct delete of the object and its meta.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            string showdeleted = GetHdr("x-glad-showdeleted");
            bool gotDeleted = false;
            if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                gotDeleted = true;

            // __vers__ paths are not excluded in this condition, so x-glad-showdeleted on a
            // version path restores that version through RestoreFile.
            if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("g_trashbin"))
            {
                if (gotDeleted)
                    return RestoreFile(path, StorageInfo);

                // A delete inside __vers__, or in raw mode, skips the backup, so that object is
                // removed for good.
                if (!path.Contains("__vers__") && !RawDelete)
                {
                    result = BackupFile(path, StorageInfo, true);
                    if (result == null || !result.Success)
                        return result;
                }
            }
            else if (!RawDelete)
            {
                if (!path.Contains("g_trashbin") && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                    !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__"))
                {
                    Result mresult = null;
                    // Example: "docs/a.txt" moves to "g_trashbin/docs/a.txt", and a leading slash
                    // is not doubled.
                    if (path.StartsWith("/"))
                        mresult = InternalMoveFile(path, "g_trashbin" + path, false);
                    else
                        mresult = InternalMoveFile(path, "g_trashbin/" + path, false);

                    //a file too large to be copied into the trash bin is deleted directly
                    if (!(mresult != null && !mresult.Success && mresult.Reason != null && mresult.Reason.Contains("larger than the maximum allowable size")))
                        return mresult;
                }
            }

            try
            {
                using (var client = GetS3Client(StorageInfo))
                {
                    Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                    request.BucketName = StorageInfo.bucket;
                    string realPath = GetRealPath(path, StorageInfo, client);
                    // Backslashes become '/' before the delete.
                    realPath = realPath.Replace("\\", "/");
                    GladTrace.WriteLine("[s3worker]delete file:" + StorageInfo.bucket + "," + realPath);
                    request.Key = realPath;
                    Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);
                    GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, realPath);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Copies or moves one file between resolved keys. In a versioned store, outside the
        /// excluded paths, a move first copies the source into __vers__ with a delete mark and
        /// fails if that copy fails. The existing target, if any, is also copied into __vers__
        /// before it is overwritten.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            File = GetRequestObjectPath(File);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    File = GetRealPath(File, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);

                    if (!RawDelete && StorageInfo.GSD.IsInplaceVersioned() && !File.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !File.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !File.Contains("gsync_") && !File.Contains("__vers__") && !File.Contains("g_trashbin"))
                    {
                        if (!copyonly)
                        {
                            result = BackupFileWithRealPath(File, StorageInfo, true, client, null);
                            if (result == null || !result.Success)
                                return result;
                        }
                        // The result of the target backup is not checked, so a missing target or a
                        // failed copy still lets the overwrite proceed.
                        BackupFileWithRealPath(newname, StorageInfo, false, client, null);
                    }

                    CopyObject(client, StorageInfo.bucket, File, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, File, newname);
                    if (copyonly)
                    {
                        result.Success = true;
                    }
                    else
                    {
                        Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                        request.BucketName = StorageInfo.bucket;
                        request.Key = File;
                        Amazon.S3.Model.DeleteObjectResponse response = client.DeleteObject(request);
                        GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, File);
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                result.Reason = "Parameter missing";
                return result;
            }

            Folder = GetRequestObjectPath(Folder);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    Folder = GetRealPath(Folder, StorageInfo, client);
                    newname = GetRealPath(newname, StorageInfo, client);
                    // FileOnly true limits the copy to direct files of the folder, and DeleteSrc
                    // is the inverse of copyonly.
                    result = RecureCopyFolder(client, StorageInfo, Folder + "/", newname + "/", DateTime.Now, true, !copyonly);
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Renames within the same folder. newOrigPath is built from the request path and newname
        /// from the resolved key; MarkChildDelete takes the unresolved form for its backups. A
        /// missing source fails with ERROR_ALREADY_IN_VERSION. An existing target is an error
        /// unless it only carries a delete mark, in which case its old children are cleared and the
        /// mark removed.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (AmazonS3Client client = GetS3Client(StorageInfo))
                {
                    int origpos = path.LastIndexOf('/');
                    string newOrigPath = name;
                    // Example: "docs/a.txt" renamed to "b.txt" gives "docs/b.txt", and a name at
                    // the root stays "b.txt".
                    if (origpos > 0)
                    {
                        newOrigPath = path.Substring(0, origpos + 1) + name;
                    }

                    path = GetRealPath(path, StorageInfo, client);
                    int lastpos = path.LastIndexOf('/');
                    string newname = name;
                    if (lastpos > 0)
                    {
                        newname = path.Substring(0, lastpos + 1) + name;
                    }

                    BasicFileInfo bfi = InternalGetBasicFileInfoWithRealPath(path, StorageInfo, client, true);
                    if (!bfi.Success || !bfi.FileExist)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.ERROR_ALREADY_IN_VERSION.ToString();
                        return result;
                    }

                    BasicFileInfo targetInfo = InternalGetBasicFileInfoWithRealPath(newname, StorageInfo, client, true);
                    if (targetInfo.Success && targetInfo.FileExist)
                    {
                        string deleteMark = GladDBFileMeta.GetFileMeta("s3", StorageInfo.bucket, newname, "last_delete");
                        if (string.IsNullOrEmpty(deleteMark))
                        {
                            result.Success = false;
                            result.Reason = FAILED_REASON.SAME_NAME_FILE_EXIST.ToString();
                            return result;
                        }

                        //the target only carries a delete mark, take it over
                        MarkChildDelete(client, newname, StorageInfo, newOrigPath);
                        GladDBFileMeta.DeleteFileMeta("s3", StorageInfo.bucket, newname, "last_delete");
                    }

                    if (bfi.IsFolder)
                    {
                        string oldFolder = path;
                        if (!oldFolder.EndsWith("/"))
                        {
                            oldFolder += "/";
                        }
                        string newFolder = newname;
                        if (!newFolder.EndsWith("/"))
                        {
                            newFolder += "/";
                        }

                        result = RecureCopyFolder(client, StorageInfo, oldFolder, newFolder, DateTime.Now, false, true);
                        if (result != null && result.Success)
                            GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, path, newname);
                        return result;
                    }

                    CopyObject(client, StorageInfo.bucket, path, StorageInfo.bucket, newname);
                    GladDBFileMeta.CopyFileMetas("s3", StorageInfo.bucket, path, newname);

                    // The backup runs after the copy and reuses bfi from the source lookup; the
                    // source is still present, so it is copied into __vers__ before the delete
                    // below.
                    if (StorageInfo.GSD.IsInplaceVersioned() && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") &&
                        !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("g_trashbin"))
                    {
                        if (!path.Contains("__vers__"))
                        {
                            result = BackupFileWithRealPath(path, StorageInfo, true, client, bfi);
                            if (result == null || !result.Success)
                                return result;
                        }
                    }

                    Amazon.S3.Model.DeleteObjectRequest request = new Amazon.S3.Model.DeleteObjectRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = path;
                    client.DeleteObject(request);
                    GladDBFileMeta.DeleteFileAllMeta("s3", StorageInfo.bucket, path);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Public file info: resolves the path and looks it up as a file, then as a folder marker.
        /// TestFolder is false, so a folder without a marker object is reported as not found.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo bfi = new BasicFileInfo();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                bfi.Success = false;
                bfi.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return bfi;
            }
            return InternalGetBasicFileInfo(path, StorageInfo, false);
        }

        /// <summary>
        /// Reports this backend's capabilities to the host; only the flags set here are turned on
        /// by this method.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();
            info.FileMove = true;
            info.Success = true;
            info.SetFolderTimeStamp = true;
            info.SetTimeStamp = true;
            info.RenameFolder = true;
            info.SetLastUpdater = true;
            info.RestoreFolder = true;
            info.BacthOperation = true;
            return info;
        }

        /// <summary>
        /// Folders take the same meta-only timestamp as files.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            return SetLastModified(path, d);
        }

        /// <summary>
        /// Stores d as UTC "u" text under last_modified meta; the S3 object is not modified.
        /// Listings and file info show this meta in place of the S3 time.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return result;
            }

            try
            {
                using (var client = GetS3Client(StorageInfo))
                {
                    string realPath = GetRealPath(path, StorageInfo, client);
                    result.Success = GladDBFileMeta.AddOrUpdateFileMeta("s3", StorageInfo.bucket, realPath, d.ToUniversalTime().ToString("u"), "last_modified");
                }
            }
            catch (AmazonS3Exception ex)
            {
                result.Reason = ex.Message;
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Completes a multipart upload from an XML part list. Each child of the root element is
        /// searched for PartNumber and ETag children, matched ignoring case. Example:
        /// &lt;Parts&gt;&lt;Part&gt;&lt;PartNumber&gt;1&lt;/PartNumber&gt;&lt;ETag&gt;e1&lt;/ETag&gt;&lt;/Part&gt;&lt;/Parts&gt;
        /// adds part 1 with ETag e1. Targetkey is used as given, without path resolution.
        /// </summary>
        public Result CommitMultiPartUpload(string Targetkey, string UploadId, string Etags)
        {
            Result result = new Result();
            try
            {
                StorageInfo StorageInfo = GetInfoFromHeader();
                if (StorageInfo == null)
                {
                    result.Reason = FAILED_REASON.ACCESS_FORBITTEN.ToString();
                    return result;
                }

                XmlDocument doc = new XmlDocument();
                // No external resources are resolved while the caller's XML is loaded.
                doc.XmlResolver = null;
                doc.LoadXml(Etags);

                CompleteMultipartUploadRequest request = new CompleteMultipartUploadRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = Targetkey;
                request.UploadId = UploadId;

                List<PartETag> partETags = new List<PartETag>();
                foreach (XmlNode part in doc.DocumentElement.ChildNodes)
                {
                    int partNumber = -1;
                    string etag = null;
                    foreach (XmlNode child in part.ChildNodes)
                    {
                        if (string.Compare(child.Name, "PartNumber", true) == 0)
                            partNumber = int.Parse(child.InnerText);
                        else if (string.Compare(child.Name, "ETag", true) == 0)
                            etag = child.InnerText;
                    }

                    // Entries without an ETag, or whose PartNumber is 0, are not added to the
                    // list.
                    if (partNumber != 0 && !string.IsNullOrEmpty(etag))
                        partETags.Add(new PartETag(partNumber, etag));
                }
                request.AddPartETags(partETags);

                using (var client = GetS3Client(StorageInfo))
                {
                    CompleteMultipartUploadResponse response = client.CompleteMultipartUpload(request);
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[s3v4][commit]exce:" + Targetkey + "," + ex.Message);
                result.Reason = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Routes an upload by x-glad-uploadcap: "s3multipart" goes to the begin or part step, and
        /// "s3partcomplete" to the commit step. Anything else prepares a single-object upload,
        /// presigned or session-based depending on m_UsePresigned. The multipart paths read the
        /// store header themselves.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            string uploadcap = GetHdr("x-glad-uploadcap");
            UploadResult ur = new UploadResult();
            ur.IsHomeDirectory = true;

            // The s3multipart check comes first, so a value naming both capabilities goes to the
            // begin or part step.
            if (!string.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("s3multipart") != -1)
                return MultiPartUploadFile(path);

            if (!string.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("s3partcomplete") != -1)
                return CompletePartUploadFile(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                ur.Status = "fail";
                ur.Success = false;
                ur.NextStep = FAILED_REASON.ACCESS_FORBITTEN.ToString("f");
                return ur;
            }

            path = GetRequestObjectPath(path);
            if (m_UsePresigned)
                return DirectUploadFilePresigned(path, StorageInfo);

            return DirectUploadFile(path, StorageInfo);
        }

        /// <summary>
        /// Returns a presigned GET URL valid for four and a half hours. The key is normalized
        /// ignoring case as a file before signing, so a request that differs only in case still
        /// reaches the stored object.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            DownloadResult response = new DownloadResult();

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                response.Success = false;
                response.StatusCode = HttpStatusCode.Forbidden;
                return response;
            }

            try
            {
                using (var AmazonS3Client = GetS3Client(StorageInfo))
                {
                    GetPreSignedUrlRequest gpsur = new GetPreSignedUrlRequest()
                    {
                        BucketName = StorageInfo.bucket,
                    };

                    TimeSpan ts = new TimeSpan(4, 30, 0); //exipre in 4:30 hours
                    DateTime dt = DateTime.Now.Add(ts);
                    gpsur.Expires = dt.ToUniversalTime();

                    // GetRealPath(path, StorageInfo) gives the raw key, and NormalizeKey then
                    // resolves it as a file.
                    gpsur.Key = NormalizeKey(AmazonS3Client, StorageInfo, GetRealPath(path, StorageInfo), false);
                    gpsur.Verb = HttpVerb.GET;
                    // The SDK signs an https link unless told the access point's own protocol.
                    if (!string.IsNullOrEmpty(StorageInfo.accesspoint) && StorageInfo.accesspoint.ToLower().StartsWith("http://"))
                        gpsur.Protocol = Protocol.HTTP;

                    string url = AmazonS3Client.GetPreSignedURL(gpsur);

                    response.StatusCode = HttpStatusCode.OK;
                    response.Url = url;
                    response.Success = true;
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = HttpStatusCode.BadRequest;
                response.StatusDescription = ex.Message;
                response.Success = false;
            }
            return response;
        }

        /// <summary>
        /// Single-object presigned upload. After the optional pre-upload backup, it signs a PUT
        /// valid for ten minutes from local now. The signature covers the Content-Type header and,
        /// with data-at-rest encryption, the AES256 setting.
        /// </summary>
        public UploadResult DirectUploadFilePresigned(string path, StorageInfo StorageInfo)
        {
            UploadResult ur = new UploadResult();
            ur.IsHomeDirectory = true;

            try
            {
                string RealKey = "";
                using (var AmazonS3ClientForGetRealPath = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, AmazonS3ClientForGetRealPath, false);
                    if (StorageInfo.GSD.IsInplaceVersioned()
                        && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                    {
                        Result bresult = BackupFileWithRealPathEx(RealKey, StorageInfo, false, AmazonS3ClientForGetRealPath, null);
                        if (bresult == null || bresult.Success == false)
                        {
                            ur.Reason = bresult.Reason;
                            return ur;
                        }
                    }
                }

                //pre-sign
                using (var AmazonS3Client = GetS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    Amazon.S3.Model.GetPreSignedUrlRequest gpsur = new Amazon.S3.Model.GetPreSignedUrlRequest()
                    {
                        BucketName = StorageInfo.bucket,
                        Key = RealKey,
                        Verb = HttpVerb.PUT,
                        Expires = DateTime.Now.AddMinutes(10),
                    };

                    if (!string.IsNullOrEmpty(contenttype))
                        gpsur.ContentType = contenttype;

                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        gpsur.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
                    }

                    ur.IsHomeDirectory = true;
                    ur.Success = true;
                    ur.Url = AmazonS3Client.GetPreSignedURL(gpsur);
                    return ur;
                }
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;

        }

        /// <summary>
        /// Session-based single upload: PutObjectCreateSession supplies the URL and headers for a
        /// PUT. They are returned with NextStep s3pio and the same placeholder headers as the
        /// multipart steps. The pre-upload backup follows the same exclusions as the other upload
        /// paths.
        /// </summary>
        private UploadResult DirectUploadFile(string path, StorageInfo StorageInfo)
        {
            UploadResult ur = new UploadResult();
            ur.IsHomeDirectory = true;

            try
            {
                string RealKey = "";
                using (var client = GetS3Client(StorageInfo))
                {
                    RealKey = GetRealPath(path, StorageInfo, client, false);
                    if (StorageInfo.GSD.IsInplaceVersioned()
                        && !path.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487") && !path.Contains("A91B4B1A-E9A5-45B3-BD29-CE7CF649487C") && !path.Contains("gsync_") && !path.Contains("__vers__") && !path.Contains("g_trashbin"))
                    {
                        Result bresult = BackupFileWithRealPathEx(RealKey, StorageInfo, false, client, null);
                        if (bresult == null || bresult.Success == false)
                        {
                            ur.Reason = bresult.Reason;
                            return ur;
                        }
                    }
                }

                using (var noHttpClient = GetNoHttpS3Client(StorageInfo))
                {
                    string contenttype = GetHdr("x-glad-contenttype");
                    PutObjectCreateSessionRequest request = new PutObjectCreateSessionRequest();
                    request.BucketName = StorageInfo.bucket;
                    request.Key = RealKey;
                    if (!string.IsNullOrEmpty(contenttype))
                    {
                        request.ContentType = contenttype;
                    }
                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        GladTrace.WriteLine("[S3Worker]Enable Dare");
                        request.ServerSideEncryptionMethod = Amazon.S3.ServerSideEncryptionMethod.AES256;
                    }

                    GetUploadSessionResponse uploadResponse = noHttpClient.PutObjectCreateSession(request);

                    ur.Success = true;
                    ur.Url = uploadResponse.URL;
                    ur.Meta = new List<NamedValue>();

                    foreach (string header in uploadResponse.Headers.Keys)
                    {
                        if (header == "host")
                            continue;

                        NamedValue nv = new NamedValue();
                        nv.Name = header;
                        nv.Value = uploadResponse.Headers[header];

                        ur.Meta.Add(nv);
                    }
                    ur.NextStep = NEXT_STEP.s3pio.ToString("f");
                    ur.Method = "PUT";
                    ur.IsHomeDirectory = true;

                    if (ur.Success && ur.NextStep == NEXT_STEP.s3pio.ToString("f"))
                    {
                        bool bContentTyupe = false;
                        bool bMd5 = false;
                        bool bDate = false;

                        foreach (NamedValue nv in ur.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                bContentTyupe = true;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                bMd5 = true;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                bDate = true;
                            }
                        }
                        //If not we add it to avoid security check error
                        if (bContentTyupe == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                        if (bMd5 == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            ur.Para.Add(nv);
                        }
                        if (bDate == false)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            ur.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ur.Status = "fail";
                ur.NextStep = ex.Message;
            }
            return ur;
        }
        #endregion v6.x api

        #region fix casing - need a new object key existence call for case sensitive systems like GCS and ES1

        //workaround folder creation, this won't fail
        static public void CopyObject(AmazonS3Client client, string sourceBucket, string sourceObjectKey,
            string targetBucket, string targetObjectKey)
        {
            // Server-side copy between keys. If the copy fails with a message containing
            // 5368709120, the object is copied in parts by MultiPartCopy, and this call blocks
            // until that finishes. Other errors are rethrown.
            try
            {
                CopyObjectRequest request = new CopyObjectRequest
                {
                    SourceBucket = sourceBucket,
                    DestinationBucket = targetBucket,
                    SourceKey = sourceObjectKey,
                    DestinationKey = targetObjectKey
                };
                CopyObjectResponse response = client.CopyObject(request);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("5368709120"))
                    MultiPartCopy(client, sourceBucket, sourceObjectKey, targetBucket, targetObjectKey).Wait();

                else
                    throw ex;
            }
        }

        /// <summary>
        /// Copies a large object in 5 MB ranges. It starts an upload on the target, reads the
        /// source size, copies consecutive byte ranges with CopyPart, then completes the upload
        /// with the returned ETags. Example: a 12 MB object gives parts 1 and 2 of 5 MB each and
        /// part 3 of the last 2 MB.
        /// </summary>
        private static async Task MultiPartCopy(AmazonS3Client client, string sourceBucket, string sourceObjectKey,
            string targetBucket, string targetObjectKey)
        {
            //Initialize response objects. 
            InitiateMultipartUploadResponse initResponse;
            List<CopyPartResponse> copyResponses = new List<CopyPartResponse>();
            List<UploadPartResponse> uploadResponses = new List<UploadPartResponse>();

            //Step 1: start multipart upload
            InitiateMultipartUploadRequest initiateRequest = new InitiateMultipartUploadRequest
            {
                BucketName = targetBucket,
                Key = targetObjectKey
            };
            initResponse = await client.InitiateMultipartUploadAsync(initiateRequest);
            String uploadId = initResponse.UploadId;

            //Step 2: Copy parts
            //Need to get object size     
            GetObjectMetadataRequest metadataRequest = new GetObjectMetadataRequest()
            {
                BucketName = sourceBucket,
                Key = sourceObjectKey
            };
            GetObjectMetadataResponse metadataResponse = await client.GetObjectMetadataAsync(metadataRequest);
            long objectSize = metadataResponse.ContentLength;
            // 5 × 2^20 = 5,242,880 bytes per part.
            long partSize = (long)5 * (long)(Math.Pow(2, 20)); // Part size is 5 MB.

            long bytePosition = 0;
            // The loop ends once bytePosition reaches the size, so a zero-byte source issues no
            // CopyPart call.
            for (int i = 1; bytePosition < objectSize; i++)
            {
                // LastByte is clamped to objectSize - 1 for the final, shorter part.
                CopyPartRequest copyRequest = new CopyPartRequest
                {
                    DestinationBucket = targetBucket,
                    DestinationKey = targetObjectKey,
                    SourceBucket = sourceBucket,
                    SourceKey = sourceObjectKey,
                    UploadId = uploadId,
                    FirstByte = bytePosition,
                    LastByte = bytePosition + partSize - 1 >= objectSize ? objectSize - 1 : bytePosition + partSize - 1,
                    PartNumber = i
                };

                copyResponses.Add(await client.CopyPartAsync(copyRequest));
                bytePosition += partSize;
            };

            //Step 3: complete
            CompleteMultipartUploadRequest completeRequest = new CompleteMultipartUploadRequest
            {
                BucketName = targetBucket,
                Key = targetObjectKey,
                UploadId = initResponse.UploadId
            };
            completeRequest.AddPartETags(copyResponses);
            CompleteMultipartUploadResponse completeUploadResponse =
                await client.CompleteMultipartUploadAsync(completeRequest);
        }

        /// <summary>
        /// HEAD-based existence test; any error, including an access error, counts as absent.
        /// </summary>
        private static bool FileExists(AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            try
            {
                GetObjectMetadataRequest request = new GetObjectMetadataRequest();
                request.BucketName = StorageInfo.bucket;
                request.Key = Key;

                GetObjectMetadataResponse response = client.GetObjectMetadata(request);
                if (response != null)
                {
                    return true;
                }
            }
            catch (AmazonS3Exception)
            {
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// A folder is tested through its marker key, which ends in a slash.
        /// </summary>
        private static bool ItemExists(AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            if (IsFolder)
                return FileExists(client, StorageInfo, Key + "/");
            return FileExists(client, StorageInfo, Key);
        }


        //EXPENSIVE CALL
        private static string NormalizeKey(AmazonS3Client client, StorageInfo StorageInfo, string Key, bool IsFolder)
        {
            // Finds the stored key that matches Key ignoring case. Key is returned as is when it
            // equals the descriptor folder or exists as given. Otherwise the parent is normalized
            // recursively, parent plus name is tried, and finally the parent is listed and names
            // compared ignoring case (subfolders when IsFolder, files otherwise). Example:
            // "Docs/Report.TXT" stored as "docs/report.txt" resolves the parent to "docs", then
            // finds "report.txt" in that listing.
            GladTrace.WriteLine("[s3v4]NormalizeKey:" + Key + "," + StorageInfo.folder);

            //base case to extenal domestic requests with empty StorageInfo.folder
            if (!string.IsNullOrEmpty(StorageInfo.folder))
            {
                if (string.Compare(Key, StorageInfo.folder) == 0)
                    return Key;
            }

            if (ItemExists(client, StorageInfo, Key, IsFolder))
                return Key;

            string parent = "";
            string myname = "";
            string newkey = "";

            int lastpos_s = Key.LastIndexOf('/');
            if (lastpos_s == -1)
            {
                myname = Key;
                newkey = Key;
            }
            else
            {
                //parent folder can and should be normalized
                parent = NormalizeKey(client, StorageInfo, Key.Substring(0, lastpos_s), true);
                myname = Key.Substring(lastpos_s + 1);
                newkey = parent + "/" + myname;
            }
            // The rebuilt key is tested again only when normalizing the parent changed it.
            if (string.Compare(newkey, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, newkey, IsFolder))
                    return newkey;
            }

            //Try a list
            try
            {
                ListObjectsRequest request = new ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                request.Prefix = parent; 
                if (!string.IsNullOrEmpty(request.Prefix))
                {
                    if (!request.Prefix.EndsWith("/"))
                        request.Prefix += "/";
                }

                GladTrace.WriteLine("[s3v4]NormalizeKey,list obkects:" + Key + "," + StorageInfo.bucket + ",[" + request.Prefix + "]");

                ListObjectsResponse response = null;
                try {
                    response = client.ListObjects(request);
                } catch (Exception) {
                    // A failed listing returns parent plus name as the best available key.
                    return newkey;
                }
                if (IsFolder)
                {
                    foreach (string prefix in response.CommonPrefixes)
                    {
                        FileNode node = new FileNode(prefix);
                        // Names are compared ignoring case, and the stored spelling is what gets
                        // returned.
                        if (string.Compare(node.Key, myname, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(parent))
                                return parent + "/" + node.Key;
                            else
                                return node.Key;
                        }
                    }
                }
                else
                {
                    foreach (S3Object obj in response.S3Objects)
                    {
                        string objKey = obj.Key;
                        int pos = objKey.LastIndexOf("/");
                        if (pos >= 0)
                            objKey = objKey.Substring(pos + 1);

                        if (objKey.Length == 0 && obj.Size == 0)
                            continue;

                        if (string.Compare(objKey, myname, true) == 0)
                        {
                            if (!string.IsNullOrEmpty(parent))
                                return parent + "/" + objKey;
                            else
                                return objKey;
                        }
                    }
                }

            }
            catch (Exception)
            {
            }

            return newkey;
        }

        //EXPENSIVE CALL
        private static string NormalizeKey(AmazonS3Client client, StorageInfo StorageInfo, string Key)
        {
            // Same search for a key that may be a file or a folder. The existence checks try both
            // forms, and the listing checks subfolders before files. Each level of the path costs
            // up to two HEAD requests plus one listing.
            GladTrace.WriteLine("[s3v4]NormalizeKey:" + Key + "," + StorageInfo.folder);

            //base case to extenal domestic requests with empty StorageInfo.folder
            if (!string.IsNullOrEmpty(StorageInfo.folder))
            {
                if (string.Compare(Key, StorageInfo.folder) == 0)
                    return Key;
            }

            if (ItemExists(client, StorageInfo, Key, false) || ItemExists(client, StorageInfo, Key, true))
                return Key;

            string parent = "";
            string myname = "";
            string newkey = "";

            int lastpos_s = Key.LastIndexOf('/');
            if (lastpos_s == -1)
            {
                myname = Key;
                newkey = Key;
            }
            else
            {
                //parent folder can and should be normalized
                parent = NormalizeKey(client, StorageInfo, Key.Substring(0, lastpos_s), true);
                myname = Key.Substring(lastpos_s + 1);
                newkey = parent + "/" + myname;
            }

            // When the normalized parent equals this fixed value, parent plus name is returned
            // without any check.
            if (parent == "D8F45A62-81AA-49D8-AB63-7A0BA7CC682E")
                return newkey;

            if (string.Compare(newkey, Key) != 0)
            {
                if (ItemExists(client, StorageInfo, newkey, true) || ItemExists(client, StorageInfo, newkey, false))
                    return newkey;
            }

            //Try a list
            try
            {
                ListObjectsRequest request = new ListObjectsRequest();
                request.BucketName = StorageInfo.bucket;
                request.Delimiter = "/";
                request.Prefix = parent;
                if (!string.IsNullOrEmpty(request.Prefix))
                {
                    if (!request.Prefix.EndsWith("/"))
                        request.Prefix += "/";
                }
                ListObjectsResponse response = null;
                try {
                    response = client.ListObjects(request);
                } catch (Exception) {
                    return newkey;
                }

                foreach (string prefix in response.CommonPrefixes)
                {
                    FileNode node = new FileNode(prefix);
                    if (string.Compare(node.Key, myname, true) == 0)
                    {
                        if (!string.IsNullOrEmpty(parent))
                            return parent + "/" + node.Key;
                        else
                            return node.Key;
                    }
                }

                foreach (S3Object obj in response.S3Objects)
                {
                    string objKey = obj.Key;
                    int pos = objKey.LastIndexOf("/");
                    if (pos >= 0)
                        objKey = objKey.Substring(pos + 1);

                    if (objKey.Length == 0 && obj.Size == 0)
                        continue;

                    if (string.Compare(objKey, myname, true) == 0)
                    {
                        if (!string.IsNullOrEmpty(parent))
                            return parent + "/" + objKey;
                        else
                            return objKey;
                    }
                }

            }
            catch (Exception)
            {
            }

            return newkey;
        }

        /// <summary>
        /// Builds the raw key, then normalizes its case when ResolveCasePath is set. A trailing
        /// slash is removed before NormalizeKey and added back afterwards. Example: "Docs/" is
        /// normalized as "Docs" and returned as "docs/" when the stored folder is "docs".
        /// </summary>
        private string GetRealPath(string path, StorageInfo StorageInfo, AmazonS3Client client, bool IsFolder)
        {
            string realPath = GetRealPath(path, StorageInfo);
            if (string.IsNullOrEmpty(realPath))
                return realPath;

            if (!ResolveCasePath)
                return realPath;

            string suffix = "";
            if (realPath.EndsWith("/"))
            {
                suffix = "/";
                realPath = realPath.Substring(0, realPath.Length - 1);
            }

            return NormalizeKey(client, StorageInfo, realPath, IsFolder) + suffix;
        }

        /// <summary>
        /// Same as the overload above, but NormalizeKey checks both the file and the folder form of
        /// the key.
        /// </summary>
        private string GetRealPath(string path, StorageInfo StorageInfo, AmazonS3Client client)
        {
            string realPath = GetRealPath(path, StorageInfo);
            if (string.IsNullOrEmpty(realPath))
                return realPath;

            if (!ResolveCasePath)
                return realPath;

            string suffix = "";
            if (realPath.EndsWith("/"))
            {
                suffix = "/";
                realPath = realPath.Substring(0, realPath.Length - 1);
            }

            return NormalizeKey(client, StorageInfo, realPath) + suffix;
        }

        #endregion fix casing
    }
}
