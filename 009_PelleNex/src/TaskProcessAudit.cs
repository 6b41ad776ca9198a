/*
 * Keeps a per-task audit trail of typed entries (info, warning, error) in a database table and
 * reads it back newest first. TaskProcessAudit is the entry point: it forwards to
 * TaskProcessAuditTraceTable, which picks its table by database type. Initialize must succeed
 * before entries are added or read, because it creates the table and its indexes. Rows read back
 * become TaskProcessAuditEntrty objects, which also carry display values: icon glyph, colour and
 * relative time.
 */
using System;
using System.Collections.Generic;
using System.Data;

using user;
using System.Data.Common;
using System.Diagnostics;

namespace PelleNex
{
  internal class TaskProcessAuditTraceTable : BaseTable
  {
    String mTableName;
    String mTaskId;

    /// <summary>
    /// On SQLite the database returned for the task holds one fixed table name. Otherwise the table
    /// name comes from the task id: braces are removed and dashes become underscores, so "{1a-2b}"
    /// becomes "sub_1a_2b".
    /// </summary>
    public TaskProcessAuditTraceTable(string TaskId)
    {
      this.mTaskId = TaskId;
      this.mDB = ClientOSEnv.GetTaskProcessAuditDB(TaskId);
      if (this.mDB.Type == CSDBType.sqlite)
      {
        this.mTableName = "TaskAuditTrace";
      }
      else
      {
        this.mTableName = "sub_"+TaskId.Replace("{", "").Replace("}", "").Replace("-", "_");
      }
    }

    /// <summary>
    /// Returns true at once when the table exists, without checking its indexes. Otherwise it
    /// creates the table and then indexes on Type and TraceTime, the columns that reads filter and
    /// sort by. Any failure is written to Trace and gives false.
    /// </summary>
    public bool Initialize()
    {
      if (this.TableExists(this.mTableName))
      {
        return true;
      }
      try
      {
        this.ExecuteCmdWithExcep(
          "CREATE TABLE " + mTableName +
          "(Type numeric(10, 0),Subject VARCHAR(100),Trace VARCHAR(2400),\tTraceTime timestamp NULL )");
        this.ExecuteCmdWithExcep("CREATE  INDEX  IF NOT EXISTS " + mTableName + "_type ON " + mTableName + " ( Type )");
        this.ExecuteCmdWithExcep("CREATE INDEX  IF NOT EXISTS " + mTableName + "_time ON " + mTableName + " (\t TraceTime )");
        return true;
      }
      catch (Exception e)
      {
        Trace.WriteLine("[cshell][bss]Initialize,ex:" + e.Message);
      }
      return false;
    }
    /// <summary>
    /// TraceTime is always the local time of the insert, not a time supplied by the caller.
    /// Failures while running the command are logged through GTrace.TraceE and give false; errors
    /// while building the command are not caught here.
    /// </summary>
    public bool AddTraceEntry(TaskProcessAuditType AType, String Subject, String Trace)
    {
      DbCommand cmd = this.CreateDBCmd("INSERT INTO " + mTableName + "( Type,Subject, Trace, TraceTime) Values ( @Type, @Subject, @Trace, @TraceTime)");
      this.AddParameter(cmd, "Type", (int)AType);
      this.AddParameter(cmd, "Subject", Subject);
      this.AddParameter(cmd, "Trace", Trace);
      this.AddParameter(cmd, "TraceTime", DateTime.Now);

      try
      {
        using (cmd)
        {
          this.ExecuteNonQuery(cmd);
        }
        return true;
      }
      catch (Exception e)
      {
        GTrace.TraceE("[[add]ex:" + AType.ToString() + "," + Subject + "," + e.ToString());
      }
      return false;
    }

    /// <summary>
    /// A tick value of 0 returns the newest MaxEntry rows. Any other value returns only rows
    /// strictly later than new DateTime(TraceTimeTick), so passing the Ticks of the newest entry
    /// already held fetches just newer ones. The result is an empty list when no data table comes
    /// back, and null when the query throws.
    /// </summary>
    public List<TaskProcessAuditEntrty> GetAuditTrace( long TraceTimeTick, int MaxEntry )
    {
      List<TaskProcessAuditEntrty> nl = new List<TaskProcessAuditEntrty>();
      try
      {
        DbCommand cmd =  null;

        if ( TraceTimeTick == 0 )
        {
          cmd = this.mDB.CreateDBCmd("SELECT * FROM " + this.mTableName +" ORDER BY TraceTime DESC LIMIT " + MaxEntry.ToString() );
        }
        else
        {
          cmd = this.mDB.CreateDBCmd("SELECT * FROM " + this.mTableName + " WHERE TraceTime>@TraceTime  ORDER BY TraceTime DESC LIMIT " + MaxEntry.ToString());
          this.mDB.AddParameter(cmd, "TraceTime", new DateTime(TraceTimeTick));
        }
        using (cmd)
        {

          DataTable ndt = this.mDB.GetData(cmd);
          if (ndt == null)
          {
            return nl;
          }
          foreach (DataRow nr in ndt.Rows)
          {
            // Rows that fail to convert, for example a DBNull Subject or Trace that cannot be cast
            // to string, are skipped and the rest are kept.
            try
            {

              TaskProcessAuditEntrty ue = new TaskProcessAuditEntrty();

              ue.AuditType = GetAuditType(nr["Type"]);
              ue.Subject = (string)nr["Subject"];
              ue.Trace = (string)nr["Trace"];
              ue.TraceTime = SafeGetDateTime(nr["TraceTime"]);

              nl.Add(ue);
            }
            catch (Exception)
            {
            }
          }
        }
      }
      catch (Exception e)
      {
        GTrace.TraceE("[taudit][ex]" + mTableName + "," + e.ToString());
        nl = null;
      }
      return nl;
    }
    /// <summary>
    /// Stored as numeric(10,0), the value may come back as a boxed type other than int. Unboxing
    /// then throws, and the fallback parses its text: a decimal 1 becomes "1", which maps to
    /// warning. 0 maps to info, 1 to warning, every other value to error, and DBNull to info.
    /// </summary>
    public static TaskProcessAuditType GetAuditType(object o)
    {
      if( DBNull.Value.Equals(o))
      {
        return TaskProcessAuditType.info;
      }
      int lev = 0;
      try
      {
        lev = (int)o;
      }
      catch (Exception)
      {
        lev = int.Parse(o.ToString());
      }
      if (lev== 0)
      {
        return TaskProcessAuditType.info;
      }
      else if (lev == 1)
      {
        return TaskProcessAuditType.warning;
      }
      else
      {
        return TaskProcessAuditType.error;
      }
    }
    /// <summary>
    /// DBNull gives the current time. A stored DateTime is returned as is, and any other value is
    /// parsed from its text, as happens when the database stores dates as strings. A failed parse
    /// throws to the caller.
    /// </summary>
    public static DateTime SafeGetDateTime(object o)
    {
      if (DBNull.Value.Equals(o))
      {
        return DateTime.Now;
      }
      try
      {
        return (DateTime)o;
      }
      catch (Exception)
      {
      }
      return DateTime.Parse(o.ToString());
    }

  }

  public class TaskProcessAuditEntrty
  {
    public TaskProcessAuditType AuditType { get; set; }
    public String Subject { get; set; }
    public String Trace { get; set; }
    public DateTime TraceTime { get; set; }

    /// <summary>
    /// Each audit type maps to its own glyph, decoded from an HTML character reference or, for
    /// warning, a literal letter; it is meant to be paired with TraceIconColor.
    /// </summary>
    public String TraceIcon
    {
      get
      {
        switch (AuditType)
        {
          case TaskProcessAuditType.info:
            return System.Net.WebUtility.HtmlDecode("&#XD8;");
          case TaskProcessAuditType.warning:
            return "I";
          case TaskProcessAuditType.error:
            return System.Net.WebUtility.HtmlDecode("&#X10F;");
          default:
            return System.Net.WebUtility.HtmlDecode("&#XF9;");
        }
      }
    }
    /// <summary>
    /// Hex colour strings keyed by the same audit types; unknown types share the info colour.
    /// </summary>
    public String TraceIconColor
    {
      get
      {
        switch( AuditType )
        {
          case TaskProcessAuditType.info:
            return "#565656";
          case TaskProcessAuditType.warning:
            return "#A0A000";
          case TaskProcessAuditType.error:
            return "#A00000";
          default:
            return "#565656";
        }
      }
    }
    public String DisplayTraceTime
    {
      get
      {
        return CommonUtilsShared.GetRelativeTimeString(TraceTime);
      }
    }
    public TaskProcessAuditEntrty()
    {
    }
    public TaskProcessAuditEntrty( TaskProcessAuditType AType, String s, String t, DateTime dt)
    {
      AuditType = AType;
      Subject = s;
      Trace = t;
      TraceTime = dt;
    }
  }
  /// <summary>
  /// Holds one table wrapper per task id. The AuditI, AuditW and AuditE methods discard the insert
  /// result, so failed writes show only in the GTrace error output.
  /// </summary>
  public class TaskProcessAudit
  {
    String mTaskId = null;
    TaskProcessAuditTraceTable mAuditTable;

    public TaskProcessAudit(string TaskId)
    {
      mTaskId = TaskId;
      mAuditTable = new TaskProcessAuditTraceTable(mTaskId);
    }

    public bool Initialize()
    {
      return mAuditTable.Initialize();
    }
    public void AuditI( String Subject, String Trace )
    {
      mAuditTable.AddTraceEntry(TaskProcessAuditType.info, Subject, Trace);
    }
    public void AuditW(String Subject, String Trace)
    {
      mAuditTable.AddTraceEntry(TaskProcessAuditType.warning, Subject, Trace);
    }
    public void AuditE(String Subject, String Trace)
    {
      mAuditTable.AddTraceEntry(TaskProcessAuditType.error, Subject, Trace);
    }

    public List<TaskProcessAuditEntrty> GetAuditTrace(long TraceTimeTick, int MaxEntry)
    {
      return mAuditTable.GetAuditTrace(TraceTimeTick, MaxEntry);
    }
  }
}
