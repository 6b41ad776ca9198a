using System.Collections.Generic;

namespace PelleNex
{
    //refreshes one folder of the drive from the cloud in the background
    public class AsyncDirWorker : AsyncWorkItem
    {
        string mContainer;
        public AsyncDirWorker(string Container)
        {
            mContainer = Container;
        }
        public void DoWork()
        {
            List<CloudFileInfo> contents;
            WOSRESULT wr = CloudFileSystem.SyncFolderList(out contents, mContainer, true);
            GTrace.TraceI("[AsyncDir]" + mContainer + "," + wr.Success.ToString());
        }
    }

    //purges the local file cache
    public class AsyncPurgeCache : AsyncWorkItem
    {
        public void DoWork()
        {
            ClientFileSystem.mCacheMgr.PurgeCacheFromMMC();
        }
    }

    //asks the server whether a newer client is published, and tells the user
    public class AsyncCheckVersionUpdate : AsyncWorkItem
    {
        public void DoWork()
        {
            user.JsonUpdateCheckResult r = NamespaceAPIBase.CheckVersionUpdate();
            if (r != null && r.Success && !string.IsNullOrEmpty(r.PublishedVersion) && r.PublishedVersion != ClientOSEnv.ClientVersion)
            {
                WebUICmdCenter.SysTrayNotify("Update available", "Version " + r.PublishedVersion, false);
            }
        }
    }
}
