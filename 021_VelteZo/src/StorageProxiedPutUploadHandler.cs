/*
 * Handles each request asynchronously by passing it, with its callback and state, to
 * AsyncUpload.BeginPutUpload; the end and synchronous methods do nothing.
 */
using System;
using System.Web;
using System.IO.Compression;
using System.Xml.Serialization;

namespace VelteZo
{
	public class StorageProxiedPutUploadHandler : IHttpAsyncHandler
	{
		public bool IsReusable {
			get {
				// Returning false tells ASP.NET not to reuse this instance for later requests.
				return false;
			}
		}
		
		public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, Object State) {
			return AsyncUpload.BeginPutUpload(context, cb, State);
		}
		
		public void EndProcessRequest(IAsyncResult result) {
		}
		
		public void ProcessRequest(HttpContext context){
		}
		
	}
}
