/*
 * Uploads a large file to OpenStack Swift storage as numbered part objects under a per-session
 * temporary folder, then writes a zero-length object at the real path whose X-Object-Manifest
 * header names that folder. The constructor fixes the folder. UploadChunk is called once per
 * chunk, in order; it sends each chunk to the next part name and remembers that request's URI.
 * EndSession derives the manifest prefix from the last remembered URI. Between calls the state
 * travels in an encrypted "[OS]" string from ToSessionString, which FromSessionString restores, so
 * the part counter carries over from one request to the next.
 */
using System;
using System.Text;

using System.IO;
using System.Net;

namespace user
{
public class OpenStackUploadSession:SessionUploaderBase
{
    /// <summary>
    /// The final object path, kept because UploadChunk overwrites m_Path with each part's name and
    /// EndSession must restore it.
    /// </summary>
    string mSavedPath;
    /// <summary>
    /// Folder prefix that every part name is appended to; it ends with '/'.
    /// </summary>
    string mTempRoot;

    /// <summary>
    /// Hash of the target path; it is an int value widened to long, which FromSessionString relies
    /// on when it parses it back with int.Parse.
    /// </summary>
    long mTopId = 0;
    long mSubId = 0;
    /// <summary>
    /// Request URI of the latest part request, or null until the first chunk request is built;
    /// EndSession parses the folder prefix out of it.
    /// </summary>
    string mMainfestUri = null;
    /// <summary>
    /// Number of the next part to send; starts at 1 and is advanced only after a part is accepted.
    /// </summary>
    int mPartNo = 1;

    /// <summary>
    /// Used by GetSessionFromString; all state is filled in afterwards by FromSessionString.
    /// </summary>
    public OpenStackUploadSession()
    {

    }
    public OpenStackUploadSession(UploadResult ur, string Token, string Path, string Size, string OrigSize, string LastModified)
        : base(ur,Token,Path,Size,OrigSize,LastModified)
    {
        mTopId = m_Path.GetHashCode();
        // Ticks differ between sessions started at different moments, so two uploads to the same
        // path get separate part folders.
        mSubId = DateTime.Now.Ticks;
        mSavedPath = Path;

        if (ur.AttachedStorage)
        {
            String[] pathElems;

            // The leading slash is dropped first so that "/bucket/a/f.bin" and "bucket/a/f.bin"
            // both yield "bucket" as the first element, which then starts the temporary folder.
            if (Path.StartsWith("/"))
                pathElems = Path.Substring(1).Split(new char[] { '/' });
            else
                pathElems = Path.Split(new char[] { '/' });
            mTempRoot = pathElems[0] + @"43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile/" + mTopId +"/" + mSubId + "/";
        }
        else
        {
            mTempRoot = @"43811DCD-8C5A-4EF9-B903-2EEA9CE88487/largefile/" + mTopId +"/" + mSubId + "/";
        }
    }

    public override FAILED_REASON UploadChunk(Stream ChunkStream, long Offset, long Size, string config, System.Guid DomainId, string DstPwd)
    {
        // "d6" zero-pads the counter: part 1 becomes "000001" and part 42 becomes "000042", so the
        // part names sort as text in upload order.
        string partName = mPartNo.ToString("d6");
        try
        {

            // m_Path is pointed at the part object before the request is built; EndSession sets it
            // back to mSavedPath.
            m_Path = mTempRoot + partName;

            HttpWebRequest req = CreateUploadRequestEx(null, null );
            if (req == null)
            {
                return FAILED_REASON.CREATE_UPLOAD_REQUEST_FAILED;
            }
            // Recorded before the body is sent, so a part that later fails still leaves a URI;
            // EndSession uses only its folder portion.
            mMainfestUri = req.RequestUri.ToString();
            req.ContentLength = Size;

            using (Stream netStream = req.GetRequestStream())
            {
                Stream s = GetDareStream(netStream, Offset, DstPwd);
                StorageUploadHelper.CopyStream(ChunkStream, s, Size, null, null, m_Hash);
                Touch();
            }
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    // Only a 200 or 201 response advances the counter; any other status or
                    // exception keeps the number, so a retry rewrites the same part object.
                    mPartNo++;

                    return FAILED_REASON.SUCCESS;
                }
                return FAILED_REASON.CHUNK_UPLOAD_FAILED;
            }
        }
        catch (WebException e)
        {
            string responseString = "";
            try
            {
                // If the failure carried no response, reading it throws, the empty catch swallows
                // that, and the log line below is still written with an empty body.
                using (HttpWebResponse errorResponse = (HttpWebResponse)e.Response)
                {
                    Stream responseStream = errorResponse.GetResponseStream();
                    if (responseStream != null)
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            responseString = reader.ReadToEnd();
                            responseString = responseString.Replace("\n", "\n[Putup]  ");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            System.Diagnostics.Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + e.Message + "," + responseString);
            return FAILED_REASON.NET_EXCEPTION;
        }
        catch (Exception)
        {
            return FAILED_REASON.NET_EXCEPTION;
        }

    }

    public override FAILED_REASON EndSession(string config, System.Guid DomainId)
    {
        try
        {
            // No chunk request was ever built in this session, so there is no folder to point the
            // manifest at.
            if (string.IsNullOrEmpty(mMainfestUri))
            {
                return FAILED_REASON.INVALID_PARAMETER;
            }
            // Drops the first ten characters, then three leading segments, then the final part
            // name; for remaining text "x/a/b/c/d/000001" the steps give "a/b/c/d/000001",
            // "b/c/d/000001", "c/d/000001" and finally the manifest value "c/d".
            string partHeader = mMainfestUri.Substring(10);
            int iIndex = partHeader.IndexOf('/');
            if (iIndex == -1)
            {
                return FAILED_REASON.INVALID_PATH;
            }

            partHeader = partHeader.Substring(iIndex + 1);
            iIndex = partHeader.IndexOf('/');
            if (iIndex == -1)
            {
                return FAILED_REASON.INVALID_PATH;
            }

            partHeader = partHeader.Substring(iIndex + 1);
            iIndex = partHeader.IndexOf('/');
            if (iIndex == -1)
            {
                return FAILED_REASON.INVALID_PATH;
            }

            partHeader = partHeader.Substring(iIndex + 1);
            iIndex = partHeader.LastIndexOf('/');
            if (iIndex == -1)
            {
                return FAILED_REASON.INVALID_PATH;
            }

            partHeader = partHeader.Substring(0, iIndex);
            // Restored so the manifest request targets the final path rather than the last part.
            m_Path = mSavedPath;

            HttpWebRequest req = CreateUploadRequestEx(null, null);
            if (req == null)
            {
                return FAILED_REASON.END_UPLOADSESSION_FAILED;
            }
            // The zero-length object with this header makes the storage present all parts under
            // the prefix as one object.
            req.Headers.Add("X-Object-Manifest", partHeader);
            req.ContentLength = 0;

            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    return FAILED_REASON.SUCCESS;
                }
                return FAILED_REASON.CHUNK_UPLOAD_FAILED;
            }
        }
        catch (WebException e)
        {
            string responseString = "";
            try
            {
                Stream responseStream = ((HttpWebResponse)e.Response).GetResponseStream();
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

            System.Diagnostics.Trace.WriteLine("[PutUp]Get response call back,Web Excep:" + e.Message + "," + responseString);

            return FAILED_REASON.NET_EXCEPTION;
        }
        catch (Exception)
        {
            return FAILED_REASON.NET_EXCEPTION;
        }

    }

    /// <summary>
    /// Writes seven lines in a fixed order (part number, top id, sub id, saved path, temp root,
    /// manifest URI, base state) that FromSessionString reads back by index.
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
        sb.AppendLine(BaseToString());
        string saveString = AccessTicket.Encrypt(sb.ToString(), 1);
        // The "[OS]" prefix is what UploadSessionMgr.GetUploadSessionFromString uses to rebuild
        // this class.
        return "[OS]" + saveString;
    }

    public override void FromSessionString(string s)
    {
        string decoded = AccessTicket.Decrypt(s, 1);
        // AppendLine may have written "\r\n"; removing '\r' lets a split on '\n' recover each
        // line.
        decoded = decoded.Replace("\r", "");
        string[] ss = decoded.Split(new char[] { '\n' });
        mPartNo = int.Parse(ss[0]);
        mTopId = int.Parse(ss[1]);
        mSubId = long.Parse(ss[2]);
        mSavedPath = ss[3];
        mTempRoot = ss[4];
        mMainfestUri = ss[5];
        BaseFromString(ss[6]);
    }




    public static OpenStackUploadSession GetSessionFromString(string s)
    {
        OpenStackUploadSession st = new OpenStackUploadSession();
        st.FromSessionString(s);
        return st;
    }
}
}
