/*
 * Wraps calls to the cloud service for the client so that callers need not pass the agent string
 * or session token, and adds a few request methods of its own. The wrapper overloads read the
 * agent string, session token, instance id or access point from ClientOSEnv and forward to the
 * full overloads in NamespaceAPIBase. Storage and sync methods read the same kinds of values from
 * ClientCtrl instead. Most request methods follow one pattern: build a PostRequest from an access
 * point and two names, add headers and parameters, call Execute, and on an exception return the
 * pre-built default result with Reason set to the message. GetFileCloudStream instead opens a raw
 * HTTP GET and hands the live response stream to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using user;

namespace PelleNex
{
    /// <summary>
    /// Static methods only. It inherits the full-argument overloads, so each short overload here
    /// resolves by parameter count to a base method and never to itself.
    /// </summary>
    public class NamespaceAPI : NamespaceAPIBase
    {
        /// <summary>
        /// Adds the ClientOSEnv agent string and calls the base password login. Logging and error
        /// handling happen there.
        /// </summary>
        public static LoginResult LoginToCloud(string ap, String username, String password)
        {
            return LoginToCloudWithPassword(ap, ClientOSEnv.GetAgentString(), username, password);
        }

        /// <summary>
        /// Has the same name as the password overload and is told apart only by having two
        /// parameters. The call below goes to the base token login, which returns null on most
        /// exceptions, so callers must check for null.
        /// </summary>
        public static LoginResult LoginToCloud(string ap, String Token)
        {
           
            return LoginToCloudWithToken(ap, ClientOSEnv.GetAgentString(), Token);
        }

        /// <summary>
        /// Not recursive: the call passes three strings, so it binds to the base overload that
        /// takes an agent string.
        /// </summary>
        public static LoginResult LoginToCloudWithTicket(string ap, String Ticket)
        {
            return LoginToCloudWithTicket(ap, ClientOSEnv.GetAgentString(), Ticket);
        }

        /// <summary>
        /// Same shape as the ticket wrapper. The three-argument call reaches the base web-session
        /// login.
        /// </summary>
        public static LoginResult WebLoginToCloud(string ap, String WebSessionId)
        {
            return WebLoginToCloud(ap, ClientOSEnv.GetAgentString(), WebSessionId);
        }

        /// <summary>
        /// The four-argument call selects the base overload with the agent string inserted before
        /// Context.
        /// </summary>
        public static LoginResult SecondStepAuth(string ap, String Context, string AuthCode)
        {
            return SecondStepAuth(ap, ClientOSEnv.GetAgentString(), Context, AuthCode);
        }
        /// <summary>
        /// From here down, the wrappers insert ClientOSEnv.SessionToken as the token argument and
        /// leave the access point to the caller.
        /// </summary>
        public static MetaResult XAGetDevicePolicySettings(string ap,string HostId)
        {
            return XAGetDevicePolicySettings(ap, ClientOSEnv.SessionToken, HostId);
        }

        public static Result XASetDevicePolicySetting(string ap, string HostId, string SettingName, string SettingValue)
        {
            return XASetDevicePolicySetting(ap, ClientOSEnv.SessionToken, HostId, SettingName, SettingValue);
        }


        /// <summary>
        /// Passes Refresh as false explicitly. The base also has a three-argument overload that
        /// takes its token, host id and access point from ClientCtrl and the host name from DNS,
        /// whereas this one uses ClientOSEnv's token with a caller-supplied host.
        /// </summary>
        public static Result XMLDistributedLockFileEx( string ap, string Path, string HostId, string HostName, bool PermLock)
        {
            return XMLDistributedLockFileEx(ap, ClientOSEnv.SessionToken, Path, HostId, HostName, PermLock, false);
        }



        public static Result XMLDistributedUnLockFileEx( string ap, string Path, string HostId)
        {
            return XMLDistributedUnLockFileEx(ap, ClientOSEnv.SessionToken, Path, HostId);
        }

        /// <summary>
        /// Returns null, not an empty list, when the request or the JSON parse fails.
        /// </summary>
        public static List<NamedValue> GetDistributedLocks(string ap)
        {    
            return GetDistributedLocks(ap, ClientOSEnv.SessionToken);
        }

        /// <summary>
        /// Uses this client's InstanceId as the host id. The base returns null when Execute throws.
        /// </summary>
        public static Result UnlockDistributedLock(string ap, string Path)
        {       
            return UnlockDistributedLock(ap, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, Path);
        }

        
        /// <summary>
        /// Takes the access point, token and instance id all from ClientOSEnv, so a session must
        /// already be set there.
        /// </summary>
        public static BackupSessionResult CreateDeviceBackupSession(string SetId, string SetName)
        {
            return CreateDeviceBackupSession(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, ClientOSEnv.InstanceId, SetId, SetName);
        }

        public static Result XASetUserSetting(string ap, string Name, string Value, string Tag, string ChangeTime)
        {          
             return XASetUserSetting(ap, ClientOSEnv.SessionToken, Name, Value, Tag, ChangeTime);
        }

        public static Result XADeleteUserSetting(string ap, string Name, string Tag, string ChangeTime)
        {        
            return XADeleteUserSetting(ap, ClientOSEnv.SessionToken, Name, Tag, ChangeTime);
        }

        /// <summary>
        /// Unlike the set and delete wrappers above, the access point comes from ClientOSEnv rather
        /// than from the caller.
        /// </summary>
        public static MetaResult XAGetUserSettings(string Tag)
        {
           return XAGetUserSettings(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, Tag);
           
        }



        /// <summary>
        /// Lists the entries under Container. Marker and PageSize drive paging, and Background
        /// switches both a header and the Execute overload.
        /// </summary>
        public static DirResult XADir(string Container, bool folderonly = false, string Marker = null, int PageSize = 0, bool Background=false )
        {
            // Pre-built so the catch block has an object to put Reason on when Execute throws.
            DirResult Result = new DirResult();

            PostRequest<DirResult> request = new PostRequest<DirResult>(ClientOSEnv.AccessPoint, "xadir", "XADir");
            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

            // Paging headers are sent only when given. With the defaults, Marker null and PageSize
            // 0, neither key-marker nor max-keys is added.
            if (!String.IsNullOrEmpty(Marker))
            {
                request.AddHeader("key-marker", Marker);
            }

            if (PageSize != 0)
            {
                request.AddHeader("max-keys", PageSize.ToString());
            }

            // The host id header is always sent. The background flag is added only when Background
            // is true.
            request.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            if (Background)
            {
                request.AddHeader("x-glad-background", "1");
            }
           

            request.AddPara("path", Container);
            // bool.ToString yields "True" or "False", so the server receives that capitalised
            // text.
            request.AddPara("folderonly", folderonly.ToString());

            try
            {
                // A background listing calls the no-argument Execute, while an interactive one
                // passes 30000 to the overload that takes a limit.
                if (Background)
                    Result = request.Execute();
                else
                    Result = request.Execute(30000);
            }
            catch (Exception ExceptionInfo)
            {
                // Only Reason is filled; the other DirResult fields keep the defaults of a new
                // instance.
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;

        }

        /// <summary>
        /// Opens a download stream for path. On success the caller owns stream and must call
        /// release, which disposes the response. On failure, stream and release stay null and a
        /// WOSRESULT with code WOS_EXCEPTION is returned.
        /// </summary>
        public static WOSRESULT GetFileCloudStream(string path, out Int64 totalSize, out Stream stream, out Action release)
        {
            // The out values are set first so that each return path, including the catch blocks,
            // leaves them defined.
            totalSize = 0;
            stream = null;
            release = null;
            try
            {
                // The path goes into the query as UTF-8 Base64 with every '+' turned into ':'. For
                // example, "a/b" becomes bytes 61 2F 62 and then "YS9i". '/' and '=' padding are
                // left unchanged.
                var b64path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(path));
                var fullurl = ClientOSEnv.AccessPoint + "/storage/download.dn?uf=" + b64path.Replace("+", ":");
                GTrace.TraceI("[CloudFile][GetFileCloudStream]" + path + "," + fullurl);

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(fullurl);
                // Write-stream buffering is turned off. The GET itself sends no body.
                httpWebRequest.AllowWriteStreamBuffering = false;
                httpWebRequest.Method = "GET";
                httpWebRequest.Headers["x-glad-token"] = ClientOSEnv.SessionToken;
              

                // HttpWebRequest throws WebException on failure statuses, so code after this line
                // runs only with a usable response.
                WebResponse response = httpWebRequest.GetResponse();

                // WebResponse reports -1 when no Content-Length header came back, which is why the
                // chunked branch below checks for a negative size.
                totalSize = response.ContentLength;       
                stream = response.GetResponseStream();
                // The closure keeps the response alive. Disposing it also ends the stream, so
                // callers should finish reading before invoking release.
                release = () => {
                    response.Dispose();
                };
           
                var transferEncoding = response.Headers["Transfer-Encoding"];
                // The comparison ignores case, so "Chunked" and "CHUNKED" also match.
                if (!string.IsNullOrEmpty(transferEncoding) && string.Compare(transferEncoding, "chunked", true) == 0)
                {
                    GTrace.TraceI("[CloudFile][GetFileCloudStream][isChunked]" + path);
                    // A size lookup through StorageClient is made only when the length is unknown.
                    // A chunked reply that still reported a length keeps it.
                    if (totalSize < 0)
                    {
                        GTrace.TraceI("[CloudFile][GetFileCloudStream][TotalSize]" + totalSize.ToString());
                        StorageClient storage = new StorageClient();
                        user.BasicFileInfo result = storage.GetFileInfo(path);
                        // If the lookup fails or says the file is missing, totalSize stays
                        // negative and success is still returned, so callers must allow an unknown
                        // size.
                        if (result != null && result.Success && result.FileExist)
                        {
                            totalSize = result.Size;
                        }
                    }                  
                }            

                return WOSRESULT.WR_SUCCESS;
            }
            catch (WebException exception)
            {
                // The inner try covers the case where exception.Response is null, for example when
                // there was no HTTP reply. Reading it then throws and the catch below returns the
                // exception text instead.
                try
                {
                    WOSRESULT ret = new WOSRESULT(WOSRESULT.WOS_EXCEPTION, exception.ToString());
                    using (Stream stream1 = exception.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream1))
                        {
                            string txt = reader.ReadToEnd();

                            GTrace.TraceE("[CloudFile][GetFileCloudStream][exce]" + path + "," + txt);
                            // When an error body was read, it replaces the exception text as the
                            // message of the returned result.
                            ret = new WOSRESULT(WOSRESULT.WOS_EXCEPTION, txt);
                        }

                        stream1.Close();
                        return ret;

                    }

                }
                catch (Exception )
                {

                    // This path is reached when the error body could not be read. The original
                    // WebException is logged, not the secondary failure.
                    GTrace.TraceException("[CloudFile][GetFileCloudStream][exce]" + path, exception);
                    return new WOSRESULT(WOSRESULT.WOS_EXCEPTION, exception.ToString());
                }
            }
            catch (Exception et)
            {
                GTrace.TraceException("[CloudFile][GetFileCloudStream][exce]" + path, et);
                return new WOSRESULT(WOSRESULT.WOS_EXCEPTION, et.ToString());
            }
        }




        /// <summary>
        /// Uses ClientCtrl, not ClientOSEnv, for the access point and token, and sends no host id
        /// header.
        /// </summary>
        public static Result AddStorage(string Name,  VelteZoDescriptor gsd)
        {
            Result Result = new Result();

            PostRequest<Result> request = new PostRequest<Result>(ClientCtrl.AccessPoint, "xaaddstorage", "XAAddStorage");

            request.AddHeader("x-glad-token", ClientCtrl.SessionToken);

            // VelteZoDescriptor gsd, needs to be serialized into XML
            request.AddPara("Name", Name);
            // toXml is called before the try, so a null gsd throws to the caller instead of being
            // reported in Reason.
            request.AddPara("Value", gsd.toXml());

            try
            {
                Result = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;

        }

        /// <summary>
        /// Identifies this host through ClientCtrl.InstanceId in the x-glad-hostid header and names
        /// the storage by the Name parameter.
        /// </summary>
        public static Result RemoveStorage(string Name)
        {
            Result Result = new Result();

            PostRequest<Result> request = new PostRequest<Result>(ClientCtrl.AccessPoint,"xaremovestorage", "XARemoveStorage");
            request.AddHeader("x-glad-token", ClientCtrl.SessionToken);
            request.AddHeader("x-glad-hostid", ClientCtrl.InstanceId);
            request.AddPara("Name", Name);

            try
            {
                Result = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;

        }

        /// <summary>
        /// Same header layout as RemoveStorage. Name selects the local folder whose sync is
        /// stopped.
        /// </summary>
        public static Result StopSync(string Name)
        {
            Result Result = new Result();

            PostRequest<Result> request = new PostRequest<Result>(ClientCtrl.AccessPoint, "xastopsync","XAStopSyncLocalFolder");
            request.AddHeader("x-glad-token", ClientCtrl.SessionToken);
            request.AddHeader("x-glad-hostid", ClientCtrl.InstanceId);
            request.AddPara("Name", Name);

            try
            {
                Result = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;

        }

        /// <summary>
        /// The host id is sent as a form parameter here rather than as a header.
        /// </summary>
        public static AttachedFoldersResult GetAttachedFolders()
        {
            AttachedFoldersResult Result= new AttachedFoldersResult();
            PostRequest<AttachedFoldersResult> request = new PostRequest<AttachedFoldersResult>(ClientCtrl.AccessPoint, "xagetattachedfolders", "XAGetAttachedFoldersforHost");
            request.AddHeader("x-glad-token", ClientCtrl.SessionToken);
            request.AddPara("HostId", ClientCtrl.InstanceId);

            try
            {
                Result = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;
        }

        /// <summary>
        /// The last seen change id and an optional sync status are sent. Each call logs whether a
        /// status was included.
        /// </summary>
        public static SysPollResult XAPollSysStatus(long ChangeId, string SyncStatus)
        {
            SysPollResult Result = new SysPollResult();
            PostRequest<SysPollResult> request = new PostRequest<SysPollResult>(ClientOSEnv.AccessPoint,"xapollstatus", "XAPollSysStatus");

            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);
            request.AddHeader("x-glad-hostid", ClientOSEnv.InstanceId);
            // ChangeId is sent as its decimal text, so 0 becomes "0".
            request.AddHeader("x-glad_lastchange", ChangeId.ToString());

            // A null or empty SyncStatus leaves the header out entirely rather than sending an
            // empty value.
            if (!String.IsNullOrEmpty(SyncStatus))
            {
                request.AddHeader("x-glad-syncstatus", SyncStatus);
                GTrace.TraceI("[ChangeMgr][poll]"+SyncStatus);
            }
            else
            {
                GTrace.TraceI("[ChangeMgr][poll]no sync status");
            }


            try
            {
                Result = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;

        }
    }
}
