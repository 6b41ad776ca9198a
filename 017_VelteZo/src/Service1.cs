/*
 * Exposes a file-system style REST API over WCF (list, make and remove folders, delete, rename,
 * move, download and upload sessions, file info) on top of an S3-compatible bucket, by default
 * Google Cloud Storage. Most operations take the target path from the URI template or the
 * x-glad-altpath header, rebuild the store from the x-glad-storeconfig header, prefix the store's
 * folder, and then call the AWS S3 SDK through a client created for that one call. Folders are
 * emulated with "/"-delimited keys and zero-byte objects whose key ends in "/". Failures mostly
 * come back as Success and Reason on the returned object rather than as faults. SignupService
 * creates the starting folders and returns the descriptor XML that GetInfoFromHeader later parses.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Activation;


using System.Web;
using Amazon.S3;
using Amazon.S3.Model;

using user;

using System.Diagnostics;


namespace VelteZo
{
	/// <summary>
	/// PerCall gives every request its own instance, and the class has no fields, so concurrent
	/// calls share nothing but the WCF and HTTP context of their own request.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Service1 : IVelteZo, IStorageService2, IStorageService
	{
		//Path
		//returns the default path when no alt path is specified
		private string GetRequestObjectPath(string DefaultPath)
        {
		    // The x-glad-altpath header, URL-decoded, takes precedence over the template path.
		    // Either way a single leading "/" is removed so the result is relative to the bucket
		    // root. For example, a header of "%2FDocs%2Fa.txt" decodes to "/Docs/a.txt" and is
		    // returned as "Docs/a.txt".
		    DefaultPath = WcfRequest.TemplatePath(DefaultPath);
			string altpath = HttpUtility.UrlDecode(WcfRequest.Current.Headers["x-glad-altpath"]);
			if (!String.IsNullOrEmpty(altpath))
            {
				// Only one slash is removed, so "//x" becomes "/x".
				if (altpath.StartsWith("/"))
					altpath = altpath.Substring(1);
				return altpath;
			}

			// A null template path with no header is returned as null.
			if( DefaultPath!=null && DefaultPath.StartsWith("/") )
				DefaultPath = DefaultPath.Substring(1);
			return DefaultPath;
		}
        
		// To use HTTP GET, add [WebGet] attribute. (Default ResponseFormat is WebMessageFormat.Json)
		// To create an operation that returns XML,
		//     add [WebGet(ResponseFormat=WebMessageFormat.Xml)],
		//     and include the following line in the operation body:
		//         WebOperationContext.Current.OutgoingResponse.ContentType = "text/xml";

		[WebGet(UriTemplate = "echo/{*value}?folder={folder}")]
		public string Echo(string value, bool folder)
		{
			return string.Format("You entered: {0}, {1}", value, folder);
		}

		[WebGet(UriTemplate = "helloworld")]
		public string HelloWorld()
		{
			// This is a diagnostic endpoint that echoes the request URL and the caller's address.
			String ipstr = Service1.GetIPAddressString();
			String test = WcfRequest.Current.Url.AbsoluteUri;
			return "Hello World @" + WcfRequest.Current.Url + " @  IVelteZo(google stor) @ " + ipstr;
		}
		//This will be convenient for logging and debugging
		public static string GetIPAddressString()
		{
			// This must run inside a service operation, because it needs OperationContext.Current.
			// The address comes from the WCF remote endpoint property, and
			// WcfRequest.Current.UserHostAddress is used only when the message carries no such
			// property.
			OperationContext ctx = OperationContext.Current;
			MessageProperties props = ctx.IncomingMessageProperties;
			RemoteEndpointMessageProperty endpointProperty = props[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
			string ip = endpointProperty != null ? endpointProperty.Address : WcfRequest.Current.UserHostAddress;

			return ip;
		}
		[WebGet(
			UriTemplate = "jsondir/{*path}?f={folderonly}",
			BodyStyle = WebMessageBodyStyle.WrappedRequest,
			ResponseFormat = WebMessageFormat.Json)]
		public DirResult JsonDir(string path, bool folderonly)//by default is false
		{
			// This is the same listing as Dir, serialized as JSON by this operation's attributes.
			return Dir(path, folderonly);
		}

        // The storage's access point when it names one (an S3-compatible service), else the GCSServiceURL setting, else Google's storage.
        private static AmazonS3Config NewS3Config(StorageInfo info)
        {
            // Signature version 2 and path-style addressing put the bucket in the URL path rather
            // than in the host name. The store's access point is used only when it begins with
            // "http", compared case-insensitively, which also admits "https". Something like
            // "storage.local:9000" falls through to the setting and then to the public storage
            // host.
            AmazonS3Config config = new AmazonS3Config();
            config.SignatureVersion = "2";
            string url = info.accesspoint;
            if (String.IsNullOrEmpty(url) || !url.ToLower().StartsWith("http"))
                url = Utils.GetTallanorSetting("GCSServiceURL");
            if (String.IsNullOrEmpty(url))
                url = "https://storage.googleapis.com";
            config.ServiceURL = url;
            config.ForcePathStyle = true;
            return config;
        }

        private static AmazonS3Client NewS3Client(StorageInfo info)
        {
            // Every operation creates and disposes its own client from the store's key pair and
            // the configuration above.
            return new AmazonS3Client(info.accesskey, info.secretkey, NewS3Config(info));
        }

        private static NoHttpAmazonS3Client NewNoHttpS3Client(StorageInfo info)
        {
            // Only UploadFile uses this variant, for its PutObjectCreateSession call.
            // fixHttpHandler has to run before the client is returned.
            NoHttpAmazonS3Client client = new NoHttpAmazonS3Client(info.accesskey, info.secretkey, NewS3Config(info));
            client.fixHttpHandler();
            return client;
        }

        private static string GetRealPath(string path, StorageInfo info)
        {
            // Without a store or folder the path is returned unchanged. With folder "f",
            // "Docs/a.txt" becomes "f/Docs/a.txt", "" becomes "f/", and "/x" becomes "f//x", which
            // the Replace call collapses to "f/x".
            if (info == null || String.IsNullOrEmpty(info.folder))
                return path;

            //This should be required for all paths 
                path = info.folder + "/" + path;
                // Replace works on non-overlapping pairs, so "///" collapses only to "//".
                path = path.Replace("//", "/");

            return path;

        }
        
        private StorageInfo GetInfoFromHeader()
        {
		
            StorageInfo store = new StorageInfo();
            // A missing header yields null, and every caller turns that into an authorization
            // failure before it touches storage.
            string headervalue = WebOperationContext.Current.IncomingRequest.Headers["x-glad-storeconfig"];
            if (headervalue == null)
                return null;

            VelteZoDescriptor gsd = new VelteZoDescriptor();
            gsd.fromXml(headervalue);

            // The literal key id "*gcs" swaps in the configured key, secret and bucket. "*gcs2"
            // swaps in only the key and secret, keeping the descriptor's own bucket and folder,
            // which is the form SignupService issues for hosted accounts.
            if (gsd.AccessKeyId == "*gcs")
            {
                string AccessKey = SecureWebConfigSettings.GetSetting("GCSAccessKey");
                string Secret = SecureWebConfigSettings.GetSetting("GCSSecret");
                string Bucket = SecureWebConfigSettings.GetSetting("GCSBucket");
                gsd.AccessKeyId = AccessKey;
                gsd.SecretKey = Secret;
                gsd.Bucket = Bucket;

            }
            else if (gsd.AccessKeyId == "*gcs2")
            {
                string AccessKey = SecureWebConfigSettings.GetSetting("GCSAccessKey");
                string Secret = SecureWebConfigSettings.GetSetting("GCSSecret");
                gsd.AccessKeyId = AccessKey;
                gsd.SecretKey = Secret;
            }

            store.GSD = gsd;

            return store;
        }

		// Fully implemented netadmin
		[WebGet(
			UriTemplate = "dir/{*path}?f={folderonly}",
			BodyStyle = WebMessageBodyStyle.Wrapped,
			ResponseFormat = WebMessageFormat.Xml)]
		public DirResult Dir(string path, bool folderonly)
        {
			// The leading slash is stripped again because GetRequestObjectPath is not the only
			// source of a path here. Listing keys are always relative to the bucket.
			path = GetRequestObjectPath(path);			
			
			if (path!=null && path.StartsWith("/"))
				path = path.Substring(1);
			DirResult result = new DirResult();

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				result.Success = false;
				// The same AUTH_FAILED reason is produced by every operation that receives no
				// x-glad-storeconfig header.
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}
			
			//for marker
			string marker = WebOperationContext.Current.IncomingRequest.Headers["key-marker"];

			// Paging comes in through headers. key-marker is the Marker value returned by the
			// previous page, URL-encoded, and max-keys sets the page size.
			string maxkeys = WebOperationContext.Current.IncomingRequest.Headers["max-keys"];
			if (!String.IsNullOrEmpty(marker))
			{
				try
				{
					marker = HttpUtility.UrlDecode(marker);
				}
				catch (Exception ex)
				{
					string message = ex.Message;
				}
			}


			int maxKeysInt = 0;
			// A missing or non-numeric max-keys leaves 0, in which case no MaxKeys is sent and the
			// service default applies.
			Int32.TryParse(maxkeys, out maxKeysInt);

			ListObjectsResponse objectList = null;
			//Strictly Google
			using (IAmazonS3 s3 = NewS3Client(StoreInfo))
			{

				ListObjectsRequest requestList = new ListObjectsRequest();
				requestList.BucketName = StoreInfo.bucket;
				// The "/" delimiter limits the listing to direct children. Sub-folders arrive as
				// CommonPrefixes and files arrive as S3Objects.
				requestList.Delimiter = "/";
				if (!String.IsNullOrEmpty(marker))
				{
					requestList.Marker = marker;
				}
				if (maxKeysInt > 0)
					requestList.MaxKeys = maxKeysInt;

				if (!String.IsNullOrEmpty(path))
				{
					// The trailing slash makes "Docs" match only "Docs/..." and not "Docs2/...".
					// An empty path lists the store folder root ("f/"), or the whole bucket root
					// when there is no folder.
					path = path + "/";
				}
                
				requestList.Prefix = GetRealPath(path, StoreInfo);
				try
				{
					objectList = s3.ListObjects(requestList);

				}
				catch (Exception ex)
				{
					// A listing failure returns the exception message as Reason without setting
					// Success.
					result.Reason = ex.Message;

					return result;
				}
			}

			//Our paging goes based on this...the fiels in the keys are filled in on every call
			result.IsTruncated = objectList.IsTruncated;
			// S3 returns NextMarker only for delimited listings, which this listing is. The marker
			// is URL-encoded so that it survives the trip back in the key-marker header, where it
			// is decoded.
			result.Marker = objectList.NextMarker;
			if (!String.IsNullOrEmpty(result.Marker))
				result.Marker = HttpUtility.UrlEncode(objectList.NextMarker);

			// Path holds the request-relative path with its trailing "/", never the store folder.
			result.Path = path; // final bescase we use a simple path

			result.Contents = new List<FileNode>();

			//Translation of commonprefixes to folders
			foreach (string folderstr in objectList.CommonPrefixes)
			{

				// Each common prefix becomes a folder node, and only nodes whose Key is non-empty
				// are kept.
				FileNode node = new FileNode(folderstr);
				if (String.IsNullOrEmpty(node.Key) == false)
					result.Contents.Add(node);
			}



			//IS THIS REQUEST ONLY FOR FOLDERS
			if (folderonly == true)
			{
				result.Success = true;
				// In folder-only mode the listing stops before any objects are added.
				return result;
			}

			//Translate to XML or JSON
			//The delimiter support handles folders
			foreach (var entry in objectList.S3Objects)
			{
				FileNode node = new FileNode();
				// Only the last key segment is shown. "f/Docs/a.txt" becomes "a.txt", and the
				// listed folder's own placeholder "f/Docs/" becomes "" and is dropped by the
				// zero-size check below.
				string tempKey = entry.Key;
				//Strip the prefix this translation
				//we are presenting most logical way to view the key
				int index = tempKey.LastIndexOf("/");
				if (index >= 0)
				{
					tempKey = tempKey.Substring(index + 1);
				}

				//It appears that S3 "folders" are 0 byte long object names + / in the name
				//We can check for this.
				//We need to remove "folders" from the LIST Result
				if (tempKey.Length == 0 && entry.Size == 0)
					continue;

				node.ETag = entry.ETag;
				node.Key = tempKey;
				// Times are converted to UTC in the "u" format, for example "2020-01-31
				// 12:00:00Z".
				node.LastModified = entry.LastModified.ToUniversalTime().ToString("u");
				node.Size = entry.Size;
				
				node.IsFolder = entry.Key.EndsWith("/");

                // Zero-byte keys ending in the 9-character "_$folder$" suffix are folder markers.
                // "pics_$folder$" becomes the name "pics", which is added as a folder node unless
                // an identical CommonPrefixes string was found. A key of just the suffix adds
                // nothing, and no marker is ever listed as a file.
                if (node.Size == 0 && node.Key.EndsWith("_$folder$"))
                {


                    if (node.Key.Length > 9)
                    {
                        node.Key = node.Key.Substring(0, node.Key.Length - 9);

                        bool exist = false;
                        foreach (string folderstr in objectList.CommonPrefixes)
                        {
                            if (node.Key == folderstr)
                            {
                                exist = true; 
                                break; 
                            }
                        }
                        
                        if (exist==false)
                        {

                            FileNode node2 = new FileNode(node.Key);
                            result.Contents.Add(node2);
                        }

                        
                    }
                    continue;

                }

				result.Contents.Add(node);

			}

			result.Success = true;
			return result;
		}

		//netadmin
		[WebInvoke(
			 Method = "PUT",
			 UriTemplate = "dir/{*path}",
			 BodyStyle = WebMessageBodyStyle.Wrapped,
			 ResponseFormat = WebMessageFormat.Xml)]
		public Result MkDir(string path)
		{
			path = GetRequestObjectPath(path);

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				Result result = new Result();
				result.Success = false;
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}

            // MkdirInternal is static so that SignupService can create folders for a store it
            // builds itself.
            return MkdirInternal(path, StoreInfo);

		}
        public static Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            Result result = new Result();
            try
            {
                // An empty path counts as success and makes no storage call.
                if (String.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                string actualpath = path;
                //we are using "/" as a separator
                if (!actualpath.EndsWith("/"))
                    actualpath += "/";

                using (IAmazonS3 s3 = NewS3Client(StorageInfo))
                {
                    ListObjectsRequest requestList = new ListObjectsRequest();
                    requestList.BucketName = StorageInfo.bucket;
                    requestList.Delimiter = "/";
                
                    // Existence is probed under "path/". Any sub-folder reports
                    // DestinationAlreadyExistAndIsFolder, and any object, including an existing
                    // placeholder, reports DestinationAlreadyExistAndIsFile.
                    requestList.Prefix = GetRealPath(actualpath, StorageInfo);
                    
                    ListObjectsResponse objectList = s3.ListObjects(requestList);

                    if (objectList.CommonPrefixes != null && objectList.CommonPrefixes.Count != 0)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.DestinationAlreadyExistAndIsFolder.ToString("f");
                        return result;
                    }

                    if (objectList.S3Objects!=null && objectList.S3Objects.Count!=0)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.DestinationAlreadyExistAndIsFile.ToString("f");
                        return result;
                    }

                    PutObjectRequest request = new PutObjectRequest();
                    request.BucketName = StorageInfo.bucket;
                    
                    // The folder is a zero-byte object whose key ends in "/". With folder "f",
                    // "Documents" is stored as "f/Documents/", which is the placeholder Dir hides
                    // and RmDir removes.
                    request.Key = GetRealPath(path, StorageInfo) + "/";
                    
                    request.InputStream = new System.IO.MemoryStream();

                    PutObjectResponse response = s3.PutObject(request);

                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                // Listing or put failures land in Reason. Success is set only after the put
                // completes.
                result.Reason = ex.Message;
            }

            return result;
        }

		//Fully implemented netadmin
		[WebInvoke(
			Method = "PUT",
			UriTemplate = "jsondir/{*path}",
			BodyStyle=WebMessageBodyStyle.Bare,
			ResponseFormat = WebMessageFormat.Json)]
		public Result JsonMkDir(string path)
		{
			return MkDir(path);
		}

		//FInished netadmin
		[WebInvoke(
			Method = "DELETE",
			UriTemplate = "dir/{*path}",
			BodyStyle = WebMessageBodyStyle.Wrapped,
			ResponseFormat = WebMessageFormat.Xml)]
		public Result RmDir(string path)
		{
			// Only an empty folder, or one holding only files, can be removed. Any sub-folder
			// under "path/" is refused with RemoveFolderEmptyDueToSubfolder before anything is
			// deleted.
			path = GetRequestObjectPath(path);

			Result result = new Result();

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				result.Success = false;
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}

			try
			{

				using (IAmazonS3 s3 = NewS3Client(StoreInfo))
				{
					//try to get all files in the folder and delete them one by one

					int MaxTimesToCall = 100;
					ListObjectsRequest requestList = new ListObjectsRequest();
					requestList.BucketName = StoreInfo.bucket;
					requestList.Delimiter = "/";
					// One listing of at most 100 keys is read. Its files, including the folder's
					// own "path/" placeholder, are deleted one at a time.
					requestList.MaxKeys = MaxTimesToCall;
					requestList.Prefix = GetRealPath(path, StoreInfo) + "/";                    
					ListObjectsResponse objectList = s3.ListObjects(requestList);

                    if (objectList.CommonPrefixes!=null && objectList.CommonPrefixes.Count!=0)
                    {
                        result.Success = false;
                        result.Reason = FAILED_REASON.RemoveFolderEmptyDueToSubfolder.ToString("f");
                        return result;
                    }

					foreach (var entry in objectList.S3Objects)
					{

						DeleteObjectRequest request = new DeleteObjectRequest();
						request.BucketName = StoreInfo.bucket;
						request.Key = entry.Key;

						//response is no use but we need to wait for timeout or throw exception
						DeleteObjectResponse response = s3.DeleteObject(request);

						// The counter doubles as the page size, so a listing of 100 keys, with
						// more possibly left, ends with TooManyFilesToRemove after the hundredth
						// delete. Anything already deleted stays deleted.
						MaxTimesToCall--; //limit the number of time this is called to stop at some point
						if (MaxTimesToCall <= 0)
						{
							result.Success = false;
							result.Reason = FAILED_REASON.TooManyFilesToRemove.ToString("f");
							return result;
						}

					}

					result.Success = true;
				}
			}
			catch (Exception ex)
			{
				result.Reason = ex.Message;
			}

			return result;
		}

		//Fully implemented netadmin
		[WebInvoke(
			Method = "DELETE",
			UriTemplate = "jsondir/{*path}",
			BodyStyle = WebMessageBodyStyle.Bare,
			ResponseFormat = WebMessageFormat.Json)]
		public Result JsonRmDir(string path)
		{
			return RmDir(path);
		}

		//netadmin fully implemented
		[WebInvoke(
			Method = "DELETE",
			UriTemplate = "file/{*path}",
			BodyStyle = WebMessageBodyStyle.Wrapped,
			ResponseFormat = WebMessageFormat.Xml)]
		public Result DeleteFile(string path)
		{
			Result result = new Result();

			path = GetRequestObjectPath(path);

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				result.Success = false;
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}
			
			try
			{
				using (AmazonS3Client s3 = NewS3Client(StoreInfo))
				{



                    // HeadFileSize logs any error and returns 0, so a missing or unreadable object
                    // does not stop the delete that follows.
                    long filesize = HeadFileSize(path, StoreInfo, s3);

					DeleteObjectRequest request = new DeleteObjectRequest();
					request.BucketName = StoreInfo.bucket;
					request.Key = GetRealPath(path, StoreInfo);
					//response is no use but we need to wait for timeout or throw
					DeleteObjectResponse response = s3.DeleteObject(request);

					result.Success = true;
				}
			}
			catch (Exception ex)
			{
				result.Reason = ex.Message;
			}
			return result;
		}

		//fully implemented netadmin
		[WebInvoke(
			Method = "DELETE",
			UriTemplate = "jsonfile/{*path}",
			BodyStyle = WebMessageBodyStyle.Bare,
			ResponseFormat = WebMessageFormat.Json)]
		public Result JsonDeleteFile(string path)
		{
			return DeleteFile(path);
		}

		//fully implemented
		[WebInvoke(
			Method = "PUT",
			UriTemplate = "jsonrename/{*path}?name={name}",
			BodyStyle = WebMessageBodyStyle.Bare,
			ResponseFormat = WebMessageFormat.Json)]
		public Result JsonRename(string path, string name)
		{
			return Rename(path, name);
		}

		[WebInvoke(
			Method = "PUT",
			UriTemplate = "rename/{*path}?name={name}",
			BodyStyle = WebMessageBodyStyle.Wrapped,
			ResponseFormat = WebMessageFormat.Xml)]
		public Result Rename(string path, string name)
		{
			// The URL-decoded x-glad-newname header overrides the name query value.
			Result result = new Result();
			string encodedMetaName =
			WcfRequest.Current.Headers["x-glad-newname"];
			if (!String.IsNullOrEmpty(encodedMetaName))
			{
				name = HttpUtility.UrlDecode(encodedMetaName);
			}

			path = GetRequestObjectPath(path);

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				result.Success = false;
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}

			// From here on, path includes the store folder.
			path = GetRealPath(path, StoreInfo);
			//We are going to copy from path to name
			//We are going also to need to know what type of object we need to copy....as from XML format it is not clear
			//we can have folder, trailed by / or file with only name 1 or more bytes..
            string trailedpath = path + "/";

            //Get the file path without the name. in place of name we use the new name
            try
            {
                // When the path has a parent, the new name is placed in the same parent and
                // oldname becomes the last segment plus "/". For "f/Docs/a.txt" with name "b.txt",
                // name becomes "f/Docs/b.txt" and oldname becomes "a.txt/". At the root, name is
                // used as given.
                int indexSeperator = path.LastIndexOf('/');
				string oldname = trailedpath;
                if (indexSeperator>0)
                {
					
                    name = path.Substring(0, indexSeperator + 1) + name;
                    oldname = path.Substring(indexSeperator + 1)+"/";
                    
                }

				//First Check
				using (IAmazonS3 s3 = NewS3Client(StoreInfo))
				{
					bool isfolder = false;

					ListObjectsRequest requestList = new ListObjectsRequest();
					requestList.BucketName = StoreInfo.bucket;
					requestList.Delimiter = "/";
					// Without a trailing slash the prefix also catches siblings such as
					// "f/Docs/a.txt2/". The loop below accepts only a common prefix whose last
					// segment equals oldname.
					requestList.Prefix = path;//not tailed
					ListObjectsResponse objectList = s3.ListObjects(requestList);
				
					if (objectList.CommonPrefixes.Count > 0)
					{
						foreach (string prefix in objectList.CommonPrefixes)
						{
							if (prefix.Length < oldname.Length)
							{
							}
							else if( prefix == oldname)
							{
								isfolder = true;
								break;
							}
							else
							{
								// For "f/Docs/a.txt/" (13 characters) and oldname "a.txt/" (6),
								// position is 7. The first part "f/Docs/" ends in "/" and the rest
								// equals oldname, so the path is a folder. For "f/Docs/a.txt2/"
								// the first part is "f/Docs/a", which fails the slash test.
								int position = prefix.Length - oldname.Length;
								string firstpart = prefix.Substring(0, position);

								if (!firstpart.EndsWith("/"))
								{
									continue;
								}

								string secondpart = prefix.Substring(position);
								if (secondpart == oldname)
								{
									isfolder = true;
									break;
								}
							}
						}
					}
					

					if (isfolder)
					{
						// A folder is renamed by copying only its placeholder, so it must be
						// empty. Any sub-prefix, or more than one object, fails with
						// RenameFolderNotEmpty.
						string trailedpath2 = path;
						if (!trailedpath2.EndsWith("/"))
							trailedpath2 = trailedpath2 + "/";

						ListObjectsRequest requestList2 = new ListObjectsRequest();
						requestList2.BucketName = StoreInfo.bucket;
						requestList2.Delimiter = "/";
						requestList2.Prefix = trailedpath2;
						ListObjectsResponse objectList2 = s3.ListObjects(requestList2);

						if (objectList2.CommonPrefixes.Count > 0 || objectList2.S3Objects.Count > 1)
						{
							result.Success = false;
                            result.Reason = FAILED_REASON.RenameFolderNotEmpty.ToString();
							return result;
						}

                        if (objectList2.CommonPrefixes.Count == 0 && objectList2.S3Objects.Count==1)
                        {
                            // A single object is acceptable only when it is the "path/"
                            // placeholder itself. Any other lone key fails.
                            if (objectList2.S3Objects[0].Key == trailedpath2)
                            {
                                //carry on, it only have sub folder
                            }
                            else
                            {
                                result.Success = false;
                                result.Reason = FAILED_REASON.RemoveFolderEmptyDueToSubfolder.ToString("f");
                                return result;
                            }
                        }

                        

					}


					//validate new file name is not exist.


					ListObjectsRequest requestList3 = new ListObjectsRequest();
					// The destination check is a prefix match, so renaming a file to "b.txt" is
					// refused when "b.txt.bak" exists. A folder is checked under "name/".
					requestList3.BucketName = StoreInfo.bucket;
					requestList3.Delimiter = "/";
					if (isfolder)
					{
						string trailedname = name;
						if (!trailedname.EndsWith("/"))
						{
							trailedname = trailedname + "/";
							requestList3.Prefix = trailedname;//for OBJECT
						}

					}
					else
					{
						requestList3.Prefix = name;//for OBJECT
					}
					ListObjectsResponse objectList3 = s3.ListObjects(requestList3);

					if (objectList3.CommonPrefixes.Count > 0 || objectList3.S3Objects.Count > 0)
					{
						result.Success = false;
                        result.Reason = FAILED_REASON.RenameDestinationExist.ToString();
						return result;
					}




					// A single copy is enough for a file or for an empty folder's placeholder.
					CopyObjectRequest copyRequest = new CopyObjectRequest();
					copyRequest.SourceBucket = StoreInfo.bucket;
					copyRequest.DestinationBucket = StoreInfo.bucket;

					if (isfolder)
					{
						copyRequest.SourceKey = path + "/";
						copyRequest.DestinationKey = name + "/";
					}
					else
					{
						copyRequest.SourceKey = path;
						copyRequest.DestinationKey = name;
					}

					CopyObjectResponse copyObjResponse = s3.CopyObject(copyRequest);

					//After the process is complete, the new folder should be either folder with name and / or file with the name

					requestList3 = new ListObjectsRequest();
					requestList3.BucketName = StoreInfo.bucket;
					requestList3.Delimiter = "/";
					requestList3.Prefix = name;//for OBJECT
					objectList3 = s3.ListObjects(requestList3);

					if (objectList3.CommonPrefixes.Count == 0 && objectList3.S3Objects.Count == 0)
					{
						result.Success = false;
						result.Reason = "rename copy failed";
						return result;
					}
										

					DeleteObjectRequest deleteRequest = new DeleteObjectRequest();
					deleteRequest.BucketName = StoreInfo.bucket;

					if (isfolder)
					{
						// The source placeholder or file is deleted last. An exception here leaves
						// both copies in place with Reason set.
						deleteRequest.Key = path + "/";
					}
					else
					{
						deleteRequest.Key = path;
					}

                    DeleteObjectResponse deleteObjResponse = s3.DeleteObject(deleteRequest);

					result.Success = true;
				}
			}
			catch (Exception ex)
			{
				result.Reason = ex.Message;
			}

			return result;
		}

		[WebGet(
			 UriTemplate = "session/{*path}",
			 BodyStyle = WebMessageBodyStyle.Bare,
			 ResponseFormat = WebMessageFormat.Xml)]
		public DownloadResult CreateDownloadSession(string path)
		{
			return CreateDownloadSessionCommon(path);
		}

		[WebGet(
			 UriTemplate = "jsonsession/{*path}",
			 BodyStyle = WebMessageBodyStyle.Bare,
			 ResponseFormat = WebMessageFormat.Json)]
		public DownloadResult JsonCreateDownloadSession(string path)
		{
			return CreateDownloadSessionCommon(path);
		}

		private DownloadResult CreateDownloadSessionCommon(string path)
		{
			string useragent = WebOperationContext.Current.IncomingRequest.Headers["x-glad-useragent"];
			DownloadResult result = new DownloadResult();
			// The "html4browser" client is refused here. UploadFile serves that client with a form
			// upload instead.
			if (useragent != null && useragent == "html4browser")
			{
				result.Success = false;
				result.Reason = FAILED_REASON.BadUserAgent.ToString("f");
				return result;
			}
			path = GetRequestObjectPath(path);
			if (path!=null && path.StartsWith("/"))
				path = path.Substring(1);

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				result.Success = false;
				// A missing store header sets Forbidden on the result object, not on the HTTP
				// response.
				result.StatusCode = HttpStatusCode.Forbidden;
				return result;
			}
						
			try
			{
				using (AmazonS3Client s3 = NewS3Client(StoreInfo))
				{

						GetPreSignedUrlRequest getObjRequest = new GetPreSignedUrlRequest();
						getObjRequest.BucketName = StoreInfo.bucket;
						getObjRequest.Key = GetRealPath(path, StoreInfo);
						getObjRequest.Verb = HttpVerb.GET;
						// The signed URL uses the same scheme as the configured service URL and
						// expires 30 minutes from now, expressed in UTC.
						getObjRequest.Protocol = s3.Config.ServiceURL.StartsWith("http:") ? Protocol.HTTP : Protocol.HTTPS;
						getObjRequest.Expires = DateTime.Now.AddMinutes(30).ToUniversalTime();
						
						//Check it as a session, similar to UploadSession

						result.Url = s3.GetPreSignedURL(getObjRequest);
						result.Success = true;
						if (result.Success)
						{

							bool dateExist= false;
							// A "Date" entry with an empty value is added to Meta when none
							// exists, compared case-insensitively.
							foreach (NamedValue nv in result.Meta)
							{
								if (nv.Name.ToLower() == "date")
								{
									dateExist = true;
								}

							}

							if (!dateExist)
							{
								NamedValue nv = new NamedValue();
								nv.Name = "Date";
								nv.Value = "";
								result.Meta.Add(nv);
							}

						}
					}
			}
			catch (Exception ex)
			{
				// Failures set both the HTTP-like status fields and Reason on the result.
				result.StatusCode = HttpStatusCode.BadRequest;
				result.StatusDescription = ex.Message;
                result.Success = false;
                result.Reason = ex.Message;
			}

			return result;
		}

		[WebGet(
			UriTemplate = "file/{*path}",
			BodyStyle = WebMessageBodyStyle.Bare,
			ResponseFormat = WebMessageFormat.Xml)]
		public Stream DownloadFile(string path)
		{
			// The path is used exactly as the template gives it, with no alt-path header or slash
			// stripping. No body is ever returned. On success the response is 200 with a signed
			// GET URL, valid for 30 minutes and always HTTP, in the AlternateUrl header.
			Result Result = new Result();

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
				WebOperationContext.Current.OutgoingResponse.StatusDescription = FAILED_REASON.AUTH_FAILED.ToString("f");
				return null;
			}
			
			try
			{
				using (IAmazonS3 s3 = NewS3Client(StoreInfo))
				{

					string URLString = null;
					GetPreSignedUrlRequest getPreSignedUrlRequest = new GetPreSignedUrlRequest();
					getPreSignedUrlRequest.BucketName = StoreInfo.bucket;

					TimeSpan TimePeriod = new TimeSpan(0, 30, 0); //30 min
					DateTime FutureTime = DateTime.Now.Add(TimePeriod);
					getPreSignedUrlRequest.Expires = FutureTime.ToUniversalTime();

					getPreSignedUrlRequest.Key = GetRealPath(path, StoreInfo);
					getPreSignedUrlRequest.Protocol = Protocol.HTTP;
					getPreSignedUrlRequest.Verb = HttpVerb.GET;
					URLString = s3.GetPreSignedURL(getPreSignedUrlRequest);

					//This can be a wrong format
					WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;//OK - 200

					WebOperationContext.Current.OutgoingResponse.Headers.Add("AlternateUrl", URLString);
					
				}
			}
			catch (Exception ex)
			{
				// Signing errors become 400 with the exception message as the status description.
				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
				WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
				
			}
			return null;
		}

		//fully implemented xml , in use
		[WebInvoke(
			 Method = "PUT",
			 UriTemplate = "jsonsession/{*path}?u={useragent}",
			 BodyStyle = WebMessageBodyStyle.Bare,
			 RequestFormat = WebMessageFormat.Xml,
			 ResponseFormat = WebMessageFormat.Json)]
		public UploadResult JsonCreateUploadSession(string path, string useragent)
		{
			// The JSON and XML session operations are both thin wrappers over UploadFile.
			return UploadFile(path, useragent);
		}

		//fully implemented xml , in use
		[WebInvoke(
			 Method = "PUT",
			 UriTemplate = "session/{*path}?u={useragent}",
			 BodyStyle = WebMessageBodyStyle.Bare,
			 RequestFormat = WebMessageFormat.Xml,
			 ResponseFormat = WebMessageFormat.Xml)]
		public UploadResult CreateUploadSession(string path, string useragent)
		{
			return UploadFile(path, useragent);
		}
		
		[WebInvoke(
			 Method = "PUT",
			 UriTemplate = "file/{*path}?u={useragent}",
			 BodyStyle = WebMessageBodyStyle.Bare,
			 RequestFormat = WebMessageFormat.Xml,
			 ResponseFormat = WebMessageFormat.Xml)]
		public UploadResult UploadFile(string path, string useragent)
		{

			UploadResult result = new UploadResult();
			// No stored object is uploaded by this call. It only tells the client how to upload
			// directly to storage.
			result.IsHomeDirectory = true;
			path = GetRequestObjectPath(path);


			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				// Without a store header the call returns a "Forbidden" status string in the
				// result.
				result.Status = HttpStatusCode.Forbidden.ToString(); 
				return result;
			}

			if (StoreInfo == null)
			{
				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
				WebOperationContext.Current.OutgoingResponse.StatusDescription = FAILED_REASON.AUTH_FAILED.ToString("f");
				result.Status = "fail";
				result.Success = false;
				result.NextStep = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result; ;
			}

			try
			{

                using (NoHttpAmazonS3Client s3 = NewNoHttpS3Client(StoreInfo))
				{
                    WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK; //200

					result.Status = "continue";
					result.Success = true;
					// "html4browser" clients get the fields for a browser form POST. All other
					// clients get a pre-signed PUT session from the no-HTTP client.
					if (useragent == "html4browser")
					{
						result.NextStep = "formupload";

						//chnages here the hierarcy has changed into S3 structure						
						NamedValue action = new NamedValue();
						action.Name = "action";
						action.Value = "http://commondatastorage.googleapis.com/" + StoreInfo.bucket;

						result.Para.Add(action);

						NamedValue bucket = new NamedValue();
						bucket.Name = "bucket";
						bucket.Value = StoreInfo.bucket;
						result.Para.Add(bucket);

						NamedValue key = new NamedValue();
						key.Name = "key";

						// The object key is the real path with any trailing "/" removed. The same
						// value is signed into the policy, so the form key and the policy must
						// agree.
						string PathFixed = GetRealPath(path, StoreInfo);
						if (PathFixed.EndsWith("/"))
							PathFixed = PathFixed.Substring(0, PathFixed.Length - 1);
						key.Value = PathFixed;

						result.Para.Add(key);


						NamedValue accesskeyid = new NamedValue();
						accesskeyid.Name = "AWSAccessKeyId";
						accesskeyid.Value = StoreInfo.accesskey;
						result.Para.Add(accesskeyid);

						NamedValue acl = new NamedValue();
						acl.Name = "acl";
						acl.Value = "private";
						result.Para.Add(acl);

						// The MIME type from MimeType.GetMimeType is added as a Content-Type field
						// only when it is non-empty, and it is also passed into the policy.
						string mime = MimeType.GetMimeType(path);
						if (!String.IsNullOrEmpty(mime))
						{
							NamedValue content_type = new NamedValue();
							content_type.Name = "Content-Type";
							content_type.Value = mime;
							result.Para.Add(content_type);
						}

						// S3UploadPolicy builds the policy document and its signature from the
						// secret key, bucket, key, the value 30 and the MIME type. The client
						// posts the policy and signature together with the other fields.
						S3UploadPolicy policy =
							new S3UploadPolicy(StoreInfo.secretkey, StoreInfo.bucket, PathFixed ?? "",30,mime);
						

						NamedValue success_action_redirect = new NamedValue();
						success_action_redirect.Name = "success_action_redirect";
						// After a successful form post, storage redirects to
						// S3UploadPolicy.success_redirect.
						success_action_redirect.Value = S3UploadPolicy.success_redirect;
						result.Para.Add(success_action_redirect);

						NamedValue policyField = new NamedValue();
						policyField.Name = "policy";
						policyField.Value = policy.PolicyString;
						result.Para.Add(policyField);

						NamedValue signature = new NamedValue();
						signature.Name = "signature";
						signature.Value = policy.PolicySignature;
						result.Para.Add(signature);
					}
					else
					{


						PutObjectCreateSessionRequest putObjRequest = new PutObjectCreateSessionRequest();
						putObjRequest.BucketName = StoreInfo.bucket;
						
						putObjRequest.Key = GetRealPath(path,StoreInfo);

						// The client can set the object's content type through the
						// x-glad-contenttype header. That type becomes part of the signed session.
						string ctype = WebOperationContext.Current.IncomingRequest.Headers["x-glad-contenttype"];
						if (!String.IsNullOrEmpty(ctype))
							putObjRequest.ContentType = ctype;

						GetUploadSessionResponse session = s3.PutObjectCreateSession(putObjRequest);
						result.Url = session.URL;
						result.Method = "PUT";
						result.NextStep = NEXT_STEP.HTTPUploadAction.ToString("f");
						result.Meta = new List<NamedValue>();
						// Every header the session produced, except "host", is handed back for the
						// client to send with its PUT to the returned URL.
						foreach (string name in session.Headers.Keys)
						{
							if (name != "host")
								result.Meta.Add(new NamedValue { Name = name, Value = session.Headers[name] });
						}
						result.IsHomeDirectory = true;
						if (result.Success && result.NextStep == NEXT_STEP.HTTPUploadAction.ToString("f"))
						{
							//our meta are prepopulated with CONTENT-TYPE AND MD5
							//we need to add espenially the DATA header

							bool content_typeExist = false;
							// Entries named Content-Type, Content-MD5 and Date, each with an empty
							// value, are added when the session headers lack them. Names are
							// compared case-insensitively.
							bool content_md5Exist = false;
							bool dateExist = false;
							
							foreach (NamedValue nv in result.Meta)
							{
								if (nv.Name.ToLower() == "content-type")
								{
									content_typeExist = true;
								}
								else if (nv.Name.ToLower() == "content-md5")
								{
									content_md5Exist = true;
								}
								else if (nv.Name.ToLower() == "date")
								{
									dateExist = true;
								}
								
							}

							if (!content_typeExist)
							{
								NamedValue nv = new NamedValue();
								nv.Name = "Content-Type";
								nv.Value = "";
								result.Meta.Add(nv);
							}
							if (!content_md5Exist)
							{
								NamedValue nv = new NamedValue();
								nv.Name = "Content-MD5";
								nv.Value = "";

								result.Para.Add(nv);
							}

							if (!dateExist)
							{
								NamedValue nv = new NamedValue();
								nv.Name = "Date";
								nv.Value = "";
								result.Meta.Add(nv);
							}

						}

					}
				}
			}
			catch (Exception ex)
			{
				// Errors set a 400 status, Status "fail", and the exception message in NextStep.
				WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
				WebOperationContext.Current.OutgoingResponse.StatusDescription = ex.Message;
				result.Status = "fail";
				result.NextStep = ex.Message;
			}
			return result;
		}





		[WebInvoke(
			Method = "GET",
			UriTemplate = "fileinfo/{*path}",
			BodyStyle = WebMessageBodyStyle.WrappedResponse,
			ResponseFormat = WebMessageFormat.Xml)]
		public BasicFileInfo GetBasicFileInfo(string path)
		{
			BasicFileInfo info = new BasicFileInfo();

			// This reads object metadata with a HEAD-style request and returns size, ETag and UTC
			// modification time.
			path = GetRequestObjectPath(path);

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				info.Success = false;
				info.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return info;
			}

			try
			{
				//GetObjectMetadata

				using (IAmazonS3 s3 = NewS3Client(StoreInfo))
				{
					GetObjectMetadataRequest getObjRequest = new GetObjectMetadataRequest();
					getObjRequest.BucketName = StoreInfo.bucket;
                    
                    getObjRequest.Key = GetRealPath(path, StoreInfo);

					GetObjectMetadataResponse response = s3.GetObjectMetadata(getObjRequest);

					info.Success = true;
					info.FileExist = true;
					info.Size = response.ContentLength;
					info.ETag = response.ETag;
					info.LastModified = response.LastModified.ToUniversalTime().ToString("u");

				}
				return info;
			}
			catch (AmazonS3Exception)
			{
				// Any AmazonS3Exception, for example not-found on the metadata request, is
				// reported as Success with FileExist false. Only other exceptions produce Success
				// false. The specific catch must come before the general one.
				info.Success = true;
				info.FileExist = false;
				return info;
			}
			catch (Exception ex)
			{
				info.Success = false;
				info.Reason = ex.Message;
				return info;
			}
		}

		private static long HeadFileSize(string path, StorageInfo StorageInfo, AmazonS3Client client)
		{
			// This never throws. Any failure is written to trace output and gives a size of 0.
			long Value = 0;
			try
			{
                GetObjectMetadataRequest getObjRequest = new GetObjectMetadataRequest();
                getObjRequest.BucketName = StorageInfo.bucket;

                getObjRequest.Key = GetRealPath(path, StorageInfo);

                GetObjectMetadataResponse response = client.GetObjectMetadata(getObjRequest);

                Value = response.ContentLength;
			}
			catch (Exception ex)
			{
                System.Diagnostics.Trace.WriteLine(ex.Message);
				Value = 0;
			}

			return Value;
		}

		[WebInvoke(
			Method = "PUT",
			UriTemplate = "movefile/{*File}",
			BodyStyle = WebMessageBodyStyle.Wrapped,
			ResponseFormat = WebMessageFormat.Xml)]
		public Result MoveFile(string File)
		{
			//Moves the Object file.png to /newfiles/file.png :
			//0-byte "/" problem has been corrected
			
			Result result = new Result();

			string encodedMetaName =
		   WcfRequest.Current.Headers["x-glad-newname"];

			string copyonly =
			WcfRequest.Current.Headers["x-glad-copyonly"];

			// x-glad-copyonly is true only for the case-insensitive value "true". Any other value
			// moves the object.
			bool copyonlyboolean = false;
			if (!string.IsNullOrEmpty(copyonly) && String.Compare(copyonly,"true",true)==0)
				copyonlyboolean = true;

			// The destination header is required and is checked before authorization. A missing
			// header returns "Parameter missing".
			if (String.IsNullOrEmpty(encodedMetaName))
			{
				//Config Wrong
				result.Reason = "Parameter missing";
				return result;
			}

			File = GetRequestObjectPath(File);

			StorageInfo StoreInfo = GetInfoFromHeader();
			if (StoreInfo == null)
			{
				result.Success = false;
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}
			File = GetRealPath(File, StoreInfo);
			encodedMetaName = HttpUtility.UrlDecode(encodedMetaName);
			// Both ends get the store folder. With folder "f", a newname of "%2FPictures%2Fa.png"
			// decodes to "/Pictures/a.png", becomes "f//Pictures/a.png", and collapses to
			// "f/Pictures/a.png".
			encodedMetaName = GetRealPath(encodedMetaName, StoreInfo);

			try
			{
				using (IAmazonS3 s3 = NewS3Client(StoreInfo))
				{
					//Over HTTP To copy an object and save it under a different key (rename) do a PUT 
					// request with the Copy source header (see PUT Object to find if this is considered a rename in versioned buckets) :

					CopyObjectRequest request = new CopyObjectRequest();
					request.SourceBucket = StoreInfo.bucket;
					request.DestinationBucket = StoreInfo.bucket;
					request.SourceKey = File;
					request.DestinationKey = encodedMetaName;

					// A move is a copy followed by a delete of the source. Success is set only
					// when the responses for the steps taken are non-null.
					CopyObjectResponse response = s3.CopyObject(request);
					if (response != null)
					{
						if (copyonlyboolean)
						{
							result.Success = true;
						}else
						{

							//0-byte folder creation will not be required because the "missing" folders will be under "parent folder"
							DeleteObjectRequest deleteObjRequest = new DeleteObjectRequest();
							deleteObjRequest.BucketName = StoreInfo.bucket;

							deleteObjRequest.Key = File;

							//response is no use but we need to wait for timeout or throw
							DeleteObjectResponse deleteResponse = s3.DeleteObject(deleteObjRequest);
							if (deleteResponse != null)
							{
								result.Success = true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				result.Reason = ex.Message;
			}
			return result;
		}



		[WebInvoke(
			Method = "PUT",
			UriTemplate = "movefolderfiles/{*Folder}",
			BodyStyle = WebMessageBodyStyle.Wrapped,
			ResponseFormat = WebMessageFormat.Xml)]
		public Result MoveFolderFiles(string Folder)
		{
			//Moves the Object file.png to /newfiles/file.png :
			//0-byte "/" problem has been corrected
			Result result = new Result();

			// This uses the same header rules as MoveFile. It moves only the direct files under
			// "Folder/" from one listing page, and sub-folders are not touched.
			string encodedMetaName =
		   WcfRequest.Current.Headers["x-glad-newname"];

			string copyonly =
			WcfRequest.Current.Headers["x-glad-copyonly"];

			bool copyonlyboolean = false;
			if (!string.IsNullOrEmpty(copyonly) && String.Compare(copyonly, "true", true) == 0)
				copyonlyboolean = true;

			if (String.IsNullOrEmpty(encodedMetaName))
			{
				//Config Wrong
				result.Reason = "Parameter missing";
				return result;
			}


			Folder = GetRequestObjectPath(Folder);

			StorageInfo StoreInfo = GetInfoFromHeader();

			if (StoreInfo == null)
			{
				result.Success = false;
				result.Reason = FAILED_REASON.AUTH_FAILED.ToString("f");
				return result;
			}
			Folder = GetRealPath(Folder, StoreInfo);


			encodedMetaName = HttpUtility.UrlDecode(encodedMetaName);
			encodedMetaName = GetRealPath(encodedMetaName, StoreInfo);
			
			try
			{
				using (IAmazonS3 s3 = NewS3Client(StoreInfo))
				{
					//list all objects of the folder

					int count = 0;
					ListObjectsRequest requestList = new ListObjectsRequest();
					requestList.BucketName = StoreInfo.bucket;
					requestList.Delimiter = "/";
					// Both the source folder and the destination name already include the store
					// folder here.
					requestList.Prefix = Folder + "/";
					ListObjectsResponse objectList = s3.ListObjects(requestList);

					foreach (var entry in objectList.S3Objects)
					{
						if (entry.Key == Folder)
						{
						}
						else
						{
							int positionz = entry.Key.LastIndexOf('/');
							// Each file keeps its last key segment under the destination. The
							// placeholder "Folder/" differs from Folder, yields an empty name, and
							// is copied to "newname/", which recreates the folder marker at the
							// destination.
							string actualfilename = entry.Key.Substring(positionz + 1);
							string Fileaa = Folder+"/"+actualfilename;
							string EncodedMetaNameaa = encodedMetaName+"/"+actualfilename;

							CopyObjectRequest request = new CopyObjectRequest();
							request.SourceBucket = StoreInfo.bucket;
							request.DestinationBucket = StoreInfo.bucket;
							request.SourceKey = Fileaa;
							request.DestinationKey = EncodedMetaNameaa;

							CopyObjectResponse response = s3.CopyObject(request);
							if (response != null)
							{
								//SUCCESS
								if (!copyonlyboolean)
								{
									//MOVE OR RENAME
									DeleteObjectRequest deleteObjRequest = new DeleteObjectRequest();
									deleteObjRequest.BucketName = StoreInfo.bucket;
									deleteObjRequest.Key = Fileaa;
									//response is no use but we need to wait for timeout or throw
									DeleteObjectResponse deleteResponse = s3.DeleteObject(deleteObjRequest);
									if (deleteResponse != null)
									{
										//SUCCESS
									}
									else
									{
										//did not delete means no permission
										result.Reason = "Failed to delete original copy";
										// A null delete response stops the loop. Files moved
										// before that point stay at the destination.
										return result;
									}
								}
							}
							else
							{
								result.Reason = "Failed to copy";
								return result;
							}
							count++;
							// In move mode the call stops with TooBigFolderToMove after the 51st
							// file. Files already moved are not restored. Copy-only mode has no
							// cap.
							if (count > 50 && (!copyonlyboolean) )
							{
								//we have more service that just one call is exeeded
								result.Reason = FAILED_REASON.TooBigFolderToMove.ToString();
								return result;
							}
						}
					}

				}

				result.Success = true;
				
			}
			catch (Exception ex)
			{
				result.Reason = ex.Message;
			}
			return result;
		}


		[WebInvoke(
			Method = "GET",
			UriTemplate = "storageplugininfo",
			BodyStyle = WebMessageBodyStyle.WrappedResponse,
			ResponseFormat = WebMessageFormat.Xml)]
		public StoragePluginInfo GetStoragePluginInfo()
		{
			StoragePluginInfo info = new StoragePluginInfo();

			// This tells callers that the movefile and movefolderfiles operations are available.
			info.FileMove = true;

			info.Success = true;
			return info;

		}
		
		//////////////////
		//Service Log 2//
		[WebGet(UriTemplate = "helloworld2")]
		public string HelloWorld2()
		{
			String ipstr = Service1.GetIPAddressString();
			String test = WcfRequest.Current.Url.AbsoluteUri;

			return "Hello World2 @ GHelper " + WcfRequest.Current.Url + " @  IMelbevexStorage @ " + ipstr;
		}

		private static string GetTokenFromHeader()
		{
			// This returns null when the header is absent. SignupService forwards the value to the
			// user-management call.
			return WebOperationContext.Current.IncomingRequest.Headers["x-glad-token"];
		}

		private static string GetSysTokenFromHeader()
		{
			return WebOperationContext.Current.IncomingRequest.Headers["x-glad-systok"];
		}

		[WebInvoke(UriTemplate = "signupservice",
            BodyStyle = WebMessageBodyStyle.Wrapped,
            RequestFormat = WebMessageFormat.Xml)]
        public Result SignupService(string DomainUser, string Descriptor, string WcfEndPoint)
        {
            Result re = new Result();

            string LocalMachineToken = GetSysTokenFromHeader();
            // The system token is checked before anything else. A bad token returns BadSystemToken
            // without reading the descriptor.
            if (!AccessTicket.CheckSystemToken(LocalMachineToken))
            {
                re.Success = false;

                re.Reason = FAILED_REASON.BadSystemToken.ToString();
                return re;
            }

            string x_glad_token = GetTokenFromHeader();
            if (String.IsNullOrEmpty(DomainUser))
            {
                DomainUser = ".";
            }
            
            // The service's base URL is the request URL up to and including its last "/". For
            // example, ".../Service1.svc/signupservice" becomes ".../Service1.svc/". It is stored
            // as the descriptor endpoint.
            string workdingdirectory = WcfRequest.Current.Url.AbsoluteUri;
            int index = workdingdirectory.LastIndexOf("/");
            if (index > 0)
                workdingdirectory = workdingdirectory.Substring(0, index+1);

            
            
            Result result = new Result();

            UserMgmtLib cc = new UserMgmtLib(WcfEndPoint);
            cc.x_glad_token = x_glad_token;
            // The user's storage metadata is fetched with the caller's x-glad-token. A failure
            // there returns that call's Reason.
            MetaResult metaResult = cc.User_GetMeta(DomainUser, Common.HomeStorageServiceString, "service_storage");
            
            if (!metaResult.Success)
            {
                result.Reason = metaResult.Reason;
                return result;
            }

            if (metaResult.MetaList.Count > 0)
            {
            }

            string homedir =  metaResult.Reason;

            
            
            SignupInfo si = new SignupInfo();
            // The signup descriptor decides between the user's own bucket credentials and a hosted
            // folder.
            si.fromXml(Descriptor);

            VelteZoDescriptor gsd = null;
            if (si.BringOwnAccount == true)
            {
                gsd = new VelteZoDescriptor();
                gsd.AccessKeyId = si.AccessKeyId;
                gsd.SecretKey = si.SecretKey;
                gsd.Bucket = si.Bucket;
                gsd.Folder = si.Folder;


                // For an own account, Documents and Pictures are created with the supplied
                // credentials. Their results are not checked, so an existing folder does not stop
                // signup.
                StorageInfo StoreInfo = new StorageInfo();
                StoreInfo.GSD = gsd;
                MkdirInternal("Documents", StoreInfo);
                MkdirInternal("Pictures", StoreInfo);
                
            }else
            {
                gsd = new VelteZoDescriptor();

                // A hosted account gets a new GUID folder with Documents and Pictures inside it.
                // The folders are created in GCSBucket, while the descriptor names GCSBucket2, and
                // the two are the same bucket when GCSBucket2 is not configured.
                string newUUIDPath = System.Guid.NewGuid().ToString();

                string myKeyID = Utils.GetTallanorSetting("GCSAccessKey");
                string MySecretID = Utils.GetTallanorSetting("GCSSecret");
                string MyBucket = Utils.GetTallanorSetting("GCSBucket");

                string MyBucket2 = Utils.GetTallanorSetting("GCSBucket2"); 
                if (String.IsNullOrEmpty(MyBucket2))
                {
                    MyBucket2 = MyBucket; //for backward compatibility in case this property in NOT in the web config
                }

                VelteZoDescriptor gsd2 = new VelteZoDescriptor();
                gsd2.AccessKeyId = myKeyID;
                gsd2.SecretKey = MySecretID;
                gsd2.Bucket = MyBucket;
                StorageInfo StoreInfo = new StorageInfo();
                StoreInfo.GSD = gsd2;

                MkdirInternal(newUUIDPath, StoreInfo);
                MkdirInternal(newUUIDPath + "/Documents", StoreInfo);
                MkdirInternal(newUUIDPath + "/Pictures", StoreInfo);


                // The descriptor keeps no secret. Its "*gcs2" key id makes GetInfoFromHeader
                // substitute the configured credentials while keeping this bucket and the GUID
                // folder.
                gsd.AccessKeyId = "*gcs2";
                gsd.SecretKey = null;
                gsd.Bucket = MyBucket2;
                gsd.Folder = newUUIDPath;
                

            }
            gsd.ServiceType = (int)ServiceClass.TallanorCloudStor;
            gsd.Endpoint = workdingdirectory;
            // When the signup descriptor carries no service GUID, Common.GooglePlugin is used.
            if (si.ServiceGuid == Guid.Empty)
                    si.ServiceGuid = Common.GooglePlugin;
            gsd.Guid = si.ServiceGuid.ToString();

            string xml = gsd.toXml();
            // The descriptor XML is returned in Context. It is the same type that
            // GetInfoFromHeader parses from x-glad-storeconfig.
            result.Context = xml;

            result.Success = true;
            return result;

        }

        [WebInvoke(UriTemplate = "cancelservice",
            BodyStyle = WebMessageBodyStyle.Wrapped,
            RequestFormat = WebMessageFormat.Xml)]
        public Result CancelService(string Token,string DomainUser, string License)
        {
            Utils.log("Cancel Service Request");

            Result result = new Result();
            return result;
        }
		
	}
}
