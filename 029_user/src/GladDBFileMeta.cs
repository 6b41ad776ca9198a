/*
 * Keeps per-file metadata strings, one per tag, in the xaf_FileMeta table, keyed by storage type,
 * bucket and two hashes taken from the path: one of the containing folder and one of the file
 * name. The first use of the class reads a config switch and checks the table, creating it if it
 * is missing. The result is stored in m_Enabled, which most public methods check before doing
 * anything. Writes go through this class's own connection, each tag as a
 * select-then-update-or-insert inside a transaction; reads are handed to GladReadOnlyLogginDB.
 * Copy and move helpers rebuild the keys for a destination path or folder and rewrite the rows
 * there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceModel;
using System.Data;
using System.Data.Common;
using System.Configuration;
using userlib;


namespace user {
    /// <summary>
    /// Static-only helper over the GladLogginDB base, which supplies the connection, command and
    /// parameter helpers used below.
    /// </summary>
    public class GladDBFileMeta : GladLogginDB
    {
        /// <summary>
        /// Private, so the class cannot be instantiated; every member is static.
        /// </summary>
        private GladDBFileMeta()
        {
        }

        /// <summary>
        /// This is evaluated once when the type initializes, so the table check, and the schema
        /// creation if the table is missing, runs the first time the class is used. The
        /// DisableDBFileMeta setting is consulted here through GetEnabled.
        /// </summary>
        public static bool m_Enabled = GetEnabled();

        public static bool GetEnabled()
        {
            // A missing setting leaves the feature on, so disabling it needs an explicit value.
            String v = ConfigurationManager.AppSettings["DisableDBFileMeta"];
            GladTrace.WriteLine("[FileMeta]DisableDBFileMeta:" + v);
            // The comparison ignores case, so "True" or "TRUE" also disables the feature; any
            // other value, such as "1" or "yes", leaves it enabled.
            if (!string.IsNullOrEmpty(v) && string.Compare(v, "true", true) == 0)
                return false;

            // Enabled means the table exists, either already or after the schema step inside
            // TableExists succeeded.
            return TableExists();
        }

        public static void InitializeSchema()
        {
            // Builds the schema manager on the shared m_Database from the base class and creates
            // only the file-meta table.
            GladDBSchemaMgr DBSchemaMgr = new GladDBSchemaMgr(m_Database);
            DBSchemaMgr.InitializeFileMetaTable();
        }

        public static bool TableExists()
        {
            // The database version check runs before the table lookup on every call.
            VerifyDBVer();
            if(TableExists("xaf_FileMeta")) return true;
            // The table is created only when the first lookup misses. The second lookup decides
            // the result, so a failed creation yields false and leaves the feature disabled.
            InitializeSchema();
            return TableExists("xaf_FileMeta");
        }

        public static bool AddOrUpdateFileMeta(String StorageType, String Bucket, String path, String Meta, String Tag)
        {
            string ContainerHash = null;
            string FileNameHash = null;
            
            if (m_Enabled == false) {
                // The path has not been parsed yet, so both hashes show as empty in this trace
                // line.
                GladTrace.WriteLine("[FileMeta][AddOrUpdateFileMeta][not enabled]:" + StorageType + "," + Bucket + "," + Tag + "," + path+","+ContainerHash + "," + FileNameHash + "," + Meta);
                return false;
            }

            // For example, "a/b/c.txt" gives the hash of "a/b" as the container key and the hash
            // of "c.txt" as the file key.
            ContainerHash = ParsePathAsHash(path, out FileNameHash);
            GladTrace.WriteLine("[FileMeta][AddOrUpdateFileMeta]:" + StorageType + "," + Bucket + "," + Tag + "," + path+","+ContainerHash + "," + FileNameHash + "," + Meta);
            // Runs on its own connection and transaction, so the row is committed before this
            // returns.
            return InternalAddOrUpdateFileMeta(StorageType, Bucket, ContainerHash, FileNameHash, Meta, Tag);
        }

        /// <summary>
        /// Removes the row for a single tag of the file. A missing row is not an error and still
        /// returns true.
        /// </summary>
        public static bool DeleteFileMeta(String StorageType, String Bucket, String path,String Tag)
        {
            string ContainerHash = null;
            string FileNameHash = null;
            if (m_Enabled == false)
                return false;

            ContainerHash = ParsePathAsHash(path, out FileNameHash);

            GladTrace.WriteLine("[FileMeta][DeleteFileMeta]:" + StorageType + "," + Bucket + "," + Tag + "," + path);

            try
            {
                using (DbCommand DBCmd = CreateDBCmd("DELETE From xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash AND Tag=@Tag "))
                {
                    DBCmd.CommandType = CommandType.Text;
                    AddParameter(DBCmd, "StorageType", StorageType);
                    AddParameter(DBCmd, "Bucket", Bucket);
                    AddParameter(DBCmd, "ContainerHash", ContainerHash);
                    AddParameter(DBCmd, "FileNameHash", FileNameHash);
                    AddParameter(DBCmd, "Tag", Tag);
                    ExecuteNonQuery(DBCmd);
                }

                return true;
            }
            catch(Exception)
            {
                // Any database exception is swallowed and reported only as false, with no trace
                // line.
                return false;
            }
        }

        /// <summary>
        /// Same key as DeleteFileMeta but without the Tag filter, so every tag stored for the file
        /// is removed.
        /// </summary>
        public static bool DeleteFileAllMeta(String StorageType, String Bucket, String path)
        {
            string ContainerHash = null;
            string FileNameHash = null;
            if (m_Enabled == false)
                return false;
            ContainerHash = ParsePathAsHash(path, out FileNameHash);

            GladTrace.WriteLine("[FileMeta][DeleteAllFileMeta]:" + StorageType + "," + Bucket + "," + path);

            try
            {
                using (DbCommand DBCmd = CreateDBCmd("DELETE From xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash "))
                {
                    DBCmd.CommandType = CommandType.Text;
                    AddParameter(DBCmd, "StorageType", StorageType);
                    AddParameter(DBCmd, "Bucket", Bucket);
                    AddParameter(DBCmd, "ContainerHash", ContainerHash);
                    AddParameter(DBCmd, "FileNameHash", FileNameHash);
                    ExecuteNonQuery(DBCmd);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Replaces the destination's metadata with the source's. The destination is cleared first,
        /// then the source's tags are read and written one by one under the destination key.
        /// </summary>
        public static bool CopyFileMetas(String StorageType, String Bucket, String path,string DstPath)
        {
            if (m_Enabled == false)
                return false;

            GladTrace.WriteLine("[FileMeta][CopyFileMetas]:" + StorageType + "," + Bucket + "," + path + "," + DstPath);

            // A trailing slash is trimmed so "dir/" is keyed like "dir": container "/" and file
            // name "dir". A lone "/" is left as it is.
            if (DstPath.EndsWith("/") && DstPath.Length>1)
                DeleteFileAllMeta(StorageType, Bucket, DstPath.Substring(0,DstPath.Length-1));
            else
                DeleteFileAllMeta(StorageType, Bucket, DstPath);

            // Read after the delete, so copying a path onto itself clears its tags before they are
            // read back.
            List<NamedValue> Rst = GetFileMetas(StorageType, Bucket, path);
            // With no source tags the destination stays cleared and the call still counts as
            // success.
            if (Rst == null || Rst.Count == 0)
                return true;


            string DstContainerHash = null;
            string DstFileNameHash = null;
            // The destination is hashed with the same trailing slash trimming as the delete
            // above, so the tags land on the file that was cleared.
            DstContainerHash = ParsePathAsHash((DstPath.EndsWith("/") && DstPath.Length>1) ? DstPath.Substring(0,DstPath.Length-1) : DstPath, out DstFileNameHash);


            // Each NamedValue carries the tag as Name and the metadata as Value. Each one is
            // written in its own transaction.
            foreach (NamedValue NV in Rst){
                InternalAddOrUpdateFileMeta(StorageType, Bucket, DstContainerHash, DstFileNameHash, NV.Value, NV.Name);
            }

            return true;
        }


        /// <summary>
        /// Moves every row whose container hash equals OldContainerHash to NewContainerHash with
        /// one UPDATE. Only entries directly in that folder match, because deeper entries carry the
        /// hash of their own folder path. Unlike its callers, this method does not check m_Enabled.
        /// </summary>
        public static bool UpdateFolderMetas(String StorageType, String Bucket, string OldContainerHash, string NewContainerHash)
        {
            GladTrace.WriteLine("[FileMeta][UpdateFolderMetas]:" + StorageType + "," + Bucket + "," + OldContainerHash+","+NewContainerHash);

            try
            {
                using (DbCommand DBCmd = CreateDBCmd("UPDATE xaf_FileMeta SET ContainerHash=@NewContainerHash WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@OldContainerHash"))
                {
                    DBCmd.CommandType = CommandType.Text;
                    AddParameter(DBCmd, "StorageType", StorageType);
                    AddParameter(DBCmd, "Bucket", Bucket);
                    AddParameter(DBCmd, "NewContainerHash", NewContainerHash);
                    AddParameter(DBCmd, "OldContainerHash", OldContainerHash);
                    ExecuteNonQuery(DBCmd);
                }
                return true;
            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("[FileMeta][UpdateFolderMetas]:" + StorageType + "," + Bucket + "," + OldContainerHash + "," + NewContainerHash + "," + excep.ToString());
            }
            // False is returned on the failure path.
            return false;
        }



        /// <summary>
        /// Copies or moves the metadata of entries directly inside a folder to another folder.
        /// Update true rewrites the existing rows in place; false inserts or updates copies under
        /// the new container hash.
        /// </summary>
        public static bool CopyFolderMetas(String StorageType, String Bucket, String path, String DstPath, bool Update)
        {
            if (m_Enabled == false)
                return false;
            GladTrace.WriteLine("[CopyFolderMetas]:" + StorageType + "," + Bucket + "," + path + "," + DstPath);
            string OldContainerHash=null;
            string NewContainerHash=null;

            // One trailing slash is removed from each path, so "docs/" and "docs" hash the same.
            if (path.EndsWith("/"))
                path=path.Substring(0,path.Length-1);

            if (DstPath.EndsWith("/"))
                DstPath=DstPath.Substring(0,DstPath.Length-1);

            // After trimming, the root "/" becomes empty. It is mapped back to "/" so root entries
            // use the same container key as ParsePathAsHash gives a slash-free path.
            if (string.IsNullOrEmpty(path))
                OldContainerHash = HashString("/");
            else
                OldContainerHash = HashString(path);

            if (string.IsNullOrEmpty(DstPath))
                NewContainerHash = HashString("/");
            else
                NewContainerHash = HashString(DstPath);

            // The move path returns straight away and does not read the source rows first.
            if (Update)
                return UpdateFolderMetas(StorageType, Bucket, OldContainerHash, NewContainerHash);


            // The trimmed folder path, not its hash, is passed to the read-only lookup.
            List<GladDBFileMetaItem> Metas = GladReadOnlyLogginDB.GetFolderMetas(StorageType,Bucket,path);
            if (Metas == null || Metas.Count == 0)
                return true;

            // All copies share one connection and one transaction, committed once after the loop.
            try {
                using (GladDataBaseConnection dbConn = GladLogginDB.GetDbConnection()) {
                    using (DbTransaction DbT = dbConn.StartTranscation()) {
                        foreach (GladDBFileMetaItem item in Metas) {
                            InternalAddOrUpdateFileMeta(dbConn, DbT, StorageType, Bucket, NewContainerHash, item.FileNameHash, item.Meta, item.Tag);
                        }
                        DbT.Commit();
                    }
                }
                return true;
            } catch (Exception ) {                
            }
            // Reached only when the connection, the transaction or the commit throws.
            return false;
        }

        /// <summary>
        /// Upserts one tag on a connection and transaction the caller supplies; the caller must
        /// commit. Errors are traced and turned into false, so the caller's loop keeps running.
        /// </summary>
        public static bool InternalAddOrUpdateFileMeta(GladDataBaseConnection dbConn, DbTransaction DbT, String StorageType, String Bucket, String ContainerHash, String FileNameHash, String Meta, String Tag)
        {
            GladTrace.WriteLine("[FileMeta][InternalAddOrUpdateFileMeta]:" + StorageType + "," + Bucket + "," + Tag + "," + ContainerHash + "," + FileNameHash);
            try {
                bool found = false;
                using (DbCommand DBCmd = CreateDBCmd("SELECT * FROM xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash AND Tag=@Tag")) {
                    AddParameter(DBCmd, "StorageType", StorageType);
                    AddParameter(DBCmd, "Bucket", Bucket);
                    AddParameter(DBCmd, "ContainerHash", ContainerHash);
                    AddParameter(DBCmd, "FileNameHash", FileNameHash);
                    AddParameter(DBCmd, "Tag", Tag);
                    
                    // The select runs inside the caller's transaction, so rows already written
                    // earlier in that transaction are seen.
                    DataTable DT = GetData(dbConn, DbT, DBCmd);
                    if (null != DT && null != DT.Rows && DT.Rows.Count != 0)
                        found = true;
                }

                // If a row exists only Meta is overwritten. The five key columns identify at most
                // the row that was found.
                if (found) {
                    using (DbCommand DBCmd = CreateDBCmd("Update xaf_FileMeta SET Meta=@Meta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash AND Tag=@Tag")) {
                        AddParameter(DBCmd, "Meta", Meta);
                        AddParameter(DBCmd, "StorageType", StorageType);
                        AddParameter(DBCmd, "Bucket", Bucket);
                        AddParameter(DBCmd, "ContainerHash", ContainerHash);
                        AddParameter(DBCmd, "FileNameHash", FileNameHash);
                        AddParameter(DBCmd, "Tag", Tag);

                        ExecuteNonQuery(dbConn, DbT, DBCmd);
                    }
                } else {
                    using (DbCommand DBCmd = CreateDBCmd("INSERT INTO xaf_FileMeta (StorageType, Bucket, ContainerHash,FileNameHash, Meta, Tag) Values (@StorageType, @Bucket, @ContainerHash ,@FileNameHash, @Meta,@Tag)")) {
                        AddParameter(DBCmd, "StorageType", StorageType);
                        AddParameter(DBCmd, "Bucket", Bucket);
                        AddParameter(DBCmd, "ContainerHash", ContainerHash);
                        AddParameter(DBCmd, "FileNameHash", FileNameHash);
                        AddParameter(DBCmd, "Meta", Meta);
                        AddParameter(DBCmd, "Tag", Tag);

                        ExecuteNonQuery(dbConn, DbT, DBCmd);
                    }
                }
                return true;
            } catch (Exception excep) {
                // Only the exception message is traced, not the stack.
                GladTrace.WriteLine("[InternalAddOrUpdateFileMeta], excep:" + StorageType + "," + Bucket + "," + Tag + "," + ContainerHash + "," + FileNameHash + "," + excep.Message);
            }

            return false;
        }        



        /// <summary>
        /// Standalone form of the upsert. It opens its own connection and transaction and commits,
        /// so each call is atomic on its own. Callers that loop over tags get one transaction per
        /// tag.
        /// </summary>
        public static bool InternalAddOrUpdateFileMeta(String StorageType, String Bucket, String ContainerHash, String FileNameHash, String Meta, String Tag)
        {
            GladTrace.WriteLine("[FileMeta][InternalAddOrUpdateFileMeta]:" + StorageType + "," + Bucket + "," + Tag + "," + ContainerHash + "," + FileNameHash);
            try {
                using (GladDataBaseConnection dbConn = GladLogginDB.GetDbConnection()) {
                    using (DbTransaction DbT = dbConn.StartTranscation()) {
                        bool found = false;
                        using (DbCommand DBCmd = CreateDBCmd("SELECT * FROM xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash AND Tag=@Tag")) {
                            AddParameter(DBCmd, "StorageType", StorageType);
                            AddParameter(DBCmd, "Bucket", Bucket);
                            AddParameter(DBCmd, "ContainerHash", ContainerHash);
                            AddParameter(DBCmd, "FileNameHash", FileNameHash);
                            AddParameter(DBCmd, "Tag", Tag);

                            DataTable DT = GetData(dbConn, DbT, DBCmd);
                            if (null != DT && null != DT.Rows && DT.Rows.Count != 0)
                                found = true;
                        }

                        if (found) {
                            using (DbCommand DBCmd = CreateDBCmd("Update xaf_FileMeta SET Meta=@Meta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash AND Tag=@Tag")) {
                                AddParameter(DBCmd, "Meta", Meta);
                                AddParameter(DBCmd, "StorageType", StorageType);
                                AddParameter(DBCmd, "Bucket", Bucket);
                                AddParameter(DBCmd, "ContainerHash", ContainerHash);
                                AddParameter(DBCmd, "FileNameHash", FileNameHash);
                                AddParameter(DBCmd, "Tag", Tag);

                                ExecuteNonQuery(dbConn, DbT, DBCmd);
                            }
                        } else {
                            using (DbCommand DBCmd = CreateDBCmd("INSERT INTO xaf_FileMeta (StorageType, Bucket, ContainerHash,FileNameHash, Meta, Tag) Values (@StorageType, @Bucket, @ContainerHash ,@FileNameHash, @Meta,@Tag)"))
                            {
                                AddParameter(DBCmd, "StorageType", StorageType);
                                AddParameter(DBCmd, "Bucket", Bucket);
                                AddParameter(DBCmd, "ContainerHash", ContainerHash);
                                AddParameter(DBCmd, "FileNameHash", FileNameHash);
                                AddParameter(DBCmd, "Meta", Meta);
                                AddParameter(DBCmd, "Tag", Tag);

                                ExecuteNonQuery(dbConn, DbT, DBCmd);
                            }
                        }

                        // The commit is reached only if the select and the write both succeeded.
                        // An exception skips it and returns false.
                        DbT.Commit();
                    }
                }

                return true;
            } catch (Exception excep) {
                GladTrace.WriteLine("[InternalAddOrUpdateFileMeta], excep:" + StorageType + "," + Bucket + "," + Tag + "," + ContainerHash + "," + FileNameHash + "," + excep.Message);
            }

            return false;
        }


        public static List<NamedValue> GetFileMetas(String StorageType, String Bucket, String path)
        {
            // Null, not an empty list, signals the feature is off. CopyFileMetas treats both the
            // same.
            if (m_Enabled == false)
                return null;

            GladTrace.WriteLine("[FileMeta][GetFileMeta]:" + StorageType + "," + Bucket + ",," + path);
            // The path is passed through unhashed; the read-only layer builds its own key.
            return GladReadOnlyLogginDB.GetFileMetas(StorageType, Bucket, path);
        }
        
        public static string GetFileMeta(String StorageType, String Bucket, String path, string Tag)
        {
            if (m_Enabled == false)
                return null;

            GladTrace.WriteLine("[FileMeta][GetFileMeta]:" + StorageType + "," + Bucket + "," + Tag + "," + path);
            return GladReadOnlyLogginDB.GetFileMeta(StorageType, Bucket,path,Tag);
        }        


        /// <summary>
        /// Returns null when disabled. Otherwise it forwards the Container and Tag to the read-only
        /// layer unchanged.
        /// </summary>
        public static Dictionary<string, string> GetFolderMetas(String StorageType, String Bucket, string Container, string Tag)
        {
            if (m_Enabled == false)
                return null;

            return GladReadOnlyLogginDB.GetFolderMetas(StorageType, Bucket, Container, Tag);
        }       


        /// <summary>
        /// Hashes the UTF-8 bytes of s with AccessTicket.MD5ComputeHash and turns each byte into
        /// two uppercase hex digits with the dashes removed. s must not be null.
        /// </summary>
        public static string HashString(String s)
        {
            Byte[] ba = AccessTicket.MD5ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
            return BitConverter.ToString(ba).Replace("-", "");
        }
        /// <summary>
        /// Splits at the last '/': "a/b/c.txt" gives container "a/b" and file "c.txt", and "c.txt"
        /// alone gives container "/". A trailing slash leaves an empty file name, which is why
        /// callers trim it first. path must not be null.
        /// </summary>
        static string ParsePathAsHash(string path,out string FileNameHash)
        {
            string ContainerPath = null;
            string FileName = null;

            int index = path.LastIndexOf('/');
            if (index == -1)
            {
                ContainerPath = "/";
                FileName = path;
            }
            else
            {
                ContainerPath = path.Substring(0, index);
                FileName = path.Substring(index+1);
            }

            FileNameHash = HashString(FileName);
            return HashString(ContainerPath);
        }
 
    }
}
