/*
 * Gives table classes a thin front over a CSDatabaseInterface and reads file-lock rows into
 * FileLock objects. BaseTable keeps the interface in mDB and passes each call straight to it, so
 * mDB must be set before any member is used. FileLocksTable gets its interface from
 * ClientOSEnv.GetFileLockDB when it is constructed. It reads every row of Locks and hands the
 * DataTable to a static converter, which builds one record per row and drops rows that fail.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;


namespace PelleNex
{
	public class BaseTable : DBUtils
	{
		protected CSDatabaseInterface mDB;
	    public CSDBType DBType
	    {
	        get { return mDB.Type;}
	    }

        public void ExecuteCmdWithExcep(string cmdtxt)
	    {
	        mDB.ExecuteCmdWithExcep(cmdtxt);
	    }
        public bool TableExists( string tblname)
	    {
	        return mDB.TableExists(tblname);
	    }
		public void AddParameter( DbCommand Comm, string Name, object value)
		{ mDB.AddParameter(Comm,  Name,value);}
		public void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd) 
		{mDB.ExecuteNonQuery( Conn,DbT,cmd);}
		public void ExecuteNonQuery( DbCommand cmd) 
		{mDB.ExecuteNonQuery(cmd);}
		public CSDataBaseConnection GetDbConnection()
		{ return mDB.GetDbConnection();}
		public DbCommand CreateDBCmd(string sql)
		{ return mDB.CreateDBCmd(sql);}
		public void SetDBCommandTimeOut(DbCommand Comm, int Seconds)
		{mDB.SetDBCommandTimeOut(Comm, Seconds);}
		public DataTable GetData(DbCommand  cmd) { return mDB.GetData(cmd); }
}

	public class FileLocksTable 
	{
    	private CSDatabaseInterface mDB;
		public FileLocksTable()
		{
			mDB = ClientOSEnv.GetFileLockDB();
		}
		/// <summary>
		/// After Close, GetAllRecords hits a NullReferenceException on mDB. Its catch logs the
		/// exception, so the method returns null.
		/// </summary>
		public void  Close()
		{
			mDB = null;
		}

		public List<FileLock> GetAllRecords()
		{
			try
			{
				return GetFileLocksFromDataTable(mDB.GetData("SELECT * FROM Locks"));
			}
			catch (Exception ex)
			{
				Trace.WriteLine ("[cshell][FileLocksTable][LA]ex:"+ex.Message);
			}
			return null;
		}

		/// <summary>
		/// Returns null for a missing table or row collection, and an empty list when there are
		/// zero rows.
		/// </summary>
		public static List<FileLock> GetFileLocksFromDataTable(DataTable dt)
		{
			if (null==dt)
			{
				Trace.WriteLine("[cshell][FileLocksTable]null table");
				return null;
			}
			if (dt.Rows ==null)
			{
				Trace.WriteLine("[cshell][FileLocksTable]null rows");
				return null;

			}
			List<FileLock> locks = new List <FileLock>();
			foreach (DataRow row in dt.Rows) 
			{
				try
				{
					// A row whose Uri is DBNull fails the string cast, so it is logged and
					// skipped. A DBNull in any of the numeric columns becomes 0 instead.
					FileLock rec = new FileLock();
					rec.FileUri = (String)row["Uri"];
					rec.ProcessId = DBUtils.SafeConvertToLong(row["ProcessId"]);
					rec.LockMode = (int)DBUtils.SafeConvertToLong(row["HasLock"]);
					rec.LockedMinutesAgo = (int)DBUtils.SafeConvertToLong(row["Opened"]);
					locks.Add(rec);
				}
				catch (Exception ex)
				{
					Trace.WriteLine ("[cshell][filelock][get]ex:"+ex.ToString());
				}
			}
			return locks;
		}
	}
}
