/*
 * Serves a download named by the query string "f": the path is normalised, joined to a configured
 * local root, and refused with an error page unless it resolves inside that root. Paths containing
 * "installentgui", when "cid" and "ver" are also given, are fetched from an S3 bucket URL and
 * relayed under a generated name. Any other path is streamed from local disk.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Net;


namespace reseller.Releases
{
    public class GetFile : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            string Param_f = ReleaseHelpers.GetQStr("f");
            string Param_cid = ReleaseHelpers.GetQStr("cid");
            string Param_ver = ReleaseHelpers.GetQStr("ver");

            // An empty "f" skips all of this and falls to the error page at the end.
            if (Param_f != "")
            {
                string sep = Path.DirectorySeparatorChar.ToString();
                // Turns URL-style slashes into the platform separator, and forces a leading one so
                // the concatenation with RootPath below keeps a boundary, e.g. RootPath "D:\files"
                // and f "x/y.zip" give "D:\files\x\y.zip".
                Param_f = Param_f.Replace("/", sep);
                if (!Param_f.StartsWith(sep))
                    Param_f = sep + Param_f;


                string RootPath = ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder");

                var FullPath = RootPath + Param_f;

                string filename = Path.GetFileName(FullPath);
                
                string AWSRootPath = ReleaseHelpers.GetConfigSetting("AwsBucketName");

                // Runs before either branch, so the S3 relay also only serves paths that resolve
                // under the local root.
                if (!IsUnderRoot(RootPath, FullPath))
                {
                    Response.Write("<!DOCTYPE html><html><head></head><body><h1>ERROR. File not found.</h1></body></html>");
                    return;
                }

                if (Param_f.ToLower().Contains("installentgui") && Param_ver != "" && Param_cid != "")
                {
                    // For example, cid "42" and ver "5.1" give "(42)_InstallEntGUI5.1.exe".
                    filename = "(" + Param_cid + ")_InstallEntGUI" + Param_ver + ".exe";

                    // Built from the bucket name and the normalised relative path.
                    string AWSurl = "https://s3.amazonaws.com/" + AWSRootPath + Param_f;

                    Response.ContentType = "application/x-msi";
                    Response.AddHeader("Content-Disposition", string.Format("attachment; filename={0}", filename));

                    var httpRequest = WebRequest.Create(AWSurl) as HttpWebRequest;

                    using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                    {
                        using (var reader = new BinaryReader(httpResponse.GetResponseStream()))
                        {
                            Byte[] lxFile;
                            // The whole remote object is buffered in memory before any bytes are
                            // written to the client.
                            using (var ms = new MemoryStream())
                            {
                                reader.BaseStream.CopyTo(ms);
                                lxFile = ms.ToArray();
                            }


                            Response.BinaryWrite(lxFile);
                            Response.End();
                        }
                    }

               

                }
                else
                {
                    // When the file is absent, nothing is written and the response stays empty.
                    if (File.Exists(FullPath))
                    {
                        Response.Clear();
                      
                        // Clears headers as well as the body so only the download headers set next
                        // are sent.
                        Response.ClearHeaders();
                       
                        Response.ContentType = "application/octet-stream";
                      
                        Response.AddHeader("Content-Disposition", string.Format("attachment; filename={0}", filename));
                    
                        Response.WriteFile(FullPath);

                        Response.End();


                    }

                }
            }
            else
            {
                Response.Write("<!DOCTYPE html><html><head></head><body><h1>ERROR. File not found.</h1></body></html>");
            }
        }

        /// <summary>
        /// Resolves both paths with GetFullPath so ".." segments are collapsed before comparing,
        /// then does a case-insensitive prefix test. The appended separator stops a sibling folder
        /// matching, e.g. root "D:\dl" must not admit "D:\dl2\a.exe". Any exception from resolving,
        /// such as a malformed path, counts as outside the root.
        /// </summary>
        private static bool IsUnderRoot(string rootPath, string fullPath)
        {
            try
            {
                string sep = Path.DirectorySeparatorChar.ToString();
                string basePath = Path.GetFullPath(rootPath + sep);
                if (!basePath.EndsWith(sep))
                    basePath += sep;
                string resolved = Path.GetFullPath(fullPath);
                return resolved.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

       

        
    }
}
