using System;
using System.Threading;
using user;
using System.IO;
using System.Diagnostics;

namespace PelleNex
{
  /// <summary>
  /// Unified Tracing,ODS for now, also log to local file
  /// </summary>
  public class GTrace
  {
    /// <summary>
    /// The first instance starts a thread that loops forever and flushes the audit file every 30
    /// seconds. The thread is a background thread, so it does not keep the process alive after the
    /// other threads end.
    /// </summary>
    Thread mThread = null;
    /// <summary>
    /// Process-wide flag, 0 until the first constructor runs; it is static so that later instances
    /// see it and do not start more flush threads.
    /// </summary>
    private static int mWorkerStarted = 0;
    public GTrace()
    {
      // Interlocked.Exchange sets the flag and returns its old value in one atomic step, so even
      // with concurrent constructors only one call sees 0 and starts the worker; the others leave
      // mThread null.
      if (Interlocked.Exchange(ref mWorkerStarted, 1) != 0)
      {
        return;
      }
      ThreadStart ts = new ThreadStart(WorkerFunc);
      mThread = new Thread(ts);
      mThread.IsBackground = true;
      mThread.Start();
    }
    /// <summary>
    /// Runs for the life of the process; any exception from Flush is swallowed so that one failed
    /// flush does not end the loop. Only the audit writer is flushed here, not the trace log
    /// writer.
    /// </summary>
    private void WorkerFunc()
    {
      while (true)
      {
        try
        {
          Thread.Sleep(30*1000);
          Flush();
        }
        catch (Exception)
        {
        }
      }
    }
    /// <summary>
    /// Captured when the static fields are initialized, which happens before mTraceEnabled because
    /// static initializers run in textual order; it is the zero point for every file timestamp and
    /// for the default file names.
    /// </summary>
    private static DateTime mStartTime = DateTime.Now;
    /// <summary>
    /// Elapsed seconds as a double; the callers format it with "{0,10:0.000}", so 12.3456 seconds
    /// becomes "    12.346", right-aligned in ten characters.
    /// </summary>
    public static double ClientStartTime
    {
      get
      {
        return (DateTime.Now - mStartTime).TotalSeconds;
      }
    }
    /// <summary>
    /// Read once from settings at type load; afterwards only ToggleDebugTrace and Restart change
    /// it. It gates trace log writes and the file part of AuditI, but not WriteAuditFile on its
    /// own.
    /// </summary>
    public static bool mTraceEnabled = IsTraceEnabled();
    /// <summary>
    /// Returns true only when the "CanTrace" setting in "WOSSettings" parses as a true boolean. A
    /// missing or empty value, "false", or text that bool.Parse rejects all give false.
    /// </summary>
    public static bool IsTraceEnabled()
    {
      try
      {
       
        Trace.WriteLine("[NVS]IsTraceEnabled-1"); 
        string str = CSSettings.GetSingleSetting("CanTrace", "WOSSettings");

        if (!string.IsNullOrEmpty(str))
        {
          try
          {
            if (bool.Parse(str))
            {
              return true;
            }
          }
          catch (Exception e)
          {
            Trace.WriteLine("[trace] IsTraceEnabled failed: " + e.ToString());
          }
        }
        return false;
      }
      catch (Exception e)
      {
        Trace.WriteLine("[trace] IsTraceEnabled failed: " + e.ToString());
      }
      // Reached only when reading the setting itself throws; in that case tracing is treated as
      // enabled.
      return true;
    }
    /// <summary>
    /// The string is stored first, and the in-memory flag changes only if the store succeeds.
    /// enable must be text that bool.Parse accepts; otherwise the exception reaches the caller
    /// after the setting has already been written.
    /// </summary>
    public static Result ToggleDebugTrace(string enable)
    {
      Result r = new Result();
      // A failed store leaves Success at its default in the new Result and leaves mTraceEnabled
      // unchanged.
      if (CSSettings.AddOrUpdateSetting("CanTrace", enable, "WOSSettings"))
      {
        r.Success = true;
        mTraceEnabled = bool.Parse(enable);
      }
      return r;
    }
    public static void TraceV(string t)
    {
      // Verbose, warning, error and audit messages are dropped silently before the environment is
      // set; only TraceI still writes them, as shown below.
      if( ClientOSEnv.OSEnv == null)
      {
        return;
      }
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)// this could be set by shell.exe even as it started by devserver
      {
        WriteLogFile(string.Format("[{0,10:0.000}][V]", ClientStartTime) + t);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        Trace.WriteLine("[sa][V]" + t);
      }
      else
      {
        Trace.WriteLine("[cs][V]" + t);
      }
    }
    public static void TraceI(string t)
    {
      // Unlike the other levels, info messages are not lost before the environment is set: they go
      // to Trace with the [cs] tag.
      if (ClientOSEnv.OSEnv == null)
      {
        Trace.WriteLine("[cs][I]" + t);
        return;
      }
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
      {
        WriteLogFile(string.Format("[{0,10:0.000}][I]",ClientStartTime) + t);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        Trace.WriteLine("[sa][I]" + t);
      }
      else
      {
        Trace.WriteLine("[cs][I]" + t);
      }
    }
    public static void TraceException(string t, Exception e)
    {
      if (ClientOSEnv.OSEnv == null)
      {
        return;
      }
      // On mac the error goes to both files. The audit write is not gated by mTraceEnabled, so
      // exceptions are kept in the audit log even when tracing is off.
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
      {
        string s = string.Format("[{0,10:0.000}][E]" ,ClientStartTime)+ t + ",ex:" + e.ToString();
        WriteAuditFile(s);
        WriteLogFile(s);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        // Prefixing each newline puts the [sa] tag on every line of the multi-line exception text,
        // so all lines of a stack trace can be filtered by tag.
        Trace.WriteLine("[sa][E]" + t + ",ex:" + e.ToString().Replace("\n", "\n[sa]"));
      }
      else
      {
        Trace.WriteLine("[cs][E]" + t + ",ex:" + e.ToString().Replace("\n", "\n[cs]"));
      }

    }
    public static void TraceW(string t)
    {
      if (ClientOSEnv.OSEnv == null)
      {
        return;
      }
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
      {
        WriteLogFile(string.Format("[{0,10:0.000}][W]" ,ClientStartTime)+ t);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        Trace.WriteLine("[sa][W]" + t);
      }
      else
      {
        Trace.WriteLine("[cs][W]" + t);
      }
    }
    public static void TraceE(string t)
    {
      if (ClientOSEnv.OSEnv == null)
      {
        return;
      }
      // Same routing as TraceException but without exception text: on mac the audit file is always
      // written, and the trace log only when tracing is enabled.
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
      {
        string s = string.Format("[{0,10:0.000}][E]", ClientStartTime) + t;
        WriteAuditFile(s);
        WriteLogFile(s);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        Trace.WriteLine("[sa][E]" + t);
      }
      else
      {
        Trace.WriteLine("[cs][E]" + t);
      }

    }
    public static void AuditI(string t)
    {
      if (ClientOSEnv.OSEnv == null)
      {
        return;
      }
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
      {
        string s = string.Format("[{0,10:0.000}][AI]", ClientStartTime) + t;
        // The console line is written before the enabled check, so audit info still reaches the
        // console when file tracing is off.
        Console.WriteLine(s);
        // Audit info differs from AuditW here: when tracing is disabled, neither file receives it.
        if (!mTraceEnabled)
        {
          return;
        }
        WriteAuditFile(s);
        WriteLogFile(s);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        Trace.WriteLine("[sa][AI]" + t);
      }
      else
      {
        // Outside the agent, audit info is tagged with the plain [I], the same tag TraceI uses, so
        // the two are not told apart in that output.
        Trace.WriteLine("[cs][I]" + t);
      }

    }
    public static void AuditW(string t)
    {
      if (ClientOSEnv.OSEnv == null)
      {
        return;
      }
      if (ClientOSEnv.ClientEnvType == EnvOSType.mac)
      {
        string s = string.Format("[{0,10:0.000}][AW]", ClientStartTime) + t;
        WriteAuditFile(s);
        WriteLogFile(s);
      }
      else if (ClientOSEnv.ClientEnvType == EnvOSType.winsvragent)
      {
        Trace.WriteLine("[sa][AW]" + t);
      }
      else
      {
        Trace.WriteLine("[cs][W]" + t);
      }
    }
    /// <summary>
    /// Lazily opened by WriteLogFile and replaced by RestartWriteLogFile; it is guarded by mLogLock
    /// and never by mAuditLock.
    /// </summary>
    private static StreamWriter mLogFile = null;
    private static object mLogLock = new object();
    /// <summary>
    /// Counts restarts in this process so that each restarted trace log gets its own "r&lt;n&gt;."
    /// file name prefix.
    /// </summary>
    private static int mRIndex = 0;
    /// <summary>
    /// Flushes only the audit writer, under its lock, so a flush cannot overlap a write or a
    /// restart of that file. Errors are ignored.
    /// </summary>
    public static void Flush()
    {
      try
      {
        lock (mAuditLock)
        {
          if (mAuditFile != null)
          {
            mAuditFile.Flush();
            mLastFlush = DateTime.Now;
          }
        }
      }
      catch (Exception)
      {
      }
    }
    /// <summary>
    /// Both log files and the purge share this folder: the profile root, the platform separator,
    /// then "logging". ClientOSEnv.OSEnv must be set, because the separator is read through it.
    /// </summary>
    private static string getTracePathRoot()
    {
      return ClientOSEnv.ProfilePathRoot + LocalOSFileSys.PathSeperator + "logging";
    }
    /// <summary>
    /// Console output comes first and happens whether or not tracing is enabled; the file is
    /// written only when it is enabled.
    /// </summary>
    private static void WriteLogFile(string t)
    {
      try
      {
        Console.WriteLine(t);
        if (!mTraceEnabled)
        {
          return;
        }
        lock (mLogLock)
        {
          if (mLogFile == null && mLogFile == null)
          {
            // First write after start: the folder is created if needed. A folder error is reported
            // to the console and AppendText is still tried. If AppendText throws, mLogFile stays
            // null, so the next call tries to open the file again.
            string p = getTracePathRoot();
            try
            {
              if (!Directory.Exists(p))
              {
                Directory.CreateDirectory(p);
              }
            }
            catch (Exception e)
            {
              Console.WriteLine("[ProfilePath][ex]" + p + "," + e.ToString());
            }

            // One file per start date: the short date of mStartTime with "/" turned into "_" names
            // the file. AppendText adds to an existing file of that name, and the banner line
            // below marks where this run begins.
            mLogFile = File.AppendText(p + LocalOSFileSys.PathSeperator + "trace." + mStartTime.ToLocalTime().ToShortDateString().ToString().Replace("/", "_") + ".log");
            mLogFile.WriteLine("\n\n\n\n******************************" + mStartTime.ToLocalTime().ToString() + "************************************");
          }
          if (mLogFile != null)
          {
            mLogFile.WriteLine(t);
          }
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("[trace]ex:" + e.ToString());
      }
    }
    /// <summary>
    /// Closes the current trace writer under the same lock that writers take, so no message is
    /// written to a closed stream, and then opens a new file.
    /// </summary>
    private static void RestartWriteLogFile()
    {
      try
      {
        lock (mLogLock)
        {
          if (mLogFile != null)
          {
            mLogFile.Close();
            mLogFile = null;
          }
          string p = getTracePathRoot();
          try
          {
            if (!Directory.Exists(p))
            {
              Directory.CreateDirectory(p);

            }

          }
          catch (Exception e)
          {
            Console.WriteLine("[ProfilePath][ex]" + p + "," + e.ToString());
          }
          // The index is incremented before it is used, so the first restart writes to "r1.", the
          // second to "r2.", and so on.
          mRIndex += 1;
          DateTime st = DateTime.Now;
          // Unlike the start-up file, the name uses the full local date and time of the restart,
          // not only the date.
          mLogFile = File.AppendText(p + LocalOSFileSys.PathSeperator + "r" + mRIndex.ToString() + "." + st.ToLocalTime().ToString().Replace("/", "_") + ".log");
          mLogFile.WriteLine("\n\n\n\n******************************Restart:" + st.ToLocalTime().ToString() + "************************************");
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("[RestartWriteLogFile]ex:" + e.ToString());
      }
    }
    private static StreamWriter mAuditFile = null;
    private static object mAuditLock = new object();
    private static DateTime mLastFlush = DateTime.Now;
    /// <summary>
    /// Same lazy-open pattern as WriteLogFile, but without the mTraceEnabled check or console
    /// output; every caller decides for itself whether to write.
    /// </summary>
    private static void WriteAuditFile(string t)
    {
      try
      {
        lock (mAuditLock)
        {
          if (mAuditFile == null && mAuditFile == null)
          {
            String p = getTracePathRoot();
            try
            {
              if (!Directory.Exists(p))
              {
                Directory.CreateDirectory(p);
              }
            }
            catch (Exception e)
            {
              Console.WriteLine("[ProfilePath][ex]" + p + "," + e.ToString());
            }

            // Shares the start-date naming with the trace log but uses the "audit." prefix, so
            // both files of one run sit side by side.
            mAuditFile = File.AppendText(p + LocalOSFileSys.PathSeperator + "audit." + mStartTime.ToLocalTime().ToShortDateString().ToString().Replace("/", "_") + ".log");
            mAuditFile.WriteLine("\n\n\n\n******************************" + mStartTime.ToLocalTime().ToString() + "************************************");
          }
          if (mAuditFile != null)
          {
            mAuditFile.WriteLine(t);
          }
        }

      }
      catch (Exception e)
      {
        Console.WriteLine("[audit]ex:" + e.ToString());
      }
    }
    /// <summary>
    /// Reopens the audit log under a name built from the full restart time; the periodic Flush
    /// picks up the new writer, because both use mAuditLock.
    /// </summary>
    private static void RestartAuditFile()
    {
      try
      {
        lock (mAuditLock)
        {
          if (mAuditFile != null)
          {
            mAuditFile.Close();
            mAuditFile = null;
          }
          String p = getTracePathRoot();
          try
          {
            if (!Directory.Exists(p))
            {
              Directory.CreateDirectory(p);

            }

          }
          catch (Exception e)
          {
            Console.WriteLine("[ProfilePath][ex]" + p + "," + e.ToString());
          }
          DateTime st = DateTime.Now;
          mAuditFile = File.AppendText(p + LocalOSFileSys.PathSeperator + "audit." + st.ToLocalTime().ToString().Replace("/", "_") + ".log");
          mAuditFile.WriteLine("\n\n\n\n******************************Restart:" + st.ToLocalTime().ToString() + "************************************");
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("[audit]ex:" + e.ToString());
      }
    }
    /// <summary>
    /// Turns tracing on in memory only; the stored "CanTrace" setting is not changed, so the next
    /// start reads the old value again.
    /// </summary>
    public static void Restart()
    {
      mTraceEnabled = true;
      GTrace.RestartWriteLogFile();
      GTrace.RestartAuditFile();
    }
    /// <summary>
    /// Deletes every file in the logging folder whose last write time is before the cutoff, trace
    /// logs and audit logs alike.
    /// </summary>
    public static void purgeAuditTrace(DateTime olderThanDate)
    {
      string TracePath = getTracePathRoot();

      try
      {
        if (Directory.Exists(TracePath))
        {
          DirectoryInfo DInfo = new DirectoryInfo(TracePath);
          FileInfo[] FList = DInfo.GetFiles();
          if (FList != null)
          {
            int fcount = 0;
            foreach (FileInfo fi in FList)
            {
              // The catch is outside the loop, so a file that cannot be deleted ends the pass.
              // Files handled before it stay deleted, but the count message is not written.
              if (fi.LastWriteTime < olderThanDate)
              {
                fi.Delete();
                fcount++;
              }
            }
            Console.WriteLine("[PurgeAuditTrace]");
            // Logged through TraceI, so on mac the count lands in the trace log, and only when
            // tracing is enabled.
            GTrace.TraceI("[PurgeAuditTrace] Older than" + olderThanDate.ToString() + ", " + fcount.ToString() + "deletions");
          }
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("[PurgeAuditTrace][ex]" + TracePath + "," + e.ToString());
      }


    }

  }
}
