/*
 * Proxies one HTTP upload to a storage service asynchronously and serves as the IAsyncResult
 * handed back to the hosting pipeline. BeginPutUpload builds the object and queues BeginUploadPut
 * on the thread pool. That method resolves the user token and destination path from cookies,
 * headers, query values or application sessions, picks the input source, and asks
 * StorageUploadHelper for a storage request. The body then moves through a callback chain: request
 * stream, read, filter and hash with optional in-place encryption, write, repeated until the
 * remaining byte count reaches zero. After that come the storage response and an optional
 * follow-up request. The success and error paths end in Complete, which records the outcome in the
 * shared perf counter, releases streams and invokes the caller's callback.
 */
using System;
using System.Web;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.Xml.Serialization;
using user;
using System.Diagnostics;

namespace VelteZo
{
	/// <summary>
	/// Holds the state one upload carries between thread-pool callbacks; BeginUploadPut fills the
	/// fields below before the first asynchronous call, and the callbacks that follow read them.
	/// </summary>
	public class AsyncUpload : IAsyncResult
	{
		/// <summary>
		/// Reported through CompletedSynchronously; the constructor takes it from its caller, and
		/// BeginPutUpload passes false.
		/// </summary>
		private bool m_CompletedSynced = false;
		
		/// <summary>
		/// Set by Complete before the callback runs, so the callback already sees IsCompleted as
		/// true.
		/// </summary>
		private bool m_Completed = false;
		private AsyncCallback m_Callback = null;
		private Object m_SyncState = null;
		
		/// <summary>
		/// Context of the request being uploaded; Complete reads its response status to classify
		/// the request in m_Perf.
		/// </summary>
		private HttpContext m_Context = null;
		
		/// <summary>
		/// Cached from m_Context in BeginUploadPut; the callbacks set the client's status code
		/// through m_Response.
		/// </summary>
		HttpResponse m_Response;
		HttpRequest m_Request;
		
		/// <summary>
		/// Source of the upload body: the raw request stream, a posted file, a fetched image or
		/// storage object, or a template file.
		/// </summary>
		private Stream m_InputStream = null;
		/// <summary>
		/// Request stream of the storage upload request m_req, obtained in GetOutStreamCallBack.
		/// </summary>
		private Stream m_OutStream = null;
		private WebRequest m_req = null;
		
		/// <summary>
		/// 128 KiB; the largest number of bytes a single read asks for.
		/// </summary>
		private int m_BufferSize = 131072;
		/// <summary>
		/// Single buffer reused for every read and write; the chain keeps only one read or write
		/// pending at a time, so the buffer is not refilled until the write that uses it has ended.
		/// </summary>
		private byte[] m_Buffer = null;
		
		/// <summary>
		/// Bytes still to be read from m_InputStream; starts at the input length and drops by each
		/// read's size, and reaching zero ends the read loop.
		/// </summary>
		private long m_TotalSize = 0;
		private int m_WriteSize = 0;
		
		/// <summary>
		/// Created only when the upload result carries a DAREPwd; encrypts each chunk in place
		/// after it has been filtered and hashed.
		/// </summary>
		DataAtRestEncryptor m_DAREEncryptor = null;
		
		/// <summary>
		/// Bytes forwarded so far; reported to m_Perf when the request ends with status 200.
		/// </summary>
		private long m_Index = 0;
		
		private const int m_MaxChunkSize = 16354;
		
		/// <summary>
		/// Saved for GetResponseCallBack, which reports the finished upload through
		/// StorageUploadHelper.OnFileUploaded.
		/// </summary>
		private string m_AltPath;
		private string m_Token = null;
		UploadResult m_UploadResult = null;
		/// <summary>
		/// Fed every plaintext chunk; created only when the upload result has a GITOrigPath.
		/// </summary>
		GITHash m_Hash = null;
		/// <summary>
		/// Second request and its body, both returned by CreateStorageUploadRequest;
		/// CompleteRequest sends them only after the main upload succeeds.
		/// </summary>
		WebRequest m_creq = null;
		byte[] m_cbytes = null;
		
		/// <summary>
		/// Kept so Complete can close the storage response whose stream serves as input when the
		/// x-glad-fileuri header is set.
		/// </summary>
		HttpWebRequest request2Storge = null;
		HttpWebResponse response2Storage = null;
		
		/// <summary>
		/// Filter stack for the upload's domain, user and path; it sees every chunk, and its
		/// EndSession can reject the upload with 422.
		/// </summary>
		GladFilterStack mFilterStack = null;
		
		/// <summary>
		/// Static, so one counter is shared by every upload; each constructor calls BeginRequest,
		/// and Complete makes the matching EndRequest.
		/// </summary>
		public static RequestPerf m_Perf = new RequestPerf();
		
		public AsyncUpload ()
		{
		}
		
		/// <summary>
		/// Records the caller's callback and state and counts the request as begun in m_Perf.
		/// </summary>
		public AsyncUpload (HttpContext context, Boolean Completed, Boolean SyncCompleted,
							AsyncCallback cb, Object State)
		{
			Trace.WriteLine("[PutUp]AsyncUpload");
			m_Context = context;
			m_Completed = Completed;
			m_SyncState = State;
			m_Callback = cb;
			m_CompletedSynced = SyncCompleted;
			
			m_Perf.BeginRequest();
		}
		public object AsyncState {
			get {
				return m_SyncState;
			}
		}
		
		public System.Threading.WaitHandle AsyncWaitHandle {
			get {
				return null;
			}
		}
		
		public bool CompletedSynchronously {
			get {
				return m_CompletedSynced;
			}
			set {
				m_CompletedSynced = false;
			}
		}
		
		public bool IsCompleted {
			get {
				return m_Completed;
			}
			set {
				m_Completed = value;
			}
		}
		
		/// <summary>
		/// Ends the upload: records the outcome, releases streams, marks completion and invokes the
		/// callback. Status 200 is reported as EndRequest(false, m_Index) and any other status as
		/// EndRequest(true, 0). Failures while closing the streams are swallowed so the callback
		/// still runs, and the filter stack is disposed only after the callback.
		/// </summary>
		public void Complete(){
			try {
				if (m_Context.Response.StatusCode == 200)
					m_Perf.EndRequest(false, m_Index);
				else
					m_Perf.EndRequest(true, 0);
			}
			catch(Exception e){}
						
			try
			{
				if (m_InputStream != null)
				{
					m_InputStream.Close();
					m_InputStream.Dispose();
				}
				
				m_InputStream = null;
			}
			catch(Exception e){}
			
			try
			{
				if ( m_OutStream != null )
				{
					m_OutStream.Close();
					m_OutStream.Dispose();
				}
				
				m_OutStream  = null;
			}
			catch(Exception e){}
			
			// Closes the storage response kept from the x-glad-fileuri input source.
			if ( response2Storage != null )
			{
				response2Storage.Close();
				response2Storage.Dispose();
			}
			
			m_Completed = true;
			
			// Runs after m_Completed is set, so the host sees the upload as finished.
			if ( m_Callback != null )
				m_Callback(this);
			
			try
			{
				if ( mFilterStack != null )
				    mFilterStack.Dispose();
			}
			catch(System.Exception Ex){			}
		}
		
		/// <summary>
		/// Handles one finished read: subtracts the bytes from m_TotalSize, passes the plaintext to
		/// the filter stack and the hash, encrypts in place if needed, and writes the same buffer
		/// range. A read of zero bytes while bytes are still expected means the input ended early
		/// and is treated as an error.
		/// </summary>
		private void ReadCallBack(IAsyncResult ar){
			try {
				
			    int size = m_InputStream.EndRead(ar);
			    if (size == 0 && m_TotalSize > 0) throw new Exception("Input ended before its length");
			    
			    m_TotalSize = (m_TotalSize - (long)size);
				m_WriteSize = size;
				
	    		if ( mFilterStack != null )
	    		{
	    			mFilterStack.OnData(m_Buffer, 0, (long)size);
	    		}
	    	
			    // Hashing and filtering come before encryption because EncryptInplace overwrites
			    // m_Buffer; swapping the order would hash ciphertext.
			    if (m_Hash != null)
			    	m_Hash.TransformBlock(m_Buffer, 0, size, null, 0);
			    
				if ( m_DAREEncryptor != null )
				  if (m_DAREEncryptor.EncryptInplace(m_Buffer, 0, size) == null) throw new Exception("Failed to encrypt data");
				  
			    m_Index = m_Index + size;

			    m_OutStream.BeginWrite(m_Buffer, 0, size, new AsyncCallback(WriteCallBack), null);
				return;
			}
			catch(Exception ex){
				m_Response.StatusCode = 500;
				Trace.WriteLine("[PutUp]ReadCallbacl,Excep:" + ex.Message);
				Complete();
			}
		}
		
		/// <summary>
		/// Reads the storage service's final answer once the whole body is written. 200 OK or 201
		/// Created becomes 200 for the client, the upload is reported to StorageUploadHelper with
		/// its errors ignored, and the follow-up request is sent. Any other code becomes 500.
		/// </summary>
		private void GetResponseCallBack(IAsyncResult ar){//completed
			try {
				using (WebResponse response =  m_req.EndGetResponse(ar)) {
			
					HttpWebResponse httpRes = (HttpWebResponse)response; 
					
					if (httpRes.StatusCode == HttpStatusCode.OK || httpRes.StatusCode == HttpStatusCode.Created) {
						m_Response.StatusCode = 200;
						try {
							StorageUploadHelper.OnFileUploaded(m_Context, m_Token, m_AltPath, m_UploadResult.ReportSizeChange,
							                                 m_UploadResult.NeedsReport, m_UploadResult.GITOrigPath, m_Hash, null);
						}
						catch(System.Exception) {}
						
						CompleteRequest();
					}
					else {
						Trace.WriteLine("[PutUp]getresponsecall back,bad response code:" + httpRes.StatusCode);
						
						m_Response.StatusCode = 500;
						Complete();
					}
				}
			}
			
			catch(System.Net.WebException wEx){
				// For an HTTP error, the storage body is read into the trace with an indent prefix
				// after each newline so its lines stay grouped; read failures leave the text
				// empty.
				string response = ""; 
				m_Response.StatusCode = 500;
				try {
					Stream responseStream = wEx.Response.GetResponseStream();
					if (responseStream != null) {
						StreamReader responseReader = new StreamReader(responseStream);
						response = responseReader.ReadToEnd();
						response = response.Replace("\n", "\n[Putup]  ");
					}
				}
				catch(System.Exception){}
			    Trace.WriteLine("[PutUp]Get response call back,Web Excep:"+wEx.Message+","+response);
			    Complete();
			}
			catch(Exception ex){
				m_Response.StatusCode = 500;
				Trace.WriteLine("[PutUp]Get response call back,Excep:"+ex.Message);
				Complete();
			}
		}
		
		/// <summary>
		/// Starts the follow-up request m_creq when one exists and returns, leaving Complete to the
		/// end of that chain. With no follow-up, or when BeginGetRequestStream throws a
		/// WebException, it calls Complete directly with the status already set. Other exceptions
		/// change the status to 500 first.
		/// </summary>
		private void CompleteRequest()
		{
			try
			{
				if ( m_creq != null )
				{
					try {
						m_creq.BeginGetRequestStream(new AsyncCallback(GetChangeLogOutStreamCallBack), null);				
						return;
					}
					catch(WebException wex){}
				}
			}	
			catch(System.Exception Ex)
			{
				Trace.WriteLine("[PutUp]complete request,Ex:" + Ex.Message);
				m_Response.StatusCode = 500;
			}
			
			Complete();
		}
		
		/// <summary>
		/// Last link of the follow-up chain: the response is only ended and disposed. A failure is
		/// traced without changing the client's status, and Complete runs either way.
		/// </summary>
		private void OnChangeLogResponse(IAsyncResult ar)
		{
			try
			{
				using (WebResponse response =  m_creq.EndGetResponse(ar))
				{
					HttpWebResponse httpRes = (HttpWebResponse)response; 
				}
			}
			catch(System.Exception Ex)
			{
				Trace.WriteLine("[PutUp]changlog response,Ex:" + Ex.Message);
			}
	
			Complete();
		}
		
		/// <summary>
		/// Runs when the follow-up body write finishes and asks for that request's response.
		/// </summary>
		private void OnChangeLogWrite(IAsyncResult ar)
		{
			try
			{
				m_creq.BeginGetResponse(new AsyncCallback(OnChangeLogResponse), null);
			}
			catch(Exception ex){
				Trace.WriteLine("[PutUp]change log write,Ex:" + ex.Message);
				Complete();
			}
		}
		
		/// <summary>
		/// Gets the follow-up request stream and writes m_cbytes to it in one call. When the upload
		/// result has a DAREPwd, the bytes are first encrypted in place with a fresh encryptor, so
		/// m_cbytes holds ciphertext afterwards.
		/// </summary>
		private void GetChangeLogOutStreamCallBack(IAsyncResult ar)
		{
			try {
				Stream RequestStream = m_creq.EndGetRequestStream(ar);
				
				if (!String.IsNullOrEmpty(m_UploadResult.DAREPwd))
				{
					DataAtRestEncryptor dataatrest = new DataAtRestEncryptor(m_UploadResult.DAREPwd);
					dataatrest.EncryptInplace(m_cbytes, 0, m_cbytes.Length);
				}
				
				RequestStream.BeginWrite(m_cbytes, 0, m_cbytes.Length, new AsyncCallback(OnChangeLogWrite), null);
			}
			catch(Exception ex){
				Trace.WriteLine("[PutUp]get change log request stream,Excep:" + ex.Message);
				Complete();
			}
		}
		
		/// <summary>
		/// Ends a chunk write, then decides the next step: with bytes left it reads the next chunk,
		/// capped at the remaining count; at zero it closes the filter session and asks for the
		/// storage response. Example: if each read fills its request, 300000 bytes are read as
		/// 131072, 131072, then 37856.
		/// </summary>
		private void WriteCallBack(IAsyncResult ar){
			try {
				m_OutStream.EndWrite(ar);
				
				// The filter session is closed only after the final write; an exception from
				// EndSession rejects the upload with 422, and the storage response is never
				// requested.
				if ( mFilterStack != null && m_TotalSize == 0 )
				{
					try
					{
					  mFilterStack.EndSession();
					}
					catch(System.Exception badpolicyEx)
					{
						Trace.WriteLine("[PutUp]end session,Ex:"+badpolicyEx.Message);
						m_Response.StatusCode = 422;
						Complete();
						return;
					}
				}
				
				int size = m_BufferSize;
				if (m_TotalSize == 0) {
					m_req.BeginGetResponse(new AsyncCallback(GetResponseCallBack), null);
				} else {
					if (size > m_TotalSize)
						size = (int)m_TotalSize;
					
					m_InputStream.BeginRead(m_Buffer, 0, size, new AsyncCallback(ReadCallBack), null);
				}
			}
			catch(Exception ex){
				Trace.WriteLine("[PutUp]write call back,Ex:"+ex.Message);
				m_Response.StatusCode = 500;
				Complete();
			}
		}
		
		/// <summary>
		/// Stores the storage request stream and starts the first read. An empty body asks for zero
		/// bytes; ReadCallBack then writes nothing, m_TotalSize is still zero, and WriteCallBack
		/// goes straight to the response.
		/// </summary>
		private void GetOutStreamCallBack(IAsyncResult ar){
			try {
				m_OutStream = m_req.EndGetRequestStream(ar);
					
				int size = m_BufferSize;
				
				if (size > m_TotalSize)
					size = (int)m_TotalSize;
				
				m_InputStream.BeginRead(m_Buffer, 0, size, new AsyncCallback(ReadCallBack), null);
			}
			catch(Exception ex){
				Trace.WriteLine("[PutUp]get out stream,Ex:"+ex.Message);
				m_Response.StatusCode = 500;
				Complete();
			}
		}
		
		/// <summary>
		/// Runs on a thread-pool thread and does all the synchronous setup before the callback
		/// chain: token and path resolution, choice of input, storage request creation and the
		/// early-exit cases. Any exception here becomes 400, with the exception text as the status
		/// description.
		/// </summary>
		public void BeginUploadPut(Object workItemState)
		{
			HttpContext context = m_Context;
			
			bool isFromContainerUploader = false;
			
			try{
				  m_Request = context.Request;
				  m_Response = context.Response;
			
				  Trace.WriteLine("[PutUp]ProcessRequest, BeginUploadPut");
				  HttpCookie y_glad_token = context.Request.Cookies["y-glad-token"];
				  string usertoken = context.Request.Headers["x-glad-token"];
				  string objectManifest = context.Request.Headers["X-Object-Manifest"];
				  string filetoken = context.Request.Headers["x-glad-filekey"];
				  string FileUri = context.Request.Headers["x-glad-fileuri"];
				  string altdestpath = context.Request.Headers["x-glad-altpath"];
				  string ResolveASID = context.Request.Headers["x-glad-asid"];
				  
				  string NewFile = context.Request.Headers["x-glad-newfile"];
				
				  try
				  {
					  // The asid comes from its header first, then from the form or query value
					  // asidu depending on the HTTP method; an error while reading it leaves it
					  // null.
					  if ( String.IsNullOrEmpty(ResolveASID) )
					  {
					  	if (String.Compare(context.Request.HttpMethod, "POST") == 0)
						  ResolveASID = context.Request.Params["asidu"];
					  	else
					  	  ResolveASID = context.Request.QueryString["asidu"];
					  }
				  }
				  catch(Exception Ex)
				  {
					  ResolveASID = null;
					  Trace.WriteLine("[PutUp]AsyncUpload, bad asid,excep:"+Ex.Message);
				  }
				  
				  Trace.WriteLine("[PutUp]AsyncUpload:"+ResolveASID);
				  
				  if ( !String.IsNullOrEmpty(ResolveASID) )
				  {
				  	Trace.WriteLine("[PutUp]asid:"+ResolveASID);
					// ':' in the asid is turned back into '+' before the lookup. A found session
					// supplies both the destination path and the user token, replacing the header
					// values.
					GladApplicationSession appSession = GladAppSessionMgr.GetApplicationSession(ResolveASID.Replace(":", "+"));
					if ( appSession != null )
					{
						altdestpath = appSession.Target;
						
						usertoken = AccessTicket.GetIdentityTicketToken(0, appSession.OrigUserId);
						Trace.WriteLine("[PutUp]asid, target="+altdestpath);
					}
					else
					{
					  Trace.WriteLine("[PutUp]asid, bad:"+ResolveASID);
					}
				  }
				  
				  // When no path is set yet, the x-glad-altupath header is read as base64 in which
				  // ':' and '|' stand for '+' and '#'. After decoding, '+' and '#' in the text map
				  // to '|' and ':'.
				  if ( String.IsNullOrEmpty(altdestpath) )
				  {
					  altdestpath = context.Request.Headers["x-glad-altupath"];
					  
					  if (!String.IsNullOrEmpty(altdestpath))
					  {
					  	  altdestpath = altdestpath.Replace(':', '+');
					  	  altdestpath = altdestpath.Replace('|', '#');
					  	  
						  byte[] bbytes = System.Convert.FromBase64String(altdestpath);
						  altdestpath = System.Text.Encoding.UTF8.GetString(bbytes).Replace("+","|").Replace("#",":");
					  }
				  }
				  // A file key overrides the values above: its session sets the destination and a
				  // token for the session's original user, and an unknown key is answered with
				  // 400.
				  if ( !String.IsNullOrEmpty(filetoken))
				  {
				     GladApplicationSession appSession = GladAppSessionMgr.GetApplicationSession(filetoken);
					 if ( appSession == null )
					 {
						context.Response.StatusCode = 400;
						context.Response.StatusDescription = "destination path";
						Complete();
						return;
					 }
					
					 y_glad_token = new HttpCookie("y-glad-token");
				  
				  	 y_glad_token.Value = AccessTicket.GetIdentityTicketToken(0, appSession.OrigUserId);
					 altdestpath = appSession.Target;
				 }
				
				 // After that, the token is taken from the cookie, then from a y-glad-token
				 // header, then from the x-glad-token header or the asid session's token; if none
				 // is present the answer is 401.
				 if ( y_glad_token == null || String.IsNullOrEmpty(y_glad_token.Value) )
				 {
					 string usertokenheader = context.Request.Headers["y-glad-token"];
	                 if ( !String.IsNullOrEmpty(usertokenheader) )
				     {
				       y_glad_token = new HttpCookie("y-glad-token");
					   y_glad_token.Value = usertokenheader;
	                 }
				 }
					 
				 if ( y_glad_token == null || String.IsNullOrEmpty(y_glad_token.Value) )
				 {
					if ( String.IsNullOrEmpty(usertoken) )
					{
						context.Response.AddHeader("Content-Type", "text/plain"); 
	                    context.Response.Write("Please Set Cookie"); 
	                    context.Response.Status = "401 Unauthorized";
						context.Response.StatusCode = 401;
						
						Complete();
						return;
					}
					
					 y_glad_token = new HttpCookie("y-glad-token");
					 y_glad_token.Value = usertoken;
				  }
				
				  // The destination path is required; it is URL-decoded only after all sources
				  // have been tried.
				  if(String.IsNullOrEmpty(altdestpath))
				  {
				  	Trace.WriteLine("[PutUp]null altpath");
					context.Response.StatusCode = 400;
					context.Response.StatusDescription = "destination path";
					Complete();
					return;
				  }
					
				  altdestpath = HttpUtility.UrlDecode(altdestpath);	
				  Trace.WriteLine("[PutUp]altpath:"+altdestpath);
				
				  // ok lets see how we need to get the coontent
			
				  Stream StreamInputData = null;
				  // The input source is chosen in this order: an image URL, the first posted file,
				  // a new-file template, the raw request body, or a storage object at
				  // x-glad-fileuri. Each branch also sets the byte length the upload will send.
				  string imageto = null;
				  HttpPostedFile postfile = null;
				  try
				  {
				  	if (String.Compare(context.Request.HttpMethod, "POST") == 0)
					  imageto = context.Request.Params["image"];
				  	else
				  	  imageto = context.Request.QueryString["image"];
				  }
				  catch(Exception Ex)
				  {
					  imageto = null;
					  Trace.WriteLine("[PutUp]AsyncUpload, bad image,excep:"+Ex.Message);
				  }
				  
				  long StreamInputDataLength = context.Request.ContentLength;
				
				  if ( !String.IsNullOrEmpty(imageto) )
				  {
					  Trace.WriteLine("[PutUp]has image:" + imageto);	
					  WebRequest request = WebRequest.Create(imageto);
					  // The URL is checked by IsWebImageUrl before the GET is issued; a rejected
					  // URL throws and ends as 400.
					  if (!StorageBufferedPostUploadHandler.IsWebImageUrl(request.RequestUri))
					      throw new Exception("bad image");
			          request.Method="GET";
				      WebResponse imageResponse = request.GetResponse();
					  
				      StreamInputData = imageResponse.GetResponseStream();
					  StreamInputDataLength = imageResponse.ContentLength;
					  Trace.WriteLine("[PutUp]has image:" + imageto + "," + StreamInputDataLength);
				
				  }
				  else if (context.Request.Files != null && context.Request.Files.Count > 0) 
				  {
					    Trace.WriteLine("[PutUp]has post file:" + altdestpath + "," + StreamInputDataLength);
					    postfile = context.Request.Files[0];
					    
						StreamInputData = postfile.InputStream;
						StreamInputDataLength = postfile.ContentLength;
				  }
				  else if ( !String.IsNullOrEmpty(NewFile) )
				  {
				  	// Templates are read from a templates folder beside the requested physical
				  	// file, named empty plus the extension.
				  	if ( (String.Compare(NewFile, "xlsx", true) == 0) || (String.Compare(NewFile, "pptx", true) == 0))
				  	{
						string physicalpath = context.Request.PhysicalPath;
						FileInfo fileInfo = new FileInfo(physicalpath);
						string DirPath = fileInfo.Directory.FullName;
						string TemplatePath = System.IO.Path.Combine(DirPath, "templates", "empty." + NewFile);
						StreamInputData = new FileStream(TemplatePath, FileMode.Open, FileAccess.Read, FileShare.Read);
						
						StreamInputDataLength = StreamInputData.Length;
				  	}
					else
					{
					    // Other extensions go through Path.GetFileName, which drops any directory
					    // parts from the name; errors opening the template are caught here.
					    try {
						    string physicalpath = context.Request.PhysicalPath;
							FileInfo fileInfo = new FileInfo(physicalpath);
							string DirPath = fileInfo.Directory.FullName;
							string TemplatePath = System.IO.Path.Combine(DirPath, "templates", System.IO.Path.GetFileName("empty." + NewFile));
							StreamInputData = new FileStream(TemplatePath, FileMode.Open, FileAccess.Read, FileShare.Read);
					      
					      StreamInputDataLength = StreamInputData.Length;
						}
						catch(Exception) {
					    }
					}
				   
				  }
				  else if ( String.IsNullOrEmpty(FileUri) )
				  {
				     // Without a URI, the body is read straight from the request without
				     // buffering, and the request's Content-Length is the size.
				     StreamInputData = context.Request.GetBufferlessInputStream();
				  }
				  else
				  {
					  // The storage object is fetched synchronously; its response is kept in
					  // response2Storage so Complete closes it, and its content length also seeds
					  // m_TotalSize.
					  request2Storge = (HttpWebRequest)WebRequest.Create(FileUri);
			          request2Storge.ServicePoint.ConnectionLeaseTimeout = 20000;
			          request2Storge.ServicePoint.MaxIdleTime = 60000;
			          request2Storge.Method="GET";
				      response2Storage = (HttpWebResponse)request2Storge.GetResponse();
				      
				      StreamInputData = response2Storage.GetResponseStream();
				      
				      StreamInputDataLength = m_TotalSize = response2Storage.ContentLength;
				  }
				  
				  Trace.WriteLine("[PutUp]altpath:" + altdestpath + "," + StreamInputDataLength);
				  
				  WebRequest creq1 = null;
				  byte[] lbytes1 = null;
				  UploadResult UploadResult1 = null;
				  
				  // The size is published in the context items before CreateStorageUploadRequest,
				  // which receives the context.
				  context.Items["x-glad-size"] = StreamInputDataLength.ToString();
				  
				  // Returns the storage upload request, plus an optional second request with its
				  // bytes and the upload result that every later step reads.
				  WebRequest req = StorageUploadHelper.CreateStorageUploadRequest(context, y_glad_token.Value, altdestpath, StreamInputDataLength, out creq1, out lbytes1, out UploadResult1);
				  if (req == null)
				  {
					 // A null request is not always a failure: when the result succeeds with next
					 // step Post, MultipartPost sends the body synchronously and the upload ends
					 // as 200.
					 if ( UploadResult1.Success && UploadResult1.NextStep == NEXT_STEP.Post.ToString("f") )
					 {
						 using( StreamInputData )
						 {
							  StorageUploadHelper.MultipartPost(UploadResult1, StreamInputData, StreamInputDataLength, null);
						 }
						 
						try
						{
						  StorageUploadHelper.OnFileUploaded(context, usertoken, altdestpath, UploadResult1.ReportSizeChange, UploadResult1.NeedsReport, null, null, null);
						}
						catch(System.Exception){}
						
						context.Response.StatusCode = 200;
						Complete();
						return;
					 }
					
					// Otherwise, a lock reason is answered with 409 and its text, and any other
					// outcome with 401.
					if ( UploadResult1 != null && !UploadResult1.Success && UploadResult1.Reason.Contains("File is locked by") ) // special case
					{
						Trace.WriteLine("[PutUp]altpath:" + altdestpath + "," + StreamInputDataLength + "," + UploadResult1.Reason);
						context.Response.AddHeader("Content-Type", "text/plain"); 
	                    context.Response.Write(UploadResult1.Reason); 
	                    context.Response.Status = "409 Conflicted";
						context.Response.StatusCode = 409;
					    Complete();
					}
					else
					{
					    Trace.WriteLine("[PutUp]altpath:" + altdestpath + "," + StreamInputDataLength + ", no cookie");
						context.Response.AddHeader("Content-Type", "text/plain"); 
	                    context.Response.Write("Please Set Cookie"); 
	                    context.Response.Status = "401 Unauthorized";
						context.Response.StatusCode = 401;
					   Complete();
					}
					return;
				  }
				  
				  if ( isFromContainerUploader && UploadResult1.Url != null && ( -1 != UploadResult1.Url.IndexOf("storage/filesvr.up")))
				  {
					  int pos = UploadResult1.Url.IndexOf("t=");
					  if ( pos != -1 )
					  {
					      string ticket = UploadResult1.Url.Substring(pos + 2);
						  
						  if (!string.IsNullOrEmpty(UploadResult1.DAREPwd))
						  {
							  StreamInputData = new DataAtRestStream(UploadResult1.DAREPwd, StreamInputData);
						  }
							    
					      FAILED_REASON reason = FilePutUploadHandler.UploadFilebyTicket(ticket, StreamInputData, StreamInputDataLength, null, null, null);
					      Trace.WriteLine("Async upload result :" + reason.ToString());
						  
						  if ( reason != FAILED_REASON.SUCCESS )
						  {
						  	  context.Response.StatusCode = 500;
							  if ( reason == FAILED_REASON.ACCESS_DENIED )
								  context.Response.StatusCode = 403;
							  else if ( reason == FAILED_REASON.BAD_QUOTA )
								  context.Response.StatusCode = 422;
							  else if ( reason == FAILED_REASON.EXCEED_QUOTA )
								  context.Response.StatusCode = 413;
						      else if ( reason == FAILED_REASON.FILE_LOCKED_NO_PERM )
								  context.Response.StatusCode = 409;
						  }
						  else
						  {
						  	try
							{
						     StorageUploadHelper.OnFileUploaded(context, y_glad_token.Value, altdestpath, UploadResult1.ReportSizeChange, UploadResult1.NeedsReport, null, null, null);
							}
							catch(System.Exception){}
							
						     if ( creq1 != null && lbytes1 != null)
						     {
								 pos = creq1.RequestUri.AbsoluteUri.IndexOf("t=");
					             if ( pos != -1 )
					             {
						            ticket = creq1.RequestUri.AbsoluteUri.Substring(pos + 2);
						            
						            if (!string.IsNullOrEmpty(UploadResult1.DAREPwd))
						            {
									    DataAtRestEncryptor darecbytes = new DataAtRestEncryptor(UploadResult1.DAREPwd);
									    darecbytes.EncryptInplace(lbytes1, 0, lbytes1.Length);
						            }
						            
							        FileSys.UploadFilebyTicket(ticket, lbytes1);
							     }
						     }
						  }
						  Complete();
						  return;
					  }
				  }
				  if ( isFromContainerUploader && UploadResult1.Url != null && ( -1 != UploadResult1.Url.IndexOf("storage/uplink.up")))
				  {
					  int pos = UploadResult1.Url.IndexOf("file=");
					  if ( pos != -1 )
					  {
					      //The file upload through put and post is a streaming proxy, since it is old.....1 version even, it can't hold the data
					      //besides it was coded in a different way.
					      string UpLinkPath = UploadResult1.Url.Substring(pos + 5);
					  
					      FAILED_REASON reason = LocalStoreStreamManager.UploadAsProxyStream(UpLinkPath, StreamInputData, StreamInputDataLength);
					      if ( reason != FAILED_REASON.SUCCESS )
						  {
						  	  context.Response.StatusCode = 500;
						  }
						  else
						  {
						  	try
							{
						     StorageUploadHelper.OnFileUploaded(context, y_glad_token.Value, altdestpath, UploadResult1.ReportSizeChange, UploadResult1.NeedsReport, null, null, null);
							}
							catch(System.Exception){}
						     if ( creq1 != null && lbytes1 != null)
						     {
						        pos = creq1.RequestUri.AbsoluteUri.IndexOf("t=");
					            if ( pos != -1 )
						        {
						            string ticket = creq1.RequestUri.AbsoluteUri.Substring(pos + 2);
						  
							        FileSys.UploadFilebyTicket(ticket, lbytes1);
							     }
						     }
						  }
						  
						  Complete();
						  return;
					  }
				  }
	
				
				  int curTimeout = req.Timeout;
				  req.Timeout = 86400000; // miliseconts 24 hours
				 
				  WebResponse response = null;
				  
				  if ( !String.IsNullOrEmpty(objectManifest) )
				  {
				  	Trace.WriteLine("[PutUp]Mainfest;" + objectManifest);
				  	WebRequest creq = null;
				  	byte[] lbytes = null;
				  	UploadResult UploadResult = null;
					WebRequest manifestReq = StorageUploadHelper.CreateStorageUploadRequest(context, y_glad_token.Value, objectManifest, 0, out creq, out lbytes, out UploadResult);
					if ( manifestReq == null )
					{
						context.Response.StatusCode = 400;
						context.Response.StatusDescription = "missing manifest";
						Complete();
						return;
					}
					
					string[] dirs = UploadResult.Url.Split(new char[] { '/'});
					string manifestPath = "";
					// Fewer than six segments leave no path part, and the request is answered with
					// 400.
					if ( dirs.Length < 6 )
					{
						context.Response.StatusCode = 400;
						context.Response.StatusDescription = "missing manifest";
						Complete();
						return;
					}
					else
					{
					    for(int i = 5; i < dirs.Length; i++)
					    {
						    if ( i != 5)
							   manifestPath = manifestPath + "/";
						    manifestPath = manifestPath + dirs[i];
					    }
					    
					    Trace.WriteLine("[PutUp]Mainfest;" + objectManifest + "," + UploadResult.Url + "," + manifestPath);
					    
					    req.Headers.Add("X-Object-Manifest", manifestPath);
					}
				  }
				  
				  // The filter stack is looked up by the upload result's domain, user and
				  // destination, and its session is opened before any data flows.
				  mFilterStack = GladFilterMgr.GetFilterStack(UploadResult1.DomainId, UploadResult1.UserId, altdestpath, GladFilterMgr.TYPE_UPLOAD);
				  if ( mFilterStack != null )
					 mFilterStack.StartSession();
				  
				  // Hands all state to the fields the callbacks read; these assignments must
				  // finish before BeginGetRequestStream, since its callback may run on another
				  // thread right away.
				  m_InputStream = StreamInputData;
				  m_req = req;
				  m_Buffer = new byte[m_BufferSize];
				  m_TotalSize = StreamInputDataLength;
				  m_Token = y_glad_token.Value;
				  m_AltPath = altdestpath;
				  m_UploadResult = UploadResult1;
				  m_creq = creq1;
				  m_cbytes = lbytes1;
				  
				  // Set the content length in the request headers
				
				  m_req.ContentLength = m_TotalSize;
				  // The encryptor and hash are created once here and then used for every chunk in
				  // ReadCallBack.
				  if (!String.IsNullOrEmpty(UploadResult1.DAREPwd))
				  	m_DAREEncryptor = new DataAtRestEncryptor(UploadResult1.DAREPwd);
				  
				  if ( !String.IsNullOrEmpty(UploadResult1.GITOrigPath) )
				  	m_Hash = new GITHash();
				  
				  // Starts the callback chain; control continues in GetOutStreamCallBack.
				  req.BeginGetRequestStream(new AsyncCallback(GetOutStreamCallBack), null);
			}
			catch(WebException webEx){
				Trace.WriteLine("[PutUp]beginuploadput,Ex:" + webEx.Message + "\n" + webEx.StackTrace);
				context.Response.StatusCode = 400;
				context.Response.StatusDescription = webEx.Message;
				Complete();
			}
			catch(Exception ex){
				Trace.WriteLine("[PutUp]beginuploadput,Ex:" + ex.Message);
				context.Response.StatusCode = 400;
				context.Response.StatusDescription = ex.Message;
				Complete();
			}
		}

		/// <summary>
		/// Entry point for the host: creates the result object, queues BeginUploadPut on the thread
		/// pool and returns at once, so the upload work and the final callback happen on pool
		/// threads.
		/// </summary>
		public static IAsyncResult BeginPutUpload ( HttpContext context, AsyncCallback cb, Object State)
		{
			AsyncUpload result = new AsyncUpload(context, false, false, cb, State);
			
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(result.BeginUploadPut), null);
			
			return result; 
		}
		
	}
}
