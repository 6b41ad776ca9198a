using System;
using System.Collections.Generic;

namespace PelleNex
{
    //a file checked out of the cloud drive
    public class PendingCheckinFile
    {
        public string FileUri { get; set; }
        public string CheckoutTime { get; set; }
    }

    /// <summary>
    /// Check-out takes a lasting cloud lock on a file, and its changes stay local (no upload on
    /// close); check-in uploads the cached file and releases the lock. The checked out files are
    /// kept in the user settings (tag "checkedout_files"), so they survive a restart.
    /// </summary>
    public class PendingCheckInMgr
    {
        static readonly string TagCheckedOut = "checkedout_files";

        public static bool isCheckedOut(string CloudPath)
        {
            try
            {
                return !string.IsNullOrEmpty(CSSettings.GetSingleUserSetting(CloudPath, TagCheckedOut));
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static WOSRESULT CheckoutFile(string CloudPath)
        {
            if (isCheckedOut(CloudPath))
            {
                return new WOSRESULT(0xdead0082, "already checked out");
            }
            user.Result r = NamespaceAPIBase.XMLDistributedLockFileEx(CloudPath, true);
            WOSRESULT wr = new WOSRESULT(r);
            if (!wr.Success)
            {
                return wr;
            }
            CSSettings.AddOrUpdateUserSetting(CloudPath, DateTime.Now.ToString("u"), TagCheckedOut);
            GTrace.AuditI("[Checkout]" + CloudPath);
            return WOSRESULT.WR_SUCCESS;
        }

        public static WOSRESULT CheckinFile(string CloudPath)
        {
            if (!isCheckedOut(CloudPath))
            {
                return new WOSRESULT(0xdead0082, "not checked out");
            }
            CSSettings.DeleteUserSetting(CloudPath, TagCheckedOut);
            if (!LocalCachedFile.IsCacheMissing(CloudPath))
            {
                string cachefile = LocalCachedFile.GetFileCacheForUpload(CloudPath);
                SyncTaskMgr.AddSyncTask("PUT", CloudPath, cachefile, DateTime.Now.ToUniversalTime().ToString("u"), new System.IO.FileInfo(cachefile).Length);
            }
            user.Result r = NamespaceAPIBase.XMLDistributedUnLockFileEx(CloudPath);
            GTrace.AuditI("[Checkin]" + CloudPath);
            return new WOSRESULT(r);
        }

        public static List<PendingCheckinFile> GetAllPendingCheckinFiles()
        {
            List<PendingCheckinFile> files = new List<PendingCheckinFile>();
            List<user.NamedValue> nvs = CSSettings.GetUserSettings(TagCheckedOut);
            if (nvs != null)
            {
                foreach (user.NamedValue nv in nvs)
                {
                    files.Add(new PendingCheckinFile() { FileUri = nv.Name, CheckoutTime = nv.Value });
                }
            }
            return files;
        }
    }
}
