/*
 * Uploads a file to S3-style storage using multipart upload. The constructor obtains an upload ID
 * and throws if it gets none. Each UploadChunk sends one numbered part and, once the part's ETag
 * comes back, appends a Part entry to the CompleteMultipartUpload XML body held in
 * mCompletPartsReq. EndSession closes that body and commits it, either directly through
 * S3V4StorageWorker or by posting it through the normal upload request. The part number, upload ID
 * and the XML built so far travel between calls in an encrypted "[S3]" session string.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Net;
using VelteZo;

namespace user
{
public class S3UploadSession : SessionUploaderBase
{
    /// <summary>
    /// Multipart upload ID from GetUploadId; every part and the final commit refer to it.
    /// </summary>
    string mUploadId = null;
    /// <summary>
    /// CompleteMultipartUpload body, grown by one Part entry per accepted chunk and closed only in
    /// EndSession.
    /// </summary>
    StringBuilder mCompletPartsReq =  new StringBuilder();
    /// <summary>
    /// Next part number, starting at 1, advanced only after a part's ETag is recorded.
    /// </summary>
    int mPartNo = 1;

    public S3UploadSession()
    {

    }

    public S3UploadSession(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        : base(ur,Token,Path,Size,OrigSize,LastModified)
    {
        // GetUploadId either takes the ID from the upload metadata or requests it from ur.Url; on
        // any failure it leaves mUploadId null, which makes this constructor throw.
        GetUploadId();
        if (string.IsNullOrEmpty(mUploadId))
        {
            throw new Exception(FAILED_REASON.S3_MISSING_UPLOADID.ToString());
        }
        // The opening tag is written once here; EndSession adds the closing tag.
        mCompletPartsReq.AppendLine("<CompleteMultipartUpload>");
    }

    public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string config, Guid DomainId, string DstPwd)
    {
        if (string.IsNullOrEmpty(mUploadId))
            return FAILED_REASON.S3_MISSING_UPLOADID;
        try
        {
            // The second argument packs part number, size and upload ID: part 3 of 5242880 bytes
            // gives "3;5242880;" followed by the ID.
            HttpWebRequest req = CreateUploadRequest("s3multipart;versionparts", mPartNo + ";" + Size + ";" + mUploadId,config,DomainId);
            if (req == null)
            {
                return FAILED_REASON.CREATE_UPLOAD_REQUEST_FAILED;
            }
            req.ContentLength = Size;

            using (Stream netStream = req.GetRequestStream())
            {
                Stream s = GetDareStream( netStream, Offset, DstPwd );
                StorageUploadHelper.CopyStream(ChunkStream, s, Size,null,null, m_Hash);
                Touch();
            }
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK ||
                    response.StatusCode == HttpStatusCode.Created)
                {
                    // The complete request needs one ETag per part, so a successful status without
                    // one is still reported as MISSING_ETAG, and the part number is not advanced.
                    string etag = response.Headers["Etag"];
                    if (string.IsNullOrEmpty(etag))
                    {
                        return FAILED_REASON.MISSING_ETAG;
                    }

                    // For part 2 with ETag "e1" this appends <Part>, <PartNumber>2</PartNumber>,
                    // <ETag>e1</ETag> and </Part> on separate lines.
                    mCompletPartsReq.AppendLine("<Part>");
                    mCompletPartsReq.Append("<PartNumber>");
                    mCompletPartsReq.Append(mPartNo);
                    mCompletPartsReq.AppendLine("</PartNumber>");
                    mCompletPartsReq.Append("<ETag>");
                    mCompletPartsReq.Append(etag == null ? "" : etag);
                    mCompletPartsReq.AppendLine("</ETag>");
                    mCompletPartsReq.AppendLine("</Part>");
                    mPartNo++;

                    return FAILED_REASON.SUCCESS;
                }
                return FAILED_REASON.CHUNK_UPLOAD_FAILED;
            }
        }
        catch (WebException e)
        {
            try
            {
                // If the failure carried no response, e.Response is null; the resulting exception
                // is swallowed and NET_EXCEPTION is still returned.
                using (Stream responseStream = e.Response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(responseStream))
                    {
                        string responseString = reader.ReadToEnd();
                        System.Diagnostics.Trace.WriteLine("[PutUp]Ex:" + e.Message + "\n" + e.StackTrace + "\n" + responseString);
                    }
                    responseStream.Close();
                }
            }
            catch (Exception)
            {
            }
            return FAILED_REASON.NET_EXCEPTION;
        }
        catch (Exception)
        {
            return FAILED_REASON.NET_EXCEPTION;
        }

    }

    /// <summary>
    /// Commits the parts directly against the store when the upload URL and headers allow it. It
    /// returns LOCAL_COMMIT_NOT_POSSIBLE whenever it cannot, which tells EndSession to post the XML
    /// over HTTP instead.
    /// </summary>
    private FAILED_REASON TryLocalCommit(HttpWebRequest req)
    {
        // The URL is lowered first, so the path match ignores case.
        if ( !req.RequestUri.AbsoluteUri.ToLower().Contains("/storage/s3.up") )
            return FAILED_REASON.LOCAL_COMMIT_NOT_POSSIBLE;

        string target = req.Headers["x-glad-target"];
        string targetstore = req.Headers["x-glad-targetstore"];
        string uploadid = req.Headers["x-glad-uploadid"];

        // All three headers are required; without any one of them there is no target, store or ID
        // to commit against.
        if ( string.IsNullOrEmpty( target) || string.IsNullOrEmpty(targetstore) ||
             string.IsNullOrEmpty(uploadid))
            return FAILED_REASON.LOCAL_COMMIT_NOT_POSSIBLE;

        // The store header is decrypted with the same key index as the session strings and then
        // decompressed, yielding the store configuration the worker needs.
        string storecfg = AccessTicket.Decrypt(targetstore, 1);
        storecfg = StringCompressor.DecompressStorageDesc(storecfg);

        
        WcfClientLibStorage wc = new WcfClientLibStorage();
        wc.x_glad_storeconfig = storecfg;
        S3V4StorageWorker wk = new S3V4StorageWorker(wc);

        Result ret = wk.CommitMultiPartUpload(target, uploadid, mCompletPartsReq.ToString() );
        // Both a null result and an unsuccessful one map to the same failure.
        if (ret == null)
            return FAILED_REASON.S3_COMMIT_OVERHERNET_FAILED;

        if (!ret.Success)
            return FAILED_REASON.S3_COMMIT_OVERHERNET_FAILED;

        return FAILED_REASON.SUCCESS;
    }

    public override FAILED_REASON EndSession(string config, System.Guid DomainId)
    {
        if (string.IsNullOrEmpty(mUploadId))
            return FAILED_REASON.S3_MISSING_UPLOADID;

        // Send back S3CompleteMultipartUpload
        if (!mCompletPartsReq.ToString().Contains("</CompleteMultipartUpload>"))
            mCompletPartsReq.AppendLine("</CompleteMultipartUpload>");
        // The closing tag is appended only if it is missing, so calling EndSession again after a
        // failure does not add a second one.
        try
        {
            HttpWebRequest req = CreateUploadRequest("s3partcomplete;versionparts", mUploadId,config,DomainId);
            if (req == null)
            {
                return FAILED_REASON.END_UPLOADSESSION_FAILED;
            }

            // Any result other than LOCAL_COMMIT_NOT_POSSIBLE, success or failure, ends the
            // session here; only that value falls through to the HTTP post.
            FAILED_REASON ret = TryLocalCommit(req);
            if (ret != FAILED_REASON.LOCAL_COMMIT_NOT_POSSIBLE)
                return ret;


            // ContentLength must be the UTF-8 byte count, which differs from the character count
            // once non-ASCII ETags or IDs appear.
            byte[] reqData = Encoding.UTF8.GetBytes(mCompletPartsReq.ToString());
            req.ContentLength = reqData.Length;

            using (Stream netStream = req.GetRequestStream())
            {
                netStream.Write(reqData, 0, reqData.Length);
                netStream.Flush();
            }
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK ||
                    response.StatusCode == HttpStatusCode.Created)
                    return FAILED_REASON.SUCCESS;
                return FAILED_REASON.CHUNK_UPLOAD_FAILED;
            }
        }
        catch (WebException e)
        {
            string responseString = "";
            try
            {
                Stream responseStream = e.Response.GetResponseStream();
                if (responseStream != null)
                {
                    StreamReader reader = new StreamReader(responseStream);
                    responseString = reader.ReadToEnd();
                    responseString = responseString.Replace("\n", "\n[Putup]  ");
                }
            }
            catch (Exception)
            {
            }
            // The log includes the config, so a failed commit can be traced to the storage
            // settings used.
            System.Diagnostics.Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + e.Message +
                "\nResponse:\n" + responseString +
                "\nConfig:\n" + config);
            return FAILED_REASON.NET_EXCEPTION;
        }
        catch (Exception)
        {
            return FAILED_REASON.NET_EXCEPTION;
        }
    }

    public override string ToSessionString()
    {
        StringBuilder sb = new StringBuilder();

        // Writes two lines, the part number and then the upload ID, matching ss[0] and ss[1] in
        // FromSessionString.
        sb.AppendLine(mPartNo + "\n" + mUploadId);
        // FromSessionString reads the whole XML back from one line (ss[2]), so this encoding must
        // leave it without line breaks.
        sb.AppendLine(EncodeString(mCompletPartsReq.ToString()));
        sb.AppendLine(BaseToString());
        string saveString = AccessTicket.Encrypt(sb.ToString(),1);
        return "[S3]" + saveString;
    }

    public override void FromSessionString(string s)
    {
        string decoded = AccessTicket.Decrypt(s,1);
        decoded = decoded.Replace("\r", "");

        string[] ss = decoded.Split(new char[] { '\n' });
        mPartNo = int.Parse(ss[0]);
        mUploadId = ss[1];
        mCompletPartsReq = new StringBuilder( DecodeString(ss[2]) );
        BaseFromString(ss[3]);
    }

    public static S3UploadSession GetSessionFromString(string s)
    {
        S3UploadSession st = new S3UploadSession();
        st.FromSessionString(s);
        return st;
    }


    /// <summary>
    /// Builds a request from the upload result's URL, method and metadata headers, and reads the
    /// upload ID from the XML reply.
    /// </summary>
    private void GetUploadId()
    {
        //Must get UploadId through a different URL
        UploadResult ur = m_UploadUr;
        HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create( ur.Url);
        req.Method = ur.Method;

        WebResponse resp;
        if (ur.Meta != null)
        {
            foreach (NamedValue kv in ur.Meta)
            {
                // An empty value or the text "null" means the header is removed. Content-Type is
                // cleared through its property, and any other removal that throws is ignored.
                if (string.IsNullOrEmpty(kv.Value) || string.Compare(kv.Value, "null", true) == 0)
                {
                    if (string.Compare(kv.Name, "Content-Type", true) == 0)
                        req.ContentType = "";
                    else
                    {
                        try
                        {
                            req.Headers.Remove(kv.Name);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                else
                {
                    // An upload ID supplied in the metadata is taken as is and the method returns
                    // at once, so later metadata entries are skipped and no request is sent.
                    if (string.Compare(kv.Name, "x-glad-uploadid", true) == 0)
                    {
                        mUploadId = kv.Value;
                        Touch();
                        return;
                    }
                    else if (string.Compare(kv.Name, "Content-Type", true) == 0)
                        req.ContentType = kv.Value;
                    else if (string.Compare(kv.Name, "Content-Length", true) == 0)
                        req.ContentLength = long.Parse(kv.Value);
                    else if (string.Compare(kv.Name, "User-Agent", true) == 0)
                        req.UserAgent = kv.Value;
                    else
                        req.Headers[kv.Name] = kv.Value;
                }
            }
        }
        resp = null;
        try
        {
            // Only WebException is caught below; any other exception propagates to the
            // constructor's caller.
            using (resp = req.GetResponse ())
            {

                if (resp == null)
                {
                    System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: null response");
                    return;
                }

                Stream resStr = resp.GetResponseStream();
                if (resStr == null)
                {
                    System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: null response stream");
                    return;
                }

                StreamReader sr = new StreamReader(resStr);
                string s = sr.ReadToEnd();
                int iStart = s.IndexOf("<UploadId>");

                if (iStart == -1)
                {
                    System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: missing begin tag:" + s);
                    return;
                }

                // The value 10 is the length of "<UploadId>"; for
                // "<R><UploadId>abc</UploadId></R>" the text left after that tag is
                // "abc</UploadId></R>", and cutting at the closing tag gives "abc".
                s = s.Substring(iStart + 10);
                iStart = s.IndexOf("</UploadId>");
                if (iStart == -1)
                {
                    System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId: missing begin tag:" + s);
                    return;
                }

                mUploadId = s.Substring(0, iStart);
                System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId:" + mUploadId);
                Touch();
            }
        }
        catch (WebException e)
        {
            // mUploadId stays null here, so the constructor throws S3_MISSING_UPLOADID.
            System.Diagnostics.Trace.WriteLine("[S3UploadSession]GetUploadId, excep:" + e.Message + "\n" + e.InnerException + "\n" +
                req.RequestUri + "\n" + req.Headers);
        }
    }
}
}
