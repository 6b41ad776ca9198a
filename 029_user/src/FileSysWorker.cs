/*
 * Serves file-storage requests on Windows paths. Each public operation reads the target path and a
 * storage descriptor from request headers, maps the path under the store's access point with
 * GetRealPath, and performs the file call inside an Impersonation whose m_ActualPath is the path
 * actually touched. Deletes may become moves into g_trashbin or backups into a sibling __vers__
 * folder, and listings and restores merge a folder with its __vers__ entries. Downloads and
 * uploads only receive an encrypted ticket stored under a one-time id. Static state shared by all
 * instances holds configuration flags, a DFS share cache and the open file-lock table guarded by
 * lock(mLocks).
 */
namespace user
{
    using VelteZo;
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization.Json;
    using System.Security.AccessControl;
    using System.Security.Cryptography;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Text;
  
    /// <summary>
    /// Implements the three VelteZo worker interfaces. An instance built with a WcfClientLibStorage
    /// reads headers and the RawDelete, ResolveCasePath and FromDesktopClient switches from that
    /// client. With a null client, headers come from WcfRequest.Current and the request path is
    /// passed through WcfRequest.TemplatePath.
    /// </summary>
    public class FileSysWorker : VelteZoWorkerInterface3, VelteZoWorkerInterface4, VelteZoWorkerInterface5
    {
        /// <summary>
        /// Process-wide default for StorageInfo.NoTrashCan, copied in GetInfoFromHeader. When true,
        /// DeleteFile, RmDir and DeleteFileEx skip the move into the trash bin. Per-request policy
        /// can still turn the trash can off, but never back on.
        /// </summary>
        private static bool m_NoTrashCan;
        /// <summary>
        /// Gates CheckFolderPerms entirely; while false, Dir returns listings without the
        /// NTFSCanWrite and AccessControl annotations.
        /// </summary>
        private static bool m_CheckFolderPerm;
        /// <summary>
        /// Selects how CheckFolderPerms works. True reads folder ACLs through ReadFolderNTFSPerms.
        /// False, or an exception on that path, probes with FileSys.DirectoryHasWritePermission and
        /// DirectoryHasPermission.
        /// </summary>
        private static bool m_ReadNTFSPerm;
        /// <summary>
        /// Inverse of the DisableFileTimeSet setting; when false, SetLastModified and
        /// SetFolderLastModified return success without touching the file.
        /// </summary>
        private static bool m_AllowSetTime;
        /// <summary>
        /// Lets UploadFile compute RSync block checksums for clients that list the filesvrrsync
        /// capability.
        /// </summary>
        private static bool m_SupportRSync;
        /// <summary>
        /// Turned on only by a CanTrace setting equal to "true" in exact case, unlike the other
        /// flags, which compare without case.
        /// </summary>
        public static bool mCanTrace;
        /// <summary>
        /// Read by ResolveDFSShare; the static constructor sets it from GetResolveDFS, which
        /// returns true.
        /// </summary>
        public static bool mResolveDFS = false;
        /// <summary>
        /// Open file locks keyed by the id LockFile returns. Each value owns an open file handle
        /// and a referenced user context until UnlockFile, RawUnlockFile or a failed relock in
        /// RenameFileWithLockId drops the entry. Every access is made inside lock(mLocks) because
        /// all instances share the table.
        /// </summary>
        private static Dictionary<string, FileSysLock> mLocks;
        /// <summary>
        /// Maps "store name_access point" to the share path found for a DFS access point, so
        /// discovery runs once per pair. It is locked around each read and each write, but not
        /// across the discovery call itself.
        /// </summary>
        private static Dictionary<string, string> mDFSCache = null;
        /// <summary>
        /// Reads the configuration once, before the type is first used. The private flags are not
        /// assigned anywhere else in this class, so later changes to the app settings have no
        /// effect on them.
        /// </summary>
        static FileSysWorker()
        {
            m_NoTrashCan = GetTrashCan();
            m_CheckFolderPerm = GetCheckFolderPerm();
            m_ReadNTFSPerm = GetReadNTFSPerm();
            m_AllowSetTime = GetAllowSetTime();
            m_SupportRSync = GetSupportRSync();
            mCanTrace = false;

            mResolveDFS = GetResolveDFS();
            mLocks = new Dictionary<string, FileSysLock>();
            mDFSCache = new Dictionary<string, string>();
            // A missing configuration system or any error while reading CanTrace is swallowed,
            // leaving tracing off.
            try
            {
                string t = System.Configuration.ConfigurationManager.AppSettings["CanTrace"];
                if (!string.IsNullOrEmpty(t) && string.Compare(t, "true") == 0)
                {
                    mCanTrace = true;
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Fixed to true, so ResolveDFSShare acts on every UNC access point.
        /// </summary>
        private static bool GetResolveDFS()
        {
            return true;
        }

        /// <summary>
        /// True only when NoTrashCan is "true" ignoring case; an absent value, "1" or "yes" all
        /// keep the trash can enabled.
        /// </summary>
        private static bool GetTrashCan()
        {
            string t = System.Configuration.ConfigurationManager.AppSettings["NoTrashCan"];
            if (!string.IsNullOrEmpty(t) && string.Compare(t, "true", true) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Defaults the opposite way from the other flags. Any non-empty value except "false" (any
        /// case) enables RSync, so "1", "yes" or even "no" return true, while a missing setting
        /// returns false.
        /// </summary>
        private static bool GetSupportRSync()
        {
            string t = System.Configuration.ConfigurationManager.AppSettings["SupportRSync"];
            if (string.IsNullOrEmpty(t) || string.Compare(t, "false", true) == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Enabled only by "true" in any case; anything else, including an absent key, leaves
        /// folder permission checks off.
        /// </summary>
        private static bool GetCheckFolderPerm()
        {
            string t = System.Configuration.ConfigurationManager.AppSettings["CheckFolderPerm"];
            if (!string.IsNullOrEmpty(t) && string.Compare(t, "true", true) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Same rule as GetCheckFolderPerm: only a case-insensitive "true" selects ACL reading.
        /// </summary>
        private static bool GetReadNTFSPerm()
        {
            string t = System.Configuration.ConfigurationManager.AppSettings["ReadNTFSPerm"];
            if (string.IsNullOrEmpty(t)) return false;
            if (string.Compare(t, "true", true) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// The setting is phrased as a disable switch, so the result is inverted.
        /// DisableFileTimeSet="TRUE" gives false, and an absent or other value allows setting
        /// times.
        /// </summary>
        private static bool GetAllowSetTime()
        {
            string t = System.Configuration.ConfigurationManager.AppSettings["DisableFileTimeSet"];
            if (!string.IsNullOrEmpty(t) && string.Compare(t, "true", true) == 0)
                return false;
            return true;
        }

        /// <summary>
        /// Comes from the bound client and is false without one. When true, DeleteFile and RmDir
        /// bypass both the trash bin and in-place versioning and delete directly.
        /// </summary>
        public bool RawDelete
        {
            get
            {
                if (m_Client != null)
                    return m_Client.RawDelete;
                return false;
            }
        }


        /// <summary>
        /// Comes from the bound client and defaults to true when no client is attached.
        /// </summary>
        public bool ResolveCasePath
        {
            get
            {
                if (m_Client != null)
                    return m_Client.ResolveCasePath;
                return true;
            }
        }

        private WcfClientLibStorage m_Client = null;
        /// <summary>
        /// The client may be null. That choice decides where GetHdr reads headers and whether
        /// GetRequestObjectPath applies WcfRequest.TemplatePath.
        /// </summary>
        public FileSysWorker(WcfClientLibStorage client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Builds the scheme and host used to prefix download and upload URLs. When
        /// LoadBalancer.DisableDefaultLB is set, it prefers the base URI of the current web
        /// request, then the x-glad-incomingdns header. Otherwise, or if both give nothing, it uses
        /// the current load-balancer node's m_ExtDNS. An http result is upgraded to https when the
        /// ForceClientSSL group policy is "true".
        /// </summary>
        private string GetExternalDNS()
        {
            Trace.WriteLine("[filesvr]:GetExternalDNS");
            string dns;
            if (LoadBalancer.DisableDefaultLB)
            {
                Trace.WriteLine("[filesvr]:GetExternalDNS: no default lb");
                string incoming;
                try
                {
                    if (System.ServiceModel.Web.WebOperationContext.Current != null)
                    {
                        Uri baseUri = System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.BaseUri;
                        incoming = baseUri.GetLeftPart(UriPartial.Authority);
                        // Loopback or localhost requests return their authority unchanged, so a
                        // local http call is never upgraded.
                        if (string.Compare(baseUri.DnsSafeHost, "localhost", true) == 0 || baseUri.IsLoopback)
                        {
                            Trace.WriteLine("[filesvr]:GetExternalDNS, local host:[" + incoming + "]");
                            return incoming;
                        }
                        Trace.WriteLine("[filesvr]:GetExternalDNS:[" + incoming + "]");
                        if (incoming.ToLower().StartsWith("http:"))
                        {
                            string forcessl = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                            // Two fixed host-name substrings force https, whatever the group
                            // policy says.
                            if (incoming.ToLower().Contains("sharedrive.example") || incoming.ToLower().Contains("filehub.example"))
                                forcessl = "true";
                            Trace.WriteLine("[filesvr]:GetExternalDNS:" + incoming + "," + forcessl);
                            if (!string.IsNullOrEmpty(forcessl) && string.Compare(forcessl, "true", true) == 0)
                            {
                                Trace.WriteLine("[filesvr]:GetExternalDNS, force ssl:" + incoming + "," + forcessl);
                                incoming = "https://" + baseUri.DnsSafeHost;
                            }
                        }
                        return incoming;
                    }
                }
                catch (Exception)
                { }

                // Reached when there is no web operation context or reading it threw. The header
                // value arrives already URL-decoded from GetHdr when no client is bound.
                incoming = GetHdr("x-glad-incomingdns");
                if (!string.IsNullOrEmpty(incoming))
                {
                    Trace.WriteLine("[filesvr]:GetExternalDNS-passed in:[" + incoming + "]");
                    if (incoming.ToLower().StartsWith("http:"))
                    {
                        string forcessl = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                        if (incoming.ToLower().Contains("sharedrive.example") || incoming.ToLower().Contains("filehub.example"))
                            forcessl = "true";
                        Trace.WriteLine("[filesvr]:GetExternalDNS:" + incoming + "," + forcessl);
                        if (!string.IsNullOrEmpty(forcessl) && string.Compare(forcessl, "true", true) == 0)
                        {
                            Trace.WriteLine("[filesvr]:GetExternalDNS, force ssl:" + incoming + "," + forcessl);
                            incoming = incoming.Replace("http:", "https:");
                        }
                    }
                    return incoming;
                }
            }

            // Used when the default load balancer is on, or when neither the request URI nor the
            // header gave a value. Here the http test is case-sensitive, and the fixed host-name
            // override does not apply.
            dns = LoadBalancer.GetCurrentNode().m_ExtDNS;
            Trace.WriteLine("[filesvr]:GetExternalDNS, get lb setting:" + dns);
            if (dns.StartsWith("http:"))
            {
                string forcessl = ClusterSettings.GetSingleSetting("ForceClientSSL", "group_policy");
                Trace.WriteLine("[filesvr]:use lb setting:" + dns + "," + forcessl);
                if (!string.IsNullOrEmpty(forcessl) && string.Compare(forcessl, "true", true) == 0)
                {
                    dns = dns.Replace("http:", "https:");
                    Trace.WriteLine("[filesvr]:GetExternalDNS, use lb setting, force ssl:" + dns + "," + forcessl);
                }
            }
            return dns;
        }

        private string GetTallanorSetting(string name)
        {
            return System.Configuration.ConfigurationManager.AppSettings[name];
        }

        /// <summary>
        /// Without a client, the raw header from WcfRequest.Current is URL-decoded, which also
        /// turns '+' into a space: "a%2Fb+c" becomes "a/b c". With a client, the lookup is
        /// delegated unchanged.
        /// </summary>
        private string GetHdr(string name)
        {
            if (m_Client == null)
                return System.Web.HttpUtility.UrlDecode(WcfRequest.Current.Headers[name]);
            return m_Client.GetHdr(name);
        }

        /// <summary>
        /// Chooses the object path for a request, and a non-empty x-glad-altpath header wins over
        /// the path argument. Exactly one leading '/' is removed from whichever value is used, so
        /// "/docs/a.txt" becomes "docs/a.txt" and "//x" becomes "/x".
        /// </summary>
        private string GetRequestObjectPath(string DefaultPath)
        {
            string ret = null;
            if (m_Client == null)
                DefaultPath = WcfRequest.TemplatePath(DefaultPath);
            ret = GetHdr("x-glad-altpath");
            if (!string.IsNullOrEmpty(ret))
            {
                if (ret.StartsWith("/"))
                {
                    ret = ret.Substring(1);
                }
                return ret;
            }
            else
            {
                if (DefaultPath != null && DefaultPath.StartsWith("/"))
                {
                    DefaultPath = DefaultPath.Substring(1);
                }
                return DefaultPath;
            }
        }

        /// <summary>
        /// When the lower-cased path contains either of two fixed identifiers or "__vers__",
        /// restores GSD.UserName and GSD.SecretKey to the pair saved before session impersonation.
        /// Version-folder paths thus keep the saved credentials in the descriptor even when
        /// GetInfoFromHeader swapped in the session user. Other paths leave the descriptor as is.
        /// </summary>
        private static void AdjustStorageInfo(string path, StorageInfo info)
        {
            string t = path.ToLower();
            Trace.WriteLine("[filesvr]:AdjustStorageInfo:" + t);
            if (t.Contains("41ed6c26-d5f8-424f-a311-bb4ff88140e5"))
            {
                Trace.WriteLine("[filesvr]:AdjustStorageInfo, home storage:" + t + "," + info.SavedUserName);
                info.GSD.UserName = info.SavedUserName;
                info.GSD.SecretKey = info.SavedSecretKey;
            }
            else if (t.Contains("43811DCD-8C5A-4EF9-B903-2EEA9CE88487".ToLower()))
            {
                Trace.WriteLine("[filesvr]:AdjustStorageInfo,versioned folder:" + t + "," + info.SavedUserName);
                info.GSD.UserName = info.SavedUserName;
                info.GSD.SecretKey = info.SavedSecretKey;
            }
            else if (t.Contains("__vers__".ToLower()))
            {
                Trace.WriteLine("[filesvr]:AdjustStorageInfo,versioned folder:" + t + "," + info.SavedUserName);
                info.GSD.UserName = info.SavedUserName;
                info.GSD.SecretKey = info.SavedSecretKey;
            }
        }

        /// <summary>
        /// Splits the path on both '/' and '\'. Any segment that contains ".." and consists only of
        /// dots and spaces throws UnauthorizedAccessException with ACCESS_VIOLATION. "a/../b", "a/
        /// ../b" and "..." are rejected, while "a..b" and "..x" pass. Null or empty input returns
        /// without checking.
        /// </summary>
        private static void CheckRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            foreach (string seg in path.Split(new char[] { '/', '\\' }))
            {
                if (seg.Contains("..") && seg.Trim(' ', '.').Length == 0)
                    throw new UnauthorizedAccessException(FAILED_REASON.ACCESS_VIOLATION.ToString());
            }
        }

        /// <summary>
        /// Maps a store-relative request path to a Windows path. With no folder, the result is
        /// accesspoint plus "\" plus path; with a folder, it is folder plus "/" plus path under the
        /// access point. Forward slashes become backslashes at the end, so accesspoint \\srv\share,
        /// folder "team" and path "docs/a.txt" give \\srv\share\team\docs\a.txt. An empty path maps
        /// to the folder or access point itself. CheckRelativePath runs first, and
        /// AdjustStorageInfo runs on the final path.
        /// </summary>
        private static string GetRealPath(string path, StorageInfo info)
        {
            CheckRelativePath(path);
            if (info == null || string.IsNullOrEmpty(info.folder))
            {
                if (string.IsNullOrEmpty(path))
                    path = info.accesspoint;
                else
                    path = info.accesspoint + "\\" + path;
                path = path.Replace('/', '\\');

                AdjustStorageInfo(path, info);

                return path;
            }

            // The "//" collapse covers a folder ending in '/' or a path starting with one: "team/"
            // plus "/" plus "a" gives "team//a", which becomes "team/a".
            if (string.IsNullOrEmpty(path))
                path = info.folder;
            else
                path = info.folder + "/" + path;
            path = path.Replace("//", "/");
            path = info.accesspoint + "\\" + path;
            path = path.Replace('/', '\\');

            AdjustStorageInfo(path, info);

            return path;
        }
        /// <summary>
        /// Builds the per-request StorageInfo. Returns null when the x-glad-storeconfig header is
        /// absent or the secret is still "dummy" at the end. The order matters: the stored secret
        /// is decrypted and wildcard users are resolved, and that pair is saved before any session
        /// identity replaces GSD.UserName and GSD.SecretKey, so later steps can switch back to it.
        /// Trash-can policy, impersonation mode and ACL checking are then settled, the access
        /// point's trailing separator is trimmed, and DFS resolution runs last.
        /// </summary>
        private StorageInfo GetInfoFromHeader()
        {
            StorageInfo info = new StorageInfo();
            string xmlData = GetHdr("x-glad-storeconfig");
            if (xmlData == null)
            {
                return null;
            }

            VelteZoDescriptor store = new VelteZoDescriptor();
            store.fromXml(xmlData);


            if (!string.IsNullOrEmpty(store.SecretKey))
            {
                // Only a non-empty secret is decrypted; an empty one is kept as received.
                store.SecretKey = AccessTicket.Decrypt(store.SecretKey, 1);
            }

            Trace.WriteLine("[filesvr]GetInfoFromHeader:before resolve:" + store.UserName + "," + store.FileSvr);
            // When the user name is "*" or "**" and a file server is named, TFFileServerMgr is
            // asked for that server's account, keyed by the x-glad-domainid GUID. The resolved
            // name and password replace the wildcard only when both are non-empty; otherwise the
            // wildcard stays and is only traced.
            if ((store.UserName == "*" || store.UserName == "**") && !string.IsNullOrEmpty(store.FileSvr))
            {
                string did = GetHdr("x-glad-domainid");
                if (!string.IsNullOrEmpty(did))
                {
                    TFFileServer tf = TFFileServerMgr.GetTFServer(new Guid(did), store.FileSvr, null, GetHdr("x-glad-ltoken"));
                    if (!string.IsNullOrEmpty(tf.UserName) && !string.IsNullOrEmpty(tf.Password))
                    {
                        store.UserName = tf.UserName;
                        store.SecretKey = tf.Password;
                        Trace.WriteLine("[filesvr]GetInfoFromHeader:after resolve:" + store.UserName + "," + store.FileSvr);
                    }
                    else
                    {
                        Trace.WriteLine("[filesvr]GetInfoFromHeader:can not resolve:" + store.UserName + "," + store.FileSvr);
                    }
                }
                else
                {
                    Trace.WriteLine("[filesvr]GetInfoFromHeader:before resolve, no domain d:" + store.UserName + "," + store.FileSvr);
                }
            }


            info.GSD = store;
            info.LdapToken = GetHdr("x-glad-ltoken");
            info.Sid = GetHdr("x-glad-sid");
            info.CheckAcl = false;
            info.NoTrashCan = m_NoTrashCan;
            // The saved pair is the storage account after wildcard resolution. AdjustStorageInfo,
            // the trash move in InternalMoveFile and the pre-delete backups switch back to it
            // after session impersonation below has replaced the GSD credentials.
            info.SavedUserName = info.GSD.UserName;
            info.SavedSecretKey = info.GSD.SecretKey;
            Trace.WriteLine("[filesvr]:GetInfoFromHeader:Default user:" + info.GSD.UserName);


            // The x-glad-inplacever header can switch in-place versioning on for a store whose
            // descriptor has it off, but it can never switch it off.
            if (!store.IsInplaceVersioned())
            {
                string inplacever = GetHdr("x-glad-inplacever");
                if (!string.IsNullOrEmpty(inplacever) && string.Compare(inplacever, "true", true) == 0)
                {
                    store.InplaceVersioned = "true";
                }
            }

            try
            {
                // Trash-can policy applies only to non-versioned stores that still have a trash
                // can. IsServoEdition disables it outright; otherwise the domain's NoTrashCan
                // group-policy value decides. Any failure, such as a malformed domain id, is
                // ignored and keeps the current value.
                if (!store.IsInplaceVersioned() && !info.NoTrashCan)
                {
                    if (TallanorCloud.IsServoEdition())
                        info.NoTrashCan = true;
                    else
                    {
                        string did = GetHdr("x-glad-domainid");
                        if (!string.IsNullOrEmpty(did))
                        {
                            info.NoTrashCan = ClusterSettings.GetUserBooleabValue(new Guid(did), "NoTrashCan", false, "group_policy");
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
       
            // A secret of "dummy" forces SessionImpersonate, so the session token must supply real
            // credentials. If it does not, the second "dummy" test below returns null.
            if (string.Compare("dummy", info.GSD.SecretKey) == 0)
            {
                store.ImpersonationMode = "SessionImpersonate";
            }

            if (!string.IsNullOrEmpty(store.ImpersonationMode))
            {
                if (string.Compare(store.ImpersonationMode, "Delegate", true) == 0)
                {
                    info.CheckAcl = true;
                }
                else if (string.Compare(store.ImpersonationMode, "SessionImpersonate", true) == 0)
                {
                    if (string.IsNullOrEmpty(info.LdapToken))
                    {
                        info.CheckAcl = true;
                    }
                    else
                    {
                        try
                        {
                            // The token is decrypted into newline-separated fields. At least three
                            // are needed, with field 0 taken as the user name and field 1 as the
                            // secret. Replacing spaces with '+' restores the '+' characters that
                            // URL decoding in GetHdr turns into spaces. Too few fields or a
                            // decryption failure leaves the stored credentials and sets CheckAcl
                            // instead.
                            string[] paras = AccessTicket.Decrypt(info.LdapToken.Replace(" ", "+"), 0).Split(new char[] { '\n' });
                            if (paras.Length < 3)
                            {
                                info.CheckAcl = true;
                            }
                            else
                            {
                                // A "^^" prefix on the stored user name is carried over to the
                                // session user, so "^^svc" with token user "user1" becomes
                                // "^^user1".
                                if (info.GSD.UserName.StartsWith("^^"))
                                    info.GSD.UserName = "^^" + paras[0];
                                else
                                    info.GSD.UserName = paras[0];

                                info.GSD.SecretKey = paras[1];
                            }
                            // When the descriptor's user was "{*}", the saved pair takes the
                            // session identity, so later switches to the saved pair use real
                            // credentials. If the session step failed, GSD.UserName stays "{*}"
                            // and each caller of GetInfoFromHeader rejects the request with
                            // INVALID_USERNAME.
                            if (string.Compare(info.SavedUserName, "{*}") == 0)
                            {
                                info.SavedUserName = info.GSD.UserName;
                                info.SavedSecretKey = info.GSD.SecretKey;
                            }
                            Trace.WriteLine("[filesvr]:GetInfoFromHeader:session impersonate user:" + info.GSD.UserName);
                        }
                        catch (System.Exception)
                        {
                            info.CheckAcl = true;
                        }
                    }
                }
            }
            else
            {
                // With no impersonation mode, a store named exactly "Home Storage" may still take
                // its user name from the session token. This happens only when the token's secret
                // equals the stored secret and one user name contains the other. The stored secret
                // is kept.
                if (!string.IsNullOrEmpty(info.LdapToken))
                {
                    if (string.Compare(store.Name, "Home Storage") == 0)
                    {
                        string[] paras = AccessTicket.Decrypt(info.LdapToken.Replace(" ", "+"), 0).Split(new char[] { '\n' });
                        if (paras.Length >= 3)
                        {
                            if (string.Compare(paras[1], info.GSD.SecretKey) == 0
                                && (info.GSD.UserName.Contains(paras[0]) || paras[0].Contains(info.GSD.UserName))) //allow * name
                            {
                                if (info.GSD.UserName.StartsWith("^^"))
                                    info.GSD.UserName = "^^" + paras[0];
                                else
                                    info.GSD.UserName = paras[0];
                                Trace.WriteLine("[filesvr]:GetInfoFromHeader:session published home storage:" + info.GSD.UserName);
                            }
                        }
                    }
                }
            }


            // Reached with "dummy" still present only when session impersonation did not replace
            // it. Callers turn the null into a STORAGE_INFO failure or a Forbidden status.
            if (string.Compare("dummy", info.GSD.SecretKey) == 0)
            {
                return null;
            }

            // One trailing '\' or '/' is trimmed, so \\srv\share\ becomes \\srv\share.
            if (info.accesspoint.EndsWith("\\") || info.accesspoint.EndsWith("/"))
                info.GSD.AccessPoint = info.accesspoint.Substring(0, info.accesspoint.Length - 1);

            ResolveDFSShare(info);
            return info;
        }

        /// <summary>
        /// Replaces a DFS namespace access point with the server share that DFS discovery reports,
        /// caching the answer per store name and access point. Only UNC paths are considered; a
        /// path that does not split into three segments is only traced and is still processed.
        /// Discovery runs outside the cache lock, so two threads may both discover the same key,
        /// and the second simply overwrites the entry. Exceptions are traced and swallowed.
        /// </summary>
        private static void ResolveDFSShare(StorageInfo si)
        {
            if (!mResolveDFS) return;
            try
            {
                if (!si.accesspoint.StartsWith(@"\\")) return;
                Trace.WriteLine(string.Format("[ResolveDFSShare]{0}", si.accesspoint));
                string[] paras = si.accesspoint.Trim(new char[] { '\\' }).Split(new char[] { '\\' });
                if (paras.Length != 3)
                {
                    Trace.WriteLine(string.Format("[ResolveDFSShare]{0}, not three segment", si.accesspoint));
                }

                // Because the store name is part of the key, two stores sharing an access point
                // keep separate entries.
                string key = string.Format("{0}_{1}", si.GSD.Name, si.accesspoint);
                lock (mDFSCache)
                {
                    if (mDFSCache.ContainsKey(key))
                    {
                        si.GSD.AccessPoint = mDFSCache[key];
                        Trace.WriteLine(string.Format("[ResolveDFSShare][cache]{0}==>{1}", key, si.accesspoint));
                        return;
                    }
                }

                string Svr = "";
                string Share = "";
                // After a successful discovery, the access point becomes \\server\share built from
                // the returned pair; after a failure, it is left as is. Either way the value is
                // cached, so the next request for the key skips discovery.
                if (Impersonation.DiscoverDFSInfo(si.accesspoint, ref Svr, ref Share))
                {
                    string share = string.Format(@"\\{0}\{1}", Svr, Share);
                    Trace.WriteLine(string.Format("[ResolveDFSShare][resolved]{0}==>{1}", si.accesspoint, share));
                    si.GSD.AccessPoint = share;
                }
                lock (mDFSCache)
                {
                    if (mDFSCache.ContainsKey(key))
                        mDFSCache.Remove(key);
                    mDFSCache.Add(key, si.GSD.AccessPoint);
                }
            }
            catch(Exception e)
            {
                Trace.WriteLine(string.Format("[ResolveDFSShare]{0},{1}", si.accesspoint, e.ToString()));
            }
        }
        /// <summary>
        /// Annotates a listing with the NTFS rights of the current Windows identity. The folder's
        /// own write right goes to dr.NTFSCanWrite. Each subfolder gets NTFSCanWrite, and
        /// AccessControl 0 when it cannot be enumerated; files are left alone. The check is skipped
        /// when disabled, when the listing failed, and for paths on file.core.windows.net hosts.
        /// </summary>
        public void CheckFolderPerms(DirResult dr, string Path, bool Authed)
        {
            if (!m_CheckFolderPerm)
            {
                System.Diagnostics.Trace.WriteLine("[checkperm]:not enabled");
                return;
            }
            if (dr == null || !dr.Success)
            {
                System.Diagnostics.Trace.WriteLine("[checkperm]:bad dir result");
                return;
            }
            if (Path.ToLower().Contains("file.core.windows.net"))
            {
                System.Diagnostics.Trace.WriteLine("[checkperm]:ignore azure files");
                return;
            }

            // ACL reading is tried first. Any exception from it falls through to the probe-based
            // check below rather than failing the listing.
            if (m_ReadNTFSPerm)
            {
                try
                {
                    ReadFolderNTFSPerms(dr, Path, Authed);
                    return;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("[checkperm][ReadFolderNTFSPerms]:" + Path + "," + e);
                }
            }


            string realname = FileSys.GetLongFileName(Path);

            dr.NTFSCanWrite = FileSys.DirectoryHasWritePermission(realname);
            System.Diagnostics.Trace.WriteLine("[checkperm]:" + realname + "," + WindowsIdentity.GetCurrent().Name + "," + dr.NTFSCanWrite.ToString());

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                System.Diagnostics.Trace.WriteLine("[checkperm]:empty dir result");
                return;
            }

            foreach (FileNode fn in dr.Contents)
            {
                if (!fn.IsFolder)
                    continue;

                // Both flags start true, and DirectoryHasPermission lowers them through its ref
                // parameters for the subfolder under the long-name path.
                bool canenum = true;
                bool cancreate = true;
                FileSys.DirectoryHasPermission(realname + "\\" + fn.Key, ref canenum, ref cancreate);


                System.Diagnostics.Trace.WriteLine("[checkperm][DirectoryHasPermission]" + realname + "\\" + fn.Key + "," + canenum.ToString() + "," + cancreate.ToString());

                if (!canenum)
                    fn.AccessControl = 0;
                fn.NTFSCanWrite = cancreate;
            }
        }

        /// <summary>
        /// Derives the same annotations from the ACLs of whatever identity the caller runs under;
        /// Dir calls it inside its Impersonation block. Write means the add or write flag, and a
        /// subfolder lacking the read flag gets AccessControl 0. For example, a subfolder granted
        /// only AppendData yields add, so NTFSCanWrite is true, but it has no read flag, so its
        /// AccessControl becomes 0.
        /// </summary>
        public void ReadFolderNTFSPerms(DirResult dr, string Path, bool Authed)
        {
            GLPermissionMask perm = GetFolderPermissionForUser(WindowsIdentity.GetCurrent(), Path);
            System.Diagnostics.Trace.WriteLine("[ReadFolderNTFSPerms][ntfs]:" + Path + "," + WindowsIdentity.GetCurrent().Name + "," + perm.ToString());

            dr.NTFSCanWrite = perm.HasFlag(GLPermissionMask.add) || perm.HasFlag(GLPermissionMask.write);
            System.Diagnostics.Trace.WriteLine("[ReadFolderNTFSPerms]:" + Path + "," + WindowsIdentity.GetCurrent().Name + "," + dr.NTFSCanWrite.ToString());

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                System.Diagnostics.Trace.WriteLine("[checkperm]:empty dir result");
                return;
            }

            foreach (FileNode fn in dr.Contents)
            {
                if (!fn.IsFolder)
                    continue;

                perm = GetFolderPermissionForUser(WindowsIdentity.GetCurrent(), Path + "\\" + fn.Key);

                bool canenum = perm.HasFlag(GLPermissionMask.read);
                bool cancreate = perm.HasFlag(GLPermissionMask.add) || perm.HasFlag(GLPermissionMask.write);
                Trace.WriteLine(string.Format("[ReadFolderNTFSPerms][DirectoryHasPermission][{0}]{1},{2},{3}", Path + "\\" + fn.Key, perm, canenum, cancreate));

                if (!canenum)
                    fn.AccessControl = 0;
                fn.NTFSCanWrite = cancreate;
            }
        }
        /// <summary>
        /// Deletes a folder depth-first: each subfolder is emptied recursively, each file is
        /// removed, and then the folder itself goes. The first failure stops the walk and returns
        /// false, and anything already deleted stays deleted. A failed listing returns false before
        /// anything is removed.
        /// </summary>
        public bool RecurDeleteFolder(string path)
        {
            DirResult dr = FileSys.ListDirEx(path);
            if (dr == null || !dr.Success)
                return false;

            foreach (FileNode fn in dr.Contents)
            {
                string subpath = path + "\\" + fn.Key;
                if (fn.IsFolder)
                {
                    if (!RecurDeleteFolder(subpath))
                        return false;
                }
                else
                {
                    if (!FileSys.DelFile(subpath))
                        return false;
                }

            }
            return FileSys.RmDir(path);
        }

        private bool RestoreFile(string file)
        {
            string ParentContainer = null;
            string Name = null;

            int n = file.LastIndexOf('\\');
            ParentContainer = file.Substring(0, n);
            Name = file.Substring(n + 1);
            Trace.WriteLine(string.Format("[RestoreFile][{0}]{1}", Name, ParentContainer));
            // A single page of up to 5000 entries, filtered by Name, is examined.
            DirResult dr = FileSys.PagedListDir(ParentContainer + "\\__vers__", Name, null, 5000);
            if (dr == null)
            {
                Trace.WriteLine(string.Format("[RestoreFile][{0}]{1}, null dir result", Name, ParentContainer));
            }
            else if (!dr.Success)
            {
                Trace.WriteLine(string.Format("[RestoreFile][{0}]{1}, {2}", Name, ParentContainer, dr.Reason));
                if (dr.Contents == null)
                    Trace.WriteLine(string.Format("[RestoreFile][{0}]{1}, {2}, null content", Name, ParentContainer, dr.Reason));
                else
                    Trace.WriteLine(string.Format("[RestoreFile][{0}]{1}, {2}, {3}", Name, ParentContainer, dr.Reason, dr.Contents.Count));
            }
            // Paths inside the avatars templates folder are not searched further and report
            // success.
            if (dr == null || !dr.Success || dr.Contents == null || dr.Contents.Count == 0)
            {
                if (ParentContainer.Contains(FileSysConstants.AvatarsTemplatesDir))
                    return true;

                ParentContainer = GetDeletedFolderPathRecur(ParentContainer);
                dr = FileSys.PagedListDir(ParentContainer + "\\__vers__", Name, null, 5000);
                if (dr == null || !dr.Success || dr.Contents == null || dr.Contents.Count == 0)
                    return true;
            }

            string ver = null;
            long ltver = 0;
            bool isFolder = false;
            foreach (FileNode fn in dr.Contents)
            {
                try
                {
                    string[] paras = fn.Key.Replace("@@", "||").Split(new char[] { '|' });
                    long tick = long.Parse(paras[2]);
                    if (ver == null || ltver < tick)
                    {
                        ver = fn.Key;
                        ltver = tick;
                        isFolder = fn.IsFolder;
                    }
                }
                catch (Exception)
                { }
            }
            if (ver == null)
                return false;

            // The chosen version, file or folder, is moved over the live name. On success, the
            // memo's first line is reset to the current UTC time in "u" format, and its second
            // line, the updater id, is kept. A memo with no second line throws, and the catch
            // leaves it unchanged.
            bool ret = FileSys.MoveOrReplaceFile(ParentContainer + "\\__vers__\\" + ver, file);
            if (ret)
            {
                try
                {
                    string memo = FileSys.ReadFileMemo(file);
                    if (!string.IsNullOrEmpty(memo))
                    {
                        string[] paras = memo.Split(new char[] { '\n' });
                        FileSys.WriteFileMemo(file, DateTime.Now.ToUniversalTime().ToString("u") + "\n" + paras[1]);
                    }
                }
                catch (Exception)
                { }
            }
            if (!ret || !isFolder)
                return ret;

            return ret;
        }
        /// <summary>
        /// Deletes one file, using InternalMoveFileEx for the trash. The file is moved to
        /// g_trashbin plus the request path unless the store has no trash can or the path lies in
        /// the trash bin, a templates folder or a gsync_ name; "docs/a.txt" and "/docs/a.txt" both
        /// go to "g_trashbin/docs/a.txt". Otherwise the file is deleted under impersonation.
        /// </summary>
        private Result DeleteFileEx(string path)
        {
            Result ret = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo info = GetInfoFromHeader();
            if (info == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", info.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            if (!info.NoTrashCan
                && !path.Contains(FileSysConstants.TrashBin)
                && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                && !path.Contains(FileSysConstants.AvatarsTemplatesDir)
                && !path.Contains("gsync_")
                )
            {
                if (path.StartsWith("/"))
                    return InternalMoveFileEx(path, "g_trashbin" + path, false);
                else
                    return InternalMoveFileEx(path, "g_trashbin" + "/" + path, false);
            }

            path = GetRealPath(path, info);
            try
            {
                using (Impersonation im = new Impersonation(info.storageusername, info.secretkey,
                    path))
                {
                    ret.Success = FileSys.DelFile(im.m_ActualPath);
                    if (!ret.Success)
                    {
                        int err = Marshal.GetLastWin32Error();

                        // Errors 2 (file not found) and 3 (path not found) mean the file is
                        // already gone, so the delete reports success with reason NOT_FOUND. Other
                        // codes keep Success false and carry the system message.
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                            ret.Success = true;
                        }
                        else
                        {
                            ret.Reason = new Win32Exception(err).Message;
                            Trace.WriteLine("[FileSysWorker][DeleteFileEx], File, except:" + im.m_ActualPath + "," + ret.Reason);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }
        /// <summary>
        /// Lists a folder for the request. After resolving the path, it returns either the version
        /// list or a paged listing filtered by x-glad-dirfilter. Then, unless the user agent is
        /// "mui", it annotates NTFS rights and, for in-place versioned stores with no filter,
        /// merges __vers__ entries. Known exceptions become NOT_FOUND, "Path too long" or
        /// ACCESS_VIOLATION reasons.
        /// </summary>
        public DirResult Dir(string path, bool folderonly, string marker, string smaxKeys)
        {
            path = GetRequestObjectPath(path);
            DirResult ret = new DirResult();
            StorageInfo impersinfo = GetInfoFromHeader();
            if (impersinfo == null)
            {
                Trace.WriteLine("[FileSysDir]No Storage Info");
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impersinfo.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }
            path = GetRealPath(path, impersinfo);

            try
            {
                using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                    path))
                {
                    Trace.WriteLine("[FileSysDir]FileSvr Context:" + WindowsIdentity.GetCurrent().Name + "," + im.m_ActualPath + "," + impersinfo.storageusername);
                    string dirfilter = GetHdr("x-glad-dirfilter");
                    // The filter value "$$verlist$$" returns GetVersionList for the path instead
                    // of a listing, with no permission annotation.
                    if (dirfilter == "$$verlist$$")
                    {
                        ret = GetVersionList(im.m_ActualPath);
                    }
                    else
                    {
                        bool bCheckFolderPerms = true;
                        // Page size defaults to 5000; a non-numeric smaxKeys is ignored and the
                        // default is kept.
                        int maxKeys = 5000;
                        if (!string.IsNullOrEmpty(smaxKeys))
                        {
                            try
                            {
                                maxKeys = int.Parse(smaxKeys);
                            }
                            catch (Exception)
                            { }
                        }
                        ret = FileSys.PagedListDir(im.m_ActualPath, dirfilter, marker, maxKeys);
                        try
                        {
                            // For "^^" users on UNC paths, the permission check is skipped at the
                            // server or share level. Substring(3) drops the two leading
                            // backslashes and the server's first character, so \\srv\share gives
                            // ["rv","share"], which has 2 parts and is skipped, while
                            // \\srv\share\sub gives 3 parts and is checked.
                            if (impersinfo.storageusername.StartsWith("^^") && im.m_ActualPath.StartsWith(@"\\"))
                            {
                                Trace.WriteLine("[FileSysDir]FileSvr Context, DFS:" + WindowsIdentity.GetCurrent().Name + "," + im.m_ActualPath);
                                string[] paras = im.m_ActualPath.Substring(3).Split(new char[] { '\\' });
                                if (paras.Length <= 2)
                                {
                                    Trace.WriteLine("[checkperm]FileSvr Context, skip check perm:" + WindowsIdentity.GetCurrent().Name + "," + im.m_ActualPath);
                                    bCheckFolderPerms = false;
                                }
                                else
                                {
                                    Trace.WriteLine("[checkperm]FileSvr Context, continue check:" + WindowsIdentity.GetCurrent().Name + "," + im.m_ActualPath + "," + paras.Length);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("[FileSysDir]FileSvr Context, excep:" + WindowsIdentity.GetCurrent().Name + "," + im.m_ActualPath + "," + e.Message);
                        }

                        string useragent = GetHdr("x-glad-useragent");
                        if (string.IsNullOrEmpty(useragent) || useragent != "mui")
                        {
                            if (bCheckFolderPerms && !path.Contains(FileSysConstants.ContainersTemplatesDir))
                                CheckFolderPerms(ret, im.m_ActualPath, im.m_Authenticated);
                            // Version entries are merged next. If the folder itself came back
                            // NOT_FOUND, AdjustDeleteDirResult can list it from its deleted
                            // location when x-glad-showdeleted is "1".
                            if (impersinfo.GSD.IsInplaceVersioned() && string.IsNullOrEmpty(dirfilter)
                                && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                                )
                            {
                                ret = AdjustDirResult(ret, im.m_ActualPath);
                                if (!ret.Success && string.Compare(ret.Reason, FAILED_REASON.NOT_FOUND.ToString(), true) == 0)
                                {
                                    ret = AdjustDeleteDirResult(ret, im.m_ActualPath);
                                }
                            }
                        }
                    }
                    return ret;
                }
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                Trace.WriteLine("[FileSysDir]Not found");
                ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
            }
            catch (System.IO.PathTooLongException)
            {
                Trace.WriteLine("[FileSysDir]Path too long");
                ret.Reason = "Path too long";
            }
            catch (System.UnauthorizedAccessException)
            {
                Trace.WriteLine("[FileSysDir]Access denied");
                ret.Reason = FAILED_REASON.ACCESS_VIOLATION.ToString();
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSysDir]excep" + e.Message);
                ret.Reason = e.Message;
            }
            return ret;
        }
        /// <summary>
        /// Validates the storage info and delegates to MkdirInternal with the unresolved request
        /// path, which MkdirInternal maps through GetRealPath itself.
        /// </summary>
        public Result MkDir(string path)
        {
            path = GetRequestObjectPath(path);
            StorageInfo impersinfo = GetInfoFromHeader();
            if (impersinfo == null)
            {
                Result rr = new Result();
                rr.Success = false;
                rr.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return rr;
            }
            if (string.Compare("{*}", impersinfo.GSD.UserName) == 0)
            {
                Result rr = new Result();
                rr.Success = false;
                rr.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return rr;
            }
            return MkdirInternal(path, impersinfo);
        }
        /// <summary>
        /// Removes a folder in one of several ways: a move to the trash bin with a tick suffix, a
        /// backup into __vers__ for in-place versioned stores, a purge of deleted entries
        /// (x-glad-purge "1"), a restore (x-glad-showdeleted "1"), or a direct delete. When RmDir
        /// fails because the folder is not empty, it falls back to RecurDeleteFolder.
        /// </summary>
        public Result RmDir(string path)
        {
            path = GetRequestObjectPath(path);
            string purge = GetHdr("x-glad-purge");
            bool bPurge = false;
            Result ret = new Result();
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            if (!string.IsNullOrEmpty(purge) && string.Compare(purge, "1", true) == 0)
                bPurge = true;

            // An empty path is the storage root, which may only be purged, never removed.
            if (string.IsNullOrEmpty(path) && !bPurge)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.ACCESS_VIOLATION.ToString("f");
                return ret;
            }

            // The trash move applies unless raw delete is on, the store is in-place versioned, the
            // user is a "^^" account, or the trash can is off. It is also skipped when the path is
            // already in the trash bin, in a templates folder or has a gsync_ name.
            if (!this.RawDelete
                && !impers.GSD.IsInplaceVersioned()
                && !impers.storageusername.StartsWith("^^")
                && !impers.NoTrashCan
                && !path.Contains(FileSysConstants.TrashBin)
                && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                && !path.Contains(FileSysConstants.AvatarsTemplatesDir)
                && !path.Contains("gsync_")
                )
            {
                // Appending the current tick count gives each deletion of a folder its own trash
                // name: "docs/old" goes to "g_trashbin/docs/old_" followed by the ticks.
                string RndVer = "_" + DateTime.Now.Ticks.ToString();
                if (path.StartsWith("/"))
                    return InternalMoveFile(path, "g_trashbin" + path + RndVer, false);
                else
                    return InternalMoveFile(path, "g_trashbin" + "/" + path + RndVer, false);
            }

            path = GetRealPath(path, impers);

            try
            {
                string showdeleted = GetHdr("x-glad-showdeleted");
                bool bShowDeleted = false;
                if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                    bShowDeleted = true;
                bool bBackFileOk = false;

                // When the session user differs from the saved account, the backup is first tried
                // with the saved credentials. Failures are ignored, and bBackFileOk tells the
                // block below whether to back up again with the session credentials.
                if (!this.RawDelete && impers.GSD.IsInplaceVersioned()
                   && !path.Contains("__vers__") && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                   && !bShowDeleted && !bPurge && string.Compare(impers.SavedUserName, impers.storageusername) != 0 
                   )
                {
                    try
                    {

                        using (Impersonation im = new Impersonation(impers.SavedUserName, impers.SavedSecretKey,
                            path))
                        {
                            bBackFileOk = FileSys.BackupFile(im.m_ActualPath, true);
                        }
                    }
                    catch (Exception)
                    { }
                }

                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                    path))
                {
                    if (!this.RawDelete && impers.GSD.IsInplaceVersioned() //Enable Inplace Versioning, move to __vers__
                        && !im.m_ActualPath.Contains("__vers__") && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                        )
                    {
                        if (bPurge)
                        {
                            ret.Success = PurgeDeletedFiles(im.m_ActualPath);
                        }
                        else
                        {
                            if (!bShowDeleted)
                            {
                                // When this request's BackupFile call with true succeeds, RmDir
                                // then removes what remains at the path. Otherwise BackupFile with
                                // false is tried, and its success ends the request without RmDir.
                                // If that also fails, the last Win32 error becomes the reason.
                                if (!bBackFileOk)
                                    ret.Success = FileSys.BackupFile(im.m_ActualPath, true);
                                if (!ret.Success)
                                {
                                    ret.Success = FileSys.BackupFile(im.m_ActualPath, false);
                                    if (ret.Success)
                                        return ret;
                                }

                                if (!ret.Success)
                                {
                                    int errx = Marshal.GetLastWin32Error();
                                    ret.Reason = new Win32Exception(errx).Message;
                                    return ret;
                                }

                                ret.Success = FileSys.RmDir(im.m_ActualPath);
                            }
                            else
                            {
                                // In the deleted-items view, a folder delete restores the folder's
                                // newest saved version through RestoreFile.
                                ret.Success = RestoreFile(im.m_ActualPath);
                            }
                        }
                    }
                    else
                    {
                        ret.Success = FileSys.RmDir(im.m_ActualPath);
                    }

                    if (!ret.Success)
                    {
                        int err = Marshal.GetLastWin32Error();
                        // A non-empty folder is emptied and removed by RecurDeleteFolder. If that
                        // fails too, its last Win32 error replaces 145 unless that error is 0 or
                        // 18 (no more files).
                        if (err == 145) //ERROR_DIR_NOT_EMPTY 
                        {
                            ret.Success = RecurDeleteFolder(im.m_ActualPath);
                            if (!ret.Success)
                            {
                                int err1 = Marshal.GetLastWin32Error();
                                if (err1 != 0 && err1 != 18)
                                    err = err1;
                            }
                        }

                        // Here a missing folder (errors 2 or 3) keeps Success false and only sets
                        // the NOT_FOUND reason.
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                        }
                        else
                        {
                            ret.Reason = new Win32Exception(err).Message;
                            Trace.WriteLine("[FileSysWorker][DeleteFileEx], Rmdir, except:" + im.m_ActualPath + "," + ret.Reason);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Deletes a file. Without raw delete or versioning, the file is copied into the trash bin
        /// and then deleted. For in-place versioned stores it is backed up into __vers__ with
        /// delete tag "d". With x-glad-showdeleted "1", the call instead restores the newest
        /// version or promotes a chosen __vers__ entry back to the live name. A missing file
        /// (errors 2 or 3) counts as success with reason NOT_FOUND.
        /// </summary>
        public Result DeleteFile(string path)
        {
            Result ret = new Result();
            string useid = GetHdr("x-glad-userid");
            path = GetRequestObjectPath(path);
            System.Diagnostics.Trace.WriteLine("[FileSysWorker][DeleteFile]" + path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                System.Diagnostics.Trace.WriteLine("[FileSysWorker][DeleteFile], null info:" + path);
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            if (!this.RawDelete && !impers.GSD.IsInplaceVersioned()
                && !impers.storageusername.StartsWith("^^")
                && !impers.NoTrashCan
                && !path.Contains(FileSysConstants.TrashBin)
                && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                && !path.Contains(FileSysConstants.AvatarsTemplatesDir)
                && !path.Contains("gsync_")
                )
            {
                Result ret1 = null;
                if (path.StartsWith("/"))
                    ret1 = InternalMoveFile(path, "g_trashbin" + path, true);
                else
                    ret1 = InternalMoveFile(path, "g_trashbin" + "/" + path, true);
                // Only a successful copy into the trash leads to deleting the original, and the
                // DelFile result becomes the returned Success; a failed delete is only traced. If
                // the copy failed, the method falls through to the non-trash path below.
                if (ret1 != null && ret1.Success)
                {
                    path = GetRealPath(path, impers);

                    using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                        path))
                    {
                        ret1.Success = FileSys.DelFile(im.m_ActualPath);
                        if (!ret1.Success)
                        {
                            int err = Marshal.GetLastWin32Error();
                            Trace.WriteLine("[FileSysWorker][DeleteFile][trahs]failed:" + path + "," + err);
                        }
                    }
                    return ret1;
                }
            }

            string showdeleted = GetHdr("x-glad-showdeleted");
            bool bShowDeleted = false;
            if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                bShowDeleted = true;

            path = GetRealPath(path, impers);

            // A folder marker file ending in "_$$folder$$" inside the templates folder is deleted
            // first with the saved account when the session user differs. Success ends the
            // request; failure continues with the session credentials.
            if (path.Contains(FileSysConstants.ContainersTemplatesDir) && path.EndsWith("_$$folder$$")) //hack the delete folder marker
            {
                if (string.Compare(impers.SavedUserName, impers.storageusername) != 0)
                {
                    try
                    {

                        using (Impersonation im = new Impersonation(impers.SavedUserName, impers.SavedSecretKey,
                            path))
                        {
                            ret.Success = FileSys.DelFile(im.m_ActualPath);
                            if (ret.Success)
                                return ret;
                        }
                    }
                    catch (Exception)
                    { }
                }
            }

            bool bBackFileOk = false;

            if (!this.RawDelete)
            {
                // For versioned stores, the saved account makes a backup before the session
                // account acts. For a live file it backs up that file; for a __vers__ entry being
                // promoted in the deleted view, it backs up the live file the entry will replace.
                // Failures are ignored, and bBackFileOk only tells the main block whether this
                // step is done.
                if (impers.GSD.IsInplaceVersioned() //Enable Inplace Versioning, move to __vers__
                   && !path.Contains("__vers__") && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                   && (string.Compare(impers.SavedUserName, impers.storageusername) != 0))
                {
                    try
                    {

                        using (Impersonation im = new Impersonation(impers.SavedUserName, impers.SavedSecretKey,
                            path))
                        {
                            if (!bShowDeleted)
                            {
                                bBackFileOk = FileSys.BackupFile(im.m_ActualPath, true);
                                Trace.WriteLine("[FileSysWorker][DeleteFile]backup using admin:" + path + "," + bBackFileOk);
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
                else if ((impers.GSD.IsInplaceVersioned() && path.Contains("__vers__") && !path.Contains(FileSysConstants.ContainersTemplatesDir))
                   && bShowDeleted
                   && (string.Compare(impers.SavedUserName, impers.storageusername) != 0))
                {
                    try
                    {

                        using (Impersonation im = new Impersonation(impers.SavedUserName, impers.SavedSecretKey,
                            path))
                        {
                            // For a promoted version, "...\docs\__vers__\a.txt@@123" gives par
                            // "...\docs\__vers__", file "a.txt@@123" and name "a.txt". par then
                            // becomes "...\docs", so the target is "...\docs\a.txt".
                            string par = GetDirectoryName(im.m_ActualPath);
                            string file = GetFileName(im.m_ActualPath);
                            string[] paras = file.Replace("@@", "||").Split(new char[] { '|' });
                            par = GetDirectoryName(par);
                            bBackFileOk = FileSys.BackupFile(par + "\\" + paras[0], false);
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            try
            {
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                    path))
                {
                    if (!this.RawDelete && impers.GSD.IsInplaceVersioned() //Enable Inplace Versioning, move to __vers__
                        && !im.m_ActualPath.Contains("__vers__") && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                        )
                    {
                        if (!bShowDeleted)
                        {
                            // When the saved account already made the backup, the session account
                            // only deletes the live file with RawDelFile. Otherwise
                            // BackupFileForDeleteWithTag is given the x-glad-userid value and tag
                            // "d", and its result stands as the delete result.
                            if (bBackFileOk)
                            {
                                ret.Success = FileSys.RawDelFile(im.m_ActualPath);
                                Trace.WriteLine("[FileSysWorker][DeleteFile]delete without backup:" + path + "," + ret.Success);
                            }
                            else
                            {
                                ret.Success = FileSys.BackupFileForDeleteWithTag(im.m_ActualPath, useid, "d");
                                Trace.WriteLine("[FileSysWorker][DeleteFile]delete with backup:" + path + "," + ret.Success);
                            }
                        }
                        else
                        {
                            ret.Success = RestoreFile(im.m_ActualPath);
                        }
                    }
                    else if ((!this.RawDelete && impers.GSD.IsInplaceVersioned() && im.m_ActualPath.Contains("__vers__"))
                        && bShowDeleted
                        && !path.Contains(FileSysConstants.ContainersTemplatesDir)
                        )
                    {
                        string par = GetDirectoryName(im.m_ActualPath);
                        string file = GetFileName(im.m_ActualPath);
                        string[] paras = file.Replace("@@", "||").Split(new char[] { '|' });
                        par = GetDirectoryName(par);
                        if (!bBackFileOk)
                            ret.Success = FileSys.BackupFile(par + "\\" + paras[0], false);
                        else
                            ret.Success = true;
                        if (ret.Success)
                        {
                            // The version replaces the live file and its creation time is reset.
                            // The memo's first line is renewed with the current UTC time, and its
                            // updater line is kept.
                            ret.Success = FileSys.MoveOrReplaceFile(im.m_ActualPath, par + "\\" + paras[0]);
                            FileSys.ResetCreateTime(par + "\\" + paras[0]);
                            if (ret.Success)
                            {
                                try
                                {
                                    string memo = FileSys.ReadFileMemo(par + "\\" + paras[0]);
                                    if (!string.IsNullOrEmpty(memo))
                                    {
                                        string[] pp = memo.Split(new char[] { '\n' });
                                        FileSys.WriteFileMemo(par + "\\" + paras[0], DateTime.Now.ToUniversalTime().ToString("u") + "\n" + pp[1]);
                                    }
                                }
                                catch (Exception)
                                { }
                            }
                        }
                    }
                    else
                    {
                        // Outside versioning the file is deleted directly. A show-deleted request
                        // on such a path changes nothing and reports success.
                        if (!bShowDeleted)
                            ret.Success = FileSys.DelFile(im.m_ActualPath);
                        else
                        {
                            ret.Success = true;
                        }
                    }


                    if (!ret.Success)
                    {
                        int err = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[FileSysWorker][DeleteFile]failed:" + path + "," + err);
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                            ret.Success = true;
                        }
                        else
                        {
                            ret.Reason = new Win32Exception(err).Message;
                            Trace.WriteLine("[FileSysWorker][DeleteFile], File, except:" + im.m_ActualPath + "," + ret.Reason);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
                Trace.WriteLine("[FileSysWorker][DeleteFile], except:" + path + "," + e.Message);
            }
            return ret;
        }
        /// <summary>
        /// Moves or copies one file to newname within the same store. newname does not pass through
        /// GetRequestObjectPath, so its leading '/' is stripped here before GetRealPath. For
        /// in-place versioned stores, the source (for a move) and any existing destination are
        /// backed up first, so an overwritten file leaves a version. A successful result writes a
        /// memo with the current UTC time and x-glad-userid unless the target is in the templates
        /// folder.
        /// </summary>
        public Result MoveFile(string File, string newname, bool copyonly)
        {
            Result ret = new Result();
            Trace.WriteLine("[FileSysWorker]MoveFile:" + File + "," + newname);
            if (string.IsNullOrEmpty(newname))
            {
                Trace.WriteLine("[FileSysWorker]MoveFile, parameter missing:" + File +"," + newname);
                ret.Reason = "Parameter missing";
                return ret;
            }
            File = GetRequestObjectPath(File);
            StorageInfo impersinfo = GetInfoFromHeader();
            if (impersinfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impersinfo.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            if (newname.StartsWith("/")) newname = newname.Substring(1);
            File = GetRealPath(File, impersinfo);
            newname = GetRealPath(newname, impersinfo);
            bool bBackFileOk = false;
            try
            {
                if (impersinfo.GSD.IsInplaceVersioned()
                    && !File.Contains("__vers__") && !File.Contains(FileSysConstants.ContainersTemplatesDir)
                && !copyonly)
                {
                    using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                            File))
                    {
                         bBackFileOk = FileSys.BackupFile(im.m_ActualPath, true);
                    }
                }

                using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                    newname))
                {
                    // From here on, newname is the resolved destination that the move, the time
                    // reset and the memo write use.
                    newname = im.m_ActualPath;
                    if (impersinfo.GSD.IsInplaceVersioned()
                        && !newname.Contains("__vers__") && !newname.Contains(FileSysConstants.ContainersTemplatesDir)
                    )
                    {
                        FileSys.BackupFile(im.m_ActualPath, true);
                    }
                }

                using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                    File))
                {
                    File = im.m_ActualPath;
                    Trace.WriteLine("[FileSysWorker]MoveFile, resolved new name:" + File + "," + newname);
                    // The destination's parent folder is created if missing; a destination without
                    // a backslash skips this step.
                    int n = newname.LastIndexOf('\\');
                    if (n != -1)
                    {
                        Trace.WriteLine("[FileSysWorker]MoveFile, ensure dir:" + newname.Substring(0, n));
                        FileSys.EnsureDirExist(newname.Substring(0, n));
                    }
                    // A backed-up source is moved with MoveOrReplaceFile and then given back the
                    // last-modified time read before the move. A source that was not backed up
                    // goes through FileSys.MoveFile instead.
                    if (!copyonly)
                    {
                        if (!bBackFileOk && impersinfo.GSD.IsInplaceVersioned())
                            bBackFileOk = FileSys.BackupFile(im.m_ActualPath, true);
                        if (!bBackFileOk)
                        {
                            Trace.WriteLine("[FileSysWorker]MoveFile:" + File + "," + newname + ", actually move");
                            ret.Success = FileSys.MoveFile(File, newname);
                        }
                        else
                        {
                            BasicFileInfo bfi = FileSys.GetFileInfo(File);
                            Trace.WriteLine("[FileSysWorker]MoveFile:" + File + "," + newname + ", move or replace");
                            ret.Success = FileSys.MoveOrReplaceFile(File, newname);
                            if (ret.Success && bfi != null && bfi.FileExist)
                            {
                                Trace.WriteLine("[FileSysWorker]MoveFile:" + File + "," + newname + ", move or replace, set time:" + bfi.LastModified);
                                try
                                {
                                    FileSys.SetLastMpdified(newname, DateTime.Parse(bfi.LastModified));
                                }
                                catch (Exception e)
                                {
                                    Trace.WriteLine("[FileSysWorker]MoveFile:" + File + "," + newname + ", move or replace, set time:" + bfi.LastModified
                                        + "," + e.ToString());
                                }
                            }
                        }
                    }
                    else //Copy only
                        ret.Success = FileSys.CopyFile(File, newname);
                    if (!ret.Success)
                    {
                        int err = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[FileSysWorker]MoveFile, failed:" + err);
                        ret.Reason = new Win32Exception(err).Message;
                        Trace.WriteLine("[FileSysWorker][MoveFile], File, except:" + im.m_ActualPath + "," + ret.Reason);
                    }
                    else
                    {
                        // The memo records the current UTC time and x-glad-userid for the new
                        // copy. Templates-folder targets get no memo, and memo errors do not
                        // change the result.
                        try
                        {
                            if (!newname.Contains(FileSysConstants.ContainersTemplatesDir))
                            {
                                string userid = GetHdr("x-glad-userid");
                                FileSys.WriteFileMemo(newname, DateTime.Now.ToUniversalTime().ToString("u") + "\n" + userid);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Passes each queued source file to FileSys.BackupFile under the saved account after
        /// MoveFolderFiles has copied it. Because copyonly returns early, the flag reaching
        /// BackupFile is always false. Exceptions, including a failed impersonation, are swallowed.
        /// </summary>
        private void BackupFiles(string Folder, StorageInfo StorageInfo, 
            List<string> FilesToBeBackedUP, bool copyonly)
        {
            if ((FilesToBeBackedUP == null || FilesToBeBackedUP.Count == 0) | copyonly)
                return;


            try
            {
                using (Impersonation im = new Impersonation(StorageInfo.SavedUserName, StorageInfo.SavedSecretKey,
                  Folder))
                {
                    foreach (string str in FilesToBeBackedUP)
                    {
                        FileSys.BackupFile(str, copyonly);
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Moves or copies the files directly inside Folder into newname, skipping subfolders. Each
        /// file is copied and its last-modified time is set from the listing. For a move, the
        /// copied sources are then handed to BackupFiles, both after the loop and when a later copy
        /// fails. A source folder that is NOT_FOUND counts as success.
        /// </summary>
        public Result MoveFolderFiles(string Folder, string newname, bool copyonly)
        {
            Result ret = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                ret.Reason = "Parameter missing";
                return ret;
            }
            Folder = GetRequestObjectPath(Folder);
            StorageInfo impersinfo = GetInfoFromHeader();
            if (impersinfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impersinfo.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            Folder = GetRealPath(Folder, impersinfo);
            newname = GetRealPath(newname, impersinfo);

            List<string> filestoback = new List<string>();
            try
            {
                // The first Impersonation only resolves the destination into its actual path. The
                // copies run under a second one opened on the source folder.
                using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                   newname))
                {
                    newname = im.m_ActualPath;
                }

                using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                    Folder))
                {
                    // Creates the parent of newname and any missing ancestors above it.
                    EnsureFolderExist(newname, true);
                    DirResult dr = FileSys.ListDir(im.m_ActualPath, null);
                    if (dr == null)
                    {
                        ret.Reason = "Failed to enumerate files";
                        return ret;
                    }
                    if (!dr.Success)
                    {
                        if (!string.IsNullOrEmpty(dr.Reason) && string.Compare(dr.Reason, FAILED_REASON.NOT_FOUND.ToString(), true) == 0)
                        {
                            ret.Success = true;
                            return ret;
                        }
                        ret.Reason = dr.Reason;
                        return ret;
                    }

                    foreach (FileNode fn in dr.Contents)
                    {
                        string FileName = im.m_ActualPath + "\\" + fn.Key;
                        string newFileName = newname + "\\" + fn.Key;

                        if (fn.IsFolder)
                        {
                            continue;
                        }

                        if (copyonly)
                        {
                            Trace.WriteLine("[FileSysWorker][MoveFolderFiles]:" + FileName + "," + newFileName + "," + WindowsIdentity.GetCurrent().Name);
                            if (!FileSys.CopyFile(FileName, newFileName))
                            {
                                int err = Marshal.GetLastWin32Error();
                                Trace.WriteLine("[FileSysWorker][MoveFolderFiles]failed:" + err + "," + WindowsIdentity.GetCurrent().Name);
                                BackupFiles(Folder, impersinfo, filestoback, copyonly);
                                ret.Reason = "failed to move file:" + FileName + "," + newFileName;
                                return ret;
                            }
                        }
                        else //Move Operation
                        {
                            if (!FileSys.CopyFile(FileName, newFileName))
                            {
                                BackupFiles(Folder, impersinfo, filestoback, copyonly);
                                ret.Reason = "failed to move file:" + FileName + "," + newFileName;
                                return ret;
                            }
                        }

                        try
                        {
                            FileSys.SetLastMpdified(newFileName, DateTime.Parse(fn.LastModified));
                        }
                        catch (Exception)
                        { }
                        // Only copied files are queued, so after a later failure BackupFiles
                        // touches only the sources that already reached the destination.
                        filestoback.Add(FileName);
                    }
                    BackupFiles(Folder, impersinfo, filestoback, copyonly);
                    ret.Success = true;
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }
        /// <summary>
        /// Renames the object at path to name inside the same folder, and name is rejected if any
        /// of its segments is made only of dots. When the target already exists (error 183) and has
        /// a "_$$folder$$" marker, the target is moved aside and the rename retried. Other existing
        /// targets give ALREADY_EXISTS, and errors 2 or 3 give NOT_FOUND.
        /// </summary>
        public Result Rename(string path, string name)
        {
            Result ret = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }
      

            path = GetRealPath(path, impers);

            try
            {
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                    path))
                {
                    path = im.m_ActualPath;
                    CheckRelativePath(name);
                    int n = path.LastIndexOf('\\');
                    if (n != -1)
                    {
                        // name becomes a sibling path: \\srv\share\docs\old with name "new" yields
                        // \\srv\share\docs\new. A path without a backslash leaves name as given.
                        name = path.Substring(0, n) + "\\" + name;
                    }
                    int err = 0;
                    ret.Success = FileSys.MoveFileWithMiddleFile(path, name, ref err);
                    if (!ret.Success)
                    {
                        Trace.WriteLine(string.Format("[FileSysWorker][rename][error:{0}]:{1}==>{2}", err, path, name));
                        if (err == 183)
                        {
                            string folderfile = name + "_$$folder$$";
                            if (FileSys.FileExists(folderfile))
                            {
                                // The existing target and its marker are renamed to name plus "_"
                                // plus the UTC time in "u" format, with ':' replaced by '_', which
                                // keeps the pair together. The call returns success only if both
                                // moves and the retry succeed.
                                string newname = name + "_" + DateTime.Now.ToUniversalTime().ToString("u").Replace(":", "_");
                                if (FileSys.MoveFile(name, newname))
                                {
                                    if (FileSys.MoveFile(folderfile, newname + "_$$folder$$"))
                                    {
                                        ret.Success = FileSys.MoveFile(path, name);
                                        if (ret.Success)
                                            return ret;
                                    }
                                }
                            }
                            ret.Reason = FAILED_REASON.ALREADY_EXISTS.ToString();
                        }
                        else if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                        }
                        else
                        {
                            ret.Reason = new Win32Exception(err).Message;
                            Trace.WriteLine("[FileSysWorker][rename], File, except:" + path + "," + name + "," + ret.Reason);
                        }
                    }
                    else
                    {
                        //delete the hidden folder marker
                        try
                        {
                            // After a successful rename, any marker still at the new name is
                            // removed, and errors are ignored.
                            string folderfile = name + "_$$folder$$";
                            FileSys.DelFile(folderfile);
                        }
                        catch (Exception)
                        { }
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }
        /// <summary>
        /// Returns a download URL; no file data passes through here. After checking that the file
        /// exists and passes FileSys.CanDownload, it builds a newline-separated ticket: path, user
        /// name without "^^", secret, local time in "s" format, domain id or Guid.Empty, user id or
        /// a new random GUID, and an identity ticket for that id. The ticket is encrypted, its '+'
        /// and '/' become ':' and '|', and it is stored through GetOneTimeTicket.
        /// </summary>
        public DownloadResult CreateDownloadSession(string path)
        {
            string useragent = GetHdr("x-glad-useragent");
            string domainid = GetHdr("x-glad-domainid");
            string userid = GetHdr("x-glad-userid");
            DownloadResult ret = new DownloadResult();
            // Requests from the "html4browser" user agent are refused with NO_PERMISSION before
            // any storage lookup.
            if (useragent != null && useragent == "html4browser")
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.NO_PERMISSION.ToString("f");
                return ret;
            }

            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            // Here missing storage info sets only the Forbidden status code, with no Reason.
            if (impers == null)
            {
                ret.Success = false;
                ret.StatusCode = System.Net.HttpStatusCode.Forbidden;
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            path = GetRealPath(path, impers);

            try
            {
                string name;
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                    path))
                {
                    path = im.m_ActualPath;
                    // Existence is checked under impersonation before any ticket is issued, so a
                    // missing file gives NOT_FOUND rather than a URL.
                    if (!FileSys.FileExists(path))
                    {
                        Trace.WriteLine("[FileSys]CreateDownloadSession, not found:" + path);
                        ret.Success = false;
                        ret.Reason = FAILED_REASON.NOT_FOUND.ToString("f");
                        return ret;
                    }
                    // When CanDownload fails, the last Win32 error picks the reason: 2 or 3 give
                    // NOT_FOUND, 5 (access denied) gives ACCESS_VIOLATION, and any other code is
                    // reported as a number.
                    if (!FileSys.CanDownload(path))
                    {

                        ret.Success = false;
                        int err = Marshal.GetLastWin32Error();
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString("f");
                        }
                        else if (err == 5)
                        {
                            ret.Reason = FAILED_REASON.ACCESS_VIOLATION.ToString("f");
                        }
                        else
                        {
                            ret.Reason = "Unknown Reason:" + err;
                        }

                        return ret;
                    }
                }

                // The field order matters. VerifyDownloadTicket reads index 1 as the user, index 5
                // as the user GUID and index 6 as its identity ticket, and it rejects tickets with
                // fewer than seven fields.
                name = path;
                name += "\n";
                name += impers.storageusername.Replace("^^", "");
                name += "\n";
                name += impers.secretkey;
                name += "\n";
                name += DateTime.Now.ToString("s");
                if (!string.IsNullOrEmpty(domainid))
                {
                    name += "\n";
                    name += domainid;
                }
                else
                {
                    name += "\n";
                    name += Guid.Empty.ToString();
                }
                string sessionid = "";
                if (!string.IsNullOrEmpty(userid))
                {
                    name += "\n";
                    name += userid;
                    sessionid = AccessTicket.GetIdentityTicket(0, new Guid(userid));
                }
                else
                {
                    Guid id = Guid.NewGuid();
                    name += "\n";
                    name += id.ToString();
                    sessionid = AccessTicket.GetIdentityTicket(0, id);
                }
                name += "\n";
                name += sessionid;


                // The ':' and '|' substitutions keep Base64 '+' and '/' out of the query string,
                // and GetFileDownloadUploadTicketInfo reverses them.
                name = AccessTicket.Encrypt(name, 1);
                name = name.Replace('+', ':');
                name = name.Replace('/', '|');

                ret.Url = GetExternalDNS() + "/storage/filesvr.dn?t=" + GetOneTimeTicket(name);
                ret.Success = true;
            }
            catch (Exception e)
            {
                ret.StatusCode = System.Net.HttpStatusCode.BadRequest;
                ret.StatusDescription = e.Message;
                ret.Success = false;
                ret.Reason = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Turns a URL ticket id back into ticket fields. The id is decrypted with GladEncryptor,
        /// and the stored ticket is fetched from the one_time_ticket settings. The ':' and '|'
        /// substitutions, and a URL-encoded "%7C" or "%7c", are turned back into '+' and '/'. The
        /// decrypted text is then split on newlines. An id with no stored ticket throws.
        /// </summary>
        public static string[] GetFileDownloadUploadTicketInfo(string tid)
        {
            string dd = userlib.Authentication.GladEncryptor.AdvancedDecrypt(tid);
            string ticket = ClusterSettings.GetSingleSetting(dd, "one_time_ticket");
            if (ticket == null)
            {
                Trace.WriteLine(string.Format("[FileSysWorker][GetFileDownloadTicketInfo]bad ticket id:{0}==>{1}", tid, dd));
                throw new Exception("bad ticket: old version");
            }
            ticket = ticket.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/");
            return AccessTicket.Decrypt(ticket, 1).Split(new char[] { '\n' });
        }
        /// <summary>
        /// Stores the ticket under a fresh GUID in the one_time_ticket cluster settings and returns
        /// that GUID encrypted, with '+' and '/' swapped for ':' and '|'. URLs therefore carry only
        /// the encrypted id, while the ticket itself stays in the settings.
        /// </summary>
        public static string GetOneTimeTicket(string Ticket)
        {
            string id = Guid.NewGuid().ToString();
            ClusterSettings.AddOrUpdateSetting(id, Ticket, "one_time_ticket");

            string t = userlib.Authentication.GladEncryptor.AdvacnedEncrypt(id);
            t = t.Replace('+', ':');
            t = t.Replace('/', '|');
            return t;
        }
        /// <summary>
        /// Checks ticket fields before a download. The call throws when there are fewer than seven
        /// fields, when the lower-cased path contains "..\", ":\program files" or "web.config", or
        /// when the user name is empty. The identity ticket in field 6 must also decode
        /// successfully to the same GUID as field 5, compared without case.
        /// </summary>
        public static void VerifyDownloadTicket(string[] Paras)
        {
            if (Paras.Length < 7)
            {
                Trace.WriteLine(string.Format("[FileSysWorker][verify]old version:{0}", Paras.Length));
                throw new Exception("bad ticket: old version");
            }
            string fp = Paras[0].ToLower();
            if (fp.Contains(@"..\"))
            {
                Trace.WriteLine(string.Format("[FileSysWorker][verify][malicious]{0}", fp));
                throw new Exception("bad ticket: invalid");
            }
            if (fp.Contains(@":\program files"))
            {
                Trace.WriteLine(string.Format("[FileSysWorker][verify][malicious][1]{0}", fp));
                throw new Exception("bad ticket: invalid storage");
            }
            if (fp.Contains("web.config"))
            {
                Trace.WriteLine(string.Format("[FileSysWorker][verify][malicious][2]{0}", fp));
                throw new Exception("bad ticket: bad storage");
            }


            if (string.IsNullOrEmpty(Paras[1]))
            {
                Trace.WriteLine("[FileSysWorker][verify][malicious][1]bad user id");
                throw new Exception("bad ticket: bad user");
            }
            GuidResult dd = AccessTicket.GetUserGuidByIdentityTicket(Paras[6]);
            if (dd == null || !dd.Success)
            {
                Trace.WriteLine("[FileSysWorker][verify][malicious][1]bad checksum");
                throw new Exception("bad ticket: failed to parse");
            }
            if (string.Compare(dd.Guid.ToString(), Paras[5], true) != 0)
            {
                Trace.WriteLine(string.Format("[FileSysWorker][verify][malicious][1]bad checksum:{0}==>{1}", dd.Guid, Paras[5]));
                throw new Exception("bad ticket: invalid ticket");
            }
        }
        /// <summary>
        /// Prepares an upload rather than receiving data. It may reject the upload when the stored
        /// file is newer than the client's copy, backs up the current file for in-place versioned
        /// stores (optionally with RSync checksums), and returns a filesvr.up URL carrying a
        /// one-time ticket id. The ticket holds path, storage user, secret, UTC time, domain id,
        /// user id prefixed with "^" for versioned stores, and the id of any lock held on the same
        /// path.
        /// </summary>
        public UploadResult UploadFile(string path, string useragent)
        {
            UploadResult ret = new UploadResult();
            ret.IsHomeDirectory = true;
            string domainid = GetHdr("x-glad-domainid");
            string userid = GetHdr("x-glad-userid");
            string srctime = GetHdr("x-glad-srctime");
            string uploadcap = GetHdr("x-glad-uploadcap");
            string rootpath = null;
            byte[] BlockSig = null;
            long blocksize = 4096;
            Trace.WriteLine("[FileSysWorker][upload]:" + path);
            // x-glad-srctime is a Windows FILETIME value. The server time is the later of
            // LastUpload and LastModified; if it is more than five minutes after the client time,
            // the upload fails with FILE_DUPLICATED. For example, server 10:20 against client
            // 10:10 is 10 minutes and fails, while client 10:17 (3 minutes) passes. Parse errors
            // or a missing file skip the check.
            if (!string.IsNullOrEmpty(srctime))
            {
                try
                {
                    BasicFileInfo bfi1 = GetBasicFileInfo(path);
                    if (bfi1 != null && bfi1.FileExist)
                    {
                        DateTime lastwritetime = DateTime.Parse(bfi1.LastUpload);
                        DateTime lastmodified = DateTime.Parse(bfi1.LastModified);
                        if (lastmodified > lastwritetime)
                            lastwritetime = lastmodified;
                        DateTime clientmodifytime = DateTime.FromFileTime(long.Parse(srctime));
                        if ((lastwritetime - clientmodifytime).TotalMinutes > 5.0)
                        {
                            ret.Reason = FAILED_REASON.FILE_DUPLICATED.ToString();
                            return ret;
                        }
                    }
                }
                catch (Exception)
                { }
            }
            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Status = HttpStatusCode.Forbidden.ToString();
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }


            Trace.WriteLine(string.Format("[FileSysWorker][upload1]{0},{1},{2},{3}", path, impers.SavedUserName, impers.storageusername
                , impers.GSD.IsInplaceVersioned()));
            path = GetRealPath(path, impers);

            string Root = FileSysConstants.ContainersTemplatesDir;
            // The backup uses the saved account and skips __vers__, the templates folder (matched
            // without case here) and gsync_ paths, and BackupFileAndGetFileName fills rootpath.
            // Any failure is ignored, so the upload proceeds without a backup or checksums.
            if (impers.GSD.IsInplaceVersioned() && !path.Contains("__vers__")
                && !path.ToLower().Contains(Root.ToLower()) && !path.Contains("gsync_"))
            {
                try
                {
                    using (Impersonation im = new Impersonation(impers.SavedUserName, impers.SavedSecretKey,
                      path))
                    {
                        FileSys.BackupFileAndGetFileName(im.m_ActualPath, true, ref rootpath);
                        // Checksums are computed only when RSync is enabled, the client lists
                        // "filesvrrsync" in x-glad-uploadcap, and rootpath was filled. The
                        // domain's DAREPwd setting is passed along, and the call may change
                        // blocksize from its default of 4096.
                        if (m_SupportRSync && !string.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("filesvrrsync") != -1
                            && !string.IsNullOrEmpty(rootpath))
                        {
                            string daerpwd = null;

                            if (!string.IsNullOrEmpty(domainid))
                            {
                                daerpwd = ClusterSettings.GetSingleUserSetting(new Guid(domainid), "DAREPwd", "acct_info");
                            }

                            BlockSig = FileSys.GetFileRSyncCheckSum(path, daerpwd, ref blocksize);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            try
            {
                Trace.WriteLine("[FileSysWorker][upload][ticket]:" + path + "," + impers.storageusername);
                string name = path;
                name += "\n";
                name += impers.storageusername;
                name += "\n";
                name += impers.secretkey;
                name += "\n";
                name += DateTime.Now.ToUniversalTime().ToString("u");
                name += "\n";
                if (!string.IsNullOrEmpty(domainid))
                {
                    name += domainid;
                }
                else
                {
                    name += Guid.Empty.ToString();
                }

                name += "\n";
                // The "^" prefix on the user id field is added only for in-place versioned stores.
                if (impers.GSD.IsInplaceVersioned())
                    name += "^";

                if (!string.IsNullOrEmpty(userid))
                {
                    name += userid;
                }
                else
                {
                    name += Guid.Empty.ToString();
                }

                // A lock taken by LockFile on the same path adds its lock id as a seventh field.
                // The match is case-insensitive against FileSysLock.FilePath, which LockFile
                // records as the GetRealPath result, the same form path has here.
                lock (mLocks)
                {
                    foreach (FileSysLock lk in mLocks.Values)
                    {
                        Trace.WriteLine("[FileSysWorker][upload]Lock:" + lk.FilePath + "," + path);
                        if (string.Compare(lk.FilePath, path, true) == 0)
                        {
                            name += "\n";
                            name += lk.LockId;
                            break;
                        }
                    }
                }

                // The one-time id goes into the URL and, for multipart clients, is also returned
                // as ret.Ticket.
                name = AccessTicket.Encrypt(name, 1);
                name = name.Replace('+', ':');
                name = name.Replace('/', '|');
                name = GetOneTimeTicket(name);
                ret.Url = GetExternalDNS() + "/storage/filesvr.up?t=" + name;

                // Clients that list "filesvrmultipart" or "filesvrrsync" are told to continue with
                // the multipart step.
                if (!string.IsNullOrEmpty(uploadcap) && (uploadcap.IndexOf("filesvrmultipart") != -1
                    || uploadcap.IndexOf("filesvrrsync") != -1))
                {
                    ret.NextStep = "filesvrmultipart";
                    ret.Ticket = name;
                }

                if (!string.IsNullOrEmpty(uploadcap) && uploadcap.IndexOf("filesvrrsync") != -1
                    && !string.IsNullOrEmpty(rootpath) && BlockSig != null)
                {
                    ret.Para = new List<NamedValue>();
                    NamedValue sn = new NamedValue();
                    sn.Name = "BlockSize";
                    sn.Value = "" + blocksize;
                    ret.Para.Add(sn);

                    sn = new NamedValue();
                    sn.Name = "RSyncCheckSum";
                    sn.Value = Convert.ToBase64String(BlockSig);
                    ret.Para.Add(sn);

                    // RSyncTarget is "@@" plus the Base64 of the UTF-8 last segment of rootpath.
                    // For a rootpath ending in "\x.bin", that is "@@eC5iaW4=". BlockSize and the
                    // Base64 checksum bytes are sent alongside it.
                    string[] paras = rootpath.Split(new char[] { '\\' });

                    sn = new NamedValue();
                    byte[] rawdata = Encoding.UTF8.GetBytes(paras[paras.Length - 1]);
                    string base64EncodedString = Convert.ToBase64String(rawdata, Base64FormattingOptions.None);
                    sn.Name = "RSyncTarget";
                    sn.Value = "@@" + base64EncodedString;
                    ret.Para.Add(sn);

                }

                ret.Success = true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[FileSysWorker][upload]excep:" + path + "," + e.Message);
                ret.Success = false;
                ret.Reason = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Returns FileSys.GetFileInfo for the resolved path, and the object FileSys returns
        /// replaces the local one. Exceptions become a failed result carrying the message.
        /// </summary>
        public BasicFileInfo GetBasicFileInfo(string path)
        {
            BasicFileInfo ret = new BasicFileInfo();
            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            try
            {
                path = GetRealPath(path, impers);
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                   path))
                {
                    path = im.m_ActualPath;
                    ret = FileSys.GetFileInfo(path);
                }
            }
            catch (Exception e)
            {
                ret.Success = false;
                ret.Reason = e.Message;
                return ret;
            }
            return ret;
        }
        public Result SetFolderLastModified(string path, DateTime d)
        {
            Result ret = new Result();
            // With time setting disabled, this reports success without touching the folder.
            if (!m_AllowSetTime)
            {
                ret.Success = true;
                return ret;
            }

            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            try
            {
                path = GetRealPath(path, impers);
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                   path))
                {
                    path = im.m_ActualPath;
                    Trace.WriteLine("[filesvr]SetLastModified:" + path + "," + d.ToLocalTime().ToString());
                    ret = FileSys.SetFolderLastMpdified(path, d);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[filesvr]SetLastModified:" + path + "," + d.ToLocalTime().ToString() + "," + e.ToString());
                ret.Success = false;
                ret.Reason = e.Message;
                return ret;
            }
            return ret;
        }
        /// <summary>
        /// Sets a file's last-modified time through FileSys.SetLastMpdified under the session
        /// account. Like SetFolderLastModified, it reports success without doing anything when time
        /// setting is disabled, and a failure result is traced after the impersonation ends.
        /// </summary>
        public Result SetLastModified(string path, DateTime d)
        {
            Result ret = new Result();
            Trace.WriteLine("[filesvr]SetLastModified:" + path + "," + d.ToString("u"));
            if (!m_AllowSetTime)
            {
                ret.Success = true;
                return ret;
            }

            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            try
            {
                path = GetRealPath(path, impers);
                Trace.WriteLine("[filesvr]SetLastModifiedreal:" + path + "," + d.ToString("u"));
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                   path))
                {
                    path = im.m_ActualPath;
                    ret = FileSys.SetLastMpdified(path, d);
                }
            }
            catch (Exception e)
            {
                ret.Success = false;
                ret.Reason = e.Message;
                return ret;
            }
            if (!ret.Success)
                Trace.WriteLine("[filesvr]SetLastModifiedfailed:" + path + "," + d.ToString("u")+ "," + ret.Reason);
            return ret;
        }
        public Result SetLastUpdaterId(string path, string Id)
        {
            Result ret = new Result();
            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            try
            {
                path = GetRealPath(path, impers);
                Trace.WriteLine("[filesvr]SetLastUpdaterId:" + path);
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                   path))
                {
                    path = im.m_ActualPath;
                    // Writes the memo as the UTC time in "u" format, a newline, then Id. This is
                    // the two-line layout SetFileVer, GetVersionList and RestoreFile read: line
                    // one gives the version time, and line two gives the updater GUID.
                    ret.Success = FileSys.WriteFileMemo(path, DateTime.Now.ToUniversalTime().ToString("u") + "\n" + Id);
                }
            }
            catch (Exception e)
            {
                ret.Success = false;
                ret.Reason = e.Message;
                return ret;
            }
            return ret;
        }
        /// <summary>
        /// Sets fn.Version from the memo's first line when a memo exists, and the updater GUID from
        /// its second line if it parses. Without a memo it uses the later of LastUpload and
        /// LastModified: upload ticks 500 and modified ticks 700 give 700.
        /// </summary>
        private void SetFileVer(string folder, FileNode fn)
        {
            string memo = FileSys.ReadFileMemo(folder + "\\" + fn.Key);
            if (string.IsNullOrEmpty(memo))
            {
                fn.Version = DateTime.Parse(fn.LastUpload).Ticks;
                long lastversion1 = DateTime.Parse(fn.LastModified).Ticks;
                if (lastversion1 > fn.Version)
                    fn.Version = lastversion1;
            }
            else
            {
                string[] paras = memo.Split(new char[] { '\n' });
                fn.Version = DateTime.Parse(paras[0]).Ticks;
                try
                {
                    fn.LastUpdaterGuid = new Guid(paras[1]);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Restores the live name to the state it had at rver. VerList is kept newest first, so the
        /// loop stops at the first entry older than rver. That entry is copied over Folder\Key only
        /// if it was never deleted or was deleted after rver; if its delete tick is earlier,
        /// nothing is copied. No older entry, or no list at all, counts as success.
        /// </summary>
        private Result RestorePreviousDeletedFile(string Folder, FileNode fn, long rver)
        {
            Result ret = new Result();
            if (fn.VerList == null || fn.VerList.Count == 0)
            {
                ret.Success = true;
                return ret;
            }

            for (int j = 0; j < fn.VerList.Count; j++) 
            {
                Trace.WriteLine("[FileSysWorker][RestoreFolder]RestorePreviousDeletedFile:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + rver + "," + fn.VerList[j].Version + "," + fn.VerList[j].LastDeleteTick);
                // With rver 1000 and versions 1500, 900 and 400, the 900 entry is the one
                // considered, and the loop ends there.
                if (fn.VerList[j].Version < rver)
                {
                    Trace.WriteLine("[FileSysWorker][RestoreFolder]RestorePreviousDeletedFile, match-1:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + rver + "," + fn.VerList[j].Version + "," + fn.VerList[j].LastDeleteTick);
                    if (fn.VerList[j].LastDeleteTick == 0 //Before Restore
                        || fn.VerList[j].LastDeleteTick > rver //After
                        )
                    {
                        Trace.WriteLine("[FileSysWorker][RestoreFolder]RestorePreviousDeletedFile, match-2:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + rver + "," + fn.VerList[j].Version + "," + fn.VerList[j].LastDeleteTick);
                        //copy file:
                        if (!FileSys.CopyFile(Folder + "\\__vers__\\" + fn.VerList[j].OrigKey, Folder + "\\" + fn.Key))
                        {
                            int err = Marshal.GetLastWin32Error();
                            Trace.WriteLine("[FileSysWorker][RestorePreviousDeletedFile], not success:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + err);
                            ret.Reason = err + "";
                            return ret;
                        }
                    }

                    ret.Success = true;
                    return ret;
                }
            }

            ret.Success = true;
            return ret;

        }
        /// <summary>
        /// Uses the same selection as RestorePreviousDeletedFile, but the chosen __vers__ entry is
        /// moved back over the folder name with MoveOrReplaceFile instead of being copied.
        /// </summary>
        private Result RestorePreviousDeletedFolder(string Folder, FileNode fn, long rver)
        {
            Result ret = new Result();
            if (fn.VerList == null || fn.VerList.Count == 0)
            {
                ret.Success = true;
                return ret;
            }

            for (int j = 0; j < fn.VerList.Count; j++)
            {
                Trace.WriteLine("[FileSysWorker][RestoreFolder]RestorePreviousDeletedFolder:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + rver + "," + fn.VerList[j].Version + "," + fn.VerList[j].LastDeleteTick);
                if (fn.VerList[j].Version < rver)
                {
                    Trace.WriteLine("[FileSysWorker][RestoreFolder]RestorePreviousDeletedFolder, match-1:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + rver + "," + fn.VerList[j].Version + "," + fn.VerList[j].LastDeleteTick);
                    if (fn.VerList[j].LastDeleteTick == 0 //Before Restore
                        || fn.VerList[j].LastDeleteTick > rver //After
                        )
                    {
                        Trace.WriteLine("[FileSysWorker][RestoreFolder]RestorePreviousDeletedFolder, match-2:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + rver + "," + fn.VerList[j].Version + "," + fn.VerList[j].LastDeleteTick);

                        if (!FileSys.MoveOrReplaceFile(Folder + "\\__vers__\\" + fn.VerList[j].OrigKey, Folder + "\\" + fn.Key))
                        {
                            int err = Marshal.GetLastWin32Error();
                            Trace.WriteLine("[FileSysWorker][RestorePreviousDeletedFolder], not success:" + Folder + "\\__vers__\\" + fn.VerList[j].OrigKey + "," + Folder + "\\" + fn.Key + "," + err);
                            ret.Reason = err + "";
                            return ret;
                        }
                    }
                    ret.Success = true;
                    return ret;
                }
            }
            ret.Success = true;
            return ret;
        }
        /// <summary>
        /// Rolls one file back to rver. Nodes whose last operation was a delete go straight to
        /// RestorePreviousDeletedFile. Otherwise the live file's version is read with SetFileVer,
        /// and only if it is newer than rver is the current file backed up with tag "r" and the
        /// older version copied over it. A file already at or before rver is left as is.
        /// </summary>
        private Result RestorePreviousFile(string Folder, FileNode fn, long rver)
        {
            Result ret = new Result();
            string useid = GetHdr("x-glad-userid");
            if (fn.LastOp == 'd')
                return RestorePreviousDeletedFile(Folder, fn, rver);

            SetFileVer(Folder, fn);

            if (fn.Version > rver)
            {
                //Before restore, backup current
                FileSys.BackupFileForDeleteWithTag(Folder + "\\" + fn.Key, useid, "r");
                return RestorePreviousDeletedFile(Folder, fn, rver);
            }

            ret.Success = true;
            return ret;
        }
        /// <summary>
        /// Rolls every file in one folder back to RestoreTime. Files whose key contains
        /// x-glad-filter are collected and passed to BackupFile with false after the loop, and
        /// deleted subfolders are moved back into place. Every subfolder name is appended to
        /// Context, separated by '|', but the subfolders are not descended into here. Context1
        /// receives the count of files processed, and the first file failure stops with
        /// "key,reason".
        /// </summary>
        public Result RestoreFolder(string path, string RestoreTime, bool Recursive)
        {
            Result ret = new Result();
            Trace.WriteLine("[FileSysWorker][RestoreFolder]:" + path);
            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            string filter = GetHdr("x-glad-filter");

            try
            {
                int restorecount = 0;
                string timestr;
                long lrver;

                // Converting to UTC, formatting as "u" and parsing again drops fractional seconds.
                // The time is then parsed the same way memo timestamps are, so lrver compares
                // directly with memo-derived Version ticks.
                DateTime dd = DateTime.Parse(RestoreTime);
                dd = dd.ToUniversalTime();
                timestr = dd.ToString("u");
                dd = DateTime.Parse(timestr);
                lrver = dd.Ticks;
                Trace.WriteLine("[FileSysWorker][RestoreFolder]:" + path + "," + timestr + "," + lrver);

                ret.Context = "";
                List<string> PurgeTrashTemp = new List<string>();
                path = GetRealPath(path, impers);
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                   path))
                {
                    path = FileSys.GetLongFileName(im.m_ActualPath);
                    DirResult dr = FileSys.PagedListDir(im.m_ActualPath, null, null, 5000);
                    if (dr == null)
                    {
                        ret.Reason = "Failed to enumerate folder content";
                        return ret;
                    }
                    if (!dr.Success)
                    {
                        ret.Reason = "Failed to enumerate folder content:" + dr.Reason;
                        return ret;
                    }

                    // Merging with includereal true reads each __vers__ memo for its real version
                    // time and delete details, and builds each node's VerList newest first, which
                    // the restore helpers rely on.
                    dr = InternalAdjustDirResult(dr, im.m_ActualPath, true, true);
                    if (dr.Contents == null)
                    {
                        ret.Reason = "Failed to enumerate folder content: bad content";
                        return ret;
                    }

                    foreach (FileNode fn in dr.Contents)
                    {
                        if (fn.IsFolder)
                        {
                            if (fn.LastOp == 'd')
                            {
                                RestorePreviousDeletedFolder(im.m_ActualPath, fn, lrver);
                            }
                            if (!string.IsNullOrEmpty(ret.Context))
                                ret.Context += "|";
                            ret.Context += fn.Key;
                            continue;
                        }

                        // Live nodes keep their own key as OrigKey; merged __vers__ nodes already
                        // carry their version file name there.
                        if (string.IsNullOrEmpty(fn.OrigKey))
                            fn.OrigKey = fn.Key;
                        if (!string.IsNullOrEmpty(filter) && fn.Key.Contains(filter)) //purge trash op
                        {
                            Trace.WriteLine("[FileSysWorker][RestoreFolder]add purge item:" + path + "," + fn.Key);
                            PurgeTrashTemp.Add(fn.OrigKey);
                            continue;
                        }

                        Result retInntternal = RestorePreviousFile(im.m_ActualPath, fn, lrver);
                        if (!retInntternal.Success)
                        {
                            ret.Reason = fn.Key + "," + retInntternal.Reason;
                            return ret;
                        }
                        restorecount++;
                    }

                    foreach (string str in PurgeTrashTemp)
                    {
                        FileSys.BackupFile(im.m_ActualPath + "\\" + str, false);
                    }

                    ret.Context1 = "" + restorecount;
                    ret.Success = true;
                }
            }
            catch (Exception e)
            {
                ret.Success = false;
                ret.Reason = e.Message;
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Locks an existing file against writes by opening it for read and write with read-only
        /// sharing, so other openers may read but not write until UnlockFile. The handle, the
        /// GetRealPath path and a referenced user context are kept in mLocks under the returned id.
        /// UploadFile also looks the entry up by path.
        /// </summary>
        public Result LockFile(string path)
        {
            Result ret = new Result();
 
            Trace.WriteLine("[FileSysWorker][LockFile]:" + path);
            path = GetRequestObjectPath(path);
            StorageInfo impers = GetInfoFromHeader();
            if (impers == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impers.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }


            try
            {
                path = GetRealPath(path, impers);
                string origpath = path;
                using (Impersonation im = new Impersonation(impers.storageusername, impers.secretkey,
                   path))
                {
                    path = FileSys.GetLongFileName(im.m_ActualPath);
                    SafeFileHandle fs =FileSys.CreateFile(path, FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite, FileSys.EFileShare.Read, 
                        IntPtr.Zero, FileSys.ECreationDisposition.OpenExisting, FileSys.EFileAttributes.Normal, IntPtr.Zero);
                    if (fs == null || fs.IsInvalid)
                    {
                        int err = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[FileSysWorker][LockFile], not success:" + path + "," + err);
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                            return ret;
                        }
                        ret.Reason = new Win32Exception(err).Message;
                        Trace.WriteLine("[FileSysWorker][DeleteFileEx], LockFile, except:" + im.m_ActualPath + "," + ret.Reason);
                        return ret;
                    }
                    // The id is the current tick count, an underscore and the hash of the long
                    // path, such as "<ticks>_-12345". A repeated id would replace the older entry
                    // in the table.
                    ret.Context = DateTime.Now.Ticks + "_" + path.GetHashCode();
                    FileSysLock fsl = new FileSysLock();
                    fsl.FilePath = origpath;
                    fsl.LockHandle = fs;
                    fsl.LockId = ret.Context;
                    fsl.mContext = im.UserContext;
                    // The user context gets an extra reference that is held with the lock and
                    // released when the lock is dropped.
                    try
                    {
                        if (fsl.mContext != null)
                            fsl.mContext.AddRef();
                    }
                    catch (System.Exception)
                    { }
                    lock (mLocks)
                    {
                        mLocks[ret.Context] = fsl;
                    }
                    ret.Success = true;
                    Trace.WriteLine("[FileSysWorker][LockFile]:" + path + ", handle:" + ret.Context);
                }
            }
            catch (Exception e)
            {
                ret.Success = false;
                ret.Reason = e.Message;
                return ret;
            }
            return ret;
        }
        /// <summary>
        /// Replaces a locked file while keeping its lock id. The entry is taken out of mLocks, its
        /// handle is closed and its context released. The file named newname (the source) is then
        /// moved onto the locked path under the given account. The file is reopened with the same
        /// sharing and the entry is put back under the same id; if reopening fails, the lock is
        /// gone and the move result is still returned.
        /// </summary>
        public Result RenameFileWithLockId(string user, string pwd, string path, string lockid, string newname)
        {
            Result ret = new Result();
            Trace.WriteLine("[FileSysWorker][RenameFileWithLockId]:" + lockid + "," + newname);
            FileSysLock fs = null;
            // While the entry is out of the table, UnlockFile or another rename for this id finds
            // nothing and reports NOT_FOUND.
            lock (mLocks)
            {
                if (mLocks.ContainsKey(lockid))
                {
                    fs = mLocks[lockid];
                    mLocks.Remove(lockid);
                }
            }
            if (fs == null)
            {
                Trace.WriteLine("[FileSysWorker][RenameFileWithLockId]lock not found:" + lockid + "," + newname);
                ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                return ret;
            }

            try
            {
                using (Impersonation im = new Impersonation(user, pwd,
                    path))
                {
                    fs.LockHandle.Close();
                    fs.LockHandle.Dispose();
                    try
                    {
                        if (fs.mContext != null)
                        {
                            fs.mContext.Release();
                            fs.mContext = null;
                        }
                    }
                    catch (System.Exception)
                    { }


                    ret.Success = FileSys.MoveOrReplaceFile( newname, im.m_ActualPath);


                    fs.LockHandle = FileSys.CreateFile(FileSys.GetLongFileName(im.m_ActualPath), FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite, FileSys.EFileShare.Read,
                             IntPtr.Zero, FileSys.ECreationDisposition.OpenExisting, FileSys.EFileAttributes.Normal, IntPtr.Zero);
                    if (fs.LockHandle == null || fs.LockHandle.IsInvalid)
                    {
                        Trace.WriteLine("[FileSysWorker][RenameFileWithLockId]unbale to relock:" + lockid + "," + im.m_ActualPath);
                    }
                    else
                    {
                        fs.mContext = im.UserContext;
                        try
                        {
                            if (fs.mContext != null)
                                fs.mContext.AddRef();
                        }
                        catch (System.Exception)
                        { }

                        lock (mLocks)
                        {
                            mLocks[lockid] = fs;
                        }
                        Trace.WriteLine("[FileSysWorker][RenameFileWithLockId]relock:" + lockid + "," + im.m_ActualPath);
                    }

                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }

            return ret;
        }
        /// <summary>
        /// Returns a new Result without looking up or changing any lock entry.
        /// </summary>
        public Result RefreshFileLock(string lockid)
        {
            return new Result();
        }
        /// <summary>
        /// Closes the lock handle, releases the user context and removes the entry, all inside
        /// lock(mLocks). An unknown id gives NOT_FOUND.
        /// </summary>
        public Result UnlockFile(string lockid)
        {
            Result ret = new Result();
            Trace.WriteLine("[FileSysWorker][UnlockFile]:" + lockid);
            lock (mLocks)
            {
                if (mLocks.ContainsKey(lockid))
                {
                    FileSysLock fs = mLocks[lockid];
                    Trace.WriteLine("[FileSysWorker][UnlockFile]:" + lockid + "," + fs.FilePath);
                    fs.LockHandle.Close();
                    fs.LockHandle.Dispose();
                    try
                    {
                        if (fs.mContext != null)
                        {
                            fs.mContext.Release();
                            fs.mContext = null;
                        }
                    }
                    catch (System.Exception)
                    { }
                    // C# locks are re-entrant for the thread that holds them, so taking mLocks
                    // again here does not block.
                    lock (mLocks)
                    {
                        mLocks.Remove(lockid);
                    }

                }
                else
                {
                    Trace.WriteLine("[FileSysWorker][UnlockFile]not found:" + lockid);
                    ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Static form of UnlockFile for callers that have no FileSysWorker instance; it behaves
        /// the same way.
        /// </summary>
        public static Result RawUnlockFile(string lockid)
        {
            Result ret = new Result();
            Trace.WriteLine("[FileSysWorker][UnlockFile]:" + lockid);
            lock (mLocks)
            {
                if (mLocks.ContainsKey(lockid))
                {
                    FileSysLock fs = mLocks[lockid];
                    Trace.WriteLine("[FileSysWorker][UnlockFile]:" + lockid + "," + fs.FilePath);
                    fs.LockHandle.Close();
                    fs.LockHandle.Dispose();
                    try
                    {
                        if (fs.mContext != null)
                        {
                            fs.mContext.Release();
                            fs.mContext = null;
                        }
                    }
                    catch (System.Exception)
                    { }
                    lock (mLocks)
                    {
                        mLocks.Remove(lockid);
                    }

                }
                else
                {
                    Trace.WriteLine("[FileSysWorker][UnlockFile]not found:" + lockid);
                    ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reports a fixed capability set in which every flag set here is true.
        /// </summary>
        public StoragePluginInfo GetStoragePluginInfo()
        {
            StoragePluginInfo ret = new StoragePluginInfo();
            ret.FileMove = true;
            ret.Success = true;
            ret.SetTimeStamp = true;
            ret.RenameFolder = true;
            ret.SetFolderTimeStamp = true;
            ret.LockFile = true;
            ret.SetLastUpdater = true;
            ret.RestoreFolder = true;
            return ret;
        }

        /// <summary>
        /// Returns the text before the last backslash, or "" when there is none: "a\b\c.txt" gives
        /// "a\b".
        /// </summary>
        private string GetDirectoryName(string file)
        {
            int n = file.LastIndexOf('\\');
            if (n == -1)
                return "";
            return file.Substring(0, n);
        }
        /// <summary>
        /// Returns the text after the last backslash, or the whole string: "a\b\c.txt" gives
        /// "c.txt".
        /// </summary>
        private string GetFileName(string file)
        {
            int n = file.LastIndexOf('\\');
            if (n == -1)
                return file;
            return file.Substring(n + 1);
        }
        //Version list query

        private DirResult GetVersionList(string file)
        {
            // Builds the version list for one file. The live entries from its parent, listed with
            // the file name as filter, come first, followed by the entries of the sibling __vers__
            // folder with the same filter. Each node's Version comes from its memo's first line
            // when present. Otherwise live nodes use the later of LastUpload and LastModified, and
            // version entries use the tick in their name. If __vers__ cannot be listed, only the
            // live part is returned.
            string Parent = GetDirectoryName(file);
            string Filter = GetFileName(file);

            DirResult drcur = FileSys.PagedListDir(Parent, Filter, null, 5000);
            DirResult dr = FileSys.PagedListDir(Parent + "\\__vers__", Filter, null, 5000);
            DirResult dr1 = new DirResult();
            dr1.Success = true;
            dr1.Contents = new List<FileNode>();

            if (drcur != null && drcur.Success && drcur.Contents != null)
            {
                foreach (FileNode fn in drcur.Contents)
                {
                    string memo = FileSys.ReadFileMemo(Parent + "\\" + fn.Key);
                    if (string.IsNullOrEmpty(memo))
                    {
                        fn.Version = DateTime.Parse(fn.LastUpload).Ticks;
                        long lastversion1 = DateTime.Parse(fn.LastModified).Ticks;
                        if (lastversion1 > fn.Version)
                            fn.Version = lastversion1;
                    }
                    else
                    {
                        string[] paras = memo.Split(new char[] { '\n' });
                        fn.Version = DateTime.Parse(paras[0]).Ticks;
                        try
                        {
                            fn.LastUpdaterGuid = new Guid(paras[1]);
                        }
                        catch (Exception)
                        { }

                        //delete's info
                        if (paras.Length >= 3)
                        {
                            // A third memo line starting with "[d]" holds the time and user id of
                            // the last delete, separated by ';'. The time sets LastDeleteTick and
                            // the id sets LastDeleteUserId.
                            string lastop = paras[2];
                            if (lastop.StartsWith("[d]"))
                            {
                                lastop = lastop.Substring(3);
                                paras = lastop.Split(new char[] { ';' });
                                fn.LastDeleteUserId = paras[1];
                                fn.LastDeleteTick = DateTime.Parse(paras[0]).Ticks;
                            }
                        }
                    }
                    fn.OrigKey = fn.Key;
                    dr1.Contents.Add(fn);

                }
            }
            if (dr == null || !dr.Success || dr.Contents == null)
                return dr1;


            foreach (FileNode fn in dr.Contents)
            {
                string[] paras = fn.Key.Replace("@@", "||").Split(new char[] { '|' });
                long tick = long.Parse(paras[2]);
                // Version entries are renamed for the caller: OrigKey keeps "__vers__/" plus the
                // stored name, and Key becomes the plain file name. "a.txt@@250" gives Key "a.txt"
                // and Version 250 before any memo override.
                fn.OrigKey = "__vers__/" + fn.Key;
                fn.Key = paras[0];
                fn.Version = tick;

                string memo = FileSys.ReadFileMemo(Parent + "\\" + fn.OrigKey.Replace("/","\\"));
                if (!string.IsNullOrEmpty(memo))
                {
                    string[] pp = memo.Split(new char[] { '\n' });
                    fn.Version = DateTime.Parse(pp[0]).Ticks;
                    try
                    {
                        fn.LastUpdaterGuid = new Guid(pp[1]);
                    }
                    catch (Exception)
                    { }
                    //delete's info
                    if (pp.Length >= 3)
                    {
                        string lastop = pp[2];
                        if (lastop.StartsWith("[d]"))
                        {
                            lastop = lastop.Substring(3);
                            pp = lastop.Split(new char[] { ';' });
                            fn.LastDeleteUserId = pp[1];
                            fn.LastDeleteTick = DateTime.Parse(pp[0]).Ticks;
                        }
                    }

                }
                dr1.Contents.Add(fn);
               
            }
            return dr1;
        }

        /// <summary>
        /// Finds where folder Name under ParentContainer physically lives. It first takes the first
        /// __vers__ entry, in listing order rather than newest, whose name part matches Name
        /// without case, then looks for a live entry with that name. Returns the full path, or null
        /// when neither listing has it.
        /// </summary>
        private string GetDeletedFolderPath(string ParentContainer, string Name)
        {
            DirResult dr = FileSys.PagedListDir(ParentContainer+ "\\__vers__", null, null, 5000);
            FileNode verfn = null;
            if (dr != null && dr.Success && dr.Contents != null)
            {
                foreach (FileNode fn in dr.Contents)
                {
                    try
                    {
                        string[] paras = fn.Key.Replace("@@", "||").Split(new char[] { '|' });
                        long tick = long.Parse(paras[2]);
                        if (string.Compare(paras[0], Name, true) == 0)
                        {
                            verfn = fn;
                            break;
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            if (verfn == null) 
            {
                dr = FileSys.PagedListDir(ParentContainer, null, null, 5000);
                if (dr == null || !dr.Success || dr.Contents == null)
                    return null;
                foreach (FileNode fn in dr.Contents)
                {
                    try
                    {
                        if(string.Compare(fn.Key, Name, true) == 0)
                        {
                            return ParentContainer + "\\" + Name;
                        }
                    }
                    catch (Exception)
                    { }
                }
                return null;
            }
            return ParentContainer + "\\__vers__\\" + verfn.Key;
        }

        private string GetDeletedFolderPathRecur(string Container)
        {
            int n = Container.LastIndexOf('\\');

            string ParentContainer = Container.Substring(0, n);
            string Name = Container.Substring(n + 1);

            string phyname = GetDeletedFolderPath(ParentContainer, Name);
            if (phyname != null)
                return phyname;


            ParentContainer = GetDeletedFolderPathRecur(ParentContainer);
            if (ParentContainer == null)
                return null;

            return GetDeletedFolderPath(ParentContainer, Name);
        }

        /// <summary>
        /// Acts only in the deleted view (x-glad-showdeleted "1"). The missing folder's physical
        /// location is found with GetDeletedFolderPathRecur, listed, and merged with its own
        /// __vers__ folder. Otherwise, or if nothing is found, the original result is returned.
        /// </summary>
        private DirResult AdjustDeleteDirResult(DirResult dr, string Container)
        {
            string showdeleted = GetHdr("x-glad-showdeleted");
            bool bShowDeleted = false;
            if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                bShowDeleted = true;
            if (!bShowDeleted)
                return dr;

            string phypath = GetDeletedFolderPathRecur(Container);
            if (phypath == null)
                return dr;
            dr = FileSys.PagedListDir(phypath, null, null, 5000);
            return AdjustDirResult(dr,phypath);
        }
        private DirResult AdjustDirResult(DirResult dr, string Container)
        {
            string showdeleted = GetHdr("x-glad-showdeleted");
            bool bShowDeleted = false;
            // Desktop clients get the raw listing. Others get __vers__ entries merged in, with
            // deleted items shown only when x-glad-showdeleted is "1".
            if (this.m_Client != null && this.m_Client.FromDesktopClient)
                return dr;

            if (!string.IsNullOrEmpty(showdeleted) && string.Compare(showdeleted, "1", true) == 0)
                bShowDeleted = true;
            return InternalAdjustDirResult(dr, Container, bShowDeleted);
        }

        /// <summary>
        /// Merges a listing with its version container, matching each version entry to a live node
        /// by name without case. Unmatched names mark the listing HasDeleted and, when deleted
        /// items are shown, are added as nodes with LastOp 'd'; folders also get Context
        /// "InplaceVer". Matched names raise the live node's VersionCount. With includereal, memo
        /// data replaces the name tick and each node gets a VerList. The listing and the version
        /// nodes are changed in place.
        /// </summary>
        private DirResult InternalAdjustDirResult(DirResult dr, string Container, bool ShowDeleted, bool includereal = false)
        {
            if (dr == null || !dr.Success || dr.Contents == null)
                return dr;
            DirResult dr1 = FileSys.PagedListDir(Container + "\\" + FileSysConstants.VersionContainerName, null, null, 5000);
            if (dr1 == null || !dr1.Success || dr1.Contents == null)
                return dr;

            Dictionary<string, FileNode> dic = new Dictionary<string, FileNode>(StringComparer.OrdinalIgnoreCase);
            foreach (FileNode fn in dr.Contents)
            {
                dic[fn.Key] = fn;
            }
            foreach (FileNode fn in dr1.Contents)
            {
                try
                {
                    // Version names are "name@@tick". Doubling the separator and splitting on '|'
                    // gives ["name", "", "tick"], so index 2 is the tick. A name that does not fit
                    // throws, and the catch skips that entry.
                    string[] paras = fn.Key.Replace("@@", "||").Split(new char[] { '|' });
                    long tick = long.Parse(paras[2]);
                    fn.OrigKey = fn.Key;
                    fn.Key = paras[0];
                    fn.Version = tick;

                    if (includereal)
                    {
                        string memo = FileSys.ReadFileMemo(Container + "\\" + FileSysConstants.VersionContainerName + "\\" + fn.OrigKey);
                        if (!string.IsNullOrEmpty(memo))
                        {
                            string[] pp = memo.Split(new char[] { '\n' });
                            fn.Version = DateTime.Parse(pp[0]).Ticks;
                            Trace.WriteLine("[FileSysWorker][RestoreFolder]old ver:" + Container + "\\" + FileSysConstants.VersionContainerName + "\\" + fn.OrigKey+ "," + pp[0] + "," + fn.Version);
                            if (pp.Length >= 3)
                            {
                                string lastop = pp[2];
                                if (lastop.StartsWith("[d]"))
                                {
                                    lastop = lastop.Substring(3);
                                    pp = lastop.Split(new char[] { ';' });
                                    fn.LastDeleteUserId = pp[1];
                                    fn.LastDeleteTick = DateTime.Parse(pp[0]).Ticks;
                                }
                            }
                        }
                    }

                    if (!dic.ContainsKey(paras[0]))
                    {
                        dr.HasDeleted = true;
                        if (!ShowDeleted) 
                        { continue; }
                        dr.Contents.Add(fn);
                        // Registering the deleted node means later versions with the same name
                        // attach to it rather than being added again.
                        dic[paras[0]] = fn;
                        fn.LastOp = 'd';
                        if (fn.IsFolder)
                            fn.Context = "InplaceVer";

                        if (includereal)
                        {
                            fn.VerList = new List<FileNode>();
                            fn.VerList.Add(fn);
                        }
                    }
                    else //We have a new version exist
                    {
                        FileNode origfn = dic[paras[0]];
                        // Once the count reaches 1 it is raised to 2, so the live node is counted
                        // with its versions. From a starting value of 0, a file with two saved
                        // versions shows 3.
                        origfn.VersionCount += 1L;
                        if(origfn.VersionCount == 1)
                            origfn.VersionCount = 2;

                        // For a deleted node, the newest version's key, size, times and tags
                        // replace the node's own, so the entry describes its latest copy.
                        if (origfn.LastOp == 'd')
                        {
                            if (fn.Version > origfn.Version) //Use delete time as new version
                            {
                                origfn.Version = fn.Version;
                                origfn.OrigKey = fn.OrigKey;
                                origfn.Size = fn.Size;
                                origfn.LastModified = fn.LastModified;
                                origfn.EDTTag = fn.EDTTag;
                                origfn.ETag = fn.ETag;
                            }
                        }
                        //Set version list
                        if (includereal)
                        {
                            if (origfn.VerList == null)
                            {
                                origfn.VerList = new List<FileNode>();
                                
                                origfn.VerList.Add(fn);
                            }
                            else
                            {
                                // Insertion keeps VerList in descending Version order: a version
                                // goes before the first entry it is newer than, or at the end.
                                // [900, 400] plus 600 becomes [900, 600, 400].
                                bool bAdd = false;
                                for (int k = 0; k < origfn.VerList.Count; k++)
                                {
                                    if (fn.Version > origfn.VerList[k].Version)
                                    {
                                        origfn.VerList.Insert(k, fn);
                                        bAdd = true;
                                        break;
                                    }
                                }
                                if (!bAdd)
                                    origfn.VerList.Add(fn);
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
            return dr;
        }

        /// <summary>
        /// Permanently removes __vers__ entries whose name has no live counterpart in file, using
        /// RecurDeleteFolder for folders and DelFile for files. Individual failures are ignored;
        /// false comes only from a failed listing.
        /// </summary>
        private bool PurgeDeletedFiles(string file)
        {
            Dictionary<string, FileNode> dic = new Dictionary<string, FileNode>(StringComparer.OrdinalIgnoreCase);
            DirResult dr1 = FileSys.PagedListDir(file, null, null, 5000);
            if (dr1 == null || !dr1.Success)
                return false;
            foreach (FileNode fn in dr1.Contents)
            {
                dic[fn.Key] = fn;
            }


            DirResult dr = FileSys.PagedListDir(file + "\\__vers__", null, null, 5000);
            if (dr == null || !dr.Success || dr.Contents == null)
                return false;

            foreach (FileNode fn in dr.Contents)
            {
                try
                {
                    string[] paras = fn.Key.Replace("@@", "||").Split(new char[] { '|' });
                    if (!dic.ContainsKey(paras[0]))
                    {
                        //rm this file
                        if (fn.IsFolder)
                        {
                            RecurDeleteFolder(file + "\\" + FileSysConstants.VersionContainerName + "\\" + fn.Key);
                        }
                        else
                        {
                            FileSys.DelFile(file + "\\" + FileSysConstants.VersionContainerName + "\\" + fn.Key);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Creates one directory for a store-relative path. An empty path is the store root and
        /// reports success without creating anything. When creation fails, the Win32 error text
        /// becomes the reason.
        /// </summary>
        public static Result MkdirInternal(string path, StorageInfo StorageInfo)
        {
            Result ret = new Result();
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    ret.Success = true;
                    return ret;
                }
                path = GetRealPath(path, StorageInfo);
                using (Impersonation im = new Impersonation(StorageInfo.storageusername, StorageInfo.secretkey,
                    path))
                {
                    path = im.m_ActualPath;
                    ret.Success = FileSys.CreateDirectory(path);
                    if (!ret.Success)
                    {
                        ret.Reason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                        Trace.WriteLine("[MkdirInternal]:" + path + "," + ret.Reason);
                    }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }
   
        /// <summary>
        /// Makes sure a folder exists. Missing ancestors are created from the top down, because the
        /// recursive call for the parent runs before CreateDirectory. With parent true the last
        /// segment is dropped first, so \\s\sh\g\docs\a.txt ensures \\s\sh\g\docs. Recursion stops
        /// at a path with no backslash. Folders whose names end with the trash bin or version
        /// container name are hidden whenever they are found or created.
        /// </summary>
        public static void EnsureFolderExist(string path, bool parent)
        {
            int n = 0;
            if (parent)
            {
                n = path.LastIndexOf('\\');
                if (n != -1)
                    path = path.Substring(0, n);
            }
            if(path.IndexOf('\\') == -1)
                return;
            if (FileSys.FileExists(path))
            {
                if (path.EndsWith(FileSysConstants.TrashBin) || path.EndsWith(FileSysConstants.VersionContainerName))
                {
                    FileSys.HideFileFolder(path);
                }
                return;
            }

            EnsureFolderExist(path, true);
            FileSys.CreateDirectory(path);
            if (path.EndsWith(FileSysConstants.TrashBin) || path.EndsWith(FileSysConstants.VersionContainerName))
            {
                FileSys.HideFileFolder(path);
            }
        }

        /// <summary>
        /// Moves or copies a file within the store and is used for trash moves. File passes through
        /// GetRequestObjectPath again, and moves into the trash bin run as the saved account rather
        /// than the session user. The destination's parent folders are created first. Errors 2 or 3
        /// give NOT_FOUND.
        /// </summary>
        public Result InternalMoveFile(string File, string newname, bool copyonly)
        {
            Result ret = new Result();
            Trace.WriteLine("[FileSysWorker][InternalMoveFile], File:" + File + "," + newname);
            if (string.IsNullOrEmpty(newname))
            {
                ret.Reason = "Parameter missing";
                Trace.WriteLine("[FileSysWorker][InternalMoveFile], File, parameter missing:" + File);
                return ret;
            }
            File = GetRequestObjectPath(File);
            StorageInfo impersinfo = GetInfoFromHeader();
            if (impersinfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                Trace.WriteLine("[FileSysWorker][InternalMoveFile], File, info null:" + File);
                return ret;
            }
            if (string.Compare("{*}", impersinfo.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            File = GetRealPath(File, impersinfo);

            newname = GetRealPath(newname, impersinfo);
            try
            {
                string user = impersinfo.storageusername;
                string sec = impersinfo.secretkey;
                if (newname.Contains(FileSysConstants.TrashBin))
                {
                    user = impersinfo.SavedUserName;
                    sec = impersinfo.SavedSecretKey;
                }

                using (Impersonation im = new Impersonation(user, sec,
                  File))
                {
                    EnsureFolderExist(newname, true);
                    if (!copyonly)
                    {
                        Trace.WriteLine("[FileSysWorker][InternalMoveFile]Move:" + File + "," + newname);
                        ret.Success = FileSys.MoveOrReplaceFile(File, newname);
                    }
                    else
                    {
                        Trace.WriteLine("[FileSysWorker][InternalMoveFile]Copy:" + File + "," + newname);
                        ret.Success = FileSys.CopyFile(File, newname);
                    }
                    if (!ret.Success)
                    {
                        int err = Marshal.GetLastWin32Error();
                        Trace.WriteLine("[FileSysWorker][InternalMoveFile], not success:" + File + "," + err);
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                            return ret;
                        }
                        ret.Reason = new Win32Exception(err).Message;
                        Trace.WriteLine("[FileSysWorker][InternalMoveFile], File, except:" + File + "," + ret.Reason);
                        return ret;
                    }

                    // A file that lands in the trash bin gets the current time as its
                    // last-modified time, and failures here are ignored.
                    try
                    {
                        if (newname.Contains(FileSysConstants.TrashBin))
                        {
                            FileSys.SetLastMpdified(newname, DateTime.Now);
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
                Trace.WriteLine("[FileSysWorker][InternalMoveFile], File, except:" + File + "," + e.Message);
            }
            return ret;
        }
        /// <summary>
        /// Same as InternalMoveFile, except that File is used as given, the session account is
        /// always used, and no destination folders are created.
        /// </summary>
        public Result InternalMoveFileEx(string File, string newname, bool copyonly)
        {
            Result ret = new Result();
            if (string.IsNullOrEmpty(newname))
            {
                ret.Reason = "Parameter missing";
                return ret;
            }
            StorageInfo impersinfo = GetInfoFromHeader();
            if (impersinfo == null)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.STORAGE_INFO.ToString("f");
                return ret;
            }
            if (string.Compare("{*}", impersinfo.GSD.UserName) == 0)
            {
                ret.Success = false;
                ret.Reason = FAILED_REASON.INVALID_USERNAME.ToString("f");
                return ret;
            }

            File = GetRealPath(File, impersinfo);


            newname = GetRealPath(newname, impersinfo);
            try
            {
                using (Impersonation im = new Impersonation(impersinfo.storageusername, impersinfo.secretkey,
                  File))
                {

                    if (!copyonly)
                        ret.Success = FileSys.MoveOrReplaceFile(File, newname);
                    else
                        ret.Success = FileSys.CopyFile(File, newname);
                    if (!ret.Success)
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err == 2 || err == 3)
                        {
                            ret.Reason = FAILED_REASON.NOT_FOUND.ToString();
                            return ret;
                        }
                        ret.Reason = new Win32Exception(err).Message;
                        Trace.WriteLine("[FileSysWorker][InternalMoveFileEx], File, except:" + File + "," + ret.Reason);
                        return ret;
                    }
                    try
                    {
                        if (newname.Contains(FileSysConstants.TrashBin))
                        {
                            FileSys.SetLastMpdified(newname, DateTime.Now);
                        }
                    }
                    catch (Exception)
                    { }
                }
            }
            catch (Exception e)
            {
                ret.Reason = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Computes a GLPermissionMask for one identity from a folder's access rules, inherited
        /// ones included. All matching allow rules are ORed together first, then the mask of every
        /// matching deny rule is cleared. For example, allow ReadData (read, list, share, view,
        /// download) plus deny WriteData (write, share) leaves read, list, view and download: the
        /// deny removes share even though the allow granted it.
        /// </summary>
        public GLPermissionMask GetFolderPermissionForUser(WindowsIdentity identity, string FolderPath)
        {
            var logedIn = identity;
            GLPermissionMask permission = GLPermissionMask.none;

            // Directory.GetAccessControl throws for a missing or unreadable folder.
            // ReadFolderNTFSPerms lets the exception reach CheckFolderPerms, which falls back to
            // probing.
            DirectorySecurity dirAC = System.IO.Directory.GetAccessControl(FolderPath);
            AuthorizationRuleCollection collection = dirAC.GetAccessRules(true, true, typeof(SecurityIdentifier));

            Trace.WriteLine(string.Format("[ntfsfolderperm]{0},{1}", FolderPath, logedIn.Name));
            var arAccessRulesProtected = dirAC.AreAccessRulesProtected;
            // At frist apply Allow Rule 
            foreach (FileSystemAccessRule rule in collection)
            {
                // Only rules for the user's own SID or one of the user's group SIDs count; rules
                // for other accounts are skipped.
                if (!logedIn.Groups.Contains(rule.IdentityReference) && rule.IdentityReference != logedIn.User)
                    continue;

                if (rule.AccessControlType == AccessControlType.Deny)
                    continue;

                Trace.WriteLine(string.Format("[ntfsfolderperm]{0},{1},{2}", FolderPath, logedIn.Name, rule.FileSystemRights));
                permission |= GetPermissionMaskFromRule(rule.FileSystemRights);
            }

            // Deny Is the Override rule which will be applied at last
            foreach (FileSystemAccessRule rule in collection)
            {
                if (!logedIn.Groups.Contains(rule.IdentityReference) && rule.IdentityReference != logedIn.User)
                    continue;

                if (rule.AccessControlType != AccessControlType.Deny)
                    continue;

                Trace.WriteLine(string.Format("[ntfsfolderperm][deny]{0},{1},{2}", FolderPath, logedIn.Name, rule.FileSystemRights));
                permission = permission & ~GetPermissionMaskFromRule(rule.FileSystemRights);
            }

            return permission;
        }

        /// <summary>
        /// Maps NTFS rights to GLPermissionMask flags. HasFlag is true only when every bit of the
        /// tested value is set, so FullControl and Modify match only complete sets, and FullControl
        /// returns its mask at once. ReadData grants the read group, WriteData grants write and
        /// share, AppendData grants add, ExecuteFile grants list and share, and any of the delete
        /// rights grants delete.
        /// </summary>
        private GLPermissionMask GetPermissionMaskFromRule(FileSystemRights rights)
        {
            GLPermissionMask perm = GLPermissionMask.none;
            if (rights.HasFlag(FileSystemRights.FullControl))
                return GLPermissionMask.read | GLPermissionMask.list | GLPermissionMask.write | GLPermissionMask.delete | GLPermissionMask.share | GLPermissionMask.view;

            if (rights.HasFlag(FileSystemRights.ReadData))
                perm |= GLPermissionMask.read | GLPermissionMask.list | GLPermissionMask.share | GLPermissionMask.view | GLPermissionMask.download;

            if (rights.HasFlag(FileSystemRights.WriteData))
                perm |= GLPermissionMask.write | GLPermissionMask.share;

            if (rights.HasFlag(FileSystemRights.AppendData))
                perm |= GLPermissionMask.add;

            if (rights.HasFlag(FileSystemRights.ExecuteFile))
                perm |= GLPermissionMask.list | GLPermissionMask.share;

            if (rights.HasFlag(FileSystemRights.DeleteSubdirectoriesAndFiles) || rights.HasFlag(FileSystemRights.Delete) || rights.HasFlag(FileSystemRights.Modify))
                perm |= GLPermissionMask.delete;
       
            return perm;
        }
    }

}
