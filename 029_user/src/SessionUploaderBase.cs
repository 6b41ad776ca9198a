/*
 * Keeps the state of one chunked upload session and carries it from creation to commit. Subclasses
 * move the bytes through UploadChunk and EndSession. UploadSessionBlock and the two
 * CreateUploadRequest methods refresh the idle timer, and the CreateUploadRequest methods build
 * HTTP requests from the upload plan the storage service returns. OnFileUploaded runs after the
 * data is sent: it reports a size change, completes the optional GIT hash, fires the change
 * notification and sets the last-modified time. BaseToString and BaseFromString turn the whole
 * session into one encrypted, line-based string and back, including the nested UploadResult and
 * its header list, so the field order in the writers and readers must match.
 */
namespace user
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Net.Security;
    using System.Collections.Generic;

    /// <summary>
    /// Derived classes supply the chunk transfer, the session end and their own string form. The
    /// shared fields below are filled either by the full constructor or, after the parameterless
    /// one, by BaseFromString.
    /// </summary>
    public abstract class SessionUploaderBase : SessionUploaderInterface
    {            
        /// <summary>
        /// Within this class it is reached only through UploadSessionBlock, which touches the
        /// session first.
        /// </summary>
        public abstract FAILED_REASON UploadChunk(Stream ChunkStream, Int64 Offset, Int64 Size, string config, Guid DomainId, string DstPwd);
        public abstract FAILED_REASON EndSession(string config, Guid DomainId);
        public abstract string ToSessionString();
        public abstract void FromSessionString(string s);

        /// <summary>
        /// The upload plan from the storage service. OnFileUploaded, CreateUploadRequestEx and
        /// GetUploadResultString dereference it, so it must be set before any of them is called.
        /// </summary>
        public UploadResult m_UploadUr;
        public string m_Token;
        public string m_Path;
        /// <summary>
        /// The sizes are kept as text and parsed only in OnFileUploaded; an empty or non-numeric
        /// value counts as 0 there.
        /// </summary>
        public string m_Size;
        public string m_OrigSize;
        public string m_LastModified;

        public string m_SessionId;
        public string m_HostId;

        /// <summary>
        /// Set at construction and by every Touch; IsStaled measures idle time from it.
        /// </summary>
        DateTime m_LastTouch = DateTime.Now;

        /// <summary>
        /// Created only when the plan has a GITOrigPath. While it is non-null, a failed change
        /// notification makes OnFileUploaded throw.
        /// </summary>
        public GITHash m_Hash = null;

        public SessionUploaderBase()
        {
        }

        /// <summary>
        /// The constructor reads ur.GITOrigPath, so ur must not be null. A new session id is
        /// generated on each call, and m_HostId is not set here.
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
        /// The session is stale once more than 10 minutes have passed since the last Touch: 600
        /// seconds idle is still live, 601 seconds is stale.
        /// </summary>
        public bool IsStaled()
        {
            if ( (DateTime.Now - m_LastTouch).TotalMinutes > 10)
                return true;

            return false;
        }

        public string GetSessionId()
        {
            return m_SessionId;
        }

        public void OnFileUploaded()
        {
            Touch();                       

            // The client calls the namespace server of the current load-balancer node with the
            // session's token and host id.
            VelteZo.WcfClientLibStorage myclient = new VelteZo.WcfClientLibStorage();


            myclient.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            myclient.x_glad_token = m_Token;
            myclient.x_glad_hostid = m_HostId;

            Int64 fSize = 0;
            Int64 origSize = 0;
            if (!String.IsNullOrEmpty(m_OrigSize))
                Int64.TryParse(m_OrigSize, out origSize);
            if (!String.IsNullOrEmpty(m_Size))
                Int64.TryParse(m_Size, out fSize);

            //only do it if we have size changed
            if (m_UploadUr.ReportSizeChange)
            {
                // A failed size report is swallowed, so the notification and last-modified steps
                // still run.
                try
                {
                    myclient.ReportChange(true, m_Path, origSize, fSize);
                }
                catch (Exception oe)
                {
                }
            }
            if (m_Hash != null)
            {

                // A zero-length final block completes the hash so that Hash can be read; the
                // one-byte array only supplies a buffer.
                byte[] empty = new byte[1];
                m_Hash.TransformFinalBlock(empty, 0, 0);               

                byte[] computedHash = m_Hash.Hash;
                // The hash bytes become uppercase hex without dashes, e.g. bytes 0x0A,0xFF give
                // "0AFF".
                string computedHex = BitConverter.ToString(computedHash).Replace("-", "");

                // A hash forces the notification below. The path and the hex hash travel together
                // in one header value, separated by ';'.
                m_UploadUr.NeedsReport = true;
                myclient.x_glad_git = m_UploadUr.GITOrigPath + ";" + computedHex;
            }

            // Starts as success, so skipping the notification is not treated as a failure.
            Result ur = new Result();
            ur.Success = true;

            try
            {
                if (m_UploadUr.NeedsReport)
                {
                    ur = myclient.FireChangeNotification("updatefile", m_Path, "" + fSize);
                }
            }
            catch (Exception oe)
            {
                // An exception is turned into a Result that carries the message as its Reason.
                ur = new Result();
                ur.Reason = "exception:" + oe.Message;
            }
            // Only a hashed upload treats a failed notification as fatal. Without a hash, the
            // failure is ignored and the last-modified step still runs.
            if (m_Hash != null && ur.Success == false)
            {
                throw new Exception("Failed commit:" + ur.Reason);
            }

            // The last-modified time is applied after the notification, and any failure here is
            // ignored.
            if (!String.IsNullOrEmpty(m_LastModified))
            {
                try
                {
                    myclient.SetLastModified(m_Path, m_LastModified);
                }
                catch (Exception oe)
                {

                }
            }
        }


        /// <summary>
        /// The public entry point for one chunk. It refreshes the idle timer before handing the
        /// chunk to the subclass.
        /// </summary>
        public FAILED_REASON UploadSessionBlock(Stream ChunkStream, Int64 Offset, Int64 Size, string config, Guid DomainId, string DstPwd)
        {
            Touch();
            return UploadChunk(ChunkStream, Offset, Size, config, DomainId, DstPwd);
        }

        public void Touch()
        {
            m_LastTouch = DateTime.Now; 
        }           

        /// <summary>
        /// Without a password, the stream is returned as it is. Otherwise it is wrapped in a
        /// DataAtRestStream that is given the chunk's Offset.
        /// </summary>
        public Stream GetDareStream(Stream s, Int64 Offset, string DarePwd)
        {
            if (String.IsNullOrEmpty(DarePwd))
                return s;

            DataAtRestStream dareStream = new DataAtRestStream(DarePwd, s);
            dareStream.SetOffset(Offset);            
            return dareStream;
        }


        /// <summary>
        /// Asks the storage service for a new part upload and builds an unsent HttpWebRequest from
        /// the reply's Url, Method and Meta. It returns null and writes a trace line if the reply
        /// is null, unsuccessful, or has a NextStep that is neither part step checked below.
        /// </summary>
        public HttpWebRequest CreateUploadRequest(string UploadCap, string UploadPara, string config, Guid DomainId)
        {
            Touch();

            // Unlike CreateUploadRequestEx, this client is built from the token, config and domain
            // rather than from the load-balancer node.
            VelteZo.WcfClientLibStorage myclient = new VelteZo.WcfClientLibStorage(m_Token, config, DomainId);
            
            myclient.x_glad_uploadcap = UploadCap;
            myclient.x_glad_uploadpara = UploadPara;

            UploadResult ur = myclient.Storage_CreateUploadSession(m_Path, "namespace");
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
            //this is the same directive we have for both s3 and azure
            if (string.IsNullOrEmpty(ur.NextStep) || (
                string.Compare(ur.NextStep, "s3multipart-part") != 0 && string.Compare(ur.NextStep, "azuremultipart-part") != 0 ))
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: not part request:" + ur.NextStep);
                return null;
            }

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ur.Url);
            webRequest.Method = ur.Method;

            if (ur.Meta != null)
            {
                foreach (NamedValue nv in ur.Meta)
                {
                    // A Meta value that is empty or "null" (in any case) clears that header:
                    // Content-Type is set to empty, and other headers are removed, ignoring any
                    // refusal. Content-Type and User-Agent are set through their properties
                    // because HttpWebRequest rejects them in the Headers collection.
                    if (string.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, "null", true) == 0)
                    {
                        if (string.Compare(nv.Name, "Content-Type", true) == 0)
                            webRequest.ContentType = "";
                        else
                        {
                            try
                            {
                                webRequest.Headers.Remove(nv.Name);
                            }
                            catch (Exception)
                            { }

                        }

                    }
                    else
                    {
                        if (string.Compare(nv.Name, "Content-Type", true) == 0)
                            webRequest.ContentType = nv.Value;
                        else if (string.Compare(nv.Name, "User-Agent", true) == 0)
                            webRequest.UserAgent = nv.Value;
                        else
                            webRequest.Headers[nv.Name] = nv.Value;
                    }
                }
            }

            // Touched again so that time spent in the remote call does not count toward staleness.
            Touch();

            return webRequest;

        }


        /// <summary>
        /// Follows the same flow as CreateUploadRequest, with these differences. The client targets
        /// the current node's namespace server, sets an origin and passes the plan's upload
        /// version. "buildrequest" is accepted in place of the first part step.
        /// </summary>
        public HttpWebRequest CreateUploadRequestEx(string UploadCap, string UploadPara)
        {
            Touch();

            VelteZo.WcfClientLibStorage myclient = new VelteZo.WcfClientLibStorage();
            myclient.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
            myclient.x_glad_token = m_Token;
            myclient.x_glad_origin = "uploaddownloadproxy";
            // Requires m_UploadUr to be set, or this line throws.
            myclient.x_glad_uploadversion = m_UploadUr.UploadVerStr;


            myclient.x_glad_uploadcap = UploadCap;
            myclient.x_glad_uploadpara = UploadPara;

            UploadResult ur = myclient.Storage_CreateUploadSession(m_Path, "namespace");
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
            if (string.IsNullOrEmpty(ur.NextStep) || (
                string.Compare(ur.NextStep, "buildrequest") != 0 && string.Compare(ur.NextStep, "azuremultipart-part") != 0))
            {
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]CreateUploadRequest: not part request:" + ur.NextStep);
                return null;
            }

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(ur.Url);
            webRequest.Method = ur.Method;

            if (ur.Meta != null)
            {
                foreach (NamedValue nv in ur.Meta)
                {
                    if (string.IsNullOrEmpty(nv.Value) || string.Compare(nv.Value, "null", true) == 0)
                    {
                        if (string.Compare(nv.Name, "Content-Type", true) == 0)
                            webRequest.ContentType = "";
                        else
                        {
                            try
                            {
                                webRequest.Headers.Remove(nv.Name);
                            }
                            catch (Exception)
                            { }

                        }

                    }
                    else
                    {
                        if (string.Compare(nv.Name, "Content-Type", true) == 0)
                            webRequest.ContentType = nv.Value;
                        else if (string.Compare(nv.Name, "User-Agent", true) == 0)
                            webRequest.UserAgent = nv.Value;
                        else
                            webRequest.Headers[nv.Name] = nv.Value;
                    }
                }
            }

            Touch();

            return webRequest;

        }


        /// <summary>
        /// Writes one line per field in a fixed order: token, path, size, original size, last
        /// modified, session id, host id, the encrypted UploadResult, then the hash state or an
        /// empty line. The whole text is then encrypted again. A null field is written as an empty
        /// line and is read back as an empty string, not null.
        /// </summary>
        public string BaseToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(m_Token);
            sb.AppendLine(m_Path);             
            sb.AppendLine(m_Size);
            sb.AppendLine(m_OrigSize);
            sb.AppendLine(m_LastModified);
            sb.AppendLine(m_SessionId);
            sb.AppendLine(m_HostId);
            sb.AppendLine(GetUploadResultString());
            if (m_Hash != null)
                sb.AppendLine(m_Hash.GetString());
            else
                sb.AppendLine("");

            return AccessTicket.Encrypt(sb.ToString(), 1);
        }

        public void BaseFromString(string s)
        {
            // Dropping '\r' before splitting on '\n' makes both line-ending styles read the same.
            // The text "null" in any case maps back to a null field. Input with fewer than eight
            // entries throws.
            string[] lines = AccessTicket.Decrypt(s, 1).Replace("\r", "").Split('\n');
            if (string.Compare(lines[0], "null", true) == 0)
                m_Token = null;
            else
                m_Token = lines[0];
            if (string.Compare(lines[1], "null", true) == 0)
                m_Path = null;
            else
                m_Path = lines[1];            
            if (string.Compare(lines[2], "null", true) == 0)
                m_Size = null;
            else
                m_Size = lines[2];
            if (string.Compare(lines[3], "null", true) == 0)
                m_OrigSize = null;
            else
                m_OrigSize = lines[3];
            if (string.Compare(lines[4], "null", true) == 0)
                m_LastModified = null;
            else
                m_LastModified = lines[4];
            if (string.Compare(lines[5], "null", true) == 0)
                m_SessionId = null;
            else
                m_SessionId = lines[5];
            if (string.Compare(lines[6], "null", true) == 0)
                m_HostId = null;
            else
                m_HostId = lines[6];
            // The eighth entry is the separately encrypted UploadResult block, which is passed on
            // whole.
            FromUploadResultString(lines[7]);
            // The hash entry is optional. When it is missing or empty, m_Hash keeps whatever value
            // it had before.
            if (lines.Length >= 9 && !string.IsNullOrEmpty(lines[8]))
                m_Hash = new GITHash( lines[8]);
        }

        /// <summary>
        /// Mirrors BaseToString one level down. The result is encrypted on its own and stored as a
        /// single entry of the outer text. Success is not written.
        /// </summary>
        private string GetUploadResultString()
        {
            StringBuilder sb = new StringBuilder();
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

        private void FromUploadResultString(string s)
        {
            string[] lines = AccessTicket.Decrypt(s, 1).Replace("\r", "").Split('\n');
            // Replaces any existing plan. Success is always restored as true because it is not
            // stored.
            m_UploadUr = new UploadResult();
            m_UploadUr.Success = true;
            if (string.Compare(lines[0], "null", true) == 0)
                m_UploadUr.Ticket = null;
            else
                m_UploadUr.Ticket = lines[0];
            if (string.Compare(lines[1], "null", true) == 0)
                m_UploadUr.DAREPwd = null;
            else
                m_UploadUr.DAREPwd = lines[1];
            // DomainId keeps its default when the entry reads "null"; text that is not a GUID
            // throws.
            if (string.Compare(lines[2], "null", true) != 0)
                m_UploadUr.DomainId = new Guid(lines[2]);
            if (string.Compare(lines[3], "null", true) == 0)
                m_UploadUr.Url = null;
            else
                m_UploadUr.Url = lines[3];
            if (string.Compare(lines[4], "null", true) == 0)
                m_UploadUr.Method = null;
            else
                m_UploadUr.Method = lines[4];
            if (string.Compare(lines[5], "null", true) == 0)
                m_UploadUr.Reason = null;
            else
                m_UploadUr.Reason = lines[5];
            if (string.Compare(lines[6], "null", true) == 0)
                m_UploadUr.NextStep = null;
            else
                m_UploadUr.NextStep = lines[6];
            if (string.Compare(lines[7], "null", true) == 0)
                m_UploadUr.UploadVerStr = null;
            else
                m_UploadUr.UploadVerStr = lines[7];
            // The three flags must parse as booleans, or FormatException is thrown.
            m_UploadUr.ReportSizeChange = bool.Parse(lines[8]);
            m_UploadUr.AttachedStorage = bool.Parse(lines[9]);
            m_UploadUr.NeedsReport = bool.Parse(lines[10]);
            m_UploadUr.Meta = GetNamedValueFromString(lines[11]);
            // GITOrigPath is optional, so text with only twelve entries still loads.
            if (lines.Length >= 13)
                m_UploadUr.GITOrigPath = lines[12];
        }

        /// <summary>
        /// Each name and value is encoded on its own line, and the block is encoded again so that
        /// it forms one entry. A null or empty list yields "*".
        /// </summary>
        private string GetStringNamedValues(List<NamedValue> nvs)
        {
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

        /// <summary>
        /// Reverses GetStringNamedValues by decoding the block and reading pairs of lines. The
        /// trailing newline leaves one extra piece, which lines.Length / 2 drops: 2 pairs give 5
        /// pieces and 2 entries. "*" decodes to one empty piece and an empty list.
        /// </summary>
        private List<NamedValue> GetNamedValueFromString(string s)
        {
            List<NamedValue> nvs = new List<NamedValue>();
            string[] lines = DecodeString( s ).Replace("\r", "").Split('\n');
            if (lines.Length >= 2)
            {
                for (int i = 0; i < lines.Length / 2; i++)
                {
                    NamedValue nv = new NamedValue();
                    nv.Name = DecodeString(lines[i * 2]);
                    nv.Value = DecodeString( lines[i * 2 + 1]);
                    nvs.Add(nv);
                }

            }
            return nvs;
        }

        /// <summary>
        /// Null and empty both become "*", so an encoded entry is never an empty line. DecodeString
        /// maps "*" back to "", so a null comes back as an empty string.
        /// </summary>
        public string EncodeString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "*";
            return AccessTicket.Encrypt(s,1);
        }

        /// <summary>
        /// Null or empty input is returned unchanged, and "*" is the empty marker written by
        /// EncodeString.
        /// </summary>
        public string DecodeString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            if (s == "*")
                return "";
            return AccessTicket.Decrypt(s,1);
        }


    }
}
