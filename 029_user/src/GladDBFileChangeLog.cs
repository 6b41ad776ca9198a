/*
 * Records file and folder change events in the xaf_FileChangeLog table and serves the searches,
 * counts, purges and change feeds that read it back. Writes enter through the AddChangeLogEntry
 * variants. These filter hidden paths and normalise prefixed and renamed names, then either insert
 * a row directly or, when DBType is mysql, append to a shared in-memory queue that a background
 * worker thread drains in batches. GetLogTime supplies strictly increasing local timestamps, and
 * readers return a row's TimeStamp ticks as ChangeId, so callers page forward or backward by
 * passing a previous ChangeId. Static initialisation checks or creates the table, sets m_Enabled,
 * and constructs m_LogTable, whose constructor reads the commit settings and starts the worker.
 */
namespace user
{
	using System;
    using System.Collections.Generic;
	using System.Data.Common;
	using System.Data;
	using System.Security.Cryptography;
	using System.IO;
    using System.Threading;
    using System.Web;

    /// <summary>
    /// Every member is static apart from the constructor and Worker. The m_LogTable instance exists
    /// so that type initialisation runs the constructor and starts the worker thread. Database work
    /// goes through the inherited helpers CreateDBCmd, AddParameter, GetData and ExecuteNonQuery,
    /// and each method picks its SQL dialect from DBType or DBSubType.
    /// </summary>
    public class GladDBFileChangeLog : GladLogginDB
	{
		#region Static Member
		/// <summary>
		/// Returns whether the change log table is usable, creating it when missing. It returns
		/// false without creating anything when m_Database is null after VerifyDBVer. On PostgreSQL
		/// an existing table is also given the DomainId index, and IF NOT EXISTS makes that
		/// statement repeatable on every call. When the table is absent, InitializeSchema runs and
		/// the answer comes from a second existence check, so a creation that did not take effect
		/// reports false.
		/// </summary>
		public static bool TableExists()
		{
            VerifyDBVer();
			if (m_Database == null)
				return false;
            System.Diagnostics.Trace.WriteLine("[GladDBFileChangeLog]TableExists");

			/// check to see if the tabel already exists
            if (TableExists("xaf_FileChangeLog"))
			{
                if (GladLogginDB.DBSubType == DatabaseType.postgres)
                {
                    ExecuteCmd("CREATE INDEX IF NOT EXISTS  fcl_domainid_fc ON xaf_FileChangeLog (DomainId )");
                }
				return true;
			}
			/// initialize the log table

			InitializeSchema();
            return TableExists("xaf_FileChangeLog");
		}

		/// <summary>
		/// Hands table creation to GladDBSchemaMgr over the shared m_Database. It does no existence
		/// check of its own, so callers go through TableExists.
		/// </summary>
		public static void InitializeSchema()
		{
			GladDBSchemaMgr schemaMgr = new GladDBSchemaMgr(m_Database);
			schemaMgr.InitializeFileChangeLogTable();
        }
        /// <summary>
        /// Evaluated once during type initialisation, before the queue fields and m_LogTable below,
        /// because static field initialisers run in declaration order. While it is false, the
        /// AddChangeLogEntry paths call TableExists again, so a table that appears later is picked
        /// up on the next write.
        /// </summary>
        public static bool m_Enabled = TableExists();
        #endregion
        #region Instance Member
        /// <summary>
        /// Guards m_LastTicks in GetLogTime. AddChangeToQueue takes this lock while already holding
        /// m_QueueLock, so code that needs both locks should take them in that order.
        /// </summary>
        public static object m_Lock = new object();
        /// <summary>
        /// Ticks of the last timestamp GetLogTime handed out. It starts at zero, so the first call
        /// takes the clock value as it is.
        /// </summary>
        public static long m_LastTicks = 0;
        /// <summary>
        /// Produces a local timestamp strictly greater than every earlier one from this process, so
        /// rows keep their order even when the clock repeats a tick or steps back. For example, if
        /// m_LastTicks is 1000 and the clock reads 1000 or 990, the result is 1001 ticks and
        /// m_LastTicks becomes 1001; a clock reading of 1500 is used as is.
        /// </summary>
        public static DateTime GetLogTime()
        {
            lock(m_Lock)
            {
                DateTime dt = DateTime.UtcNow;
                // UtcNow converted to local time is the basis for stored TimeStamps; the age check
                // in InternalGetChanges reads the clock the same way, so the two compare directly.
                dt = dt.ToLocalTime();
                if(dt.Ticks > m_LastTicks)
                   m_LastTicks = dt.Ticks;
                else
                {
                    // The bumped value is built from raw ticks, one tick (100 ns) after the last
                    // value handed out.
                    dt = new DateTime(m_LastTicks+1);
                    m_LastTicks = dt.Ticks;
                }

                return dt;
            }
        }

        /// <summary>
        /// Milliseconds the worker waits between queue checks when nothing signals it. The
        /// constructor can replace it from the ChangeLogCommitInterval setting.
        /// </summary>
        static int m_Interval = 3000;
        /// <summary>
        /// Queue length above which AddChangeToQueue wakes the worker early. With the default 50,
        /// adding the 51st item signals it. The ChangeLogCommitThreshold setting can replace it.
        /// </summary>
        static int m_CommitThreshold = 50;
        /// <summary>
        /// Guards m_Queue, including the swap in Worker, where the whole list is replaced rather
        /// than cleared.
        /// </summary>
        static object m_QueueLock = new object();
        /// <summary>
        /// Pending ChangeItem records in log-time order. AddChangeToQueue appends to it, and Worker
        /// takes the whole list by swapping in a new one.
        /// </summary>
        static List<ChangeItem> m_Queue = new List<ChangeItem>();
        /// <summary>
        /// Auto-reset: one Set releases a single wait of the worker and then clears itself. A Set
        /// made while the worker is busy stays pending until its next wait, which then returns at
        /// once.
        /// </summary>
        static AutoResetEvent m_StartEvent = new AutoResetEvent(false);
        /// <summary>
        /// Declared after the settings, lock, queue and event, so their initialisers have already
        /// run when this constructor reads configuration into them and starts the worker that uses
        /// them. Declared above them, the later initialisers would overwrite the configured values
        /// with the defaults.
        /// </summary>
        static GladDBFileChangeLog m_LogTable = new GladDBFileChangeLog();

        /// <summary>
        /// Reads the two commit settings, then starts Worker on a new thread. A setting that is
        /// missing, empty, zero or not an integer leaves the default in place; for example, a
        /// ChangeLogCommitInterval of 5000 makes the worker wake at least every five seconds. Every
        /// call to this constructor starts another worker thread over the same static queue.
        /// </summary>
        public GladDBFileChangeLog()
        {
            string sTmp = System.Configuration.ConfigurationManager.AppSettings["ChangeLogCommitInterval"];
            if (!String.IsNullOrEmpty(sTmp))
            {
                try
                {
                    // int.Parse throws on non-numeric or out-of-range text, and the empty catch
                    // turns that into keeping the default.
                    int nRet = int.Parse(sTmp);
                    if (nRet != 0)
                        m_Interval = nRet;
                }
                catch (System.Exception)
                {
                }
            }
            // Read and parsed exactly like the interval setting above, with the same zero and
            // bad-text rules.
            sTmp = System.Configuration.ConfigurationManager.AppSettings["ChangeLogCommitThreshold"];
            if (!String.IsNullOrEmpty(sTmp))
            {
                try
                {
                    int nRet = int.Parse(sTmp);
                    if (nRet != 0)
                        m_CommitThreshold = nRet;
                }
                catch (System.Exception)
                {
                }
            }

            // The thread runs Worker's endless loop for the life of the process; no reference to
            // it is kept.
            ThreadStart threadStart = new ThreadStart(Worker);
            Thread thread = new Thread(threadStart);
            thread.Start();
        }

        /// <summary>
        /// Loops forever. Each pass waits up to m_Interval or until signalled, takes the entire
        /// queue under the lock, traces each item, and hands the batch to the AddBatchFileChangeLog
        /// of the database subtype. ds is passed by ref and kept across passes, so the batch writer
        /// can reuse it. Any exception in a pass is traced and the loop moves on to its next wait.
        /// Items taken in that pass are not put back in the queue.
        /// </summary>
        public void Worker()
        {
            DataSet ds = null;

            while(true)
            {
                try
                {
                    // wait for event or timer
                    m_StartEvent.WaitOne(m_Interval);

                    List<ChangeItem> oldItem = null;

                    long cnt = 0;
                    // Swapping the list lets producers keep appending to a fresh list while this
                    // thread writes the old one outside the lock. The continue inside the lock
                    // still releases it, because lock exits through a finally.
                    lock (m_QueueLock)
                    {
                        if (m_Queue.Count == 0)
                        {
                            continue;
                        }
                        cnt = m_Queue.Count;
                        oldItem = m_Queue;
                        m_Queue = new List<ChangeItem>();
                    }

                    if (oldItem.Count == 0)
                    {
                        System.Diagnostics.Trace.WriteLine("[FCL]All changes too new");
                        continue;
                    }

                    System.Diagnostics.Trace.WriteLine("[FCL]++++++" + oldItem.Count);

                    foreach (ChangeItem f in oldItem)
                    {
                        System.Diagnostics.Trace.WriteLine("[FCL][add]" + f.m_FileName + "," + f.m_LogTime.Ticks);
                    }
                    System.Diagnostics.Trace.WriteLine("[FCL]---" + oldItem.Count);

                    // AddChangeLogEntryWithLogTime enqueues only when DBType is mysql, while this
                    // dispatch tests m_Database.SubType. Only the mysql and postgres subtypes have
                    // a batch writer in this loop.
                    if (GladLogginDB.m_Database.SubType == DatabaseType.mysql)
                    {
                        // The cast expects m_Database to be the concrete class for its SubType. A
                        // mismatch throws InvalidCastException, which the catch below traces.
                        GladMySqlDatabase mysqlDb = (GladMySqlDatabase)m_Database;
                        mysqlDb.AddBatchFileChangeLog(ref ds, oldItem);
                    }
                    else if (GladLogginDB.m_Database.SubType == DatabaseType.postgres)
                    {
                        GladPostgresDatabase pgDb = (GladPostgresDatabase)m_Database;
                        pgDb.AddBatchFileChangeLog(ref ds, oldItem);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("[FCL]worker excep:" + e.Message);
                }
            }
        }
        /// <summary>
        /// True only when DBType is mysql, the same condition under which
        /// AddChangeLogEntryWithLogTime queues a change instead of inserting it.
        /// </summary>
        public static bool CanBatch()
        {
            if (DBType == DatabaseType.mysql)
                return true;
            return false;
        }
        public static void AddChangeToQueue(string DomainId, string UserName, string UserId, string Action,
            string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP,
            string HostId, DateTime LogTime)
        {
            //hide all log change in change log view
            if (ResolvedFileName.Contains("@d#"))
                return;
            // A null FileName or ResolvedFileName throws NullReferenceException out of this method
            // before anything is queued.
            if (FileName.Contains("@d#"))
                return;

            ChangeItem item = new ChangeItem(DomainId,
             UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP,
             HostId, LogTime);

            lock (m_QueueLock)
            {
                if (Action == "rename")
                {
                    System.Diagnostics.Trace.WriteLine("[FileChangeMonitor]AddChangeToQueue:rename:" + ResolvedFileName);
                    // Only the first matching delete is removed. The break is also required:
                    // removing from m_Queue while its foreach enumerator is live would make the
                    // next MoveNext throw InvalidOperationException.
                    foreach (ChangeItem f in m_Queue)
                    {
                        if (f.m_Action == "deletefile" || (f.m_Action == "deletefolder"))
                        {
                            if (f.m_ResolvedUserId == ResolvedUserId && 0 == String.Compare(f.m_ResolvedFileName, ResolvedFileName, true))
                            {
                                System.Diagnostics.Trace.WriteLine("[FileChangeMonitor]AddChangeToQueue:rename, remove dup delete:" + ResolvedFileName);
                                m_Queue.Remove(f);
                                break;
                            }
                        }
                    }
                }

                /// we need to recalculate the logtime, becasue we put item into queue later
                /// and we need change log time to be in the same order as queue
                item.m_LogTime = GetLogTime();
                m_Queue.Add(item);
                // The test is strictly greater, so with the default threshold of 50 the worker is
                // signalled from the 51st pending item on. Every later add signals again until the
                // worker drains the queue; smaller queues wait for m_Interval to pass.
                if (m_Queue.Count > m_CommitThreshold)
                    m_StartEvent.Set();
            }

        }
        /// <summary>
        /// Sends every ChangeEvent in the dictionary over one connection and one transaction, then
        /// commits. A null or empty dictionary returns true without opening a connection. An
        /// exception from a single SendEvent is swallowed, so the other events still run and are
        /// committed. A failure outside SendEvent, such as opening the connection, starting the
        /// transaction or committing, is traced and returns false.
        /// </summary>
        static public bool AddChangeEvents(Dictionary<string, ChangeEvent> Events)
        {
            try
            {
                if (Events == null || Events.Values == null || Events.Values.Count == 0)
                    return true;
                using (GladDataBaseConnection dbConn = GetDbConnection())
                using (DbTransaction DbT = dbConn.StartTranscation())
                {
                    foreach(ChangeEvent e in Events.Values)
                    {
                        try
                        {
                            e.SendEvent(dbConn, DbT);
                        }
                        catch(System.Exception )
                        {
                        }
                    }
                    DbT.Commit();
                }

                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[AddChangeEvents]excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Add entry into the change log event
        /// </summary>
        static public bool AddChangeLogEntry(GladDataBaseConnection dbConn, DbTransaction DbT, string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP, string HostId)
        {
            // Transactional variant. It runs on the caller's dbConn and DbT, so the createdir
            // duplicate check and the insert share the caller's transaction, and it inserts
            // directly whatever the database type. It returns false when the table is unavailable,
            // the name is hidden or the insert fails. It returns true for skipped ChangeLog paths
            // and duplicate createdir events, so true means handled rather than written.
            if (!m_Enabled)
                m_Enabled = TableExists();


            if (!m_Enabled)
            {
                System.Diagnostics.Trace.WriteLine("[InternalAddChangeLogEntry]table not exists");
                return false;
            }
            // Saved before the rename branch overwrites Desc; for a rename the incoming Desc
            // supplies the name swapped into both paths.
            string oriDesc = Desc;

            /// do not record hidden log because it will create too much items that is visible to user
            if(ResolvedFileName.ToLower().StartsWith(Common.TenantStorageRootStr.ToLower()))
            {
                return false;
            }
            if(ResolvedFileName.ToLower().Contains("$$fodlerlog$$"))
            {
                return false;
            }
            if(ResolvedFileName.ToLower().Contains("__vers__"))
            {
                return false;
            }

            /// These gsync_ cases are sent by those old client, which is not correct, So we convert it
            if (ResolvedFileName.StartsWith("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_"))
            {
                if (ResolvedFileName.Contains("/ChangeLog/"))
                    return true;
                ResolvedFileName = ResolvedFileName.Substring("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_".Length);
                int nPos = ResolvedFileName.IndexOf("@m#");
                if (nPos != -1)
                    ResolvedFileName = ResolvedFileName.Substring(0, nPos);
            }
            // FileName gets the same prefix and @m# treatment on its own, so either name can carry
            // the prefix without the other.
            if (FileName.StartsWith("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_"))
            {   /// log from web client contain domainid prefix
                if (FileName.Contains("/ChangeLog/"))
                    return true;
                FileName = FileName.Substring("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_".Length);
                int nPos = FileName.IndexOf("@m#");
                if(nPos != -1)
                    FileName = FileName.Substring(0, nPos);
            }

            // For a rename, the last segment of each path is replaced by the saved Desc, and the
            // resolved path's old last segment moves into Desc behind a ^^ marker. Example:
            // ResolvedFileName docs/new.txt, FileName u/docs/new.txt and Desc old.txt become
            // docs/old.txt, u/docs/old.txt and ^^new.txt.
            if (Action == "rename")
            {
                int nPos = ResolvedFileName.LastIndexOf('/');

                // With no slash, the whole name is swapped: Desc becomes ^^ plus the name, and the
                // name becomes the saved Desc.
                if (nPos == -1)
                {
                    Desc = "^^" + ResolvedFileName;
                    ResolvedFileName = oriDesc;
                }
                else
                {
                    string front = ResolvedFileName.Substring(0, nPos);
                    string last = ResolvedFileName.Substring(nPos + 1);
                    Desc = "^^" + last;
                    ResolvedFileName = front + "/" + oriDesc;
                }

                // FileName keeps its own folder part and only its last segment is replaced; that
                // segment is not saved anywhere, since Desc was already set from the resolved
                // name.
                nPos = FileName.LastIndexOf('/');
                if (nPos == -1)
                {
                    FileName = oriDesc;
                }
                else
                {
                    string front = FileName.Substring(0, nPos);
                    FileName = front + "/" + oriDesc;  //rename the new name with the ogriinal name
                }
            }

            // A createdir already logged for the same resolved user and resolved name within the
            // last ten seconds counts as a duplicate and returns true without inserting.
            // HasRecentChange returns null on error, and then the insert goes ahead.
            if (String.Compare(Action, "createdir") == 0)
            {
                System.Diagnostics.Trace.WriteLine("[MonitorChange]:" + Action + "," + ResolvedUserId + "," + ResolvedFileName);
                // Uses GetLogTime rather than the raw clock, so the window is on the same basis as
                // stored TimeStamps. As a side effect it advances m_LastTicks.
                DateTime sincThen = GetLogTime().AddSeconds(-10);
                List<FenraTra> changes = HasRecentChange(dbConn, DbT, Action, ResolvedUserId, ResolvedFileName, sincThen);
                if (changes != null && changes.Count > 0)
                {
                    System.Diagnostics.Trace.WriteLine("[MonitorChange]has change:" + Action + "," + ResolvedUserId + "," + ResolvedFileName);
                    return true;
                }
            }
            // True here means the insert ran, or InternalAddChangeLogEntry skipped an @d# name.
            if (InternalAddChangeLogEntry(dbConn, DbT, DomainId, UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP, HostId) )
                return true;
            return false;
        }
        /// <summary>
        /// Normalises the names and inserts one row on the caller's connection and transaction,
        /// stamped with GetLogTime at insert time. When the acting user is the resolved user,
        /// compared without case, FileName replaces the resolved name. One leading slash is removed
        /// from each name, and ResolvedPath gets the parent folder. A null FileName or
        /// ResolvedFileName throws before the try. Inside it, any exception, including a null id
        /// reaching ToLower, is traced and returns false.
        /// </summary>
        static public bool InternalAddChangeLogEntry(GladDataBaseConnection dbConn, DbTransaction DbT, string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP, string HostId)
        {
            ///for owner, reslved file name is exactly the same as file name
            if (String.Compare(UserId, ResolvedUserId, true) == 0)
            {
                ResolvedFileName = FileName;
            }
            if(ResolvedFileName.StartsWith("/"))
                ResolvedFileName = ResolvedFileName.Substring(1);
                
            /// hide change logs
            if (ResolvedFileName.Contains("@d#"))
                return true;
            
            // Parent folder of the resolved name, or empty for a top-level name. Example:
            // docs/a/b.txt gives docs/a, and b.txt gives empty. A slash at index 0, which can
            // remain when //b.txt loses only one slash, also gives empty.
            string PathAtServer = "";
            int nPos = ResolvedFileName.LastIndexOf('/');
            if (nPos != -1 && nPos != 0)
            {
                PathAtServer = ResolvedFileName.Substring(0, nPos);
            }
            if (Desc == null)
                Desc = "";
            if(FileName.StartsWith("/"))
                FileName = FileName.Substring(1);
            if (HostId == null)
                HostId = "";
            try
            {
                // The column list and placeholders are fixed text and every value is bound as a
                // parameter. Note receives Desc. The ids are lowered, which matches the readers
                // below, since they lower the id they search for.
                using (DbCommand Cmd = CreateDBCmd("INSERT INTO xaf_FileChangeLog(UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) " +
                    "VALUES(@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Desc, @ResolvedPath,@HostId)"))
                {
                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "UserName", UserName.ToLower());
                    AddParameter(Cmd, "UserId", UserId.ToLower());
                    AddParameter(Cmd, "Action", Action);
                    AddParameter(Cmd, "FileName", FileName);
                    AddParameter(Cmd, "ResolvedUserId", ResolvedUserId.ToLower());
                    AddParameter(Cmd, "ResolvedFileName", ResolvedFileName);
                    // Stamped here rather than by the caller, so rows written through this path
                    // are ordered by when they were inserted.
                    AddParameter(Cmd, "TimeStamp", GetLogTime());
                    AddParameter(Cmd, "ClientIp", ClientIP);
                    AddParameter(Cmd, "DomainId", DomainId.ToLower());
                    AddParameter(Cmd, "Desc", Desc);
                    AddParameter(Cmd, "ResolvedPath", PathAtServer);
                    AddParameter(Cmd, "HostId", HostId);

                    ExecuteNonQuery(dbConn, DbT, Cmd);
                }
                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[InternalAddChangeLogEntry]with trans, excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Stamps the entry with the current GetLogTime and passes everything to
        /// AddChangeLogEntryWithLogTime.
        /// </summary>
        static public bool AddChangeLogEntry(string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP,
            string HostId)
        {
            return AddChangeLogEntryWithLogTime(DomainId, UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP, HostId, GetLogTime());
        }
        /// <summary>
        /// Non-transactional entry point with the same enablement, hidden-path, prefix and rename
        /// handling as the transactional AddChangeLogEntry, plus the backup root rewrite, but
        /// without the createdir duplicate check. When DBType is mysql it queues the change and
        /// returns true at once, so a failure in the later batch write does not reach the caller.
        /// Otherwise it tries InternalAddChangeLogEntry with LogTime up to three times.
        /// </summary>
        static public bool AddChangeLogEntryWithLogTime(string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP,
            string HostId, DateTime LogTime)
        {
            if (!m_Enabled)
                m_Enabled = TableExists();


            if (!m_Enabled)
            {
                System.Diagnostics.Trace.WriteLine("[InternalAddChangeLogEntry]table not exists");
                return false;
            }
            string oriDesc = Desc;

            /// do not record hidden log because it will create too much items that is visible to user
            if (ResolvedFileName.ToLower().StartsWith(Common.TenantStorageRootStr.ToLower()))
            {
                return false;
            }
            if (ResolvedFileName.ToLower().Contains("$$fodlerlog$$"))
            {
                return false;
            }
            if (ResolvedFileName.ToLower().Contains("__vers__"))
            {
                return false;
            }

            /// These gsync_ cases are sent by those old client, which is not correct, So we convert it
            if (ResolvedFileName.StartsWith("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_"))
            {
                if (ResolvedFileName.Contains("/ChangeLog/"))
                    return true;
                ResolvedFileName = ResolvedFileName.Substring("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_".Length);
                int nPos = ResolvedFileName.IndexOf("@m#");
                if (nPos != -1)
                    ResolvedFileName = ResolvedFileName.Substring(0, nPos);
            }
            if (FileName.StartsWith("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_"))
            {   /// log from web client contain domainid prefix
                if (FileName.Contains("/ChangeLog/"))
                    return true;
                FileName = FileName.Substring("43811DCD-8C5A-4EF9-B903-2EEA9CE88487/gsync_".Length);
                int nPos = FileName.IndexOf("@m#");
                if (nPos != -1)
                    FileName = FileName.Substring(0, nPos);
            }

            // Each occurrence of DevBackupUserRootName in the resolved name becomes
            // DevBackupRootName, a slash and the resolved user id. This runs before the rename
            // swap, so a renamed path already carries the rewritten folder.
            ResolvedFileName = ResolvedFileName.Replace(GladBackupMgr.DevBackupUserRootName, GladBackupMgr.DevBackupRootName + "/" + ResolvedUserId);

            if (Action == "rename")
            {
                int nPos = ResolvedFileName.LastIndexOf('/');

                if(nPos == -1)
                {
                    Desc = "^^" + ResolvedFileName;
                    ResolvedFileName = oriDesc;
                }
                else
                {
                    string front = ResolvedFileName.Substring(0, nPos);
                    string last = ResolvedFileName.Substring(nPos+1);
                    Desc = "^^" + last;
                    ResolvedFileName = front + "/" + oriDesc;
                }

                nPos = FileName.LastIndexOf('/');
                if (nPos == -1)
                {
                    FileName = oriDesc;
                }
                else
                {
                    string front = FileName.Substring(0, nPos);
                    FileName = front + "/" + oriDesc;  //no need to change front, since the new name exist alreay in /front/Newname
                }
            }

            if (GladLogginDB.DBType == DatabaseType.mysql)
            {
                // The queue path skips InternalAddChangeLogEntry, so the owner substitution,
                // leading-slash removal and ResolvedPath calculation in that method are not
                // applied here before queuing.
                AddChangeToQueue(DomainId,
                 UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP,
                 HostId, LogTime);
                return true;
            }

            // Three attempts with no pause between them, all with the same LogTime. Each attempt
            // builds a new command, and an @d# name counts as success on the first attempt.
            for (int retry = 0; retry < 3; retry++)
            {
                if (InternalAddChangeLogEntry(DomainId, UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP, HostId, LogTime))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inserts the values exactly as given, with ChangeTime as TimeStamp. It skips the
        /// enablement check, the hidden-path filters, the prefix and rename handling and the owner
        /// substitution. A null ResolvedFileName, Desc, FileName or HostId becomes an empty string.
        /// The timestamp does not come from GetLogTime, so its ChangeId can equal or precede those
        /// of rows already stored.
        /// </summary>
        static public bool AddChangeLogEntryRaw(string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP,
            string HostId, DateTime ChangeTime)
        {
            string PathAtServer = "";
            if (ResolvedFileName == null)
                ResolvedFileName = "";

            // Leading slashes are kept, so /docs/a.txt gives ResolvedPath /docs, while /a.txt,
            // whose only slash is at index 0, gives an empty path.
            int nPos = ResolvedFileName.LastIndexOf('/');
            if (nPos != 0 && nPos != -1)
                PathAtServer = ResolvedFileName.Substring(0, nPos);

            if (Desc == null)
                Desc = "";
            if (FileName == null)
                FileName = "";
            if (HostId == null)
                HostId = "";

            try
            {
                using (DbCommand Cmd = CreateDBCmd("INSERT INTO xaf_FileChangeLog(UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) " +
                    "VALUES(@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Desc, @ResolvedPath,@HostId)"))
                {
                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "UserName", UserName.ToLower());
                    AddParameter(Cmd, "UserId", UserId.ToLower());
                    AddParameter(Cmd, "Action", Action);
                    AddParameter(Cmd, "FileName", FileName);
                    AddParameter(Cmd, "ResolvedUserId", ResolvedUserId.ToLower());
                    AddParameter(Cmd, "ResolvedFileName", ResolvedFileName);
                    AddParameter(Cmd, "TimeStamp", ChangeTime);
                    AddParameter(Cmd, "ClientIp", ClientIP);
                    AddParameter(Cmd, "DomainId", DomainId.ToLower());
                    AddParameter(Cmd, "Desc", Desc);
                    AddParameter(Cmd, "ResolvedPath", PathAtServer);
                    AddParameter(Cmd, "HostId", HostId);

                    // Runs on its own command outside any caller transaction; any exception,
                    // including a null UserName, UserId, ResolvedUserId or DomainId reaching
                    // ToLower, returns false.
                    ExecuteNonQuery(Cmd);
                }


                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[AddChangeLogEntryRaw]excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Same normalisation and insert as the transactional overload, but the command runs
        /// outside any caller transaction and carries the caller's LogTime, not a fresh GetLogTime.
        /// A null FileName or ResolvedFileName throws before the try, as in the other overload.
        /// </summary>
        static public bool InternalAddChangeLogEntry(string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP,
            string HostId, DateTime LogTime)
        {
            ///for owner, reslved file name is exactly the same as file name
            if (String.Compare(UserId, ResolvedUserId, true) == 0)
            {
                ResolvedFileName = FileName;
            }
            if (ResolvedFileName.StartsWith("/"))
                ResolvedFileName = ResolvedFileName.Substring(1);

            /// hide change logs
            if (ResolvedFileName.Contains("@d#"))
                return true;

            string PathAtServer = "";
            int nPos = ResolvedFileName.LastIndexOf('/');
            if (nPos != -1 && nPos != 0)
            {
                PathAtServer = ResolvedFileName.Substring(0, nPos);
            }
            if (Desc == null)
                Desc = "";
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);
            if (HostId == null)
                HostId = "";

            try
            {
                using (DbCommand Cmd = CreateDBCmd("INSERT INTO xaf_FileChangeLog(UserName,UserId,Action,FileName,ResolvedUserId,ResolvedFileName,TimeStamp,ClientIp,DomainId, Note, ResolvedPath, HostId) " +
                    "VALUES(@UserName,@UserId,@Action,@FileName,@ResolvedUserId,@ResolvedFileName,@TimeStamp,@ClientIp,@DomainId, @Desc, @ResolvedPath,@HostId)"))
                {
                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "UserName", UserName.ToLower());
                    AddParameter(Cmd, "UserId", UserId.ToLower());
                    AddParameter(Cmd, "Action", Action);
                    AddParameter(Cmd, "FileName", FileName);
                    AddParameter(Cmd, "ResolvedUserId", ResolvedUserId.ToLower());
                    AddParameter(Cmd, "ResolvedFileName", ResolvedFileName);
                    AddParameter(Cmd, "TimeStamp", LogTime);
                    AddParameter(Cmd, "ClientIp", ClientIP);
                    AddParameter(Cmd, "DomainId", DomainId.ToLower());
                    AddParameter(Cmd, "Desc", Desc);
                    AddParameter(Cmd, "ResolvedPath", PathAtServer);
                    AddParameter(Cmd, "HostId", HostId);

                    ExecuteNonQuery(Cmd);
                }
                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[InternalAddChangeLogEntry]excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Return the Number of records
        /// </summary>
        static public long GetDBRecordsCountForUser(string UserId)
        {
            try
            {

                // Counts rows whose ResolvedUserId equals the lowered id. The count goes through
                // ToString and long.Parse, so it is read the same way whatever numeric type the
                // provider returns for count(*). An empty result or any exception gives -1, so
                // callers must not read -1 as a count.
                using (DbCommand Cmd = CreateDBCmd("SELECT count(*) as TotalCount FROM xaf_FileChangeLog WHERE (ResolvedUserId=@UserId)"))
                {
                    // Longer timeout because the count can cover a large part of the table.
                    SetDBCommandTimeOut(Cmd, 1200);


                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "UserId", UserId.ToLower());
                    DataTable dt = GetData(Cmd);
                    if (dt.Rows == null || dt.Rows.Count == 0)
                        return -1;
                    string sTotalCount = dt.Rows[0]["TotalCount"].ToString();
                    return long.Parse(sTotalCount);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
            }
            return -1;
        }
        static public long GetDBRecordsCount()
        {
            try
            {

                // Counts every row in the table, with the same string parsing and the same -1 on
                // an empty result or an exception as the per-user count.
                using (DbCommand Cmd = CreateDBCmd("SELECT count(*) as TotalCount FROM xaf_FileChangeLog "))
                {
                    SetDBCommandTimeOut(Cmd, 1200);


                    Cmd.CommandType = CommandType.Text;
                    DataTable dt = GetData(Cmd);
                    if (dt.Rows == null || dt.Rows.Count == 0)
                        return -1;
                    string sTotalCount = dt.Rows[0]["TotalCount"].ToString();
                    return long.Parse(sTotalCount);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
            }
            return -1;
        }

        /// <summary>
        /// Accepts only non-empty names made of letters, digits and underscores, so a space, quote,
        /// parenthesis, dash or semicolon is rejected. The count and search methods run it on
        /// Field, and on u where u is written into the SQL, because those values are concatenated
        /// into the statement text instead of bound. Char.IsLetterOrDigit also accepts non-ASCII
        /// letters and digits.
        /// </summary>
        static bool IsSafeSqlName(string Name)
        {
            if (String.IsNullOrEmpty(Name))
                return false;
            foreach (char c in Name)
            {
                if (!Char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Counts rows whose Field equals Filter and whose TimeStamp is after d, grouped by the
        /// date part named by u, and maps each part value to its count. The expression follows
        /// DBSubType: datepart(u, TimeStamp) on sqlserver, u(TimeStamp) on mysql, and EXTRACT(u
        /// FROM TimeStamp) otherwise. For example, u = HOUR on mysql groups by HOUR(TimeStamp),
        /// giving keys 0 to 23. It returns null when Field or u fails IsSafeSqlName, or on any
        /// exception.
        /// </summary>
        static public Dictionary<int, int> Count(string Field, string Filter, DateTime d, string u)
        {
            try
            {
                if (!IsSafeSqlName(Field) || !IsSafeSqlName(u))
                    return null;
                DbCommand Cmd = null;
                if (GladLogginDB.DBSubType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT count(*) , datepart(" + u + ",TimeStamp)   FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @OldTime) GROUP BY datepart(" + u + ",TimeStamp)");
                else if(GladLogginDB.DBSubType == DatabaseType.mysql )
                    Cmd = CreateDBCmd("SELECT count(*) , " + u + "(TimeStamp)   FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @OldTime) GROUP BY " + u + "(TimeStamp)");
                else
                    Cmd = CreateDBCmd("SELECT count(*) , EXTRACT(" + u + " FROM TimeStamp)   FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @OldTime) GROUP BY EXTRACT(" + u + " FROM TimeStamp)");
                
                    // The using disposes Cmd whichever branch created it.
                    using (Cmd)
                {
                    AddParameter(Cmd, "Pattern", Filter);
                    AddParameter(Cmd, "OldTime", d);
                    DataTable dt = GetData(Cmd);
                    if (dt == null)
                        return null;
                    Dictionary<int, int> r = new Dictionary<int, int>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            // Both columns are read by position and parsed from text. A row that
                            // does not parse as int is skipped rather than failing the whole
                            // result.
                            int nVal = int.Parse(dr[0].ToString());
                            int nPos = int.Parse(dr[1].ToString());
                            r[nPos] = nVal;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    return r;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Counts rows whose Field equals Filter and whose TimeStamp is after StartDate, grouped by
        /// a formatted time bucket, and maps the bucket text to its count. u only chooses the
        /// pattern: HOUR gives year-month-day-hour, MINUTE adds the minute, and any other value,
        /// including null, gives year-month-day. u never enters the SQL text, so only Field goes
        /// through IsSafeSqlName.
        /// </summary>
        static public Dictionary<string, int> CountByDate(string Field, string Filter, DateTime StartDate, string u)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                DbCommand Cmd = null;
                string dbFmt = "";
                // FORMAT, DATE_FORMAT and TO_CHAR use different pattern letters, but each branch
                // yields the same zero-padded, dash-separated key, so callers handle the keys the
                // same way on every database.
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                {
                    dbFmt = "FORMAT(TimeStamp, ";
                    if (u == "HOUR")
                        dbFmt += "'yyyy-MM-dd-HH')";
                    else if (u == "MINUTE")
                        dbFmt += "'yyyy-MM-dd-HH-mm')";
                    else
                        dbFmt += "'yyyy-MM-dd')";
                }
                else if (GladLogginDB.DBSubType == DatabaseType.mysql)
                {
                    dbFmt = "DATE_FORMAT(TimeStamp, ";

                    if (u == "HOUR")
                        dbFmt += "'%Y-%m-%d-%H')";
                    else if (u == "MINUTE")
                        dbFmt += "'%Y-%m-%d-%H-%i')";
                    else
                        dbFmt += "'%Y-%m-%d')";
                }
                else
                {
                    dbFmt = "TO_CHAR(TimeStamp, ";
                    if (u == "HOUR")
                        dbFmt += "'YYYY-MM-DD-HH24')";
                    else if (u == "MINUTE")
                        dbFmt += "'YYYY-MM-DD-HH24-MI')";
                    else
                        dbFmt += "'YYYY-MM-DD')";

                }

                // dbFmt is repeated in GROUP BY, so each group is keyed by exactly the formatted
                // text selected in column 1.
                Cmd = CreateDBCmd("SELECT count(*) , " + dbFmt + " FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @StartTime) GROUP BY " + dbFmt);


                using (Cmd)
                {
                    AddParameter(Cmd, "Pattern", Filter);
                    AddParameter(Cmd, "StartTime", StartDate);
                    DataTable dt = GetData(Cmd);
                    if (dt == null)
                        return null;
                    Dictionary<string, int> r = new Dictionary<string, int>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            int nVal = int.Parse(dr[0].ToString());
                            string date = dr[1].ToString();
                            r[date] = nVal;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    return r;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same grouping as Count with an added filter on the domain. The GUID is bound lowered,
        /// matching the lowered DomainId that the insert methods store.
        /// </summary>
        static public Dictionary<int, int> CountDomain(System.Guid Domainid, string Field, string Filter, DateTime d, string u)
        {
            try
            {
                if (!IsSafeSqlName(Field) || !IsSafeSqlName(u))
                    return null;
                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT count(*) , datepart(" + u + ",TimeStamp)   FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @OldTime) AND (DomainId = @DomainId) GROUP BY datepart(" + u + ",TimeStamp)");
                else if(GladLogginDB.DBSubType == DatabaseType.mysql )
                    Cmd = CreateDBCmd("SELECT count(*) , " + u + "(TimeStamp)   FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @OldTime)  AND (DomainId = @DomainId) GROUP BY " + u + "(TimeStamp)");
                else
                    Cmd = CreateDBCmd("SELECT count(*) , EXTRACT(" + u + " FROM TimeStamp)   FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @OldTime)  AND (DomainId = @DomainId) GROUP BY EXTRACT(" + u + " FROM TimeStamp)");

                using (Cmd)
                {
                    AddParameter(Cmd, "Pattern", Filter);
                    AddParameter(Cmd, "OldTime", d);
                    AddParameter(Cmd, "Domainid", Domainid.ToString().ToLower());
                    DataTable dt = GetData(Cmd);
                    if (dt == null)
                        return null;
                    Dictionary<int, int> r = new Dictionary<int, int>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            int nVal = int.Parse(dr[0].ToString());
                            int nPos = int.Parse(dr[1].ToString());
                            r[nPos] = nVal;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    return r;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same bucket formatting as CountByDate for one domain, with TimeStamp after StartDate and
        /// up to and including EndDate. Windows that share a boundary therefore count each row
        /// once.
        /// </summary>
        static public Dictionary<string, int> CountDomain(System.Guid Domainid, string Field, string Filter, DateTime StartDate, DateTime EndDate, string u)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                DbCommand Cmd = null;
                string dbFmt = "";
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                {
                    dbFmt = "FORMAT(TimeStamp, ";
                    if (u == "HOUR")
                        dbFmt += "'yyyy-MM-dd-HH')";
                    else if (u == "MINUTE")
                        dbFmt += "'yyyy-MM-dd-HH-mm')";
                    else
                        dbFmt += "'yyyy-MM-dd')";
                }
                else if (GladLogginDB.DBSubType == DatabaseType.mysql)
                {
                    dbFmt = "DATE_FORMAT(TimeStamp, ";

                    if (u == "HOUR")
                        dbFmt += "'%Y-%m-%d-%H')";
                    else if (u == "MINUTE")
                        dbFmt += "'%Y-%m-%d-%H-%i')";
                    else
                        dbFmt += "'%Y-%m-%d')";
                }
                else
                {
                    dbFmt = "TO_CHAR(TimeStamp, ";
                    if (u == "HOUR")
                        dbFmt += "'YYYY-MM-DD-HH24')";
                    else if (u == "MINUTE")
                        dbFmt += "'YYYY-MM-DD-HH24-MI')";
                    else
                        dbFmt += "'YYYY-MM-DD')";
                    
                }

                Cmd = CreateDBCmd("SELECT count(*) , " + dbFmt + " FROM xaf_FileChangeLog  where  (" + Field + "=@Pattern) AND (TimeStamp > @StartTime) AND (TimeStamp <= @EndTime) AND (DomainId = @DomainId) GROUP BY " + dbFmt);


                using (Cmd)
                {
                    AddParameter(Cmd, "Pattern", Filter);
                    AddParameter(Cmd, "StartTime", StartDate);
                    AddParameter(Cmd, "EndTime", EndDate);
                    AddParameter(Cmd, "Domainid", Domainid.ToString().ToLower());
                    DataTable dt = GetData(Cmd);
                    if (dt == null)
                        return null;
                    Dictionary<string, int> r = new Dictionary<string, int>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            int nVal = int.Parse(dr[0].ToString());
                            string date = dr[1].ToString();
                            r[date] = nVal;
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                    return r;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Deletes, in a single statement, every row for the resolved user that is older than
        /// DaysOld days before the local clock; DaysOld 30 removes rows stamped before now minus 30
        /// days. Returns true when the statement ran, however many rows it removed, and false after
        /// tracing an exception.
        /// </summary>
        static public bool PurgeChanegLogForUser(String UserId, int DaysOld)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]" + UserId + "," + DaysOld);
                using (DbCommand Cmd = CreateDBCmd("DELETE FROM xaf_FileChangeLog WHERE (ResolvedUserId=@UserId) AND (TimeStamp<@TimeStamp)"))
                {
                    SetDBCommandTimeOut(Cmd, 4200);
                    // 0 - DaysOld equals -DaysOld. A negative DaysOld puts the cut-off in the
                    // future, so rows up to that point are removed too.
                    DateTime ldt = System.DateTime.Now.AddDays(0 - DaysOld);
                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "UserId", UserId.ToLower());
                    AddParameter(Cmd, "TimeStamp", ldt);


                    ExecuteNonQuery(Cmd);
                }
                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
                return false;
            }            
        }
        /// <summary>
        /// Removes at most 2000 of the same rows per call, which keeps each statement short. The
        /// return value does not say whether matching rows remain. For example, clearing 5000 old
        /// rows takes three calls (2000, 2000, 1000), and nothing here tells the caller when to
        /// stop.
        /// </summary>
        static public bool PurgeChanegLogForUserBatched(String UserId, int DaysOld)
        {
            try
            {
                // SQL Server limits a delete with TOP, PostgreSQL limits a ctid subquery, and the
                // other databases use LIMIT.
                using (DbCommand Cmd = (GladLogginDB.DBType == DatabaseType.sqlserver) ?
                    CreateDBCmd("DELETE TOP(2000) FROM xaf_FileChangeLog WHERE (ResolvedUserId=@UserId) AND (TimeStamp<@TimeStamp)") :
                    (GladLogginDB.DBSubType == DatabaseType.postgres) ?
                    CreateDBCmd("DELETE FROM xaf_FileChangeLog WHERE ctid IN (SELECT ctid FROM xaf_FileChangeLog WHERE (ResolvedUserId=@UserId) AND (TimeStamp<@TimeStamp) LIMIT 2000)") :
                    CreateDBCmd("DELETE FROM xaf_FileChangeLog WHERE (ResolvedUserId=@UserId) AND (TimeStamp<@TimeStamp) LIMIT 2000")
                    )
                {
                    SetDBCommandTimeOut(Cmd, 4200);
                    DateTime ldt = System.DateTime.Now.AddDays(0 - DaysOld);
                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "UserId", UserId.ToLower());
                    AddParameter(Cmd, "TimeStamp", ldt);


                    ExecuteNonQuery(Cmd);
                }
                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletes every user's rows older than DaysOld days in one statement, with the longest
        /// timeout of the purge methods.
        /// </summary>
        static public bool PurgeChanegLog(int DaysOld)
        {
            try
            {
                using (DbCommand Cmd = CreateDBCmd("DELETE FROM xaf_FileChangeLog WHERE  (TimeStamp<@TimeStamp)"))
                {
                    SetDBCommandTimeOut(Cmd, 6400);
                    DateTime ldt = System.DateTime.Now.AddDays(0 - DaysOld);
                    Cmd.CommandType = CommandType.Text;
                    AddParameter(Cmd, "TimeStamp", ldt);


                    ExecuteNonQuery(Cmd);
                }
                return true;
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Finds rows with the same action, resolved user and exact resolved name stamped after
        /// SincThen. It reads on the caller's connection and transaction, so it sees the rows that
        /// transaction holds. The name is compared as given, while the user id is lowered. Returns
        /// null on error, which the createdir check treats as no recent change.
        /// </summary>
        static public List<FenraTra> HasRecentChange(GladDataBaseConnection dbConn, DbTransaction DbT, string Action, string ResolvedUserId, string ResolvedFileName, DateTime SincThen)
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("[MonitorChange][HasRecentChange]:" + Action + "," + ResolvedUserId + "," + ResolvedFileName);
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@ResolvedUserId) AND (ResolvedFileName=@ResolvedFileName) AND (TimeStamp > @OldTime) AND (Action=@Action)"))
                {
                    AddParameter(Cmd, "ResolvedUserId", ResolvedUserId.ToLower());
                    AddParameter(Cmd, "ResolvedFileName", ResolvedFileName);
                    AddParameter(Cmd, "OldTime", SincThen);
                    AddParameter(Cmd, "Action", Action);

                    DataTable dt = GetData(dbConn, DbT, Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[MonitorChange][HasRecentChange]excep:" + Action + "," + ResolvedUserId + "," + ResolvedFileName + "," + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the resolved user's rows from the last LastDays days whose Field contains Filter
        /// anywhere; LastDays 7 keeps rows newer than now minus seven days. Filter is wrapped in %
        /// and bound, so a % or _ inside it still acts as a LIKE wildcard. The query has no ORDER
        /// BY, so row order is left to the database.
        /// </summary>
        static public List<FenraTra> Search(System.Guid DomainId, System.Guid UserId, string Field, string Filter, int StartPosition, int PageCount, int LastDays)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                DateTime TimeStamp = System.DateTime.Now;
                TimeStamp = TimeStamp.Subtract(new TimeSpan(LastDays, 0, 0, 0));
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND (" + Field + " LIKE @Pattern) AND (TimeStamp > @OldTime) "))
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Pattern", "%" + Filter + "%");
                    AddParameter(Cmd, "OldTime", TimeStamp);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Same contains-match for one resolved user, between From and To with both ends excluded,
        /// so a row stamped exactly at From or To is left out.
        /// </summary>
        static public List<FenraTra> SearchEx(System.Guid DomainId, System.Guid UserId, string Field, string Filter, int StartPosition, int PageCount, DateTime From, DateTime To)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND (" + Field + " LIKE @Pattern) AND (TimeStamp > @FromTime) AND (TimeStamp < @ToTime) "))
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Pattern", "%" + Filter + "%");
                    AddParameter(Cmd, "FromTime", From);
                    AddParameter(Cmd, "ToTime", To);
                    SetDBCommandTimeOut(Cmd, 300);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Domain-wide form of SearchEx: the lowered DomainId replaces the user filter, and the
        /// LIKE and exclusive time bounds are the same.
        /// </summary>
        static public List<FenraTra> SearchDomainEx(System.Guid DomainId, string Field, string Filter, int StartPosition, int PageCount, DateTime From, DateTime To)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (DomainId=@DomainId) AND (" + Field + " LIKE @Pattern)  AND (TimeStamp > @FromTime) AND (TimeStamp < @ToTime) "))
                {
                    AddParameter(Cmd, "DomainId", DomainId.ToString().ToLower());
                    AddParameter(Cmd, "Pattern", "%" + Filter + "%");
                    AddParameter(Cmd, "FromTime", From);
                    AddParameter(Cmd, "ToTime", To);
                    SetDBCommandTimeOut(Cmd, 300);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Domain-wide form of Search over the last LastDays days, matching the lowered DomainId.
        /// </summary>
        static public List<FenraTra> SearchDomain(System.Guid DomainId, string Field, string Filter, int StartPosition, int PageCount, int LastDays)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                DateTime TimeStamp = System.DateTime.Now;
                TimeStamp = TimeStamp.Subtract(new TimeSpan(LastDays, 0, 0, 0));
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (DomainId=@DomainId) AND (" + Field + " LIKE @Pattern) AND (TimeStamp > @OldTime) "))
                {
                    AddParameter(Cmd, "DomainId", DomainId.ToString().ToLower());
                    AddParameter(Cmd, "Pattern", "%" + Filter + "%");
                    AddParameter(Cmd, "OldTime", TimeStamp);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Like SearchDomainEx, except that Field must equal Filter exactly, so no wildcards apply
        /// and Filter is bound unchanged.
        /// </summary>
        static public List<FenraTra> SearchDomainExactEx(System.Guid DomainId, string Field, string Filter, int StartPosition, int PageCount, DateTime From, DateTime To)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (DomainId=@DomainId) AND (" + Field + "=@Filter) AND (TimeStamp > @FromTime) AND (TimeStamp < @ToTime)"))
                {
                    AddParameter(Cmd, "DomainId", DomainId.ToString().ToLower());
                    AddParameter(Cmd, "Filter", Filter);
                    AddParameter(Cmd, "FromTime", From);
                    AddParameter(Cmd, "ToTime", To);
                    SetDBCommandTimeOut(Cmd, 300);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Exact-match form of SearchDomain over the last LastDays days.
        /// </summary>
        static public List<FenraTra> SearchDomainExact(System.Guid DomainId, string Field, string Filter, int StartPosition, int PageCount, int LastDays)
        {
            try
            {
                if (!IsSafeSqlName(Field))
                    return null;
                DateTime TimeStamp = System.DateTime.Now;
                TimeStamp = TimeStamp.Subtract(new TimeSpan(LastDays, 0, 0, 0));
                using (DbCommand Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (DomainId=@DomainId) AND (" + Field + "=@Filter) AND (TimeStamp > @OldTime) "))
                {
                    AddParameter(Cmd, "DomainId", DomainId.ToString().ToLower());
                    AddParameter(Cmd, "Filter", Filter);
                    AddParameter(Cmd, "OldTime", TimeStamp);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Get the most recent changes for that folder
        /// </summary>
        static public List<FenraTra> GetFolderChanges(System.Guid Domainid, System.Guid UserId, string Path, int count)
        {
            try
            {
                // count is an int concatenated into TOP or LIMIT, so it adds only a number to the
                // text. ResolvedPath must equal Path exactly, which fits the slash-free parent
                // folder the insert methods store, such as docs/a for docs/a/b.txt.
                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (ResolvedPath=@Path) ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where  (ResolvedUserId=@UserId) AND  (ResolvedPath=@Path) ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Path", Path);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Used to get the most recent change of a file that user opened
        /// </summary>
        static public List<FenraTra> GetFileRecentChanges(System.Guid Domainid, System.Guid UserId, string Path, int count, DateTime ldt)
        {
            try
            {
                // Newest updatefile rows, at most count, for the exact resolved name stamped after
                // ldt.
                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) AND  (TimeStamp > @OldTime) AND (Action='updatefile') ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where  (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) AND  (TimeStamp > @OldTime) AND (Action='updatefile') ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Path", Path);
                    AddParameter(Cmd, "OldTime", ldt);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Filters on UserId, the acting user, rather than ResolvedUserId, so it lists changes this
        /// user made in any owner's space. ChangeId is a tick count, as produced by
        /// GetChangeLogsFromDataTable, turned back into a DateTime; 0 gives the smallest DateTime
        /// and so no lower bound. Returns the newest count rows after it.
        /// </summary>
        static public List<FenraTra> GetChangesRecentDonebyUser(System.Guid UserId, int count, long ChangeId)
        {
            try
            {
                DbCommand Cmd = null;
                DateTime ldt = new DateTime(ChangeId);
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (UserId=@UserId)  AND  (TimeStamp > @OldTime) ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where  (UserId=@UserId)  AND  (TimeStamp > @OldTime)  ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", ldt);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        /// <summary>
        /// Get the most recent changes for that file
        /// </summary>
        static public List<FenraTra> GetFileChanges(System.Guid Domainid, System.Guid UserId, string Path, int count)
        {
            try
            {
                // Newest count rows of any action for the exact resolved name, without a time
                // bound.
                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where  (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Path", Path);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetLastFileChanges(System.Guid Domainid, System.Guid UserId, string Path, int count)
        {
            try
            {
                // Newest count updatefile rows for the exact resolved name, without a time bound.
                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) AND (Action='updatefile')  ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where  (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) AND (Action='updatefile')  ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Path", Path);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }
        static public List<FenraTra> GetFileUpdateChanges(System.Guid Domainid, System.Guid UserId, string Path, int count)
        {
            try
            {
                // Same selection as GetLastFileChanges: the newest count updatefile rows for the
                // exact resolved name.
                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path) AND (Action='updatefile') ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where  (ResolvedUserId=@UserId) AND  (ResolvedFileName=@Path)AND (Action='updatefile')  ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "Path", Path);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetChanges(System.Guid Domainid, System.Guid UserId, string HostId, long ChangeId)
        {
            // Passes the call on to GladReadOnlyLogginDB; InternalGetChanges below is this class's
            // own query with the same parameter list.
            return GladReadOnlyLogginDB.GetChanges(Domainid,  UserId,  HostId,  ChangeId);
        }

        static public List<FenraTra> GetBackupChanges(System.Guid Domainid, System.Guid UserId, string HostId, long ChangeId, DateTime EndTime)
        {
            // Passes the call on to GladReadOnlyLogginDB, adding EndTime.
            return GladReadOnlyLogginDB.GetBackupChanges(Domainid, UserId, HostId, ChangeId, EndTime);
        }
        /// <summary>
        /// Get the last change
        /// </summary>
        static public List<FenraTra> InternalGetChanges(System.Guid Domainid, System.Guid UserId, string HostId, long ChangeId)
        {            
            try
            {
                // ChangeId is the tick count of the last change the caller holds. With ChangeId 0
                // the query returns only the single newest row after a fixed early bound, as a
                // starting point. Otherwise it returns up to 501 rows after ChangeId in ascending
                // order, leaving out accessfile rows. Both modes exclude rows whose HostId equals
                // the caller's, and they include the domain admin's rows when the admin id is
                // known and differs from UserId.
                DateTime ldt = new DateTime(ChangeId);
                string ActualUserid = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
                if (ChangeId == 0)
                    ldt = new DateTime(1970, 1, 1);
                DbCommand Cmd = null;
                if (ChangeId == 0)
                {
                    if (ActualUserid == null || String.Compare(UserId.ToString(), ActualUserid, true) == 0)
                    {
                        if (GladLogginDB.DBType == DatabaseType.sqlserver)
                            Cmd = CreateDBCmd("SELECT TOP 1 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp DESC");
                        else
                            Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp DESC LIMIT 1");


                    }
                    else
                    {
                        if (GladLogginDB.DBType == DatabaseType.sqlserver)
                            Cmd = CreateDBCmd("SELECT TOP 1 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) ORDER BY TimeStamp DESC");
                        else
                            Cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) ORDER BY TimeStamp DESC LIMIT 1");


                        // AdminId is bound here, before the using block takes Cmd; the parameters
                        // shared by all branches are added inside it.
                        AddParameter(Cmd, "AdminId", ActualUserid.ToLower());

                    }
                }
                else
                {
                    if (ActualUserid == null || String.Compare(UserId.ToString(), ActualUserid, true) == 0)
                    {
                        if (GladLogginDB.DBType == DatabaseType.sqlserver)
                            Cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) AND (Action <> 'accessfile') ORDER BY TimeStamp ASC");
                        else
                            Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) AND (Action <> 'accessfile') ORDER BY TimeStamp ASC LIMIT 501");
                    }
                    else
                    {
                        if (GladLogginDB.DBType == DatabaseType.sqlserver)
                            Cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) AND (Action <> 'accessfile')  ORDER BY TimeStamp ASC");
                        else
                            Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) AND (Action <> 'accessfile') ORDER BY TimeStamp ASC LIMIT 501");
                        AddParameter(Cmd, "AdminId", ActualUserid.ToLower());
                    }
                }

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", ldt);
                    AddParameter(Cmd, "HostId", HostId);
                    DataTable dt = GetData(Cmd);
                    // This converter drops any row whose ChangeId equals the caller's, so the row
                    // the caller already holds is not returned again.
                    List<FenraTra> Pair = GetChangeLogsFromDataTableEx(dt, ChangeId);

                    // The trimming below applies to any non-empty result.
                    if (Pair != null && Pair.Count > 0)
                    {
                        // In the ascending mode, the last row is the newest, and its ChangeId
                        // becomes the reference for the trimming below.
                        long lRef = Pair[Pair.Count - 1].ChangeId;

                        // A result shorter than 501 rows whose newest row is more than 2 seconds
                        // old (20,000,000 ticks) is returned untouched. A full result, or one
                        // whose newest row is that recent, goes on to the trimming loop.
                        if (Pair.Count < 501)
                        {
                            long now = System.DateTime.UtcNow.ToLocalTime().Ticks; 
                            if(now >(lRef+20000000) )
                                return Pair;
                        }

                        // Walks back from the newest row, removing rows within 10,000,000 ticks (1
                        // second) of lRef. It stops at the first older row, or once fewer than 5
                        // rows remain. Example: a 501-row list ending at lRef, lRef-0.3 s,
                        // lRef-0.8 s and lRef-1.5 s loses the last three, and 498 are returned.
                        // Six recent rows shrink to 4. A single recent row, as in the ChangeId 0
                        // mode, is removed and an empty list returned.
                        for (int nItem = Pair.Count - 1; nItem >= 0; nItem--)
                        {
                            long nDiff = 0;
                            if (Pair[nItem].ChangeId > lRef)
                                nDiff = (Pair[nItem].ChangeId - lRef);
                            else
                                nDiff = (lRef - Pair[nItem].ChangeId);
                            if (nDiff < (10000 * 1000))    /// 1 second
                            {
                                Pair.RemoveAt(nItem);
                                if (Pair.Count < 5)
                                {
                                    break;
                                }
                            }
                            else
                                break;
                        }
                    }

                    return Pair;
                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetSubUserChangesWithTeamFolder(System.Guid Domainid, System.Guid UserId, int count, long ChangeId, List<ShareForSys> TeamFolders)
        {
            // Returns the user's own changes before ChangeId plus, for each team folder, the
            // domain admin's changes under that folder, merged and sorted newest first by
            // ChangeId. Folder changes are added only when TeamFolders is non-empty, the app is
            // installed and the admin id is known; otherwise the own-change list comes back
            // unmerged, and it can be null. count applies to each query, so count 20 with two
            // folders can return up to 60 rows.
            List<FenraTra> Pairs = GetUserSelfChanges(Domainid, UserId, count, ChangeId);
            if (TeamFolders == null || TeamFolders.Count == 0 || TallanorCloud.IsInstalledApp() == false)
            {
                return Pairs;
            }

            
            if (Pairs == null)
                Pairs = new List<FenraTra>();
            string AllAdminId = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
            if (AllAdminId == null)
                return Pairs;

            foreach (ShareForSys sys in TeamFolders)
            {
                // The admin id text is turned into a Guid here; text that is not a GUID throws
                // FormatException, which this method does not catch.
                List<FenraTra> AddPairs = GetUserFolderChanges(Domainid, new System.Guid(AllAdminId), count, ChangeId, sys.Dir);
                if (AddPairs == null)
                    continue;
                foreach (FenraTra l in AddPairs)
                {
                    Pairs.Add(l);
                }
            }

            if(Pairs.Count != 0)
            {
                // The comparison puts nextPair before firstPair, reversing the natural order, so
                // larger ChangeIds, the newer rows, come first.
                Pairs.Sort(delegate(FenraTra firstPair,
                   FenraTra nextPair)
                {
                    return nextPair.ChangeId.CompareTo(firstPair.ChangeId);
                }
                    );
            }

            return Pairs;

        }
        static public List<FenraTra> GetUserFolderChanges(System.Guid Domainid, System.Guid UserId, int count, long ChangeId, string Folder)
        {
            // Pages backward: returns up to count rows for the resolved user stamped before
            // ChangeId, or before now when it is 0, whose resolved name lies under Folder. One
            // leading slash is removed, so the pattern docs/% matches the slash-free stored names;
            // a % or _ in Folder acts as a wildcard. A null Folder throws inside the try and
            // returns null.
            try
            {
                if (Folder.StartsWith("/"))
                    Folder = Folder.Substring(1);

                System.Diagnostics.Trace.WriteLine("[GetUserSelfChanges]db:" + UserId);
                DateTime lTime;
                if (ChangeId == 0)
                    lTime = System.DateTime.Now;
                else
                    lTime = new DateTime(ChangeId);

                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime) AND (ResolvedFileName LIKE @Pattern) ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime)  AND (ResolvedFileName LIKE @Pattern) ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", lTime);
                    AddParameter(Cmd, "Pattern", Folder + "/%");
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[GetUserSelfChanges] excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetUserSelfChanges(System.Guid Domainid, System.Guid UserId, int count, long ChangeId)
        {
            // Pages backward through the resolved user's rows: up to count rows older than
            // ChangeId, or than now when it is 0, newest first. Passing the smallest ChangeId of
            // one page fetches the next older page.
            try
            {
                System.Diagnostics.Trace.WriteLine("[GetUserSelfChanges]db:" + UserId);
                DateTime lTime;
                if (ChangeId == 0)
                    lTime = System.DateTime.Now;
                else
                    lTime = new DateTime(ChangeId);

                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime) ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime)  ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", lTime);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("[GetUserSelfChanges] excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetUserRecentChanges(System.Guid Domainid, System.Guid UserId, int count, long ChangeId)
        {
            try
            {
                // When present, the NumEventsForNotificationEmail setting replaces count. Text
                // that is not an integer makes TryParse set count to 0, which yields TOP 0 or
                // LIMIT 0 and no rows. Without a ChangeId the window is the last 24 hours;
                // otherwise it covers rows after ChangeId, newest first, up to count.
                string sNum = System.Configuration.ConfigurationManager.AppSettings["NumEventsForNotificationEmail"];
                if(!String.IsNullOrEmpty(sNum))
                {
                    
                    int.TryParse(sNum, out count);
                    System.Diagnostics.Trace.WriteLine("[GetUserRecentChanges]NumEventsForNotificationEmail loaded:" + count);
                }

                System.Diagnostics.Trace.WriteLine("[GetUserRecentChanges]db:" + UserId);
                DateTime lTime;
                if (ChangeId == 0)
                    lTime = System.DateTime.Now.Subtract(new TimeSpan(1, 0, 0, 0));
                else
                    lTime = new DateTime(ChangeId);

                DbCommand Cmd = null;
                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime)  ORDER BY TimeStamp DESC LIMIT " + count);

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", lTime);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Used to get all changes no matter the last change id
        /// </summary>
        static public List<FenraTra> GetUserChanges(System.Guid Domainid, System.Guid UserId, int count, long ChangeId)
        {
            try
            {
                // The admin id is looked up only for an installed app, so elsewhere the query
                // covers only the user's own resolved rows. It pages backward from ChangeId, or
                // from now when it is 0, like GetUserSelfChanges, and adds the admin's rows when
                // the user is not the admin.
                string ActualUserid = null;
               
                System.Diagnostics.Trace.WriteLine("[GetChanges]db:" + UserId);
                DateTime lTime;
                if (ChangeId == 0)
                    lTime = System.DateTime.Now;
                else
                    lTime = new DateTime(ChangeId);

                if (TallanorCloud.IsInstalledApp())
                    ActualUserid = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
                DbCommand Cmd = null;
                if (ActualUserid == null || String.Compare(UserId.ToString(), ActualUserid, true) == 0)
                {
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                        Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime) ORDER BY TimeStamp DESC");
                    else
                        Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime)  ORDER BY TimeStamp DESC LIMIT " + count );

                }
                else
                {
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                        Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp < @OldTime)  ORDER BY TimeStamp DESC");
                    else
                        Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp < @OldTime) ORDER BY TimeStamp DESC LIMIT " + count);
                    AddParameter(Cmd, "AdminId", ActualUserid.ToLower());
                }
                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", lTime);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetUserFileChanges(System.Guid Domainid, System.Guid UserId, int count, long ChangeId)
        {
            try
            {
               // Backward paging like GetUserChanges, limited to updatefile rows; here the admin
               // id is looked up whether or not the app is installed.
               string ActualUserid = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
                System.Diagnostics.Trace.WriteLine("[GetChanges]db:" + UserId);
                DateTime lTime;
                if (ChangeId == 0)
                    lTime = System.DateTime.Now;
                else
                    lTime = new DateTime(ChangeId);

                DbCommand Cmd = null;
                if (ActualUserid == null || String.Compare(UserId.ToString(), ActualUserid, true) == 0)
                {
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                        Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime) AND (Action='updatefile') ORDER BY TimeStamp DESC");
                    else
                        Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime) AND (Action='updatefile')  ORDER BY TimeStamp DESC LIMIT " + count);

                }
                else
                {
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                        Cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp < @OldTime) AND (Action='updatefile')  ORDER BY TimeStamp DESC");
                    else
                        Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp < @OldTime) AND (Action='updatefile') ORDER BY TimeStamp DESC LIMIT " + count);
                    AddParameter(Cmd, "AdminId", ActualUserid.ToLower());
                }
                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", lTime);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTable(dt);

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetUserRecentFileChanges(System.Guid Domainid, System.Guid UserId, int count, long ChangeId)
        {
            try
            {
                // Lists files the acting user updated or opened after ChangeId, or within the last
                // 60 days when it is 0. On SQL Server only the distinct FileName and TimeStamp
                // pairs are selected. The one-argument GetChangeLogsFromDataTableEx reads only
                // FileName, so it accepts either result shape.
                string ActualUserid = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
                System.Diagnostics.Trace.WriteLine("[GetChanges]db:" + UserId);
                DateTime lTime;
                if (ChangeId == 0)
                    lTime = System.DateTime.Now.AddDays(-60);
                else
                    lTime = new DateTime(ChangeId);

                DbCommand Cmd = null;

                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    Cmd = CreateDBCmd("SELECT DISTINCT top " + count + "  FileName, TimeStamp FROM xaf_FileChangeLog  where (UserId=@UserId) AND  (TimeStamp > @OldTime) AND (Action='updatefile' OR Action='accessfile') ORDER BY TimeStamp DESC");
                else
                    Cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (UserId=@UserId) AND  (TimeStamp > @OldTime) AND (Action='updatefile'  OR Action='accessfile')  ORDER BY TimeStamp DESC LIMIT " + count);
                

                using (Cmd)
                {
                    AddParameter(Cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(Cmd, "OldTime", lTime);
                    DataTable dt = GetData(Cmd);
                    return GetChangeLogsFromDataTableEx(dt);

                }
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        static public List<FenraTra> GetChangeLogsFromDataTableEx(DataTable dt)
        {
            // Builds entries that carry only FileName. TraceTime is set to the current UTC time in
            // the universal sortable format, not to the row's own time, and ChangeId keeps its
            // default. A row whose FileName is DBNull fails the cast and is skipped. Returns null
            // only for a null table.
            if (dt == null)
                return null;
            List<FenraTra> Pairs = new List<FenraTra>();

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                try
                {
                    FenraTra l = new FenraTra();

                    l.FileName = (string)dr["FileName"];
                    l.TraceTime = System.DateTime.Now.ToUniversalTime().ToString("u");
                    Pairs.Add(l);
                }
                catch (System.Exception)
                {
                }
            }
            return Pairs;
        }
        /// <summary>
        /// Convert Data table to Change log objects
        /// </summary>
        static public List<FenraTra> GetChangeLogsFromDataTable(DataTable dt)
        {
            // Each row needs string UserId, UserName, ResolvedUserId, FileName, ResolvedFileName
            // and Action and a DateTime TimeStamp. If any of these is missing or DBNull, the cast
            // throws and the row is skipped without trace. Note, HostId and ClientIP each sit in
            // their own try, so a missing or null value only leaves that field unset.
            if (dt == null)
                return null;
            List<FenraTra> Pairs = new List<FenraTra>();

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                try
                {
                    FenraTra l = new FenraTra();

                    l.UserId = (string)dr["UserId"];
                    // UserEmail is filled from the UserName column.
                    l.UserEmail = (string)dr["UserName"];
                    l.ResolvedUserId = (string)dr["ResolvedUserId"];
                    l.FileName = (string)dr["FileName"];
                    l.ResolvedFileName = (string)dr["ResolvedFileName"];
                    l.Action = (string)dr["Action"];
                    // Trimmed so that padded values compare equal to action names such as rename
                    // or updatefile.
                    l.Action = l.Action.Trim();
                    try
                    {
                        l.Trace = (string)dr["Note"];
                    }
                    catch (System.Exception)
                    {
                    }
                    try
                    {
                        l.HostId = (string)dr["HostId"];
                    }
                    catch (System.Exception)
                    {
                    }
                    try
                    {
                        l.ClientIP = (string)dr["ClientIP"];
                    }
                    catch (System.Exception)
                    {
                    }
                    // ChangeId is the raw tick count of the stored TimeStamp, the value callers
                    // pass back for paging. TraceTime converts the time to UTC, where
                    // ToUniversalTime treats a value of unspecified kind as local, and formats it
                    // as yyyy-MM-dd HH:mm:ssZ.
                    DateTime ldt = (DateTime)dr["TimeStamp"];
                    l.TraceTime = ldt.ToUniversalTime().ToString("u");
                    l.ChangeId = ldt.Ticks;
                    Pairs.Add(l);
                }
                catch (System.Exception)
                {
                }
            }
            return Pairs;
        }
        static public List<FenraTra> GetChangeLogsFromDataTableEx(DataTable dt, long ChangeId)
        {
            // Same conversion as GetChangeLogsFromDataTable, except that a row whose ChangeId
            // equals the given one is dropped, so the caller's own boundary row is never handed
            // back.
            if (dt == null)
                return null;
            List<FenraTra> Pairs = new List<FenraTra>();

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                try
                {
                    FenraTra l = new FenraTra();

                    l.UserId = (string)dr["UserId"];
                    l.UserEmail = (string)dr["UserName"];
                    l.ResolvedUserId = (string)dr["ResolvedUserId"];
                    l.FileName = (string)dr["FileName"];
                    l.ResolvedFileName = (string)dr["ResolvedFileName"];
                    l.Action = (string)dr["Action"];
                    l.Action = l.Action.Trim();
                    try
                    {
                        l.Trace = (string)dr["Note"];
                    }
                    catch (System.Exception)
                    {
                    }
                    try
                    {
                        l.HostId = (string)dr["HostId"];
                    }
                    catch (System.Exception)
                    {
                    }
                    try
                    {
                        l.ClientIP = (string)dr["ClientIP"];
                    }
                    catch (System.Exception)
                    {
                    }
                    DateTime ldt = (DateTime)dr["TimeStamp"];
                    l.TraceTime = ldt.ToUniversalTime().ToString("u");
                    l.ChangeId = ldt.Ticks;

                    if (l.ChangeId == ChangeId)
                    {
                        continue;
                    }
                    Pairs.Add(l);
                }
                catch (System.Exception)
                {
                }
            }
            return Pairs;
        }
		#endregion
	}
}
