/*
 * Stores cloud file metadata in ten local tables and picks a table for each item by a
 * case-insensitive hash of its container path. Every public method finds the table for the item's
 * container, locks that table object for the call and delegates to it. Items of one folder
 * therefore always share a table, and calls on different tables can run in parallel. Initialize
 * must run before any other call. AddOrUpdateFileItem merges cloud or upload results into a record
 * without overwriting local edits, and changes to the uploading flag are passed on to the badge
 * monitor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using user;

namespace PelleNex
{
    /// <summary>
    /// cloud drive file system metadata, test
    /// </summary>
    public class FileSysDB
    {
        static FileSysDBTable[] mFileSysDBTables = null;
        /// <summary>
        /// The table index is the hash modulo this count, so the count determines which table holds
        /// each container's records.
        /// </summary>
        static int mTableCount = 10;

        public static void Initialize()
        {
            mFileSysDBTables = new FileSysDBTable[ mTableCount ];
            for( int i = 0; i < mTableCount; i++ )
            {
                mFileSysDBTables[i] = new FileSysDBTable(i);
                // Schema setup runs only when ClientOSEnv.DotNetOnlyClient is set.
                if(ClientOSEnv.DotNetOnlyClient)
                {
                    mFileSysDBTables[i].InitializeSchema();
                }
            }


        }

        public static void UnInitialize()
        {
            if (mFileSysDBTables == null)
            {
                return;
            }

            foreach (FileSysDBTable t in mFileSysDBTables)
            {
                t.Close();
            }

            mFileSysDBTables = null;


        }



        public static CloudFileInfo GetCloudFileInfo(string FullPath, bool IncludDeleting = false )
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FullPath);
            lock (t)
            {
                CloudFileInfo fi = t.GetCloudFileInfo(FullPath);

                if(fi!=null)
                { 
                    // Records flagged as deleting read as absent unless the caller asks for them,
                    // so a pending delete hides the item from normal lookups.
                    if(fi.Deleting != 0 && !IncludDeleting)
                    {
                        GTrace.TraceI("[FileSysDB][GetInfo][deleting]" + FullPath);
                        fi = null;
                    }
                }
                return fi;
            }
        }

        

        public static List<NamedValue> GetOfflineFolders()
        {
            List<NamedValue> List = new List<NamedValue>();

            // The setting holds one folder per line. Empty lines are skipped, and each folder
            // serves as both name and value.
            string AllOfflineFolders = WOSSettings.GetString("DomainOfflineFolderList");
            if (!String.IsNullOrEmpty(AllOfflineFolders))
            {
                foreach (string s in AllOfflineFolders.Split('\n'))
                {
                    if (!String.IsNullOrEmpty(s))
                    {
                        NamedValue nv = new NamedValue();
                        nv.Name = s;
                        nv.Value = s;

                        List.Add(nv);
                    }
                }

            }

            // Throws if Initialize has not run. Tables are asked in order, and the loop stops
            // right after the first table that is not partitioned. A folder found both in the
            // setting and in a table appears twice.
            foreach( FileSysDBTable tb in mFileSysDBTables )
            {
                List<string> OfflineFolders = null;

                lock( tb )
                {
                    OfflineFolders = tb.GetOfflineFolders();
                }

                if ( OfflineFolders != null )
                {
                    foreach ( string s in OfflineFolders )
                    {
                        NamedValue nv = new NamedValue();
                        nv.Name = s;
                        nv.Value = s;

                        List.Add( nv );
                    }
                }
                if ( !tb.IsPartitioned() )
                {
                    break;
                }
            }

            return List;
        }


        public static bool IsOffline( string FullPath)
        {
            List<NamedValue> OfflineFolders = GetOfflineFolders();
            if(OfflineFolders == null || OfflineFolders.Count == 0)
            {
                return false;
            }

            foreach (NamedValue v  in OfflineFolders)
            {
                // This is a test on whole path parts after trimming "/". It ignores case, and "/ab"
                // does not match an offline folder "/a".
                if( IsUnderFolder(FullPath, v.Name)) 
                {
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Returns the first offline folder that contains the path, checking setting entries before
        /// table entries, or an empty string when none does.
        /// </summary>
        public static string GetOffline(string FullPath)
        {
            List<NamedValue> OfflineFolders = GetOfflineFolders();
            if (OfflineFolders == null || OfflineFolders.Count == 0)
            {
                return "";
            }

            foreach (NamedValue v in OfflineFolders)
            {
                if (IsUnderFolder(FullPath, v.Name))
                {
                    return v.Name;
                }
            }

            return "";

        }

        /// <summary>
        /// Compares after trimming "/" from both ends and ignoring case. For example, "/a/b" is
        /// under "/A" and "/ab" is not, while a folder that is empty or only "/" contains every
        /// path.
        /// </summary>
        private static bool IsUnderFolder(string FullPath, string Folder)
        {
            string p = FullPath.Trim('/');
            string f = Folder.Trim('/');
            if (f.Length == 0)
            {
                return true;
            }
            return p.Equals(f, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(f + "/", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Get dir from local table
        /// 
        /// 
        /// </summary>
        /// <param name="Container"></param>
        /// <returns></returns>
        public static List<CloudFileInfo> ListDir( string Container)
        {
            // Null or empty means the root. Otherwise a trailing "/" is added so the table always
            // receives one form of the container; for example, "/docs" and "/docs/" both become
            // "/docs/".
            if (String.IsNullOrEmpty(Container))
            {
                Container = "/";
            }
            else if (!Container.EndsWith("/"))
            {
                Container += "/";
            }

            FileSysDBTable t = GetFileSysDBTableByContainer( Container );
            lock( t )
            {
                return t.ListDir( Container );
            }
        }


        /// <summary>
        /// Apply remote dir changes based on result of dir and compare with 
        /// local dir result
        /// </summary>
        public static void ApplyDirChanges( string Container, List<CloudFileInfo> OpList)
        {
            // Uses the same normalization as ListDir, so the changes land in the table that
            // ListDir reads.
            if (String.IsNullOrEmpty(Container))
            {
                Container = "/";
            }
            else if (!Container.EndsWith("/"))
            {
                Container += "/";
            }


            FileSysDBTable t = GetFileSysDBTableByContainer( Container );
            lock( t )
            {
                t.ApplyDirChanges( Container, OpList );
            }
        
        }




        //add or update existing record
        //check existence before add
        //called by upload progress.

        /// <summary>
        /// Called after file obtained from cloud
        /// Called after uploaded to cloud.
        /// check if local is dirty. dirty local file will not be overwritten.
        /// </summary>
        public static bool AddOrUpdateFileItem( string FileName, 
            string ETag, UInt64 CreateTime, UInt64 LastUpdateTime, UInt32 FileAttr,  UInt64 FileSize, UInt64 Version, string DTag, UInt32 Perms, byte[] VendorData, bool FromCloud, bool Offlined , UInt32 Uploading )
        {

            GTrace.TraceI("[FileSysDB][set]" + FileName + ", Size:" + FileSize.ToString() + ", uploading:" + Uploading.ToString() + ", perm:" + Perms.ToString() + ", attr:" + FileAttr.ToString());
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);

            lock ( t )
            {
                // The record is looked up once, before any insert, and later branches use this
                // snapshot. For an item inserted just below, fi stays null and the full update
                // runs.
                CloudFileInfo fi = t.GetCloudFileInfo(FileName);

                //the local file did not exist. add it.
                if(fi == null)
                {
                    // A new item is first inserted with zero times and only its attributes and
                    // size, then filled in by UpdateFileItem below.
                    if(!t.InsertFileItem(FileName,0,0,0,FileAttr,FileSize))
                    {
                        return false;
                    }
                }
                else
                {
                    //if same file, but different letter lower and upper case
                    //remove it and insert
                    string tRelName = CloudPath.GetRelName( FileName );
                    // Matches when the stored name differs from the new one only by letter case,
                    // such as a stored "Report.txt" and a given "report.txt". The record is
                    // replaced so the stored name takes the new casing, and the reinsert is tried
                    // only if the delete succeeds.
                    if( String.Compare(fi.RecordName, tRelName, false) != 0 
                        && String.Compare(fi.RecordName, tRelName, true) == 0 )
                    {
                        //delete, then insert
                        if( t.DeleteItem(FileName) && !t.InsertFileItem(FileName, 0, 0, 0, FileAttr, FileSize) )
                        {
                            return false;
                        }
                    }
                }
            

                //if local item is not dirty
                //update. if you are currently allowing write
                if( (fi != null) && (!fi.IsFolder))
                {
                    //new file or dirty or upload. could be new file create, not yet downloaded the server copy
                    if( fi.IsUploading || fi.IsDirty || fi.IsNew )
                    {
                        // A local file that is uploading, dirty or new keeps its metadata, and
                        // only the change version is recorded, so incoming data does not overwrite
                        // local edits that have not been sent.
                        t.UpdateItemChangeVer(FileName, Version);

                        return true;
                    }
                    //it is up to now just downloaded from cloud.
                    else if (FromCloud && (fi.LastModifyTime != LastUpdateTime) &&  FileLockMgr.IsFileLocked(FileName))
                    {
                        t.UpdateItemChangeVer(FileName, Version);
                        return true;
                    }
                }

                // A successful update clears Deleting, so the record becomes visible to lookups
                // again, and sets Uploading from the argument. Vendor data is replaced only when
                // it is given. A failed update returns false.
                if( t.UpdateFileItem(FileName, ETag, CreateTime, LastUpdateTime, FileAttr, FileSize, Version , DTag, Perms, FromCloud) )
                {
                    //new file was full synced
                    GTrace.TraceI("[FileSysDB][set]" + FileName + ", deleteing=0");
                    t.UpdateItemDeleting(FileName, 0);
                    t.UpdateItemUploading( FileName, Uploading );
                    if (VendorData != null)
                    {
                        t.UpdateItemVendorData(FileName, VendorData );
                    }

                    return true;
                }

            }

            return false;
            
        }



        public static bool DeleteFileItem(string FileName)
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);
            lock (t)
            {
                GTrace.TraceI("[FileSysDB][delete]" + FileName );
                return t.DeleteItem(FileName, null, null);
            }

        }


        /// <summary>
        /// cleanup the sub items after purged cached folder
        /// </summary>
        /// <param name="Container"></param>
        /// <returns></returns>
        public static bool  CleanupSubitems( string Container )
        {
            // The trailing "/" gives the same container form, and so the same table, as ListDir.
            if (!Container.EndsWith("/"))
            {
                Container += "/";
            }

            FileSysDBTable t = GetFileSysDBTableByContainer( Container );
            lock( t )
            {
                GTrace.TraceI("[FileSysDB][cleanup]" + Container);
                return t.CleanupSubitems( Container );
            }
        }



        public static bool UpdateItemDeleting(string FileName, UInt32 Deleting)
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);
            lock (t)
            {
                GTrace.TraceI("[FileSysDB][setdelete]" + FileName + "," + Deleting.ToString());
                return t.UpdateItemDeleting(FileName, Deleting);
            }

        }




        /// <summary>
        /// 
        /// 3 states
        /// 1  uploading need be uploaded  -- right after close or write
        /// 0  idle
        /// 2. uploaded, need meta check ---- 
        /// 
        /// 
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="Uploading"></param>
        /// <returns></returns>
        public static bool UpdateItemUploading(string FileName, UInt32 Uploading)
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);

            lock (t)
            {
                GTrace.TraceI("[FileSysDB][setuploading]" + FileName + "," + Uploading.ToString());
                bool ret = t.UpdateItemUploading(FileName, Uploading);

                // The badge monitor is told about the change even when the table update fails.
                // Monitor locks are reentrant, so GetStateByPath locking the same table again
                // inside NotifyChange does not block.
                NotifyChange(FileName, Uploading);
                return ret;
            }
        }

        public static bool UpdateItemOfflineflag(string FileName, UInt32 Flag)
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);
            lock(t)
            {
                GTrace.TraceI("[FileSysDB][UpdateItemOfflineflag]" + FileName + "," + Flag.ToString());
                return t.UpdateItemOfflineflag(FileName,Flag);
            }
        }


        public static bool SetFileBasicInfo(string FileName, UInt64 CreateTime, UInt64 LastUpdateTime, UInt32 FileAttr)
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);

            lock (t)
            {
                GTrace.TraceI("[FileSysDB][setinfo]" + FileName + "," + LastUpdateTime.ToString() + ", attr:" + FileAttr.ToString());
                return t.SetFileBasicInfo(FileName, CreateTime, LastUpdateTime, FileAttr);
            }

        }


        public static bool SyncOnClose(string FileName , 
            Int64 Offset, UInt32 Dirty, UInt32 State, Int64 LastOffset, Int64 Size, Int64 CacheTime)
        {

            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);

            lock (t)
            {
                return t.SyncOnClose(FileName, Offset, Dirty, State, LastOffset, Size, CacheTime);
            }
        }



        public static bool DeleteOfflineFolder(string FileName)
        {
            // Rebuilds the offline setting without the entries equal to FileName, ignoring case.
            // The setting is rewritten only when an entry was removed.
            StringBuilder UpdateList = new StringBuilder("", 1024);
            bool Updated = false;
            string AllOfflineFolders = WOSSettings.GetString("DomainOfflineFolderList");

            if (!String.IsNullOrEmpty(AllOfflineFolders))
            {
                foreach (string s in AllOfflineFolders.Split('\n'))
                {
                    if (!String.IsNullOrEmpty(s))
                    {
                        if (!s.Equals(FileName, StringComparison.OrdinalIgnoreCase))
                        {
                            if (UpdateList.Length > 0)
                            {
                                UpdateList.Append('\n');
                            }
                            UpdateList.Append(s);
                        }
                        else
                        {
                            Updated = true;
                        }
                    }
                }
            }

            if (Updated)
            {
                WOSSettings.SetString("DomainOfflineFolderList", UpdateList.ToString());
            }
            else
            {
                // When no setting entry matched, the item's database record is deleted instead,
                // and the result of that delete is returned.
                Updated = DeleteFileItem(FileName);
            }


            return Updated;
        }

        public static bool UpdateItemCacheTime(string FileName, DateTime cachetime)
        {
            FileSysDBTable t = GetFileSysDBTableByFullPath(FileName);

            lock (t)
            {
                GTrace.TraceI("[FileSysDB][updatecachetime]" + FileName + "," + cachetime.ToLocalTime().ToString());
                // The table stores the time as DateTime ticks, while the trace shows it in local
                // time.
                return t.UpdateItemCacheTime(FileName, cachetime.Ticks);
            }
        }




        private static FileSysDBTable GetFileSysDBTableByFullPath(string FullPath)
        {
            // Items are stored in the table of their container, so all entries of one folder share
            // a table.
            return GetFileSysDBTableByContainer( CloudPath.GetContainer( FullPath ) );
        }

        private static FileSysDBTable GetFileSysDBTableByContainer( string Container)
        {
            uint Hash = 0;

            // The trailing "/" is added before hashing, so "/docs" and "/docs/" pick the same
            // table.
            if (!Container.EndsWith("/") && Container != "/" )
            {
                Container = Container + "/";
            }

            byte[] bytes = Encoding.UTF8.GetBytes( Container );

            for (int i = 0; i < bytes.Length; i++)
            {
                // turn off bit 6 for upper case chars so that
                // lower and upper case chars with the same value
                // are considered identical

                if (bytes[i] >= 65 && bytes[i] <= 90)
                {
                    Hash += bytes[i] + 32u;
                }
                else
                {
                    Hash += bytes[i];
                }
            }



            // Example: "/A/" gives 47 + 97 + 47 = 191 with "A" counted as "a", and 191 % 10 = 1,
            // the same table as "/a/". Only ASCII A to Z fold, and the sum wraps on overflow in
            // the default unchecked context.
            uint x = Hash % (uint)mTableCount;

            return mFileSysDBTables[ x ];
        }

        private static void NotifyChange( string filename, uint uploading)
        {
            uint s = uploading;
            // A non-zero uploading value is passed on unchanged as the state code; for example, 2
            // equals FCB_STATE_SYNCING. For 0, the stored state is read instead, and a stored
            // cached state is reported as syncing.
            if(s == 0)
            {
                s = GetStateByPath(filename);
                if(s == FCBState.FCB_STATE_CACHED)
                {
                    s = FCBState.FCB_STATE_SYNCING;
                }
            }

            ClientFileSystem.mBadgeMonitor.AddChange(filename, s);

        }


        private static uint GetStateByPath(string FullPath )
        {

            FileSysDBTable t = GetFileSysDBTableByFullPath(FullPath);
            lock (t)
            {
                GTrace.TraceI("[FileSysDB][statebyfullpath]" + FullPath);
                return t.GetStateByPath(FullPath);
            }



         }
    }
}
