using System;
using System.Collections.Generic;
using user;


namespace VelteZo
{
    public class EndPointPath
    {
        public user.VelteZoDescriptor gsd;
        public String path;
    }


    //implemented to track all available namespace of the shares
    public class NameSpaceInfo
    {
        public Dictionary<String, user.VelteZoDescriptor> TopLevelFolderDetails = new Dictionary<String, user.VelteZoDescriptor>();

        public NameSpaceInfo(String token)
        {
            UserMgmtLib mgmt = new UserMgmtLib(null);
            user.MetaResult r = mgmt.User_GetMeta(null, null, "service_storage");

            FillCacheByUser(r);
        }

        //lock it
        public  void FillCacheByUser(user.MetaResult r)
        {
            lock (TopLevelFolderDetails)
            {
                user.VelteZoDescriptor rootEP = null;
                String RootShareConfig = null;

                foreach (user.NamedValue nv1 in r.MetaList)
                {
                    user.VelteZoDescriptor gsd = new user.VelteZoDescriptor();
                    gsd.fromXml(nv1.Value);

                    if (gsd.ServiceType == (int)DataServiceType.Volume)
                    {
                        rootEP = gsd;
                        RootShareConfig = nv1.Value;
                        break;
                    }
                }

                if (rootEP == null)
                {
                    foreach (user.NamedValue nv1 in r.MetaList)
                    {
                        user.VelteZoDescriptor gsd = new user.VelteZoDescriptor();
                        gsd.fromXml(nv1.Value);
                        if (gsd.ServiceType == (int)DataServiceType.Root)
                        {
                            rootEP = gsd;
                            RootShareConfig = nv1.Value;
                            break;
                        }
                    }
                }

                //we need to loagon again
                if (rootEP == null)
                {
                    return;
                }
                //please note that there is no folder here.
                TopLevelFolderDetails.Add("<root>", rootEP);
              


                //now we go through the other list, to build the other entry point config
                foreach (user.NamedValue nv in r.MetaList)
                {
                    //for the root let's skip
                    if (nv.Value == RootShareConfig)
                        continue;

                    user.VelteZoDescriptor gsd1 = new user.VelteZoDescriptor();
                    gsd1.fromXml(nv.Value);
                    String Name = gsd1.Name;

                    TopLevelFolderDetails.Add(Name, gsd1);
                }
            }
        }

        public user.VelteZoDescriptor RootEP
        {
            get
            {
                Object xx = TopLevelFolderDetails["<root>"];
                if (xx == null)
                    return null;

                return (user.VelteZoDescriptor)xx;
            }
        }

        static String GetFirstFolderName(String path)
        {
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            int index = path.IndexOf("/");

            if (index > 0)
            {
                path = path.Substring(0, index);
            }

            return path;
        }
        

        public EndPointPath TranslatePath(String path)
        {
            EndPointPath epp = null;

            if ((String.IsNullOrEmpty(path) == true) || (path == "/"))
            {
                epp = new EndPointPath();
                epp.gsd = RootEP;
                epp.path = path;

                return epp;
            }

          
           
            String ShareName = GetFirstFolderName(path);

            if (TopLevelFolderDetails.ContainsKey(ShareName) == true)
            {
                epp = new EndPointPath();
                epp.gsd = TopLevelFolderDetails[ShareName];
                epp.path = path.Substring(ShareName.Length + 1);
                return epp;
            }
            else
            {
                epp = new EndPointPath();
                epp.gsd = RootEP;
                epp.path = path;
                return epp;
            }           
        }
    }
}
