/*
 * Turns an admin path of the form server display name/share/rest into a storage path by finding
 * the tenant storage that backs that server share.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using System.Security.Policy;
using System.Collections.Generic;

namespace user
{
    public class TFPathResolver
    {
        //SERVER/Share/user1
        public static String AdminServerSharePathToStoragePath(Guid TenantId, String UserId, String ServerSharePath )
        {

            if(ServerSharePath.StartsWith("/")) ServerSharePath = ServerSharePath.Substring(1);


            // Example: "/SRV/Docs/user1/a.txt" becomes [SRV, Docs, user1, a.txt]; if SRV's Docs
            // share maps to storage "st1", the result is "st1/user1/a.txt".
            String[] pathPart = ServerSharePath.Split(new char[] { '/' }); //from the server. tf/user1/file.txt


            // A path with no share part, or with no matching storage, comes back unchanged apart
            // from the removed leading '/'.
            if (pathPart.Length < 2) return ServerSharePath;

            String BaseName = GetStorageNameFromServerShare(TenantId, pathPart[0], pathPart[1]);

            if (String.IsNullOrEmpty(BaseName)) return ServerSharePath;

            if (pathPart.Length < 3) return BaseName;

            for (int k = 2; k < pathPart.Length; k++) BaseName = BaseName + "/" + pathPart[k];

            return BaseName;

        }

        public static String GetStorageNameFromServerShare(Guid TenantId, String SvrDisplayName, String ShareName)
        {
            TFFileServer svr = TFFileServerMgr.GetTFServerByDisplayName(TenantId, SvrDisplayName);
            if (svr == null) return null;

            List<NamedValue> nl = ClusterSettings.GetUserSettings(TenantId, ClusterSettings.service_storage);  

            if (nl == null || nl.Count == 0) return null;

            foreach (NamedValue sub in nl)
            {
                try
                {
                    VelteZoDescriptor gsd = new VelteZoDescriptor();
                    gsd.fromXml(sub.Value);


                    // Only system shares on the server's Name count. The access point must end
                    // with a backslash followed by the share name, compared case-sensitively, and
                    // the first such storage wins.
                    if (gsd.IsSysShare && !String.IsNullOrEmpty(gsd.FileSvr) && String.Compare(gsd.FileSvr, svr.Name, true) == 0)
                    {
                        if (gsd.AccessPoint.EndsWith("\\" + ShareName))  return gsd.Name;
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }
    }
}
