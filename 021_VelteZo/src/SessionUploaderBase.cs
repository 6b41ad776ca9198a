/*
 * Tracks one resumable upload session: it holds the upload parameters returned by the storage
 * service, sends file data chunk by chunk through the abstract UploadChunk, and reports the
 * finished file back to the namespace server. UploadSessionBlock wraps each chunk so it is counted
 * and, when a Git path is set, hashed, then optionally encrypted at its file offset before the
 * subclass uploads it. CreateUploadRequest and CreateUploadRequestEx ask the service for a
 * per-part URL and turn its metadata into an HttpWebRequest. OnFileUploaded runs after the data is
 * in place to report size, Git commit and modification time. BaseToString and BaseFromString save
 * and restore the session as one encrypted string, and most public entry points call Touch so
 * IsStaled can expire idle sessions.
 */
namespace VelteZo
{
    using user;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Net;
    using System.IO;

    public abstract class SessionUploaderBase : SessionUploaderInterface
    {
        /// <summary>
        /// Time of last activity; Touch resets it and IsStaled compares it with the current time.
        /// </summary>
        private DateTime m_LastTouch = DateTime.Now;
        
        public UploadResult m_UploadUr;
        public string       m_Token;
        public string m_Path;
        public string m_Size;
        public string m_OrigSize;
        public string m_LastModified;
        public string m_SessionId;
        public string m_HostId;

        /// <summary>
        /// Running hash of the plain uploaded bytes, created only when the upload result carries a
        /// Git original path; while it is null OnFileUploaded attempts no Git commit.
        /// </summary>
        public GITHash m_Hash = null;

        // for ref class
        public SessionUploaderBase()
        {
        }

        /// <summary>
        /// Each new session gets a fresh GUID as its id; the constructor leaves m_HostId unset, so
        /// a host id comes from BaseFromString, direct assignment or the HostId argument of
        /// OnFileUploaded.
        /// </summary>
        public SessionUploaderBase(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        {
            m_UploadUr = ur;
            m_Token = Token;
            m_Path = Path;
            m_Size = Size;
            m_OrigSize = OrigSize;
            m_LastModified = LastModified;

            m_SessionId = Guid.NewGuid().ToString();

            if (!String.IsNullOrEmpty(ur.GITOrigPath))
                m_Hash = new GITHash();
        }

        /// <summary>
        /// A session is stale once more than 10 minutes have passed since the last Touch; for
        /// example 10.5 idle minutes gives true and exactly 10 gives false.
        /// </summary>
        public bool IsStaled()
        {
            if ((DateTime.Now - m_LastTouch).TotalMinutes > 10)
                return true;
            else
                return false;
        }

        public string GetSessionId()
        {
            return m_SessionId;
        }

        /// <summary>
        /// The Report_Change for normal upload
        /// should be called from the app class
        /// </summary>
        public void OnFileUploaded(String HostId, String ReqUser)
        {
            Touch();
            

         // The client carries the session token and the stored host id; a non-empty HostId or
         // ReqUser argument overrides or adds the matching header.
         WcfClientLibStorage service2 = new WcfClientLibStorage();
                service2.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
                service2.x_glad_token = m_Token;
                service2.x_glad_hostid = m_HostId;

                if (!String.IsNullOrEmpty(HostId))
                    service2.x_glad_hostid = HostId;

                if (!String.IsNullOrEmpty(ReqUser))
                    service2.x_glad_vendor = ReqUser;

                long sizel = 0;
                long orgsizel = 0;

                // Sizes are kept as strings; an empty or unparsable value leaves the number at 0,
                // since TryParse writes 0 on failure.
                if (!String.IsNullOrEmpty(m_OrigSize))
                    Int64.TryParse(m_OrigSize, out orgsizel);

                if (!String.IsNullOrEmpty(m_Size))
                    Int64.TryParse(m_Size, out sizel);

                // The size report is best effort: any exception is swallowed and the remaining
                // steps still run.
                if (m_UploadUr.ReportSizeChange)
                {
                    try
                    {
                        service2.ReportChange(true, m_Path, orgsizel, sizel);
                    }
                    catch (Exception)
                    {

                    }
                }

                Result res;

                if (m_Hash != null)
                {
                    // Only a zero count is passed, so no extra byte enters the hash; the call just
                    // closes the hash over the chunks already fed to it.
                    byte[] finaldata = new byte[1];
                    m_Hash.TransformFinalBlock(finaldata, 0, 0);

                    byte[] realhashresult = m_Hash.Hash;
                    // BitConverter yields pairs such as "3F-A0"; removing the dashes gives a plain
                    // uppercase hex string such as "3FA0".
                    string sha1 = BitConverter.ToString(realhashresult).Replace("-", "");

                    // A Git upload always forces the change notification so that the commit header
                    // set below reaches the server.
                    m_UploadUr.NeedsReport = true;

                    // commit needs to be in the list of cap 
                    service2.x_glad_git = m_UploadUr.GITOrigPath + ";" + sha1;
                }

                // Starts as success so that, when no notification is needed, the check below
                // treats the upload as done.
                res = new Result();
                res.Success = true;

                try
                {
                    if (m_UploadUr.NeedsReport)
                    {
                       

                        res = service2.FireChangeNotification("updatefile", m_Path, "" + sizel);
                    }
                }
                catch (System.Exception ex)
                {
                    // An exception becomes a fresh Result that carries only the message as its
                    // reason; Success is not set to true here.
                    res = new Result();
                    res.Reason = "exception:" + ex.Message;
                }

            // Only a Git upload fails hard: a failed or thrown notification throws here, which
            // also skips setting the modification time, while for other uploads the result is
            // ignored.
            if (m_Hash != null && !res.Success)
            {
                throw new Exception("Failed commit:" + res.Reason);
            }

                // The modification time is applied last and best effort, with any error swallowed.
                if (!String.IsNullOrEmpty(m_LastModified))
                {
                    try
                    {
                        service2.SetLastModified(m_Path, m_LastModified);
                    }
                    catch (System.Exception)
                    {

                    }
                }
        }

        public FAILED_REASON UploadSessionBlock(Stream ChunkStream, long Offset, long Size, string IPAddress)
        {
            Touch();

            // The offset is passed so an encrypting stream can line up with where this chunk sits
            // in the file. The plain chunk is hashed (m_Hash) before an encrypting stream reads it.
            Stream s = GetDareStream(new FilePutUploadHandler.CountingStream(ChunkStream, m_Hash, null, Size), Offset);

            // The counting wrapper receives m_Hash and the expected Size, and the subclass's
            // FAILED_REASON from UploadChunk is returned unchanged.
            return this.UploadChunk(s, Offset, Size, IPAddress);
        }

        public void Touch()
        {
            m_LastTouch = DateTime.Now;
        }

        /// <summary>
        /// Without a data-at-rest password the stream passes through untouched; otherwise it is
        /// wrapped in DataAtRestStream set to Offset, so a chunk starting at byte 8388608 is
        /// handled as that part of the file rather than as its start.
        /// </summary>
        public Stream GetDareStream(Stream s, long Offset)
        {
            if (String.IsNullOrEmpty(m_UploadUr.DAREPwd))
                return s;

            DataAtRestStream dares = new DataAtRestStream(m_UploadUr.DAREPwd, s);
            dares.SetOffset(Offset);

            return dares;
        }

        // Common http request code
        public HttpWebRequest CreateUploadRequest(string UploadCap, string UploadPara, string IPAddress)
        {
            Touch();

            // The service call carries the token, upload version, caller-supplied cap and
            // parameter strings and the client IP address, and asks for an upload session on
            // m_Path with the literal "namespace" argument.
            WcfClientLibStorage service = new WcfClientLibStorage();
            service.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

            service.x_glad_token = m_Token;

            service.x_glad_origin = "uploaddownloadproxy";
            service.x_glad_uploadversion = m_UploadUr.UploadVerStr;
            service.x_glad_uploadcap = UploadCap;
            service.x_glad_uploadpara = UploadPara;
            service.x_glad_fip = IPAddress;

            UploadResult ur = service.Storage_CreateUploadSession(m_Path, "namespace");

            // Returns null in three cases the caller must handle: no result, an unsuccessful
            // result, or a next step other than "s3multipart-part" or "azuremultipart-part".
            if (ur == null)
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: null part result");
                return null;
            }

            if (!ur.Success)
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: bad part result:" + ur.Reason);
                return null;
            }

            if (String.IsNullOrEmpty(ur.NextStep) ||
                (String.Compare(ur.NextStep, "s3multipart-part") != 0 && String.Compare(ur.NextStep, "azuremultipart-part") != 0))
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: not part request:" + ur.NextStep);
                return null;
            }


            System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: " + ur.Url);

            HttpWebRequest webreq = (HttpWebRequest) HttpWebRequest.Create(ur.Url);

            webreq.Method = ur.Method;

            // Each Meta pair sets or clears a header; an empty value or the text "null" in any
            // case means clear it.
            if (ur.Meta != null)
            {
                foreach (NamedValue nv in ur.Meta)
                {
                    if (String.IsNullOrEmpty(nv.Value) || String.Compare(nv.Value, "null", true) == 0)
                    {
                        // Content-Type and User-Agent are restricted headers on HttpWebRequest and
                        // must be set through their properties, so they are handled apart from the
                        // Headers collection.
                        if (String.Compare(nv.Name, "Content-Type", true) == 0)
                            webreq.ContentType = "";
                        else
                        {
                            try
                            {
                                // Removing a restricted header through Headers throws, and that
                                // error is ignored so the remaining pairs still apply.
                                webreq.Headers.Remove(nv.Name);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    else
                    {
                        if (String.Compare(nv.Name, "Content-Type", true) == 0)
                            webreq.ContentType = nv.Value;
                        else if (String.Compare(nv.Name, "User-Agent", true) == 0)
                            webreq.UserAgent = nv.Value;
                        else
                            webreq.Headers[nv.Name] = nv.Value;
                    }
                }
            }

            // Touching again after the remote call keeps its duration from counting toward the
            // 10-minute staleness limit.
            Touch();
            return webreq;
        }

        // Common http request code
        public HttpWebRequest CreateUploadRequestEx(string UploadCap, string UploadPara, string IPAddress)
        {
            // Same steps as CreateUploadRequest, except that the accepted next steps are
            // "buildrequest" or "azuremultipart-part" and the URL is not traced.
            Touch();

            WcfClientLibStorage service = new WcfClientLibStorage();
            service.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;

            service.x_glad_token = m_Token;

            service.x_glad_origin = "uploaddownloadproxy";
            service.x_glad_uploadversion = m_UploadUr.UploadVerStr;
            service.x_glad_uploadcap = UploadCap;
            service.x_glad_uploadpara = UploadPara;
            service.x_glad_fip = IPAddress;

            UploadResult ur = service.Storage_CreateUploadSession(m_Path, "namespace");

            if (ur == null)
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: null part result");
                return null;
            }

            if (!ur.Success)
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: bad part result:" + ur.Reason);
                return null;
            }


            if (String.IsNullOrEmpty(ur.NextStep) ||
                (String.Compare(ur.NextStep, "buildrequest") != 0 && String.Compare(ur.NextStep, "azuremultipart-part") != 0))
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: not part request:" + ur.NextStep);
                return null;
            }


            HttpWebRequest webreq = (HttpWebRequest) HttpWebRequest.Create(ur.Url);

            webreq.Method = ur.Method;

            if (ur.Meta != null)
            {
                foreach (NamedValue nv in ur.Meta)
                {
                    if (String.IsNullOrEmpty(nv.Value) || String.Compare(nv.Value, "null", true) == 0)
                    {
                        if (String.Compare(nv.Name, "Content-Type", true) == 0)
                            webreq.ContentType = "";
                        else
                        {
                            try
                            {
                                webreq.Headers.Remove(nv.Name);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                    else
                    {
                        if (String.Compare(nv.Name, "Content-Type", true) == 0)
                            webreq.ContentType = nv.Value;
                        else if (String.Compare(nv.Name, "User-Agent", true) == 0)
                            webreq.UserAgent = nv.Value;
                        else
                            webreq.Headers[nv.Name] = nv.Value;
                    }
                }
            }

            Touch();
            return webreq;
        }

        // Serialization
        public String BaseToString()
        {
            // One field per line in a fixed order that BaseFromString reads by index: token, path,
            // size, original size, last modified, session id, host id, the upload result at index
            // 7 and the hash state or an empty line at index 8; the whole text is then encrypted.
            StringBuilder sb = new StringBuilder();

            sb.AppendLine(m_Token);
            sb.AppendLine(m_Path);
            sb.AppendLine(m_Size);
            sb.AppendLine(m_OrigSize);
            sb.AppendLine(m_LastModified);
            sb.AppendLine(m_SessionId);
            sb.AppendLine(m_HostId);
            // The upload result is built and encrypted on its own, and BaseFromString expects it
            // to occupy exactly one line.
            sb.AppendLine(GetUploadResultString());

            if (m_Hash != null)
                sb.AppendLine(m_Hash.GetString());
            else
                sb.AppendLine("");

            return AccessTicket.Encrypt(sb.ToString(), 1);
        }
   public void BaseFromString(String s)
        {
            // Decrypts, drops the carriage returns AppendLine may add, and splits on newlines;
            // fewer than eight lines throws an index error, and a field holding "null" in any case
            // is read back as null.
            s = AccessTicket.Decrypt(s, 1);
            s = s.Replace("\r", "");

            string[] para = s.Split('\n');

            if (String.Compare(para[0], "null", true) == 0)
                this.m_Token = null;
            else
                this.m_Token = para[0];

            if (String.Compare(para[1], "null", true) == 0)
                this.m_Path = null;
            else
                this.m_Path = para[1];

            if (String.Compare(para[2], "null", true) == 0)
                this.m_Size = null;
            else
                this.m_Size = (para[2]);

            if (String.Compare(para[3], "null", true) == 0)
                this.m_OrigSize = null;
            else
                this.m_OrigSize = (para[3]);

            if (String.Compare(para[4], "null", true) == 0)
                this.m_LastModified = null;
            else
                this.m_LastModified = para[4];

            if (String.Compare(para[5], "null", true) == 0)
                m_SessionId = null;
            else
                m_SessionId = para[5];

            if (String.Compare(para[6], "null", true) == 0)
                m_HostId = null;
            else
                m_HostId = para[6];

            FromUploadResultString(para[7]);

            // The trailing newline adds an empty element, so a saved session splits into ten; a
            // blank hash line leaves m_Hash as it was, and a non-empty one rebuilds GITHash from
            // its saved string.
            if (para.Length >= 9)
            {
                if (!String.IsNullOrEmpty(para[8]))
                    this.m_Hash = new GITHash(para[8]);
            }
        }

        String GetUploadResultString()
        {
            StringBuilder sb = new StringBuilder();

            // Line order must match the indexes FromUploadResultString reads, from the ticket at 0
            // to the Git path at 12, with Meta packed into one encoded line at 11.
            sb.AppendLine(m_UploadUr.Ticket);
            sb.AppendLine(m_UploadUr.DAREPwd);
            sb.AppendLine(m_UploadUr.DomainId.ToString());
            sb.AppendLine(m_UploadUr.Url);
            sb.AppendLine(m_UploadUr.Method);
            sb.AppendLine(m_UploadUr.Reason);
            sb.AppendLine(m_UploadUr.NextStep);
            sb.AppendLine(m_UploadUr.UploadVerStr);
            sb.AppendLine(m_UploadUr.ReportSizeChange.ToString());

            sb.AppendLine(m_UploadUr.AttachedStorage.ToString());
            sb.AppendLine(m_UploadUr.NeedsReport.ToString());
            sb.AppendLine(GetStringNamedValues(m_UploadUr.Meta));
            sb.AppendLine(m_UploadUr.GITOrigPath);

            return AccessTicket.Encrypt(sb.ToString(), 1);
        }

        void FromUploadResultString(String s)
        {
            s = AccessTicket.Decrypt(s, 1);

            s = s.Replace("\r", "");
            string[] para = s.Split('\n');

            m_UploadUr = new UploadResult();
            // Success is not saved, so a restored result is always marked successful.
            m_UploadUr.Success = true;

            if (String.Compare(para[0], "null", true) == 0)
                m_UploadUr.Ticket = null;
            else
                m_UploadUr.Ticket = para[0];

            if (String.Compare(para[1], "null", true) == 0)
                m_UploadUr.DAREPwd = null;
            else
                m_UploadUr.DAREPwd = para[1];

            // DomainId keeps its default when the saved text is "null"; any other text must be a
            // valid GUID or the constructor throws.
            if (String.Compare(para[2], "null", true) != 0)
                m_UploadUr.DomainId = new Guid(para[2]);

            if (String.Compare(para[3], "null", true) == 0)
                m_UploadUr.Url = null;
            else
                m_UploadUr.Url = para[3];

            if (String.Compare(para[4], "null", true) == 0)
                m_UploadUr.Method = null;
            else
                m_UploadUr.Method = para[4];

            if (String.Compare(para[5], "null", true) == 0)
                m_UploadUr.Reason = null;
            else
                m_UploadUr.Reason = para[5];

            if (String.Compare(para[6], "null", true) == 0)
                m_UploadUr.NextStep = null;
            else
                m_UploadUr.NextStep = para[6];

            if (String.Compare(para[7], "null", true) == 0)
                m_UploadUr.UploadVerStr = null;
            else
                m_UploadUr.UploadVerStr = para[7];

            // Boolean.Parse accepts only "True" or "False", ignoring case and surrounding
            // whitespace, which matches what bool.ToString wrote; anything else throws.
            m_UploadUr.ReportSizeChange = Boolean.Parse(para[8]);
            m_UploadUr.AttachedStorage = Boolean.Parse(para[9]);
            m_UploadUr.NeedsReport = Boolean.Parse(para[10]);

            m_UploadUr.Meta = this.GetNamedValueFromString(para[11]);

            // The Git path line is optional, so a string with only twelve fields still loads with
            // GITOrigPath unset.
            if (para.Length >= 13)
                m_UploadUr.GITOrigPath = para[12];
        }

        String GetStringNamedValues(List<NamedValue> nvs)
        {
            // Name and value are encoded separately so each fits on one line, then the block is
            // encoded again to fit one line of the outer record; a null or empty list yields "*".
            StringBuilder sb = new StringBuilder("");
            if (nvs != null)
            {
                foreach (NamedValue nv in nvs)
                {
                    sb.AppendLine(EncodeString(nv.Name));
                    sb.AppendLine(EncodeString(nv.Value));
                }
            }

            return EncodeString(sb.ToString());
        }

        List<NamedValue> GetNamedValueFromString(string s)
        {
            List<NamedValue> list = new List<NamedValue>();

            string s2 = DecodeString(s);
            s2 = s2.Replace("\r", "");

            string[] list2 = s2.Split('\n');

            // An empty block decodes from "*" to "", which splits into one element and returns an
            // empty list.
            if (list2.Length < 2)
                return list;

            // Pairs are read two lines at a time and integer division drops the trailing empty
            // element: two pairs give five elements and 5 / 2 = 2.
            for (int i = 0; i < list2.Length / 2; i++)
            {
                NamedValue nv = new NamedValue();
                nv.Name = DecodeString(list2[i * 2]);
                nv.Value = DecodeString(list2[i * 2 + 1]);

                list.Add(nv);

            }
            return list;
        }

        public string EncodeString(string s)
        {
	        // Null or empty becomes "*" instead of being encrypted, so after DecodeString a null
	        // comes back as "".
	        if (String.IsNullOrEmpty(s))
		        return "*";

            return AccessTicket.Encrypt(s, 1);
        }

        public string DecodeString(string s)
        {
            // Null or empty input is returned as it is, without decryption.
            if (String.IsNullOrEmpty(s))
                return s;

            // This is to handle connection manager servlet
            if (s == "*")
                return "";

            return AccessTicket.Decrypt(s, 1);
        }


        /// <summary>
        /// Subclasses send the prepared chunk and finish the session, both reporting through
        /// FAILED_REASON.
        /// </summary>
        public abstract FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, String IPAddress);
        public abstract FAILED_REASON EndSession(string IPAddress);

        /// <summary>
        /// Subclass save and restore of the whole session as a string.
        /// </summary>
        public abstract String ToSessionString();
        public abstract void FromSessionString(String s);

    }
}
