/*
 * Uploads a file to block storage in numbered chunks and then commits those chunks with an XML
 * block list. Each successful UploadChunk sends one part through a request built by
 * CreateUploadRequest. It then appends that part's base64 ID inside a Latest element to
 * mCompletPartsReq and advances mPartNo. EndSession closes the BlockList XML and posts it as the
 * commit. Those two fields are the only state kept beyond the base class, so ToSessionString saves
 * them and FromSessionString restores them, letting a later request carry on. The expected order
 * is one UploadChunk per part, in sequence, then EndSession.
 */
using System;
using System.Web;
using user;
using System.IO;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using System.Diagnostics;

namespace VelteZo
{
    public class AzureStackUploadSession : SessionUploaderBase
    {
        /// <summary>
        /// Used by GetSessionFromString; it leaves mCompletPartsReq empty, so the XML header has to
        /// come back from the saved session string.
        /// </summary>
        public AzureStackUploadSession()
        {
        }

        public AzureStackUploadSession(UploadResult ur, string Token, string Path,
           string Size, string OrigSize, string LastModified)
            : base(ur, Token, Path, Size, OrigSize, LastModified)
        {
            // The block list is opened once here; each accepted chunk adds an entry and EndSession
            // supplies the closing tag.
            mCompletPartsReq.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>");
        }

        /// <summary>
        /// Starts at 1 and advances only after the server accepts a chunk, so a chunk that fails
        /// and is retried reuses the same block ID.
        /// </summary>
        int mPartNo = 1;
        StringBuilder mCompletPartsReq = new StringBuilder();

        /// <summary>
        /// The block ID is the part number padded to six digits, UTF-8 encoded, then base64. For
        /// example, part 7 becomes "000007" before encoding, so every ID has the same length up to
        /// part 999999. Only status 200 or 201 counts as SUCCESS; other statuses and exceptions map
        /// to failure codes and leave the counter and list untouched.
        /// </summary>
        public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string IPAddress)
        {
            // Convert blocks to base64 string

            string partNo = Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(mPartNo.ToString("d6")));
            
            try
            {
                // The part ID and chunk size are joined with a semicolon; a null request ends the
                // call before any data is sent.
                HttpWebRequest req = CreateUploadRequest("azurepart;versionparts", partNo + ";" + Size, IPAddress);
                if (req == null)
                    return FAILED_REASON.CreateRequestFailed;

                req.ContentLength = Size;
                using (Stream s = req.GetRequestStream())
                {
                    // Exactly Size bytes go from the caller's stream into the request body,
                    // matching ContentLength; Touch marks the session active once the body is
                    // written.
                    StorageUploadHelper.CopyStream(ChunkStream, s, Size, null, null, null);
                    Touch();
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Created)
                    {
                        string putResult = resp.Headers["Etag"];

                        // Entries are added only for parts the server accepted, so the committed
                        // list names exactly the confirmed blocks in upload order.
                        mCompletPartsReq.AppendLine("<Latest>");
                        mCompletPartsReq.Append(partNo);
                        mCompletPartsReq.AppendLine("</Latest>");

                        mPartNo++;
                        return FAILED_REASON.SUCCESS;
                    }

                    return FAILED_REASON.FileTransferedNoReponseOK;
                }
            }
            catch (WebException webEx)
            {
                string respString = "";
                try
                {
                    // When the exception carries no Response, the resulting exception is swallowed
                    // by the inner catch and respString stays empty.
                    Stream respStream = webEx.Response.GetResponseStream();
                    if (respStream != null)
                    {
                        StreamReader sr = new StreamReader(respStream);
                        respString = sr.ReadToEnd();
                        // Prefixes each continuation line of the server's error body so a
                        // multi-line reply stays grouped in the trace.
                        respString = respString.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception ex)
                { }

                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + webEx.Message + "," + respString);

                return FAILED_REASON.FileTransferFailed; 
            }
            catch (Exception e)
            {
                Trace.WriteLine("[PutUp]exception:" + e.Message + "," + e.StackTrace );
                return FAILED_REASON.FileTransferFailed; 
            }

        }

        public override FAILED_REASON EndSession(string IPAddress)
        {
            try
            {
                // The closing tag goes onto a copy of the text, so the stored list stays open and
                // EndSession can be called again after a failed commit.
                string commitBody = mCompletPartsReq.ToString() + "</BlockList>" + Environment.NewLine;

                HttpWebRequest req = CreateUploadRequest("azure-partcomplete;versionparts", null, IPAddress);
                if (req == null)
                    return FAILED_REASON.CreateCommitRequestFailed;

                req.ContentType = "application/xml; charset=utf-8";

                using (Stream s = req.GetRequestStream())
                {
                    // Encoded as UTF-8 to match the charset declared in ContentType.
                    byte[] data = UTF8Encoding.UTF8.GetBytes(commitBody);
                    s.Write(data, 0, data.Length);
                    s.Flush();
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    if (resp.StatusCode == HttpStatusCode.OK || resp.StatusCode == HttpStatusCode.Created)
                    {
                        return FAILED_REASON.SUCCESS;
                    }

                    return FAILED_REASON.FileTransferedNoReponseOK;
                }

            }
            catch (WebException webEx)
            {
                string respString = "";
                try
                {
                    Stream respStream = webEx.Response.GetResponseStream();
                    if (respStream != null)
                    {
                        StreamReader sr = new StreamReader(respStream);
                        respString = sr.ReadToEnd();
                        respString = respString.Replace("\n", "\n[Putup]  ");
                    }

                }
                catch (Exception ex)
                { }

                Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + webEx.Message + "," + respString);
                return FAILED_REASON.FileTransferFailed;
            }
            catch (Exception e)
            {
                return FAILED_REASON.FileTransferFailed;
            }
        }

        public override string ToSessionString()
        {
            StringBuilder sb = new StringBuilder();
            // Three lines in fixed order: part counter, encoded block list, base-class state.
            // FromSessionString reads them by position, so the encoded list must fit on one line.
            sb.AppendLine(mPartNo + "");
            sb.AppendLine(EncodeString(mCompletPartsReq.ToString()));

            sb.AppendLine(BaseToString());

            return "[AZ]" + AccessTicket.Encrypt(sb.ToString(), 1);
        }
        public override void FromSessionString(string s)
        {
            string decrypted = AccessTicket.Decrypt(s, 1);
            string[] items = decrypted.Replace("\r", "").Split('\n');

            // Int32.Parse throws on a malformed counter, and that exception reaches the caller.
            mPartNo = Int32.Parse(items[0]);
            mCompletPartsReq = new StringBuilder(DecodeString(items[1]));

            BaseFromString(items[2]);
        }

        /// <summary>
        /// Rebuilds a session from text produced by ToSessionString, through the parameterless
        /// constructor.
        /// </summary>
        public static AzureStackUploadSession GetSessionFromString(string s)
        {
            AzureStackUploadSession session = new AzureStackUploadSession();
            session.FromSessionString(s);

            return session;
        }

    }
}
