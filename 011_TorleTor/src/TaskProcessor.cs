/*
 * Runs a worker thread that polls every 20 seconds. When this host is enabled, it loads the
 * background task list and runs each pending task by name: data seeding, three kinds of storage
 * migration, or a tenant scan. Data seeding decrypts a source storage descriptor and loads a
 * destination descriptor from a user setting. It counts the source tree once if no total exists
 * yet, then walks the tree recursively under impersonation, creating folders and copying files
 * while keeping processed, skipped and failed counters on the task object. Running migrations are
 * published in a lock-guarded field so GetCurrentStatus can report on them from other threads. A
 * static routine writes a stream into a temporary file described by an encrypted ticket, then
 * commits it by move or through a lock-aware rename call.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using user;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;


namespace TorleTor
{
    /// <summary>
    ///  data seed task processor
    /// </summary>
    /// 
    public class TaskProcessor
    {
        /// <summary>
        /// Created and started by the constructor with default thread settings; it runs
        /// PrcoessTask's endless loop, and nothing here stops it.
        /// </summary>
        Thread m_WorkerThread;
        /// <summary>
        /// Guards m_CurrentTask, which the worker thread writes and GetCurrentStatus reads from
        /// caller threads.
        /// </summary>
        Object m_Lock = new Object();
        /// <summary>
        /// Non-null only while a MigrateDefaultStorage, MigrateTeamfolderStorage or
        /// MigrateAnchorStorage task runs, and reset to null afterwards; seeding and scan tasks
        /// never appear here.
        /// </summary>
        MigrationTaskInterface m_CurrentTask = null;
        /// <summary>
        /// Constructing an instance immediately starts its polling thread, so each instance runs
        /// its own independent loop.
        /// </summary>
        public TaskProcessor()
        {
            ThreadStart ts;
            ts = new ThreadStart(this.PrcoessTask);
            m_WorkerThread = new Thread(ts);
            m_WorkerThread.Start();
            
        }

        /// <summary>
        /// Returns an empty string when no migration is running. Returns null when one is running
        /// but its id differs from TaskId, compared case-insensitively. Otherwise returns the
        /// running task's own status text. Holding m_Lock keeps the task from being cleared between
        /// the id check and the status call.
        /// </summary>
        public String GetCurrentStatus(String TaskId)
        {
            lock (m_Lock)
            {
                if (m_CurrentTask == null) return "";
                if (String.Compare(TaskId, m_CurrentTask.GetTaskId(),true) != 0)
                    return null;
                return m_CurrentTask.GetCurrentStatus();
            }
        }
        /// <summary>
        ///  use machine level setting, ignore the cluster settings for Background Task process
        /// </summary>
        /// <returns></returns>
        bool IsPrcoessEnabled()
        {
            // The key is the lower-cased host name plus "_RunBgTask", so host "NodeA" reads
            // "nodea_RunBgTask". It is checked before each poll and again before each task, so
            // switching it off stops later tasks but not one already running.
            String HName = System.Net.Dns.GetHostName().ToLower();
            return ClusterSettings.GetBooleanValue(HName + "_RunBgTask", true, "CloudMonitorSetting");
        }

        
        /// <summary>
        /// Sleeps, checks the host switch, loads the list and runs each pending task in list order
        /// on this one thread, so tasks never overlap. Any exception in a pass is traced, the rest
        /// of that list is abandoned, and the next pass starts after the usual sleep.
        /// </summary>
        public void PrcoessTask()
        {
            Trace.WriteLine("[BGTP]Task Processer started");
            while (true)
            {
                try
                {
                    // The sleep comes first, so the first poll happens 20 seconds after
                    // construction, and a disabled host, failed load or empty list still waits a
                    // full interval before retrying.
                    Thread.Sleep(20000);
                    if (!IsPrcoessEnabled())
                    {
                        Trace.WriteLine("[BGTP]Task process is not enbabled");
                        continue;

                    }

                    
                    Trace.WriteLine("[BGTP]Task process is enbabled");
                    System.Collections.Generic.List<GladBackgroundTask> li = BackgroudTaskMgr.LoadBackgroundTasks();
                    if (li == null)
                    {
                        Trace.WriteLine("[BGTP]failed to get task list");

                        continue;
                    }
                    if (li.Count == 0)
                    {
                        Trace.WriteLine("[BGTP]no task found");

                        continue;
                    }

                    foreach (GladBackgroundTask gt in li)
                    {
                        // Re-checked for each task, so disabling the host mid-pass skips every
                        // remaining entry; continue rather than break means the check runs once
                        // per remaining entry.
                        if (IsPrcoessEnabled() == false)
                            continue;

                        // Only status "0" is run. Any other status is audited at verbose level,
                        // which AddProcessAudit sends to the trace only, not to the task log.
                        if (gt.TaskStatus != "0")
                        {
                            AddProcessAudit(gt, SeedDataAuditType.verbose, " not a pending task:" + gt.TaskDesc + "," + gt.TaskName +","+gt.TaskStatus);

                            continue;
                        }
                        // StartLogging and EndLogging bracket ProcessTask; if ProcessTask throws,
                        // EndLogging is skipped and the outer catch ends the pass.
                        gt.StartLogging();
                        ProcessTask(gt);
                        gt.EndLogging();
                    }

                }
                catch (Exception e)
                {
                    Trace.WriteLine("[BGTP]Task process excep:" + e.Message);
                }

            }
        }

        /// <summary>
        /// Dispatches on TaskName after marking the task running. Each branch ends by marking the
        /// task failed or completed, unless a pause or earlier status check leaves it as is. The
        /// seeding and migration branches also store the final counters. An unrecognised name is
        /// marked failed at once.
        /// </summary>
        public void ProcessTask(GladBackgroundTask gt)
        {
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task:" + gt.TaskDesc + "," + gt.TaskName);


            BackgroudTaskMgr.MarkTaskRunning(gt.TaskId);
            if (gt.TaskName == "SeedingData")
            {
                // Seeding fails if ProcessDataSeedingTask returns false or any item failed, even
                // when the walk itself finished; 100 items with one failed copy still marks the
                // task failed.
                if (ProcessDataSeedingTask(gt) == false || gt.FailedTaskCount > 0)
                {
                    BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);
                    AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, task failed:" + gt.TaskDesc + "," + gt.TaskName);
                }
                else
                {
                    BackgroudTaskMgr.MarkTaskCompleted(gt.TaskId);

                }
                // Written in both outcomes, so the final processed, failed and skipped counters
                // are stored even for a failed run.
                BackgroudTaskMgr.SetTaskProgress(gt.TaskId, gt.TotalTaskCount, gt.ProcessedCount, gt.FailedTaskCount, gt.SkippedTaskCount);

            }
            else if (gt.TaskName == "MigrateDefaultStorage")
            {
                TenantStorageMigrationTask tsmtask = new TenantStorageMigrationTask(gt);
                lock (m_Lock)
                {
                    // Publishing the task lets GetCurrentStatus report on it while ProcessTask
                    // blocks this thread.
                    m_CurrentTask = tsmtask;
                }
                if (tsmtask.ProcessTask() == false || gt.FailedTaskCount > 0)
                {
                    // A paused migration is neither marked failed nor completed here, whichever
                    // way ProcessTask returned.
                    if (tsmtask.IsTaskPaused() == false)
                    {
                        BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);
                        AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, task failed:" + gt.TaskDesc + "," + gt.TaskName);
                    }
                }
                else
                {
                    if (tsmtask.IsTaskPaused() == false)
                    {
                        BackgroudTaskMgr.MarkTaskCompleted(gt.TaskId);
                    }

                }

                // Cleared only after the outcome is recorded, so a status query made during the
                // marking still finds the task.
                lock (m_Lock)
                {
                    m_CurrentTask = null;
                }

                BackgroudTaskMgr.SetTaskProgress(gt.TaskId, gt.TotalTaskCount, gt.ProcessedCount, gt.FailedTaskCount, gt.SkippedTaskCount);

            }
            else if (gt.TaskName == "MigrateTeamfolderStorage")
            {
                // Same flow as the default-storage branch, using the team-folder migration type.
                TeamFolderMigrationTask tsmtask = new TeamFolderMigrationTask(gt);
                lock (m_Lock)
                {
                    m_CurrentTask = tsmtask;
                }
                if (tsmtask.ProcessTask() == false || gt.FailedTaskCount > 0)
                {
                    if (tsmtask.IsTaskPaused() == false)
                    {
                        BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);
                        AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, task failed:" + gt.TaskDesc + "," + gt.TaskName);
                    }
                }
                else
                {
                    if (tsmtask.IsTaskPaused() == false)
                    {
                        BackgroudTaskMgr.MarkTaskCompleted(gt.TaskId);
                    }

                }

                lock (m_Lock)
                {
                    m_CurrentTask = null;
                }

                BackgroudTaskMgr.SetTaskProgress(gt.TaskId, gt.TotalTaskCount, gt.ProcessedCount, gt.FailedTaskCount, gt.SkippedTaskCount);

            }
            else if (gt.TaskName == "MigrateAnchorStorage")
            {
                AnchorDataMigrationTask tsmtask = new AnchorDataMigrationTask(gt);
                // Read before processing. Unlike the other migration branches, the outcome here
                // depends on this earlier value rather than on a pause check. A null or "2" leaves
                // the task unmarked; any other value is marked failed or completed by the result.
                String pre_status = tsmtask.GetTaskStatus();
                lock (m_Lock)
                {
                    m_CurrentTask = tsmtask;
                }
                if (tsmtask.ProcessTask() == false || gt.FailedTaskCount > 0)
                {
                    if (pre_status != null && pre_status != "2")
                    {
                        BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);
                        AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, task failed:" + gt.TaskDesc + "," + gt.TaskName);
                    }
                }
                else
                {
                    if (pre_status != null )
                    {
                        if(pre_status != "2")
                            BackgroudTaskMgr.MarkTaskCompleted(gt.TaskId);
                    }

                }

                lock (m_Lock)
                {
                    m_CurrentTask = null;
                }

                BackgroudTaskMgr.SetTaskProgress(gt.TaskId, gt.TotalTaskCount, gt.ProcessedCount, gt.FailedTaskCount, gt.SkippedTaskCount);

            }
            else if (gt.TaskName == "ScanTenant")
            {
                try
                {
                    // TaskPara1 goes to GetDomainAdminId and the result is parsed as a Guid; a
                    // malformed value throws into the catch below, which marks the task failed.
                    GladTeam gteam = GladTeamsManager.GetGladTeamByAdminId(new Guid(GladCloudDomain.GetDomainAdminId(gt.TaskPara1)));
                    if (gteam == null)
                    {
                        AddProcessAudit(gt, SeedDataAuditType.error, "Process Task, failed to load tenant info:" + gt.TaskDesc + "," + gt.TaskName+","+gt.TaskPara1);
                        BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);
                        return;
                    }

                    // The monitor is told to force a scan and is given this task. Completion is
                    // marked only if ScanTenant returns without throwing.
                    CloudMonitor cm = new CloudMonitor(true, true, true);
                    cm.m_ForceScan = true;
                    cm.m_ScanTask = gt;
                    cm.ScanTenant(gteam);
                    BackgroudTaskMgr.MarkTaskCompleted(gt.TaskId);

                }
                catch (Exception e)
                {
                    // Error-level audits also store this message as the task's last error.
                    AddProcessAudit(gt, SeedDataAuditType.error, "Process Task, exception:" + gt.TaskDesc + "," + gt.TaskName+","+e.Message);
                    BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);
                }
            }
            else
            {
                // Audited at verbose level, so the unknown name reaches only the trace, not the
                // task log or last error.
                AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, unknown task command:" + gt.TaskDesc + "," + gt.TaskName);
                BackgroudTaskMgr.MarkTaskFailed(gt.TaskId);

            }
        }

        /// <summary>
        /// Every entry goes to the trace. Error entries are also saved as the task's last error,
        /// and every level except verbose is appended to the task's own log. A warning is traced
        /// and logged but not stored as last error; a verbose entry is only traced.
        /// </summary>
        public void AddProcessAudit(GladBackgroundTask gt, SeedDataAuditType type, String trace)
        {
            if (SeedDataAuditType.error == type)
                BackgroudTaskMgr.SetTaskLastError(gt.TaskId, trace);
            
            Trace.WriteLine("[SeedAudit][" + type + "]" + trace);
            
            if (type == SeedDataAuditType.verbose)
                return;

            gt.AddLogEntry("[" + type + "]" + trace);

        }

        /// <summary>
        /// TaskPara1 holds the encrypted source descriptor XML. TaskPara3 is a Guid used both to
        /// read the destination storage setting and to look up the domain admin id passed down as
        /// UserId. The processed, failed and skipped counters are reset before every walk.
        /// </summary>
        public bool ProcessDataSeedingTask(GladBackgroundTask gt)
        {
            VelteZoDescriptor srcgd = new VelteZoDescriptor();
            try
            {

                // A decryption or XML parsing error is audited as an error and fails the task
                // before anything is counted.
                String xmlString = AccessTicket.Decrypt(gt.TaskPara1,1);

                srcgd.fromXml(xmlString);


            }
            catch (Exception e)
            {
                AddProcessAudit(gt, SeedDataAuditType.error, "decode source storage configuration:" + e.Message);
                return false;
            }



            // A positive TotalTaskCount is reused, skipping the full enumeration of the source
            // tree.
            if (gt.TotalTaskCount <= 0)
            {
                //calculate sub task
                if (CalculateTotalTask(gt, srcgd) == false)
                    return false;
            }

            VelteZoDescriptor gddst = new VelteZoDescriptor();

            try
            {
                // A missing or empty setting fails the task here; a TaskPara3 that is not a Guid
                // throws and is caught below.
                String xmlString = ClusterSettings.GetSingleUserSetting(new Guid(gt.TaskPara3), Common.HomeStorageServiceString, "service_storage");
                if (String.IsNullOrEmpty(xmlString))
                {
                    AddProcessAudit(gt, SeedDataAuditType.error, "decode dest storage configuration:failed to retrieve storage configuration");
                    return false;
                }

                gddst.fromXml(xmlString);
                  
                // The stored destination secret is encrypted and is decrypted in place before it
                // reaches Impersonation.
                if (String.IsNullOrEmpty(gddst.SecretKey) == false)
                    gddst.SecretKey = AccessTicket.Decrypt(gddst.SecretKey, 1);

                // Only destinations whose endpoint contains "gladfilesvr/f.svc" are accepted;
                // anything else fails the task before any file is touched.
                if (!gddst.Endpoint.Contains("gladfilesvr/f.svc"))
                {
                    AddProcessAudit(gt, SeedDataAuditType.error, "dest storage type not currently supported");
                    return false;

                }
            }
            catch (Exception e)
            {
                AddProcessAudit(gt, SeedDataAuditType.error, "decode dest storage configuration:" + e.Message);
                return false;
            }

            gt.ProcessedCount = 0;
            gt.FailedTaskCount= 0;
            gt.SkippedTaskCount = 0;
            // The walk starts at the source access point, and every file name is stamped with the
            // looked-up domain admin id.
            return SeedData(gt, srcgd, gddst, srcgd.AccessPoint,GladCloudDomain.GetDomainAdminId( gt.TaskPara3));
        }

        /// <summary>
        /// Maps a source folder into the destination by stripping the source access point and one
        /// leading backslash. The remainder goes under the destination access point, the optional
        /// Folder, a fixed directory, and "gsync_" plus TaskPara2. For access point "\\s\a", src
        /// "\\s\a\docs\x" and TaskPara2 "7", the relative path is "docs\x" and the target ends in
        /// "gsync_7\docs\x". Returns false when creation fails.
        /// </summary>
        public bool SeedCreateFolder(GladBackgroundTask gt, VelteZoDescriptor srcgd,
            VelteZoDescriptor dstgd, String src)
        {
            String relpath = src.Substring(srcgd.AccessPoint.Length);

            if (relpath.StartsWith(@"\"))
                relpath = relpath.Substring(1);
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, SeedCreateFolder:" + gt.TaskDesc + "," + gt.TaskName + "," + src + "," + relpath);

            String dstrootfolder = dstgd.AccessPoint;
            //append folder if needed
            if (String.IsNullOrEmpty(dstgd.Folder) == false)
            {                
                dstrootfolder = dstrootfolder + "\\" + dstgd.Folder;            
            }
            //append vroot
            dstrootfolder = dstrootfolder + "\\43811DCD-8C5A-4EF9-B903-2EEA9CE88487\\gsync_" + gt.TaskPara2 + @"\" + relpath;
            // Forward slashes anywhere in the combined path, including the access point and
            // Folder, become backslashes.
            dstrootfolder = dstrootfolder.Replace("/", @"\");
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, SeedCreateFolder:" + gt.TaskDesc + "," + gt.TaskName + "," + src + "," + relpath + "," + dstrootfolder);

            using (Impersonation imper = new Impersonation(dstgd.UserName, dstgd.SecretKey, dstrootfolder))
            {
                // Counted before the existence check, so skipped, created and failed folders all
                // advance ProcessedCount once; this method never touches FailedTaskCount.
                gt.ProcessedCount++;
                BasicFileInfo bfi = FileSys.GetFileInfo(imper.m_ActualPath);
                if(bfi != null)
                {
                    // An existing non-folder entry with this name is not a skip; creation is
                    // attempted anyway.
                    if (bfi.IsFolder)
                    {
                        AddProcessAudit(gt, SeedDataAuditType.warning, "Skipped folder:" + src);
                        gt.SkippedTaskCount++;
                        return true;
                    }
                }
                // The existence check and the creation both use the path resolved by
                // Impersonation, not dstrootfolder itself.
                if (FileSys.CreateDirectory(imper.m_ActualPath))
                {
                    AddProcessAudit(gt, SeedDataAuditType.info, "Created Folder:" + src);
                    return true;
                }
                else
                {
                    AddProcessAudit(gt, SeedDataAuditType.error, "Create Folder Failed:" + src + "," + Marshal.GetLastWin32Error());
                }
            }


            return false;

        }

        /// <summary>
        /// Decrypts a newline-separated ticket and checks its age. Under the ticket's identity, it
        /// streams Size bytes from fs into a temporary file beside the target, optionally
        /// encrypting them, then commits that file. Returns SUCCESS only after a commit. A short
        /// ticket gives FAILED_UNKOWN; expiry or Win32 error 5 gives FAILED_SECURITY; other
        /// failures give FAILED_CREATE_FAIL, FAILED_CLIENT_AV or FAILED_WRITE_FAIL. Decryption and
        /// field parsing happen before the try block, so their exceptions reach the caller instead
        /// of becoming a code.
        /// </summary>
        public static FAILED_REASON UploadFilebyTicket(String t, Stream fs, long Size, String DstPwd)
        {
            bool bNoAV = false;

            if (String.IsNullOrEmpty(t) == true)
            {
                Trace.WriteLine("UploadFilebyTicket : null ticket");
                return FAILED_REASON.FAILED_UNKOWN;
            }
            // Maps ':' to '+' and '|' or "%7C"/"%7c" to '/' before decrypting.
            t = t.Replace(':', '+');
            t = t.Replace('|', '/');
            t = t.Replace("%7C", "/");
            t = t.Replace("%7c", "/");

            String TicketString = AccessTicket.Decrypt(t,1);




            // Fields by position: 0 target path, 1 and 2 the credentials passed to Impersonation,
            // 3 issue time, then an optional user Guid, an optional lock Guid with an optional '^'
            // prefix, and an optional name used by the rename commit.
            String[] fileInfo = TicketString.Split('\n');
            if (fileInfo.Length < 4)
            {
                Trace.WriteLine("UploadFilebyTicket : invalid ticket");
                return FAILED_REASON.FAILED_UNKOWN; //wrong token
            }
            String dstrootfolder = fileInfo[0];
            // Replaced inside the impersonation block by a name built from the resolved path; the
            // outer catch deletes whichever value templocation holds when the exception occurs.
            String templocation = fileInfo[0] + "_$tmp" + Environment.TickCount;
            Trace.WriteLine("UploadFilebyTicket" + " : " + "" + fileInfo[0] + "," + Size);
            // Parsed with the current culture and compared with local time. A ticket issued 12.5
            // hours ago returns FAILED_SECURITY, while a time in the future gives a negative span
            // and passes.
            DateTime ticketTime = DateTime.Parse(fileInfo[3]);
            TimeSpan ts = DateTime.Now - ticketTime;
            if (ts.TotalHours > 12)
            {
                Trace.WriteLine("[UploadFilebyTicket]failed:ticket expired:" + fileInfo[0]);
                return FAILED_REASON.FAILED_SECURITY;

            }

            Guid UserId = Guid.Empty;
            if (fileInfo.Length >= 5)
            {
                UserId = new Guid(fileInfo[4]);
            }

            Guid lockId = Guid.Empty;
            if (fileInfo.Length >= 6)
            {
                // A leading '^' sets bNoAV and is stripped before parsing, so "^" plus a Guid and
                // the bare Guid give the same lockId.
                if (fileInfo[5].StartsWith("^"))
                {
                    bNoAV = true;
                    lockId = new Guid(fileInfo[5].Substring(1));
                }
                else
                    lockId = new Guid(fileInfo[5]);
            }

            String nextSubResourceName = null;

            if (fileInfo.Length >= 7)
            {
                nextSubResourceName = fileInfo[6];

            }

            try
            {
                using (Impersonation imper = new Impersonation(fileInfo[1], fileInfo[2], fileInfo[0]))
                {
                    dstrootfolder = imper.m_ActualPath;
                    // The temp name appends "_$tmp" and the millisecond tick count to the resolved
                    // target, so "d:\x\f.txt" becomes something like "d:\x\f.txt_$tmp123456" in
                    // the same directory. That directory is created if missing.
                    templocation = dstrootfolder +"_$tmp" + Environment.TickCount;
                    Trace.WriteLine("[Impersonation]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name + ","+ fileInfo[0]);

                    int pos = templocation.LastIndexOf('\\');
                    if (pos != -1)
                    {
                        FileSys.EnsureDirExist(templocation.Substring(0, pos));
                    }
                    
                    // CreateAlways truncates any leftover file of the same name; the share flags
                    // let others read, write and delete it while it is open.
                    using (SafeFileHandle hFile = FileSys.CreateFile(FileSys.GetLongFileName(templocation), FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite, FileSys.EFileShare.ReadWrite|FileSys.EFileShare.Delete, IntPtr.Zero, FileSys.ECreationDisposition.CreateAlways, FileSys.EFileAttributes.Normal, IntPtr.Zero))
                    {
                        if (hFile == null || hFile.IsInvalid)
                        {
                            int win32ErrorCode = Marshal.GetLastWin32Error();
                            Trace.WriteLine("[UploadFilebyTicket]failed to create temp file:" + templocation + "," + win32ErrorCode);
                            // Win32 error 5 is access denied and maps to FAILED_SECURITY; any
                            // other creation error maps to FAILED_CREATE_FAIL.
                            if (win32ErrorCode == 5)
                            {
                                return FAILED_REASON.FAILED_SECURITY;
                            }
                            return FAILED_REASON.FAILED_CREATE_FAIL;
                        }

                        using (FileStream TmpFs = new FileStream(hFile, FileAccess.Write))
                        {

                            Stream wrStream = TmpFs;
                            long bytesLeft = Size;
                            long maxInt = (1048576);
                            byte[] buffer = new byte[maxInt];
                            long uploadedLen = 0;
                            // With a password, bytes pass through a DataAtRestStream wrapping the
                            // temp stream; without one, they are written as received.
                            if (String.IsNullOrEmpty(DstPwd) == false)
                                wrStream = new DataAtRestStream(DstPwd, TmpFs);

                            // Reads in chunks of at most 1 MiB until Size bytes are copied or fs
                            // returns no data. Size 2,621,440 reads 1,048,576, 1,048,576 and
                            // 524,288. An earlier end of data leaves the loop without an error,
                            // and the steps below run on what was written.
                            while (uploadedLen < Size)
                            {
                                long requestedAmountToReadThisTime = Size - uploadedLen;
                                int amountRead = 0;
                                if (requestedAmountToReadThisTime > maxInt)
                                    requestedAmountToReadThisTime = maxInt;

                                amountRead = fs.Read(buffer, 0, (int)requestedAmountToReadThisTime);
                                if (amountRead <= 0)
                                {
                                    break;
                                }//end of if
                                wrStream.Write(buffer, 0, amountRead);
                                wrStream.Flush();


                                uploadedLen += amountRead;
                                Trace.WriteLine("UploadFilebyTicket : Write:" + fileInfo[0] +","+uploadedLen+" of "+ Size);

                            }//end of while
                            TmpFs.Close();
                        }
                        Trace.WriteLine("UploadFilebyTicket : Write: done" + fileInfo[0]);

                    }

                    Trace.WriteLine("UploadFilebyTicket : done with av:" + fileInfo[0]);
                    //touch createtime
                    FileSys.ResetCreateTime(templocation);

                    // Without the seventh ticket field, the temp file is moved over the target.
                    // With it, the storage service on the current load-balancer node renames the
                    // temp file, given the ticket credentials, the target and that name.
                    Trace.WriteLine("UploadFilebyTicket : Commit:" + fileInfo[0]);

                    //commit the file

                    if (String.IsNullOrEmpty(nextSubResourceName))
                    {
                        Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, nolock id:" + fileInfo[0]);
                        if (FileSys.MoveOrReplaceFileEx(templocation, dstrootfolder))
                        {
                            Trace.WriteLine("UploadFilebyTicket : success" + fileInfo[0]);
                            return FAILED_REASON.SUCCESS;
                        }
                    }
                    else
                    {
                        Trace.WriteLine("[UploadFilebyTicketWithOffset]Commit, has lock id:" + fileInfo[0]+","+ nextSubResourceName);
                        VelteZo.WcfClientLibStorage wc = new VelteZo.WcfClientLibStorage();
                        wc.UserEndPoint = LoadBalancer.GetCurrentNode().m_NameSpaceServer;
                        Result r = wc.Storage_RenameFileWithLockId(fileInfo[1], fileInfo[2], fileInfo[0],nextSubResourceName, templocation);
                        if (r != null && r.Success)
                        {
                            Trace.WriteLine("UploadFilebyTicket : with lock id :success" + fileInfo[0]);
                            return FAILED_REASON.SUCCESS;
                        }
                        else
                        {
                            if(r == null)
                                Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + fileInfo[0]);
                            else
                                Trace.WriteLine("UploadFilebyTicket : with lock id :failed:" + fileInfo[0]+","+r.Reason);

                        }
                    }

                    //clean temp file
                    int Error = Marshal.GetLastWin32Error();
                    // Reached only when the commit did not succeed. The temp file is deleted, then
                    // the Win32 error read above chooses FAILED_SECURITY for 5; anything else
                    // falls through to FAILED_WRITE_FAIL.
                    Trace.WriteLine("UploadFilebyTicket : failed to Commit:" + fileInfo[0] + "," + Error);

                    FileSys.DelFile(templocation);

                    Trace.WriteLine("[UploadFilebyTicket]failed to commit:" + templocation + "," + dstrootfolder + "," + Error);
                    
                    if (Error == 5)
                        return FAILED_REASON.FAILED_SECURITY;
                    
                    

                }
            }
            catch (Exception e)
            {
                //just in case
                try
                {
                    // Re-impersonates with the ticket credentials to delete the temp file,
                    // swallowing any error so the original exception decides the result.
                    using (Impersonation imper = new Impersonation(fileInfo[1], fileInfo[2], fileInfo[0]))
                    {
                        FileSys.DelFile(templocation);

                    }
                }
                catch (Exception) { }



                Trace.WriteLine("[UploadFilebyTicket]FileSvr Context-upload:" + WindowsIdentity.GetCurrent().Name+","+fileInfo[0] +","+e.Message+"\n"+e.StackTrace);
                // An exception whose message contains "Virus detected" maps to FAILED_CLIENT_AV;
                // all others map to FAILED_WRITE_FAIL.
                if (e.Message.Contains("Virus detected"))
                    return FAILED_REASON.FAILED_CLIENT_AV;
                

                return FAILED_REASON.FAILED_WRITE_FAIL;
            }

            Trace.WriteLine("UploadFilebyTicket : unkown" + fileInfo[0]);


            // Also the result of a failed commit whose error is not 5.
            return FAILED_REASON.FAILED_WRITE_FAIL;
        }


      

        /// <summary>
        /// Copies exactly TotalSize bytes in chunks of up to 128 KiB, throwing "Connection lost" if
        /// Src ends first. TotalSize 300,000 reads 131,072, 131,072 and 37,856; TotalSize 0 copies
        /// nothing.
        /// </summary>
        public static void CopyStream(Stream Src, Stream Dst, long TotalSize)
        {
            int maxInt = 128 * 1024;
            byte[] buffer = new byte[maxInt];
            long count = TotalSize;
            while (TotalSize != 0)
            {
                long requestedAmountToReadThisTime = TotalSize;

                if (requestedAmountToReadThisTime > maxInt)
                    requestedAmountToReadThisTime = maxInt;

                int amountRead = Src.Read(buffer, 0, (int)requestedAmountToReadThisTime);
                if (amountRead == 0)
                {
                    throw new Exception("Connection lost");
                }//end of if
                Dst.Write(buffer, 0, amountRead);
                TotalSize = TotalSize - amountRead;


            }//end of while
        }//end CopyStream
        

        public bool SeedFileData(GladBackgroundTask gt, VelteZoDescriptor srcgd,
            VelteZoDescriptor dstgd, String src, FileNode fn, String UserId)
        {
            // Same relative-path rule as SeedCreateFolder: cut the access point's length, then one
            // leading backslash.
            String relpath = src.Substring(srcgd.AccessPoint.Length);

            if (relpath.StartsWith(@"\"))
                relpath = relpath.Substring(1);
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, SeedFileData:" + gt.TaskDesc + "," + gt.TaskName + "," + src + "," + relpath);

            String dstrootfolder = dstgd.AccessPoint;
            //append folder if needed
            if (String.IsNullOrEmpty(dstgd.Folder) == false)
            {
                dstrootfolder = dstrootfolder + "\\" + dstgd.Folder;
            }

            // ToFileTime gives 100-nanosecond units, so dividing by 10,000,000 yields whole
            // seconds, from which a fixed constant is subtracted; two times within the same second
            // give the same suffix.
            Int64 tmp = DateTime.Parse(fn.LastModified).ToFileTime();
            tmp = tmp / (Int64)10000000 - 12935642800;

            //append vroot
            dstrootfolder = dstrootfolder + @"\43811DCD-8C5A-4EF9-B903-2EEA9CE88487\gsync_" + gt.TaskPara2 + @"\" + relpath + "@m#" + tmp + "^" + UserId; 
            dstrootfolder = dstrootfolder.Replace("/", @"\");
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, SeedFileData:" + gt.TaskDesc + "," + gt.TaskName + "," + src + "," + relpath + "," + dstrootfolder);


            using (Impersonation imper = new Impersonation(dstgd.UserName, dstgd.SecretKey, dstrootfolder))
            {
                // Any failure while checking an existing target, such as an unparsable date, is
                // ignored and the file is copied.
                try
                {
                    BasicFileInfo bfi = FileSys.GetFileInfo(imper.m_ActualPath);
                    if (bfi != null)
                    {
                        if (bfi.Size == fn.Size)
                        {
                            DateTime dt1 = DateTime.Parse(bfi.LastModified);
                            DateTime dt2 = DateTime.Parse(fn.LastModified);
                            // Compares the parsed values exactly, so an equal size with any time
                            // difference is recopied.
                            if (dt1 == dt2)
                            {
                                gt.SkippedTaskCount++;
                                gt.ProcessedCount++;

                                AddProcessAudit(gt, SeedDataAuditType.warning, "Skipped:" + src);

                                return true;
                            }
                        }
                    }
                }
                catch (Exception ecp)
                {
                }

            }

            FileStream fileSrc = null;
            // The stream opened here as the source account stays open after this scope and is read
            // while the destination account is impersonated below.
            using (Impersonation imper = new Impersonation(srcgd.UserName, srcgd.SecretKey, src))
            {
                fileSrc = FileSys.OpenReadStream(imper.m_ActualPath);

            }

            // A null stream counts as one processed and one failed item; SeedData continues with
            // the next entry regardless.
            if (fileSrc == null)
            {
                AddProcessAudit(gt, SeedDataAuditType.error, "Failed to open file:" + src + "," + Marshal.GetLastWin32Error());
                gt.FailedTaskCount++;
                gt.ProcessedCount++;
                return false;
            }
            using (Impersonation imper = new Impersonation(dstgd.UserName, dstgd.SecretKey, dstrootfolder))
            {
                // CreateAlways writes straight to the final name, replacing an older copy in
                // place; unlike UploadFilebyTicket, no temp file is used.
                using (SafeFileHandle hFile = FileSys.CreateFile(FileSys.GetLongFileName(imper.m_ActualPath), FileSys.EFileAccess.GenericRead | FileSys.EFileAccess.GenericWrite, FileSys.EFileShare.ReadWrite | FileSys.EFileShare.Delete, IntPtr.Zero, FileSys.ECreationDisposition.CreateAlways, FileSys.EFileAttributes.Normal, IntPtr.Zero))
                {
                    if (hFile == null || hFile.IsInvalid)
                    {
                        gt.FailedTaskCount++;
                        gt.ProcessedCount++;
                        AddProcessAudit(gt, SeedDataAuditType.error, "Failed to open dst file:" + dstrootfolder + "," + Marshal.GetLastWin32Error());
                        fileSrc.Close();
                        return false;
                    }

                    // Size is read once from the source; the 1 MiB chunk loop also stops early if
                    // the source returns no data.
                    long Size = fileSrc.Length;
                    //create stream
                    using (FileStream TmpFs = new FileStream(hFile, FileAccess.Write))
                    {
                        long maxInt = (1048576);
                        byte[] buffer = new byte[maxInt];
                        long uploadedLen = 0;

                        while (uploadedLen < Size)
                        {
                            long requestedAmountToReadThisTime = Size - uploadedLen;
                            int amountRead = 0;
                            if (requestedAmountToReadThisTime > maxInt)
                                requestedAmountToReadThisTime = maxInt;

                            amountRead = fileSrc.Read(buffer, 0, (int)requestedAmountToReadThisTime);
                            if (amountRead <= 0)
                            {
                                break;
                            }//end of if
                            TmpFs.Write(buffer, 0, amountRead);
                            TmpFs.Flush();
                            uploadedLen += amountRead;
                        }//end of while
                        TmpFs.Close();
                    }
                    fileSrc.Close();
                    try
                    {
                        // Giving the target the source's modification time is what lets the skip
                        // check above match on a later run; a failure to set it is ignored.
                        FileSys.SetLastMpdified(imper.m_ActualPath, DateTime.Parse(fn.LastModified));
                    }
                    catch (Exception e)
                    { }


                }
            }

            AddProcessAudit(gt, SeedDataAuditType.info, "Seeded:" + src);
            gt.ProcessedCount++;
            return true;
        }

        /// <summary>
        /// Walks the tree depth-first: lists srcbase as the source account, then for each entry
        /// either creates the folder and recurses or copies the file. Only a listing failure or an
        /// exception, at any depth, returns false and aborts the whole walk. Folder and file
        /// results matter only through their counters.
        /// </summary>
        public bool SeedData(GladBackgroundTask gt, VelteZoDescriptor srcgd,
            VelteZoDescriptor dstgd, String srcbase, String UserId)
        {
            
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, SeedData:" + gt.TaskDesc + "," + gt.TaskName + "," + srcbase);

            try
            {
                DirResult dr = null;
                using (Impersonation imper = new Impersonation(srcgd.UserName, srcgd.SecretKey, srcbase))
                {
                    dr = FileSys.ListDirEx(imper.m_ActualPath);
                }
                if (dr == null)
                {
                    AddProcessAudit(gt, SeedDataAuditType.error, "Failed to list folder:" + srcbase + "," + Marshal.GetLastWin32Error());
                    return false;
                }
                
                if (dr.Success == false)
                {
                    AddProcessAudit(gt, SeedDataAuditType.error, "Failed to list folder:" + srcbase + "," + dr.Reason);

                    return false;
                }
                
                foreach (FileNode fn in dr.Contents)
                {
                    // This full source path is what SeedCreateFolder and SeedFileData later strip
                    // the access point from.
                    String fullpath = srcbase + @"\" + fn.Key;
                    if (fn.IsFolder)
                    {
                        SeedCreateFolder(gt, srcgd, dstgd, fullpath);

                        if (SeedData(gt, srcgd, dstgd, fullpath, UserId) == false)
                            return false;


                    }
                    else
                    {
                        SeedFileData(gt, srcgd, dstgd, fullpath, fn,UserId);

                    }
                    // Progress is stored only when the count is a multiple of 10 after an entry. A
                    // folder's subtree can move the count past a multiple, which skips that write.
                    if (gt.ProcessedCount % 10 == 0)
                        BackgroudTaskMgr.SetTaskProgress(gt.TaskId, gt.TotalTaskCount, gt.ProcessedCount, gt.FailedTaskCount, gt.SkippedTaskCount);
                }//end of foreach
                 
                
                
                return true;

            }
            catch (Exception e)
            {
                AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, CalculateTotalTask,excep:" + gt.TaskDesc + "," + gt.TaskName + "," + e.Message);
                // The verbose audit above does not set the last error, so it is stored directly
                // here.
                BackgroudTaskMgr.SetTaskLastError(gt.TaskId, "Failed calculate task size:" + e.Message);
            }
            return false;
        }


        /// <summary>
        /// Resets the total, processed and failed counters, then counts every file and folder under
        /// the source access point as its account. On success, the total is stored with zero
        /// progress. A root with two files and a subfolder holding three files gives 6. Returns
        /// false on listing failure or exception, with the total left partly counted in memory.
        /// </summary>
        public bool CalculateTotalTask(GladBackgroundTask gt, VelteZoDescriptor gd)
        {
            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, CalculateTotalTask:" + gt.TaskDesc + "," + gt.TaskName);

            try
            {
                AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, CalculateTotalTask, storage info:" + gt.TaskDesc + "," + gt.TaskName + "," + gd.AccessPoint+","+gd.UserName);
                
                gt.TotalTaskCount = 0;
                gt.ProcessedCount = 0;
                gt.FailedTaskCount = 0;

                using (Impersonation imper = new Impersonation(gd.UserName, gd.SecretKey, gd.AccessPoint))
                {
                    if (EnumerateItems(imper.m_ActualPath, gt))
                    {
                        BackgroudTaskMgr.SetTaskProgress(gt.TaskId, gt.TotalTaskCount, 0, 0,0);
                        return true;
                    }
                }                
            }
            catch (Exception e)
            {
                AddProcessAudit(gt, SeedDataAuditType.error, "Failed calculate task size:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Adds one to TotalTaskCount for every entry, folders included, and recurses into folders
        /// under the caller's impersonation. Null Contents counts as an empty folder. This matches
        /// SeedData, which advances ProcessedCount once per file and once per folder, so a full run
        /// ends with both counts equal.
        /// </summary>
        public bool EnumerateItems(String root, GladBackgroundTask gt)
        {

            AddProcessAudit(gt, SeedDataAuditType.verbose, "Process Task, CalculateTotalTask, EnumerateItems:" + gt.TaskDesc + "," + root);

            DirResult dr = FileSys.ListDirEx(root);
            if (dr == null)
            {
                AddProcessAudit(gt, SeedDataAuditType.error, "Failed to list folder:" + root);
                return false;
            }

            if (dr.Success == false)
            {
                AddProcessAudit(gt, SeedDataAuditType.error, "Failed to list folder:" + root + "," + dr.Reason);
                return false;
            }
            if (dr.Contents != null)
            {
                foreach (FileNode fn in dr.Contents)
                {
                    String fullpath = root + @"\" + fn.Key;
                    gt.TotalTaskCount++;
                    if (fn.IsFolder)
                    {
                        // A failure in any subfolder aborts the whole count, and
                        // CalculateTotalTask then returns false.
                        if(EnumerateItems(fullpath,gt) == false)
                            return false;
                    }
                }
            }
            return true;
        }
    }
}
