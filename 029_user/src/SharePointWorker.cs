/*
 * Serves storage operations against a SharePoint library by turning request headers into
 * SharePointClient calls. Most operations normalize the path (x-glad-altpath overrides the
 * argument and a leading '/' is removed), build StorageInfo from the x-glad-storeconfig header and
 * prefix the configured folder with GetRealPath. Those that reach the site then create a
 * SharePointClient from the descriptor's AccessPoint, AccessKeyId as user, SecretKey as password,
 * and Bucket. A missing storeconfig header gives NEED_LOGIN or a Forbidden status instead of a
 * request. Headers come from the injected VelteZo.WcfClientLibStorage when one is given, otherwise
 * from the current HTTP request.
 */
using System;
using System.Net;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.Configuration;
using System.Web.Hosting;
using System.Management;

using System.Web.Configuration;


namespace user
{
    public class SharePointWorker : VelteZoWorkerInterface
    {
        /// <summary>
        /// When null, GetHdr reads headers from HttpContext.Current instead.
        /// </summary>
        VelteZo.WcfClientLibStorage m_Client = null;
        public SharePointWorker(VelteZo.WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Returns null when the key is absent from appSettings.
        /// </summary>
        static string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }




        /// <summary>
        /// Chooses the object path: a non-empty x-glad-altpath header wins over DefaultPath. In
        /// both cases one leading '/' is removed, e.g. "/docs/a.txt" becomes "docs/a.txt"; a null
        /// DefaultPath stays null.
        /// </summary>
        string GetRequestObjectPath(string DefaultPath)
        {
            //x-glad-altpath

            string sAltPath = GetHdr("x-glad-altpath");
            if (!String.IsNullOrEmpty(sAltPath))
            {
                if (sAltPath.StartsWith("/"))
                {
                    sAltPath = sAltPath.Substring(1);
                }

                return sAltPath;
            }


            if (DefaultPath != null && DefaultPath.StartsWith("/"))
            {
                DefaultPath = DefaultPath.Substring(1);
            }
            return DefaultPath;
        }

        /// <summary>
        /// Prefixes the storage folder from the descriptor header, so all client paths are relative
        /// to the library root. Folder "root/" and path "a.txt" give "root//a.txt", which the
        /// Replace collapses to "root/a.txt". Without info or a folder, the path is returned
        /// unchanged.
        /// </summary>
        static string GetRealPath(string path, StorageInfo info)
        {
            if (info == null || String.IsNullOrEmpty(info.folder))
            {
                return path;
            }

            path = info.folder + "/" + path;

            path = path.Replace("//", "/");

            return path;
        }

        /// <summary>
        /// Returns null when there is no x-glad-storeconfig header, and callers treat that as not
        /// logged in. Otherwise the header XML is parsed into the descriptor that supplies the
        /// access point and credentials.
        /// </summary>
        StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();
            string s = GetHdr("x-glad-storeconfig");
            if (s == null)
            {
                return null;
            }

            VelteZoDescriptor GSD = new VelteZoDescriptor();
            GSD.fromXml(s);
            
            info.GSD = GSD;

            // In Impersonation mode the descriptor's credentials are replaced by the user's own
            // from x-glad-ltoken when that token decrypts to at least three lines; the first two
            // become AccessKeyId and SecretKey. With a missing or bad token, the descriptor's own
            // credentials stay and only a trace line is written.
            if (!String.IsNullOrEmpty(GSD.StorageRegion) && String.Compare(GSD.StorageRegion, "Impersonation") == 0)
            {
                Trace.WriteLine("[SharePointClient]Impersonation mode");

                string sUserToken = GetHdr("x-glad-ltoken");
                if (!String.IsNullOrEmpty(sUserToken))
                {
                    try
                    {
                        // Spaces are turned back into '+', since UrlDecode in GetHdr turns '+'
                        // into a space. Mode 0 differs from the mode 1 used for download and
                        // upload tickets.
                        string sKsk = AccessTicket.Decrypt(sUserToken.Replace(" ", "+"),0);
                        Trace.WriteLine("[SharePointClient]Impersonation mode:user token decrypted");
                        string[] kskv = sKsk.Split('\n');
                        if (kskv.Length >= 3)
                        {
                            info.GSD.AccessKeyId = kskv[0];
                            info.GSD.SecretKey = kskv[1];
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[SharePointClient]Impersonation mode:" + ex.Message);
                    }
                }
                else
                {
                    Trace.WriteLine("[SharePointClient]Impersonation mode:no user token");
                }

             
            }

            return info;
        }

        /// <summary>
        /// Header values read from the HTTP request are URL-decoded; HttpContext.Current must exist
        /// when no client was injected.
        /// </summary>
        string GetHdr(string name)
        {
            if(m_Client == null) return HttpUtility.UrlDecode(HttpContext.Current.Request.Headers[name]);
            else return m_Client.GetHdr(name);
        }

        /// <summary>
        /// Splits at the last '/': "a/b" gives "a" and "b", and "a/b/" gives "a/b" and an empty
        /// short name. A slash only at position 0 counts as none, so "/a" gives an empty parent and
        /// "/a" as the short name.
        /// </summary>
        static void GetParentAndShortName(string path, out string Parent, out string ShortName)
        {
            Parent = "";
            ShortName = "";

            int iIndex = path.LastIndexOf("/");
            if (iIndex <= 0)
            {
                Parent = "";
                ShortName = path;
            }
            else
            {
                Parent = path.Substring(0, iIndex);

                if (path.EndsWith("/"))
                {
                    ShortName = "";
                }
                else
                {
                    ShortName = path.Substring(iIndex + 1);
                }
            }
        }

        /// <summary>
        /// Lists path through ListDir and reports it with Path set to the caller's path, not the
        /// folder-prefixed one. When a WebException carries a response body, that body becomes
        /// Reason, so the server's error text reaches the caller.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            // Strips a second leading '/', so "//docs" from the alternate path header also ends up
            // as "docs".
            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }



            DirResult dr = new DirResult();
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                dr.Success = false;
                dr.Reason = FAILED_REASON.NEED_LOGIN.ToString("f");
                return dr;
            }

            
            string realpath = GetRealPath(path, info);

            try
            {
                SharePointClient client = new SharePointClient(info.GSD.AccessPoint, info.GSD.AccessKeyId, info.GSD.SecretKey, info.GSD.Bucket);
                dr = client.ListDir(realpath);

            }
            catch (System.Net.WebException ex)
            {
                Trace.WriteLine("failed : " + ex.Message);

                Stream stream = ex.Response == null ? null : ex.Response.GetResponseStream();
                if (stream == null)
                {
                    dr.Reason = ex.Message;
                    return dr;
                }
                StreamReader re = new StreamReader(stream);
                String ourResponse = re.ReadToEnd();
                dr.Reason = ourResponse;
                return dr;
            }
            catch (Exception ex)
            {
                dr.Reason = ex.Message;
                return dr;
            }

            // Success is set true here only after every exception path has already returned.
            dr.Path = path;
            dr.Success = true;

            return dr;
        }


        /// <summary>
        /// Creates the folder through MkdirInternal, passing the x-glad-vendor header value as rid.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                Result r1 = new Result();
                r1.Success = false;
                r1.Reason = FAILED_REASON.NEED_LOGIN.ToString("f");
                return r1;
            }

            string rid = GetHdr("x-glad-vendor");
            return MkdirInternal(path, info, rid);
        }


        /// <summary>
        /// RmDir and DeleteFile share DeleteResource, which sends the same folder delete for both.
        /// </summary>
        public Result RmDir(string path)
        {
            return DeleteResource(path);
        }

        public Result DeleteFile(string path)
        {
            return DeleteResource(path);
        }



        public Result MoveFile(string File, string newname, bool copyonly)
        {
            return new Result();
        }

        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result result = new Result();
           
            return result;
        }




        /// <summary>
        /// Builds the new path from the resolved path's parent plus name: "root/a/old" with name
        /// "new" gives "root/a/new". When Move returns false, Reason stays empty; only exceptions
        /// fill it.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result result = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NEED_LOGIN.ToString("f");
                return result;
            }

            try
            {
                string realpath = GetRealPath(path, info);
                int iIndex = realpath.LastIndexOf('/');
                string sNewName = name;
                if (iIndex > 0)
                {
                    sNewName = realpath.Substring(0, iIndex + 1) + name;
                }

                SharePointClient client = new SharePointClient(info.GSD.AccessPoint, info.GSD.AccessKeyId, info.GSD.SecretKey, info.GSD.Bucket);
                result.Success = client.Move(realpath, sNewName);

            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;

            }

            return result;
        }




        public DownloadResult CreateDownloadSession(string path)
        {
            return CreateDownloadSessionCommon(path);
        }


        /// <summary>
        /// Returns the client's upload session as is, so IsHomeDirectory only reaches the caller on
        /// the early returns. Clients reporting "html4browser" get NOT_SUPPORT. A missing
        /// storeconfig header sets only Status to Forbidden, and an empty resolved path counts as
        /// success without a session.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult result = new UploadResult();
            result.IsHomeDirectory = true;

            if (useragent != null && useragent == "html4browser")
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NOT_SUPPORT.ToString("f");
                return result;
            }

            path = GetRequestObjectPath(path);

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Status = HttpStatusCode.Forbidden.ToString();
                return result;
            }

            try
            {
                path = GetRealPath(path, info);
                if (String.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                SharePointClient client = new SharePointClient(info.GSD.AccessPoint, info.GSD.AccessKeyId, info.GSD.SecretKey, info.GSD.Bucket);
                return client.GetUploadSession(path);
            }
            catch (Exception ex)
            {
                result.Status = "fail";
                result.NextStep = ex.Message;
            }

            return result;
        }



        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo fi = new BasicFileInfo();
            path = GetRequestObjectPath(path);


            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                fi.Success = false;
                fi.Reason = FAILED_REASON.NEED_LOGIN.ToString("f");
                return fi;
            }

            try
            {
                fi.Success = true;
                fi.FileExist = true;

                return fi;
            }
            catch (Exception ex)
            {
                fi.Success = true;
                fi.FileExist = false;
                return fi;
            }
        }

        /// <summary>
        /// Reports FileMove as false along with Success.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo info = new StoragePluginInfo();
            info.FileMove = false;
            info.Success = true;
            return info;
        }

        /// <summary>
        /// Static, so it can run with a StorageInfo built elsewhere. An empty resolved path is the
        /// library root and succeeds without a request; otherwise Success is MkCol's answer, and
        /// only exceptions set Reason.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo, string rid)
        {
            Result result = new Result();

            string lockname = GetRealPath(path, StorageInfo);

            try
            {
                if (String.IsNullOrEmpty(lockname))
                {
                    result.Success = true;
                    return result;
                }

                SharePointClient client = new SharePointClient(StorageInfo.GSD.AccessPoint, StorageInfo.GSD.AccessKeyId, StorageInfo.GSD.SecretKey, StorageInfo.GSD.Bucket);
                result.Success = client.MkCol(lockname);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;

            }

            return result;
        }
      

        /// <summary>
        /// Same flow as MkDir but calls Delete. An empty resolved path succeeds without a request,
        /// so the library root itself is never deleted here.
        /// </summary>
        Result DeleteResource(string path)
        {
            path = GetRequestObjectPath(path);

            Result result = new Result();

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NEED_LOGIN.ToString("f");
                return result;
            }

            try
            {
                string lockname = GetRealPath(path, info);
                if (String.IsNullOrEmpty(lockname))
                {
                    result.Success = true;
                    return result;
                }

                SharePointClient client = new SharePointClient(info.GSD.AccessPoint, info.GSD.AccessKeyId, info.GSD.SecretKey, info.GSD.Bucket);
                result.Success = client.Delete(lockname);
            }
            catch (Exception ex)
            {
                result.Reason = ex.Message;

            }

            return result;
        }

       

      


   

        /// <summary>
        /// Unlike UploadFile, this takes the user agent from the x-glad-useragent header. The
        /// leading '/' is stripped twice as in Dir before the folder prefix is applied, and a
        /// missing storeconfig header yields Forbidden as StatusCode.
        /// </summary>
        DownloadResult CreateDownloadSessionCommon(string path)
        {
            string sUserAgent = GetHdr("x-glad-useragent");
            DownloadResult result = new DownloadResult();
            if (sUserAgent != null && sUserAgent == "html4browser")
            {
                result.Success = false;
                result.Reason = FAILED_REASON.NOT_SUPPORT.ToString("f");
                return result;
            }


            path = GetRequestObjectPath(path);

            if (path != null && path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                result.Success = false;
                result.StatusCode = HttpStatusCode.Forbidden;
                return result;
            }

            path = GetRealPath(path, info);

            try
            {
                if (String.IsNullOrEmpty(path))
                {
                    result.Success = true;
                    return result;
                }

                SharePointClient client = new SharePointClient(info.GSD.AccessPoint, info.GSD.AccessKeyId, info.GSD.SecretKey, info.GSD.Bucket);
                return client.GetDownloadSession(path);
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Reason = ex.Message;
            }
            return result;

        }
    }



}
