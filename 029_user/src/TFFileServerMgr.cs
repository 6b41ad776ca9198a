/*
 * Stores and looks up a tenant's file servers in the tf_file_servers user-settings scope, keyed by
 * BiosName, with each value in the text format that TFFileServer.ToString writes. GetTFServer
 * returns the stored server or, if none exists under the given name, a new unadded server whose
 * names are all set to that name; the four-argument overload then fills in credentials through
 * SetDefaultCred. SetDefaultCred keeps stored credentials, or else takes them from an LDAP token,
 * or else from the tenant's default credential. The class also tracks disconnected servers in
 * server_status, keeps a separate tf_nb_servers cache, and deletes a server together with the
 * storages that point at it.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace user
{
    public class TFFileServerMgr
    {

        


        public static List<TFFileServer> LoadTenantTFServers( Guid TenantId)
        {
            List<TFFileServer> list = new List<TFFileServer>();

           

            List<NamedValue> nl = ClusterSettings.GetUserSettings(TenantId, ClusterSettings.tf_file_servers);
            // Unparseable entries are skipped, so the returned list can be shorter than the number
            // stored.
            if (nl == null || nl.Count == 0) return list;

            foreach (NamedValue sub in nl)
            {
                try
                {

                    TFFileServer tfs = new TFFileServer(TenantId, sub.Value);

                    tfs.Added = true;


                    list.Add(tfs);
                }
                catch (Exception)
                { }
            }
            return list;
        }

        public static TFFileServer GetTFServerByDisplayName(Guid TenantId, String DisplayName)
        {
            // Loads and parses every server on each call.
            List<TFFileServer> list = LoadTenantTFServers(TenantId);
            if (list == null || list.Count == 0) return null;

            foreach (TFFileServer tfs in list)
            {
                // Display names are compared case-insensitively, and the first match wins.
                if (String.Compare(tfs.DisplayName, DisplayName, true) == 0) return tfs;
            }

            return null;
        }

        public static TFFileServer GetTFServer(Guid TenantId, String SvrName, String UserId, String ltoken)
        {
            // The setting key is the BiosName written by AddOrUpdateTenantTFServer, so SvrName
            // must match that key.
            String Value = ClusterSettings.GetSingleUserSetting(TenantId, SvrName, ClusterSettings.tf_file_servers);

            if (String.IsNullOrEmpty(Value))
            {
                // This server is not stored. The default constructor leaves Added false and the
                // credentials empty, so SetDefaultCred will look for a token or a default.
                TFFileServer tfs = new TFFileServer();

                tfs.BiosName = SvrName;
                tfs.FQDN = SvrName;
                tfs.Name = SvrName;
                tfs.TenantId = TenantId;


                return SetDefaultCred(TenantId, tfs, UserId, ltoken);
            }


            return SetDefaultCred(TenantId, new TFFileServer(TenantId, Value), UserId, ltoken);
        }

        public static TFFileServer GetTFServer(Guid TenantId, String SvrName)
        {
            String Value = ClusterSettings.GetSingleUserSetting(TenantId, SvrName, ClusterSettings.tf_file_servers);
            if (String.IsNullOrEmpty(Value))
            {
                TFFileServer tfs = new TFFileServer();

                tfs.BiosName = SvrName;
                tfs.FQDN = SvrName;
                tfs.Name = SvrName;
                tfs.TenantId = TenantId;

                return tfs;
            }

            return new TFFileServer(TenantId, Value); 
        }

        public static bool IsServerDisconnected(Guid TenantId, String SvrName)
        {
            String Value = ClusterSettings.GetSingleUserSetting(TenantId, SvrName, "server_status");
            // Only the exact value "Disconnected" counts; a missing entry means the server is
            // connected.
            if (String.IsNullOrEmpty(Value) || Value != "Disconnected") return false;

            return true;
        }
        public static void MarkServerDisconnected(Guid TenantId, String SvrName, bool Disconnected)
        {
            // Clearing the flag deletes the entry rather than writing some other value.
            if(Disconnected)ClusterSettings.AddOrUpdateUserSetting(TenantId, SvrName, "Disconnected", "server_status");
            else ClusterSettings.DeleteUserSetting(TenantId, SvrName, "server_status", null);
        }


        public static TFFileServer SetDefaultCred(Guid TenantId, TFFileServer svr, String UserId, String LDAPToken)
        {
            // A server with both a stored user name and password keeps them; a server missing
            // either one gets both replaced.
            if (!String.IsNullOrEmpty(svr.UserName) && !String.IsNullOrEmpty(svr.Password)) return svr;

            try
            {
                if (String.IsNullOrEmpty(LDAPToken))
                {
                    if (!String.IsNullOrEmpty(UserId))
                    {
                        // UserId must parse as a Guid. A bad value throws and, like any failure in
                        // this block, falls through to the tenant default.
                        LDAPToken = userlib.Authentication.GladEncryptor.GetSingleUserEncryptedSetting(new Guid(UserId), ClusterSettings.m_NameLastLogon, ClusterSettings.acct_info);
                    }
                    else
                    {

                        userlib.GladTrace.TraceW(userlib.TraceComponents.tfsvr, "[SetDefaultCred]ldaptoken: null user id");
                    }
                }

                if (!String.IsNullOrEmpty(LDAPToken))
                {
                    // Spaces are turned into '+' before decrypting. The token must contain at
                    // least three newline-separated parts, the first two being the user name and
                    // the password.
                    String ss = AccessTicket.Decrypt(LDAPToken.Replace(" ", "+"), 0);

                    String[] p = ss.Split(new char[] { '\n' });
                    if (p.Length >= 3)
                    {
                        svr.UserName = p[0];
                        svr.Password = p[1];
                        userlib.GladTrace.TraceW(userlib.TraceComponents.tfsvr, "[SetDefaultCred]ldaptoken:" + svr.UserName);
                    }
                    else
                    {
                        userlib.GladTrace.TraceW(userlib.TraceComponents.tfsvr, "[SetDefaultCred]ldaptoken: wrong token");
                    }

                    // Once a token is present the method returns here, even when the token's
                    // format was wrong, so the tenant default is not tried.
                    return svr;
                }


                userlib.GladTrace.TraceW(userlib.TraceComponents.tfsvr, "[SetDefaultCred]ldaptoken: non");


            }
            catch (Exception)
            { 
            }

            String DefaultCred = ClusterSettings.GetSingleUserSetting(TenantId, ClusterSettings.TFDefaultCred, ClusterSettings.acct_info);
            if (String.IsNullOrEmpty(DefaultCred))
            {
                userlib.GladTrace.TraceI(userlib.TraceComponents.tfsvr, "[SetDefaultCred] no default");

                return svr;
            }

            try
            {
                String[] p = DefaultCred.Split(new char[] { '\n' });

                svr.UseDefaultCred = true;

                svr.UserName = p[0];
                // The default is stored as the user name, a newline, then the encrypted password,
                // as SetDefaultCredential writes it. If the second line is missing, UserName has
                // already been set by the time the exception is traced.
                svr.Password = AccessTicket.Decrypt(p[1], 1);

                userlib.GladTrace.TraceI(userlib.TraceComponents.tfsvr, "[SetDefaultCred]default:" + svr.UserName);
            }
            catch (Exception ert)
            {
                userlib.GladTrace.TraceException(userlib.TraceComponents.tfsvr, "[SetDefaultCred]default:", ert);
            }

            return svr;
        }


        public static bool HasDefaultCredential(Guid TenantId)
        {
            String DefaultCred = ClusterSettings.GetSingleUserSetting(TenantId, ClusterSettings.TFDefaultCred, ClusterSettings.acct_info);
            if (String.IsNullOrEmpty(DefaultCred)) return false;

            String[] p = DefaultCred.Split(new char[] { '\n' });
            // Exactly two lines are required, which is what SetDefaultCredential writes unless the
            // user name itself contains a newline.
            if (p.Length == 2) return true;

            return false;

        }

        public static void SetDefaultCredential(Guid TenantId, String UserName, String Password)
        {
            ClusterSettings.AddOrUpdateUserSetting(TenantId, ClusterSettings.TFDefaultCred, UserName + "\n" + AccessTicket.Encrypt(Password, 1), ClusterSettings.acct_info);
        }

        

        public static void AddOrUpdateTenantTFServer(Guid TenantId, TFFileServer svr)
        {
            // Keyed by BiosName, so saving a server with the same BiosName replaces the earlier
            // entry.
            ClusterSettings.AddOrUpdateUserSetting(TenantId, svr.BiosName, svr.ToString(), ClusterSettings.tf_file_servers);


        }



        public static void DeleteTenantTFServer(Guid TenantId, Guid UserId, String SvrName)
        {
            List<NamedValue> nl = ClusterSettings.GetUserSettings(TenantId, ClusterSettings.service_storage);
            if (nl != null)
            {
                foreach (NamedValue sub in nl)
                {
                    try
                    {
                        VelteZoDescriptor gsd = new VelteZoDescriptor();
                        gsd.fromXml(sub.Value);

                        // Applies to each system-share storage whose FileSvr equals SvrName
                        // case-insensitively. The team folders found by the storage name and by
                        // the setting key are removed, then the peer share, then the storage
                        // entry.
                        if (gsd.IsSysShare && !String.IsNullOrEmpty(gsd.FileSvr) && String.Compare(gsd.FileSvr, SvrName, true) == 0)
                        {
                            // Name = storagename           
                            Share s = GladTeamFolderMgr.GetShareByLocation(TenantId.ToString(), gsd.Name);
                            if (s != null) GladTeamFolderMgr.DeleteTeamFolder(TenantId.ToString(), s.ShareUid);

                            s = GladTeamFolderMgr.GetShareByLocation(TenantId.ToString(), sub.Name);
                            if (s != null) GladTeamFolderMgr.DeleteTeamFolder(TenantId.ToString(), s.ShareUid);

                            //remove peer share
                            GladPeerShare.PeerRemoveShare(UserId, gsd.Name);

                            ClusterSettings.DeleteUserSetting(TenantId, sub.Name, ClusterSettings.service_storage, null);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The server entry is removed even if some storage clean-up failed, and then a team
            // change is signalled for TenantId.
            ClusterSettings.DeleteUserSetting(TenantId, SvrName, ClusterSettings.tf_file_servers, null);
            GladCloudDomain.OnTeamConfigureChanged(TenantId);
        }

        public static void AddTenantTFServers(Guid TenantId, String Encoded)
        {
            try
            {
                // Decrypts first, then turns '|' back into newlines in the decrypted text before
                // parsing it.
                String Value = AccessTicket.Decrypt(Encoded, 1);

                Value = Value.Replace("|", "\n").Replace("\r", "");
                TFFileServer tfs = new TFFileServer(TenantId, Value);
                
                // Each import gets a new InstanceId. Any failure makes the import do nothing, and
                // nothing is reported.
                tfs.InstanceId = Guid.NewGuid().ToString();

                ClusterSettings.AddOrUpdateUserSetting(TenantId, tfs.BiosName, tfs.ToString(), ClusterSettings.tf_file_servers);


            }

            catch (Exception)
            { }

        }

        public static List<TFFileServer> LoadCachedNBTFServers(Guid TenantId)
        {
            List<TFFileServer> list = new List<TFFileServer>();

            // Uses the same text format but keeps its own scope, so these cached servers do not
            // mix with registered ones.
            List<NamedValue> nl = ClusterSettings.GetUserSettings(TenantId, "tf_nb_servers");
            if (nl == null || nl.Count == 0) return list;

            foreach (NamedValue sub in nl)
            {
                try
                {
                    list.Add(new TFFileServer(TenantId, sub.Value));
                }
                catch (Exception)
                { }
            }
            return list;
        }

        public static void AddCachedNBTFServer(Guid TenantId, TFFileServer svr)
        {
            ClusterSettings.AddOrUpdateUserSetting(TenantId, svr.BiosName, svr.ToString(), "tf_nb_servers");
        }
        
    }
}
