/*
 * Runs chunked ("multipart") uploads of large files against OpenStack Swift and S3-style storage,
 * and serves CAPTCHA and QR-code images. UploadSessionMgr.BeginUploadSession asks the namespace
 * service for an upload route, builds a session object for the returned NextStep, and stores the
 * session's encrypted string form in ClusterSettings under its id. Each UploadChunk call rebuilds
 * the session from that stored string, sends one chunk, and saves the updated string again.
 * EndUploadSession removes the stored string and then finalises the upload: a Swift manifest
 * object or an S3 complete-multipart request. StorageCAPTCHAHandler is an independent HTTP handler
 * that draws a decrypted text either as a QR code or as a distorted CAPTCHA PNG.
 */
using user;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;

namespace VelteZo
{
    /// <summary>
    /// Uploads each chunk as its own Swift object under a per-session temporary prefix, then joins
    /// them by writing a zero-length manifest object at the real path whose X-Object-Manifest
    /// header names that prefix.
    /// </summary>
    public class OpenStackUploadSession : SessionUploaderBase
    {
        /// <summary>
        /// Parameterless form used only by GetSessionFromString, which fills every field through
        /// FromSessionString.
        /// </summary>
        public OpenStackUploadSession()
        {

        }

        /// <summary>
        /// The caller's target path, restored into m_Path by EndSession because UploadChunk
        /// overwrites m_Path with segment paths.
        /// </summary>
        private string mSavedPath = null;
        /// <summary>
        /// Prefix under which segment objects are written; ends with '/', so appending a part
        /// number gives the segment name.
        /// </summary>
        private string mTempRoot = null;
        /// <summary>
        /// Hash of the path, used only as a folder name in mTempRoot.
        /// </summary>
        private long mTopId = 0;
        /// <summary>
        /// Tick count at construction; two sessions for the same path get different roots because
        /// their tick values differ.
        /// </summary>
        private long mSubId = 0;
        /// <summary>
        /// Full URI of the most recently uploaded segment; EndSession derives the manifest prefix
        /// from it, and an empty value means no chunk has been sent yet.
        /// </summary>
        private string mMainfestUri = null;

        public OpenStackUploadSession(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
            : base(ur, Token, Path, Size, OrigSize, LastModified)
        {
            // Both ids are persisted by ToSessionString, so later calls on other nodes reuse these
            // values rather than recomputing them.
            mTopId = m_Path.GetHashCode();
            mSubId = DateTime.Now.Ticks;

            mSavedPath = Path;

            // With attached storage the first path segment (for example "box" in "/box/a/b.txt")
            // is kept in front of the temporary folder, so segments land in the same top-level
            // area as the target.
            if (ur.AttachedStorage)
            {
                string[] sA = null;

                if (Path.StartsWith("/"))
                    sA = Path.Substring(1).Split('/');
                else
                    sA = Path.Split('/');

                mTempRoot = sA[0] + "/43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile/" + mTopId + "/" + mSubId + "/";
            }
            else
            {
                mTempRoot = "43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile/" + mTopId + "/" + mSubId + "/";
            }
        }

   
        /// <summary>
        /// Next segment number; it only advances after the server accepts a segment, so a failed
        /// chunk is retried under the same name.
        /// </summary>
        private int mPartNo = 1;


        /// <summary>
        /// Sends one chunk as a separate object named by the six-digit part number, so chunk 7 goes
        /// to mTempRoot + "000007". Offset is not used here; segment order comes only from the call
        /// order.
        /// </summary>
        public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string IPAddress)
        {
            // Zero padding keeps name order equal to numeric order (000009 sorts before 000010),
            // which matters because the manifest joins segments by name.
            string partno = mPartNo.ToString("d6");

            try
            {


                // CreateUploadRequestEx builds the request from m_Path, so the segment path has to
                // be in place before the call.
                m_Path = mTempRoot + partno;

                HttpWebRequest req = CreateUploadRequestEx(null, null, IPAddress);
                if (req == null)
                {
                    return FAILED_REASON.UPLOAD_FAILED;
                }

                // Remembered on every chunk; EndSession only needs the container and folder part,
                // which is the same for all segments.
                mMainfestUri = req.RequestUri.ToString();

                req.ContentLength = Size;

                using (Stream input = req.GetRequestStream())
                {
                    StorageUploadHelper.CopyStream(ChunkStream, input, Size, null, null, null);

                    // Touch runs after the body has been written and before the response is read.
                    Touch();
                }

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        // Advancing only on 200/201 means the stored session string, which the
                        // manager saves after success, always names the next unused segment.
                        mPartNo++;
                        return FAILED_REASON.SUCCESS;
                    }
                    else
                    {
                        return FAILED_REASON.UPLOAD_PUTCONCAT_FAILED;
                    }
                }

            }
            catch (WebException weberror)
            {
                // Server error body, if any, is appended to the trace line; failure to read it is
                // ignored so the original error is still logged.
                string s = "";

                try
                {
                    Stream stream = weberror.Response.GetResponseStream();

                    if (stream != null)
                    {
                        StreamReader sr = new StreamReader(stream);

                        s = sr.ReadToEnd();

                        // Prefixes each continuation line of the server reply so multi-line bodies
                        // stay grouped in the trace.
                        s = s.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception) { }

                System.Diagnostics.Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + weberror.Message + "," + s);

                return FAILED_REASON.UPLOAD_FAILED;

            }
            catch (Exception)
            {
                return FAILED_REASON.UPLOAD_FAILED;
            }


        }

   

        /// <summary>
        /// Builds the manifest prefix from the last segment URI and PUTs an empty object at the
        /// original path carrying it. Fails with SESSION_ERROR when no chunk was uploaded in this
        /// session.
        /// </summary>
        public override FAILED_REASON EndSession(string IPAddress)
        {

            try
            {

                if (string.IsNullOrEmpty(mMainfestUri))
                {
                    return FAILED_REASON.SESSION_ERROR;
                }

                // Dropping a fixed-length prefix and then everything up to the next '/' removes
                // the scheme and host; the following two cuts remove two further leading segments.
                string m = mMainfestUri.Substring(10); // after HTTP://

                int indexComma = m.IndexOf('/');
                if (indexComma == -1)
                {
                    return FAILED_REASON.UPLOAD_INVALID_STORAGE_REQUEST;
                }

                m = m.Substring(indexComma + 1); //skip the host name


                indexComma = m.IndexOf('/');
                if (indexComma == -1)
                {
                    return FAILED_REASON.UPLOAD_INVALID_STORAGE_REQUEST;
                }

                m = m.Substring(indexComma + 1); //skip the http host name


                indexComma = m.IndexOf('/');
                if (indexComma == -1)
                {
                    return FAILED_REASON.UPLOAD_INVALID_STORAGE_REQUEST;
                }

                m = m.Substring(indexComma + 1); //skip the namespace version

                // Cutting at the last '/' drops the segment name, so
                // ".../container/root/largefile/123/456/000003" leaves
                // "container/root/largefile/123/456".
                indexComma = m.LastIndexOf('/');
                if (indexComma == -1)
                {
                    return FAILED_REASON.UPLOAD_INVALID_STORAGE_REQUEST;
                }

                m = m.Substring(0, indexComma); //take the container/folder-tree


                // Switches the request target back from the last segment to the real file path.
                m_Path = mSavedPath;

                HttpWebRequest req = CreateUploadRequestEx(null, null, IPAddress);
                if (req == null)
                {
                    return FAILED_REASON.UPLOAD_SESSION_NULL;
                }

                // The header value has no trailing slash; Swift treats it as a name prefix, so any
                // object whose name starts with it becomes part of the joined file.
                req.Headers.Add("X-Object-Manifest", m);

                // The manifest object itself carries no data; its content is the concatenation of
                // the segments.
                req.ContentLength = 0;

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        return FAILED_REASON.SUCCESS;
                    }
                    else
                    {
                        return FAILED_REASON.UPLOAD_PUTCONCAT_FAILED;
                    }
                }

            }
            catch (WebException weberror)
            {
                string s = "";

                try
                {
                    Stream stream = weberror.Response.GetResponseStream();

                    if (stream != null)
                    {
                        StreamReader sr = new StreamReader(stream);

                        s = sr.ReadToEnd();

                        s = s.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception) { }

                System.Diagnostics.Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + weberror.Message + "," + s);

                return FAILED_REASON.UPLOAD_FAILED;

            }
            catch (Exception)
            {
                return FAILED_REASON.UPLOAD_FAILED;
            }

        }

        /// <summary>
        /// Writes seven lines in a fixed order that FromSessionString reads back by index, then
        /// encrypts them to Base64 behind the "[OS]" tag the manager uses to choose the type. A
        /// null mMainfestUri becomes an empty line.
        /// </summary>
        public override string ToSessionString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(mPartNo + "");
            sb.AppendLine(mTopId + "");
            sb.AppendLine(mSubId + "");
            sb.AppendLine(mSavedPath);
            sb.AppendLine(mTempRoot);
            sb.AppendLine(mMainfestUri);
            // BaseToString must produce a single line because it is read back from index 6 alone.
            sb.AppendLine(BaseToString());

            return "[OS]" + AccessTicket.Encrypt(sb.ToString(), AccessTicket.EncodingFormat.Base64);
        }

        /// <summary>
        /// Reverses ToSessionString: strips '\r' and splits on '\n', so the field order here and
        /// there must stay identical.
        /// </summary>
        public override void FromSessionString(string s)
        {
            string t = AccessTicket.Decrypt(s, AccessTicket.EncodingFormat.Base64);

            string[] sA = t.Replace("\r", "").Split('\n');

            mPartNo = int.Parse(sA[0]);
            // int.Parse is enough because the stored value came from an int hash code.
            mTopId = int.Parse(sA[1]);
            mSubId = long.Parse(sA[2]);
            mSavedPath = sA[3];
            mTempRoot = sA[4];
            mMainfestUri = sA[5];

            BaseFromString(sA[6]);
        }

        /// <summary>
        /// Factory for the manager; expects the string without the "[OS]" tag.
        /// </summary>
        public static OpenStackUploadSession GetSessionFromString(string s)
        {
            OpenStackUploadSession ots = new OpenStackUploadSession();
            ots.FromSessionString(s);
            return ots;
        }


    }

    /// <summary>
    /// Drives an S3 multipart upload: obtains an upload id at construction, sends numbered parts
    /// while collecting each part's ETag into the CompleteMultipartUpload XML body, and sends that
    /// body when the session ends.
    /// </summary>
    public class S3UploadSession : SessionUploaderBase
    {
        public S3UploadSession()
        {            
        }

        /// <summary>
        /// Throws when no upload id can be obtained, so a session object that exists always has
        /// one, unless it is rebuilt from a string.
        /// </summary>
        public S3UploadSession(user.UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
            : base(ur, Token, Path, Size, OrigSize, LastModified)
        {

            GetUploadId();

            if (string.IsNullOrEmpty(mUploadId))
            {
                throw new Exception(FAILED_REASON.S3GETUPLOADID.ToString());
            }

            // The XML body is built across calls: the opening tag here, one Part element per
            // accepted chunk, and the closing tag in EndSession.
            mCompletPartsReq.AppendLine("<CompleteMultipartUpload>");

        }


        /// <summary>
        /// S3 upload id, taken from request metadata or parsed from the initiate response.
        /// </summary>
        private string mUploadId = null;
        /// <summary>
        /// Accumulated CompleteMultipartUpload XML; it is persisted with the session so parts sent
        /// on different nodes are all listed.
        /// </summary>
        private StringBuilder mCompletPartsReq = new StringBuilder();
        /// <summary>
        /// Next S3 part number, starting at 1 and advanced only after a part returns an ETag.
        /// </summary>
        private int mPartNo = 1;

        /// <summary>
        /// Uploads one part; the route hint and "partNo;size;uploadId" (for example
        /// "3;8388608;abc") tell CreateUploadRequest what to build.
        /// </summary>
        public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string IPAddress)
        {
            if (string.IsNullOrEmpty(mUploadId)) return FAILED_REASON.S3GETUPLOADID;


            System.Diagnostics.Trace.WriteLine("[ChunkUploadRequest]UploadChunk" + mPartNo + ";" + Size + ";" + mUploadId);

            try
            {

                HttpWebRequest req = CreateUploadRequest("s3multipart;versionparts", mPartNo + ";" + Size + ";" + mUploadId, IPAddress);
                if (req == null)
                {
                    return FAILED_REASON.UPLOAD_FAILED;
                }

                req.ContentLength = Size;

                using (Stream input = req.GetRequestStream())
                {
                    StorageUploadHelper.CopyStream(ChunkStream, input, Size, null, null, null);

                    Touch();
                }

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        // The complete request needs every part's ETag, so a success response
                        // without one is still reported as a failure and the part number is not
                        // advanced.
                        string eTag = response.Headers["Etag"];
                        if (string.IsNullOrEmpty(eTag))
                        {
                            return FAILED_REASON.S3UploadPartGenerateETag;
                        }

                        mCompletPartsReq.AppendLine("<Part>");
                        mCompletPartsReq.Append("<PartNumber>");
                        mCompletPartsReq.Append(mPartNo);
                        mCompletPartsReq.AppendLine("</PartNumber>");
                        mCompletPartsReq.Append("<ETag>");
                        mCompletPartsReq.Append(eTag);
                        mCompletPartsReq.AppendLine("</ETag>");
                        mCompletPartsReq.AppendLine("</Part>");

                        mPartNo++;

                        return FAILED_REASON.SUCCESS;
                    }
                    else
                    {
                        return FAILED_REASON.UPLOAD_PUTCONCAT_FAILED;
                    }
                }

            }
            catch (WebException weberror)
            {
                string s = "";

                try
                {
                    Stream stream = weberror.Response.GetResponseStream();

                    if (stream != null)
                    {
                        StreamReader sr = new StreamReader(stream);

                        s = sr.ReadToEnd();

                        s = s.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception) { }

                System.Diagnostics.Trace.WriteLine("[ChunkUploadRequest]Get response call back,Web Excep:" + weberror.Message + "," + s);

                return FAILED_REASON.UPLOAD_FAILED;

            }
            catch (Exception excep)
            {
                System.Diagnostics.Trace.WriteLine("[ChunkUploadRequest]s3, chunk, excep: " + excep.Message);


                return FAILED_REASON.UPLOAD_FAILED;
            }


        }

        /// <summary>
        /// Commits the multipart upload directly with the storage worker when the request targets
        /// the local "/storage/s3.up" endpoint and carries the target key, encrypted store
        /// description and upload id headers. ON_DATANODE_STREAM_NOT_AVAILABLE is returned to mean
        /// the caller should send the HTTP request itself.
        /// </summary>
        private FAILED_REASON TryLocalCommit(HttpWebRequest req)
        {
            if (!req.RequestUri.AbsoluteUri.ToLower().Contains("/storage/s3.up"))
               return FAILED_REASON.ON_DATANODE_STREAM_NOT_AVAILABLE;

            string key = req.Headers["x-glad-target"];
            string encoded = req.Headers["x-glad-targetstore"];
            string uploadID = req.Headers["x-glad-uploadid"];
            if (!string.IsNullOrEmpty(key)
                && !string.IsNullOrEmpty(encoded) && !string.IsNullOrEmpty(uploadID))
            {
                // The store header is decrypted first and then decompressed; the result configures
                // the storage client used for the commit.
                string storageConfig = AccessTicket.Decrypt(encoded, AccessTicket.EncodingFormat.Base64);
                storageConfig = StringCompressor.DecompressStorageDesc(storageConfig);

                WcfClientLibStorage wc = new WcfClientLibStorage();
                wc.x_glad_storeconfig = storageConfig;


                S3V4StorageWorker sw = new S3V4StorageWorker(wc);
                
                // The same XML body that EndSession would send over HTTP is passed here, so the
                // closing tag must already be appended.
                user.Result result = sw.CommitMultiPartUpload(key, uploadID, mCompletPartsReq.ToString());

                if (result == null)
                    return FAILED_REASON.UPLOAD_FAILED;

                if (result.Success == false)
                    return FAILED_REASON.UPLOAD_FAILED;


                return FAILED_REASON.SUCCESS;                                
            }

            return FAILED_REASON.ON_DATANODE_STREAM_NOT_AVAILABLE;
        }

        /// <summary>
        /// Closes the XML body and commits: either locally through TryLocalCommit or by POSTing the
        /// XML to the request built for "s3partcomplete".
        /// </summary>
        public override FAILED_REASON EndSession(string IPAddress)
        {
            if (string.IsNullOrEmpty(mUploadId)) return FAILED_REASON.S3GETUPLOADID;
          
            // The closing tag is appended before the request is built, so both commit paths see a
            // complete document.
            mCompletPartsReq.AppendLine("</CompleteMultipartUpload>");

            try
            {
                HttpWebRequest req = CreateUploadRequest("s3partcomplete;versionparts", mUploadId, IPAddress);
                if (req == null)
                {
                    return FAILED_REASON.UPLOAD_SESSION_NULL;
                }

                FAILED_REASON localreason = TryLocalCommit(req);
                // Any result other than the sentinel, success or failure, is final and no HTTP
                // body is sent.
                if (localreason != FAILED_REASON.ON_DATANODE_STREAM_NOT_AVAILABLE)
                    return localreason;

                using (Stream input = req.GetRequestStream())
                {
                    // The request body is the UTF-8 encoding of the collected
                    // CompleteMultipartUpload XML.
                    byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(mCompletPartsReq.ToString());

                    input.Write(xmlBytes, 0, xmlBytes.Length);

                    input.Flush();
                }

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        return FAILED_REASON.SUCCESS;
                    }
                    else
                    {
                        return FAILED_REASON.UPLOAD_PUTCONCAT_FAILED;
                    }
                }

            }
            catch (WebException weberror)
            {
                string s = "";

                try
                {
                    Stream stream = weberror.Response.GetResponseStream();

                    if (stream != null)
                    {
                        StreamReader sr = new StreamReader(stream);

                        s = sr.ReadToEnd();

                        s = s.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception) { }

                System.Diagnostics.Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + weberror.Message + "," + s);

                return FAILED_REASON.UPLOAD_FAILED;

            }
            catch (Exception)
            {
                return FAILED_REASON.UPLOAD_FAILED;
            }

        }

        /// <summary>
        /// Writes the part number and upload id on two lines, the encoded XML on the third and the
        /// base state on the fourth, then encrypts behind the "[S3]" tag.
        /// </summary>
        public override string ToSessionString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(mPartNo + "\n" + mUploadId);
            // The XML holds line breaks, while FromSessionString reads it from the single line at
            // index 2, so its encoded form must contain none.
            sb.AppendLine(EncodeString(mCompletPartsReq.ToString()));
            sb.AppendLine(BaseToString());

            return "[S3]" + AccessTicket.Encrypt(sb.ToString(), AccessTicket.EncodingFormat.Base64);
        }

        /// <summary>
        /// Reads fields by index in the order ToSessionString wrote them; the XML builder is
        /// replaced, so parts added on other nodes carry over.
        /// </summary>
        public override void FromSessionString(string s)
        {
            string t = AccessTicket.Decrypt(s, AccessTicket.EncodingFormat.Base64);

            string[] sA = t.Replace("\r", "").Split('\n');

            mPartNo = int.Parse(sA[0]);
            mUploadId = sA[1];

            mCompletPartsReq = new StringBuilder(DecodeString(sA[2]));

            BaseFromString(sA[3]);
        }

        /// <summary>
        /// Factory for the manager; expects the string without the "[S3]" tag.
        /// </summary>
        public static S3UploadSession GetSessionFromString(string s)
        {
            S3UploadSession sups = new S3UploadSession();
            sups.FromSessionString(s);
            return sups;
        }

        /// <summary>
        /// Sends the initiate request described by m_UploadUr (URL, method and headers from Meta)
        /// and takes the upload id from the XML reply. A Meta entry named x-glad-uploadid ends the
        /// method early with that value and no request is sent. Errors only leave mUploadId null.
        /// </summary>
        private void GetUploadId()
        {
            UploadResult ur = m_UploadUr;

            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(ur.Url);
            wr.Method = ur.Method;


            if (ur.Meta != null)
            {
                foreach (NamedValue v in ur.Meta)
                {
                    // An empty or "null" value means the header is to be absent: Content-Type is
                    // blanked, other headers are removed, and failures to remove are ignored.
                    if (string.IsNullOrEmpty(v.Value) || string.Compare(v.Value, "null", true) == 0)
                    {
                        if (string.Compare(v.Name, "Content-Type", true) == 0)
                            wr.ContentType = "";
                        else
                        {
                            try
                            {
                                wr.Headers.Remove(v.Name);
                            }
                            catch (Exception) { }
                        }

                        continue;
                    }

                    if (string.Compare(v.Name, "x-glad-uploadid", true) == 0)
                    {
                        mUploadId = v.Value;
                        Touch();
                        return;
                    }


                    // Content-Type, Content-Length and User-Agent have dedicated properties on
                    // HttpWebRequest, so they are set there rather than through Headers.
                    if (string.Compare(v.Name, "Content-Type", true) == 0)
                        wr.ContentType = v.Value;
                    else if (string.Compare(v.Name, "Content-Length", true) == 0)
                        wr.ContentLength = long.Parse(v.Value);
                    else if (string.Compare(v.Name, "User-Agent", true) == 0)
                        wr.UserAgent = v.Value;
                    else
                        wr.Headers[v.Name] = v.Value;
                }
            }


            {
                
                WebResponse resp = null;
                try
                {
                    using (resp = wr.GetResponse())
                    {
                        if (resp == null)
                        {
                            System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: null response");
                            return;
                        }

                        Stream strm = resp.GetResponseStream();

                        if (strm == null)
                        {
                            System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: null response stream");
                            return;
                        }

                        StreamReader rd = new StreamReader(strm);

                        string data = rd.ReadToEnd();

                        // Plain text search rather than XML parsing: the id is whatever lies
                        // between the first "<UploadId>" and the next "</UploadId>".
                        int upLaodIdIndex = data.IndexOf("<UploadId>");
                        if (upLaodIdIndex == -1)
                        {
                            System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: missing begin tag:" + data);
                            return;
                        }

                        // 10 is the length of "<UploadId>", so the remainder starts right at the
                        // id.
                        data = data.Substring(upLaodIdIndex + 10);

                        upLaodIdIndex = data.IndexOf("</UploadId>");
                        if (upLaodIdIndex == -1)
                        {
                            System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: missing begin tag:" + data);
                            return;
                        }

                        mUploadId = data.Substring(0, upLaodIdIndex);
                        System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId:" + mUploadId);
                        Touch();


                    }
                }
                catch (WebException excep)
                {
                    System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId, excep:" + excep.Message);
                }               

            }




        }
    }

    /// <summary>
    /// Static entry points that create, continue and finish upload sessions, keeping each session's
    /// state only as a string in ClusterSettings under the "session_upload_session" group.
    /// </summary>
    public class UploadSessionMgr
    {
        /// <summary>
        /// Asks the namespace server for an upload session, advertising the supported routes, and
        /// creates the matching session type from ur.NextStep. Returns without a session id when
        /// the call fails, returns no route or returns an unmatched NextStep; ContentExists is
        /// copied for every route that reaches the end.
        /// </summary>
        public static ChunkUploadSessionResult BeginUploadSession(string Token, string Path, string Size, string OrigSize, string LastModified, string IPAddress, string FileHash)
        {
            ChunkUploadSessionResult result = new ChunkUploadSessionResult();

            WcfClientLibStorage wc = new WcfClientLibStorage();
            // The request goes to the namespace server of the node the load balancer currently
            // reports.
            wc.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            wc.x_glad_token = Token;
            wc.x_glad_origin = "uploaddownloadproxy";
            wc.x_glad_lastmodified = LastModified;
            wc.x_glad_size = Size;
            wc.x_glad_original_size = OrigSize;
            // Routes offered to the server; its NextStep answer decides which branch below runs.
            wc.x_glad_uploadcap = "s3multipart; swiftmultipart; azurepart; versionparts;filesvrmultipart;resessionupload";
            wc.x_glad_fip = IPAddress;
            wc.x_glad_filehash = FileHash;


            user.UploadResult ur = wc.Storage_CreateUploadSession(Path, "namespace");

            
            if (ur == null)
            {
                result.Reason = "Failed to create upload session";
                return result;
            }

            
            if (ur.Success == false)
            {
                result.Reason = ur.Reason;
                return result;
            }

            
            if (string.IsNullOrEmpty(ur.NextStep))
            {
                result.Reason = FAILED_REASON.UPLOAD_BAD_ROUTE.ToString();
                return result;
            }

            

            // A separate if rather than part of the chain below; because NextStep can equal only
            // one name, at most one session is created.
            if (string.Compare(ur.NextStep, "filesvrmultipart") == 0)
            {

                result.Success = true;
                result.SessionId = AddFileSysSession(ur, Token, Path, Size, OrigSize, LastModified);

            }

            if (string.Compare(ur.NextStep, "s3multipart") == 0)
            {
                try
                {
                    long sizeLong = long.Parse(Size);

                    // If Size does not parse or ChunkSize is zero, the exception is swallowed and
                    // the chunk size stays as it was.
                    long fileParts = sizeLong / result.ChunkSize;

                    // s3 upload allow only 5000 parts
                    if (fileParts > 5000)
                        result.ChunkSize = 1024 * 1024 * 32;
                }
                catch (Exception) { }

                // The S3 constructor throws when no upload id is found; that exception leaves this
                // method uncaught.
                result.SessionId = AddS3Session(ur, Token, Path, Size, OrigSize, LastModified);

                result.Success = true;
            }
            else if (string.Compare(ur.NextStep, "swiftmultipart") == 0)
            {
                result.Success = true;
                result.SessionId = AddOpenstackSession(ur, Token, Path, Size, OrigSize, LastModified);                
            }
            else if (string.Compare(ur.NextStep, "azuremultipart") == 0 || string.Compare(ur.NextStep, "azurepart") == 0)  // azure turn
            {
                result.Success = true;
                // Azure sessions always use 4 MiB (4,194,304-byte) chunks.
                result.ChunkSize = 1024 * 1024 * 4;
                result.SessionId = AddAzureSession(ur, Token, Path, Size, OrigSize, LastModified);
            }


            result.ContentExists = ur.ContentExists;

            
            return result;

        }

        /// <summary>
        /// Loads the session without removing it, sends the chunk, and on success saves the session
        /// string again under the same id so the next call, rebuilt from storage, sees the advanced
        /// part number and collected state. On failure the stored state stays as it was.
        /// </summary>
        public static FAILED_REASON UploadChunk(string SessionId, Stream ChunkStream, long Offset, long Size, string IPAddress)
        {
            try
            {
                SessionUploaderInterface uploader = GetUploadSession(SessionId, false);

                if (uploader == null) return FAILED_REASON.SESSION_ERROR;
                
                FAILED_REASON fReason = uploader.UploadSessionBlock(ChunkStream, Offset, Size, IPAddress);

                if (fReason == FAILED_REASON.SUCCESS)
                    ClusterSettings.AddOrUpdateSetting(uploader.GetSessionId(), uploader.ToSessionString(), "session_upload_session");

                return fReason;

            }
            catch (Exception)
            {
                return FAILED_REASON.UPLOAD_FAILED;
            }
        }

        /// <summary>
        /// Loads and removes the stored session, then finalises it; OnFileUploaded runs only after
        /// a successful EndSession. Because the session is removed first, a failed end cannot be
        /// retried and a second call gets SESSION_ERROR.
        /// </summary>
        public static Result EndUploadSession(string SessionId, string HostId, string IPAddress, string ReqUser)
        {
            Result result = new Result();

            try
            {
                SessionUploaderInterface uploader = GetUploadSession(SessionId, true);

                if (uploader == null)
                {
                    result.Reason = FAILED_REASON.SESSION_ERROR.ToString();

                    return result;
                }


                FAILED_REASON fReason = uploader.EndSession(IPAddress);

                if (fReason == FAILED_REASON.SUCCESS)
                {
                    uploader.OnFileUploaded(HostId, ReqUser);

                    result.Success = true;
                }
                else
                {
                    result.Reason = fReason.ToString();
                }



            }
            catch (Exception excep)
            {
                result.Reason = excep.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns null when no string is stored for the id; with Remove set the stored entry is
        /// deleted before the session is rebuilt.
        /// </summary>
        private static SessionUploaderInterface GetUploadSession(string SessionId, bool Remove)
        {
            SessionUploaderInterface session = null;            

            string data = user.ClusterSettings.GetSingleSetting(SessionId, "session_upload_session");

            if (!string.IsNullOrEmpty(data))
            {
                if (Remove)
                    user.ClusterSettings.DeleteSetting(SessionId, "session_upload_session");

                return GetUploadSessionFromString(data);
            }

            return null;
        }



        /// <summary>
        /// Maps every ':' to '+' before decryption, then uses the four-character tag to pick the
        /// session type and passes the rest on. An unknown tag gives null.
        /// </summary>
        public static SessionUploaderInterface GetUploadSessionFromString(string s)
        {
            s = s.Replace(":", "+");

            if (s.StartsWith("[S3]"))
            {
                return S3UploadSession.GetSessionFromString(s.Substring(4));
            }
            else if (s.StartsWith("[OS]"))
            {
                return OpenStackUploadSession.GetSessionFromString(s.Substring(4));
            }
            else if (s.StartsWith("[AZ]"))
            {
                return AzureStackUploadSession.GetSessionFromString(s.Substring(4));
            }
            else if (s.StartsWith("[FS]"))
            {
                return FileSyskUploadSession.GetSessionFromString(s.Substring(4));
            }
            else
                return null;
        }

        /// <summary>
        /// The four Add methods differ only in the session type: each builds the session, stores
        /// its string under its own id and returns that id.
        /// </summary>
        private static string AddS3Session(user.UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface ses = new S3UploadSession(ur, Token, Path, Size, OrigSize, LastModified);

            string sesId = ses.GetSessionId();

            ClusterSettings.AddOrUpdateSetting(sesId, ses.ToSessionString(), "session_upload_session");

            return sesId;
        }

        /// <summary>
        /// Same storing pattern as AddS3Session, for the Swift session.
        /// </summary>
        private static string AddOpenstackSession(user.UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface ses = new OpenStackUploadSession(ur, Token, Path, Size, OrigSize, LastModified);

            string sesId = ses.GetSessionId();

            ClusterSettings.AddOrUpdateSetting(sesId, ses.ToSessionString(), "session_upload_session");

            return sesId;
        }

        /// <summary>
        /// Same storing pattern as AddS3Session, for the Azure session.
        /// </summary>
        private static string AddAzureSession(user.UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface ses = new AzureStackUploadSession(ur, Token, Path, Size, OrigSize, LastModified);

            string sesId = ses.GetSessionId();

            ClusterSettings.AddOrUpdateSetting(sesId, ses.ToSessionString(), "session_upload_session");

            return sesId;
        }

        /// <summary>
        /// Same storing pattern as AddS3Session, for the file-server session.
        /// </summary>
        private static string AddFileSysSession(user.UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            SessionUploaderInterface ses = new FileSyskUploadSession(ur, Token, Path, Size, OrigSize, LastModified);

            string sesId = ses.GetSessionId();

            ClusterSettings.AddOrUpdateSetting(sesId, ses.ToSessionString(), "session_upload_session");

            return sesId;
        }

    }


    /// <summary>
    /// Renders the decrypted "f" parameter as a PNG: a 220×220 QR code when "b" is present,
    /// otherwise a 190×60 CAPTCHA with a hatched background and each character drawn with random
    /// rotation, font, size, style and dark colour.
    /// </summary>
    public class StorageCAPTCHAHandler : IHttpHandler
    {
        /// <summary>
        /// Returns false, so ASP.NET does not reuse the instance for later requests.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                context.Response.AddHeader("Content-Type", "image/png");
                // Output is not buffered, so bytes written go out as they are produced.
                context.Response.BufferOutput = false;
                context.Response.Buffer = false;

                string words = null;

                if (!string.IsNullOrEmpty(context.Request.Params["f"]))
                {
                    words = context.Request.Params["f"];

                    // ':' and '|' are mapped to '+' and '#' before decryption; a decrypt failure
                    // is treated like a missing parameter.
                    words = words.Replace(':', '+');
                    words = words.Replace('|', '#');

                    try
                    {
                        words = user.AccessTicket.Decrypt(words, 0);
                    }
                    catch (Exception) { words = null; }
                }

                // Without decryptable text the response is closed with no image.
                if (string.IsNullOrEmpty(words))
                {
                    context.Response.Close();
                    return;
                }


                

                // Only the presence of "b" matters, not its value.
                if (!string.IsNullOrEmpty(context.Request.Params["b"]))
                {
                    

                    var qrCodeWriter = new ZXing.BarcodeWriter();

                    qrCodeWriter.Format = ZXing.BarcodeFormat.QR_CODE;

                    qrCodeWriter.Options.Height = 220;
                    qrCodeWriter.Options.Width = 220;

                    System.Drawing.Bitmap tt = qrCodeWriter.Write(words);

                    // Save QR Code to Stream and put it into a MemoryStream object 
                    System.IO.MemoryStream qrStream = new System.IO.MemoryStream();
                    tt.Save(qrStream, System.Drawing.Imaging.ImageFormat.Png);
                    // GetBuffer returns the stream's internal array, which is written to the
                    // response as is.
                    byte[] qrBytes = qrStream.GetBuffer();
                    tt.Dispose();
                    qrStream.Close();
                    qrStream.Dispose();

                    context.Response.BinaryWrite(qrBytes);

                    return;
                }


                // cnt sets the vertical centre (cnt / 2 = 30) and height sets the horizontal step
                // between characters.
                int cnt = 60, height = 190;
                Random rnd = new Random();

                int[] fontColor = { 150, 150, 150 };
                int[] cc = new int[3];

                // Define different fonts sizes
                int[] rsizes = { 15, 20, 25, 30, 35 };

                // Define different fonts
                string[] rfonts = { "Times New Roman", "Georgia", "Courier New", "MS Serif Regular", "Franklyn Gothic" };

                // Define different font styles
                System.Drawing.FontStyle[] rFontStyles = { System.Drawing.FontStyle.Bold,  
                                       System.Drawing.FontStyle.Italic,  
                                       System.Drawing.FontStyle.Regular,  
                                       System.Drawing.FontStyle.Strikeout,  
                                       System.Drawing.FontStyle.Underline };

                // Define different text BackColors          
                System.Drawing.Drawing2D.HatchStyle[] rHatchStyle = {
                                            System.Drawing.Drawing2D.HatchStyle.BackwardDiagonal,
                                            System.Drawing.Drawing2D.HatchStyle.Cross,
                                            System.Drawing.Drawing2D.HatchStyle.DashedDownwardDiagonal,
                                            System.Drawing.Drawing2D.HatchStyle.DashedHorizontal, 
                                            System.Drawing.Drawing2D.HatchStyle.DashedUpwardDiagonal,
                                            System.Drawing.Drawing2D.HatchStyle.DashedVertical,
                                            System.Drawing.Drawing2D.HatchStyle.DiagonalBrick,
                                            System.Drawing.Drawing2D.HatchStyle.DiagonalCross,
                                            System.Drawing.Drawing2D.HatchStyle.Divot,
                                            System.Drawing.Drawing2D.HatchStyle.DottedDiamond,
                                            System.Drawing.Drawing2D.HatchStyle.DottedGrid,
                                            System.Drawing.Drawing2D.HatchStyle.ForwardDiagonal, 
                                            System.Drawing.Drawing2D.HatchStyle.Horizontal, 
                                            System.Drawing.Drawing2D.HatchStyle.HorizontalBrick,
                                            System.Drawing.Drawing2D.HatchStyle.LargeCheckerBoard,
                                            System.Drawing.Drawing2D.HatchStyle.LargeConfetti,
                                            System.Drawing.Drawing2D.HatchStyle.LargeGrid,
                                            System.Drawing.Drawing2D.HatchStyle.LightDownwardDiagonal,
                                            System.Drawing.Drawing2D.HatchStyle.LightHorizontal,
                                            System.Drawing.Drawing2D.HatchStyle.LightUpwardDiagonal,
                                            System.Drawing.Drawing2D.HatchStyle.LightVertical,
                                            System.Drawing.Drawing2D.HatchStyle.Max,
                                            System.Drawing.Drawing2D.HatchStyle.Min,
                                            System.Drawing.Drawing2D.HatchStyle.NarrowHorizontal,
                                            System.Drawing.Drawing2D.HatchStyle.NarrowVertical,
                                            System.Drawing.Drawing2D.HatchStyle.OutlinedDiamond,
                                            System.Drawing.Drawing2D.HatchStyle.Plaid,
                                            System.Drawing.Drawing2D.HatchStyle.Shingle,
                                            System.Drawing.Drawing2D.HatchStyle.SmallCheckerBoard,
                                            System.Drawing.Drawing2D.HatchStyle.SmallConfetti,
                                            System.Drawing.Drawing2D.HatchStyle.SmallGrid,
                                            System.Drawing.Drawing2D.HatchStyle.SolidDiamond,
                                            System.Drawing.Drawing2D.HatchStyle.Sphere,
                                            System.Drawing.Drawing2D.HatchStyle.Trellis,
                                            System.Drawing.Drawing2D.HatchStyle.Vertical,
                                            System.Drawing.Drawing2D.HatchStyle.Wave,
                                            System.Drawing.Drawing2D.HatchStyle.Weave,
                                            System.Drawing.Drawing2D.HatchStyle.WideDownwardDiagonal,
                                            System.Drawing.Drawing2D.HatchStyle.WideUpwardDiagonal, 
                                            System.Drawing.Drawing2D.HatchStyle.ZigZag };


                //to each word we want to map diferent styles.  
                string word = words;

                //CREATE A NEW BITMAP.  
                System.Drawing.Bitmap captchaImage = new System.Drawing.Bitmap(
                    (60 + 130),
                    60,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // Anti-aliased text rendering is turned on before drawing.
                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(captchaImage);
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                
                System.Drawing.RectangleF rect = new System.Drawing.RectangleF(0, 0, (60 + 130), 60);
                System.Drawing.Brush brush = null;
                // Background hatch colours use channel values from 100 to 254 on white, while the
                // text below uses 0 to 99, keeping the characters darker than the pattern.
                brush = new System.Drawing.Drawing2D.HatchBrush(
                    rHatchStyle[rnd.Next(rHatchStyle.Length - 1)],
                    System.Drawing.Color.FromArgb(rnd.Next(100, 255), rnd.Next(100, 255), rnd.Next(100, 255)),
                    System.Drawing.Color.White);
              
                graphics.FillRectangle(brush, rect);
                
                System.Drawing.Drawing2D.Matrix matrix = new System.Drawing.Drawing2D.Matrix();
                
                int i = 0, j = 0;
                for (i = 0; i <= word.Length - 1; i++)
                {
                    matrix.Reset();
                    int nChars = word.Length;

                    // Characters are spaced evenly: for 5 characters the step is 190 / 6 = 31, so
                    // x is 0, 31, 62, 93, 124.
                    int x = (height / (nChars + 1)) * i;
                    int y = (cnt / 2);
                    
                    // Each character is rotated by −20 to 19 degrees about its own origin; the
                    // matrix is reset per character so rotations do not add up.
                    matrix.RotateAt(rnd.Next(-20, 20), new System.Drawing.PointF(x,y));
                    graphics.Transform = matrix;                    
                    System.Drawing.FontStyle fontStyle = rFontStyles[rnd.Next(rFontStyles.Length - 1)];

                    string currentChar = word.Substring(i, 1);

                    // These four characters are always drawn bold, replacing any random style.
                    if (currentChar.Equals("l") || currentChar.Equals("1") || currentChar.Equals("O") || currentChar.Equals("0"))
                    {
                        fontStyle = System.Drawing.FontStyle.Bold;
                    }


                    graphics.DrawString(currentChar,
                        new System.Drawing.Font(rfonts[rnd.Next(rfonts.Length - 1)], rsizes[rnd.Next(rsizes.Length - 1)], fontStyle),
                        new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(rnd.Next(0, 100), rnd.Next(0, 100), rnd.Next(0, 100))),
                        x,
                        y - 20);
                       

                    // Clears the rotation so the next character starts from an untransformed
                    // graphics state.
                    graphics.ResetTransform();
                }


                System.IO.MemoryStream stream = new System.IO.MemoryStream();
                captchaImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                byte[] qrCodeBytes = stream.GetBuffer();
                captchaImage.Dispose();
                stream.Close();
                stream.Dispose();

                context.Response.BinaryWrite(qrCodeBytes);

            }
            catch (Exception)
            {
                // Any drawing or encoding error ends the response without an image.
                context.Response.Close();
            }


        }

    }

}
