/*
 * Builds and sends the client's requests to the cloud service through PostRequest: logins,
 * second-step auth, branding, device policy, distributed file locks, user settings, node command
 * polling and replies, device listing and update checks. Each method creates a default result,
 * fills headers and parameters, calls Execute and returns what it gives. On an exception, most
 * methods keep the default result and copy the message into Reason. LoginToCloudWithToken,
 * GetDistributedLocks and UnlockDistributedLock return null instead. Login flows need no token and
 * send client, agent and capability headers. Later calls carry a session token, passed in or read
 * from ClientOSEnv or ClientCtrl.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using user;

namespace PelleNex
{
    /// <summary>
    /// Provides the full-argument overloads that NamespaceAPI's shorter wrappers forward to. All
    /// members are static, with no instance state.
    /// </summary>
    public class NamespaceAPIBase
    {
        public static String AppProxyToken { get; set; }

        /// <summary>
        /// Sends username and password as form parameters. A type-cast failure during Execute
        /// becomes a generic login-failed reason, while any other exception keeps its own message.
        /// </summary>
        public static LoginResult LoginToCloudWithPassword(string ap, string AgentString, String username, String password)
        {
            LoginResult Result = new LoginResult();
            PostRequest<LoginResult> request = new PostRequest<LoginResult>(ap, "xmlcloudlogin", "XMLCloudLogin");
            // Logs only the client and agent strings, not the credentials, even though the trace
            // level is error.
            GTrace.TraceE("[LoginToCloudWithPassword] client: " + ClientOSEnv.XClientString);
            GTrace.TraceE("[LoginToCloudWithPassword] agent: " + AgentString);
            request.AddPara("username", username);
            request.AddPara("password", password);
            request.AddHeader("x-valretix", ClientOSEnv.XClientString);
            request.AddHeader("x-glad-agent", AgentString);
            // Every login variant in this class sends the same three headers, with device
            // capability fixed to "backup".
            request.AddHeader("x-glad-devcap", "backup");
            try
            {
                Result = request.Execute();
            }
            catch (System.InvalidCastException ee)
            {
                GTrace.TraceException("[LoginToCloudWithPassword]", ee);
                Result = new LoginResult();
                Result.Reason = FAILED_REASON.Login_Failed.ToString();
            }
            catch (Exception ExceptionInfo)
            {
                GTrace.TraceException("[LoginToCloudWithPassword]", ExceptionInfo);
                Result.Reason = ExceptionInfo.Message;
            }

            return Result;
        }

        /// <summary>
        /// Differs from the other logins: a cast failure gives a Login_Failed reason, but any other
        /// exception returns null, so callers cannot rely on a non-null result.
        /// </summary>
        public static LoginResult LoginToCloudWithToken(string ap, string AgentString, String Token)
        {
            LoginResult Result = new LoginResult();
            PostRequest<LoginResult> request = new PostRequest<LoginResult>(ap, "xmltokenlogin", "XMLTokenLogin");
            request.AddPara("Token", Token);
            request.AddHeader("x-valretix", ClientOSEnv.XClientString);
            request.AddHeader("x-glad-agent", AgentString);
            request.AddHeader("x-glad-devcap", "backup");
            try
            {
                Result = request.Execute();
            }
            catch (System.InvalidCastException ee)
            {
                GTrace.TraceE("[TokenLogin]" + ee.ToString());
                Result = new LoginResult();
                Result.Reason = FAILED_REASON.Login_Failed.ToString();
            }
            catch (Exception ExceptionInfo)
            {
                GTrace.TraceE("[TokenLogin]" + ExceptionInfo.ToString());
                // Discards the result and returns null after logging.
                return null;
            }

            return Result;
        }

        /// <summary>
        /// Sends the ticket as its only parameter. Any exception's message goes into Reason on the
        /// default result.
        /// </summary>
        public static LoginResult LoginToCloudWithTicket(string ap, string AgentString, String Ticket)
        {
            LoginResult Result = new LoginResult();
            PostRequest<LoginResult> request = new PostRequest<LoginResult>(ap, "xaloginwithticket", "XALoginWithTicket");
            request.AddPara("Ticket", Ticket);
            request.AddHeader("x-valretix", ClientOSEnv.XClientString);
            request.AddHeader("x-glad-agent", AgentString);
            request.AddHeader("x-glad-devcap", "backup");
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
        /// Exchanges an existing web session id for a client login using the same login headers.
        /// </summary>
        public static LoginResult WebLoginToCloud(string ap, string AgentString, String WebSessionId)
        {
            LoginResult Result = new LoginResult();
            PostRequest<LoginResult> request = new PostRequest<LoginResult>( ap, "xmlclientweblogin", "XMLClientWebLoginEx");
            request.AddPara("WebSessionId", WebSessionId);
            request.AddHeader("x-valretix", ClientOSEnv.XClientString);
            request.AddHeader("x-glad-agent", AgentString);
            request.AddHeader("x-glad-devcap", "backup");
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
        /// Completes a two-step login by sending the Context from the first step along with the
        /// user's AuthCode.
        /// </summary>
        public static LoginResult SecondStepAuth(string ap, string AgentString, String Context, string AuthCode)
        {
            LoginResult Result = new LoginResult();
            PostRequest<LoginResult> request = new PostRequest<LoginResult>( ap,"xmlsecondstepauth", "XMLSecondStepAuth");
            request.AddPara("Context", Context);
            request.AddPara("AuthCode", AuthCode);
            request.AddHeader("x-valretix", ClientOSEnv.XClientString);
            request.AddHeader("x-glad-agent", AgentString);
            request.AddHeader("x-glad-devcap", "backup");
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


        //XASend2FCodeToEmail
        public static Result Send2FCodeToEmail(string ap, string SecondAuthToken)
        {
            // Sends no token and none of the login headers. The only input is SecondAuthToken.
            Result Result = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "xasendcodetoemail", "XASend2FCodeToEmail");
            request.AddPara("SecondAuthToken", SecondAuthToken);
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
        /// Needs no token, so it can run before login. Brid is the only parameter.
        /// </summary>
        public static MetaResult GetBrandingSettings(string ap, string Brid)
        {
            MetaResult Result = new MetaResult();
            PostRequest<MetaResult> request = new PostRequest<MetaResult>(ap, "xmlgetbrandingsettings", "XMLGetBrandingSettings");
            request.AddPara("Brid", Brid);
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
        /// Sends the token as a header and HostId as a parameter, and logs both a null result and
        /// an unsuccessful one.
        /// </summary>
        public static MetaResult XAGetDevicePolicySettings(string ap, string Token, string HostId)
        {
            MetaResult Result = new MetaResult();
            PostRequest<MetaResult> request = new PostRequest<MetaResult>(ap, "xagetdevicepolicysettings", "XAGetDevicePolicySettings");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("HostId", HostId);

            try
            {

                Result = request.Execute();
                // A null from Execute is logged and then returned as null, because Result was
                // overwritten.
                if (Result == null)
                {
                    GTrace.TraceE("XAGetDevicePolicySettings]failed: null request");
                }
                else
                {
                    if (!Result.Success)
                    {
                        GTrace.TraceE("XAGetDevicePolicySettings]failed: " + Result.Reason);
                    }
                }
            }
            catch (Exception ExceptionInfo)
            {
                // Only reached when Execute throws, in which case Result is still the pre-built
                // instance.
                Result.Reason = ExceptionInfo.Message;
                GTrace.TraceE("XAGetDevicePolicySettings]ex: " + Result.Reason);
            }

            return Result;
        }

        /// <summary>
        /// Sends one named setting and its value for one host per call.
        /// </summary>
        public static Result XASetDevicePolicySetting(string ap, string Token, string HostId, string SettingName, string SettingValue)
        {
            Result Result = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "xasetdevicepolicysetting", "XASetDevicePolicySetting");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("HostId", HostId);
            request.AddPara("SettingName", SettingName);
            request.AddPara("SettingValue", SettingValue);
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
        /// Fills the access point, token and host id from ClientCtrl and the host name from the
        /// local DNS host name.
        /// </summary>
        public static Result XMLDistributedLockFileEx(string Path, bool PermLock, bool Refresh=false)
        {
            return XMLDistributedLockFileEx(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, Path, ClientCtrl.InstanceId, Dns.GetHostName(), PermLock, Refresh);
        }

        /// <summary>
        /// Sends the lock request. PermLock and Refresh each add a header only when true, so false
        /// is signalled by the header's absence.
        /// </summary>
        public static Result XMLDistributedLockFileEx(string ap, string Token, string Path, string HostId, string HostName, bool PermLock, bool Refresh=false)
        {
            Result Result = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "xmllockfileex", "XMLDistributedLockFileEx");
            if (PermLock)
            {
                request.AddHeader("x-glad-perm", "1");
            }

            request.AddHeader("x-glad-token", Token);

            if (Refresh)
                request.AddHeader("x-glad-refresh", "1");
            request.AddPara("Path", Path);
            request.AddPara("HostId", HostId);
            request.AddPara("HostName", HostName);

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
        /// Uses ClientCtrl for the access point, token and host id, the same as the lock overload
        /// above.
        /// </summary>
        public static Result XMLDistributedUnLockFileEx(string Path)
        {
            return XMLDistributedUnLockFileEx(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, Path, ClientCtrl.InstanceId);
        }

        /// <summary>
        /// Unlock is keyed by Path and HostId.
        /// </summary>
        public static Result XMLDistributedUnLockFileEx(string ap,string Token, string Path, string HostId)
        {
            Result Result = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "xmlunlockfileex", "XMLDistributedUnLockFileEx");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("Path", Path);
            request.AddPara("HostId", HostId);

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
        /// Runs in two stages: fetch, then parse Result.Context as a JSON list of NamedValue.
        /// Either failing returns null after a trace line. Success is not checked before parsing.
        /// </summary>
        public static List<NamedValue> GetDistributedLocks(string ap, string Token)
        {
            Result result = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap,"xagetdistributedlocks", "XAGetDistributedLocks");
            request.AddHeader("x-glad-token", Token);

            try
            {
                result = request.Execute();
            }
            catch (Exception ee)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][FileLockMgr]GetDistributedLocks " + ee.ToString());
                return null;
            }

           

            try
            {
                // A null Context makes JsonConvert throw, which the catch turns into null. A
                // Context of "[]" gives an empty list.
                return JsonConvert.DeserializeObject<List<NamedValue>>(result.Context);
            }
            catch (Exception ExceptionInfo)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][FileLockMgr]GetDistributedLocks " + ExceptionInfo.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sends the host id as a header rather than a parameter, and returns null instead of a
        /// Result when Execute throws.
        /// </summary>
        public static Result UnlockDistributedLock( string ap, string Token, string InstanceId, String Path)
        {
            Result Result = new Result();
              PostRequest<Result> request = new PostRequest<Result>(ap,"unlockfile", "UnLockFile");
            request.AddHeader("x-glad-token", Token); ;
            request.AddPara("Path", Path);
            request.AddHeader("x-glad-hostid", InstanceId);

            try
            {
                Result = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                System.Diagnostics.Trace.WriteLine("[cshell][FileLockMgr]UnlockDistributedLock " + ExceptionInfo.ToString());
                return null;
            }

            return Result;
        }

        public static Result XMLDistributedIsLockedFileEx(string Path)
        {
            // Uses ClientCtrl for the connection values and this host's instance id.
            return XMLDistributedIsLockedFileEx(ClientCtrl.AccessPoint, ClientCtrl.SessionToken, Path, ClientCtrl.InstanceId);
        }

        /// <summary>
        /// Asks the server which host holds the lock on Path. The server's answer comes back in the
        /// Result.
        /// </summary>
        public static Result XMLDistributedIsLockedFileEx( string ap, string Token, string Path, string HostId)
        {
            Result Result = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "whohaslock", "WhoHasLockFile");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("Path", Path);
            request.AddPara("HostId", HostId);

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
        /// Opens a backup session for one backup set, identified by SetId and SetName, on the given
        /// instance.
        /// </summary>
        public static BackupSessionResult CreateDeviceBackupSession(string ap, string Token, string InstanceId, string SetId, string SetName)
        {
            BackupSessionResult Result = new BackupSessionResult();
     
                PostRequest<BackupSessionResult> request = new PostRequest<BackupSessionResult>(ap,"xacreatedevicebackupsession", "XACreateDeviceBackupSession");
                request.AddHeader("x-glad-token", Token);
                request.AddPara("InstanceId", InstanceId);
                request.AddPara("SetId", SetId);
                request.AddPara("SetName", SetName);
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
        /// ChangeTime and Tag are passed through as strings. Their format is up to the caller and
        /// the server.
        /// </summary>
        public static Result XASetUserSetting(string ap, string Token, string Name, string Value, string Tag, string ChangeTime)
        {
            Result ret = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "xasetusersetting", "XASetUserSetting");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("Name", Name);
            request.AddPara("Value", Value);
            request.AddPara("Tag", Tag);
            request.AddPara("ChangeTime", ChangeTime);
            try
            {
                ret = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                ret.Reason = ExceptionInfo.Message;
            }

            return ret;
        }

        /// <summary>
        /// Identifies the setting by Name and Tag. ChangeTime accompanies the delete as it does the
        /// set.
        /// </summary>
        public static Result XADeleteUserSetting(string ap, string Token, string Name, string Tag, string ChangeTime)
        {
            Result ret = new Result();
            PostRequest<Result> request = new PostRequest<Result>(ap, "xadeleteusersetting", "XADeleteUserSetting");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("Name", Name);
            request.AddPara("Tag", Tag);
            request.AddPara("ChangeTime", ChangeTime);
            try
            {
                ret = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                ret.Reason = ExceptionInfo.Message;
            }

            return ret;
        }

        /// <summary>
        /// Tag selects which group of user settings is returned.
        /// </summary>
        public static MetaResult XAGetUserSettings(string ap, string Token, string Tag)
        {
            MetaResult ret = new MetaResult();
            PostRequest<MetaResult> request = new PostRequest<MetaResult>(ap, "xagetusersettings", "XAGetUserSettings");
            request.AddHeader("x-glad-token", Token);
            request.AddPara("Tag", Tag);
            try
            {
                ret = request.Execute();
            }
            catch (Exception ExceptionInfo)
            {
                ret.Reason = ExceptionInfo.Message;
            }

            return ret;
        }

        /// <summary>
        /// Polls for commands aimed at this node and reports whether it is synced. Only the three
        /// known env types add version and server-agent headers; any other type sends neither.
        /// </summary>
        public static NodeRequestResult XANodeRequest(bool Synced)
        {
            NodeRequestResult Result = new NodeRequestResult();
            PostRequest<NodeRequestResult> request = new PostRequest<NodeRequestResult>(ClientOSEnv.AccessPoint, "xanoderequest", "XANodeRequest");
            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);
            request.AddHeader("x-glad-hostname", ClientOSEnv.HostName);
            request.AddHeader("x-glad-allow", "1");

            if (ClientOSEnv.ClientEnvType == EnvOSType.winclient)
            {
                // The version header is "<label>;4;<ClientVersion>". For example, version 2.1 on
                // Windows gives "Windows Client;4;2.1".
                request.AddHeader("x-glad-verinfo", "Windows Client;4;" + ClientOSEnv.ClientVersion);
                request.AddHeader("x-glad-svragent", "false");
            }
            else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
            {
                request.AddHeader("x-glad-verinfo", "Server Agent;4;" + ClientOSEnv.ClientVersion);
                request.AddHeader("x-glad-svragent", "true");
            } else if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
            {
                request.AddHeader("x-glad-verinfo", "Mac Client;4;" + ClientOSEnv.ClientVersion);
                request.AddHeader("x-glad-svragent", "false");
            }

            // Synced goes as "True" or "False" from bool.ToString.
            request.AddPara("InstanceId", ClientOSEnv.InstanceId);
            request.AddPara("Synced", Synced.ToString());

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
        /// Reports a command's outcome. CmdResult is Base64-encoded from UTF-8 when non-empty, so
        /// "ok" is sent as "b2s=". A null or empty value is sent unchanged.
        /// </summary>
        public static Result XANodeResponse(string CmdId, string CmdResult, Boolean Success)
        {
            Result Result = new Result();

            PostRequest<Result> request = new PostRequest<Result>(ClientOSEnv.AccessPoint, "xanoderesponse", "XANodeResponse");

            if (!String.IsNullOrEmpty(CmdResult))
            {
                CmdResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(CmdResult));
            }

            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);
            request.AddPara("InstanceId", ClientOSEnv.InstanceId);
            request.AddPara("CmdId", CmdId);
            request.AddPara("CmdResult", CmdResult);
            request.AddPara("Success", Success.ToString());

            try
            {
                Result = request.Execute();
                // Logs failures together with the encoded CmdResult, so the trace holds the Base64
                // form and not the original text.
                if (Result == null)
                {
                    GTrace.TraceE("XANodeResponse]falied:" + CmdResult);
                }
                else
                {
                    if (!Result.Success)
                    {
                        GTrace.TraceE("XANodeResponse]falied:" + Result.Reason + "," + CmdResult);
                    }
                }
            }
            catch (Exception ExceptionInfo)
            {
                Result.Reason = ExceptionInfo.Message;
                GTrace.TraceException("XANodeResponse]"+CmdResult, ExceptionInfo);
            }

            return Result;
        }

        /// <summary>
        /// Needs only the session token. The server decides which devices count as the caller's
        /// own.
        /// </summary>
        public static EnumDeviceResult XAGetOwnDevices()
        {
            EnumDeviceResult Result = new EnumDeviceResult();
            PostRequest<EnumDeviceResult> request = new PostRequest<EnumDeviceResult>(ClientOSEnv.AccessPoint,"xagetowndevices", "XAGetOwnDevices");
            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);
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
        /// Uses the XML/JSON request type. The product type is always prefixed "Mac Client:" and
        /// Is64Bit is always "true", whatever the env type.
        /// </summary>
        public static JsonUpdateCheckResult CheckVersionUpdate()
        {
            JsonUpdateCheckResult Result = new JsonUpdateCheckResult();

            PostRequestXMLJSON<JsonUpdateCheckResult> request = new PostRequestXMLJSON<JsonUpdateCheckResult>(ClientOSEnv.AccessPoint, "jsoncheckupdate", "JsonUpdateCheck");

            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

            // Strips "Unix " from the OS version string, so "Unix 13.4.0" becomes "13.4.0" and the
            // product type is "Mac Client:13.4.0".
            string osver = Environment.OSVersion.VersionString.Replace("Unix ", "");
            request.AddPara("ProductType",  "Mac Client:"+osver);
            request.AddPara("ProductVersion", ClientOSEnv.ClientVersion);
            request.AddPara("Is64Bit", "true");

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
        /// Token-only request, with the same default-result error handling as the others.
        /// </summary>
        public static DriveLetterListResult GetDriveLetterList()
        {
            DriveLetterListResult Result = new DriveLetterListResult();

            PostRequest<DriveLetterListResult> request = new PostRequest<DriveLetterListResult>(ClientOSEnv.AccessPoint, "xagetdriveletterlist", "XAGetDriveLetterList");
            request.AddHeader("x-glad-token", ClientOSEnv.SessionToken);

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
