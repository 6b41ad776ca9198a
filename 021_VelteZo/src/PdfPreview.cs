/*
 * Renders a PDF to JPEG page images in a temporary folder and serves them back. The constructor
 * writes the PDF bytes to a temporary file, then has Ghostscript render its pages into a folder
 * whose name comes from the session id and the path. If no session id is given, a random GUID is
 * used and only the first page is rendered. SaveAsImage and GetPageCount read that folder, and
 * Purge deletes both the folder and the PDF file.
 */
using System;
using System.IO;
using user;

namespace VelteZo
{
    public class PdfPreview
    {
        /// <summary>
        /// Set to true only when the constructor receives a null or empty session id.
        /// </summary>
        public bool SinglePageSession = false;

        private string m_LocationPath = "";
        private string m_OriginalFileLocation = "";

        public PdfPreview(string SessionId, byte[] Data, string Path)
        {
            if(string.IsNullOrEmpty(SessionId))
            {
                SinglePageSession = true;
                // A fresh GUID keeps this instance's paths separate from other sessions that also
                // have no id.
                SessionId = Guid.NewGuid().ToString();
            }
         
            //Compute an original file location
            m_OriginalFileLocation = GetTempLocation(SessionId, Path, ".pdf");

            //Save the pdf original file to the original file location
            using (var fileStream = new FileStream(m_OriginalFileLocation, FileMode.Create))
            {
                fileStream.Write(Data, 0, Data.Length);
            }

            //Compute the location for the pages in Jpg
            m_LocationPath = GetTempLocation(SessionId, Path, "");

            //Create an empty location if we can
            if(FileSys.CreateDirectory(m_LocationPath))
            {
                //Convert the PDF to Jpegs, page by page
                var outputPath = System.IO.Path.Combine(m_LocationPath, "aa%d.jpg");

                try
                {
                    // The single-page call asks for page 1 only with the 300 values. The other
                    // call asks for pages 1 to 500 with the 600 values. A rendering failure is
                    // swallowed, which leaves the folder empty or only partly filled.
                    if(SinglePageSession)
                        GhostscriptSharp.GhostscriptWrapper.GeneratePageThumbs(m_OriginalFileLocation, outputPath, 1, 1, 300, 300, 0, 0);
                    else
                        GhostscriptSharp.GhostscriptWrapper.GeneratePageThumbs(m_OriginalFileLocation, outputPath, 1, 500, 600, 600, 0, 0);
                }
                catch (Exception ex)
                {
                }
            }
        }

        public System.Drawing.Image SaveAsImage(int PageNo)
        {
            //Check that location is valid
            if (string.IsNullOrEmpty(m_LocationPath))
                return null;

            //Compute the exact jpeg file location
            var prefix = System.IO.Path.Combine(m_LocationPath, "aa" + (PageNo +1) + ".jpg");

            // The returned Image keeps the file open until it is disposed, and a missing page file
            // throws instead of returning null.
            return System.Drawing.Image.FromFile(prefix);
        }

        public int GetPageCount()
        {
            if (string.IsNullOrEmpty(m_LocationPath))
                return 0;

            // Every entry returned for the folder is counted as a page, so the count is right only
            // while the folder holds just the rendered JPEGs.
            DirResult result = FileSys.ListDir(m_LocationPath, "");

            if (result.Success && result.Contents != null && result.Contents.Count > 0)
            {
                return result.Contents.Count;
            }

            return 0;
        }

        public void Purge()
        {
            try
            {
                // Both deletions share one try block, so if removing the folder throws, the
                // original PDF is not deleted.
                if (!string.IsNullOrEmpty(m_LocationPath))
                    OldFilePreviewer.RecurDeleteFolder(m_LocationPath);

                if (!string.IsNullOrEmpty(m_OriginalFileLocation))
                    FileSys.DelFile(m_OriginalFileLocation);
            }
            catch (Exception rex)
            {
            }
        }

        public string GetTempLocation(string SessionId, string Path, string ext)
        {
            var tempFolder = TempRoot;
            
            var hashString = SessionId + "_" + Path;

            // Example: session "s" with path "a.pdf" gives "s_a.pdf", and the result is TempRoot +
            // "glad" + its hash code + ext. The folder and the PDF file differ only by the ".pdf"
            // extension. Different pairs that happen to share a hash code get the same location.
            var computedLocation = tempFolder + "glad" + hashString.GetHashCode() + ext;

            return computedLocation;
        }

        static string GetTempRoot()
        {
            try
            {
                // GetTempPath ends with a separator, so glad_temp is created inside the system
                // temp folder. If that step throws, the plain temp path is returned instead.
                string rootFolder = Path.GetTempPath() + "glad_temp";

                FileSys.EnsureDirExist(rootFolder);

                return rootFolder + Path.DirectorySeparatorChar;
            }
            catch (Exception ex)
            {
            }

            return Path.GetTempPath();
        }

        /// <summary>
        /// Evaluated once, when the class is first used, and shared by all instances.
        /// </summary>
        public static string TempRoot = GetTempRoot();
        
        
    }
}
