/*
 * Copies an Anchor organization's files into this platform's storage as a background migration
 * task. DecodeTaskParameter has to run first: it decrypts the Anchor credentials, signs in the
 * client, and resolves the target storage settings and the admin token. CreateSubtasks walks the
 * shared roots and each non-admin user's root and queues one subtask per file and folder. Folders
 * are expanded on the async handler, which feeds nested entries back through CreateFolderSubtasks.
 * HandleSingleTask then streams each file into an upload session and sets its modification time,
 * with one retry after re-authentication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using VelteZo;


namespace user
{
    /// <summary>
    /// Shares base-class state (m_Task, m_SubTasks, m_AsyncHandler, m_Token, Configure, m_DomainId)
    /// across the enumeration thread and async workers; m_SubTasks and m_Task also serve as lock
    /// objects for that shared state.
    /// </summary>
    public class AnchorDataMigrationTask : MigrationTask, MigrationTaskInterface, AsyncTaskHandlerInterface
    {
        /// <summary>
        /// Rebuilds the subtask list from scratch: earlier subtasks and all counters are reset
        /// first, so a rerun starts from zero. Returns false at the first failed Anchor listing, a
        /// lost task status or a failed user step; batches already written to the database stay.
        /// </summary>
        public override bool CreateSubtasks()
        {
            GladDBSubTaskMgr.ResetSubtasks(m_Task.TaskId);
            m_Task.TotalTaskCount = 0;
            m_Task.ProcessedCount = 0;
            m_Task.SkippedTaskCount = 0;
            m_Task.FailedTaskCount = 0;

            AnchorOrgUsers orgUsers = m_AnchorClient.GetOrgUsers(m_AnchorPerson.company_id);
            if (orgUsers == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to get orgnization user list:" + m_AnchorClient.mLastError);
                return false;
            }

            // Holds the root ids owned by individual users (the values are never read, only
            // ContainsKey). The signed-in person's own root is left out, so it is not skipped in
            // the shared-root pass below.
            Dictionary<long, long> UserRootMap = new Dictionary<long, long>();
            foreach (AnchorPerson p in orgUsers.results)
            {
                if (p.root_id != null && p.root_id != m_AnchorPerson.root_id)
                    UserRootMap.Add(p.root_id.Value, 1);
            }

            // Lists every root of the company; the loop filters out backup roots and user-owned
            // roots, which CreateUserStorageMigTasks handles.
            AnchorShares shares = m_AnchorClient.GetRoots(m_AnchorPerson.company_id);
            if (shares == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to get roots:" + m_AnchorClient.mLastError);
                return false;
            }

            foreach (AnchorRoot root in shares.results)
            {
                if (root.root_type == "backup") continue;
                if (UserRootMap.ContainsKey(root.id)) continue;
                AnchorRoot ar = null;
                // GetRoot is tried up to five times with no delay between attempts; a root that
                // still fails aborts the whole subtask creation.
                for (int retry = 0; retry < 5; retry++)
                {
                    ar = m_AnchorClient.GetRoot(root.id);
                    if (ar != null) break;
                }

                if (ar == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to enumerate root:" + root.name + "," + m_AnchorClient.mLastError);
                    return false;
                }

                // A root with no children adds nothing.
                if (ar.children == null || ar.children.Length == 0)
                    continue;

                // Only the root's direct children are visited here; deeper levels are reached
                // through the folder expansion that CreateFolderSubtasks schedules.
                foreach (AnchorFileNode fn in ar.children)
                {
                    // The task status is polled before each entry. Null aborts creation, and while
                    // it reads "2" the loop sleeps 3 seconds between polls, so enumeration pauses
                    // and then resumes where it stopped.
                    string status = GetTaskStatus();
                    if (status == null)
                        return false;

                    if (status == "2")
                    {
                        while (status == "2")
                        {
                            System.Threading.Thread.Sleep(3000);
                            status = GetTaskStatus();
                            if (status == null)
                                return false;
                        }
                    }

                    // A null user id marks shared content, so CreateFolderSubtasks prefixes the
                    // mkdir path with the root name.
                    if (fn.type == "folder")
                    {
                        this.CreateFolderSubtasks(root, fn,null);
                        continue;
                    }

                    Trace.WriteLine("[anchor]add file:" + root.name + fn.path);
                    // A failure to add one file is audited and the loop moves on without aborting.
                    try
                    {
                        // Shared-file row: the path is the root name plus the node path (root
                        // "Team" and "/a.txt" give "Team/a.txt"), TaskPara2 is the root id and
                        // TaskPara3 is the file id alone, so the copy targets the admin's storage.
                        AddSubTask("copyfile", root.name + fn.path, root.id.ToString(), fn.id.ToString(), fn.modified, fn.size);
                    }
                    catch (Exception ex)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "Unhandled exception:" + ex.Message + "\n" + ex.StackTrace);
                        Trace.WriteLine("[anchor]excep: AddSubTask, " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            }

            // User roots are handled after the shared roots; a failure there fails the whole
            // creation.
            if (!CreateUserStorageMigTasks())
                return false;


            // Waits for folder expansion jobs still running on the async handler, because they
            // keep adding subtasks. Only then is the last partial batch (under 100 rows) written,
            // under the same lock AddSubTask uses.
            m_AsyncHandler.WaitAllDone();
            lock (m_SubTasks)
            {
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
            }

            // Publishes the counters. TotalTaskCount grew by one for each AddSubTask call, mkdir
            // rows included.
            BackgroudTaskMgr.SetTaskProgress(m_Task.TaskId, m_Task.TotalTaskCount, m_Task.ProcessedCount, m_Task.FailedTaskCount, m_Task.SkippedTaskCount);
            return true;
        }

        /// <summary>
        /// Queues copies of each user's personal root into that user's own storage. The org users
        /// are fetched again here. Persons without a root are skipped, an email that matches no
        /// local user aborts the run, and admins are skipped.
        /// </summary>
        bool CreateUserStorageMigTasks()
        {
            AnchorOrgUsers orgUsers = m_AnchorClient.GetOrgUsers(m_AnchorPerson.company_id);
            if (orgUsers == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to get orgnization user list:" + m_AnchorClient.mLastError);
                return false;
            }

            foreach (AnchorPerson person in orgUsers.results)
            {
                if (person.root_id == null)
                    continue;

                SingleUser user = FenlaLix.GetUserObjectByEmail(person.email);
                if (user == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to get user:" + person.email);
                    return false;
                }
                if (user.IsAdmin)
                    continue;

                // Single attempt here, unlike the five tries used for shared roots.
                AnchorRoot ar = m_AnchorClient.GetRoot(person.root_id.Value);
                if (ar == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "failed to enumerate user root:" + person.email + "," + m_AnchorClient.mLastError);
                    return false;
                }

                if (ar.children == null || ar.children.Length == 0)
                    continue;

                foreach (AnchorFileNode fn in ar.children)
                {
                    // Same status gate as the shared-root loop: null stops, and "2" waits in
                    // 3-second steps.
                    string status = GetTaskStatus();
                    if (status == null)
                    {
                        return false;
                    }
                    
                    if (status == "2")
                    {
                        while (status == "2")
                        {
                            System.Threading.Thread.Sleep(3000);
                            status = GetTaskStatus();
                            if (status == null)
                            {
                                return false;
                            }
                        }
                    }

                    // Passing the user's GUID makes CreateFolderSubtasks queue a usermkdir row and
                    // carry the GUID into nested files.
                    if (fn.type == "folder")
                    {
                        CreateFolderSubtasks(ar, fn, user.UserGuid.ToString());
                        continue;
                    }

                    Trace.WriteLine("[anchor]add file:" + ar.name + fn.path);
                    // User-file row: the path has no root-name prefix and TaskPara3 is
                    // "fileId\nuserGuid". InternalHandleCopyFile splits off the GUID and uploads
                    // into that user's storage instead of the admin's.
                    AddSubTask("usercopyfile", fn.path, ar.id.ToString(), fn.id.ToString() + "\n" + user.UserGuid.ToString(), fn.modified, fn.size);
                }
            }

            return true;
        }

        /// <summary>
        /// Queues the directory row for a folder, then asks the async handler to enumerate it. With
        /// a null or empty UserId it adds a shared "mkdir" at root name plus path; otherwise it
        /// adds a "usermkdir" whose TaskPara3 is "folderId\nUserId". Directory rows always carry
        /// size 0.
        /// </summary>
        void CreateFolderSubtasks(AnchorRoot ar, AnchorFileNode fn, string UserId)
        {
            // The root, node and user id travel on gt.Para, and HandleSingleTask casts them back
            // when the job runs.
            CreateFolderSubtaskParams para = new CreateFolderSubtaskParams();
            para.ar = ar;
            para.fn = fn;
            para.UserId = UserId;

            GladSubtask gt = new GladSubtask();
            gt.TaskName = "createfoldertask";
            gt.Para = para;
            gt.TaskPara1 = fn.path;

            if (string.IsNullOrEmpty(UserId))
                AddSubTask("mkdir", ar.name + fn.path, ar.id.ToString(), fn.id.ToString(), fn.modified, 0);
            else
                AddSubTask("usermkdir", fn.path, ar.id.ToString(), fn.id.ToString()+"\n"+UserId, fn.modified, 0);

            Trace.WriteLine("[Anchor]CreateFolderSubtasks:" + ar.id + "," + fn.id + "," + fn.path);

            // A return of -1 means the handler did not take the job within the 50 timeout. The
            // folder is then recorded as a "createfoldertask" row for HandleCreateFolderTask.
            // AddSubTask packs that row's TaskPara1 as path\nUserId\n0, and a null UserId becomes
            // an empty middle line.
            if (-1 == m_AsyncHandler.ScheduleTaskWithTimeout(gt, 50))
            {
                Trace.WriteLine("[Anchor]CreateFolderSubtasks, delayed:" + ar.id + "," + fn.id + "," + fn.path);
                AddSubTask("createfoldertask", fn.path, ar.id.ToString(), fn.id.ToString(), UserId, 0);
            }
        }

        /// <summary>
        /// Rebuilds a folder expansion from a stored "createfoldertask" row. TaskPara2 is the root
        /// id and TaskPara3 the folder id; both are fetched again from Anchor, because the row
        /// holds only their ids.
        /// </summary>
        public override void HandleCreateFolderTask(GladSubtask subTask)
        {
            CreateFolderSubtaskParams para = new CreateFolderSubtaskParams();
            // TaskPara1 is path\nUserId\n0, so parts[0] is the path and parts[1] the user id,
            // which is empty for shared folders; "/Docs\n\n0" gives parts[1] == "".
            string[] parts = subTask.TaskPara1.Split('\n');
            Trace.WriteLine("[Anchor]HandleCreateFolderTask:" + subTask.TaskPara2 + "," + subTask.TaskPara3 + "," + parts[0]);

            para.ar = m_AnchorClient.GetRoot(long.Parse(subTask.TaskPara2));
            para.fn = m_AnchorClient.GetFolder(long.Parse(subTask.TaskPara2), long.Parse(subTask.TaskPara3));
            para.UserId = parts[1];

            // A missing root or folder marks this row failed and counts it under the m_Task lock,
            // in the same counters HandleSingleTask uses.
            if (para.ar == null)
            {
                Trace.WriteLine("[Anchor]HandleCreateFolderTask, null ar:" + subTask.TaskPara2 + "," + subTask.TaskPara3 + "," + parts[0]);
                subTask.Status = SubtaskStatus.failed.ToString();
                lock (m_Task)
                {
                    ++m_Task.FailedTaskCount;
                    ++m_TotalFailedTask;
                }
            }

            else if (para.fn == null)
            {
                Trace.WriteLine("[Anchor]HandleCreateFolderTask, null fn:" + subTask.TaskPara2 + "," + subTask.TaskPara3 + "," + parts[0]);
                subTask.Status = SubtaskStatus.failed.ToString();
                lock (m_Task)
                {
                    ++m_Task.FailedTaskCount;
                    ++m_TotalFailedTask;
                }
            }
            else
            {
                GladSubtask gt = new GladSubtask();
                gt.TaskName = "createfoldertask";
                gt.Para = para;
                gt.TaskPara1 = para.fn.path;
                // The rebuilt job goes back to the async handler; if the handler cannot accept it,
                // the folder is enumerated here instead.
                if (-1 == m_AsyncHandler.ScheduleTaskWithTimeout(gt, 50))
                    InternalCreateFolderSubtasks(para.ar, para.fn, para.UserId);
            }
        }

        /// <summary>
        /// Lists one folder's children and queues them. Subfolders go back through
        /// CreateFolderSubtasks, which recurses through the async handler; files become copyfile or
        /// usercopyfile rows depending on UserId. Returns true once every child is queued. A failed
        /// lookup, a lost task status, an exception or an empty folder all return false.
        /// </summary>
        bool InternalCreateFolderSubtasks(AnchorRoot ar, AnchorFileNode fn, string UserId)
        {
            Trace.WriteLine("[anchor]add folder:" + ar.name + fn.path);
            try
            {
                // If the first lookup fails, the Anchor client re-authenticates once and the
                // result of the second lookup is final.
                AnchorFileNode fnf = m_AnchorClient.GetFolder(ar.id, fn.id);
                if (fnf == null)
                {
                    m_AnchorClient.ReAuthClient();
                    fnf = m_AnchorClient.GetFolder(ar.id, fn.id);
                }
                if (fnf == null)
                {
                    AddProcessAudit((SeedDataAuditType.error), "failed to enumerate folder:" + ar.name + fn.path + "," + m_AnchorClient.mLastError);
                    return false;
                }

                if (fnf.children == null || fnf.children.Length == 0)
                    return false;

                foreach (AnchorFileNode childfn in fnf.children)
                {
                    string status = GetTaskStatus();
                    if (status == null)
                    {
                        return false;
                    }
                    // Same pause gate as CreateSubtasks: "2" holds enumeration in 3-second sleeps,
                    // and null abandons the folder.
                    if (status == "2")
                    {
                        while (status == "2")
                        {
                            System.Threading.Thread.Sleep(3000);
                            status = GetTaskStatus();
                            if (status == null)
                            {
                                return false;
                            }
                        }
                    }

                    if (childfn.type == "folder")
                    {
                        CreateFolderSubtasks(ar, childfn, UserId);
                        continue;
                    }

                    // Shared files get a path prefixed with the root name and a bare file id. User
                    // files keep the raw path and append the user GUID, matching the formats
                    // CreateSubtasks and CreateUserStorageMigTasks produce.
                    string path = "";
                    string paras = "";
                    if (string.IsNullOrEmpty(UserId))
                    {
                        path = ar.name + childfn.path;
                        paras = childfn.id.ToString();
                        AddSubTask("copyfile", path, ar.id.ToString(), paras, childfn.modified, childfn.size);
                    }
                    else
                    {
                        path = childfn.path;
                        paras = childfn.id.ToString() + "\n" + UserId;
                        AddSubTask("usercopyfile", path, ar.id.ToString(), paras, childfn.modified, childfn.size);
                    }

                    Trace.WriteLine("[anchor]add file: " + ar.name + childfn.path);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions go to the task log, not the process audit, and the folder reports
                // false.
                m_Task.AddLogEntry("[CreateFolderSubtasksThread] " + ex.Message + "  \n" + ex.StackTrace);
                Trace.WriteLine("[CreateFolderSubtasksThread] " + ex.Message + "  \n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Copies one file subtask into target storage and returns whether it succeeded. TaskPara1
        /// is path\nlastModified\nsize, TaskPara2 the Anchor root id, and TaskPara3 the file id
        /// with an optional \nuserGuid. Both TaskPara1 and TaskPara3 are cut down to their first
        /// line, so HandleSingleTask restores them before a second call.
        /// </summary>
        public bool InternalHandleCopyFile(GladSubtask gt, AnchorClient m_AnchorClient, WcfClientLibStorage m_origclient)
        {
            string[] nps = gt.TaskPara1.Split('\n');
            // Colons in the source path are replaced for the target path, so "Team/a:b.txt"
            // becomes "Team/a_b.txt"; TaskPara1 keeps the unchanged path.
            string NewPath = nps[0].Replace(":", "_");
            DateTime LastModified = DateTime.Parse(nps[1]);

            long addfile = 0;
            // The size recorded at enumeration is used for the quota check, and as a fallback when
            // the download reports no length.
            if (nps.Length > 2)
                addfile = long.Parse(nps[2]);

            gt.TaskPara1 = nps[0];

            string Rtoken = null;
            long fileid = -1;

            // An empty first line leaves fileid at -1.
            string[] ttps = gt.TaskPara3.Split('\n');
            if (!string.IsNullOrEmpty(ttps[0]))
                fileid = long.Parse(ttps[0]);

            if (ttps.Length > 1)
            {
                Rtoken = ttps[1];
                gt.TaskPara3 = ttps[0];
            }


            WcfClientLibStorage dmclient;
            string service_url = null;
            string token = null;
            // Without a user GUID the target is the admin's domain storage. With one, an identity
            // ticket and a storage service URL are resolved for that user's id, so dmclient writes
            // into the user's space.
            if (string.IsNullOrEmpty(Rtoken))
            {
                dmclient = new WcfClientLibStorage(this.m_Token, this.Configure, this.m_DomainId);
            }
            else
            {
                token = AccessTicket.GetIdentityTicket(1, new Guid(Rtoken));
                Guid each_domain_id = new Guid(Rtoken);
                service_url = ClusterSettings.GetSingleUserSetting(each_domain_id, Common.HomeStorageServiceGuid.ToString(), "service_storage");
                dmclient = new WcfClientLibStorage(token, service_url);
            }
            
            AddProcessAudit(SeedDataAuditType.verbose, this.MigrationType + " " + gt.TaskName + " MigrateAnchorStorageData, file:" + NewPath);
            HttpWebResponse webRes = null;
            Stream stm = null;
            long FileSize = 0;
            WebResponse wR = null;
            try
            {
                // Anchor source branch. The other branch reads from m_origclient through
                // GetOriginalFileStream, wrapped in a DataAtRestStream when m_SrcPwd is set.
                if (m_AnchorClient != null)
                {
                    FileSize = addfile;

                    HttpWebRequest hwq;
                    // TaskPara2 holds the root id queued at enumeration; it goes with the file id
                    // into the download request.
                    long anchorFileId = long.Parse(gt.TaskPara2);
                    try
                    {
                        hwq = m_AnchorClient.GetFileDownloadRequest(anchorFileId, fileid);
                        // With read buffering off, the response is streamed instead of being held
                        // in memory.
                        hwq.AllowReadStreamBuffering = false;
                        webRes = (HttpWebResponse)hwq.GetResponse();
                    }
                    catch (Exception)
                    {
                        /// May get Unauthorized
                        m_AnchorClient.ReAuthClient();
                        // Any failure of the first request triggers one re-authentication and a
                        // second attempt; an exception here falls through to the outer handlers.
                        hwq = m_AnchorClient.GetFileDownloadRequest(anchorFileId, fileid);
                        hwq.AllowReadStreamBuffering = false;
                        webRes = (HttpWebResponse)hwq.GetResponse();
                    }

                    // A non-OK status ends the copy as failed.
                    if (webRes.StatusCode != HttpStatusCode.OK)
                    {
                        Trace.WriteLine(this.MigrationType + " " + gt.TaskName + ", bad status code:" + gt.SubtaskId + ", " + NewPath + ", " + webRes.StatusCode);
                        webRes.Close();
                        return false;
                    }
                    stm = webRes.GetResponseStream();

                    QuotaResult q = null;
                    // The quota is fetched up to three times with no delay, and each failed
                    // attempt is audited; the loop exits on the first successful result.
                    for (int i = 0; i < 3; ++i)
                    {
                        q = QuotaTable.GetUserQuota(this.m_DomainId);
                        if (q != null && q.Success)
                            break;

                        if (q == null)
                        {
                            AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + ", failed to get quota");
                        }
                        else
                        {
                            AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + ", failed to get quota:" + q.Reason);
                        }

                    }

                    if (q != null && q.Success)
                    {
                        // Quota is read as gigabytes and Used as bytes, and a Quota of 0 or less
                        // disables the check. Example: Quota 10 with Used 10,000,000,000 leaves
                        // 737,418,240 bytes, so a 1,073,741,824-byte file is rejected.
                        if (q.Quota > 0 && (q.Quota * 1024 * 1024 * 1024 - q.Used) < FileSize)
                        {
                            // The sizes are turned into MB only for the messages; the 737,418,240
                            // bytes above show as "703.26MB".
                            float filesize = ((float)FileSize) / (1024 * 1024);
                            float remain = ((float)(q.Quota * 1024 * 1024 * 1024 - q.Used)) / (1024 * 1024);

                            AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + " Tenant storage quota exceeded: File size = " + filesize.ToString("n2") + "MB, Available tenant space = " + remain.ToString("n2") +  "MB");
                            m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " Tenant storage quota exceeded: " + NewPath + " - File size = " + filesize.ToString("n2") + "MB, Available tenant space = " + remain.ToString("n2") + "MB");
                            return false;
                        }
                    }
                    else
                    {
                        // If no quota could be read after three tries, the copy fails.
                        if (q == null)
                            m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " [GetUserQuota] Failed to get quota");
                        else
                            m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName +" [GetUserQuota] Failed to get quota:" + q.Reason);
                        return false;
                    }

                    // The response length replaces the enumerated size when it is known.
                    // ContentLength is -1 when the server sends none, and then the enumerated size
                    // stays.
                    FileSize = webRes.ContentLength;
                    if (FileSize == -1)
                        FileSize = addfile;
                }
                else
                {
                    stm = GetOriginalFileStream(m_origclient, (NewPath), ref webRes, ref FileSize);
                    if (!string.IsNullOrEmpty(m_SrcPwd))
                        stm = new DataAtRestStream(m_SrcPwd, stm);
                }
                /// file is empty, azure may not have file attribute
                if (FileSize == 0)
                {
                    // A zero-byte file skips the chunked session: a plain upload session is opened
                    // with x_glad_size "0", and an empty PUT or POST is sent to its URL.
                    dmclient.x_glad_size = "" + FileSize;

                    UploadResult r = dmclient.Storage_CreateUploadSession(NewPath, "namespace");
                    if (r == null)
                    {
                        m_Task.AddLogEntry(this.MigrationType + " [InternalHandleCopyFile Empty PutUp] GetDstStream, failed to get upload session:"+NewPath);
                        AddProcessAudit(SeedDataAuditType.error, this.MigrationType + "GetDstStream, failed to get upload session:"+NewPath);
                        return false;
                    }
                    if (!r.Success)
                    {
                        
                        m_Task.AddLogEntry(this.MigrationType + "[InternalHandleCopyFile Empty PutUp] GetDstStream, failed to get upload session:" + NewPath + ", " + r.Reason);
                        AddProcessAudit(SeedDataAuditType.error, this.MigrationType + "GetDstStream, failed to get upload session:" + NewPath + ", " + r.Reason);
                        return false;
                    }
                    string UploadUrl="";
                    // An upload URL from a "url" entry in r.Para (matched case-insensitively, last
                    // match wins) takes precedence over r.Url.
                    foreach (NamedValue nv in r.Para)
                    {
                        if (String.Compare(nv.Name, "url", true) == 0)
                        {
                            UploadUrl=nv.Value;
                        }
                    }
                    if (string.IsNullOrEmpty(UploadUrl))
                        UploadUrl = r.Url;
                    if (string.IsNullOrEmpty(UploadUrl))
                    {
                        m_Task.AddLogEntry(this.MigrationType + "[InternalHandleCopyFile Empty PutUp] MigrateStorageData, no upload url:" + NewPath);
                        AddProcessAudit(SeedDataAuditType.error, this.MigrationType + "MigrateStorageData, no upload url:" + NewPath);                        
                        return false;
                    }

                    HttpWebRequest listRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(UploadUrl);
                    // The timeout is 86,400,000 ms, which is 24 hours. ContentType starts empty,
                    // so only Meta can set it.
                    listRequest.Timeout = 86400 * 1000;
                    listRequest.ContentType = "";
                    listRequest.AllowWriteStreamBuffering = false;
                    listRequest.Method = "PUT";
                    // PUT is the default; only a session method of exactly "POST" changes it.
                    if (r.Method == "POST")
                    {
                        listRequest.Method = r.Method;
                    }

                    listRequest.ContentLength = FileSize;
                    // A Meta entry with an empty or "null" value removes that header (Content-Type
                    // is blanked instead), and any error from Remove is ignored. Other values
                    // either authenticate the request through the SharePoint clients or set the
                    // named header.
                    if (r.Meta != null)
                    {
                        foreach (NamedValue nv in r.Meta)
                        {
                            if (string.IsNullOrEmpty(nv.Value) || String.Compare(nv.Value, "null", true) == 0)
                            {
                                if (String.Compare(nv.Name, "Content-Type", true) == 0)
                                    listRequest.ContentType = "";
                                else
                                {
                                    try
                                    {
                                        listRequest.Headers.Remove(nv.Name);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            else
                            {
                                if (String.Compare(nv.Name, "SharePointTicket", true) == 0)
                                    SharePointClient.AuthExRequest(listRequest, nv.Value);
                                else if (String.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                                    SharePointOnlineClient.AuthExRequest(listRequest, nv.Value);
                                else if (String.Compare(nv.Name, "Content-Type", true) == 0)
                                    listRequest.ContentType = nv.Value;
                                else if (String.Compare(nv.Name, "User-Agent", true) == 0)
                                    listRequest.UserAgent = nv.Value;
                                else
                                    listRequest.Headers[nv.Name] = nv.Value;
                            }
                        }
                    }
                    // The response is only checked for presence and then closed. Once no exception
                    // is thrown, the last-modified time is applied.
                    wR = listRequest.GetResponse();
                    if (wR != null)
                    {
                        wR.Close();
                        wR.Dispose();
                        wR = null;
                    }

                    dmclient.Storage_SetLastModified(NewPath, LastModified);
                }
                else
                {
                    // Non-empty files: webRes is disposed when this block ends.
                    using (webRes)
                    {
                        Trace.WriteLine(this.MigrationType + " " + gt.TaskName + ", got stream:" + gt.SubtaskId + ", " + NewPath + ", " + FileSize);
                        string thetoken = null;
                        string clusterconfig = null;
                        // With no user GUID, Rtoken is set to the admin domain id so the Guid
                        // conversions below succeed, and the admin token and Configure become the
                        // target.
                        if (string.IsNullOrEmpty(Rtoken))
                        {
                            Rtoken = this.m_DomainId.ToString();
                            thetoken = this.m_Token;
                            clusterconfig = this.Configure;
                        }
                        else
                        {
                            thetoken = token;
                            clusterconfig = service_url;
                        }

                        // The session is opened for the final size and last-modified time on the
                        // chosen cluster configuration and domain.
                        ChunkUploadSessionResult result = UploadSessionMgr.BeginUploadSession(thetoken, NewPath, FileSize.ToString(), "0", LastModified.ToString(), clusterconfig, new Guid(Rtoken));
                        if (result == null)
                        {
                            m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " [PutUp] GetDstStream, failed to get upload session:" + NewPath);
                            AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + " GetDstStream, failed to get upload session:" + NewPath);
                            return false;
                        }
                        if (!result.Success)
                        {
                            m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " [PutUp] GetDstStream, failed to get upload session:" + NewPath + ", " + result.Reason);
                            AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + " GetDstStream, failed to get upload session:" + NewPath + ", " + result.Reason);
                            return false;
                        }

                        // A "FileSysSession" whose Context holds "t=" uploads the whole stream in
                        // one call through UploadFilebyTicket, using the text after "t=". Without
                        // that marker the code falls through to chunking.
                        if (result.SessionId != null && result.SessionId == "FileSysSession")
                        {
                            int indx = result.Context.IndexOf("t=");
                            if (indx != -1)
                            {
                                string tick = result.Context.Substring(indx + 2);
                                FAILED_REASON ret = UploadFilebyTicket(gt, tick, stm, FileSize);
                                if (FAILED_REASON.SUCCESS != ret)
                                {
                                    AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + " MigrateStorageData, failed upload file:" + NewPath + "," + ret);                                        
                                    return false;
                                }
                                Result r2 = dmclient.Storage_SetLastModified(NewPath, LastModified);
                                // ReportChange is called only for Anchor sources, with the target
                                // GUID, this task's domain id and FileSize.
                                if (m_AnchorClient != null)
                                    GladCloudDomain.ReportChange(new Guid(Rtoken), this.m_DomainId, true, "", 0, FileSize);
                                Result r3 = UploadSessionMgr.EndUploadSession(result.SessionId, clusterconfig, new Guid(Rtoken));
                                return true;
                            }
                        }


                        String SessionId = result.SessionId;

                        // Chunks default to 8,388,608 bytes (8 MiB) unless the session gives a
                        // positive ChunkSize. A 20 MiB file uploads as 8, 8 and 4 MiB chunks at
                        // offsets 0, 8,388,608 and 16,777,216.
                        long ChunkSize = 1024 * 1024 * 8;
                        if (result.ChunkSize > 0)
                            ChunkSize = result.ChunkSize;
                        gt.TotalSize = FileSize;
                        long LeftFileSize = FileSize;
                        long Offset = 0;

                        using (stm)
                        {                            
                            Stream srcstm = stm;
                            // With m_DstPwd set, the source is read through a DataAtRestStream,
                            // and the same password is passed to UploadChunk.
                            if (!string.IsNullOrEmpty(this.m_DstPwd))
                                srcstm = new DataAtRestStream(this.m_DstPwd, stm);
                            while (LeftFileSize != 0)
                            {
                                long UploadSize = LeftFileSize;
                                if (UploadSize > ChunkSize)
                                    UploadSize = ChunkSize;
                                // Each chunk is filled completely before sending. Read may return
                                // fewer bytes, so it loops; a zero read before the chunk is full
                                // means the source ended early and throws.
                                byte[] b = new byte[UploadSize];

                                /// has to buffer temporaylly make upload work
                                long startpos = 0;
                                while (startpos != UploadSize)
                                {
                                    int c = srcstm.Read(b, (int)startpos, (int)(UploadSize - startpos));
                                    if (c == 0)
                                    {
                                        throw new Exception("Connection lost");
                                    }
                                    startpos += c;
                                }
                                Result rq = null;
                                using (MemoryStream uploadstm = new MemoryStream(b))
                                {
                                    // Each chunk gets up to three attempts, and the buffer stream
                                    // is rewound before each one.
                                    for (int retry = 0; retry < 3; ++retry)
                                    {
                                        uploadstm.Position = 0;
                                        rq = UploadSessionMgr.UploadChunk(SessionId, uploadstm, Offset, UploadSize, clusterconfig,  new Guid(Rtoken), this.m_DstPwd);
                                        if (rq != null && rq.Success)
                                            break;
                                    }
                                }

                                // If all three attempts fail, the exception aborts the copy
                                // through the general catch.
                                if (!rq.Success)
                                {
                                    throw new Exception("Cloud storage upload failed: " + rq.Reason);
                                }

                                LeftFileSize -= UploadSize;
                                Offset += UploadSize;
                                gt.ProgressSize += UploadSize;
                                // The session id for the next chunk comes from the previous
                                // chunk's result Context, so chunks must be sent in order.
                                SessionId = rq.Context;
                            }
                        }

                        // Ending the session completes the upload; a failure throws to the general
                        // catch, which audits it and returns false.
                        Result r = UploadSessionMgr.EndUploadSession(SessionId, clusterconfig, new Guid(Rtoken));
                        if (!r.Success)
                        {
                            throw new Exception("EndUploadSession failed: " + r.Reason);
                        }
                        if (m_AnchorClient != null)
                            GladCloudDomain.ReportChange(new Guid(Rtoken), this.m_DomainId, true, "", 0, FileSize);
                        dmclient.Storage_SetLastModified(NewPath, LastModified);
                        return true;
                    }
                }

            }
            catch (System.Net.WebException ew)
            {
                /// May get unauthorized
                m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " [PutUp]Exwe3: " + NewPath + ",  " + ew.Message + "\n" + ew.StackTrace);
                Trace.WriteLine(this.MigrationType + " " + gt.TaskName + " [PutUp]Ex:" + ew.Message + "\n" + ew.StackTrace);
                // A 401 in the message re-authenticates the Anchor client for the retry in
                // HandleSingleTask; errors during that re-authentication are ignored.
                if(ew.Message.Contains("(401)"))
                {
                    Trace.WriteLine(this.MigrationType + " "+gt.TaskName+"re-auth");
                    try
                    {
                        m_AnchorClient.ReAuthClient();
                    }
                    catch (Exception)
                    {
                    }
                }
                // The error response body is copied into the trace. Any exception here, including
                // one caused by a missing response, is written to the task log.
                try
                {
                    using (Stream stRes = ew.Response.GetResponseStream())
                    {
                        using (StreamReader srRes = new StreamReader(stRes))
                        {
                            string htmlResult = srRes.ReadToEnd();
                            Trace.WriteLine(this.MigrationType + " " + gt.TaskName + " [PutUp]Ex:" + ew.Message + "\n" + ew.StackTrace + "\n" + htmlResult);
                        }
                        stRes.Close();
                    }
                }
                catch (Exception ew2)
                {
                    m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " [PutUp]Ex:" + ew2.Message + "\n" + ew2.StackTrace);
                }
                return false;
            }
            catch (System.Exception ex)
            {
                // Other exceptions, including "Connection lost" and the upload failures thrown
                // above, are logged and audited as a failed copy.
                m_Task.AddLogEntry(this.MigrationType + " " + gt.TaskName + " [PutUp]Ex:" + NewPath + ", " + ex.Message + "\n" + ex.StackTrace);
                AddProcessAudit(SeedDataAuditType.error, this.MigrationType + " " + gt.TaskName + " MigrateStorageData, failed to uploa file stream:" + NewPath + "," + ex.Message);
                return false;
            }
            finally
            {
                // The finally block closes the source stream and both responses on every path,
                // including returns from inside the try.
                if (stm != null)
                {
                    stm.Close();
                    stm.Dispose();
                }
                if (webRes != null)
                {
                    webRes.Close();
                    webRes.Dispose();
                }
                if (wR != null)
                {
                    wR.Close();
                    wR.Dispose();
                }
            }

            // Reached only by the zero-byte branch, which has no return of its own.
            return true;
        }

        /// <summary>
        /// Opens a source file through m_origclient and returns its stream, or null after auditing
        /// why. webRes and FileSize are reset first. For a local file server the response stays
        /// null and the size comes from the file info.
        /// </summary>
        Stream GetOriginalFileStream(WcfClientLibStorage m_origclient, string Uri, ref HttpWebResponse webRes, ref long FileSize)
        {
            Stream stm = null;
            HttpWebRequest listRequest = null;
            webRes = null;
            FileSize = 0;

            try
            {
                DownloadResult result;
                // Session creation is serialized with a lock on m_origclient.
                lock (m_origclient)
                {
                    result = m_origclient.Storage_CreateDownloadSession(Uri);
                }
                if (result == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, failed to get download session:" + Uri);
                    return null;
                }
                if (!result.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, failed to get download session:" + Uri + ", " + result.Reason);
                    return null;
                }

                // URLs containing "storage/filesvr.dn" are read from the local file system: the
                // ticket is taken from the query, decrypted, and the file opened directly under
                // impersonation instead of over HTTP.
                if (-1 != result.Url.IndexOf("storage/filesvr.dn"))
                {
                    /// local server
                    int i1 = result.Url.IndexOf("?t=");
                    if (i1 == -1)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri + ", exception: missing ticket");
                        return null;
                    }
                    // The ticket runs from just after "?t=" to the first '&'. ':' and '|' (also
                    // the encoded "%7C"/"%7c") are mapped back to '+' and '/' before decryption.
                    string ticStr = result.Url.Substring(i1 + 3);
                    string[] parts = ticStr.Split('&');
                    ticStr = parts[0];
                    ticStr = ticStr.Replace(':', '+');
                    ticStr = ticStr.Replace('|', '/');
                    ticStr = ticStr.Replace("%7C", "/");
                    ticStr = ticStr.Replace("%7c", "/");

                    string decodeticStr = AccessTicket.Decrypt(ticStr, 1);

                    // The decrypted ticket needs at least four lines: the path, the two further
                    // values given to Impersonation, and a timestamp.
                    string[] values = decodeticStr.Split('\n');
                    if (values.Length < 4)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri + ", exception: bad ticket");
                        
                        return null;
                    }

                    string thepath = values[0];
                    DateTime lastmodified = DateTime.Parse(values[3]);
                    // A ticket whose timestamp is more than 4 hours behind the local clock is
                    // refused.
                    if ((DateTime.Now - lastmodified).TotalHours > 4.0)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri + ", ticket expired");
                        return null;
                    }
                    // The file is checked and opened under impersonation through m_ActualPath. The
                    // returned FileStream outlives this block, while the Impersonation object is
                    // disposed at its end.
                    using (Impersonation imp = new Impersonation(values[1], values[2], values[0]))
                    {
                        BasicFileInfo bi = FileSys.GetFileInfo(imp.m_ActualPath);
                        if (bi == null || !bi.FileExist)
                        {
                            AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri + ", Download:file doesnt exist:" + values[1] + "," + values[2] + "," + values[0]);
                            return null;
                        }
                        FileSize = bi.Size;
                        FileStream fs = FileSys.OpenReadStream(imp.m_ActualPath);
                        if (fs == null)
                        {
                            // GetLastWin32Error is read right after the failed open, so the audit
                            // carries the OS error code.
                            int ret = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                            AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri + "Download:file open failed:" + values[1] + "," + values[2] + "," + values[0] + "," + ret);
                            return null;
                        }
                        return fs;
                    }
                }

                // Remote sources are fetched with an unbuffered GET. Meta values become SharePoint
                // authentication or plain headers, and empty values are skipped.
                listRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(result.Url);
                listRequest.Method = "GET";
                listRequest.AllowReadStreamBuffering = false;

                if (result.Meta != null)
                {
                    foreach (NamedValue nv in result.Meta)
                    {
                        if (!string.IsNullOrEmpty(nv.Value))
                        {
                            if (string.Compare(nv.Name, "SharePointTicket", true) == 0)
                            {
                                SharePointClient.AuthExRequest(listRequest, nv.Value);
                            }
                            else if (string.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                            {
                                SharePointOnlineClient.AuthExRequest(listRequest, nv.Value);
                            }
                            else
                            {
                                listRequest.Headers.Add(nv.Name, nv.Value);
                            }
                        }
                    }
                }

                webRes = (HttpWebResponse)listRequest.GetResponse();
                if (webRes.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, bad status code:" + Uri + ", " + webRes.StatusCode);
                    webRes.Close();
                    webRes.Dispose();
                    webRes = null;
                    return null;
                }
                // ContentLength is -1 when the server sends no length.
                FileSize = webRes.ContentLength;
                stm = webRes.GetResponseStream();
            }
            catch (Exception ex)
            {
                // Any exception is audited and null is returned, because stm is only assigned at
                // the very end of the try.
                AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, excep:" + Uri + ", " + ex.Message);
            }
            return stm;
        }
        /// <summary>
        /// Admin user id taken from the first line of TaskPara1; it is also used to issue m_Token.
        /// </summary>
        String m_AdminId = null;
        /// <summary>
        /// Anchor API client signed in by DecodeTaskParameter and re-authenticated after failures;
        /// enumeration and copying both use it.
        /// </summary>
        AnchorClient m_AnchorClient = null;
        /// <summary>
        /// Signed-in Anchor person; supplies company_id (possibly overridden) and the root id that
        /// is treated as shared.
        /// </summary>
        AnchorPerson m_AnchorPerson = null;
        
        /// <summary>
        /// Binds to the background task record and creates the async handler with this object as
        /// its callback target. MigrationType prefixes the log and audit messages.
        /// </summary>
        public AnchorDataMigrationTask(GladBackgroundTask gt)
        {
            m_Task = gt;
            m_AsyncHandler = new AsyncTaskHandler(this);
            MigrationType = "[ANCHOR_MIGRATION]";
        }

        /// <summary>
        /// Creates one subtask row and buffers it. TaskPara1 becomes three lines: path "/a.txt",
        /// lastModified L and size 42 give "/a.txt\nL\n42". The id comes from CurrentSubtaskid
        /// under the m_SubTasks lock, so concurrent callers get distinct ids.
        /// </summary>
        void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, string lastModifed, long TotalSize)
        {
            GladSubtask gt = new GladSubtask();
            gt.TaskId = m_Task.TaskId;
            lock (m_SubTasks)
                gt.SubtaskId = CurrentSubtaskid++;
            gt.TaskName = TaskName;
            gt.TaskPara1 = TaskPara1 + "\n" + lastModifed + "\n" + TotalSize.ToString();
            gt.TaskPara2 = TaskPara2;
            gt.TaskPara3 = TaskPara3;
            gt.TotalSize = TotalSize;

            lock (m_SubTasks)
            {
                m_SubTasks.Add(gt);
                ++m_Task.TotalTaskCount;
                // Each time 100 rows are buffered they are written to the database and the buffer
                // is cleared, so at most 99 remain between calls; CreateSubtasks writes the rest.
                if (m_SubTasks.Count >= 100)
                {
                    GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
                    m_SubTasks.Clear();
                }
            }
        }

        /// <summary>
        /// No extra commit work; always reports success.
        /// </summary>
        public override bool OnCommit()
        {
            return true;
        }

        /// <summary>
        /// Must run before CreateSubtasks or any subtask, because it sets m_AdminId, m_DomainId,
        /// m_AnchorClient, m_AnchorPerson, Configure, m_Token and m_targetclient. Returns false
        /// with an audit at the first missing piece.
        /// </summary>
        public override bool DecodeTaskParameter()
        {
            string[] parts = m_Task.TaskPara1.Split('\n');
            m_AdminId = parts[0];
            m_DomainId = new Guid(m_Task.TaskPara3);

            // TaskPara2 decrypts to newline-separated fields. The first three go to
            // AnchorMgr.GetAnchorClient, and fewer than three are rejected.
            string[] AnchorSecret = AccessTicket.Decrypt(m_Task.TaskPara2, 1).Split('\n');
            if (AnchorSecret.Length < 3)
            {
                AddProcessAudit(SeedDataAuditType.error, "Bad Anchor account info");
                return false;
            }
            OAuthError aerr;
            m_AnchorClient = AnchorMgr.GetAnchorClient(AnchorSecret[0], AnchorSecret[1], AnchorSecret[2], out aerr);
            if (m_AnchorClient == null)
            {
                // An authentication failure is audited with the OAuth description when one is
                // returned.
                if (aerr != null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "Failed to authenticate:" + aerr.Description);
                    return false;
                }
                else
                {
                    AddProcessAudit(SeedDataAuditType.error, "Failed to authenticate");
                    return false;
                }
            }

            m_AnchorPerson = m_AnchorClient.GetCurrentPerson();
            if (m_AnchorPerson == null)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to get current person:" + m_AnchorClient.mLastError);
                return false;
            }

            // An optional fifth field replaces the person's company id, which picks the users and
            // roots listed in CreateSubtasks; the fourth field is not read here.
            if (AnchorSecret.Length >= 5)
            {
                AddProcessAudit(SeedDataAuditType.info, "override default company id:" + AnchorSecret[4]);
                m_AnchorPerson.company_id = long.Parse(AnchorSecret[4]);
            }

            // Target storage configuration for the domain; an empty setting makes decoding fail.
            Configure = ClusterSettings.GetSingleUserSetting(this.m_DomainId, Common.HomeStorageServiceGuid.ToString(), "service_storage");
            if (String.IsNullOrEmpty(Configure))
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to get storage config:" + m_DomainId);
                return false;
            }

            // Identity ticket for the admin user. This token together with Configure is the
            // default upload target for shared files.
            m_Token = AccessTicket.GetIdentityTicket(1, new Guid(m_AdminId));
            m_targetclient = new WcfClientLibStorage(m_Token, Configure);
            
            return true;
        }

        /// <summary>
        /// Runs one subtask on a worker, either folder expansion or a file copy. The subtask sits
        /// in m_RunningTask while it runs, and its status ends as completed or failed.
        /// </summary>
        public override void HandleSingleTask(GladSubtask subTask)
        {
            subTask.ProgressSize = 0;
            // Saved because InternalHandleCopyFile cuts TaskPara1 and TaskPara3 down to their
            // first line, and the retry needs the original multi-line values.
            string taskPara1 = subTask.TaskPara1;
            string taskPara3 = subTask.TaskPara3;
            lock (m_RunningTask)
                m_RunningTask.Add(subTask);

            bool b = false;
            if (subTask.TaskName == "createfoldertask")
            {
                CreateFolderSubtaskParams para = (CreateFolderSubtaskParams)subTask.Para;
                b = InternalCreateFolderSubtasks(para.ar, para.fn, para.UserId);
            }
            else
            {
                b = InternalHandleCopyFile(subTask, m_AnchorClient, null);

            }

            // A failed copy gets one more try after re-authenticating the source client.
            if (!b && subTask.TaskName != "createfoldertask")
            {
                m_AnchorClient.ReAuthClient();
                subTask.TaskPara1 = taskPara1;
                subTask.TaskPara3 = taskPara3;
                b = InternalHandleCopyFile(subTask, m_AnchorClient, null);
            }
            // Failures are counted under the m_Task lock, because several workers update the same
            // counters.
            if (!b)
            {
                subTask.Status = SubtaskStatus.failed.ToString();
                lock (m_Task)
                {
                    ++m_Task.FailedTaskCount;
                    ++m_TotalFailedTask;
                }
            }
            else
            {
                subTask.Status = SubtaskStatus.completed.ToString();
            }


            lock (m_RunningTask)
                m_RunningTask.Remove(subTask);
            // Folder-expansion jobs are not passed to AddFinishedTask.
            if (subTask.TaskName != "createfoldertask")
                AddFinishedTask(subTask);
        }

        /// <summary>
        /// This overload sets FAILED_ON_READ_SOURCE and returns no stream; this class reads sources
        /// through the private overload above or through the Anchor client.
        /// </summary>
        public override Stream GetOriginalFileStream(GladSubtask subTask, string Uri, ref HttpWebResponse webRes, ref long FileSize, ref FAILED_REASON Rea)
        {
            Rea = FAILED_REASON.FAILED_ON_READ_SOURCE;
            return null;
        }
    }
}
