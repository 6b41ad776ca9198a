/*
 * Serializes work on named objects in two separate ways: an in-process lock that makes threads
 * sharing an ObjectId take turns, and a database-row lock in the xaf_Locks table keyed by owner,
 * object and tag. Lock and Unlock share two static dictionaries, guarded by m_Locks, plus a
 * Monitor on each per-object entry, so Lock must be paired with Unlock on the same thread. DBLock
 * retries AddOrUpdateLockEntry until it wins a row or time runs out, and DBUnlock deletes that row
 * by its lock id. GladDBLockHolder wraps the in-process pair for use in a using block.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;




namespace user
{
    public class GladDBLockMgr : GladLogginDB
    {
        /// <summary>
        /// Set in the static initializer, so the first use of this class checks the schema version
        /// and creates the locks table if it is missing; an exception there surfaces as a
        /// TypeInitializationException.
        /// </summary>
        public static bool m_Enabled = TableExists();
        /// <summary>
        /// Maps each ObjectId to its shared entry, and also serves as the guard object for both
        /// dictionaries.
        /// </summary>
        private static Dictionary<string, GladDBLock> m_Locks = new Dictionary<string, GladDBLock>();
        /// <summary>
        /// Maps each entry's LockId back to the entry, so Unlock can find it by the id that Lock
        /// returned.
        /// </summary>
        private static Dictionary<Guid, GladDBLock> m_GuidLocks = new Dictionary<Guid, GladDBLock>();

        /// <summary>
        /// Keys only on ObjectId: every caller for the same ObjectId gets the same entry and the
        /// same LockId while any holder or waiter remains. Example: A locks "X" (count 1, enters);
        /// B locks "X" (count 2, blocks); A unlocks (count 1, B wakes); B unlocks (count 0, entry
        /// removed).
        /// </summary>
        public static Guid Lock(Guid OwnerGuid, string ObjectId, string Value, string Tag, double Seconds, string HintName)
        {


            Trace.WriteLine("[GIT][DbLock]Lock:" + ObjectId
                + "," + HintName
                );


            GladDBLock dblock = null;
            try
            {
                lock (m_Locks)
                {
                    if (m_Locks.ContainsKey(ObjectId))
                    {
                        dblock = m_Locks[ObjectId];
                    }
                    else
                    {
                        dblock = new GladDBLock();
                        dblock.LockId = Guid.NewGuid();
                        dblock.ObjectId = ObjectId;
                        dblock.m_HintName = HintName;
                        m_Locks[ObjectId] = dblock;
                        m_GuidLocks[dblock.LockId] = dblock;
                    }

                    // Counting before entering the monitor keeps the entry registered while this
                    // thread waits, so a concurrent Unlock cannot drop it and hand a later caller
                    // a different object.
                    dblock.m_RefCount++;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[GIT][DbLock]Lock,excep:" + ObjectId
                + "," + HintName
                + "," + e.Message);

                return Guid.Empty;
            }

            // only one thread per object is allowed
            if (dblock == null)
                return Guid.Empty;

            // Entered outside the dictionary lock so a waiting thread does not stall Lock and
            // Unlock for other objects; it waits with no time limit. Monitor is reentrant, so one
            // thread locking the same ObjectId twice raises the count by two.
            System.Threading.Monitor.Enter(dblock);

            Trace.WriteLine("[GIT][DbLock]Lock, grabbed:" + dblock.LockId
                + "," + HintName
                + "," + ObjectId);


            return dblock.LockId;

        }

        /// <summary>
        /// Returns false for an unknown id. Must run on the thread that called Lock, because
        /// Monitor.Exit requires the caller to own the monitor.
        /// </summary>
        public static bool Unlock(Guid LockId)
        {
            Trace.WriteLine("[GIT][DbLock]UnlLock:" + LockId);

            GladDBLock dblock = null;
            try
            {
                lock (m_Locks)
                {
                    if (!m_GuidLocks.ContainsKey(LockId))
                        return false;

                    dblock = m_GuidLocks[LockId];
                    if (dblock == null)
                        return false;


                    dblock.m_RefCount--;

                    // At zero no thread holds or waits, so the entry is dropped and the next Lock
                    // for this ObjectId creates a fresh one with a new LockId.
                    if (dblock.m_RefCount == 0)
                    {
                        Trace.WriteLine("[DbLock]UnlLock, last:" + LockId + "," + dblock.m_HintName);
                        m_GuidLocks.Remove(LockId);
                        m_Locks.Remove(dblock.ObjectId);
                    }
                    else
                    {
                        Trace.WriteLine("[DbLock]UnlLock:" + LockId + "," + dblock.m_HintName + "," + dblock.m_RefCount);
                    }


                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[DbLock]Unlock,excep:" + LockId + "," + e.Message);
                return false;
            }

            // Released after the dictionary lock is left; this wakes one thread waiting in Lock
            // for the same object.
            System.Threading.Monitor.Exit(dblock);

            return true;
        }


        /// <summary>
        /// Try to lock the database table , if no conflict, then return lock id, otherwise DBLock.EmptyGUID
        /// </summary>
        /// <param name="OwnerGuid"></param>
        /// <param name="ObjectId"></param>
        /// <param name="Value"></param>
        /// <param name="Tag"></param>
        /// <param name="Seconds"></param>
        /// <returns></returns>
        public static Guid DBLock(Guid OwnerGuid, string ObjectId, string Value, string Tag, double Seconds, string HintName)
        {
            // Polls AddOrUpdateLockEntry about every 100 ms until Seconds have passed on the local
            // clock, and an exception only counts as a failed try. With Seconds at zero or below
            // the loop never runs and Guid.Empty returns at once; Seconds = 1 allows at most about
            // ten attempts.
            DateTime EndTime = DateTime.Now.AddSeconds(Seconds);

            Trace.WriteLine("[DbLock]Lock:" + OwnerGuid + "," + ObjectId + "," + Tag + "," + HintName);


            while (DateTime.Now < EndTime)
            {
                try
                {
                    Guid lockId = GladDBLockMgr.AddOrUpdateLockEntry(OwnerGuid, ObjectId, Value, Tag);
                    if (!lockId.Equals(Guid.Empty))
                    {
                        Trace.WriteLine("[DbLock]Lock, done:" + OwnerGuid  + "," + HintName+","+lockId);
                        return lockId;
                    }
                }
                catch (Exception)
                {

                }

                try
                {
                    System.Threading.Thread.Sleep(100);
                }
                catch (Exception)
                {

                }
            }

            return Guid.Empty;
        }


        /// <summary>
        /// Returns true once the delete has run, whether or not a row matched; an error while
        /// adding the parameter or executing gives false.
        /// </summary>
        public static bool DBUnlock(Guid LockId)
        {
            Trace.WriteLine("[DbLock]UnlLock:" + LockId);


            DbCommand cmd = CreateDBCmd("DELETE FROM xaf_Locks WHERE LockId=@LockId");
            try
            {
                using (cmd)
                {
                    AddParameter(cmd, "LockId", LockId);
                    ExecuteNonQuery(cmd);
                    return true;
                }

            }
            catch (Exception)
            {

            }

            return false;
        }


        /// <summary>
        /// Checks the schema version, creates the locks table through the schema manager only when
        /// it is missing, then reports whether it exists afterwards.
        /// </summary>
        public static bool TableExists()
        {
            VerifyDBVer();

            if (TableExists("xaf_locks") )
                return true;

            InitializeSchema();

            // check again
            return TableExists("xaf_locks");
        }

        private static void InitializeSchema()
        {
            GladDBSchemaMgr d = new GladDBSchemaMgr(m_Database);
            d.InitializeLocksTable();
        }


        /// <summary>
        /// Add or update the DBLock entry, if the entry is open or stale:
        /// </summary>
        /// <param name="OwnerGuid"></param>
        /// <param name="ObjectId"></param>
        /// <param name="Value"></param>
        /// <param name="Tag"></param>
        public static Guid AddOrUpdateLockEntry(Guid OwnerGuid, string ObjectId, string Value, string Tag)
        {
            // Reads, writes and verifies inside one transaction on one connection. A matching row
            // that is not stale means another holder, so Guid.Empty is returned; a stale row is
            // taken over, and no row means a fresh insert. Any exception yields Guid.Empty, which
            // makes DBLock try again.
            Guid NewLockId = Guid.NewGuid();

            Trace.WriteLine("[DbLock]AddOrUpdate:" + OwnerGuid + "," + ObjectId + "," + Tag);

            try
            {
                using (GladDataBaseConnection dbConn = GetDbConnection())
                {
                    using (DbTransaction DbT = dbConn.StartTranscation())
                    {
                        DbCommand cmd = null;
                        GladDBLock dblock = GetExistingLock(OwnerGuid, ObjectId, Tag, dbConn, DbT);
                        if (dblock != null) // Exists
                        {
                            // A row that is still live leaves the transaction uncommitted and
                            // reports a conflict.
                            if (!dblock.IsLockStaled)
                                return Guid.Empty;

                            // update existing lock
                            cmd = CreateDBCmd("Update xaf_Locks SET LockId=@LockId,Value=@Value, LastAccessTime=@LastAccessTime " +
                                "WHERE OwnerGuid=@OwnerGuid AND ObjectId=@ObjectId AND Tag=@Tag AND LockId=@OldLockId");

                            // The WHERE clause also matches OldLockId, so if another process
                            // replaced the row after it was read, the update changes nothing.
                            AddParameter(cmd, "LockId", NewLockId);
                            AddParameter(cmd, "Value", Value);
                            AddParameter(cmd, "LastAccessTime", DateTime.Now);
                            AddParameter(cmd, "OwnerGuid", OwnerGuid);
                            AddParameter(cmd, "ObjectId", ObjectId);
                            AddParameter(cmd, "Tag", Tag);
                            AddParameter(cmd, "OldLockId", dblock.LockId);
                        }
                        else // insert new
                        {
                            // No row exists yet, so a new one is written with both times set to
                            // now; inserts are not re-read afterwards.
                            cmd = CreateDBCmd("INSERT INTO xaf_Locks (OwnerGuid, ObjectId,LockId, Value, Tag, CreateTime, LastAccessTime) " +
                                        "Values (@OwnerGuid, @ObjectId,@LockId, @Value ,@Tag, @CreateTime,@LastAccessTime)");
                            AddParameter(cmd, "OwnerGuid", OwnerGuid);
                            AddParameter(cmd, "ObjectId", ObjectId);
                            AddParameter(cmd, "LockId", NewLockId);
                            AddParameter(cmd, "Value", Value);
                            AddParameter(cmd, "Tag", Tag);
                            AddParameter(cmd, "CreateTime", DateTime.Now);
                            AddParameter(cmd, "LastAccessTime", DateTime.Now);

                        }

                        using (cmd)
                        {
                            ExecuteNonQuery(dbConn, DbT, cmd);
                        }

                        if (dblock != null)
                        {
                            // Re-reading confirms the takeover: if another process rewrote the row
                            // first, its LockId differs from NewLockId and this attempt fails
                            // without committing.
                            GladDBLock current = GetExistingLock(OwnerGuid, ObjectId, Tag, dbConn, DbT);
                            if (current == null || !current.LockId.Equals(NewLockId))
                                return Guid.Empty;
                        }

                        // Only reached once the write is in place; every early return above skips
                        // the commit.
                        DbT.Commit();

                    }


                }

                // This id is what DBUnlock later needs to delete the row.
                return NewLockId;
            }
            catch (Exception  e)
            {
                Trace.WriteLine("[DbLock], excep:" + OwnerGuid + "," + ObjectId + "," + Tag +  "," + e.Message);
                return Guid.Empty;
            }

          

        }

        /// <summary>
        /// Runs inside the caller's transaction so the read sees that transaction's own writes;
        /// only the first matching row is used, and null means none was found.
        /// </summary>
        private static GladDBLock GetExistingLock(Guid OwnerGuid, string ObjectId, string Tag, GladDataBaseConnection dbConn, DbTransaction DbT)
        {
            DbCommand cmd = CreateDBCmd("SELECT * FROM xaf_Locks WHERE OwnerGuid=@OwnerGuid AND ObjectId=@ObjectId " +
                "AND Tag=@Tag");

            using (cmd)
            {
                AddParameter(cmd, "OwnerGuid", OwnerGuid);
                AddParameter(cmd, "ObjectId", ObjectId);
                AddParameter(cmd, "Tag", Tag);
                DataTable dt = GetData(dbConn, DbT, cmd);
                if ((dt != null) && (dt.Rows != null) && (dt.Rows.Count > 0))
                    return GetDBLockRow(dt.Rows[0]);
            }


            return null;
        }

        /// <summary>
        /// Only ObjectId, the two times, LockId and OwnerGuid are read from the row.
        /// </summary>
        public static GladDBLock GetDBLockRow(DataRow dr)
        {
            GladDBLock tm = new GladDBLock();

            tm.ObjectId = GetStr(dr["ObjectId"]);
            tm.CreateTime = GetDateTime(dr["CreateTime"]);
            tm.LastAccessTime = GetDateTime(dr["LastAccessTime"]);
            tm.LockId = GetGuid(dr["LockId"]);
            tm.OwnerId = GetGuid(dr["OwnerGuid"]);

            return tm;

        }
    }

    /// <summary>
    /// Holds the in-process lock for ObjectId from construction until Dispose, for use in a using
    /// block on one thread.
    /// </summary>
    public class GladDBLockHolder : IDisposable
    {
        private const double m_LockTimeOut = 60;


        Guid m_LockId = Guid.Empty;
        public GladDBLockHolder(Guid OwnerGuid, string ObjectId, string Tag)
        {
            // Blocks until the object is free; Guid.Empty comes back only when Lock hit an
            // exception, and it is turned into a thrown exception so a failed lock never enters
            // the using body.
            m_LockId = GladDBLockMgr.Lock(OwnerGuid, ObjectId, null, Tag, m_LockTimeOut, "");
            if (m_LockId.Equals(Guid.Empty))
                throw new Exception("Failed to lock:" + ObjectId);

        }

        /// <summary>
        /// Releases through Unlock, so it must run on the thread that constructed the holder.
        /// </summary>
        public void Dispose()
        {
            if (!m_LockId.Equals(Guid.Empty))
                GladDBLockMgr.Unlock(m_LockId);

        }
    }
}
