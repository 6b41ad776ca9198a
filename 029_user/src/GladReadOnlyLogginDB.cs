/*
 * Wraps one shared read-only logging database behind static methods and runs file change-log,
 * file-search and file-metadata queries against it. Every wrapper first calls VerifyDBVer, which
 * reloads the database from GladDatabaseMgr whenever DBTable.m_DBVer differs from the version
 * cached here, and then forwards to the current GladDatabaseInterface. The change-log queries
 * choose between TOP for sqlserver and LIMIT for other databases, bind values through
 * AddParameter, read a DataTable with GetData and turn its rows into FenraTra,
 * GladSearchResultNode or metadata objects. A change row is identified by the tick count of its
 * TimeStamp, and callers pass that value back as ChangeId to continue from where an earlier result
 * ended. Most query methods catch their own exceptions and return null.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using userlib;
using System.Globalization;

//DB containing logging data: filechange etc.

namespace user
{
	//--------------------------------

	public class GladReadOnlyLogginDB
	{
		/// <summary>
		/// Current database. SetDatabase replaces it, and so does VerifyDBVer whenever the version
		/// check triggers a reload.
		/// </summary>
		public static GladDatabaseInterface m_Database = null;
		/// <summary>
		/// Held only around the reads and writes of m_Database and m_DBVer inside VerifyDBVer.
		/// </summary>
		static object m_Lock = new object();
		/// <summary>
		/// Holds the value DBTable.m_DBVer had when m_Database was last loaded by VerifyDBVer. If
		/// the two differ, the next wrapped call reloads the database.
		/// </summary>
		public static long m_DBVer = 0;

		public static bool m_FullTextSearch = false;
		public static bool m_Checked = false;
		
		/// <summary>
		/// Installs db and returns the previous database so a caller can put it back. m_DBVer is
		/// left untouched, so if it differs from DBTable.m_DBVer, the next wrapped call replaces db
		/// with the database from GladDatabaseMgr.
		/// </summary>
		static public GladDatabaseInterface SetDatabase(GladDatabaseInterface db)
		{
			GladDatabaseInterface old = m_Database;
			m_Database = db;
			return old;
		}

		/// <summary>
		/// Returns false regardless of the database type or the m_FullTextSearch field.
		/// </summary>
		static  public bool CanFullTextSearch
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Decides between the TOP and LIMIT forms of each change-log query. Reading it runs the
		/// version check like every other wrapper.
		/// </summary>
		static public DatabaseType DBType
		{
			get {
				VerifyDBVer(); return m_Database.Type;
			}
		}

		static public DbCommand CreateDBCmd(string Sql) {
			VerifyDBVer(); return m_Database.CreateDBCmd(Sql);
		}

		static public void ExecuteNonQuery(DbCommand cmd) {
			VerifyDBVer();
			// Timed with a DBPerfMon keyed by the command text. The string-based ExecuteCmd,
			// ExecuteCmdWithExcep and GetData(string) wrappers are not timed.
			DBPerfMon perfMon = new DBPerfMon(cmd.CommandText);
			m_Database.ExecuteNonQuery(cmd);
			perfMon.EndOp();
		}

		static public void ExecuteCmdWithExcep(string cmdtxt)
		{
			VerifyDBVer();
			m_Database.ExecuteCmdWithExcep(cmdtxt);
		}

		static public bool ExecuteCmd(string cmdtxt) {
			VerifyDBVer(); return m_Database.ExecuteCmd(cmdtxt);
		}

		static public DataTable GetData(DbCommand cmd) {
			VerifyDBVer();
			// Every query method in this class reads through this overload, so their timings are
			// all recorded here.
			DBPerfMon perfMon = new DBPerfMon(cmd.CommandText);
			DataTable t = m_Database.GetData(cmd);
			perfMon.EndOp();
			return t;
		}

        static public DataTable GetData(string commandText)
        {
            VerifyDBVer(); return m_Database.GetData(commandText);
        }

        static public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            VerifyDBVer(); m_Database.AddParameter(cmd, parameterName, value);
        }

        static public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            VerifyDBVer(); m_Database.SetDBCommandTimeOut(cmd, Seconds);
        }

		/// <summary>
		/// Runs the command on a connection and transaction the caller supplies. Unlike the
		/// single-argument overload, it is not timed.
		/// </summary>
		static public void ExecuteNonQuery(GladDataBaseConnection Conn, DbTransaction DbT, DbCommand cmd)
		{
			VerifyDBVer(); m_Database.ExecuteNonQuery(Conn, DbT, cmd);
		}

		static public bool TableExists(string TableName)
		{
			VerifyDBVer();
			return m_Database.TableExists(TableName);
		}

		static public bool IndexExists(string TableName, string IndexName)
		{
			VerifyDBVer();
			return m_Database.IndexExists(TableName, IndexName);
		}

		/// <summary>
		/// Reads a database value as a long. DBNull gives 0, a boxed long is unboxed directly, and
		/// any other value is parsed from its string form. For example, a boxed int 42 fails the
		/// unboxing cast, and then "42" parses to 42. Text that long.Parse rejects throws
		/// FormatException to the caller.
		/// </summary>
		static public long SafeConvertToLong(object o)
		{
			long nRet = 0;
			if(DBNull.Value.Equals(o) == false)
			{
				// Unboxing succeeds only when the boxed type is exactly long, so int, decimal or
				// string values end up in the catch.
				try{nRet = (long)o;}
				catch
				{
					nRet = long.Parse(o.ToString());
				}
			}
			return nRet;
		}

		static public GladDataBaseConnection GetDbConnection()
		{
			VerifyDBVer();
			return m_Database.GetDbConnection();
		}

		/// <summary>
		/// Reloads the read-only logging database when DBTable.m_DBVer no longer matches the
		/// version cached here, or when none is set. The fetch runs outside the lock, and the lock
		/// is taken again only to store the result.
		/// </summary>
		static void VerifyDBVer()
		{
			GladDatabaseInterface new_db = null;
			long new_ver = 0;

			lock(m_Lock)
			{
				// No database loaded yet. new_db stays null so that it is fetched below, and the
				// current global version is recorded to store with it.
				if(m_Database == null)
				{
					GladTrace.WriteLine("[loggingdb]VerifyDBVer: null database");
					new_db = null;
					new_ver = DBTable.m_DBVer;
				}
				else
				{
					long tempDBVer = DBTable.m_DBVer;
					new_db = m_Database;
					// The version has moved on since the last load. Dropping the cached reference
					// makes the fetch below replace it.
					if(tempDBVer != m_DBVer)
					{
						new_db = null;
						new_ver = DBTable.m_DBVer;
					}
				}
			}

			if(new_db == null)
			{
				// Called outside the lock, so several threads that see the same stale version may
				// each fetch, and the last store wins.
				new_db = GladDatabaseMgr.GetReadOnlyLoggingDatabase();
				// A null result leaves m_Database and m_DBVer as they were, so the next wrapped
				// call repeats the check and the fetch.
				if(new_db != null)
				{
					lock(m_Lock)
					{
						m_Database = new_db;
						m_DBVer = new_ver;
					}
				}
			}
		}

        /// <summary>
        /// Accepts only non-empty names made of letters, digits and underscores, as
        /// char.IsLetterOrDigit judges them, which includes non-ASCII letters. For example,
        /// "ResolvedFileName" passes, while "Name; x" fails on the space and the semicolon. This is
        /// the only check applied to a column name before it is spliced into SQL text.
        /// </summary>
        static bool IsSafeColumnName(string Field)
        {
            if (string.IsNullOrEmpty(Field)) return false;
            foreach (char c in Field)
            {
                if (!char.IsLetterOrDigit(c) && c != '_') return false;
            }
            return true;
        }

        /// <summary>
        /// Pages backwards through one user's change log under a folder, returning up to count rows
        /// older than the ChangeId cursor, newest first. A caller passes 0 for the first page, then
        /// the ChangeId of the last entry received to get the next older page.
        /// </summary>
        static public List<FenraTra> GetUserFolderChanges(Guid Domainid,  Guid UserId, int count, long ChangeId, string Folder)
        {
            try
            {
                // Only one leading slash is removed, so "/docs" and "docs" both become the prefix
                // "docs/%". A null Folder throws here, and the method returns null.
                if (Folder.StartsWith("/")) Folder = Folder.Substring(1);
                GladTrace.WriteLine("[GetUserSelfChanges]db:" + UserId);
                DateTime OldTime;
                // ChangeId is a tick count, so new DateTime(ChangeId) restores the exact TimeStamp
                // of the row it came from. A ChangeId of 0 starts from the current local time.
                if (ChangeId == 0) OldTime = DateTime.Now;
                else OldTime = new DateTime(ChangeId);

                DbCommand cmd = null;
                // Both dialect variants carry the same filters and differ only in how the row
                // count is limited. count is an int, so concatenating it adds only digits to the
                // SQL.
                if (DBType == DatabaseType.sqlserver)
                    cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime) AND (ResolvedFileName LIKE @Pattern)  ORDER BY TimeStamp DESC");
                else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp < @OldTime)  AND (ResolvedFileName LIKE @Pattern) ORDER BY TimeStamp DESC LIMIT " + count);

                using (cmd)
                {
                    // Bound as the lowercase Guid string. Every change-log query in this class
                    // binds UserId the same way, so all of them compare against the same form.
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "OldTime", OldTime);
                    AddParameter(cmd, "Pattern", Folder+ "/%");
                    using (DataTable t = GetData(cmd))
                    {
                        // The cursor is also passed to the converter, which drops any row whose
                        // ticks equal it.
                        return GetChangeLogsFromDataTableEx(t, ChangeId);
                    }
                }
            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("[GetUserSelfChanges] excep:" + excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Searches one user's changes under a folder from the last LastDays days, newest first, up
        /// to count rows. When Filter is non-empty, the column named by Field must also contain
        /// Filter. For example, LastDays 7 keeps rows whose TimeStamp is later than the current
        /// local time minus seven days.
        /// </summary>
        static public List<FenraTra> SearchUserFolderChanges(Guid Domainid, Guid UserId, int count, string Field, string Filter, int LastDays,  string Folder)
        {
            try
            {
                if (Folder.StartsWith("/")) Folder = Folder.Substring(1);
                DateTime OldTime = DateTime.Now;
                OldTime = OldTime.Subtract(new TimeSpan(LastDays , 0, 0, 0));


                DbCommand cmd = null;
                // Field is checked only on this branch, because only this branch puts it into the
                // SQL. With an empty Filter, any Field value is ignored.
                if(!string.IsNullOrEmpty(Filter))
                {
                    // A rejected name returns null before any command is created.
                    if (!IsSafeColumnName(Field))
                    {
                        GladTrace.WriteLine("[GetUserSelfChanges] invalid field");
                        return null;
                    }
                    if (DBType == DatabaseType.sqlserver)
                        cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (ResolvedFileName LIKE @Pattern)  AND (" + Field + " LIKE @Pattern1)   ORDER BY TimeStamp DESC");
                    else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime)  AND (ResolvedFileName LIKE @Pattern) AND ("+Field+" LIKE @Pattern1)  ORDER BY TimeStamp DESC LIMIT " + count);
                }
                else
                {
                    if (DBType == DatabaseType.sqlserver)
                        cmd = CreateDBCmd("SELECT TOP " + count + " *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (ResolvedFileName LIKE @Pattern)  ORDER BY TimeStamp DESC");
                    else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime)  AND (ResolvedFileName LIKE @Pattern) ORDER BY TimeStamp DESC LIMIT " + count);
                }
                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "OldTime", OldTime);
                    AddParameter(cmd, "Pattern", Folder + "/%");
                    // Filter is wrapped as %Filter% without escaping, so any % and _ the caller
                    // passes keep their LIKE meaning.
                    if(!string.IsNullOrEmpty(Filter)) AddParameter(cmd, "Pattern1", "%"+Filter+ "%");
                    using (DataTable t = GetData(cmd))
                    {
                        // A cursor of 0 is passed, so the converter drops only rows whose ChangeId
                        // is 0.
                        return GetChangeLogsFromDataTableEx(t, 0);
                    }
                }
            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("[GetUserSelfChanges] excep:" + excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Incremental poll of changes made by other hosts. It covers one user and, when the domain
        /// has a separate admin account, that admin's rows as well. ChangeId 0 returns only the
        /// newest change of the last three minutes, as a starting cursor. A non-zero ChangeId
        /// returns up to 501 later rows in ascending order. When nothing new is found, the caller
        /// may get a single dummy entry whose ChangeId moves its cursor forward.
        /// </summary>
        static public List<FenraTra> GetChanges(Guid Domainid, Guid UserId, string HostId, long ChangeId)
        {
            try
            {
                
                DateTime d = DateTime.UtcNow.ToLocalTime();

                DateTime OldTime = new DateTime(ChangeId);
                String AdminId = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
                bool addDummy = true;
                GladTrace.WriteLine("[FCL][getchnages]" + Domainid+","+ UserId+ "," +ChangeId+ "," +HostId);
                // d becomes the current local time minus three minutes. It is both the lookback
                // window for ChangeId 0 and the cursor value a dummy entry carries.
                d = d.AddMinutes(-3);
                if (ChangeId == 0)
                {
                    OldTime = d;
                }
                else
                {
                    // The cursor is already within the last three minutes, so no dummy is made: an
                    // empty poll returns an empty list and the cursor stays put. Example: with a
                    // cursor one minute old, d is three minutes old, so d < OldTime and addDummy
                    // becomes false.
                    if (d < OldTime)
                    {
                        addDummy = false;
                        d = OldTime;
                    }

                }
                
                DbCommand cmd = null;
                if (ChangeId == 0) {

                    // The admin's rows are added only when an admin id exists and differs from
                    // UserId, compared case-insensitively. Otherwise the query filters on UserId
                    // alone.
                    if(AdminId == null || string.Compare(UserId.ToString(), AdminId, true) == 0)
                    {
                        if(DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 1 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp DESC");
                        else cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp DESC LIMIT 1");
                    }
                    else
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 1 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) ORDER BY TimeStamp DESC");
                        else cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) ORDER BY TimeStamp DESC LIMIT 1");
                        // AdminId appears only in this branch's SQL, so it is bound here rather
                        // than with the shared parameters below.
                        AddParameter(cmd, "AdminId", AdminId.ToLower());
                    }
                }
                else
                {
                    if(AdminId == null || string.Compare(UserId.ToString(), AdminId, true) == 0)
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND  (TimeStamp < @OldTime1) AND (HostId <> @HostId) ORDER BY TimeStamp ASC");
                        else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime)  AND  (TimeStamp < @OldTime1) AND (HostId <> @HostId) ORDER BY TimeStamp ASC LIMIT 501");
                    }
                    else
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND  (TimeStamp < @OldTime1)  AND (HostId <> @HostId) ORDER BY TimeStamp ASC");
                        else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND  (TimeStamp < @OldTime1) AND (HostId <> @HostId) ORDER BY TimeStamp ASC LIMIT 501");
                        AddParameter(cmd, "AdminId", AdminId.ToLower());
                    }

                    // The upper bound is the current local time minus two seconds, so rows from
                    // the last two seconds are left for a later poll.
                    AddParameter(cmd, "OldTime1", DateTime.Now.AddSeconds(-2));
                }

                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "OldTime", OldTime);
                    AddParameter(cmd, "HostId", HostId);

                    using (DataTable t = GetData(cmd))
                    {
                        var l = GetChangeLogsFromDataTableEx(t, ChangeId);

                        if (l == null) GladTrace.WriteLine("[FCL][getchnages][null]");
                        else if (l.Count == 0) GladTrace.WriteLine("[FCL][getchnages][empty]");
                        else
                        {
                            GladTrace.WriteLine("[FCL][getchnages]+++++" + l.Count);
                            foreach (FenraTra e in l)
                            {
                                GladTrace.WriteLine("[FCL][read]"+ e.ResolvedFileName +","+ e.ChangeId);
                            }
                            GladTrace.WriteLine("[FCL][getchnages]+++++" + l.Count);
                        }

                        // A dummy is made only for an empty list, not for null, and only when
                        // addDummy still holds. Example: a cursor ten minutes old and no rows give
                        // a dummy whose ChangeId is the ticks of now minus three minutes, so the
                        // next poll scans only from there.
                        if ((l != null && l.Count == 0) && addDummy)
                        {
                            l = new List<FenraTra>();
                            FenraTra e = new FenraTra();
                            e.ChangeId = d.Ticks;
                            e.FileName = "System Dummy Change";
                            e.ResolvedFileName = "System Dummy Change";
                            e.UserId = UserId.ToString();
                            e.Action = "dummy";
                            e.ResolvedUserId = UserId.ToString();
                            l.Add(e);
                        }
                        return l;
                    }
                }
            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("TableExists, excep:" + excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Scans change rows of all users after d, oldest first, up to 501 rows. The row whose
        /// ticks equal d is dropped, so passing back the time of the last returned entry continues
        /// without repeating it.
        /// </summary>
        static public List<FenraTra> ScanChanges(DateTime d)
		{
			try
			{
                DbCommand cmd = null;
                if (DBType == DatabaseType.sqlserver)
                    cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where  (TimeStamp > @OldTime) ORDER BY TimeStamp ASC");
                else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where  (TimeStamp > @OldTime)  ORDER BY TimeStamp ASC LIMIT 501");

                using (cmd)
                {
                    AddParameter(cmd, "OldTime", d);

                    using (DataTable t = GetData(cmd))
                    {
                        return GetChangeLogsFromDataTableEx(t, d.Ticks);
                    }
                }

            }
            catch (Exception excep)
			{
				GladTrace.WriteLine("TableExists, excep:" + excep.Message);
			}
			return null;
		}

        /// <summary>
        /// Returns up to 501 of the user's changes after d made from hosts other than HostId,
        /// oldest first. It then trims near-simultaneous entries at the end of the list.
        /// </summary>
        static public List<FenraTra> GetConfigChanges(Guid UserId, DateTime d, string HostId)
        {
            try
            {

                DbCommand cmd = null;
                if (DBType == DatabaseType.sqlserver)
                    cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp ASC");
                else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId)  ORDER BY TimeStamp ASC LIMIT 501");

                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "OldTime", d);
                    AddParameter(cmd, "HostId", HostId);

                    using (DataTable t = GetData(cmd))
                    {
                        // Rows whose ticks equal d are dropped, so the boundary row of an earlier
                        // call is not returned twice.
                        var l = GetChangeLogsFromDataTableEx(t, d.Ticks);

                        if (l!=null && l.Count> 502)
                        {
                            // FirstPullId is the ChangeId of the last, newest entry, because the
                            // rows are in ascending TimeStamp order.
                            long FirstPullId = l[l.Count - 1].ChangeId;
                            if (l.Count < 501)
                            {
                                DateTime n = DateTime.UtcNow;
                                n = n.ToLocalTime();
                                long nDate = n.Ticks;
                                if (nDate > FirstPullId + 20000000L) // 2s
                                {
                                    return l;
                                }
                            }

                            // Walks back from the newest entry and removes each entry lying less
                            // than one second from FirstPullId. It stops at the first entry one
                            // second or more away, or once fewer than five entries remain.
                            // Example: last entries at T-1.5s, T-0.4s and T lose T and T-0.4s,
                            // then the walk stops at T-1.5s.
                            for (int i = l.Count - 1; i >= 0; i--)
                            {
                                long idiff;
                                // ChangeIds are ticks, so the absolute difference is in
                                // 100-nanosecond units, and 10000000 of them make one second.
                                if (l[i].ChangeId > FirstPullId) idiff = (l[i].ChangeId - FirstPullId);
                                else idiff = (FirstPullId - l[i].ChangeId);
                                if (idiff < 10000000L) // 1000ms
                                {
                                    l.RemoveAt(i);
                                    if (l.Count < 5)
                                    {
                                        break;
                                    }
                                }
                                else break;
                            }
                        }
                        return l;
                    }
                }

            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("TableExists, excep:" + excep.Message);
            }
            return null;
        }

        /// <summary>
        /// Change feed bounded by EndTime for one user, with the domain admin's rows added as in
        /// GetChanges. ChangeId 0 returns only the newest matching row as a starting cursor.
        /// Otherwise it returns up to 501 rows with OldTime &lt; TimeStamp &lt;= EndTime, oldest
        /// first, and trims near-simultaneous entries at the end as GetConfigChanges does. No dummy
        /// entry is made here, so an empty range yields an empty list.
        /// </summary>
        static public List<FenraTra> GetBackupChanges(Guid Domainid, Guid UserId, string HostId, long ChangeId, DateTime EndTime)
        {
            try
            {
                DateTime OldTime = new DateTime(ChangeId);
                String AdminId = GladCloudDomain.GetDomainAdminId(Domainid.ToString());
                // ChangeId 0 replaces the lower bound with a fixed early time, so the single-row
                // query below returns the newest row overall for these users from other hosts.
                if (ChangeId ==0) OldTime = new DateTime(1970, 1, 1);
                DbCommand cmd = null;

                if (ChangeId == 0)//first one?
                {
                    
                    if (AdminId == null || string.Compare(UserId.ToString(), AdminId, true) == 0)
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 1 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp DESC");
                        else cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND (HostId <> @HostId) ORDER BY TimeStamp DESC LIMIT 1");
                    }
                    else
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 1 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) ORDER BY TimeStamp DESC");
                        else cmd = CreateDBCmd("SELECT  *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND (HostId <> @HostId) ORDER BY TimeStamp DESC LIMIT 1");
                        AddParameter(cmd, "AdminId", AdminId.ToLower());
                    }
                }
                else
                {
                    if (AdminId == null || string.Compare(UserId.ToString(), AdminId, true) == 0)
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND  (TimeStamp <= @NewTime) AND (HostId <> @HostId) ORDER BY TimeStamp ASC");
                        else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId) AND  (TimeStamp > @OldTime) AND  (TimeStamp <= @NewTime) AND (HostId <> @HostId) ORDER BY TimeStamp ASC LIMIT 501");
                    }
                    else
                    {
                        if (DBType == DatabaseType.sqlserver)
                            cmd = CreateDBCmd("SELECT TOP 501 *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND  (TimeStamp <= @NewTime) AND (HostId <> @HostId) ORDER BY TimeStamp ASC");
                        else cmd = CreateDBCmd("SELECT *  FROM xaf_FileChangeLog  where (ResolvedUserId=@UserId OR ResolvedUserId=@AdminId) AND  (TimeStamp > @OldTime)  AND  (TimeStamp <= @NewTime) AND (HostId <> @HostId) ORDER BY TimeStamp ASC LIMIT 501");
                        AddParameter(cmd, "AdminId", AdminId.ToLower());
                    }

                    // EndTime is inclusive (<=), unlike the exclusive upper bound GetChanges uses.
                    AddParameter(cmd, "NewTime", EndTime);
                }


                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "OldTime", OldTime);
                    AddParameter(cmd, "HostId", HostId);

                    using (DataTable t = GetData(cmd))
                    {
                        var l = GetChangeLogsFromDataTableEx(t, ChangeId);

                        // Uses the same trimming walk as GetConfigChanges, measured against the
                        // ChangeId of the newest entry.
                        if (l != null && l.Count > 502)
                        {
                            long FirstPullId = l[l.Count - 1].ChangeId;
                            if (l.Count < 501)
                            {
                                DateTime n = DateTime.UtcNow;
                                n = n.ToLocalTime();
                                long nDate = n.Ticks;
                                if (nDate > FirstPullId + 20000000L) // 2s
                                {
                                    return l;
                                }
                            }

                            for (int i = l.Count - 1; i >= 0; i--)
                            {
                                long idiff;
                                if (l[i].ChangeId > FirstPullId) idiff = (l[i].ChangeId - FirstPullId);
                                else idiff = (FirstPullId - l[i].ChangeId);
                                if (idiff < 10000000L) // 1000ms
                                {
                                    l.RemoveAt(i);
                                    if (l.Count < 5)
                                    {
                                        break;
                                    }
                                }
                                else break;
                            }
                        }

                        return l;
                    }
                }
            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("TableExists, excep:" + excep.Message);
            }
            return null;
        }
        #region Fulltext search

        /// <summary>
        /// Searches xaf_Files with the MySQL full-text form MATCH ... AGAINST, limited to paths
        /// under UnderPath and sorted by LastModify, newest first. There is no sqlserver variant,
        /// and the query uses LIMIT whatever DBType reports.
        /// </summary>
        static public List<GladSearchResultNode>  FullTextSearchUnder(string UserId, string AdminId, string Filter, int PageCount, string UnderPath)
        {
            try
            {
                GladTrace.WriteLine("[FSSearch][FullTextSearch]" + Filter);

                DbCommand cmd = null;
                // String.Compare here is case-sensitive, unlike the case-insensitive admin check
                // in the change-log queries. UserId and AdminId are bound as given, without
                // lowercasing.
                if (String.Compare(UserId, AdminId) == 0)
                {
                    cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId) AND Match (FileName) AGAINST (@Filter)  AND (FullPath Like @UnderPath) ORDER BY LastModify DESC LIMIT " + PageCount);
                }
                else {
                    cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND Match (FileName) AGAINST (@Filter)  AND (FullPath Like @UnderPath)  ORDER BY LastModify DESC LIMIT " + PageCount);
                    AddParameter(cmd, "AdminId", AdminId);
                }

                AddParameter(cmd, "UserId", UserId);
                AddParameter(cmd, "Filter", Filter);
                // UnderPath gets "/%" appended, so "/docs" matches "/docs/a.txt" and deeper paths,
                // but not "/docs" itself or "/docsx/a".
                AddParameter(cmd, "UnderPath", UnderPath+"/%");

                // Full-text queries get a 20-second command timeout. A timeout surfaces as an
                // exception, which is logged and turned into null.
                SetDBCommandTimeOut(cmd, 20);
                using (DataTable t = GetData(cmd))
                {
                    return GetFilesFromDataTable(t);
                }

            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("[FSSearch][FullTextSearch]excep:" + Filter + "," + excep.ToString());
            }
            return null;

        }

        /// <summary>
        /// The same search as FullTextSearchUnder, without the path restriction.
        /// </summary>
        static public List<GladSearchResultNode> FullTextSearch(string UserId, string AdminId, string Filter, int PageCount)
        {
            try
            {
                GladTrace.WriteLine("[FSSearch][FullTextSearch]" + Filter);

                DbCommand cmd = null;
                if (String.Compare(UserId, AdminId) == 0)
                {
                    cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId) AND Match (FileName) AGAINST (@Filter)  ORDER BY LastModify DESC LIMIT " + PageCount);
                }
                else
                {
                    cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND Match (FileName) AGAINST (@Filter)  ORDER BY LastModify DESC LIMIT " + PageCount);
                    AddParameter(cmd, "AdminId", AdminId);
                }

                AddParameter(cmd, "UserId", UserId);
                AddParameter(cmd, "Filter", Filter);

                SetDBCommandTimeOut(cmd, 20);
                using (DataTable t = GetData(cmd))
                {
                    return GetFilesFromDataTable(t);
                }

            }
            catch (Exception excep)
            {
                GladTrace.WriteLine("[FSSearch][FullTextSearch]excep:" + Filter+"," + excep.ToString());
            }
            return null;

        }
        #endregion

        /// <summary>
        /// Looks up one metadata value for a file. The path is split and hashed into a container
        /// hash and a file-name hash, and the row matching StorageType, Bucket, both hashes and Tag
        /// is read. Only exactly one matching row yields its Meta; no row, several rows or an
        /// exception inside the query give null.
        /// </summary>
        static public string GetFileMeta(string StorageType,  string Bucket,  string path, string Tag)
        {
            string ContainerHash = null;
            string FileHash = null;
            // Runs before the try block, so a null path throws to the caller instead of returning
            // null.
            ContainerHash = ParsePathAsHash(path, ref FileHash);
            GladTrace.WriteLine("[GetFileMeta]:" + StorageType + "," + Bucket+ "," + Tag +","+ path + "," + ContainerHash + "," + FileHash);

            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT Meta From xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash AND Tag=@Tag "))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "StorageType", StorageType);
                    AddParameter(cmd, "Bucket", Bucket);
                    AddParameter(cmd, "ContainerHash", ContainerHash);
                    AddParameter(cmd, "FileNameHash", FileHash);
                    AddParameter(cmd, "Tag", Tag);
                    DataTable t = GetData(cmd);
                    if (t != null && t.Rows != null && t.Rows.Count == 1)
                    {
                        using (t)
                        {
                            // Casting a DBNull Meta throws InvalidCastException, which the outer
                            // catch turns into null.
                            return (string)t.Rows[0]["Meta"];
                        }
                    }
                    else return null;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns every Tag/Meta pair stored for one file, using the same path hashing as
        /// GetFileMeta. No matching rows gives an empty list, not null.
        /// </summary>
        static public List <NamedValue> GetFileMetas(string StorageType,  string Bucket,  string path )
        {
            string ContainerHash = null;
            string FileHash = null;
            ContainerHash = ParsePathAsHash(path, ref FileHash);
            
            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT Tag, Meta From xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash AND FileNameHash=@FileNameHash "))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "StorageType", StorageType);
                    AddParameter(cmd, "Bucket", Bucket);
                    AddParameter(cmd, "ContainerHash", ContainerHash);
                    AddParameter(cmd, "FileNameHash", FileHash);
                    DataTable t = GetData(cmd);
                    if (t != null && t.Rows != null )
                    {
                        using (t)
                        {
                            List<NamedValue > metas = new List<NamedValue>();
                            foreach(DataRow dr in t.Rows)
                            {
                                // A row with DBNull in Tag or Meta fails its cast and is skipped
                                // without stopping the others.
                                try
                                {
                                    NamedValue metaitem = new NamedValue();
                                    metaitem.Name = (string)dr["Tag"];
                                    metaitem.Value = (string)dr["Meta"];
                                    metas.Add(metaitem);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            return metas;
                        }
                    }
                    else return null;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// Maps each file in a folder to its Meta for one Tag, keyed by the trimmed FileNameHash,
        /// so a caller looks a file up with HashString of its name.
        /// </summary>
        static public Dictionary<string, string>  GetFolderMetas(string StorageType,  string Bucket,  string Container, string Tag)
        {
            Dictionary<string, string> p = null;
            string ContainerHash = null;
            // One trailing slash is removed, and an empty result is hashed as "/". So "docs/"
            // hashes "docs", while both "/" and "" hash "/". A null Container throws here, before
            // the try block.
            if(Container.EndsWith("/")) Container = Container.Substring(0, Container.Length-1);
            if (string.IsNullOrEmpty(Container)) ContainerHash = HashString("/");
            else
            {   
                ContainerHash = HashString(Container);
            }
            GladTrace.WriteLine("[FileMeta][GetFolderMetas]:" + StorageType + "," + Bucket + "," + Tag + "," +Container + "," + ContainerHash);

            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT FileNameHash, Meta From xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash  AND Tag=@Tag "))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "StorageType", StorageType);
                    AddParameter(cmd, "Bucket", Bucket);
                    AddParameter(cmd, "ContainerHash", ContainerHash);
                    AddParameter(cmd, "Tag", Tag);
                    DataTable t = GetData(cmd);
                    if (t != null && t.Rows != null)
                    {
                        using (t)
                        {
                            p = new Dictionary<string, string>();
                            foreach(DataRow d in t.Rows)
                            {
                                try
                                {
                                    string FileNameHash = (string)d["FileNameHash"];
                                    string Meta = (string)d["Meta"];
                                    // Trimming strips surrounding whitespace from the stored hash
                                    // so that keys compare equal to HashString output, which has
                                    // none.
                                    if(!string.IsNullOrEmpty(FileNameHash)) FileNameHash = FileNameHash.Trim();
                                    // Dictionary.Add throws on a repeated key, and the catch skips
                                    // that row, so the first row read for a hash wins.
                                    p.Add(FileNameHash, Meta);
                                }
                                catch(Exception)
                                {
                                     
                                }
                            }

                            return p;
                        }

                    }
                    else return null;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns every metadata item of every tag in a folder, one list element per row, with the
        /// same container hashing and trimming as the tagged overload. Repeated hashes are all
        /// kept.
        /// </summary>
        static public List<GladDBFileMetaItem> GetFolderMetas(string StorageType, string Bucket, string Container)
        {
            List<GladDBFileMetaItem> p = null;
            string ContainerHash = null;
            if (Container.EndsWith("/")) Container = Container.Substring(0, Container.Length - 1);
            if (string.IsNullOrEmpty(Container)) ContainerHash = HashString("/");
            else ContainerHash = HashString(Container);
            GladTrace.WriteLine("[GetFolderMetas]:" + StorageType + "," + Bucket + "," +Container+ "," + ContainerHash);

            try
            {
                using (DbCommand cmd = CreateDBCmd("SELECT FileNameHash, Meta, Tag From xaf_FileMeta WHERE StorageType=@StorageType AND Bucket=@Bucket AND ContainerHash=@ContainerHash"))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "StorageType", StorageType);
                    AddParameter(cmd, "Bucket", Bucket);
                    AddParameter(cmd, "ContainerHash", ContainerHash);
                    DataTable t = GetData(cmd);
                    if (t != null && t.Rows != null)
                    {
                        using (t)
                        {
                            p = new List< GladDBFileMetaItem>();
                            foreach (DataRow d in t.Rows)
                            {
                                try
                                {
                                    string FileNameHash = (string)d["FileNameHash"];
                                    string Meta = (string)d["Meta"];
                                    string Tag = (string)d["Tag"];
                                    if (!string.IsNullOrEmpty(FileNameHash)) FileNameHash = FileNameHash.Trim();
                                    GladDBFileMetaItem item = new GladDBFileMetaItem();
                                    item.FileNameHash = FileNameHash;
                                    item.Meta = Meta;
                                    item.Tag = Tag;
                                    p.Add(item);
                                }
                                catch (Exception)
                                {

                                }
                            }
                            return p;
                        }
                    }
                    else return null;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Converts xaf_Files rows to search results, and a null table gives null. FileName,
        /// FullPath and UserId are required, so a row that fails any of them is skipped. LastModify
        /// and Size are optional and stay unset when unreadable.
        /// </summary>
        static public List <GladSearchResultNode> GetFilesFromDataTable(DataTable dt)
        {
            if (dt == null) return null;

            List<GladSearchResultNode> list = new List <GladSearchResultNode>();
            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    GladSearchResultNode entry = new GladSearchResultNode();

                    entry.Name = (string)row["FileName"];
                    entry.FullPath = (string)row["FullPath"];
                    entry.UserId = (string)row["UserId"];

                    try
                    {
                        // Formatted with DateTime.ToString(), so the text follows the current
                        // culture of the running thread.
                        entry.LastModified = ((DateTime)row["LastModify"]).ToString();
                    }
                    catch (Exception) { }

                    try
                    {
                        // Any stored numeric or text type is accepted, because the value is read
                        // through ToString.
                        object st = row["Size"];
                        entry.Size = st.ToString();
                    }
                    catch (Exception) { }
                    list.Add(entry);

                }
                catch (Exception)
                {
                }

            }
            return list;

        }

        /// <summary>
        /// Converts xaf_FileChangeLog rows into FenraTra entries and drops any entry whose ChangeId
        /// equals the given cursor, which keeps the boundary row of an earlier page out of the next
        /// one. A null table or null Rows returns null. A row that fails a required column is
        /// logged and skipped.
        /// </summary>
        static public List<FenraTra> GetChangeLogsFromDataTableEx(DataTable dt, long ChangeId)
        {
            if (dt == null)
            {
                GladTrace.WriteLine("[FCL][getchnages]" + ChangeId +", null data");
                return null;
            }
            if (dt.Rows != null)
            {
                GladTrace.WriteLine("[FCL][getchnages]" + ChangeId + ", "+ dt.Rows.Count);
            }
            else
            {
                GladTrace.WriteLine("[FCL][getchnages]" + ChangeId + ", null data raws");
                return null;
            }
            List<FenraTra> list = new List<FenraTra>();
            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    FenraTra entry = new FenraTra();

                    // UserId, UserName, ResolvedUserId, FileName, ResolvedFileName, Action and
                    // DomainId are required. A DBNull in any of them fails the cast and skips the
                    // whole row.
                    entry.UserId = (string)row["UserId"];
                    entry.UserEmail = (string)row["UserName"];
                    entry.ResolvedUserId = (string)row["ResolvedUserId"];
                    entry.FileName = (string)row["FileName"];
                    entry.ResolvedFileName = (string)row["ResolvedFileName"];
                    entry.Action = (string)row["Action"];
                    entry.Action = entry.Action.Trim();
                    entry.DomainId = (string)row["DomainId"];

                    // Note, HostId and ClientIP are optional, and a failure in any of them only
                    // leaves that field unset.
                    try
                    {
                        entry.Trace = (string)row["Note"];
                    }
                    catch (Exception){}

                    try
                    {
                        entry.HostId = (string)row["HostId"];
                    }
                    catch (Exception){}

                    try
                    {
                        entry.ClientIP = (string)row["ClientIP"];
                    }
                    catch (Exception) { }

                    DateTime dtime = new DateTime();
                    
                    try
                    {
                        // Handles a TimeStamp given as text, which is parsed with en-US rules, or
                        // as a DateTime, which the direct cast in the catch also covers. If both
                        // fail, the outer catch logs and skips the row.
                        dtime = Convert.ToDateTime(row["TimeStamp"], new CultureInfo("en-US"));
                    }
                    catch (Exception){
                        dtime = (DateTime)row["TimeStamp"];
                    }

                    try
                    {
                        // TraceTime is rendered in UTC with the "u" format. ChangeId keeps the
                        // ticks of the value as read, without conversion, so it matches the
                        // TimeStamp that the queries compare new DateTime(ChangeId) against.
                        entry.TraceTime = dtime.ToUniversalTime().ToString("u");
                        entry.ChangeId = dtime.Ticks;
                    }
                    catch (Exception){}

                    // Example: with a cursor of 5000, a row whose TimeStamp has 5000 ticks is
                    // skipped, while a row at 5001 ticks is kept.
                    if (entry.ChangeId == ChangeId)
                    {
                        continue;
                    }
                    list.Add(entry);
                }
                catch (Exception e)
                {
                    GladTrace.WriteLine("[FCL][getchnages]" + ChangeId + ", excep:"+ e.ToString());
                }

            }
            return list;
        }


        /// <summary>
        /// Hashes the UTF-8 bytes of s with AccessTicket.MD5ComputeHash and returns them as
        /// uppercase hex digits, with BitConverter's dashes removed. These are the strings that
        /// ContainerHash and FileNameHash are compared to.
        /// </summary>
        static public string HashString(string s)
        {
            byte[] hash = AccessTicket.MD5ComputeHash(Encoding.UTF8.GetBytes(s));
            return BitConverter.ToString(hash).Replace("-", "");

        }

        /// <summary>
        /// Splits the path at its last slash into a container and a file name, returns the
        /// container hash, and writes the file-name hash to FileNameHash. "a/b/c.txt" gives
        /// container "a/b" and name "c.txt", and "c.txt" with no slash uses container "/". "/c.txt"
        /// gives an empty container, which is hashed as is rather than as "/". A trailing slash
        /// gives an empty file name.
        /// </summary>
        static string ParsePathAsHash(string path, ref string FileNameHash )
        {
            //split the path to container and filename
            string container = null;
            string FileName = null;

            int pos = path.LastIndexOf('/');
            if (pos == -1)
            {
                container = "/";
                FileName = path;
            }
            else
            {
                container = path.Substring(0, pos);
                FileName = path.Substring(pos + 1);
            }

            FileNameHash = HashString(FileName);
            return HashString(container);
        }
    }
}
