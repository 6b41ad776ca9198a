/*
 * Keeps an in-memory list of attached folders, each linking a cloud folder path to a local folder,
 * and keeps that list in step with the namespace service. Start loads the entries saved in user
 * settings and reconciles them against the list the service returns. It then starts each folder
 * and registers a local web handler that prints the list, and Stop removes the handler and stops
 * the folders. Add, stop-sync and detach first commit the change through NamespaceAPI and only
 * touch the local list once the service reports success. Lookups match cloud paths
 * case-insensitively.
 */
using System;
using System.Text;
using System.Net;

using System.Collections.Generic;

using user;

namespace PelleNex
{
    public class AttachedFolderMgr
    {

        /// <summary>
        /// Settings tag read by LoadLocalAttachedFolders; every named value under it is parsed as
        /// one attached folder.
        /// </summary>
        public const string TagAttachedFolders = "attached_folders";

        /// <summary>
        /// LoadCloudAttachedFolders replaces this instance rather than clearing it, so a reference
        /// taken earlier from AttachedFolders keeps pointing at the old list.
        /// </summary>
        static List<AttachedFolder> mAttachedFolders = new List<AttachedFolder>(); 
        /// <summary>
        /// Shared lock for the lookup, add, remove, reconcile and listing paths over
        /// mAttachedFolders.
        /// </summary>
        static Object mLock = new Object();

        /// <summary>
        /// Returns the live list itself, so it reflects later adds and removals until a cloud
        /// reload swaps in a new list.
        /// </summary>
        public static  List<AttachedFolder> AttachedFolders
        {
            get { return mAttachedFolders; }
        }

        /// <summary>
        /// Local entries load first so the cloud reconcile can reuse those objects instead of
        /// creating duplicates.
        /// </summary>
        public static void Start()
        {
            GTrace.TraceI("[AttachedFolder][mgr]start");
            LoadLocalAttachedFolders();
            // AutoStart is false here because the loop below starts every folder in the reconciled
            // list, so a folder that is new from the cloud is not started twice.
            LoadCloudAttachedFolders(false);

            foreach (AttachedFolder o in mAttachedFolders)
                o.Start();

            // Registered last, once the list is loaded and its folders started.
            LocalWebServer.AddRequestHandler("/attached/folders", HandleGetFolders);
        }

        public static void Stop()
        {
            // Removes the listing endpoint first, the reverse of the order used in Start.
            LocalWebServer.RemoveRequestHandler("/attached/folders");

            lock (mLock)
            {
                foreach (AttachedFolder o in mAttachedFolders)
                {
                    o.Stop();
                }
            }

            GTrace.TraceI("[AttachedFolder][mgr]stop");

        }

        /// <summary>
        /// Case-insensitive: "/NS/Docs" and "/ns/docs" count as the same attached folder.
        /// </summary>
        public static bool IsAttachedFolder(string CloudFolder)
        {
            lock (mLock)
            {
                foreach (AttachedFolder o in mAttachedFolders)
                {
                    if (String.Compare(o.CloudFolder, CloudFolder, true) == 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Registers the local folder with the namespace service as versioned storage under the
        /// cloud folder name. Only after the service accepts it does this create, save and start a
        /// Sync2Cloud AttachedFolder and add it to the list. No check is made here for an existing
        /// entry with the same cloud folder, so a duplicate is left to the service to reject.
        /// </summary>
        public static WOSRESULT AddNewAttachedFoler(string CloudFolder, string LocalFolder)
        {
            VelteZoDescriptor descriptor = new VelteZoDescriptor();
            descriptor.Name = CloudFolder;

            // Every descriptor gets the same fixed Guid and local endpoint; HostId ties the
            // storage to this client instance and Loc carries the local path.
            descriptor.Guid = "{5F2D946D-EBE5-45ee-8F6E-EC37E9CDFEB5}";
            descriptor.Endpoint = "http://localhost:8080/localstor/n.svc/";            
            descriptor.HostId = ClientCtrl.InstanceId;
            descriptor.LocalMode = "Versioned";
            descriptor.Loc = LocalFolder;

            // A null result and a result with Success false both map to WOS_FAIL; only the second
            // adds the service's reason to the message.
            Result result = NamespaceAPI.AddStorage(CloudFolder, descriptor);
            if(result == null)
            {
                GTrace.TraceE("[AttachedFolder][mgr][add]" + CloudFolder + "," + LocalFolder + ", failed");
                return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit");
            }

            if (result.Success == false)
            {
                GTrace.TraceE("[AttachedFolder][mgr][add]" + CloudFolder + "," + LocalFolder + ", failed:"+ result.Reason);
                return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit:" + result.Reason);
            }

            AttachedFolder att = new AttachedFolder(LocalFolder, CloudFolder, GladLinkedFolderType.Sync2Cloud);
            // Saved and started before being added, so the folder is already running when other
            // threads can first find it in the list.
            att.Save();

            att.Start();

            lock (mLock)
            {
                mAttachedFolders.Add(att);
            }

            GTrace.TraceI("[AttachedFolder][mgr][add]" + CloudFolder + "," + LocalFolder + ", succeed");
            return WOSRESULT.WR_SUCCESS;

        }

        /// <summary>
        /// Finds the entry under the lock, then releases it while the service call runs, and only
        /// on success stops the folder and removes it. On any service failure the entry stays in
        /// the list and keeps running. Unlike DetachFolder it asks the service only to stop
        /// syncing.
        /// </summary>
        public static WOSRESULT StopSyncAttachFolder(string CloudFolder)
        {
            AttachedFolder att = null;
            Result result;

            lock (mLock)
            {
                foreach (AttachedFolder o in mAttachedFolders)
                {
                    if (String.Compare(o.CloudFolder, CloudFolder, true) == 0)
                    {
                        att = o;
                        break;
                    }
                }

                if (att == null)
                {
                    GTrace.TraceE("[AttachedFolder][mgr][stop]" + CloudFolder + ", not found");
                    // A missing link returns WOS_NOT_FOUND, which lets callers tell it apart
                    // from the WOS_FAIL commit failures.
                    return new WOSRESULT(WOSRESULT.WOS_NOT_FOUND, FAILED_REASON.FaildToAddItem.ToString());
                }
            }

            // Called outside mLock, so lookups and the listing handler are not held up while the
            // service call runs.
            result = NamespaceAPI.StopSync(CloudFolder);
            if (result == null)
            {
                GTrace.TraceE("[AttachedFolder][mgr][stop]" + CloudFolder + ", failed");
                return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit");
            }

            if (result.Success == false)
            {
                GTrace.TraceE("[AttachedFolder][mgr][stop]" + CloudFolder + ", failed:" +result.Reason);
                return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit:"+result.Reason);
            }

            att.Stop();
            lock (mLock)
            {
                mAttachedFolders.Remove(att);
            }
            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// Same lookup and commit pattern as StopSyncAttachFolder, but asks the service to remove
        /// the storage entirely; on success the folder is stopped and dropped from the list.
        /// </summary>
        public static WOSRESULT DetachFolder(string CloudFolder)
        {
            AttachedFolder att = null;
            Result result;

            lock (mLock)
            {
                foreach (AttachedFolder o in mAttachedFolders)
                {
                    if (String.Compare(o.CloudFolder, CloudFolder, true) == 0)
                    {
                        att = o;
                        break;
                    }
                }

                if (att == null)
                {
                    GTrace.TraceE("[AttachedFolder][mgr][delete]" + CloudFolder + ", not found");
                    return new WOSRESULT(WOSRESULT.WOS_NOT_FOUND, FAILED_REASON.FaildToAddItem.ToString());
                }
            }

            result = NamespaceAPI.RemoveStorage(CloudFolder);
            if (result == null)
            {
                GTrace.TraceE("[AttachedFolder][mgr][delete]" + CloudFolder + ", failed");
                return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit");
            }

            if (result.Success == false)
            {
                GTrace.TraceE("[AttachedFolder][mgr][delete]" + CloudFolder + ", failed:" + result.Reason);
                return new WOSRESULT(WOSRESULT.WOS_FAIL, "failed to commit:" + result.Reason);
            }

            att.Stop();
            lock (mLock)
            {
                mAttachedFolders.Remove(att);
            }

            return WOSRESULT.WR_SUCCESS;
        }

        /// <summary>
        /// Serves a plain-text listing: per folder one line with cloud path, local path, status and
        /// type followed by a separator line, or a single message when the list is empty.
        /// </summary>
        static void HandleGetFolders(HttpListenerContext context)
        {
            //List should have /Namespace/Folder1, D:\Folder1

            StringBuilder sb = new StringBuilder();

            lock (mLock)
            {
                if (mAttachedFolders == null || mAttachedFolders.Count == 0)
                {
                    sb.AppendLine("No attached folders found");
                }
                else
                {
                    foreach (AttachedFolder o in mAttachedFolders)
                    {
                        sb.AppendLine(o.CloudFolder + ", " + o.LocalFolder + "," +o.Status.ToString() + "," +o.Type.ToString());
                        sb.AppendLine("-----------------------------------------------------------------------------");
                    }
                }
            }

            LocalWebServer.OutputToResponse(context, "text/log", sb.ToString());
        }

        /// <summary>
        /// A value that throws while parsing is logged by its setting name and skipped, and a null
        /// parse result is skipped silently, so one bad entry does not stop the rest from loading.
        /// Folders are added here but not started.
        /// </summary>
        static void LoadLocalAttachedFolders()
        {
            List<NamedValue> named = CSSettings.GetUserSettings(TagAttachedFolders);
            if (named == null || named.Count == 0)
            {
                GTrace.TraceW("[AttachedFolder][mgr][loadlocal]none");
                return;
            }

            foreach (NamedValue n in named)
            {
                try
                {
                    AttachedFolder att = AttachedFolder.FromString(n.Value);
                    if (att != null)
                    {
                        GTrace.TraceI("[AttachedFolder][mgr][loadlocal]" + att.CloudFolder + "," + att.LocalFolder + "," + att.Status.ToString());
                        mAttachedFolders.Add(att);

                    }
                }
                catch (Exception e)
                {
                    GTrace.TraceE("[AttachedFolder][mgr][loadlocal]" + n.Name + "," + e.ToString());
                }
            }
        }



        /// <summary>
        /// Example: if settings held /A and /B and the service returns /a and /C, the existing /A
        /// object is kept by case-insensitive match, a new /C entry is created and saved, and /B is
        /// deleted. A null or failed service result returns early and leaves the list untouched.
        /// </summary>
        public static void LoadCloudAttachedFolders(bool AutoStart)
        {
            AttachedFoldersResult result = NamespaceAPI.GetAttachedFolders();
            if (result == null)
            {
                GTrace.TraceE("[AttachedFolder][mgr][loadcloud]failed");
                return;
            }

            if (result.Success == false)
            {
                GTrace.TraceE("[AttachedFolder][mgr][loadcloud]failed");
                return;
            }

            lock (mLock)
            {
                // Each matched entry moves from old to the new list, so whatever remains in old
                // after the loop has no cloud counterpart.
                List<AttachedFolder> old = mAttachedFolders;
                mAttachedFolders = new List<AttachedFolder>();
                    
                foreach (GladLinkedFolder gf in result.AttachedFolders)
                {
                    Boolean found = false;

                    foreach (AttachedFolder o in old)
                    {
                        if (String.Compare(o.CloudFolder, gf.CloudFolder, true) == 0)
                        {
                            found = true;
                           
                            mAttachedFolders.Add(o);
                            // Removing from old inside its own foreach is followed at once by
                            // break, which ends that enumeration before it would advance again.
                            old.Remove(o);

                            GTrace.TraceI("[AttachedFolder][mgr][loadcloud]" + o.CloudFolder + "," + o.LocalFolder + "," + o.Status.ToString()+ "," + o.Type.ToString()+ ", existing");
                            break;
                        }

                    }

                    if (!found)
                    {
                        AttachedFolder o = new AttachedFolder(gf.LocalFolder, gf.CloudFolder, gf.Type);
                        o.Save();

                        mAttachedFolders.Add(o);
                        // New folders are saved either way but started only when AutoStart is
                        // true; kept folders are not restarted here.
                        if (AutoStart)
                            o.Start();
 

                        GTrace.TraceI("[AttachedFolder][mgr][loadcloud]" + o.CloudFolder + "," + o.LocalFolder + "," + o.Status.ToString() + "," + o.Type.ToString() + ", new");
                    }
                   

                }
                
                //The remaining are obsolete
                foreach (AttachedFolder o in old)
                {
                    GTrace.TraceI("[AttachedFolder][mgr][loadcloud][del]" + o.CloudFolder + "," + o.LocalFolder + "," + o.Status.ToString() + "," + o.Type.ToString() + ", new");
                    // These entries are no longer in the new list; each is deleted.
                    o.Delete();
                }
               
            }
        }
    }
}
