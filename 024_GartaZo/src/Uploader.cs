using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using GartaZo.WSTransfer;
using System.Web;

namespace GartaZo
{
    /// <summary>
    /// Uploads one batch of local files into destinationPath. Each instance allows a single
    /// UploadFolder or UploadFiles call; a second call throws once hasUploadBegun is set. Progress
    /// is tracked as bytes sent against the total size computed before sending starts.
    /// </summary>
    public class Uploader
    {
        private static readonly string[] EMPTY_STRING_ARRAY = new string[] { };
        private AccountLogin accountLogin;
        private bool hasUploadBegun = false;
        private bool isUploadDone = false;

        private string destinationPath;

        private string[] localPaths;

        private long totalBytesUploaded;

        private long totalUploadFileSize;
        //we are going to use 64000 byte chunks when uploading big (2gb+) files.
        private static readonly long BYTES_IN_TWO_GIGS = 2147483648L;

        /// <summary>
        /// here we wrap up a few things
        /// </summary>
        /// <param name="accountLogin"></param>
        /// <param name="destinationPath"></param>
        internal Uploader(AccountLogin accountLogin, string destinationPath)
        {
            this.accountLogin = accountLogin;
            if (string.IsNullOrEmpty(destinationPath))
            {
                throw new SDKException("Destination path cannot be empty.");
            }
            this.destinationPath = destinationPath;


        }

        public bool HasUploadBegun
        {
            get { return hasUploadBegun; }
        }

        public bool IsUploadDone
        {
            get { return isUploadDone; }
        }

        /// <summary>
        /// Integer percent of the batch sent so far. For example, 500 MB sent of 2000 MB gives
        /// 500*100/2000 = 25. Returns 0 before an upload starts or when every file is empty, which
        /// avoids dividing by zero.
        /// </summary>
        public int GetPercentageUploaded()
        {
            if (!hasUploadBegun || totalUploadFileSize == 0)
            {
                return 0;
            }

            // The multiplication is done in long, so totals near the 2 GB range cannot overflow
            // before the division.
            return (int)(totalBytesUploaded * 100 / totalUploadFileSize);
        }

        /// <summary>
        /// Performs an asynchronous folder upload. 
        /// </summary>
        /// <param name="localFolderPath">The path to the local folder that contain the files you would like to upload</param>
        /// <param name="shouldKeepInFolder">If this is true, the actual folder specified in the "localFolderPath"
        ///                            will be created in the Vault in the destination folder. 
        ///                             
        ///                             ex.: upload local folder "C:/TESTING/upload_me" to "enterprise/Go_HERE" and shouldKeepInFolder = true will end up being
        ///                             at path "enterprise/Go_HERE/upload_me"
        /// 
        ///                            If this is false, the content of "upload_me" will be placed in "enterprise/Go_HERE". 
        ///                            so they'll end up at "enterprise/Go_HERE" blah blah</param>
        public void UploadFolder(string localFolderPath, bool shouldKeepInFolder)
        {

            if (hasUploadBegun)
            {
                throw new SDKException("Download is already in progress.");
            }

            hasUploadBegun = true;
            // Must be reset before GetFolderContentPaths runs, because that method adds each
            // file's length into this field.
            totalUploadFileSize = 0;
            totalBytesUploaded = 0;

            try
            {
                // gets a list of all the files in the provided directory,
                DirectoryInfo dir = new DirectoryInfo(localFolderPath);

                if (!dir.Exists)
                {
                    hasUploadBegun = false;
                    throw new Exception("The following path is invalid: " + localFolderPath);
                }

                string[] localPaths = GetFolderContentPaths(dir);
                string keepInFolderPath;


                if (shouldKeepInFolder)
                {
                    keepInFolderPath = dir.FullName.Substring(0, dir.FullName.LastIndexOf(dir.Name));
                }
                else
                {
                    keepInFolderPath = dir.FullName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                }

                PerformUpload(localPaths, keepInFolderPath);
            }
            catch (Exception)
            {
                // On failure the uploader stays marked as begun and done, so this instance cannot
                // be reused.
                hasUploadBegun = true;
                isUploadDone = true;
                throw;
            }
        }

        /// <summary>
        /// Recursive walk that returns the full paths of all files under dir, including those in
        /// subfolders. As a side effect it adds each file's size to totalUploadFileSize. Empty
        /// subfolders add no entries, so they are not recreated remotely.
        /// </summary>
        private string[] GetFolderContentPaths(DirectoryInfo dir)
        {

            List<string> fileNames = new List<string>();

            foreach (FileInfo f in dir.GetFiles())
            {
                fileNames.Add(f.FullName);
                totalUploadFileSize += f.Length;
            }

            foreach (DirectoryInfo d in dir.GetDirectories())
            {
                fileNames.AddRange(GetFolderContentPaths(d));
            }

            return fileNames.ToArray();
        }

        /// <summary>
        /// Performs an asynchronous file upload.
        /// </summary>
        /// <param name="localPaths">An array containing the local paths of all the files you would like to upload</param>
        public void UploadFiles(string[] localPaths)
        {

            if (hasUploadBegun)
            {
                throw new SDKException("Download is already in progress.");
            }
            hasUploadBegun = true;
            totalBytesUploaded = 0;
            totalUploadFileSize = 0;
            try
            {
                //we need the file info to determine the number of bytes beforehand
                foreach (string s in localPaths)
                {
                    FileInfo fInfo = new FileInfo(s);
                    if (!fInfo.Exists)
                    {
                        throw new Exception("The following path is invalid: " + s);
                    }
                    totalUploadFileSize += fInfo.Length;
                }

                PerformUpload(localPaths, GetCommonPathRoot(localPaths));
            }
            catch (Exception)
            {
                isUploadDone = true;
                hasUploadBegun = true;
                throw;
            }
        }

        /// <summary>
        /// Sends each file in order; the first failure stops the batch. commonPathRoot is the local
        /// prefix stripped from each path to form the remote relative path on the chunked route.
        /// isUploadDone is set only after every file has gone through.
        /// </summary>
        private void PerformUpload(string[] localPaths, string commonPathRoot)
        {

            foreach (string localPath in localPaths)
            {
                FileInfo fInfo = new FileInfo(localPath);

                if (!fInfo.Exists)
                {
                    throw new Exception("The following path is invalid: " + localPath);
                }

                if (ShouldPerformSOAPUpload(fInfo))
                {
                    String destinationFilePath = destinationPath;

                    // The root must be a strict prefix of the file path, otherwise the relative
                    // suffix would be empty.
                    if (!(commonPathRoot.Length < fInfo.FullName.Length))
                    {
                        throw new SDKException("There is a bug in the SDK.");
                    }

                    String remoteFileSuffixPath = localPath.Substring(commonPathRoot.Length);

                    // Adds a single "/" between the destination and the relative path. Backslashes
                    // are turned into "/" so local Windows subfolders map onto remote folders.
                    if (destinationFilePath[destinationFilePath.Length - 1] != '/')
                    {
                        destinationFilePath += "/";
                    }
                    destinationFilePath += remoteFileSuffixPath.Replace("\\", "/");

                    PerformSOAPUpload(fInfo, destinationFilePath);
                }
                else
                {
                    // Relative subfolders apply only on the chunked route. This route sends to the
                    // destination folder itself, so files from local subfolders all arrive flat in
                    // the same remote folder.
                    PerformHTTPUpload(fInfo);
                }

            }
            isUploadDone = true;
        }

        private bool ShouldPerformSOAPUpload(FileInfo fInfo)
        {
            return fInfo.Length >= BYTES_IN_TWO_GIGS;
        }


        /// <summary>
        /// Sends the file through repeated AppendFile calls. Each chunk goes with its own final
        /// flag, and only the call whose running total equals the file length passes true.
        /// totalBytesUploaded is raised after each chunk is accepted.
        /// </summary>
        private void PerformSOAPUpload(FileInfo fInfo, string destinationPath)
        {
            long bytesRead = 0;
            try
            {
                int chunkSize = 64000; // chunks to be sent per call
                UploadNode uploadNode = Utilities.GetUploadNode(accountLogin, fInfo.Length);

                Transfer webService = new Transfer();

                //create a URI Builder using the node returned and set the host of the url
                UriBuilder uriBuilder = new UriBuilder(webService.Url);
                uriBuilder.Host = uploadNode.Host;
                webService.Url = uriBuilder.ToString();

                //begin reading block upload logic                                                                                       

                using (FileStream fs = new FileStream(fInfo.FullName, FileMode.Open, FileAccess.Read))
                {
                    byte[] chunk = new byte[chunkSize];
                    while (true)
                    {
                        int numBytesRead = fs.Read(chunk, 0, chunkSize);
                        // A zero-byte read before the final chunk means the file shrank while
                        // being read.
                        if (numBytesRead == 0)
                        {
                            throw new Exception("An error occured with the upload.");
                        }

                        bytesRead += numBytesRead;

                        byte[] data = chunk;
                        // Only the last partial chunk is copied into a smaller array, so the
                        // server never receives stale bytes from an earlier chunk. Full chunks
                        // reuse the buffer as it stands.
                        if (numBytesRead < chunkSize)
                        {
                            data = new byte[numBytesRead];
                            Array.Copy(chunk, data, numBytesRead);
                        }

                        if (bytesRead == fInfo.Length)
                        {
                            //upload final chunk
                            webService.AppendFile(uploadNode.AccessToken, destinationPath, data, true);
                            totalBytesUploaded += numBytesRead;
                            // The break skips the shared increment below, so the final chunk is
                            // counted only once.
                            break;
                        }
                        else
                        {
                            //upload intermediate chunk
                            webService.AppendFile(uploadNode.AccessToken, destinationPath, data, false);
                        }

                        totalBytesUploaded += numBytesRead;
                    }
                }

                //end block upload logic

            }
            catch (System.Web.Services.Protocols.SoapException soapException)
            {
                isUploadDone = true;
                hasUploadBegun = false;
                throw new BrasavexException(soapException);
            }
            catch (Exception)
            {
                isUploadDone = true;
                hasUploadBegun = false;
                throw;
            }




        }

        public UploadStorageNode GetUploadStorageNode()
        {
            return Utilities.GetStorageNode(this.accountLogin);
        }

        public UploadStorageNode GetUploadStorageNodeEx(long fileLength, string dstpath)
        {
            return Utilities.GetStorageNodeEx(this.accountLogin, fileLength, dstpath);
        }

        public UploadStorageNode GetUploadStorageNodeLBA(long fileLength, string dstpath, string consuerIP)
        {
            return Utilities.GetStorageNodeLBA(this.accountLogin, fileLength, dstpath, consuerIP);
        }

        /// <summary>
        /// Sends the whole file as a single multipart/form-data POST to the node returned by
        /// GetUploadNode, using the scheme of the API endpoint. destinationPath is passed as
        /// destFolderPath, so the file keeps its own name in that folder. The server's XML reply is
        /// checked the same way as in ExecuteCommand, but there is no automatic re-login here.
        /// </summary>
        private void PerformHTTPUpload(FileInfo fInfo)
        {
            UploadNode uploadNode = Utilities.GetUploadNode(accountLogin, fInfo.Length);
            //Building URI for file upload with uploadToken , destination folder path.
            String uploadScheme = new UriBuilder(accountLogin.ApiEndpoint).Scheme;
            String uploadUri = uploadScheme + "://" + uploadNode.Host + "/Upload.ashx?uploadToken=" + uploadNode.AccessToken + "&destFolderPath=" + HttpUtility.UrlEncode(destinationPath);
            // The boundary is derived from the current tick count in hex, so it varies between
            // uploads.
            String boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            HttpWebRequest syroriaWebRequest;


            //Creating the HTTP web request.
            syroriaWebRequest = (HttpWebRequest)WebRequest.Create(uploadUri);
            syroriaWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            syroriaWebRequest.Method = "POST";
            syroriaWebRequest.KeepAlive = true;
            syroriaWebRequest.Credentials = System.Net.CredentialCache.DefaultCredentials;

            //Getting multipart form data (MFD) boundary, pieces as byte arrays.
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\";filename=\"{1}\"\r\n" +
            " Content-Type: application/octet-stream\r\n\r\n";

            string headerTemplate = string.Format(formdataTemplate, fInfo.Name, fInfo.FullName);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(headerTemplate);

            //Setting the KeepAlive to true means that the connection to the server is made only once
            //So the request content length must be set correctly
            //We calculate the content length as (file_size + mfd_header_length + mfd_boundary_length + trailing_boundary)
            //Trailing boundary = (mfd_boundary_length + 2)
            syroriaWebRequest.ContentLength = fInfo.Length + headerbytes.Length + boundarybytes.Length * 2 + 2;
            Stream requestStream = syroriaWebRequest.GetRequestStream();

            //Writing boundary to request stream
            requestStream.Write(boundarybytes, 0, boundarybytes.Length);

            //Writing header to request stream
            requestStream.Write(headerbytes, 0, headerbytes.Length);

            //Writing file contents to request stream
            FileStream localFileStream = new FileStream(fInfo.FullName, FileMode.Open, FileAccess.Read);

            var buffer = new byte[4096];
            int bytesRead = 0;
            while ((bytesRead = localFileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
                requestStream.Flush();
                // Progress is counted as bytes are written to the request stream, before the
                // server confirms the upload.
                totalBytesUploaded += bytesRead;
            }

            //Writing trailing boundary to request stream
            boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(boundarybytes, 0, boundarybytes.Length);
            requestStream.Close();

            //Close local file stream
            localFileStream.Close();

            //Done writing the request stream. Now read the response from the server
            XmlDocument xmlDoc = new XmlDocument();
            WebResponse httpResponse = syroriaWebRequest.GetResponse();
            //read the response into a stream
            using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream(), Encoding.ASCII))
            {
                xmlDoc.Load(sr);
            }

            //Interpret response , check results
            XmlNode response;
            response = xmlDoc.SelectSingleNode("Response");

            //select the response code element from inside the response element
            XmlNode responseCodeNode;
            responseCodeNode = response.SelectSingleNode("ResponseCode");

            //retrieve response code as an int
            int responseCode = Int32.Parse(responseCodeNode.InnerText);
            if (responseCode != 0)
            {//There was an error
                hasUploadBegun = false;
                isUploadDone = true;

                //select the error message node and get the message error
                XmlNode errorMessage = response.SelectSingleNode("ErrorMessage");

                throw new BrasavexException(responseCode, errorMessage.InnerText);
            }
        }

        /// <summary>
        /// This method determines the common path base from a list of absolute file paths.
        /// It makes sure that it includes the file separator at the end of the path root.
        /// 
        /// ex: given "c:/marketing/wind.mp3" and "c:/marketing_2/img.jpg" it returns "c:/"
        /// </summary>
        /// <param name="filePaths"></param>
        /// <returns>On windows, something like "c:/da_folder/" or ""</returns>
        private string GetCommonPathRoot(string[] filePaths)
        {
            string[] commonPathPrefix = null;

            foreach (string path in filePaths)
            {
                string[] splitPath = path.Split(new char[] { '\\' });

                if (commonPathPrefix == null)
                {
                    commonPathPrefix = new string[splitPath.Length - 1];
                    Array.Copy(splitPath, commonPathPrefix, commonPathPrefix.Length);
                }
                else
                {
                    commonPathPrefix = FindCommonFolderPath(commonPathPrefix, splitPath);
                }
            }

            String namespaceRoot = string.Join("/", commonPathPrefix) + "/";
            return namespaceRoot;
        }

        /**
         * @see GetCommonPathRoot
         * 
         * This method compares two different string arrays which represent paths and then returns
         * the longest common sub string. It is recommended that these path arrays be split using the
         * \ delimiter (as is done in GetCommonPathRoot).
         * 
         * @param path1 A path represented by a split string
         * @param path2 A path represented by a split string
         */

        private static string[] FindCommonFolderPath(string[] path1, string[] path2)
        {
            int trimIndex;
            int nIter = path1.Length < path2.Length ? path1.Length : path2.Length;

            if (nIter == 0)
            {
                trimIndex = 0;

            }
            else
            {
                trimIndex = nIter;
                for (int i = 0; i < nIter; i++)
                {
                    if (!path1[i].Equals(path2[i]))
                    {
                        trimIndex = i;
                        break;
                    }
                }
            }

            if (trimIndex == 0)
            {
                return EMPTY_STRING_ARRAY;
            }
            string[] retVal = new string[trimIndex];
            Array.Copy(path1, retVal, trimIndex);
            return retVal;

        }

    }
}
