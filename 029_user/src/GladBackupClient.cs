/*
 * Talks to a backup storage server on behalf of one tenant domain. A caller first gets a backup
 * token with AcquireTenantBackupToken. The storage-namespace calls and the XML session calls send
 * that token, so it must be set before they run. UploadFileStreamToServer sends files under
 * m_ChunkThreshod as one streamed PUT. Larger files go through a begin-session, per-chunk PUT and
 * end-session sequence. Progress is recorded on a GladSubtask as bytes are read, and failures
 * mostly come back as a Result with Reason set rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Web;

namespace user
{
    public class GladBackupClient
    {
        /// <summary>
        /// Size boundary in bytes between the two upload paths: 10 * 1024 * 1024 = 10,485,760. A
        /// file of exactly that size takes the chunked path because the test is strictly less-than.
        /// The field is static, so changing it affects every instance.
        /// </summary>
        public static long m_ChunkThreshod = 10 * 1024 * 1024;//default

        public Guid m_DomainId;
        public Guid m_UserId;
        /// <summary>
        /// Set only by a successful AcquireTenantBackupToken; sent as the x-glad-token header, or
        /// the storage client's token property, by the storage and XML session calls.
        /// </summary>
        public string m_BackupToken;
        /// <summary>
        /// Base address that every request URL in this class is built on, copied from GladBackupMgr
        /// when the instance is created.
        /// </summary>
        public string m_BackupSvrAP = GladBackupMgr.BackupAP;

        public GladBackupClient(Guid DomainId)
        {
            m_DomainId = DomainId;
            // The user id is the domain's admin id parsed as a Guid, so a value that isn't a valid
            // Guid string makes the constructor throw. Within this class it is used only for
            // change-log queries.
            m_UserId = new Guid(GladCloudDomain.GetDomainAdminId(DomainId.ToString()));
        }

        public Result AcquireTenantBackupToken()
        {
            Result rest = GladBackupMgr.AcquireTenantBackupToken(m_DomainId);

            if (rest != null)
            {
                 // A failed or null result leaves any previously held token in place.
                 if (rest.Success == true) m_BackupToken = rest.Context;
            }

            return rest;
        }


        public String GetTargetFolderForTeamFolder(Guid TeamFolderId)
        {
            Result rest = GladBackupMgr.GetBackupDepotName(m_DomainId, TeamFolderId);

            // Null stands for both a missing result and a failed lookup, so callers can't tell
            // them apart.
            if ((rest == null) || (rest.Success == false)) return null;
            return rest.Context;
        }


        public Result CreateSnapshot(string RootPath, string SnapshotName)
        {
            // Each storage call builds a fresh client pointed at the namespace service path under
            // the backup address and gives it the current token.
            VelteZo.WcfClientLibStorage sclient = new VelteZo.WcfClientLibStorage();
            sclient.UserEndPoint = m_BackupSvrAP + "/namespace/n.svc/";

            //Need to set the token
            sclient.x_glad_token = m_BackupToken;

            return sclient.Storage_CreateSnapshot(RootPath, SnapshotName);
        }

        public Result CreateServerFolder(string path)
        {
            VelteZo.WcfClientLibStorage sclient = new VelteZo.WcfClientLibStorage();
            sclient.UserEndPoint = m_BackupSvrAP + "/namespace/n.svc/";

            //Need to set the token
            sclient.x_glad_token = m_BackupToken;

            return sclient.Storage_MkDir(path);
        }

        public Result DeleteServerFile(string path)
        {
            VelteZo.WcfClientLibStorage sclient = new VelteZo.WcfClientLibStorage();
            sclient.UserEndPoint = m_BackupSvrAP + "/namespace/n.svc/";

            //Need to set the token
            sclient.x_glad_token = m_BackupToken;

            Result retc = sclient.Storage_DeleteFile(path);
            //accept missing to folders or files
            if (retc == null) return retc;
            if (retc.Success == false)
            {
                // Deleting an item that is already gone counts as success, so repeating a delete
                // does no harm; every other failure passes through unchanged.
                if (retc.Reason == FAILED_REASON.MISSING.ToString()) retc.Success = true;
            }
            return retc;
        }

        public Result DeleteServerFolder(string path)
        {
            VelteZo.WcfClientLibStorage sclient = new VelteZo.WcfClientLibStorage();
            sclient.UserEndPoint = m_BackupSvrAP + "/namespace/n.svc/";

            //Need to set the token
            sclient.x_glad_token = m_BackupToken;

            Result retc = sclient.Storage_RmDir(path);
            //accept missing to folders or files
            if (retc == null) return retc;
            if (retc.Success == false)
            {
                // Same rule as for files: a MISSING reason is turned into success.
                if (retc.Reason == FAILED_REASON.MISSING.ToString()) retc.Success = true;
            }
            return retc;
        }

        public Result RenameServerItem(string path, string NewName)
        {
            VelteZo.WcfClientLibStorage sclient = new VelteZo.WcfClientLibStorage();
            sclient.UserEndPoint = m_BackupSvrAP + "/namespace/n.svc/";

            //Need to set the token
            sclient.x_glad_token = m_BackupToken;

            return sclient.Storage_Rename(path, NewName);
        }

        public void SetServerItemLastModified(string path, string LastModified)
        {
            VelteZo.WcfClientLibStorage sclient = new VelteZo.WcfClientLibStorage();
            sclient.UserEndPoint = m_BackupSvrAP + "/namespace/n.svc/";

            //Need to set the token
            sclient.x_glad_token = m_BackupToken;

            // Nothing is returned, so the caller gets no report of whether the date was applied.
            sclient.SetLastModified(path, LastModified);
            return;
        }

        public Result UploadFileStreamToServer(GladSubtask gsub, String Uri, Stream OrigStream, long FileSize, string LastModified)
        {
            try
            {

                // Small files carry their date in the x-glad-lastdate header of the same request,
                // so only the chunked path below needs the separate last-modified call.
                if (FileSize < m_ChunkThreshod) return UploadSmallFileStreamToServer(gsub, Uri, OrigStream, FileSize, LastModified);

                Result ret = UploadLargeFileStreamToServer(gsub, Uri, OrigStream, FileSize, LastModified);

                if ((ret != null) && (ret.Success == true) && (!string.IsNullOrEmpty(gsub.TaskPara2)))
                {
                    // The date applied is gsub.TaskPara2, not the LastModified argument, and it is
                    // set only after the whole chunked upload has succeeded.
                    SetServerItemLastModified(Uri, gsub.TaskPara2);//keep the original time
                }
                else
                {
                    if (ret == null) System.Diagnostics.Trace.WriteLine("[backup]UploadLargeFileStreamToServer:" + Uri + ", failed");
                    else if (ret.Success == false) System.Diagnostics.Trace.WriteLine("[backup]UploadLargeFileStreamToServer:" + Uri + ", failed:"+ret.Reason);
                }


                return ret;
            }
            catch (Exception ex)
            {
                // Anything thrown by either upload path or by the date update ends up here and
                // becomes a Result whose Reason is the exception message.
                System.Diagnostics.Trace.WriteLine("[backup]UploadFileStreamToServer:"+Uri+", ex:" + ex.ToString());
                Result ret = new Result();
                ret.Reason = ex.Message;
                return ret;
            }
        }

        public Result UploadSmallFileStreamToServer(GladSubtask gt, String Uri, Stream OrigStream, long FileSize, string LastModified)
        {
            Result ret = new Result();

            try
            {
                //using this right now instead of WCF
                System.Diagnostics.Trace.WriteLine("[backup]UploadSmallFileStreamToServer:" + Uri +","+ m_BackupSvrAP);

                // A single PUT carries the whole file; the target path travels in a header rather
                // than in the URL.
                var webRequest = WebRequest.Create(m_BackupSvrAP + "/storage/proxiedupload.up");
                ((HttpWebRequest)webRequest).AllowWriteStreamBuffering = false;
                webRequest.Headers["x-glad-token"] = m_BackupToken;



                // The path is URL-encoded so that characters not allowed in a header value still
                // arrive intact.
                webRequest.Headers["x-glad-altpath"] = HttpUtility.UrlEncode(Uri);
                if (!String.IsNullOrEmpty(gt.TaskPara2)) webRequest.Headers["x-glad-lastdate"] = gt.TaskPara2;

                webRequest.Method = "PUT";

                webRequest.ContentLength = FileSize;
                // 24 * 3600 * 1000 = 86,400,000 ms, a 24-hour limit for the request.
                webRequest.Timeout = 24 * 3600 * 1000;

                // The progress total is set before copying so that CopyStream's additions to
                // ProgressSize can be measured against it.
                gt.TotalSize = FileSize;


                WebResponse resp;

                using (Stream reqStream = webRequest.GetRequestStream())
                {

                    Stream myStream = reqStream;
                    // Copies exactly FileSize bytes; a source that ends early throws, and the
                    // general catch below records that message.
                    CopyStream(gt, OrigStream, myStream, FileSize);
                }

                // GetResponse throws a WebException on an error status, so reaching the next lines
                // means the server accepted the upload.
                resp = webRequest.GetResponse();

                if (resp != null)
                {
                    resp.Close();
                    resp.Dispose();
                    resp = null;
                }

                ret.Success = true;

            } // try
            catch (WebException e)
            {
                try
                {
                    // When the server answered with an error, its body text becomes the Reason. If
                    // there was no response at all, e.Response is null and the inner catch falls
                    // back to the exception message.
                    using (Stream webResponse = e.Response.GetResponseStream())
                    {
                        using (StreamReader webSR = new StreamReader(webResponse))
                        {
                            string job = webSR.ReadToEnd();

                            ret.Reason = job;
                        }
                        webResponse.Close();
                    }
                }
                catch (Exception)
                {
                    ret.Reason = e.Message;
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }//UploadSmallFileStreamToServer


        /// <summary>
        /// Copies exactly TotalSize bytes from Src to Dst in pieces of at most 128 KiB, adding each
        /// piece to gsub.ProgressSize. For 300 KiB with full reads, the pieces are 128, 128 and 44
        /// KiB. Short reads are fine because the loop just continues with what remains. A read of
        /// zero before the count is reached throws "Connection lost", and a TotalSize of zero
        /// copies nothing.
        /// </summary>
        public static void CopyStream(GladSubtask gsub, Stream Src, Stream Dst, long TotalSize)
        {
            int MaxChunkSize = 128 * 1024;
            byte[] Buffer = new byte[MaxChunkSize];


            while (TotalSize != 0)
            {
                long ChunkSize = TotalSize;

                if (ChunkSize > MaxChunkSize) ChunkSize = MaxChunkSize;

                int readn = Src.Read(Buffer, 0, (int)ChunkSize);

                if (readn == 0)
                {
                    throw new Exception("Connection lost");
                }
                Dst.Write(Buffer, 0, readn);

                TotalSize -= readn;
                gsub.ProgressSize += readn;
            }

            return;
        }//CopyStream


        /// <summary>
        /// Opens a session, then repeatedly fills a buffer of the session's ChunkSize from the
        /// stream, sends it at its byte offset and finally closes the session. For 25 MiB with a 4
        /// MiB chunk size, six full chunks go at offsets 0, 4, … 20 MiB, followed by a 1 MiB chunk
        /// at 24 MiB. OrigSize is always sent as 0.
        /// </summary>
        public Result UploadLargeFileStreamToServer(GladSubtask gsub, String Uri, Stream OrigStream, long FileSize, string LastModified)
        {
            Result ret = new Result();

            try
            {
                System.Diagnostics.Trace.WriteLine("[backup]UploadLargeFileStreamToServer:" + Uri + "," + FileSize);

                ChunkUploadSessionResult CreateSessionResult = BeginUploadSession(Uri, FileSize, 0, LastModified);

                // Null also covers the case where HttpPost returned an error string, since
                // BeginUploadSession's cast turns that into null.
                if (CreateSessionResult == null)
                {
                    ret.Reason = "Failed to create upload session";
                    System.Diagnostics.Trace.WriteLine("[Backup]CreateSessiion:" + Uri);
                    return ret;
                }

                if (CreateSessionResult.Success == false)
                {
                    System.Diagnostics.Trace.WriteLine("[Backup]CreateSessiion, failed:" + Uri + "," + CreateSessionResult.Reason);
                    ret.Reason = "Failed to create upload session:" + CreateSessionResult.Reason;
                    return ret;
                }

                byte[] ChunkBuffer = new byte[CreateSessionResult.ChunkSize];
                long ChunkSize = CreateSessionResult.ChunkSize;
                long LeftSize = FileSize;

                long CurrentOffset = 0;

                gsub.TotalSize = LeftSize;

                while (LeftSize != 0)
                {
                    long CurReadSize = LeftSize;
                    if (CurReadSize > ChunkSize) CurReadSize = ChunkSize;


                    long ReadSize = 0;
                    // Stream.Read may return fewer bytes than asked for, so this loop keeps
                    // reading until the buffer holds CurReadSize bytes or the stream ends.
                    while (ReadSize != CurReadSize)
                    {
                        int readn = OrigStream.Read(ChunkBuffer, (int)ReadSize, (int)(CurReadSize - ReadSize));

                        if (readn == 0)
                        {
                            ret.Reason = "Connection lost";
                            return ret;
                        }

                        ReadSize += readn;
                        LeftSize -= readn;


                        // Progress advances when bytes are read, not when the server accepts them,
                        // so the retries below don't count the same bytes twice.
                        gsub.ProgressSize += readn;
                    }//while (ReadSize != CurReadSize)

                    // Up to five attempts per chunk, each resending the same buffer at the same
                    // offset. After a fifth failure, ret holds the last attempt's result.
                    for (int i = 0; i < 5; i++)
                    {
                        ret = UploadChunk(CreateSessionResult.SessionId, ChunkBuffer, CurReadSize, CurrentOffset);

                        if ((ret != null) && (ret.Success == true))
                        {
                            break;
                        }
                    }


                    if (ret == null)
                    {
                        System.Diagnostics.Trace.WriteLine("[Backup]upload chunk failed:" + Uri);
                        ret = new Result();
                        ret.Reason = "Failed to create upload chunk data";
                        return ret;
                    }

                    if (ret.Success == false)
                    {
                        System.Diagnostics.Trace.WriteLine("[Backup]upload chunk failed:" + Uri+","+ret.Reason);

                        return ret;
                    }

                    // The offset advances only after a chunk is accepted, so it always equals the
                    // number of bytes the server has received.
                    CurrentOffset += CurReadSize;
                }//while (LeftSize != 0)

                // The overall outcome is whatever the end-session call returns, which is null if
                // its reply could not be read as a Result.
                return EndUploadSession(CreateSessionResult.SessionId);

            } // try
            catch (Exception ex)
            {

                System.Diagnostics.Trace.WriteLine("[Backup]UploadLargeFileStreamToServer,ex:" + Uri +","+ ex.ToString());

                ret = new Result();
                ret.Reason = ex.Message;
            }

            return ret;
        }//UploadLargeFileStreamToServer




        public List<FenraTra> GetChanges(long ChangeId, DateTime EndTime, string HostId)
        {
            return GladDBFileChangeLog.GetBackupChanges(m_DomainId, m_UserId, HostId, ChangeId, EndTime);
        }


        /// <summary>
        /// Asks the server to open a chunked-upload session. The parameters are written as one XML
        /// element in the tempuri.org namespace and posted. The reply is read back as a
        /// ChunkUploadSessionResult carrying the session id and chunk size, or null if it can't be
        /// read as that type.
        /// </summary>
        public ChunkUploadSessionResult BeginUploadSession(string Path, long Size, long OrigSize, string LastModified)
        {
            ChunkUploadSessionResult sresult = new ChunkUploadSessionResult();

            try
            {
                //This is going to use POST with XML Object Serialize of the Client to pass parameters
                System.Diagnostics.Trace.WriteLine("[SessionUpload]BeginUploadSession:" + Path + "," + m_BackupSvrAP);

                String uri = m_BackupSvrAP + "/storage/u.svc/beginuploadsessionxml";

                //begin POST
                string ObjectTag = "BeginUploadSessionXML";

                using (MemoryStream mst = new MemoryStream())
                {

                    using (XmlTextWriter writer = new XmlTextWriter(mst, new System.Text.UTF8Encoding()))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement(ObjectTag, "http://tempuri.org/");

                        writer.WriteElementString("Path", Path);
                        // Sizes are written as plain decimal text.
                        writer.WriteElementString("Size", "" + Size);
                        writer.WriteElementString("OrigSize", "" + OrigSize);
                        writer.WriteElementString("LastModified", LastModified);

                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();

                        // The writer has been flushed, so rewinding lets the finished XML document
                        // be read back as the POST body string.
                        mst.Seek(0, SeekOrigin.Begin);

                        using (StreamReader reader = new StreamReader(mst))
                        {
                            string src = reader.ReadToEnd();

                            // The reply must contain a BeginUploadSessionXMLResult element; the
                            // request may take up to one hour (3600 * 1000 ms).
                            Object obj = HttpPost(uri, src, sresult.GetType(), ObjectTag+"Result", 3600 * 1000);

                            sresult = obj as ChunkUploadSessionResult;
                            

                        }//reader

                        writer.Close();

                    }//writer
                }//mst

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[SessionUpload]BeginUploadSession,excep:" + Path + "," + m_BackupSvrAP +","+ex.Message +","+ex.StackTrace);
                // Only failures thrown before the reply was assigned arrive here, so sresult is
                // still the object created at the top and can take the message.
                sresult.Success = false;
                sresult.Reason = ex.Message;
            }


            return sresult;
        }//BeginUploadSession




        /// <summary>
        /// Sends one chunk as a PUT to the part endpoint, naming the session and byte offset in
        /// headers. No token header is sent; the session id identifies the upload. Only the first
        /// ChunkSize bytes of Data go out, so a short final chunk can reuse the full-size buffer.
        /// </summary>
        public Result UploadChunk(String SessionId, Byte[] Data, long ChunkSize, long offset)
        {
            Result Ret = new Result();

            try
            {

                //Right now proxied http upload
                var webRequest = WebRequest.Create(m_BackupSvrAP + "/storage/part.up");
                webRequest.ContentLength = ChunkSize;
                webRequest.Headers["x-glad-offset"] = "" + offset;
                webRequest.Headers["x-glad-sessionid"] = SessionId;

                ((HttpWebRequest)webRequest).AllowWriteStreamBuffering = false;
                webRequest.Method = "PUT";

                WebResponse resp;

                using (Stream reqStream = webRequest.GetRequestStream())
                {
                    Stream myStream = reqStream;
                    myStream.Write(Data, 0, (int)ChunkSize);
                }//Using ReqStream

                resp = webRequest.GetResponse();

                if (resp != null)
                {
                    resp.Close();
                    resp.Dispose();
                    resp = null;
                }

                Ret.Success = true;

            }
            catch (WebException e)
            {
                // Same handling as the small-file upload: the server's error body if there is one,
                // otherwise the exception message.
                try
                {
                    using (Stream webResponse = e.Response.GetResponseStream())
                    {
                        using (StreamReader webSR = new StreamReader(webResponse))
                        {
                            string job = webSR.ReadToEnd();

                            Ret.Reason = job;
                        }
                        webResponse.Close();
                    }
                }
                catch (Exception)
                {
                    Ret.Reason = e.Message;
                }
            }
            catch (Exception e)
            {
                Ret.Reason = e.Message;
            }

            return Ret;
        }//UploadChunk


        /// <summary>
        /// Closes a chunked-upload session the same way BeginUploadSession opens one. The XML body
        /// holds only the session id, and the method returns the parsed EndUploadSessionXMLResult.
        /// </summary>
        public Result EndUploadSession(String SessionId)
        {
            Result Ret = new Result();

            System.Diagnostics.Trace.WriteLine("[Backup]end upload sessiom: "+SessionId);

            try
            {
                //This is going to use POST with XML Object Serialize of the Client to pass parameters

                String uri = m_BackupSvrAP + "/storage/u.svc/enduploadsessionxml";

                //begin POST
                string ObjectTag = "EndUploadSessionXML";

                using (MemoryStream mst = new MemoryStream())
                {

                    using (XmlTextWriter writer = new XmlTextWriter(mst, new System.Text.UTF8Encoding()))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement(ObjectTag, "http://tempuri.org/");

                        writer.WriteElementString("SessionId", SessionId);

                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Flush();

                        mst.Seek(0, SeekOrigin.Begin);

                        using (StreamReader reader = new StreamReader(mst))
                        {
                            string src = reader.ReadToEnd();

                            Object obj = HttpPost(uri, src, Ret.GetType(), ObjectTag + "Result", 3600 * 1000);

                            // An error string returned by HttpPost is not a Result, so in that
                            // case Ret becomes null rather than carrying a Reason.
                            Ret = obj as Result;

                        }//reader

                        writer.Close();

                    }//writer
                }//mst

            }
            catch (Exception ex)
            {
                Ret.Success = false;
                Ret.Reason = ex.Message;
            }

            return Ret;
        }//EndUploadSession

        /// <summary>
        /// Posts body as UTF-8 XML with the backup token header. It returns either the object
        /// parsed from the response or, when sending fails with a WebException, that exception's
        /// message as a string; callers tell the two apart by casting to the type they expect. A
        /// timeOut of -1 keeps the request's default timeout.
        /// </summary>
        public Object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut = -1)
        {
            var webRequest = WebRequest.Create(uri);

            if (timeOut != -1) webRequest.Timeout = timeOut;

            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";

            //User Web Token
            webRequest.Headers["x-glad-token"] = m_BackupToken;

            byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(body);

            Stream stream = null;
            try
            {
                // ContentLength is the UTF-8 byte count rather than the string length, so
                // non-ASCII text is sized correctly.
                webRequest.ContentLength = jsonData.Length;
                stream = webRequest.GetRequestStream();
                stream.Write(jsonData, 0, jsonData.Length);
                stream.Flush();
            }
            catch (WebException e)
            {
                System.Diagnostics.Trace.WriteLine("[HttpPost]:" + uri + "," + e.Message);
                System.Diagnostics.Trace.WriteLine("failed : " + e.Message);
                return e.Message;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }

            // The response is requested only after the finally block has closed the request
            // stream, which completes the body.
            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }//HttpPost

        /// <summary>
        /// Reads the response as XML and skips forward to the first start element named ObjectTag.
        /// From there it deserializes with a DataContractSerializer whose root is ObjectTag in the
        /// tempuri.org namespace. It returns null when the response, its stream or that element is
        /// absent, and the WebException message when the server reports an error status. Other
        /// exceptions, such as a failed deserialization, reach the caller.
        /// </summary>
        private static Object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse webResponse = null;
            try
            {
                using (webResponse = webRequest.GetResponse())
                {
                    if (webResponse == null)
                    {

                        return null;
                    }
                    Stream webStream = webResponse.GetResponseStream();

                    if (webStream == null)
                    {
                        return null;
                    }
                    using (XmlTextReader reader = new XmlTextReader(webStream))
                    {

                        bool found = false;
                        while (reader.Read())
                        {
                            if (reader.IsStartElement(ObjectTag))
                            {
                                found = true;
                                break;
                            }
                        }

                        if (found == false)
                        {
                            return null;
                        }


                        //Right now support predefined output format
                        DataContractSerializer deserializer = new DataContractSerializer(ObjectType, ObjectTag, "http://tempuri.org/");

                        return deserializer.ReadObject(reader);
                    }
                }
            }
            catch (WebException e)
            {
                //This exception will be raised if the server didn't return 200 - OK
                System.Diagnostics.Trace.WriteLine("[GetObjectFromResponse]:" + e.Message);
                System.Diagnostics.Trace.WriteLine("failed " + e.Message);

                return e.Message;
            }

        }//GetObjectFromResponse

    }//GladBackupClient


}//Namespace
