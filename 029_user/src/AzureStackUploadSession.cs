/*
 * Uploads a file to Azure-style storage as a sequence of numbered blocks and then commits them in
 * one request carrying an XML block list. Each successful UploadChunk adds that block's id to the
 * list, and EndSession closes the list and posts it, so chunks must be sent before EndSession is
 * called once. The part counter and the partial block list are the session's own state, and
 * ToSessionString and FromSessionString save and restore them with the base state so an
 * interrupted upload can continue in a new instance.
 */
#define TRACE
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Data;
using System.Diagnostics;

namespace user
{
    // Container for MultiPart Session 
    public class AzureStackUploadSession : SessionUploaderBase
    {
        /// <summary>
        /// Block list being built for the commit request; only blocks whose upload succeeded are
        /// added to it.
        /// </summary>
        StringBuilder mCompletPartsReq = new StringBuilder();
        /// <summary>
        /// Number of the next block, starting at 1 and advanced only after a block is accepted.
        /// </summary>
        int mPartNo = 1;
        /// <summary>
        /// Leaves the block list without its XML header, since FromSessionString replaces the
        /// builder with the saved list.
        /// </summary>
        public AzureStackUploadSession()
        {

        }
        public AzureStackUploadSession(UploadResult ur,
            string Token, string Path, string Size, string OrigSize, string LastModified)
            : base(ur, Token, Path, Size, OrigSize, LastModified)
        {
            mCompletPartsReq.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>");
        }
        public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size,
            string config, Guid DomainId, string DstPwd)
        {
            // Pads the part number to six digits before Base64, so part 7 becomes "000007" and
            // every id up to 999999 has the same length; a retried failed chunk reuses the same id
            // because the counter has not moved.
            string partId = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0:d6}", mPartNo)));

            try
            {
                HttpWebRequest request = CreateUploadRequest("azurepart;versionparts",
                    partId + ";" + Size, config, DomainId);
                if (request == null) return FAILED_REASON.FAILED_BAD_HTTPWEBREQUEST;
                request.ContentLength = Size;

                using (Stream s = request.GetRequestStream())
                {
                    // The chunk is written through the stream returned by GetDareStream rather
                    // than straight into the request body, and CopyStream also feeds the bytes
                    // into m_Hash.
                    Stream ws = GetDareStream(s, Offset, DstPwd);
                    StorageUploadHelper.CopyStream(ChunkStream, ws, Size, null, null, m_Hash);
                    Touch();
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // Both 200 and 201 count as success; only then is the block recorded and the
                    // counter advanced.
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        string requestid = response.Headers.Get("Etag");
                        mCompletPartsReq.AppendLine("<Latest>");
                        mCompletPartsReq.Append(partId);
                        mCompletPartsReq.AppendLine("</Latest>");
                        mPartNo++;
                        return FAILED_REASON.SUCCESS;
                    }
                    else
                    {
                        return FAILED_REASON.FAILED_HTTPRESPNSE_NOT_OK;
                    }
                }

            }
            catch (WebException webex)
            {
                string msg = "";
                try
                {
                    // If the exception carries no response, the resulting error is swallowed by
                    // the empty catch and only the exception message is logged.
                    Stream reqStream = webex.Response.GetResponseStream();
                    if (reqStream != null)
                    {
                        StreamReader sr = new StreamReader(reqStream);
                        msg = sr.ReadToEnd();
                        // Prefixes each line of the server's error body so multi-line replies stay
                        // tagged in the trace.
                        msg = msg.Replace("\n", "\n[Putup]  ");
                    }
                }
                catch (Exception)
                {
                }
                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + webex.Message + "," + msg);
                return FAILED_REASON.FAILED_WEBEXCEPTION;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[PutUp]exception:" + e.Message + "," + e.StackTrace);
                return FAILED_REASON.FAILED_WEBEXCEPTION;
            }
        }
        public override FAILED_REASON EndSession(string config, Guid DomainId)
        {
            try
            {
                // Closes the XML list, so the builder is no longer valid for further chunks after
                // this call.
                mCompletPartsReq.AppendLine("</BlockList>");
                HttpWebRequest request = CreateUploadRequest("azure-partcomplete;versionparts", null, config, DomainId);
                if (request == null) return FAILED_REASON.FAILED_BAD_WEBREQUEST;
                // The body is the block list as UTF-8 XML, matching the declaration written in the
                // constructor.
                request.ContentType = "application/xml; charset=utf-8";

                using (Stream s = request.GetRequestStream())
                {
                    Byte[] xmlbyte = Encoding.UTF8.GetBytes(mCompletPartsReq.ToString());
                    s.Write(xmlbyte, 0, xmlbyte.Length);
                    s.Flush();
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                    {
                        return FAILED_REASON.SUCCESS;
                    }
                    else
                    {
                        return FAILED_REASON.FAILED_HTTPRESPNSE_NOT_OK;
                    }
                }

            }
            catch (WebException webex)
            {
                string msg = "";
                try
                {
                    Stream reqStream = webex.Response.GetResponseStream();
                    if (reqStream != null)
                    {
                        StreamReader sr = new StreamReader(reqStream);
                        msg = sr.ReadToEnd();
                        msg = msg.Replace("\n", "\n[Putup]  ");
                    }
                }
                catch (Exception)
                {
                }
                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + webex.Message + "," + msg);
                return FAILED_REASON.FAILED_WEBEXCEPTION;
            }
            catch (Exception)
            {
                return FAILED_REASON.FAILED_WEBEXCEPTION;
            }
        }
        public override string ToSessionString()
        {
            StringBuilder sb = new StringBuilder();
            // Saved layout is three lines: next part number, encoded block list, then the base
            // session state.
            sb.AppendLine(mPartNo + "");
            // The list holds line breaks from AppendLine, so it is encoded here because
            // FromSessionString reads it back from a single line.
            sb.AppendLine(EncodeString(mCompletPartsReq.ToString()));
            sb.AppendLine(BaseToString());
            // The "[AZ]" tag is added outside the encrypted text.
            return "[AZ]" + AccessTicket.Encrypt(sb.ToString(), 1);
        }
        public override void FromSessionString(string s)
        {
            // Carriage returns are removed so text saved with CRLF line ends splits into the same
            // lines.
            string[] lines = AccessTicket.Decrypt(s, 1).Replace("\r", "").Split('\n');

            mPartNo = int.Parse(lines[0]);
            mCompletPartsReq = new StringBuilder(DecodeString(lines[1]));
            BaseFromString(lines[2]);
        }
        public static AzureStackUploadSession GetSessionFromString(string s)
        {
            AzureStackUploadSession session = new AzureStackUploadSession();
            session.FromSessionString(s);
            return session;
        }
    }
}
