/*
 * Accepts an HTTP upload and writes the request body into an Azure block blob. ProcessRequest
 * takes the target path and an encrypted storage configuration from request headers. It decrypts
 * the configuration and turns it into a StorageInfo through GetInfoFromHeader, then gets the blob
 * container from it. GetRealPath rejects parent-directory segments and applies any folder prefix.
 * Missing headers and every thrown exception end as a 400 response.
 */
using System;
using System.Web;
using System.IO;

using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure;

using user;
using System.Security.Cryptography;

namespace VelteZo
{
    public class AzurePutUploadHandler : IHttpHandler
    {
        HttpResponse m_Response = null;
        HttpRequest m_Request = null;

        const int m_MaxChunkSize = 16354;

        #region IHttpHandler Members

        /// <summary>
        /// Returning false makes ASP.NET use a fresh handler per request, so the per-request
        /// m_Request and m_Response fields are never shared between concurrent requests.
        /// </summary>
        public bool IsReusable
        {
            get 
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null only for a null input; otherwise the XML is parsed into a descriptor
        /// wrapped in a new StorageInfo.
        /// </summary>
        private StorageInfo GetInfoFromHeader(string storeconfig)
        {
            StorageInfo info = new StorageInfo();

            if (storeconfig == null)
                return null;

            VelteZoDescriptor GSD = new VelteZoDescriptor();
            GSD.fromXml(storeconfig);

            // The literal "*azure" key id means the XML carries no credentials; key, secret and
            // bucket then come from application settings instead.
            if (GSD.AccessKeyId == "*azure")
            {
                string AzureAccessKey = Utils.GetTallanorSetting("AzureAccessKey");
                string AzureSecret = Utils.GetTallanorSetting("AzureSecret");
                string AzureBucket = Utils.GetTallanorSetting("AzureBucket");

                GSD.AccessKeyId = AzureAccessKey;
                GSD.SecretKey = AzureSecret;
                GSD.Bucket = AzureBucket;
            }

            info.GSD = GSD;

            return info;
        }

        /// <summary>
        /// Example: folder "docs/" with path "a.txt" joins to "docs//a.txt", and the replace turns
        /// it into "docs/a.txt".
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            // Parent segments are refused whether or not a folder prefix is applied; checking after
            // URL-unescaping catches encoded forms such as "%2E%2E" as well as plain "..".
            if (HasParentSegment(path))
                throw new ArgumentException("destination path");

            if (info == null)
                return path;

            if (String.IsNullOrEmpty(info.folder))
                return path;

            path = info.folder + "/" + path;
            path = path.Replace("//", "/");

            return path;
        }

        /// <summary>
        /// Both slash kinds separate segments, and trimming means " .. " also counts as a parent
        /// segment.
        /// </summary>
        private static bool HasParentSegment(string path)
        {
            string unescaped = Uri.UnescapeDataString(path);
            foreach (string segment in unescaped.Split('/', '\\'))
            {
                if (segment.Trim() == "..")
                    return true;
            }
            return false;
        }

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                m_Request = context.Request;
                m_Response = context.Response;

                string altpath = context.Request.Headers["x-glad-altpath"];

                if (String.IsNullOrEmpty(altpath))
                {
                    context.Response.StatusCode = 400;
                    context.Response.StatusDescription = "destination path";
                    return;
                }

                // The path is decoded here and unescaped again in HasParentSegment, so a
                // double-encoded "%252E%252E" still reaches the check as "..".
                altpath = HttpUtility.UrlDecode(altpath);

                string storageConfigInfo = context.Request.Headers["x-glad-storeconfig"];

                if (String.IsNullOrEmpty(storageConfigInfo))
                {
                    context.Response.StatusCode = 400;
                    context.Response.StatusDescription = "destination path";
                    return;
                }

                string textInfo = AccessTicket.Decrypt(storageConfigInfo, 1);

                //Get the required streams and etc
                Stream readStream = context.Request.InputStream;
                int transferBytes = context.Request.ContentLength;

                // A null info is tolerated by GetRealPath, which then uses the path unchanged.
                StorageInfo info = GetInfoFromHeader(textInfo);

                CloudBlobContainer container = VelteZoAzure.GetAzureContainer(info);
                // A rejected path throws ArgumentException, which the catch below turns into a 400
                // with "destination path".
                altpath = GetRealPath(altpath, info);

                CloudBlockBlob blockBlob = container.GetBlockBlobReference(altpath);
                blockBlob.UploadFromStream(readStream);



                context.Response.StatusCode = 200;
                context.Response.Write("Upload Successed");
            }
            catch (Exception E)
            {
                context.Response.StatusCode = 400;
                context.Response.StatusDescription = E.Message;
            }
        }

        

        
        #endregion
    }
}
