/*
 * Keeps per-file sync metadata for one partition in a FileSysFiles table, using a database handle
 * fetched by partition number. The constructor binds that handle, and on a fresh sqlite store
 * InitializeSchema must run before the other calls so the table and its indexes exist. Read
 * methods turn rows into CloudFileInfo objects through one shared mapper. Write methods run single
 * parameterized INSERT, UPDATE or DELETE statements keyed by the full file name. ApplyDirChanges
 * replays a batch of directory changes inside one transaction by handing its connection and
 * transaction handle to the write helpers that accept them. Most public methods catch exceptions,
 * log them and return null, 0 or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Runtime;
using System.Runtime.ConstrainedExecution;

namespace PelleNex
{
    /// <summary>
    /// One instance wraps one partition and caches no rows, so every call goes straight to the
    /// database.
    /// </summary>
    public class FileSysDBTable
    {
        /// <summary>
        /// Database handle for this partition; set to null by Close.
        /// </summary>
        CSDatabaseInterface mDB;

        /// <summary>
        /// Partition number, kept only so trace messages can say which partition a lookup failed
        /// in.
        /// </summary>
        int mPartNo;
        /// <summary>
        /// Each partition number gets its own database from ClientOSEnv, so two instances with
        /// different numbers never share rows.
        /// </summary>
        public FileSysDBTable(int PartNo)
        {
            mPartNo = PartNo;
            mDB = ClientOSEnv.GetFileSysDB(PartNo);
        }

        /// <summary>
        /// After this, calls wrapped in try/catch hit a NullReferenceException, which they catch,
        /// so they return null, 0 or false. InitializeSchema and IsPartitioned have no catch and
        /// throw instead.
        /// </summary>
        public void Close()
        {
            mDB = null;
        }
        /// <summary>
        /// Safe to call more than once: the table is created only when it is missing and every
        /// index uses IF NOT EXISTS.
        /// </summary>
        public void InitializeSchema()
        {
            GTrace.TraceI("[FilsSysDB]Initial schema:" + mPartNo.ToString());

            if (!mDB.TableExists("FileSysFiles"))
            {
                // The CREATE TABLE runs only for sqlite, so on any other database type the table
                // must already exist before the index statements below.
                if (mDB.Type == CSDBType.sqlite)
                {
                    // FileName and Container use NOCASE collation, so the lookups below that
                    // compare them with = ignore letter case.
                    mDB.ExecuteCmd("CREATE TABLE FileSysFiles(FileName TEXT COLLATE NOCASE, State INTEGER, RunTimeData INTEGER, Dirty INTEGER, Flag INTEGER, UpdateTime Text, SyncedOffset INTEGER, Uploading INTEGER, NewFile INTEGER,ETag INTEGER, ETagUpdateTime Text, Deleting INTEGER, CreateTime INTEGER,LastUpdate INTEGER, FileAttr INTEGER, FileSize INTEGER, Container TEXT COLLATE NOCASE,UpdateTick INTEGER, CloudSize INTEGER, Perms INTEGER, DETag INTERGER, VendorData BLOB, Offline INTEGER, ChangeVer INTEGER, CacheDirty INTEGER, CacheTime INTEGER)");
                }
            }
            // These indexes cover the columns that the queries in this class filter on (FileName,
            // Container, Offline) plus the Uploading, Dirty and RunTimeData combinations. None is
            // unique, so the schema itself does not stop two rows from having the same FileName.
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexName ON FileSysFiles(FileName)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexContainer ON FileSysFiles(Container)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexPurge ON FileSysFiles(Uploading, Dirty, RuntimeData)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexWorkingItem ON FileSysFiles(Uploading, Dirty)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexRunTimeData ON FileSysFiles(RuntimeData)");
            mDB.ExecuteCmd("CREATE INDEX IF NOT EXISTS IndexOffline ON FileSysFiles(Offline)");
        }

        /// <summary>
        /// Reports true only for sqlite, the same type that InitializeSchema creates the table for.
        /// </summary>
        public bool IsPartitioned()
        {
            if (mDB.Type == CSDBType.sqlite)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the full names of rows marked Offline=1, which is the flag that
        /// UpdateItemOfflineflag writes. It returns null when the query fails and an empty list
        /// when no row matches, so callers can tell the two cases apart.
        /// </summary>
        public List<string> GetOfflineFolders()
        {
            try
            {
                List<string> DirList = new List<string>();
                DataTable Tb = mDB.GetData("Select FileName from FileSysFiles WHERE Offline=1");
                if (Tb == null)
                {
                    GTrace.TraceI("[GetOfflineFolders]null table");
                    // A null table means GetData could not produce a result, so this is reported
                    // as a failure (null) and not as an empty list.
                    return null;
                }
                if (Tb.Rows == null)
                {
                    GTrace.TraceI("[GetOfflineFolders]null rows");
                    return null;
                }
                foreach (DataRow dr in Tb.Rows)
                {
                    try
                    {
                        // A FileName that is not a string, such as DBNull, makes this cast throw.
                        // The inner catch logs it and skips only that row.
                        string fname = (string)dr["FileName"];
                        DirList.Add(fname);
                    }
                    catch (Exception ex)
                    {
                        GTrace.TraceI("[filesys][getoffline]ex:" + ex.ToString());
                    }
                }
                return DirList;
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][LA]ex:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Lists the rows whose Container column equals the argument. InsertFileItem stores the
        /// container with a trailing slash, so the argument must be given in that form to match.
        /// </summary>
        public List<CloudFileInfo> ListDir(string Container)
        {
            try
            {
                DbCommand cmd = null;
                // Select * is needed because the row mapper reads most of the columns by name.
                cmd = mDB.CreateDBCmd("Select *  from FileSysFiles where Container=@Container");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Container", Container);
                    DataTable Tb = mDB.GetData(cmd);
                    if (Tb == null)
                    {
                        GTrace.TraceI("[ListDir]null table");
                        return null;
                    }
                    if (Tb.Rows == null)
                    {
                        GTrace.TraceI("[ListDir]null rows");
                        return null;
                    }
                    List<CloudFileInfo> SubList = new List<CloudFileInfo>();
                    foreach (DataRow dr in Tb.Rows)
                    {
                        try
                        {
                            // A row that fails to map is logged and skipped, so the list can be
                            // shorter than the number of rows in the table.
                            CloudFileInfo SubItem = GetCloudFileInfoFromDateRow(dr);
                            if (SubItem != null)
                            {
                                SubList.Add(SubItem);
                            }

                        }
                        catch (Exception ex)
                        {
                            GTrace.TraceI("[FileSysDBTable][GetCloudItem]ex:" + ex.ToString());
                        }
                    }
                    return SubList;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][ListDir]ex:" + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// The whole batch shares one connection and one transaction. Each helper catches its own
        /// exceptions and returns false, and that return value is ignored here, so one failing item
        /// does not stop the loop or the EndTranscation call.
        /// </summary>
        public void ApplyDirChanges(string Container, List<CloudFileInfo> OpList)
        {
            // An empty or null batch is logged as an error and nothing is opened.
            if (OpList == null || OpList.Count == 0)
            {
                GTrace.TraceE("[FileSysDB][ApplyDirChanges]" + Container + ", empty");
                return;
            }
            try
            {
                using (CSDataBaseConnection Conn = mDB.GetDbConnection())
                {
                    // Nested using blocks dispose the transaction handle before the connection. If
                    // an exception escapes the loop, EndTranscation is skipped and only disposal
                    // runs.
                    using (IDisposable DbT = Conn.StartTranscation())
                    {
                        foreach (CloudFileInfo ci in OpList)
                        {

                            // Rows are keyed by container plus relative name. For example,
                            // Container "/docs/" and RecordName "a.txt" give "/docs/a.txt", which
                            // the mapper turns back into "a.txt" through CloudPath.GetRelName.
                            string ComFileName = Container + ci.RecordName;
                            switch (ci.Operation)
                            {
                                case CloudInfoOps.delete:
                                    GTrace.TraceI("[FileSysDB][ApplyDirChanges][delete]" + ComFileName);
                                    DeleteItem(ComFileName, Conn, DbT);
                                    break;
                                // An add runs two statements. The insert creates the row with its
                                // fixed defaults, and the update then overwrites ETag, times,
                                // attributes, size and Perms with the cloud values.
                                case CloudInfoOps.add:
                                    GTrace.TraceI("[FileSysDB][ApplyDirChanges][add]" + ComFileName + "," + ci.Size.ToString() + "," + ci.Perms.ToString() + "," + ci.LastModifyTime.ToString() + "," + ci.dwFileAttributes.ToString());
                                    InsertFileItem(ComFileName, ci.State, ci.Dirty, ci.Flag, ci.dwFileAttributes, ci.Size, Conn, DbT);
                                    UpdateFileItem(ComFileName, ci.ETagStr, ci.CreationTime, ci.LastModifyTime, ci.dwFileAttributes, ci.Size, ci.ChangeVer, ci.ETagStr, ci.Perms, true, Conn, DbT);
                                    break;
                                // An update also clears Deleting to 0, so an item that was marked
                                // for deletion and then reported again by the cloud is kept.
                                // Operations other than delete, add and update fall through the
                                // switch and are ignored.
                                case CloudInfoOps.update:
                                    GTrace.TraceI("[FileSysDB][ApplyDirChanges][update]" + ComFileName + "," + ci.dwFileAttributes.ToString());
                                    UpdateFileItem(ComFileName, ci.ETagStr, ci.CreationTime, ci.LastModifyTime, ci.dwFileAttributes, ci.Size, ci.ChangeVer, ci.ETagStr, ci.Perms, true, Conn, DbT);
                                    UpdateItemDeleting(ComFileName, 0, Conn, DbT);
                                    break;
                            }
                        }
                        // Called only after every item has been processed, so the batch is
                        // committed as one unit.
                        Conn.EndTranscation(DbT);
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDB][ApplyDirChanges]ex:" + Container + "," + ex.ToString());
            }
        }

        /// <summary>
        /// If more than one row shares the name, only the first row returned is mapped.
        /// </summary>
        public CloudFileInfo GetCloudFileInfo(string FileName)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("Select * from FileSysFiles where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    DataTable Tb = mDB.GetData(cmd);
                    if (Tb == null)
                    {
                        GTrace.TraceI("[GetCloudFileInfo]null table:" + FileName + "," + mPartNo.ToString());
                        return null;
                    }
                    if (Tb.Rows == null || Tb.Rows.Count == 0)
                    {
                        GTrace.TraceI("[GetCloudFileInfo]no rows:" + FileName + "," + mPartNo.ToString());
                        return null;
                    }
                    return GetCloudFileInfoFromDateRow(Tb.Rows[0]);
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][GetCloudFileInfo]ex:" + FileName + "," + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Returns 0 for a missing row, a null table, a value that cannot be parsed and any
        /// exception, so a stored State of 0 cannot be told apart from these failures.
        /// </summary>
        public uint GetStateByPath(string FileName)
        {
            try
            {
                DbCommand cmd = mDB.CreateDBCmd("Select State from FileSysFiles where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    DataTable Tb = mDB.GetData(cmd);
                    if (Tb == null)
                    {
                        GTrace.TraceI("[GetStateByPath] null table: " + FileName + "," + mPartNo.ToString());
                        return 0;
                    }
                    if (Tb.Rows == null || Tb.Rows.Count == 0)
                    {
                        GTrace.TraceI("[GetStateByPath] no rows: " + FileName + "," + mPartNo.ToString());
                        return 0;
                    }
                    // Parsing goes through ToString, so a DBNull (which becomes "") or a negative
                    // value fails TryParse and gives 0.
                    if (uint.TryParse(Tb.Rows[0]["State"].ToString(), out uint state))
                    {
                        return state;
                    }
                    GTrace.TraceI("[GetStateByPath] Failed to parse State as integer: " + FileName + "," + mPartNo.ToString());
                    return 0;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][GetStateByPath] Exception: " + FileName + "," + ex.ToString());
                return 0;
            }
        }

        /// <summary>
        /// The same value goes into both UpdateTick and ChangeVer. A true result only means no
        /// exception was thrown: the affected-row count is not checked, so an unknown FileName
        /// still returns true.
        /// </summary>
        public bool UpdateItemChangeVer(string FileName, ulong ChangeVer)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET UpdateTick=@UpdateTick, ChangeVer=@ChangeVer where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@ChangeVer", ChangeVer);
                    mDB.AddParameter(cmd, "@UpdateTick", ChangeVer);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemChangeVer]ex:" + ex.Message);
            }
            return false;

        }
        public bool UpdateItemUploading(string FileName, uint Uploading)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Uploading=@Uploading where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Uploading", Uploading);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemUploading]ex:" + ex.Message);
            }
            return false;

        }
        /// <summary>
        /// Writes the Offline flag that GetOfflineFolders filters on, where 1 means the row is
        /// listed.
        /// </summary>
        public bool UpdateItemOfflineflag(string FileName, uint Flag)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Offline=@Offline where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Offline", Flag);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemUploading]ex:" + ex.Message);
            }
            return false;

        }
        public bool UpdateItemCacheTime(string FileName, long CacheTime)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET CacheTime=@CacheTime where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@CacheTime", CacheTime);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateItemCacheTime]ex:" + ex.Message);
            }
            return false;

        }
        /// <summary>
        /// This overload runs outside any transaction. The four-argument overload below is the one
        /// that ApplyDirChanges uses.
        /// </summary>
        public bool UpdateItemDeleting(string FileName, uint Deleting)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Deleting=@Deleting where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Deleting", Deleting);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateItemDeleting]ex:" + ex.Message);
            }
            return false;

        }

        public bool UpdateItemVendorData(string FileName, byte[] VendorData)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET VendorData=@VendorData where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@VendorData", VendorData);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][UpdateItemVendorData]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// When Conn is given, the delete runs inside the caller's transaction, as it does from
        /// ApplyDirChanges. Otherwise it runs on its own.
        /// </summary>
        public bool DeleteItem(string FileName, CSDataBaseConnection Conn = null, IDisposable DbT = null)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("Delete  from FileSysFiles where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    if (Conn != null)
                    {
                        mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    }
                    else
                    {
                        mDB.ExecuteNonQuery(cmd);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][DeleteItem]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Removes the children of one container but keeps any row whose Uploading is not 0, so
        /// entries with an upload in progress survive the cleanup.
        /// </summary>
        public bool CleanupSubitems(string Container)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("Delete from FileSysFiles where Container=@Container AND Uploading=@Uploading");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Container", Container);
                    mDB.AddParameter(cmd, "@Uploading", 0);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][CleanupSubitems]ex:" + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Writes only the creation time, last-update time and attributes. ChangeVer and UpdateTick
        /// are left as they are.
        /// </summary>
        public bool SetFileBasicInfo(string FileName, ulong CreateTime, ulong LastUpdateTime, uint FileAttr)
        {
            try
            {
                DbCommand cmd = null;
                long ChangeVer = DateTime.Now.ToFileTime();
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET  CreateTime=@CreateTime, LastUpdate=@LastUpdate, FileAttr=@FileAttr where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@CreateTime", CreateTime);
                    mDB.AddParameter(cmd, "@LastUpdate", LastUpdateTime);
                    mDB.AddParameter(cmd, "@FileAttr", FileAttr);
                    mDB.AddParameter(cmd, "@ChangeVer", ChangeVer);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][SetFileBasicInfo]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Does not check whether a row with this name already exists. The indexes are not unique,
        /// so inserting the same name twice leaves two rows.
        /// </summary>
        public bool InsertFileItem(string FileName, uint State, uint Dirty, uint Flag, uint FileAttr, ulong FileSize, CSDataBaseConnection Conn = null, IDisposable DbT = null)
        {
            try
            {
                // The new row starts with fixed values: RunTimeData 1, Perms 120, and zero or null
                // for the sync, upload, ETag, Offline and cache columns. Only the parameters get
                // values from the caller.
                string Sql = "INSERT INTO FileSysFiles (FileName, State, RunTimeData, Dirty, Flag, UpdateTime, SyncedOffset, Uploading, NewFile, ETag, ETagUpdateTime, Deleting, CreateTime, LastUpdate, FileAttr, FileSize, Container, UpdateTick, CloudSize, Perms, DETag, VendorData, Offline, ChangeVer, CacheDirty, CacheTime) Values (@FileName,@State,1,@Dirty,@Flag,@UpdateTime,0, 0, 0, 0, null,0, @CreateTime,@LastUpdate, @FileAttr,@FileSize,@Container,0, 0, 120, 0, null, 0, @ChangeVer, 0, 0)";
                DbCommand cmd = null;
                // Container is derived from FileName and not passed in. This keeps it consistent
                // with the equality lookups done by ListDir and CleanupSubitems.
                CloudPath FullRemote = new CloudPath(FileName);

                // One local FILETIME value from the current clock is used for UpdateTime,
                // CreateTime, LastUpdate and ChangeVer, so a new row has all four set to the same
                // value.
                long ChangeVer = DateTime.Now.ToFileTime();
                cmd = mDB.CreateDBCmd(Sql);
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@Flag", Flag);
                    mDB.AddParameter(cmd, "@UpdateTime", ChangeVer);
                    mDB.AddParameter(cmd, "@CreateTime", ChangeVer);
                    mDB.AddParameter(cmd, "@LastUpdate", ChangeVer);
                    mDB.AddParameter(cmd, "@FileAttr", FileAttr);
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@Container", FullRemote.ContainerWithEndSlash);
                    mDB.AddParameter(cmd, "@ChangeVer", ChangeVer);
                    if (Conn != null)
                    {
                        mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    }
                    else
                    {
                        mDB.ExecuteNonQuery(cmd);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][InsertFileItem]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Refreshes a row from cloud metadata. UpdateTick takes the caller's Version, and
        /// ChangeVer takes the current local FILETIME. With Conn it joins the caller's transaction.
        /// </summary>
        public bool UpdateFileItem(string FileName, string ETag, ulong CreateTime, ulong LastUpdateTime, uint FileAttr, ulong FileSize, ulong Version, string DTag, uint Perms, bool FromCloud, CSDataBaseConnection Conn = null, IDisposable DbT = null)
        {
            try
            {
                DbCommand cmd = null;
                long ChangeVer = DateTime.Now.ToFileTime();
                // The textual ETag is reduced to a 64-bit number by GetETagValue, and that number
                // is stored in both ETag and DETag. If that call throws, the catch below returns
                // false and nothing is written.
                ulong Etag = GetETagValue(ETag);
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET ETag=@ETag,ETagUpdateTime=@ETagUpdateTime, CreateTime=@CreateTime, LastUpdate=@LastUpdate, FileAttr=@FileAttr, FileSize=@FileSize, UpdateTick=@UpdateTick, CloudSize=@CloudSize, Perms=@Perms, DETag=@DETag, ChangeVer=@ChangeVer where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@ETag", Etag);
                    // ETagUpdateTime is always overwritten with an empty string.
                    mDB.AddParameter(cmd, "@ETagUpdateTime", "");
                    mDB.AddParameter(cmd, "@CreateTime", CreateTime);
                    mDB.AddParameter(cmd, "@LastUpdate", LastUpdateTime);
                    mDB.AddParameter(cmd, "@FileAttr", FileAttr);
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@UpdateTick", Version);
                    // CloudSize is set equal to FileSize, so right after this update the local and
                    // cloud sizes agree.
                    mDB.AddParameter(cmd, "@CloudSize", FileSize);
                    mDB.AddParameter(cmd, "@Perms", Perms);
                    mDB.AddParameter(cmd, "@DETag", Etag);
                    mDB.AddParameter(cmd, "@ChangeVer", ChangeVer);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    if (Conn != null)
                    {
                        mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    }
                    else
                    {
                        mDB.ExecuteNonQuery(cmd);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateFileItem]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Transaction-bound overload. It always executes through Conn and DbT, which are required
        /// here, unlike the optional ones on DeleteItem.
        /// </summary>
        public bool UpdateItemDeleting(string FileName, uint Deleting, CSDataBaseConnection Conn, IDisposable DbT)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET Deleting=@Deleting where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.AddParameter(cmd, "@Deleting", Deleting);
                    mDB.ExecuteNonQuery(Conn, DbT, cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceE("[FileSysDBTable][UpdateItemDeleting]ex:" + ex.Message);
            }
            return false;

        }

        /// <summary>
        /// Updates size, synced offset, Dirty and State but leaves CacheTime untouched.
        /// </summary>
        public bool SyncOnCloseNoCacheTime(string FileName, long Offset, uint Dirty, uint State, long LastOffset, long FileSize)
        {
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET FileSize=@FileSize, SyncedOffset=@SyncedOffset,   Dirty=@Dirty, State=@State where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@SyncedOffset", Offset);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][SyncOnCloseNoCacheTime]ex:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// A CacheTime of 0 means "keep the stored value". For example, CacheTime 0 goes to
        /// SyncOnCloseNoCacheTime and leaves the column unchanged, while CacheTime 5000 is written
        /// along with the other four columns.
        /// </summary>
        public bool SyncOnClose(string FileName, long Offset, uint Dirty, uint State, long LastOffset, long FileSize, long CacheTime)
        {


            if (CacheTime == 0)
            {

                GTrace.TraceI("[FileSysDBTable][SyncOnCloseNoCacheTime]" + FileName + ", offset:" + Offset.ToString() + ", Dirty:" + Dirty.ToString() + ", State:" + State.ToString() + ", Size:" + FileSize.ToString());
                return SyncOnCloseNoCacheTime(FileName, Offset, Dirty, State, LastOffset, FileSize);
            }
            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("UPDATE FileSysFiles SET FileSize=@FileSize, SyncedOffset=@SyncedOffset,   Dirty=@Dirty, State=@State, CacheTime=@CacheTime where FileName=@FileName");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@FileSize", FileSize);
                    mDB.AddParameter(cmd, "@SyncedOffset", Offset);
                    mDB.AddParameter(cmd, "@Dirty", Dirty);
                    mDB.AddParameter(cmd, "@State", State);
                    mDB.AddParameter(cmd, "@CacheTime", CacheTime);
                    mDB.AddParameter(cmd, "@FileName", FileName);
                    mDB.ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[FileSysDBTable][SyncOnClose]ex:" + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Turns an ETag string into a number. Null or empty gives 0. A "$$" prefix marks a decimal
        /// number: "$$42" gives 42, and "$$-1" is cast to 18446744073709551615. A suffix that is
        /// not a number makes long.Parse throw to the caller.
        /// </summary>
        private ulong GetETagValue(string ETag)
        {
            ulong etag = 0;
            if (string.IsNullOrEmpty(ETag))
            {
                return 0;
            }
            if (ETag.StartsWith("$$"))
            {
                //number
                return (ulong)(long.Parse(ETag.Substring(2)));
            }
            char[] cArr = ETag.ToCharArray();

            for (int i = 0; i < cArr.Length; i++)
            {
                // Computes etag*33 plus the character code, starting from 0. For "ab" this is
                // 0*33+97=97, then 97*33+98=3299. Long strings wrap around modulo 2^64 in the
                // default unchecked context.
                etag = ((etag << 5) + etag) + cArr[i];
            }
            return etag;
        }
        /// <summary>
        /// Shared row mapper for ListDir and GetCloudFileInfo. RecordName is reduced to the name
        /// relative to its container. RunTimeData, UpdateTime, Container, UpdateTick, ChangeVer,
        /// VendorData, CacheDirty and ETagUpdateTime are not copied into the result.
        /// </summary>
        private CloudFileInfo GetCloudFileInfoFromDateRow(DataRow dr)
        {
            CloudFileInfo SubItem = new CloudFileInfo()
            {
                RecordName = CloudPath.GetRelName(dr["FileName"] as string),
                State = DBUtils.SafeConvertToUInt32(dr["State"]),
                Dirty = DBUtils.SafeConvertToUInt32(dr["Dirty"]),
                Flag = DBUtils.SafeConvertToUInt32(dr["Flag"]),
                SyncedOffset = DBUtils.SafeConvertToULong(dr["SyncedOffset"]),
                Uploading = DBUtils.SafeConvertToUInt32(dr["Uploading"]),
                NewFile = DBUtils.SafeConvertToUInt32(dr["NewFile"]),
                ETag = DBUtils.SafeConvertToULong(dr["ETag"]),
                Deleting = DBUtils.SafeConvertToUInt32(dr["Deleting"]),
                CreationTime = DBUtils.SafeConvertToULong(dr["CreateTime"]),
                LastModifyTime = DBUtils.SafeConvertToULong(dr["LastUpdate"]),
                dwFileAttributes = DBUtils.SafeConvertToUInt32(dr["FileAttr"]),
                Size = DBUtils.SafeConvertToULong(dr["FileSize"]),
                CloudSize = DBUtils.SafeConvertToULong(dr["CloudSize"]),
                Perms = DBUtils.SafeConvertToUInt32(dr["Perms"]),
                DETag = DBUtils.SafeConvertToULong(dr["DETag"]),
                Offline = DBUtils.SafeConvertToUInt32(dr["Offline"]),
                CacheTime = DBUtils.SafeConvertToULong(dr["CacheTime"])

            };
            return SubItem;
        }
    }
}
