/*
 * Wraps a storage service's HTTP API for folder and file operations, uploads, downloads and moves,
 * and turns most failures into a Reason string on a Result-style object instead of letting
 * exceptions escape. Most calls build a PostRequest with the token and host-id headers and a path
 * passed through ResolvePath, while listing, uploads, chunk sends and downloads drive WebRequest
 * directly. Uploads are routed by size: small ones stream in one PUT, and large ones go through a
 * begin-session, per-chunk PUT and end-session sequence that must run in that order. Moves try a
 * same-container rename first, then a server-side move, and fall back to downloading and
 * re-uploading each file when the server reports it cannot move in batches. StorageClient supplies
 * the access point and token through one shared static instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Web;
using System.Threading;
using System.Xml;
using System.Runtime.Serialization;

using user;

using PelleNex;


namespace PelleNex
{

/// <summary>
/// Holds every operation but no connection settings. AccessPoint and Token return null here, so a
/// subclass such as StorageClient must override them before any request can reach a server.
/// ResolvePath and ChunkThreshold are further hooks that change how paths are sent and where
/// uploads switch to chunking.
/// </summary>
public class ClientCoreSDKBase
{
    public ClientCoreSDKBase()
    {
    }

    /// <summary>
    /// Base URL that every endpoint path is appended to; it is null in this class, so a subclass
    /// must override it.
    /// </summary>
    public virtual string AccessPoint{
        get{
            return null;
        }
    }
  
    /// <summary>
    /// Session token sent as x-glad-token on every call except UploadChunk, which identifies itself
    /// by session id instead.
    /// </summary>
    public virtual string Token{
        get{
            return null;
        }
    }
  
    /// <summary>
    /// Identity here. Most methods pass each incoming path through it exactly once at entry.
    /// UploadFileToCloud resolves before delegating, so the small and large upload methods expect
    /// an already resolved path.
    /// </summary>
    public virtual string ResolvePath(string p){
        return p;
    }
  
    /// <summary>
    /// Upload size at which UploadFileToCloud switches from one PUT to a chunked session: 10 * 1024
    /// * 1024 = 10485760 bytes. A 5 MiB file takes the single-request route, while a file of
    /// exactly 10485760 bytes is chunked because the test is strictly less-than.
    /// </summary>
    public virtual long ChunkThreshold{
        get{
            return 10 * 1024 * 1024;
        }
    }
  
    public Result CreateFolder(string Folder) 
    {
        Result r = new Result();
    
        // A null or empty folder name counts as already created and succeeds without contacting
        // the server.
        if (string.IsNullOrEmpty(Folder)) {
            r.Success = true;
            return r;
        }
    
        PostRequest<user.Result> req = new PostRequest<user.Result>(
            AccessPoint, "xacreatefolder", "XACreateFolder");
        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
        req.AddPara("Folder", ResolvePath(Folder));
    
        try{
            r = req.Execute();
        }
        catch(Exception ex){
            // Transport or parse failures are logged, and the caller gets the locally created
            // Result with only Reason filled in, never an exception.
            GTrace.TraceException("[api][CreateFolder]"+ Folder, ex);
            r.Reason = ex.Message;
        }
        return r;
    }

    //creates the root folder itself (ResolvePath of no path)
    public Result CreateFolder()
    {
        Result r = new Result();
        PostRequest<user.Result> req = new PostRequest<user.Result>(
            AccessPoint, "xacreatefolder", "XACreateFolder");
        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
        // Unlike the overload above, no empty check applies here: null is resolved and sent, so
        // the server receives whatever ResolvePath yields for the root.
        req.AddPara("Folder", ResolvePath(null));
        try{
            r = req.Execute();
        }
        catch(Exception ex){
            GTrace.TraceException("[api][CreateFolder]root", ex);
            r.Reason = ex.Message;
        }
        return r;
    }

    //information of the root folder itself
    public BasicFileInfo GetFileInfo()
    {
        return GetFileInfo(null);
    }

    /// <summary>
    /// Returns the server's BasicFileInfo for path, with null meaning the root through the overload
    /// above. On an exception the result is the empty local instance carrying only the exception
    /// message in Reason.
    /// </summary>
    public BasicFileInfo GetFileInfo(string path)
    {
        BasicFileInfo ret = new BasicFileInfo();
    
        PostRequest<user.BasicFileInfo> req = new PostRequest<user.BasicFileInfo>(
            AccessPoint, "xagetfileinfo", "XAGetBasicFileInfo");
        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
    
        req.AddPara("path",   ResolvePath(path));
    
        try{
            ret = req.Execute();
        }
        catch(Exception ex){
            GTrace.TraceException("[api][GetFileInfo]" + path, ex);
            ret.Reason = ex.Message;
        }
        return ret;
    }

    public void SetLastModified(string Path, DateTime LastModified)
    {
    }
  
  
    /// <summary>
    /// Asks the server to delete the folder; RecursiveMoveFolderFiles calls this after a non-copy
    /// move and ignores its result.
    /// </summary>
    public Result DeleteFolder(string Folder)
    {
        Result r = new Result();
    
        PostRequest<user.Result> req = new PostRequest<user.Result>(
            AccessPoint, "xadeletefolder", "XADeleteFolder");
        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
        req.AddPara("Folder", ResolvePath(Folder));
    
        try{
            r = req.Execute();
        }
        catch(Exception ex){
            GTrace.TraceException("[api][DeleteFolder]"+ Folder, ex);
            r.Reason = ex.Message;
        }
        return r;
    }
  
    /// <summary>
    /// MoveFileStream calls this to remove the source after a successful streamed copy when
    /// CopyOnly is false.
    /// </summary>
    public Result DeleteFile(string FilePath)
    {
        Result r = new Result();

        PostRequest<user.Result> req = new PostRequest<user.Result>(
            AccessPoint, "xadeletefile", "XADeleteFile");
        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
        req.AddPara("FilePath", ResolvePath(FilePath));
    
        try{
            r = req.Execute();
        }
        catch(Exception ex){
            GTrace.TraceException("[api][DeleteFile]"+ FilePath, ex);
            r.Reason = ex.Message;
        }
        return r;
    }
  
    /// <summary>
    /// Only FilePath goes through ResolvePath; Name is sent as given, and MoveFile and MoveFolder
    /// pass the destination's RelName for it.
    /// </summary>
    public Result Rename(string FilePath, string Name)
    {
        Result r = new Result();

        PostRequest<user.Result> req = new PostRequest<user.Result>(
            AccessPoint, "xarename", "XARename");
        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
        req.AddPara("FilePath", ResolvePath(FilePath));
        req.AddPara("Name", Name);
    
        try{
            r = req.Execute();
        }
        catch (Exception ex){
            GTrace.TraceException("[api][Rename]" + FilePath+"==>"+Name, ex);
            r.Reason = ex.Message;
        }
        return r;
    }
  
    /// <summary>
    /// Repeats the single-batch server move until it succeeds or fails with a reason other than
    /// PATCH_PART. For example, two PATCH_PART replies followed by a success make three requests
    /// and return the third result. A PATCH_UNSUPPORTED reply ends the loop at once and is returned
    /// for RecursiveMoveFolderFiles to act on.
    /// </summary>
    public Result MoveFolderFiles(string Folder, string Dest, bool CopyOnly)
    {
        Result r = null;
    
        do {
            r = SinglePatchMoveFolderFiles(Folder, Dest, CopyOnly);
            if (r == null){
                return r;
            }
      
            if (r.Success){
                return r;
            }
      
        }while(string.Compare(r.Reason, FAILED_REASON.PATCH_PART.ToString())==0);
    
        return r;
    }
  
    /// <summary>
    /// Sends one XAMoveFolderFiles request. The folder goes as a resolved parameter; the
    /// destination and copy flag travel in headers. The destination is URL-encoded so it can be
    /// carried as a header value, and it is not passed through ResolvePath. CopyOnly is sent as
    /// "True" or "False".
    /// </summary>
    public Result SinglePatchMoveFolderFiles(string Folder, string Dest, bool CopyOnly)
    {
        Result r = new Result();
        PostRequest<user.Result> req = new PostRequest<user.Result>(
            AccessPoint, "xamovefolderfiles", "XAMoveFolderFiles");

        req.AddHeader("x-glad-token", Token);
        req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);

        req.AddHeader("x-glad-newname", HttpUtility.UrlEncode(Dest));
        req.AddHeader("x-glad-copyonly", CopyOnly.ToString());

        req.AddPara("Folder", ResolvePath(Folder));
    
        try{
            r = req.Execute();
        }
        catch(Exception ex){
            GTrace.TraceException("[api][MoveFolderFiles]"+ Folder+"==>"+Dest, ex);
            r.Reason = ex.Message;
        }
        return r;
    }

    /// <summary>
    /// Lists a directory with a GET whose target path rides in the URL-encoded x-glad-altpath
    /// header rather than in the URL. Paging and snapshot headers are added only when supplied: a
    /// null or empty marker, a maxkey of 0 or an empty snapshot id each send nothing.
    /// </summary>
    public DirResult ListDir(string path, string marker=null, int maxkey=0, bool folderOnly = false, string snapshotid=null)
    {
        string Url = AccessPoint + "/namespace/n.svc/dir/";
        if (folderOnly){
            // This is the only query string the listing uses, and it asks for folders alone.
            Url += "?f=true";
        }

        DirResult ret = new DirResult();

        try {
            WebRequest request = WebRequest.Create(Url);

            request.Method = "GET";

            request.Headers["x-glad-token"] = Token;
            request.Headers["x-glad-altpath"] = HttpUtility.UrlEncode(ResolvePath(path));
            request.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
            if (!string.IsNullOrEmpty(marker)){
                request.Headers["key-marker"] = marker;
            }

            if (maxkey != 0){
                request.Headers["max-keys"] = maxkey.ToString();
            }

            if (!string.IsNullOrEmpty(snapshotid)){
                request.Headers["x-glad-snapshotid"]= snapshotid;
            }
      
            using (WebResponse response = request.GetResponse()) {
                using (Stream st = response.GetResponseStream()) {
                    if (st == null)
                    {
                        // A missing body yields null rather than a DirResult, so callers such as
                        // RecursiveMoveFolderFiles check for null separately from Success.
                        return null;
                    }

                    using (XmlTextReader reader = new XmlTextReader(st)) {
                        // Clearing the resolver stops the reader from fetching any external DTD or
                        // entity the response refers to.
                        reader.XmlResolver = null;
                        // Advances to the DirResult start element, skipping the XML declaration
                        // and anything else before it, so the serializer begins at the root it
                        // expects.
                        while (reader.Read()) {
                            if (reader.IsStartElement("DirResult")) {
                                break;
                            }//if DirResult
                        }//end while read

                        // The root name DirResult and the fixed namespace must match the response,
                        // or ReadObject throws and the catch below reports the failure.
                        DataContractSerializer obj = new DataContractSerializer(
                            ret.GetType(), "DirResult",
                            "http://tempuri.org/");

                        // The as-cast yields null if the deserialized object is not a DirResult.
                        ret = obj.ReadObject(reader) as DirResult;

                        return ret;
                    }// XMLTewtRead
                }// response stream
            }//webResponse
        }
        catch(Exception ex){
            // Unlike the PostRequest calls, this path sets Success to false explicitly on the
            // local DirResult before returning it with the message.
            GTrace.TraceException("[api][List]"+path, ex);
            ret.Success=false;
            ret.Reason = ex.Message;
            return ret;
        }
    }
  
    /// <summary>
    /// Resolves the target path once, then picks the route by comparing FileSize with
    /// ChunkThreshold. A FileSize of -1, which MoveFileStream passes when the download length is
    /// unknown, falls below the threshold and goes to the single PUT with chunked transfer
    /// encoding.
    /// </summary>
    public Result UploadFileToCloud(TaskProcessTrackInterface gt, string Uri,  
        Stream OrigStream, long FileSize,string LastModified, string FileHash)
    {
        Uri = ResolvePath(Uri);

        if (FileSize < ChunkThreshold){
            return UploadSmallFileToCloud(gt, Uri, OrigStream, FileSize, LastModified, FileHash);
        }
    
        return UploadLargeFileToCloud(gt, Uri, OrigStream, FileSize, LastModified, FileHash);
    }
  

    /// <summary>
    /// Streams the whole file in one PUT to the proxied upload endpoint, with the target path,
    /// optional last-modified date and optional hash in headers. Success is reported once the
    /// server's response arrives without error.
    /// </summary>
    public Result UploadSmallFileToCloud(TaskProcessTrackInterface gt, string Uri, 
        Stream OrigStream, long FileSize, string LastModified, string FileHash)
    {
        Result r = new Result();
    
        try{
            GTrace.TraceI("[bca]UploadSmallFileStream:"+Uri+","+AccessPoint+","+FileHash);
      
            WebRequest request;
            request=WebRequest.Create(AccessPoint + "/storage/proxiedupload.up");
            ((HttpWebRequest)request).AllowWriteStreamBuffering = false;
      
            request.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
            request.Headers["x-glad-token"] = Token;
            request.Headers["x-glad-altpath"] = HttpUtility.UrlEncode(Uri);
            if (!string.IsNullOrEmpty(LastModified)){
                request.Headers["x-glad-lastdate"] = LastModified;
            }//if lastmodified
            if (!string.IsNullOrEmpty(FileHash)){
                request.Headers["x-glad-filehash"] = FileHash;
            }//if FileHash

            request.Method = "PUT";
            // With write buffering off, HttpWebRequest needs either a known ContentLength or
            // chunked sending before the body is written. A non-negative size sets the length; a
            // negative size switches to chunked transfer.
            if (FileSize >= 0){
                request.ContentLength = FileSize;
            }
            else{
                ((HttpWebRequest)request).SendChunked = true;
            }

            request.Timeout = 24*60*60*1000;// set timeout to one day
      
            // The tracker receives the total before copying starts, including a negative value
            // when the size is unknown.
            gt.SetTotalSize(FileSize);

            using(Stream dstStream = request.GetRequestStream()){
        
                // CopyStream reads exactly FileSize bytes, or reads to the end of the source when
                // the size is negative.
                CopyStream(gt, OrigStream, dstStream, FileSize);
            }
      
            // GetResponse raises a WebException for an error status, so reaching the next line
            // means the server accepted the upload; the response itself is only closed.
            WebResponse wr = request.GetResponse();
            if (wr != null) {
                wr.Close();
                wr.Dispose();
                wr = null;
            }
      
            r.Success = true;
        }
        catch(WebException wex){
            GTrace.TraceException("[bca]UploadSmallFileStream, wex:"+Uri, wex);
      
            try{
                using(Stream stream = wex.Response.GetResponseStream()){
                    using(StreamReader streamRead = new StreamReader(stream)){
                        string responseString= streamRead.ReadToEnd();
                        r.Reason = responseString;
                    }
                    stream.Close();
                }
            }
            catch(Exception ex){
                GTrace.TraceException("[bca]UploadSmallFileStream, read ex:"+Uri, ex);
                GTrace.TraceException("[bca]UploadSmallFileStream, oldex:"+Uri, wex);
        
                r.Reason = wex.Message;
            }
        }
        catch(Exception ex){
            GTrace.TraceException("[bca]UploadSmallFileStream, ex:"+Uri, ex);
            r.Reason = ex.Message;
        }
        return r;
    }
  
    /// <summary>
    /// Copies in 131072-byte blocks and never asks for more than remains. For example, a TotalSize
    /// of 300000 is read as 131072, 131072 and 37856 bytes, each added to the tracker. A read
    /// returning 0 before the count reaches zero throws. A TotalSize of 0 copies nothing. A
    /// negative TotalSize copies to the end of the stream with CopyTo and reports no progress.
    /// </summary>
    public static void CopyStream(TaskProcessTrackInterface gsub, Stream Src, Stream Dst, long TotalSize)
    {
        int DefBufferSize = 131072;
        byte[] buffer = new byte[DefBufferSize];
        GTrace.TraceE("[CopyStream]"+TotalSize);
        if (TotalSize < 0){
            GTrace.TraceE("[CopyStream][chunked]"+TotalSize);
            Src.CopyTo(Dst);
        }
        else {
            while (TotalSize != 0) {
                long sz = TotalSize;
                if (sz > DefBufferSize){
                    sz = DefBufferSize;
                }

                int read = Src.Read(buffer, 0, (int)sz);
                if (read == 0){
                    throw new Exception("Connection lost");
                }

                Dst.Write(buffer, 0, read);
                TotalSize -= read;

                gsub.IncreaseProgressSize(read);
            }
        }
    }
  
  /// <summary>
  /// Runs the chunked protocol: BeginUploadSession, then one UploadChunk per ChunkSize slice of the
  /// stream in order, then EndUploadSession, whose result is returned. A failure at any stage
  /// returns early with a Reason, and the session is not ended in that case.
  /// </summary>
  public Result UploadLargeFileToCloud(TaskProcessTrackInterface gsub, string Uri, 
    Stream OrigStream, long FileSize, string LastModified, string FileHash)
  {
    GTrace.TraceI("[bca]UploadLargeFileToCloud:"+Uri+","+AccessPoint+","+FileHash);

    Result r = new Result();
    // OrigSize is sent as 0. The server's reply decides whether the upload is skipped and how
    // large each chunk must be.
    ChunkUploadSessionResult sr = BeginUploadSession(Uri, FileSize, 0, LastModified, FileHash);
    if (sr == null){
      r.Reason = "Failed to create upload session";
      
      GTrace.TraceI("[bca]CreateSessiion:"+Uri);
    
      return r;
    }

    if (!sr.Success)
    {
      GTrace.TraceI("[bca]CreateSessiion, failed:"+Uri+","+sr.Reason);
    
      r.Reason = "Failed to create upload session:" + sr.Reason;
      return r;
    }

    if (sr.ContentExists){
      //same file exists on server, skip upload
      GTrace.TraceI("[bca]skip upload same file:"+Uri);
      r.Success = true;      
      return r;
    }

    GTrace.TraceI("[bca]new uppload:"+Uri);


    // The buffer is sized by the server's ChunkSize and reused for every chunk, so only the first
    // sz bytes are valid for a shorter final chunk. For example, a 25 MiB file with a 10 MiB chunk
    // size sends slices at offsets 0, 10485760 and 20971520 of 10, 10 and 5 MiB.
    byte[] buffer = new byte[sr.ChunkSize];
    long chunkSize = sr.ChunkSize;
    long remainSz = FileSize;
    long chunkOffset = 0;

    gsub.SetTotalSize(FileSize);

    try{
        while (remainSz != 0){
            long sz = remainSz;
            if (sz > chunkSize){
                sz = chunkSize;
            }

            long i;
            // Stream reads may return less than asked, so this loop keeps reading until the slice
            // is full. Progress is counted as bytes are read, before they are sent.
            for (i = 0; i != sz;){
                int j = OrigStream.Read(buffer, (int)i, (int)(sz - i));
                if (j == 0){
                    throw new Exception("Connection lost");
                }
                i += j;
                remainSz -= j;

                gsub.IncreaseProgressSize(j);
            }//for

            GTrace.TraceI("[bca]UploadLargeFileToCloud:"+Uri+","+FileSize+",chunk:"+chunkOffset+","+sz);

            // Makes up to five attempts per chunk with the same buffer and offset and no delay
            // between them. The last result is kept, so after five failures r holds the fifth
            // Reason.
            for (int k = 0; k < 5; k++){
                r = UploadChunk(sr.SessionId, buffer, sz,  chunkOffset);
                if (r != null && r.Success){
                    break;
                }
            }
            if (r == null){
                r = new Result();
                GTrace.TraceE("[bca]UploadLargeFileToCloud:"+Uri+","+FileSize+",chunk:"+chunkOffset+","+sz+", failed");
                r.Reason = "Failed to create upload chunk data";
                return r;
            }

            if (!r.Success){
                GTrace.TraceE("[bca]UploadLargeFileToCloud:"+Uri+","+FileSize+",chunk:"+chunkOffset+","+sz+", failed:"+r.Reason);
                return r;
            }
            // The offset advances only after the chunk succeeded, which keeps it equal to the
            // bytes already accepted.
            chunkOffset += sz;
        }
    }
    catch(Exception ex){
        // Exceptions such as the early-end "Connection lost" thrown above are reported as the
        // NETWORD_ERROR reason rather than their message.
        GTrace.TraceException("[bca]UploadLargeFileToCloud:"+Uri+","+FileSize, ex);
        r = new Result();
        r.Reason = FAILED_REASON.NETWORD_ERROR.ToString();
        return r;
    }
    // Reached only after every byte was sent; the server then completes the session.
    return EndUploadSession(sr.SessionId);
  }
  
  /// <summary>
  /// Opens a chunked session with path, size, original size and last-modified date as parameters,
  /// and adds the hash as a header when it is present. Path is sent as given, without ResolvePath.
  /// The reply carries the session id, chunk size and ContentExists flag that
  /// UploadLargeFileToCloud relies on.
  /// </summary>
  public ChunkUploadSessionResult BeginUploadSession(string Path, long Size, long OrigSize, string LastModified, string FileHash)
  {
    ChunkUploadSessionResult ret = new ChunkUploadSessionResult();
    
    PostRequest<ChunkUploadSessionResult> req = new PostRequest<ChunkUploadSessionResult>(
        AccessPoint, "beginuploadsessionxml", "BeginUploadSessionXML");

    req.AddHeader("x-glad-token", Token);
    req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);

    req.AddPara("Path",       Path);
    req.AddPara("Size",       Size.ToString() ?? "");
    req.AddPara("OrigSize",   OrigSize.ToString() ?? "");
    req.AddPara("LastModified", LastModified);

    if (!string.IsNullOrEmpty(FileHash)){
        req.AddHeader("x-glad-filehash", FileHash);
    }

    try{
        ret = req.StorageExecute();
    }
    catch(Exception ex){
        GTrace.TraceException("[api][BeginUpload]" + Path, ex);
        ret.Reason = ex.Message;
    }
    return ret;
    
  }
  
  /// <summary>
  /// Sends one slice with PUT to the part endpoint, identified only by the session id and
  /// byte-offset headers. ContentLength is ChunkSize and exactly that many bytes of Data are
  /// written, which lets the larger reused buffer carry a short last chunk. Errors are handled as
  /// in the small upload: the server's error body, or failing that the exception message, becomes
  /// Reason.
  /// </summary>
  public Result UploadChunk(string SessionId, byte[] Data, long ChunkSize, long offset)
  {
      Result r = new Result();
      try{
          WebRequest wr = WebRequest.Create(AccessPoint + "/storage/part.up");
          
          wr.ContentLength = ChunkSize;
          wr.Headers["x-glad-offset"] = offset.ToString() ?? "";
          wr.Headers["x-glad-sessionid"] = SessionId;
          
          ((HttpWebRequest)wr).AllowWriteStreamBuffering = false;
          
          wr.Method = "PUT";
          
          using(Stream str = wr.GetRequestStream()){
              str.Write(Data, 0, (int)ChunkSize);
          }
          
          WebResponse response  = wr.GetResponse();
          
          if (response != null){
              response.Close();
              response.Dispose();
              response = null;
          }

          r.Success = true;
      }
      catch(WebException wex){
          try{
              using(Stream stream = wex.Response.GetResponseStream()){
                  using(StreamReader streamRead = new StreamReader (stream)){
                      string responseString= streamRead.ReadToEnd();
                      r.Reason = responseString;
                  }
                  stream.Close();
              }
          }
          catch(Exception){
              r.Reason = wex.Message;
          }
      }
      catch(Exception ex){
          GTrace.TraceException("[api][UploadChunk]", ex);
          r.Reason = ex.Message;
      }
      return r;
  }
  
  /// <summary>
  /// Closes the session opened by BeginUploadSession once all chunks are sent; its Result is what
  /// UploadLargeFileToCloud returns.
  /// </summary>
  public Result EndUploadSession(string SessionId)
  {
      Result r = new Result();

      PostRequest<user.Result> req = new PostRequest<user.Result>(
          AccessPoint, "enduploadsessionxml", "EndUploadSessionXML");

      req.AddHeader("x-glad-token", Token);
      req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);

      req.AddPara("SessionId", SessionId);

      try{
          r = req.StorageExecute();
      }
      catch(Exception ex){
          GTrace.TraceException("[api][Endupload]", ex);
          r.Reason = ex.Message;
      }

      return r;
  }

  /// <summary>
  /// Downloads a file by GET and writes it to LocalPath through LocalOSFileSys. It copies exactly
  /// ContentLength bytes, or reads to the end of the stream when the server sends no length and
  /// ContentLength is -1.
  /// </summary>
  public Result DownloadFileFromCloud(TaskProcessTrackInterface gt, 
    string Uri, string LocalPath, string SnapshotId)
  {
    Result r = new Result();
    
    try{
      // The resolved path goes in the uf query value as Base64 of its UTF-8 bytes. Every '+' is
      // replaced by ':' before it is added to the URL; '/' and '=' are left as they are.
      string ufUri = Convert.ToBase64String(Encoding.UTF8.GetBytes(ResolvePath(Uri)));

      WebRequest request = WebRequest.Create(AccessPoint + "/storage/download.dn?uf="+ufUri.Replace("+", ":"));
      ((HttpWebRequest) request).AllowWriteStreamBuffering = false;
      
      request.Method = "GET";
      request.Headers["x-glad-token"] = Token;
      
      if (!string.IsNullOrEmpty(SnapshotId)){
          request.Headers["x-glad-snapshotid"] = SnapshotId; 
      }      
      request.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;

      WebResponse response = request.GetResponse();
      using (FileStream WriteStream = LocalOSFileSys.GetLocalFileWriteStream(LocalPath)){
          using(Stream stream = response.GetResponseStream()){
              CopyStream(gt, stream, WriteStream, response.ContentLength);
          }
      }
      
      r.Success = true;
    }
    catch(Exception ex){
      GTrace.TraceException("[api][Download]"+Uri, ex);
      // Reason here holds the full exception text, stack trace included, not just the message.
      r.Reason = ex.ToString();
    }
    return r;
  }

  /// <summary>
  /// A real move within one container, compared case-insensitively, becomes a Rename to the
  /// destination's RelName. A copy, or a move across containers, goes to XAMoveFile with the
  /// resolved, URL-encoded destination in a header and the copy flag as "True" or "False".
  /// </summary>
  public Result MoveFile(string SrcFile, string NewFile, bool CopyOnly)
  {
    if (!CopyOnly){
      CloudPath newPath = new CloudPath(NewFile);
      CloudPath oldPath = new CloudPath(SrcFile);

      if (string.Compare(newPath.Container, oldPath.Container, true)==0){
        //same container, use move, faster
        return Rename(SrcFile, newPath.RelName);
      }
    }

    Result r = new Result();

    PostRequest<user.Result> req = new PostRequest<user.Result>(
        AccessPoint, "xamovefile", "XAMoveFile");

    req.AddHeader("x-glad-token", Token);
    req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
    req.AddHeader("x-glad-newname", HttpUtility.UrlEncode(ResolvePath(NewFile)));
    req.AddHeader("x-glad-copyonly", CopyOnly.ToString());
    req.AddPara("File", ResolvePath(SrcFile));

    try{
      r = req.Execute();
    }
    catch(Exception ex){
      r.Reason = ex.Message;

      GTrace.TraceException("[api][MoveFile]"+SrcFile+"==>"+NewFile, ex);
    }
    return r;
  }

  /// <summary>
  /// Moves a file by piping a download straight into an upload, passing the response's
  /// ContentLength to UploadFileToCloud as the size. A known length above ChunkThreshold is
  /// uploaded in chunks, and an unknown length (-1) goes as a chunked-encoded single PUT. The
  /// source is deleted only after the upload succeeded and CopyOnly is false, and the delete's
  /// Result then replaces the upload's.
  /// </summary>
  public Result MoveFileStream(TaskProcessTrackInterface gt, string SrcFile, String NewFile, bool CopyOnly)
  {
      Result r = new Result();

      try{
          string bSrc = Convert.ToBase64String(Encoding.UTF8.GetBytes(ResolvePath(SrcFile)));
          WebRequest request = WebRequest.Create(AccessPoint + "/storage/download.dn?uf="+bSrc.Replace("+",":"));
          ((HttpWebRequest) request).AllowWriteStreamBuffering = false;
          request.Method = "GET";
          request.Headers["x-glad-token"] = Token;
          request.Headers["x-glad-hostid"] = ClientOSEnv.InstanceId;
          WebResponse response = request.GetResponse();
      
          using(Stream stream = response.GetResponseStream()){
              r = UploadFileToCloud(gt, NewFile, stream, response.ContentLength, null, null);
          }
          if (r != null && r.Success && !CopyOnly){
              r = DeleteFile(SrcFile);
          }
          return r;
      }
      catch(WebException wex){
          // A 404 from the download is reported as the NOT_FOUND reason, so callers can tell a
          // missing source from other failures; other web errors keep the full exception text.
          if (wex.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.NotFound){
              r.Reason = FAILED_REASON.NOT_FOUND.ToString();
              return r;
          }
      
          r.Reason = wex.ToString();

          GTrace.TraceE("[MoveFileStream]"+SrcFile+"===>" + NewFile+", failed:"+wex.ToString());
      
      }
      catch(Exception ex){
          r.Reason = ex.ToString();

          GTrace.TraceException("[api][MoveSream]"+SrcFile+"===>" + NewFile, ex);
          GTrace.TraceE("[MoveFileStream]"+SrcFile+"===>" + NewFile+", failed:"+ex.ToString());
      }
      return r;
  }




    /// <summary>
    /// For a real move within one container, a Rename to the destination's RelName is tried first.
    /// If it fails with NOT_FOUND, the destination folder is created instead and that result is
    /// returned; any other failure is returned as is. Copies and cross-container moves go through
    /// RecursiveMoveFolderFiles.
    /// </summary>
    public Result MoveFolder(string SrcFolder, string NewFolder, bool CopyOnly)
    {
        if (!CopyOnly){
            CloudPath dstP = new CloudPath(NewFolder);
            CloudPath srcP = new CloudPath(SrcFolder);

            if (string.Compare(dstP.Container, srcP.Container, true)==0){
                GTrace.TraceI("[MoveFolder][rename]"+SrcFolder+"===>"+dstP.RelName);
                //same container just rename
                Result r = Rename(SrcFolder, dstP.RelName);
                if (r == null){
                    return r;
                }
      
                if (r.Success){
                    return r;
                }
      
                if (r.Reason==FAILED_REASON.NOT_FOUND.ToString()){
                    //create folder
                    GTrace.TraceI("[MoveFolder][rename]"+SrcFolder+"===>"+dstP.RelName + 
                        ", convert create folder");
          
                    return CreateFolder(NewFolder);
                }
      
                return r;
            }
        }

        Result r2 = RecursiveMoveFolderFiles(SrcFolder, NewFolder, CopyOnly);
        if (r2 == null || !r2.Success){
            GTrace.TraceE("[MoveFolder][move]" + SrcFolder + "===>" + NewFolder + ", failed");
        }
        else {
            GTrace.TraceI("[MoveFolder][move]" + SrcFolder + "===>" + NewFolder + ", done");
        }
        return r2;
    }

  /// <summary>
  /// Ensures the destination exists, asks the server to move the folder's files in batches, then
  /// lists the source and handles its entries. When the batch move succeeded, files in the listing
  /// are skipped and only subfolders are handled. When it failed with PATCH_UNSUPPORTED, compared
  /// case-insensitively, each file is also streamed with MoveFileStream. Any other failure stops
  /// the walk and is returned.
  /// </summary>
  public Result RecursiveMoveFolderFiles(string SrcFolder, string NewFolder, bool CopyOnly)
  {
    //for make sure destinated folder is creatd
    Result r = CreateFolder(NewFolder);
    bool fullRecurMove = false;

    if (r == null){
      GTrace.TraceE("[RecursiveMoveFolderFiles][mkdir]"+SrcFolder+"===>"+NewFolder+", failed");
      return r;
    }
    if (!r.Success){
      GTrace.TraceE("[RecursiveMoveFolderFiles][mkdir]"+SrcFolder+"===>"+NewFolder+",  failed:"+r.Reason);
      return r;
    }


    r = MoveFolderFiles(SrcFolder, NewFolder, CopyOnly);
    if (r == null){
      GTrace.TraceE("[RecursiveMoveFolderFiles][movefiles]"+SrcFolder+"===>"+NewFolder+", failed");      
      return r;
    }

    if (!r.Success){
      GTrace.TraceE("[RecursiveMoveFolderFiles][movefiles]"+SrcFolder+"===>"+NewFolder+",  failed:"+r.Reason);

                    
      if (string.Compare(r.Reason, FAILED_REASON.PATCH_UNSUPPORTED.ToString(), true)==0){
        fullRecurMove = true;
      }
      else{
      return r;
      }
    }

    DirResult lst = ListDir(SrcFolder);
    if (lst == null){
      GTrace.TraceE("[RecursiveMoveFolderFiles][dir]"+SrcFolder+"===>"+NewFolder+", failed");      
      // A null listing is reported through the Result from the batch move, with Success forced to
      // false and that result's Reason kept.
      r.Success = false;
      return r;
    }
    if (!lst.Success){
      GTrace.TraceE("[RecursiveMoveFolderFiles][dir]"+SrcFolder+"===>"+NewFolder+",  failed:"+lst.Reason);
      r.Success = false;
      r.Reason = lst.Reason;
      return r;
    }

    // An empty source is not an error; the walk falls through to the delete and to success.
    if (lst.Contents == null || lst.Contents.Count == 0){
      GTrace.TraceW("[RecursiveMoveFolderFiles][dir]"+SrcFolder+"===>"+NewFolder+", no folder");      
    }
    else{
      foreach(FileNode node in lst.Contents){
        if (!node.IsFolder){
          if (!fullRecurMove){
            continue;
          }

          // A SubTask serves as the progress tracker for the streamed copy, with its two
          // parameters holding the destination and source paths.
          SubTask st = new SubTask();
          st.TaskName = "MOVEFILE";
          st.Para1= NewFolder+"/"+node.Key;
          st.Para2 = SrcFolder+"/"+node.Key;

          r = MoveFileStream(st, st.Para2, st.Para1, CopyOnly);
          if (r == null){
            GTrace.TraceE("[RecursiveMoveFolderFiles][movefilestream]"+SrcFolder+"/"+node.Key+"===>"+NewFolder+"/"+node.Key+", failed");
            return r;
          }

          if (!r.Success){
            GTrace.TraceE("[RecursiveMoveFolderFiles][movefilestream]"+SrcFolder+"/"+node.Key+"===>"+NewFolder+"/"+node.Key+", failed:"+r.Success);
            return r;
          }
        }
        else{

          // Subfolders are recursed whether or not the batch move succeeded, so each level creates
          // its own destination, runs its own batch move and deletes its own source.
          r = RecursiveMoveFolderFiles(SrcFolder+"/"+node.Key, NewFolder + "/" + node.Key, CopyOnly);
          if (r == null){
            GTrace.TraceE("[RecursiveMoveFolderFiles][recur]"+SrcFolder+"/"+node.Key+"===>"+NewFolder+"/"+node.Key+", failed");
            return r;
          }
          if (!r.Success){
                        GTrace.TraceE("[RecursiveMoveFolderFiles][recur]"+SrcFolder+"/"+node.Key+"===>"+NewFolder+"/"+node.Key+", failed:"+r.Reason);
            return r;
          }
        }
      }
    }
    // The source is deleted only for a move and only after all entries were handled.
    // DeleteFolder's result is not checked, and success is then set on whichever Result r
    // currently holds.
    if (!CopyOnly){
      //delete src folder
      DeleteFolder(SrcFolder);
    }
    r.Success = true;
    return r;
  }
  
 /// <summary>
 /// Asks XACreateFileUploadSession for an UploadResult for the resolved path and the given hash;
 /// nothing else in this class calls it.
 /// </summary>
 public UploadResult CreateFileUploadSession(string FilePath, string FileHash)
  {
    UploadResult r = new UploadResult();

    PostRequest<UploadResult> req = new PostRequest<user.UploadResult>(
        AccessPoint, "xauploadfile", "XACreateFileUploadSession");
    req.AddHeader("x-glad-token", Token);
    req.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
    
    req.AddPara("FilePath", ResolvePath(FilePath));
    req.AddPara("FileHash", FileHash);
    
    try{
      r = req.Execute();
    }
    catch(Exception ex){
      GTrace.TraceException("[api][UploadSession]"+FilePath, ex);
      r.Reason = ex.Message;
    }
    return r;
  }
  
}

/// <summary>
/// Binds the base operations to the current environment. AccessPoint and Token are read from
/// ClientOSEnv on every access, so a changed session token takes effect on the next request without
/// a new instance. The static initializer creates the single Client instance that all callers
/// share.
/// </summary>
public class StorageClient : ClientCoreSDKBase
{
  static StorageClient mClient = new StorageClient();
  public static StorageClient Client{
      get{
          return mClient;
      }
  }

  public StorageClient(){
  }

  public override string AccessPoint{
      get{
          return ClientOSEnv.AccessPoint;
      }
  }
  
  public override string Token{
      get{
          return ClientOSEnv.SessionToken;
      }
  }
}
}
