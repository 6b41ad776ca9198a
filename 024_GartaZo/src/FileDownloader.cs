using System.IO;
using System.Net;

namespace GartaZo
{
    /// <summary>
    /// Gets download links for files of the account and downloads files through them, keeping count
    /// of the bytes of the current download for GetPercentageDownloaded.
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Lifetime of the links this class asks for.
        /// </summary>
        private const int SEVERAL_HOURS_IN_SECONDS = 6 * 60 * 60;

        private AccountLogin accountLogin;
        private long bytesDownloaded = 0;
        private long totalBytes = 0;

        internal FileDownloader(AccountLogin accountLogin)
        {
            this.accountLogin = accountLogin;
        }

        /// <summary>
        /// Returns a link to the file that stays valid for several hours, on the node the service
        /// picks for the consumer's IP, or null when the service gives none.
        /// </summary>
        public string GetDownloadLink4SeveralHrsLBA(string path, string consumerIP)
        {
            return Utilities.GetOptimalFileDownloadLinksLBA(accountLogin, path, SEVERAL_HOURS_IN_SECONDS, consumerIP);
        }

        /// <summary>
        /// Percent of the current download received so far, 0 before the size is known.
        /// </summary>
        public int GetPercentageDownloaded()
        {
            if (totalBytes <= 0)
            {
                return 0;
            }

            return (int)(bytesDownloaded * 100 / totalBytes);
        }

        /// <summary>
        /// Downloads the file at path into writeStream.
        /// </summary>
        public void DownloadToStream(string path, Stream writeStream)
        {
            bytesDownloaded = 0;
            totalBytes = 0;
            string url = Utilities.GetFileDownloadLinks(accountLogin, new string[] { path }, SEVERAL_HOURS_IN_SECONDS, null)[0];

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            using (WebResponse webResponse = httpWebRequest.GetResponse())
            using (Stream readStream = webResponse.GetResponseStream())
            {
                totalBytes = webResponse.ContentLength;
                byte[] buffer = new byte[4096];
                int bytesRead;
                while ((bytesRead = readStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    writeStream.Write(buffer, 0, bytesRead);
                    bytesDownloaded += bytesRead;
                }
            }
        }

        /// <summary>
        /// Downloads the file at path to localFilePath. When pathContainsNewFileName is false and
        /// localFilePath is an existing folder, the file keeps its own name inside that folder;
        /// otherwise localFilePath is the file written.
        /// </summary>
        public void DownloadToLocalFile(string path, string localFilePath, bool pathContainsNewFileName)
        {
            string targetPath = localFilePath;
            if (!pathContainsNewFileName && Directory.Exists(localFilePath))
            {
                targetPath = System.IO.Path.Combine(localFilePath, path.Substring(path.LastIndexOf('/') + 1));
            }

            using (FileStream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
            {
                DownloadToStream(path, fileStream);
            }
        }
    }
}
