/*
 * Exposes file-storage operations (listing, folder create and delete, delete, move, rename, upload
 * and download sessions, metadata and timestamps) over an S3-compatible service reached through
 * AmazonS3Client. Each storage call reads its connection settings from the x-glad-storeconfig
 * header. It maps the request path through the x-glad-altpath header and an optional folder
 * prefix, and builds a new client for that call. Last-modified times are kept in GladDBFileMeta
 * rather than in S3: SetLastModified writes them, and Dir and GetBasicFileInfo read them back over
 * the S3 value. Upload and download methods return session data for a later HTTP request, and a
 * multipart upload spans several calls tied together by the x-glad-uploadpara header.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net;
using System.IO;

using S3Clone.S3;
using S3Clone.S3.Model;
using System.Xml.Serialization;

using System.ServiceModel;
using System.Diagnostics;
using System.Web;
using System.Configuration;

namespace user
{
    #region S3CloneWorker

    /// <summary>
    /// The worker keeps no state besides m_Client, so each call reads fresh headers and does not
    /// depend on an earlier call. The one link between calls is the multipart steps, which get
    /// their upload parameter back through x-glad-uploadpara.
    /// </summary>
    public class S3CloneWorker : VelteZoWorkerInterface3, VelteZoWorkerInterface2, VelteZoWorkerInterface
    {
        /// <summary>
        /// Folders get no separate handling: the timestamp is stored under the folder's path
        /// exactly as a file's would be.
        /// </summary>
        public Result SetFolderLastModified(string path, DateTime d)
        {
            return SetLastModified(path, d);
        }

        /// <summary>
        /// The time is converted to UTC and written in the "u" sortable format, so a local 14:30 in
        /// a UTC+2 zone is stored as the same day's 12:30 with a trailing Z. The key is the real
        /// object path, folder prefix included, which is the same key GetBasicFileInfo uses when it
        /// reads the value back. The S3 object itself is not changed.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result r = new Result();
            path = GetRequestObjectPath(path);

            // Without the storage configuration header nothing can be addressed, so the call stops
            // here with SERVICE_NOT_READY.
            StorageInfo info =  GetInfoFromHeader();
            if (info == null)
            {
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }

            try
            {
                // The client is built and disposed around the path lookup, but GetRealPath ignores
                // it; only the folder prefix shapes the stored key.
                using (AmazonS3Client s3client = GetS3CloneClient(info))
                {
                    string realpath = GetRealPath(path, info, s3client);
                    // Success is whatever the metadata store reports; both catch blocks below only
                    // fill Reason from the exception message.
                    r.Success = GladDBFileMeta.AddOrUpdateFileMeta("s3clone", info.bucket, realpath, d.ToUniversalTime().ToString("u"), "last_modified");
                }
            }
            catch (AmazonS3Exception exSc)
            {
                r.Reason = exSc.Message;
            }
            catch (Exception ex5)
            {
                r.Reason = ex5.Message;
            }

            return r;
        }

        /// <summary>
        /// When null, headers come from the current ASP.NET request; otherwise they come from this
        /// WCF client wrapper. It is set once, in the constructor.
        /// </summary>
        VelteZo.WcfClientLibStorage m_Client = null;

        public S3CloneWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client; 
        }

        /// <summary>
        /// Returns the appSettings value for the name, or null when that key isn't configured.
        /// </summary>
        private string GetTallanorSetting(string name)
        {           
            return ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// In the HttpContext branch the raw header value is URL-decoded here, so callers receive
        /// decoded text, and a missing header comes back as null. In the wrapper branch the value
        /// is whatever m_Client.GetHdr returns.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[name]);
            return m_Client.GetHdr(name);
        }

        /// <summary>
        /// The x-glad-altpath header, when present and non-empty, replaces the path argument
        /// entirely. Either way a single leading slash is stripped, so "/docs/a.txt" becomes
        /// "docs/a.txt" while "//docs" keeps one slash. A null argument with no header returns
        /// null.
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string AlternativePath = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(AlternativePath))
            {
                if (AlternativePath.StartsWith("/"))
                {
                    AlternativePath = AlternativePath.Substring(1);
                }
                return AlternativePath;
            }
            else
            {
                if (DefaultPath != null && DefaultPath.StartsWith("/"))
                {
                    DefaultPath = DefaultPath.Substring(1);
                }
                return DefaultPath;
            }
        }

        /// <summary>
        /// Prepends the configured folder and collapses doubled slashes. Folder "home" with path
        /// "docs/a.txt" gives "home/docs/a.txt", and folder "home/" first gives "home//docs/a.txt",
        /// which becomes "home/docs/a.txt". With no folder the path is returned unchanged. The
        /// client parameter is not read, so this matches the two-argument overload below.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info, AmazonS3Client client)
        {
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                return path;
            }

			path = info.folder + "/" + path;
			path = path.Replace ("//", "/");
            return path;
        }

		private static string GetRealPath(string path, StorageInfo info)
		{
			if (info == null || string.IsNullOrEmpty(info.folder))
			{
				return path;
			}

			path = info.folder + "/" + path;
			path = path.Replace ("//", "/");
			return path;
		}

        /// <summary>
        /// Returns null only when the header is missing, which callers turn into SERVICE_NOT_READY
        /// or a Forbidden status. The header's XML is parsed into a VelteZoDescriptor stored as
        /// GSD. Callers then read bucket, folder, accesspoint, the keys and storageregion from the
        /// returned object, and GSD.DataAtRestEncryption for copies and multipart uploads.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo Info = new StorageInfo();
            string RawStore = GetHdr("x-glad-storeconfig");
            if (RawStore == null)
                return null;
            VelteZoDescriptor Stor = new VelteZoDescriptor();
            Stor.fromXml(RawStore);
            Info.GSD = Stor;
            return Info; 
        }

        static private AmazonS3Client GetS3CloneClient(StorageInfo StorageInfo)
        {
            AmazonS3Config Config = new AmazonS3Config();

            if (string.IsNullOrEmpty(StorageInfo.accesspoint)) {
                return null;
            }

            if (StorageInfo.accesspoint.ToLower().StartsWith("https://"))
            {
                Config.WithCommunicationProtocol(Protocol.HTTPS);
                Config.WithServiceURL(StorageInfo.accesspoint.Substring(8));
            }
            else if (StorageInfo.accesspoint.ToLower().StartsWith("http://"))
            {
                Config.WithCommunicationProtocol(Protocol.HTTP);
                Config.WithServiceURL(StorageInfo.accesspoint.Substring(7));
            }
            else { 
                //For the backward compatitbility.
                Config.WithCommunicationProtocol(Protocol.HTTP);
                Config.WithServiceURL(StorageInfo.accesspoint);
            }
            // The client is built from the stored access key and secret key, together with the
            // protocol and service URL chosen above.
            AmazonS3Client client = new AmazonS3Client(StorageInfo.accesskey, StorageInfo.secretkey, Config);

			// m_NoBucketDNS follows the storageregion field: only the text "true", in any letter
			// case, turns it on, while null, empty or any other value leaves it off.
			if (string.Compare(StorageInfo.storageregion, "true", true) == 0) {
				client.m_NoBucketDNS = true;
			} else {
				client.m_NoBucketDNS = false;
			}

			return client;
        }

        /// <summary>
        /// Lists one level of a folder, subfolders first and then files, as a DirResult that pages
        /// through marker and maxKeys. The "/" delimiter folds nested keys into CommonPrefixes.
        /// Timestamps stored through SetLastModified replace the S3 LastModified for files.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            // GetRequestObjectPath has already removed one leading slash; this removes a second,
            // so "//docs" ends up as "docs".
            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            DirResult dr = new DirResult();
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                dr.Success = false;
                dr.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return dr;
            }
            // A missing or non-numeric smaxKeys leaves maxKeys at 0, and then no limit is sent,
            // leaving the page size to the service.
            int maxKeys = 0;
            int.TryParse(smaxKeys, out maxKeys);

			// Null here means no access point is configured.
			AmazonS3Client client = GetS3CloneClient(StorageInfo);
			if (client == null) {
				dr.Success = false;
				dr.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
				return dr;
			}

                ListObjectsRequest lor = new ListObjectsRequest();
                lor.WithBucketName(StorageInfo.bucket);
                lor.WithDelimiter("/");

                if (!string.IsNullOrEmpty(marker))
                {
                    lor.WithMarker(marker);
                }

                if (maxKeys > 0)
                {
                    lor.WithMaxKeys(maxKeys);
                }

                // The trailing slash makes the prefix match children only: "docs" becomes "docs/",
                // so "docs2/x" is not listed. An empty path stays empty, and GetRealPath then
                // turns it into the folder plus "/", or leaves it empty to list the bucket root.
                if (!string.IsNullOrEmpty(path))
                {
                    path += "/";
                }

                path = GetRealPath(path, StorageInfo);

                // Fetched once for the whole folder before listing. The dictionary is keyed by
                // GladDBFileMeta.HashString of each file name, as looked up in the object loop
                // below. A null dictionary simply skips the override.
                Dictionary<string, string> MetaDataDictionary = GladDBFileMeta.GetFolderMetas("s3clone", StorageInfo.bucket, path, "last_modified");

                // The filter is appended to the S3 prefix only, so results narrow to names
                // starting with it, while dr.Path and the metadata lookup keep the unfiltered
                // folder path.
                string filter = GetHdr("x-glad-dirfilter");
                string newpath = path;

                if (!string.IsNullOrEmpty(filter))
                {
                    newpath = newpath + filter;
                }

                lor.WithPrefix(newpath);

                //Filter
                ListObjectsResponse response = null;

                // The using also covers the early return when ListObjects throws, which hands back
                // the exception message without setting Success.
                using (client)
                {
                    try
                    {
                        response = client.ListObjects(lor);
                    }
                    catch (Exception ex)
                    {
                        dr.Reason = ex.Message;
                        return dr;
                    }

                    using (response)
                    {
                        dr.IsTruncated = response.IsTruncated;
                        // NextMarker is URL-encoded before it reaches the caller, and a null or
                        // empty marker is passed through unchanged. IsTruncated tells the caller
                        // whether another page exists.
                        dr.Marker = response.NextMarker;
                        if (!string.IsNullOrEmpty(dr.Marker))
                        {
                            dr.Marker = System.Web.HttpUtility.UrlEncode(response.NextMarker);
                        }
                        
                        dr.Path = path;
                        dr.Contents = new List<FileNode>();

                        // Records the keys of subfolder nodes already added from CommonPrefixes,
                        // so that zero-size folder marker objects below don't add a second node
                        // for the same name.
                        Dictionary<string, string> DirNames = new Dictionary<string, string>();
                        //prevent duplicate key name
                        foreach (string dir in response.CommonPrefixes)
                        {
                            FileNode f = new FileNode(dir);
                            if (!string.IsNullOrEmpty(f.Key))
                            {
                                DirNames.Add(f.Key, f.Key);
                                dr.Contents.Add(f);
                            }
                        }

                        // With folderonly the file objects in the page are skipped, so the result
                        // holds only the CommonPrefixes nodes.
                        if (folderonly)
                        {
                            dr.Success = true;
                            return dr;
                        }

                        foreach (S3Object obj in response.S3Objects)
                        {
                            FileNode fn = new FileNode();

                            //Skip the root path, for the Root object
                            if (obj.Key == path) continue;

                            // ObjKey is cut down to the part after the last slash:
                            // "home/docs/a.txt" becomes "a.txt", and a key ending in "/" becomes
                            // empty.
                            string ObjKey = obj.Key;
                            int i = ObjKey.LastIndexOf("/");
                            if (i >= 0)
                            {
                                ObjKey = ObjKey.Substring(i + 1);
                            }

                            //Avoid XmlValidation
                            if (ObjKey.Length == 0 && obj.Size == 0)
                            {
                                // An empty name with zero size marks a folder object such as
                                // "home/docs/sub/". The trailing slash is dropped, the last
                                // segment "sub" is taken, and a folder node is added unless
                                // DirNames already holds that name. Either way the object is not
                                // added as a file. An empty name on a non-empty object falls to
                                // the file branch instead.
                                if (obj.Key.EndsWith("/"))
                                {
                                    string Temp = obj.Key.Substring(0, obj.Key.Length - 1);
                                    string[] Parts = Temp.Split(new char[]{'/'});
                                    string foldername = Parts[Parts.Length - 1];
                                    if (!DirNames.ContainsKey(foldername))
                                    {
                                        //Folder node, not file node
                                        FileNode f = new FileNode(foldername);
                                        if (!string.IsNullOrEmpty(f.Key))
                                        {
                                            dr.Contents.Add(f);
                                        }
                                    }
                                }
                                continue;
                            }
                            else
                            {
                                // File nodes start from the S3 values. IsFolder can only be true
                                // here for a non-empty object whose key ends in "/", that is, one
                                // whose name came out empty.
                                fn.ETag = obj.ETag;
                                fn.Key = ObjKey;
                                fn.LastModified = obj.LastModified;
                                fn.Size = obj.Size;
                                fn.IsFolder = obj.Key.EndsWith("/");
                                try
                                {
                                    //x-gmeta-encode is not working because of the xml utf-8 encoding
                                    //Use Hash here
                                
                                    if (MetaDataDictionary != null) //Use Cache
                                    {
                                        // The lookup key is the hash of the short name, not the
                                        // full key. A stored non-empty value replaces the S3
                                        // timestamp, and any exception during the lookup is
                                        // ignored so the S3 value stays.
                                        string HashKey = GladDBFileMeta.HashString(fn.Key);
                                        if (MetaDataDictionary.ContainsKey(HashKey))
                                        {
                                            string LastModifield = MetaDataDictionary[HashKey];
                                            if (!string.IsNullOrEmpty(LastModifield))
                                                fn.LastModified = LastModifield;
                                        }
                                    }
                                }
                                catch (Exception )
                                { 
                                }

                                // Zero-size keys ending in the 9-character "_$folder$" become
                                // folder nodes: "photos_$folder$" gives a folder "photos". A key
                                // that is exactly "_$folder$" is dropped, and a non-empty object
                                // with that suffix is listed as a plain file.
                                if (fn.Size == 0 && fn.Key.EndsWith("_$folder$"))
                                {
                                    if (fn.Key.Length > 9)
                                    {
                                        fn.Key = fn.Key.Substring(0, fn.Key.Length - 9);
                                        //avoid possible duplicate added over previous,otherwise we will see dup
                                        bool DupFound = false;
                                        // The trimmed name is compared with each raw
                                        // CommonPrefixes string, and a match suppresses the extra
                                        // folder node.
                                        foreach (string dir in response.CommonPrefixes)
                                        {
                                            if (fn.Key == dir)
                                            {
                                                DupFound = true;
                                                break;
                                            }
                                        }

                                        if (!DupFound)
                                        {
                                            //Folder node, not file node
                                            FileNode theNode = new FileNode(fn.Key);
                                            dr.Contents.Add(theNode);
                                        }
                                    }
                                }
                                else
                                {
                                    dr.Contents.Add(fn);
                                }
                            }
                        }
                        dr.Success = true;
                    }
                }

            return dr;
            
        }

        /// <summary>
        /// The folder itself is created by MkdirInternal, which takes the storage info directly;
        /// this wrapper only resolves the path and reads the header.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result r = new Result();
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }

            return MkdirInternal(path, StorageInfo);
        }
        /// <summary>
        /// Deletes a folder only when it has no subfolders. It removes up to 100 objects directly
        /// under the folder and then its "path/" marker object. Nothing is deleted when a subfolder
        /// exists.
        /// </summary>
        public Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);

            Result r = new Result();
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }
            try
            {

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					r.Success = false;
					r.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return r;
				}

                // A single listing page of at most 100 keys is read, and maxKeys then also counts
                // the deletions below.
                int maxKeys = 100;

                ListObjectsRequest lor = new ListObjectsRequest();
                lor.WithBucketName(StorageInfo.bucket);
                lor.WithDelimiter("/");
                lor.WithMaxKeys(maxKeys);
                lor.WithPrefix(GetRealPath(path, StorageInfo) + "/");

                //Filter
                ListObjectsResponse response = client.ListObjects(lor);

                //Contains folder
                if (response.CommonPrefixes != null && response.CommonPrefixes.Count != 0)
                {
                    // Any CommonPrefixes entry means a nested folder, so the call fails with
                    // FOLDER_NOT_EMPTY before any object is deleted.
                    r.Success = false;
                    r.Reason = FAILED_REASON.FOLDER_NOT_EMPTY.ToString("f");
                    return r;
                }

                // The listing includes the folder's own marker "path/" when it exists, so the
                // marker can be deleted in this loop too.
                foreach (S3Object obj in response.S3Objects)
                {
                    DeleteObjectRequest dor_i = new DeleteObjectRequest();
                    dor_i.WithBucketName(StorageInfo.bucket);
                    dor_i.WithKey(obj.Key);
                    DeleteObjectResponse dr = client.DeleteObject(dor_i);

                    // After the 100th deletion the method stops with DELETE_FOLDER_NOT_EMPTY_2 and
                    // skips the marker deletion. With three objects, maxKeys drops from 100 to 97
                    // and the marker delete below runs.
                    maxKeys--;

                    //We can remove a lot of files within a single delete operation
                    //Maximum we delete is maxKeys
                    if (maxKeys <= 0)
                    {
                        r.Success = false;
                        r.Reason = FAILED_REASON.DELETE_FOLDER_NOT_EMPTY_2.ToString("f");
                        return r;
                    }
                }

                // The marker key is deleted explicitly after the loop, which also covers a folder
                // whose listing returned no objects.
                DeleteObjectRequest dor = new DeleteObjectRequest();
                dor.WithBucketName(StorageInfo.bucket);
                dor.WithKey(GetRealPath(path, StorageInfo) + "/");
                DeleteObjectResponse drr = client.DeleteObject(dor);
                r.Success = true;
            }
            catch (Exception e)
            {
                r.Reason = e.Message;
            }

            return r;
        }

        /// <summary>
        /// Deletes one object at the resolved key; Success means DeleteObject returned without
        /// throwing.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result r = new Result();

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					r.Success = false;
					r.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return r;
				}

                // HeadFileSize sends a metadata request first; its failures are logged inside it
                // and don't stop the delete.
                long deletedFileSize = HeadFileSize(path, StorageInfo, client);
                DeleteObjectRequest dor = new DeleteObjectRequest();
                dor.WithBucketName(StorageInfo.bucket);
                dor.WithKey(GetRealPath(path, StorageInfo));
                DeleteObjectResponse drr = client.DeleteObject(dor);
                r.Success = true;
            }
            catch (Exception e)
            {
                r.Reason = e.Message;
            }

            return r;
        }

        /// <summary>
        /// Copies a file to newname in the same bucket and, unless copyonly, then deletes the
        /// source through DeleteFile. newname goes through GetRealPath only, not the x-glad-altpath
        /// mapping, so it is relative to the configured folder.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result r = new Result();

            if (string.IsNullOrEmpty(newname))
            {
                r.Reason = "Parameter missing";
                return r;
            }

            // The unresolved argument is kept for DeleteFile, which applies GetRequestObjectPath
            // and GetRealPath itself. Passing the resolved path instead would add the folder
            // prefix twice, as "home/home/a.txt".
            string File_with_Altpath = File;
            File = GetRequestObjectPath(File);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }
            File = GetRealPath(File, StorageInfo);
            newname = GetRealPath(newname, StorageInfo);

            try
            {
                using (AmazonS3Client client = GetS3CloneClient(StorageInfo))
                {
                    CopyObjectRequest copyrequest = new CopyObjectRequest();
                    copyrequest.WithSourceBucket(StorageInfo.bucket);
                    copyrequest.WithDestinationBucket(StorageInfo.bucket);
                    copyrequest.WithSourceKey(File);
                    copyrequest.WithDestinationKey(newname);

                    //Turn on encryption based on configuration
                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        System.Diagnostics.Trace.WriteLine("[S3CloneWorker]Enable Dare");
                        copyrequest.WithServerSideEncryptionMethod(ServerSideEncryptionMethod.AES256);
                    }

                    CopyObjectResponse copyresponse = client.CopyObject(copyrequest);
                    if (copyresponse != null)
                    {
                        //Success
                        if (copyresponse.ResponseXml.IndexOf("<Error>") == -1)
                        {
                            if (copyonly)
                            {
                                r.Success = true;
                            }
                            else 
                            {
                                // For a move, the final result is DeleteFile's result, so a failed
                                // delete reports failure even though the copy now exists.
                                r = DeleteFile(File_with_Altpath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This exact exception message is handled like the success path. Any other
                // exception's message becomes the Reason.
                if (ex.Message == "There is an error in XML document (2, 2).")
                {
                    //The file mabe use - or space in name which not following S3 name convention but still go thru.
                    //Thrown exception anyway, we assume S3 sdk needs fix on this
                    //Got to assume success
                    try
                    {
                        if (copyonly)
                        {
                            r.Success = true;
                        }
                        else
                        {
                             r = DeleteFile(File_with_Altpath);
                        }
                    }
                    catch (Exception ex1)
                    {
                        r.Reason = ex1.Message;
                    }
                }
                else
                {
                    r.Reason = ex.Message;
                }
            }

            return r;
        }

        #region FolderMove
        //New Option, requires to handle special Amazon problem with more flexibility
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            //Read from first, delete from the last, cannot create before read or doing half of it
            Result r = new Result();
            //Prepare to delete folder
            string pathToCreate = Folder;
            // Moves or copies only the objects directly under the folder, one copy and optional
            // delete each, leaving nested folders and the folder marker untouched. pathToCreate
            // keeps the path after x-glad-altpath mapping but before the folder prefix, because
            // DeleteFileEx adds that prefix itself. An empty newname fails with "Parameter
            // missing" before any header is read.
            if (string.IsNullOrEmpty(newname))
            {
                r.Reason = "Parameter missing";
                return r;
            }

            Folder = GetRequestObjectPath(Folder);
            pathToCreate = Folder;

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }
            // Folder and newname now carry the folder prefix; newname skips the x-glad-altpath
            // mapping.
            Folder = GetRealPath(Folder, StorageInfo);
            newname = GetRealPath(newname, StorageInfo);
            try
            {
                using (AmazonS3Client client = GetS3CloneClient(StorageInfo))
                {
                    string keyToMove;
                    string keyToCreate;
                    int count = 0;

                    ListObjectsRequest lor = new ListObjectsRequest();
                    lor.WithBucketName(StorageInfo.bucket);
                    lor.WithDelimiter("/");
                    // One listing request with delimiter "/" and no marker, so only the first page
                    // of direct children is processed.
                    lor.WithPrefix(Folder + "/");
                    ListObjectsResponse response = client.ListObjects(lor);
                    foreach (S3Object obj in response.S3Objects)
                    {
                        //Move not support for wildchar
                        if (obj.Key == Folder || obj.Key == Folder + "/") continue;

                        //Subpath like sub/sub
                        int a = obj.Key.LastIndexOf('/');
                        // The name after the last slash is joined to both folders: child
                        // "home/a/x.txt", moving from "home/a" to "home/b", is copied to
                        // "home/b/x.txt".
                        string currentName = obj.Key.Substring(a + 1);

                        keyToMove = (Folder + "/" + currentName);
                        keyToCreate = (newname + "/" + currentName);
                        CopyObjectRequest copyrequest = new CopyObjectRequest();
                        copyrequest.WithSourceBucket(StorageInfo.bucket);
                        copyrequest.WithDestinationBucket(StorageInfo.bucket);
                        copyrequest.WithSourceKey(keyToMove);
                        copyrequest.WithDestinationKey(keyToCreate);

                        if (StorageInfo.GSD.DataAtRestEncryption)
                        {
                            System.Diagnostics.Trace.WriteLine("[S3CloneWorker]Enable Dare");
                            copyrequest.WithServerSideEncryptionMethod(ServerSideEncryptionMethod.AES256);
                        }

                        //Needed to hanlde Amazon Exception when the file name is using special chars
                        bool TreatAsSuccess = false;
                        try
                        {
                            CopyObjectResponse copyresponse = client.CopyObject(copyrequest);
                            if (copyresponse != null)
                            {
                                //Success
                                if (copyresponse.ResponseXml.IndexOf("<Error>") == -1)
                                    TreatAsSuccess = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // As in MoveFile, this one message counts as a successful copy. Any
                            // other exception aborts the whole move with its message, and objects
                            // already moved stay moved.
                            if (ex.Message == "There is an error in XML document (2, 2).")
                            {
                                TreatAsSuccess = true;
                            }
                            else
                            {
                                r.Reason = ex.Message;
                                r.Success = false;
                                return r;
                            }
                        }

                        if (TreatAsSuccess)
                        {
                            //obj.Key has the prefix but not start from the beinning
                            if (!copyonly)
                            {
                                // The delete uses the unprefixed pathToCreate because DeleteFileEx
                                // applies GetRealPath itself. A failed delete ends the move and
                                // returns that result.
                                r = DeleteFileEx(pathToCreate + "/" + currentName);
                                if (!r.Success) return r;
                            }
                        }
                        else
                        {
                            r.Success = false;
                            r.Reason = "Failed to copy";
                            return r;
                        }

                        count++;
                        // A move stops after 51 objects with MOVE_FOLDER_NOT_COMPLETE, and objects
                        // handled so far stay at the target and are gone from the source.
                        // Copy-only runs have no such limit.
                        if ((count > 50) && (!copyonly))
                        {
                            r.Success = false;
                            r.Reason = FAILED_REASON.MOVE_FOLDER_NOT_COMPLETE.ToString();
                            return r;
                        }
                    }
                }
                // Also reached when the folder had no direct children, so an empty folder "moves"
                // successfully without any request beyond the listing.
                r.Success = true;
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
            }

            return r;
        }
        #endregion

        /// <summary>
        /// Renames a file or an empty folder inside its parent folder by copy, check and delete.
        /// The new name comes from x-glad-newname when that header is set, URL-decoded here on top
        /// of any decoding GetHdr already did.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result r = new Result();

            string newname = GetHdr("x-glad-newname");
            if (!string.IsNullOrEmpty(newname))
            {
                name = HttpUtility.UrlDecode(newname);
            }

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f"); ;
                return r;
            }
            path = GetRealPath(path, StorageInfo);

            // From is the trailing-slash form used to spot the folder among CommonPrefixes; for a
            // path without a parent it stays the whole path plus "/".
            string From = path + "/";//not folder

            try
            {
                // With path "home/docs/old" and name "new", i is 9, To becomes "home/docs/new" and
                // From becomes "old/". A path with no slash, or only a slash at index 0, keeps To
                // equal to the bare name.
                int i = path.LastIndexOf('/');
                string To = name;
                if (i > 0)
                {
                    To = path.Substring(0, i + 1) + name;
                    From = path.Substring(i + 1) + "/";
                }

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					r.Success = false;
					r.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return r;
				}

                bool IsFolder = false;
                //Check if the source is folder or not
                ListObjectsRequest lor = new ListObjectsRequest();
                lor.WithBucketName(StorageInfo.bucket);
                lor.WithDelimiter("/");
                // The prefix has no trailing slash, so siblings that share its start, such as
                // "old" and "older", are listed too; the checks below pick out the exact one.
                lor.WithPrefix(path);

                ListObjectsResponse response = client.ListObjects(lor);
                if (response.CommonPrefixes.Count > 0)
                {
                    for (int j = 0; j < (response.CommonPrefixes.Count); j++)
                    {
                        string folder = response.CommonPrefixes[j];
                        // A prefix equal to From matches directly. Otherwise the last From.Length
                        // characters must equal From and the part before them must end in "/".
                        // "home/docs/old/" gives diff 10, first part "home/docs/" and second part
                        // "old/", so it is a folder. "home/docs/older/" splits into first part
                        // "home/docs/ol" and is skipped.
                        if (folder.Length < From.Length) continue;
                        if (folder == From)
                        {
                            IsFolder = true;
                            break;
                        }
                        else
                        {
                            //Special case for folder prefix path .AA/
                            //Here is very tricky part
                            //Amazon ListObject CommonPrefixes cannot block .
                            //so we need to ignore .AA which is the same as .BB
                            int diff = (folder.Length - From.Length);
                            string firstPart = folder.Substring(0, diff);
                            if (!firstPart.EndsWith("/"))
                            {
                                continue;
                            }
                            string secondPart = folder.Substring(diff);
                            if (secondPart == From)
                            {
                                IsFolder = true;
                                break;
                            }
                        }
                    }
                }

                //this check avoid, Folder -> Foolder which Contianes Folder
                if (!IsFolder)
                {
                    // When no prefix matched, the objects are checked. A key ending in "/" whose
                    // last segment equals the path's last segment marks a folder, while a plain
                    // object with that name ends the search and leaves it a file.
                    string[] folders = path.Split(new char[]{'/'});
                    foreach (S3Object obj in response.S3Objects)
                    { 
                        if (obj.Key.EndsWith("/"))
                        {
                            string Temp = obj.Key.Substring(0, obj.Key.Length - 1);
                            string[] Parts = Temp.Split(new char[]{'/'});
                            string foldername = Parts[Parts.Length - 1];
                            if (foldername == folders[folders.Length - 1])
                            {
                                IsFolder = true;
                                break;
                            }
                        }
                        else
                        {
                            string[] Parts = obj.Key.Split(new char[] { '/' });
                            string filename = Parts[Parts.Length - 1];
                            if (filename == folders[folders.Length - 1])
                            {
                                break;
                            }
                        }
                    }
                }
                Trace.WriteLine("[s3clone]Rename, find original:" + path + "," + name);

                // Only empty folders can be renamed. Any subfolder, or more than one object, fails
                // with FOLDER_NOT_EMPTY, and a single object other than the "path/" marker fails
                // with RENAME_FOLDER_NOT_EMPTY. No objects at all, or only the marker, lets the
                // rename go on.
                if (IsFolder)
                {
                    string newpath = path;
                    if (!newpath.EndsWith("/"))
                    {
                        newpath += "/";
                    }

                    //Special for the folder, check does the target folder is empty
                    ListObjectsRequest lor1 = new ListObjectsRequest();
                    lor1.WithBucketName(StorageInfo.bucket);
                    lor1.WithDelimiter("/");
                    lor1.WithPrefix(newpath);

                    ListObjectsResponse response1 = client.ListObjects(lor1);
                    if ((response1.CommonPrefixes.Count > 0) || (response1.S3Objects.Count > 1))
                    {
                        r.Success = false;
                        r.Reason = FAILED_REASON.FOLDER_NOT_EMPTY.ToString("f");
                        return r;
                    }
                    else if ((response1.CommonPrefixes.Count == 0) && (response1.S3Objects.Count == 1)) 
                    {
                        if (response1.S3Objects[0].Key == newpath) { //Empty Folder
                        }
                        else {
                            r.Success = false;
                            r.Reason = FAILED_REASON.RENAME_FOLDER_NOT_EMPTY.ToString();
                            return r;                            
                        }
                    }
                }

                //Check does the new name exist already
                ListObjectsRequest lor2 = new ListObjectsRequest();
                lor2.WithBucketName(StorageInfo.bucket);
                lor2.WithDelimiter("/");
                // The target is looked up by prefix, so for a file any existing key that begins
                // with To, such as "new.txt" when To is "new", counts as taken and fails with
                // RENAME_OBJECT_EXIST. For a folder, To plus "/" is the prefix.
                if (IsFolder)
                {

                    string newobjectname = To;
                    if (!newobjectname.EndsWith("/"))
                    {
                        newobjectname = To + "/";
                        lor2.WithPrefix(newobjectname);
                    }
                }
                else
                {
                    lor2.WithPrefix(To);
                }

                //Filter
                ListObjectsResponse response2 = client.ListObjects(lor2);
                if (response2.CommonPrefixes.Count > 0 || response2.S3Objects.Count > 0)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.RENAME_OBJECT_EXIST.ToString();
                    return r;
                }


                Trace.WriteLine("[s3clone]Rename, copy:" + path + "," + name);

                CopyObjectRequest copyrequest = new CopyObjectRequest();
                copyrequest.WithSourceBucket(StorageInfo.bucket);
                copyrequest.WithDestinationBucket(StorageInfo.bucket);
                // A folder is copied and later deleted as its single marker key "path/", which is
                // all the emptiness check above allows it to hold.
                if (IsFolder)
                {
                    copyrequest.WithSourceKey(path + "/");
                    copyrequest.WithDestinationKey(To + "/");
                }
                else
                {
                    copyrequest.WithSourceKey(path);
                    copyrequest.WithDestinationKey(To);
                }

                // Copy exceptions are only logged; the listing below decides whether the copy took
                // place.
                try { 
                    CopyObjectResponse copyresponse = client.CopyObject(copyrequest);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[s3clone]Rename, copy excep:" + path + "," + name + ex.Message);
                }

                //Check is it success?
                ListObjectsRequest lor3 = new ListObjectsRequest();
                // The earlier check found nothing under To, so any key or prefix found now came
                // from this copy. Finding none fails with "rename copy failed" and leaves the
                // source in place.
                lor3.WithBucketName(StorageInfo.bucket);
                lor3.WithDelimiter("/");
                lor3.WithPrefix(To);

                //Filter
                ListObjectsResponse response3 = client.ListObjects(lor3);
                if (response3.CommonPrefixes.Count == 0 && response3.S3Objects.Count == 0)
                {
                    r.Success = false;
                    r.Reason = "rename copy failed";
                    return r;
                }
                
                {
                    // The source is deleted only after the copy has been seen at the target, so a
                    // failed copy does not remove the original.
                    DeleteObjectRequest dor = new DeleteObjectRequest();
                    dor.WithBucketName(StorageInfo.bucket);
                    if (IsFolder)
                    {
                        dor.WithKey(path + "/");
                    }
                    else
                    {
                        dor.WithKey(path);
                    }
                    Trace.WriteLine("[s3clone]Rename, before delete:" + path + "," + name);
                    client.DeleteObject(dor);
                    r.Success = true;
                }
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                Trace.WriteLine("[s3clone]Rename,excep:" + path + "," + name + "," + ex.Message);
            }

            return r;
        }

        /// <summary>
        /// Refuses html4browser clients, then asks the client library for a download session at the
        /// resolved key. The returned DownloadResult replaces dr and is passed back as it is.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            string UserAgent = GetHdr("x-glad-useragent");
            DownloadResult dr = new DownloadResult();
            if (UserAgent != null)
            {
                if (UserAgent == "html4browser")
                {
                    dr.Success = false;
                    dr.Reason = FAILED_REASON.SERVICE_NOT_SUPPORT_THIRDPARTTY_STORAGE.ToString("f");
                    return dr;
                }
            }

            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            // Missing storage configuration is reported as a Forbidden status rather than through
            // Reason.
            if (StorageInfo == null)
            {
                dr.Success = false;
                dr.StatusCode = HttpStatusCode.Forbidden;
                return dr;
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					dr.Success = false;
					dr.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return dr;
				}

                GetObjectRequest gor = new GetObjectRequest();
                gor.WithBucketName(StorageInfo.bucket);
                gor.WithKey(GetRealPath(path, StorageInfo));

                dr = client.GetObjectCreateSession(gor);
            }
            catch (Exception e)
            {
                // Exceptions map to BadRequest, with the message in both StatusDescription and
                // Reason.
                dr.StatusCode = HttpStatusCode.BadRequest;
                dr.StatusDescription = e.Message;
                dr.Success = false;
                dr.Reason = e.Message;
            }

            return dr;
        }

        /// <summary>
        /// Chooses among a multipart step (initiate or part), multipart completion, or a single PUT
        /// session, based on the x-glad-uploadcap header. An "s3multipart" call returns directly
        /// when it succeeds or when no x-glad-uploadpara is set. Otherwise it goes on to the
        /// "s3partcomplete" check and, failing that, to the single PUT path.
        /// </summary>
        public UploadResult UploadFile(string path,string useragent)
        {
            string UploadCap = GetHdr("x-glad-uploadcap");
            if (!string.IsNullOrEmpty(UploadCap))//HTML5 protocol allow CAP
            {
                if (UploadCap.IndexOf("s3multipart") != -1)
                {
                    UploadResult ResultT = MultiPartUploadFile(path);
                    string ForServerCompatibilityParameter = GetHdr("x-glad-uploadpara");
                    if (string.IsNullOrEmpty(ForServerCompatibilityParameter) || ResultT.Success) return ResultT;
                    //continue the previous
                }
                if (UploadCap.IndexOf("s3partcomplete") != -1)
                {
                    return CompletePartUploadFile(path);
                }
            }

            UploadResult r = new UploadResult();
            // Set before any early return on the single-PUT path, and set again after the session
            // call replaces r.
            r.IsHomeDirectory = true;
            path = GetRequestObjectPath(path);

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Status = HttpStatusCode.Forbidden.ToString();
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }

            try
            {
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					r.Success = false;
					r.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return r;
				}
                // Status "continue" and Success are set before the user-agent check, so an
                // html4browser client gets Status "continue" with Success false and the refusal
                // reason.
                r.Status = "continue";
                r.Success = true;
                //set it success for continue and Safari mobile
                if (useragent != null)
                {
                    if (useragent == "html4browser")
                    {
                        r.Success = false;
                        r.Reason = FAILED_REASON.SERVICE_NOT_SUPPORT_THIRDPARTTY_STORAGE.ToString("f");
                        return r;
                    }
                }
                   
                PutObjectRequest por = new PutObjectRequest();
                por.WithBucketName(StorageInfo.bucket);
                por.WithKey(GetRealPath(path, StorageInfo));
                // The content type from x-glad-contenttype, when sent, is added to the PUT
                // request; no encryption option is set on this path.
                string ContentType = GetHdr("x-glad-contenttype");
                if (!string.IsNullOrEmpty(ContentType))
                {
                    por.WithContentType(ContentType);
                }
                r = client.PutObjectCreateSession(por);
                r.IsHomeDirectory = true;
                if (r.Success)
                {
                    // For a DO_HTTP_PUT step, each of Content-Type, Content-MD5 and Date missing
                    // from Meta (names compared case-insensitively) is added with an empty value.
                    // The Content-Type and Date placeholders go into Meta and the Content-MD5 one
                    // into Para, while the presence check looks at Meta only.
                    if (r.NextStep == NEXT_STEP.DO_HTTP_PUT.ToString("f"))
                    {
                        bool HasContentType = false;
                        bool HasMD5 = false;
                        bool HasDate = false;
                        foreach (NamedValue nv in r.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                HasContentType = true;
                                continue;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                HasMD5 = true;
                                continue;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                HasDate = true;
                                continue;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        if (!HasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            //An important thing for the Amazon present signature, the Content-Type has to be empty
                            nv.Value = "";
                            r.Meta.Add(nv);
                        }
                        if (!HasMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            r.Para.Add(nv);
                        }
                        if (!HasDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            r.Meta.Add(nv);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // On an exception the message is carried in NextStep, not in Reason.
                r.Status = "fail";
                r.Success = false;
                r.NextStep = e.Message;
            }

            return r;
        }

        /// <summary>
        /// Reports whether the object exists, with size, ETag and last-modified time taken from a
        /// metadata request.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo r = new BasicFileInfo();
                        
            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }
            try
            {                
                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					r.Success = false;
					r.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return r;
				}

                GetObjectMetadataRequest gomr = new GetObjectMetadataRequest();
                gomr.WithBucketName(StorageInfo.bucket);
                gomr.WithKey(GetRealPath(path, StorageInfo));

                GetObjectMetadataResponse response = client.GetObjectMetadata(gomr);
                r.Success = true;
                r.FileExist = true;
                r.Size = response.ContentLength;
                r.ETag = response.ETag;
                r.LastModified = response.Headers["Last-Modified"];
                //Stored last modified time from the database overrides the header
                string LastModified = GladDBFileMeta.GetFileMeta("s3clone", StorageInfo.bucket, gomr.Key, "last_modified");
                if (!string.IsNullOrEmpty(LastModified))
                    r.LastModified = LastModified;
            }
            catch (AmazonS3Exception )
            {
                //Not found
                r.Success = true;
                // Any AmazonS3Exception, not only not-found, is reported as Success with FileExist
                // false. Other exceptions, including ones from the metadata store, give Success
                // false with the message.
                r.FileExist = false;
            }
            catch (Exception e)
            {
                r.Success = false;
                r.Reason = e.Message;
            }

            return r;
        }

        /// <summary>
        /// Fixed capability flags: file moves and file and folder timestamps are reported as
        /// supported.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();
            info.FileMove = true;
            info.Success = true;
            info.SetFolderTimeStamp = true;
            info.SetTimeStamp = true;
            return info;
        }

        #region MultipartMoreAPI
        /// <summary>
        /// Finishes a multipart upload, using the whole x-glad-uploadpara value as the upload id.
        /// Without that header a new UploadResult is returned and no request is made.
        /// </summary>
        public UploadResult CompletePartUploadFile(string path)
        {
            string up = GetHdr("x-glad-uploadpara");
            UploadResult Result = new UploadResult();
            if (string.IsNullOrEmpty(up)) return Result;

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result.Status = HttpStatusCode.Forbidden.ToString();
                return Result;
            }

            try
            {
                using (AmazonS3Client client = GetS3CloneClient(StorageInfo))
                {
                    string ContentType = GetHdr("x-glad-contenttype");

                    CompleteMultipartUploadRequest cmur = new CompleteMultipartUploadRequest();
                    cmur.WithBucketName(StorageInfo.bucket);
                    cmur.WithKey(GetRealPath(path, StorageInfo));
                    cmur.WithUploadId(up);
                    // The session result replaces Result; its Meta and Para then get the same
                    // empty Content-Type, Content-MD5 and Date placeholders as in UploadFile.
                    Result = client.CompletetMultiPartCreateSession(cmur);

                    Result.IsHomeDirectory = true;
                    if (Result.Success)
                    {
                        bool HasContentType = false;
                        bool HasMD5 = false;
                        bool HasDate = false;
                        foreach (NamedValue nv in Result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                HasContentType = true;
                                continue;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                HasMD5 = true;
                                continue;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                HasDate = true;
                                continue;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        if (!HasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            //An important thing for the Amazon present signature, the Content-Type has to be empty
                            nv.Value = "";
                            Result.Meta.Add(nv);
                        }
                        if (!HasMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            Result.Para.Add(nv);
                        }
                        if (!HasDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            Result.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors set Status "fail" and put the message in NextStep, leaving Success as the
                // result already had it.
                Result.Status = "fail";
                Result.NextStep = e.Message;
            }

            return Result;
        }

        /// <summary>
        /// The parameter is split on ';'. Element 0 is parsed as the part number and element 2 is
        /// the upload id, while element 1 is not read, so "3;x;abc" sends part 3 of upload "abc".
        /// Fewer than three elements returns a new UploadResult without any request.
        /// </summary>
        public UploadResult UploadFilePart(string up, string path)
        {
             UploadResult Result = new UploadResult();
             string[] ups = up.Split(new char[] { ';' });
             if(ups.Length <3)
                 return Result;
             path = GetRequestObjectPath(path);
             StorageInfo StorageInfo = GetInfoFromHeader();
            
             if (StorageInfo == null)
            {
                Result.Status = HttpStatusCode.Forbidden.ToString();
                return Result;
            }

            try
            {
                using (AmazonS3Client client = GetS3CloneClient(StorageInfo))
                {
                    string ContentType = GetHdr("x-glad-contenttype");

                    UploadPartRequest upr = new UploadPartRequest();
                    upr.WithBucketName(StorageInfo.bucket);
                    upr.WithKey(GetRealPath(path, StorageInfo));
                    // A non-numeric part number throws here and is reported through the catch as
                    // Status "fail".
                    upr.WithPartNumber(int.Parse(ups[0]));
                    upr.WithUploadId(ups[2]);
                    Result = client.UploadPartCreateSession(upr);

                    Result.IsHomeDirectory = true;
                    if (Result.Success)
                    {
                        bool HasContentType = false;
                        bool HasMD5 = false;
                        bool HasDate = false;
                        foreach (NamedValue nv in Result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type")
                            {
                                HasContentType = true;
                                continue;
                            }
                            else if (nv.Name.ToLower() == "content-md5")
                            {
                                HasMD5 = true;
                                continue;
                            }
                            else if (nv.Name.ToLower() == "date")
                            {
                                HasDate = true;
                                continue;
                            }
                            else
                            {
                                continue;
                            }
                        }
                        if (!HasContentType)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-Type";
                            //An important thing for the Amazon present signature, the Content-Type has to be empty
                            nv.Value = "";
                            Result.Meta.Add(nv);
                        }
                        if (!HasMD5)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Content-MD5";
                            nv.Value = "";
                            Result.Para.Add(nv);
                        }
                        if (!HasDate)
                        {
                            NamedValue nv = new NamedValue();
                            nv.Name = "Date";
                            nv.Value = "";
                            Result.Meta.Add(nv);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Result.Status = "fail";
                Result.NextStep = e.Message;
            }

            return Result;
        }

        /// <summary>
        /// Either starts a multipart upload or, when x-glad-uploadpara is present, hands that value
        /// to UploadFilePart to upload one part. Starting an upload passes the content type from
        /// x-glad-contenttype and, when data-at-rest encryption is on, AES256 server-side
        /// encryption.
        /// </summary>
        public UploadResult MultiPartUploadFile(string path)
        {
            UploadResult Result = new UploadResult();
            string PartUploadParameter = GetHdr("x-glad-uploadpara");
            if (!string.IsNullOrEmpty(PartUploadParameter))
            {
                return UploadFilePart(PartUploadParameter, path);
            }

            path = GetRequestObjectPath(path);
            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                Result.Status = HttpStatusCode.Forbidden.ToString();
                return Result;
            }
            try
            {
                using (AmazonS3Client client = GetS3CloneClient(StorageInfo))
                {
                    string ContentType = GetHdr("x-glad-contenttype");

                    InitiateMultipartUploadRequest imur = new InitiateMultipartUploadRequest();
                    imur.WithBucketName(StorageInfo.bucket);
                    imur.WithKey(GetRealPath(path, StorageInfo));
                    if (!string.IsNullOrEmpty(ContentType))
                        imur.WithContentType(ContentType);

                    if (StorageInfo.GSD.DataAtRestEncryption)
                    {
                        System.Diagnostics.Trace.WriteLine("[S3CloneWorker]Enable Dare");
                        imur.WithServerSideEncryptionMethod(ServerSideEncryptionMethod.AES256);
                    }

                    Result = client.InitMultiPartCreateSession(imur);

                    // Same placeholder handling as UploadFile: a missing Content-Type or Date goes
                    // into Meta with an empty value, and a missing Content-MD5 into Para.
                    Result.IsHomeDirectory = true;
                    if(Result.Success)
                    {
                        bool HasContentType = false;
                        bool HasMD5 = false;
                        bool HasDate = false;
                        foreach (NamedValue nv in Result.Meta)
                        {
                            if (nv.Name.ToLower() == "content-type"){
                                HasContentType = true; 
                                continue; 
                            }
                            else if (nv.Name.ToLower() == "content-md5"){
                                HasMD5 = true; 
                                continue; 
                            } 
                            else if (nv.Name.ToLower() == "date") {
                                HasDate = true; 
                                continue; 
                            }
                            else{
                                continue;
                            }
                        }
                        if (!HasContentType) { 
                            NamedValue nv = new NamedValue(); 
                            nv.Name="Content-Type"; 
                            //An important thing for the Amazon present signature, the Content-Type has to be empty
                            nv.Value="";                            
                            Result.Meta.Add(nv); 
                        }
                        if (!HasMD5) { NamedValue nv = new NamedValue(); nv.Name = "Content-MD5"; nv.Value = ""; Result.Para.Add(nv); }
                        if (!HasDate) { NamedValue nv = new NamedValue(); nv.Name = "Date"; nv.Value = ""; Result.Meta.Add(nv); }
                    }
                }
            }
            catch (Exception e)
            {
                Result.Status = "fail";
                Result.NextStep = e.Message;
            }

            return Result;
        }
        #endregion

        #region FUNCTION
        /// <summary>
        /// Unlike DeleteFile, the path skips the x-glad-altpath mapping and only gets the folder
        /// prefix, after which backslashes become forward slashes. "docs\x.txt" under folder "home"
        /// becomes "home/docs/x.txt". MoveFolderFiles depends on this by passing unprefixed paths.
        /// </summary>
        public Result DeleteFileEx(string path)
        {
            Result r = new Result();

            StorageInfo StorageInfo = GetInfoFromHeader();
            if (StorageInfo == null)
            {
                r.Success = false;
                r.Reason = FAILED_REASON.SERVICE_NOT_READY.ToString("f");
                return r;
            }

            try
            {
                using (AmazonS3Client client = GetS3CloneClient(StorageInfo))
                {
                    DeleteObjectRequest dor = new DeleteObjectRequest();
                    dor.WithBucketName(StorageInfo.bucket);
                    string realpath = GetRealPath(path, StorageInfo);
                    realpath = realpath.Replace("\\", "/");
                    System.Diagnostics.Trace.WriteLine("[S3CloneWorker]delete file:" + StorageInfo.bucket + "," + realpath);
                    dor.WithKey(realpath);
                    DeleteObjectResponse drr = client.DeleteObject(dor);
                    r.Success = true;
                }
            }
            catch (Exception e)
            {
                r.Reason = e.Message;
            }

            return r;
        }

        /// <summary>
        /// Takes StorageInfo as an argument instead of reading headers, and treats an empty path as
        /// success without any request. The folder is created as an empty object at the real path
        /// plus "/", but only after a listing under that prefix finds nothing. Any nested prefix
        /// gives CREATE_FOLDER_ALREADY_EXIST, and any object, an existing marker included, gives
        /// CREATE_OBJECT_EXIST.
        /// </summary>
        static public Result MkdirInternal(string path, StorageInfo StorageInfo)
        {            
            Result r = new Result();
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    r.Success = true; return r;
                }

                string fullPath = path;
                // "docs" and "docs/" both become the prefix "docs/" for the existence check.
                if (!fullPath.EndsWith("/"))
                {
                    fullPath += "/";
                }

                AmazonS3Client client = GetS3CloneClient(StorageInfo);
				if (client == null) {
					r.Success = false;
					r.Reason = FAILED_REASON.SERVICE_INTERNAL_ERROR.ToString("f");
					return r;
				}

                ListObjectsRequest lor = new ListObjectsRequest();
                lor.WithBucketName(StorageInfo.bucket);
                lor.WithDelimiter("/");
                lor.WithPrefix(GetRealPath(fullPath, StorageInfo));
                ListObjectsResponse response = client.ListObjects(lor);
                if (response.CommonPrefixes != null && response.CommonPrefixes.Count != 0)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.CREATE_FOLDER_ALREADY_EXIST.ToString("f");
                    return r;
                }
                if (response.S3Objects != null && response.S3Objects.Count != 0)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.CREATE_OBJECT_EXIST.ToString("f");
                    return r;
                }
                PutObjectRequest por = new PutObjectRequest();
                por.WithBucketName(StorageInfo.bucket);
                por.WithKey(GetRealPath(path, StorageInfo) + "/");
                // The empty MemoryStream gives the marker object zero length, and that zero size
                // with the trailing slash is how Dir recognises it as a folder.
                por.InputStream = new MemoryStream();
                PutObjectResponse pr = client.PutObject(por);
                r.Success = true;
            }
            catch (Exception e)
            {
                r.Reason = e.Message;
            }
            return r;
        }

        /// <summary>
        /// Returns the object's ContentLength, or 0 when the metadata request fails for any reason,
        /// so a missing object and an empty one look the same here.
        /// </summary>
        static private long HeadFileSize(string path, StorageInfo StorageInfo, AmazonS3Client client)
        {
            long fileSize = 0;
            try
            {
                GetObjectMetadataRequest metaRequest = new GetObjectMetadataRequest();
                metaRequest.WithBucketName(StorageInfo.bucket);
                metaRequest.WithKey(GetRealPath(path,StorageInfo));
                GetObjectMetadataResponse r = client.GetObjectMetadata(metaRequest);
                fileSize = r.ContentLength;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                fileSize = 0;
            }

            return fileSize;
        }
        #endregion
    }

    #endregion

}
