using System;
using user;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using PelleNex;


namespace DraviFen
{
    //Win Client Only
    //describe a backup item
    [DataContract(Namespace = "")]
    public class TargetFolder : TargetFolderBase, FolderChangeSubscriberInterface
    {
        /// <summary>
        /// Owning backup set; it stays null after the parameterless constructor until
        /// TargetBackupSet is assigned or FromString attaches one. OnChange skips forwarding while
        /// it is null, but Save and Delete dereference it and would throw.
        /// </summary>
        private BackupSet mBackupSet = null;

        /// <summary>
        /// The style colours are read live from the shared style context on every get, so all
        /// target folders show the same values and nothing is stored per folder.
        /// </summary>
        public string IconColor
        {
            get { return MMCStyleBase.StyleContext.IconColor; }
        }

        public string BtnColor
        {
            get { return MMCStyleBase.StyleContext.BtnColor; }
        }

        public string HightLightBorderColor
        {
            get { return MMCStyleBase.StyleContext.HightLightBorderColor; }
        }


        public BackupSet TargetBackupSet
        {
            get { return mBackupSet; }
            set { mBackupSet = value; }
        }

        /// <summary>
        /// Trims the root and collapses each doubled backslash into one, so "C:\\Data" becomes
        /// "C:\Data". DecodeParameter is then called on the cleaned value.
        /// </summary>
        public TargetFolder(string root, BackupSet bs)
        {
            mBackupSet = bs;
            OriginalTargetFolderRoot = root.Trim().Replace("\\\\", "\\");
            DecodeParameter();
        }

        public TargetFolder()
        {
        }

        //check if exlucdedFolders are actually a subfolder of the target folder. If Yes add it to the exluded folder list
        public void TryAddExcludeFolder(string ef)
        {
            if (false == ef.StartsWith(TargetFolderRoot + "/"))
            {
                return;
            }

            ExcludedFolderList.Add(new ExcludedFolder(ef));
        }

        public bool IsExcluded(string FullPath, FileNode fn)
        {
            return false;
        }

        /// <summary>
        /// Only an exact, case-insensitive match against an excluded folder's name counts; files or
        /// subfolders beneath an excluded folder return false here.
        /// </summary>
        public bool IsExcludedFolder(string FullPath)
        {
            if (ExcludedFolderList == null || ExcludedFolderList.Count == 0)
            {
                return false;//no included folder, means nothing excluded
            }

            foreach (ExcludedFolder ef in ExcludedFolderList)
            {
                if (string.Compare(FullPath, ef.FolderName, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }


        #region FolderChangeSubscriberInterface
        /// <summary>
        /// The watcher root for this subscriber is the same path as TargetFolderRoot.
        /// </summary>
        public string MonitorRootFolder
        {
            get
            {
                return TargetFolderRoot;
            }
        }

        //Note: a directory rename will generate one change of the directory itself plus individual changes for its descends 
        public void OnChange(System.IO.WatcherChangeTypes type, string ChangeTarget, string OldTarget)
        {
            //Moved the lock to inside TaskProcessor's OnChange
            {
                // Events outside the filter are dropped before any path rewriting, so nothing
                // reaches the task processor for them.
                if (!AllowedEvent(type, ChangeTarget))
                {
                    return;
                }

                //convert the changetarget to a path relative to backup set prefix. it is just For backup task. Not impact to anywhere
                string RelChangeTarget = ChangeTarget.Replace(TargetFolderRoot, mPrefix);
                string RelOldTarget = OldTarget;
                // A plain create, change or delete has no old path, so an empty or null OldTarget
                // is passed on unchanged.
                if (!string.IsNullOrEmpty(OldTarget))
                {
                    RelOldTarget = OldTarget.Replace(TargetFolderRoot, mPrefix);
                }

                if (this.mBackupSet != null && mBackupSet.TaskProcessor != null)
                {
                    mBackupSet.TaskProcessor.OnChange(type, RelChangeTarget, RelOldTarget, ChangeTarget, OldTarget);
                }
            }
        }

        //only changes under the filter path are allowed
        public bool AllowedEvent(System.IO.WatcherChangeTypes type, string ChangeTarget)
        {
            // With no filter set, every event is rejected, not accepted.
            if (string.IsNullOrEmpty(mFilter))
            {
                return false;
            }

            // The prefix test is case-sensitive, so a path that differs from the filter only in
            // letter case is rejected.
            if (false==ChangeTarget.StartsWith(mFilter))
            {
                return false;
            }

            return true;
        }

        public void ForceSync()
        {
            // Lists only the entries directly under the root. Each one is replayed as a Created
            // event so the task processor treats it like a new item.
            DirResult dr = ClientOSEnv.LocalListDir(this.TargetFolderRoot, null);
            Result r = new Result();

            // A null listing ends the method silently, without a trace line.
            if (dr == null)
            {
                return;
            }

            if (dr.Success == false)
            {
                // Failures are only traced, with the reason mapped to a message; no events are
                // raised and nothing is retried.
                if (dr.Reason == FAILED_REASON.NOT_FOUND.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, not found:" + this.TargetFolderRoot + "," + dr.Reason);
                }
                else if (dr.Reason == FAILED_REASON.ACCESS_DENIED.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, access denied:" + this.TargetFolderRoot + "," + dr.Reason);
                }
                else
                {
                    GTrace.TraceI("[backup][seeding]List dir bad result:" + this.TargetFolderRoot + "," + dr.Reason);
                }

                return;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                GTrace.TraceI("[backup][seeding]List dir empty:" + this.TargetFolderRoot);
                return;
            }

            foreach (FileNode fn in dr.Contents)
            {
                // fn.Key is joined to the root to rebuild the absolute path, because OnChange
                // expects a full path it can rewrite against the root.
                String TargetFolder = System.IO.Path.Combine(this.TargetFolderRoot, fn.Key);


                // Going through OnChange means seeded entries still pass the filter check, the
                // same as live watcher events.
                this.OnChange(System.IO.WatcherChangeTypes.Created, TargetFolder, "");
            }
        }



        #endregion


        /// <summary>
        /// Reconciles the stored exclusions with efs by case-insensitive name. For example, old [A,
        /// B] and new [b, C]: B's existing object is kept for b; C is new and raises Deleted; A is
        /// left over and raises Created; then the merged list is saved.
        /// </summary>
        public void SetExcludeFolderList(List<String> efs)
        {
            List<ExcludedFolder> New_ExcludedFolderList = new List<ExcludedFolder>();


            foreach (String ef in efs)
            {
                bool Added = false;

                // The matched entry is removed from the current list, so after the loop that list
                // holds only folders no longer excluded.
                foreach (ExcludedFolder old in this.ExcludedFolderList)
                {
                    if (String.Compare(old.FolderName, ef, true) == 0)
                    {
                        Added = true;
                        
                        //keep the old excluded folder
                        New_ExcludedFolderList.Add(old);
                        //remove from current list
                        this.ExcludedFolderList.Remove(old);
                        GTrace.TraceI("[TargetFolder]Keep old ef:"+ef);
                        // The break must follow the Remove, because changing the list while still
                        // enumerating it would make the foreach throw.
                        break;
                    }

                }

                if (!Added)
                {
                    ExcludedFolder newEFolder = new ExcludedFolder(ef);
                    New_ExcludedFolderList.Add(newEFolder);
                    GTrace.TraceI("[TargetFolder]add ef:"+ef);
                    // A newly excluded folder is reported as deleted so its content is dropped
                    // from the backup. The event still has to pass AllowedEvent.
                    OnChange(WatcherChangeTypes.Deleted, ef, "");//remove files in cloud directory
                }


            }

            //if there are folders left
            foreach (ExcludedFolder old in this.ExcludedFolderList)
            {
                GTrace.TraceI("[TargetFolder]remove ef:"+old.FolderName);
                // A folder that is no longer excluded is reported as created so it is backed up
                // again.
                OnChange(WatcherChangeTypes.Created, old.FolderName, "");//back up the folder again
            }

            this.ExcludedFolderList = New_ExcludedFolderList;
            // The list is replaced only after all events have been raised, and it is then
            // persisted without forcing a sync.
            Save(false);

            

        }

        //for client-side setting, no OnChange calls
        public void ClientSetExcludeFolderList(List<String> efs)
        {
            List<ExcludedFolder> New_ExcludedFolderList = new List<ExcludedFolder>();


            foreach (String ef in efs)
            {
                bool Added = false;

                foreach (ExcludedFolder old in this.ExcludedFolderList)
                {
                    if (String.Compare(old.FolderName, ef, true) == 0)
                    {
                        Added = true;

                        //keep the old excluded folder
                        New_ExcludedFolderList.Add(old);
                        //remove from current list

                        this.ExcludedFolderList.Remove(old);
                        GTrace.TraceI("[TargetFolder]Keep old ef:" + ef);
                        break;
                    }

                }

                if (!Added)
                {
                    ExcludedFolder newEFolder = new ExcludedFolder(ef);
                    New_ExcludedFolderList.Add(newEFolder);
                    GTrace.TraceI("[TargetFolder]add ef:" + ef);
                }


            }

            //if there are folders left
            foreach (ExcludedFolder old in this.ExcludedFolderList)
            {
                GTrace.TraceI("[TargetFolder]remove ef:" + old.FolderName);
            }

            this.ExcludedFolderList = New_ExcludedFolderList;


        }

        /// <summary>
        /// Skips names that are already present, compared case-insensitively. It neither raises
        /// events nor saves.
        /// </summary>
        public void AddExcludeFolder(String ef)
        {

            foreach (ExcludedFolder old in this.ExcludedFolderList)
            {
                if (String.Compare(old.FolderName, ef, true) == 0)
                {
                    //already in the list
                    return;
                }

            }

            ExcludedFolder newEFolder = new ExcludedFolder(ef);
            this.ExcludedFolderList.Add(newEFolder);
        }



        public bool Delete()
        {
            // Settings are keyed by the original root under a group named after the backup set id,
            // the same key that Save writes.
            CSSettings.DeleteCloudUserSetting(this.OriginalTargetFolderRoot, "backup_set_targets-" + this.mBackupSet.SetId, false);
            
            return true;
        }

        public bool Save(bool ForceSync)
        {
            string result = GetString();
            bool success;
            // The serialized text is stored under the original root, not the decoded one, so Save
            // and Delete address the same entry.
            success = CSSettings.AddOrUpdateCloudUserSetting(this.OriginalTargetFolderRoot, result, "backup_set_targets-" + this.mBackupSet.SetId, ForceSync);
            return success;
        }

        public static TargetFolder FromString(BackupSet bs, string s)
        {
            // The deserialized object has no backup set, so the caller's set is attached and
            // DecodeParameter is run, as the main constructor does.
            TargetFolder tf = FromString<TargetFolder>(s);
            if (tf != null)
            {
                tf.mBackupSet = bs;
                tf.DecodeParameter();
            }
            return tf;
        }
        
    }  

    [DataContract(Namespace = "")]
    public class RestoreItem
    {

        /// <summary>
        /// Excluded items reuse RestoreItem, so they are serialized nested inside their parent.
        /// </summary>
        protected List<RestoreItem> mExcludedItemList = new List<RestoreItem>();
        protected string mItemPath = "";
        protected string mOrigItemPath = "";
        protected bool mIsFolder = false;
        /// <summary>
        /// Because the class carries DataContract, Json.NET writes only the marked members. This
        /// task id is not in the stored string and has to be supplied again on load.
        /// </summary>
        public string mRTaskId;

        /// <summary>
        /// The short JSON names keep stored settings small and must not change, or existing strings
        /// would no longer map to these properties.
        /// </summary>
        [DataMember]
        [JsonProperty("ip")]
        public string ItemPath
        {
            get { return mItemPath; }
            set { mItemPath = value; }
        }

        [DataMember]
        [JsonProperty("oip")]
        // Original item path of vss file could be within vss:\\ hierarchy
        // We can't mount vss files directly. So we'd need to use its original path
        public string OriginalPath
        {
            get { return mOrigItemPath; }
            set { mOrigItemPath = value; }
        }

        [DataMember]
        [JsonProperty("if")]
        public bool IsFolder
        {
            get { return mIsFolder; }
            set { mIsFolder = value; }
        }

        [DataMember]
        [JsonProperty("efl")]
        public List<RestoreItem> ExcludedItems
        {
            get { return mExcludedItemList; }
            set { mExcludedItemList = value; }
        }

        public string ItemIcon
        {
            get
            {
                if (mIsFolder)
                {
                    // Folders always get "#"; files get an icon looked up from their path.
                    return "#";
                }

                return CommonUtilsShared.GetFileIcon(ItemPath);
            }
        }


        public RestoreItem(string p, bool isf, string tid)
        {
            // Only the path is trimmed; a null path would throw here.
            ItemPath = p.Trim();
            IsFolder = isf;
            mRTaskId = tid;
        }

        public RestoreItem()
        {
        }

        /// <summary>
        /// This is to automatically exclude versioned blocks from downloading of the restore task
        /// </summary>
        public bool IsExcluded(string RelPath)
        {
            // Matching is an exact, case-insensitive comparison of whole paths, so excluding a
            // folder path does not exclude the items beneath it.
            if (ExcludedItems == null || ExcludedItems.Count == 0)
            {
                return false;//no included folder, means nothing excluded
            }

            foreach (RestoreItem ef in ExcludedItems)
            {
                if (string.Compare(RelPath, ef.ItemPath, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }




        public bool Delete()
        {
            // The key pairs the item path with the restore task id, mirroring Save.
            CSSettings.DeleteCloudUserSetting(this.ItemPath, "restore_item-" + this.mRTaskId, false);
            
            return true;
        }

        public bool Save(bool ForceSync)
        {
            string result = GetString();
            bool success;
            success = CSSettings.AddOrUpdateCloudUserSetting(this.ItemPath, result, "restore_item-" + this.mRTaskId, ForceSync);
            return success;
        }

        public static RestoreItem FromString(string rtid, string s)
        {
            RestoreItem ri = FromString<RestoreItem>(s);
            if (ri != null)
            {
                ri.mRTaskId = rtid;
            }
            return ri;
        }






        public string GetString()
        {
            // DefaultValueHandling.Ignore leaves out null strings and a false IsFolder, which then
            // come back as their defaults on load.
            string result = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented,
                                        new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore });

            // Text longer than 5000 characters is compressed and marked with a "GZIP" prefix.
            // FromString checks for that prefix to know it must decompress first.
            if (result.Length > 5000)
            {
                result = "GZIP" + StringCompressor.ZipToString(result);
            }

            return result;
        }



        public static T FromString<T>(string s)
        {

            // Uncompressed JSON starts with "{", so it never matches the marker. The four marker
            // characters are stripped before unzipping, and a null string would throw.
            if (s.StartsWith("GZIP"))
            {
                s = StringCompressor.UnzipFromString(s.Substring(4));
            }
            return JsonConvert.DeserializeObject<T>(s);
        }

    }

}
