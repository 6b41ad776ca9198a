/*
 * Moves a tenant domain's home storage from its current configuration to a new one as a background
 * task split into subtasks. DecodeTaskParameter must run first: it parses the task fields into
 * m_Parts, the domain id, both storage descriptors and optional passwords, and builds the source
 * and target clients. CreateSubtasks then walks the source tree depth-first, queuing one "mkdir"
 * or "copyfile" subtask per entry and saving them in batches. GetOriginalFileStream opens a source
 * file either from disk under impersonation or over HTTP, and OnCommit makes the destination the
 * domain's home storage.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Diagnostics;
using System.IO;
using System.Net;
using VelteZo;
using System.Runtime.InteropServices;

namespace user
{
    public class TenantStorageMigrationTask : MigrationTask, MigrationTaskInterface, AsyncTaskHandlerInterface
    {
        /// <summary>
        /// Source storage descriptor, built in DecodeTaskParameter from the domain's current home
        /// storage setting.
        /// </summary>
        private VelteZoDescriptor m_srcgd = null;

        public TenantStorageMigrationTask(GladBackgroundTask gt)
        {
            m_Task = gt;

            m_AsyncHandler = new AsyncTaskHandler(this);

            // Prefixes the audit messages written by VerifyFileAlreadyExists.
            MigrationType = "[TENANT_MIGRATION]";
        }

        /// <summary>
        /// Create Sub tasks
        /// </summary>
        /// <returns></returns>
        public override bool CreateSubtasks()
        {           
            // Stored subtasks and counters restart from zero, so a rerun rebuilds the list instead
            // of appending to it.
            GladDBSubTaskMgr.ResetSubtasks(m_Task.TaskId);

            m_Task.TotalTaskCount = 0;
            m_Task.ProcessedCount = 0;
            m_Task.SkippedTaskCount = 0;
            m_Task.FailedTaskCount = 0;

            // m_Parts[0] equal to "true" (case-insensitive) turns on the tree walk; any other
            // value commits an empty subtask list.
            if (String.Compare(m_Parts[0], "true", true) == 0)
            {
                if (!CreateFolderMigrationSubTasks(""))
                    return false;
            }

            // A pause returns false before the last partial batch and the progress figures are
            // saved.
            if (IsTaskPaused() == true)
                return false;

            //Save The subtasks
            GladDBSubTaskMgr.AddSubTasks(m_SubTasks);

            // Progress now counts every queued subtask, with processed, failed and skipped all
            // still zero.
            BackgroudTaskMgr.SetTaskProgress(m_Task.TaskId, m_Task.TotalTaskCount, m_Task.ProcessedCount, m_Task.FailedTaskCount,
                m_Task.SkippedTaskCount);
         
            return true;
        }

        /// <summary>
        /// Create Folder Migration Sub Tasks
        /// </summary>
        /// <param name="Base"></param>
        /// <returns></returns>
        private bool CreateFolderMigrationSubTasks(string Base)
        {
            // Checked on entry to each folder, so a pause stops the recursion at the next folder
            // visited.
            if (IsTaskPaused() == true)
                return false;

            //To list version
            ClusterSettings.mIncludeVers = true;

            string Marker = null;

            do
            {
                // mIncludeVers is a shared setting, so it is set before each page is listed and
                // reset right after each call to keep the scope narrow.
                ClusterSettings.mIncludeVers = true;
                // Lists one page of Base; Marker starts null and then carries the token from the
                // previous page, and the loop ends when the returned marker is empty.
                DirResult dr = m_origclient.Storage_Dir(Base, Marker, 0, false);

                //Restore back current scope
                ClusterSettings.mIncludeVers = false;

                // A failed listing at any depth returns false, and each recursive caller passes it
                // straight up, abandoning the walk.
                if (dr == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "CreateFolderMigrationSubTasks, failed to list dir:" + Base);
                    return false;
                }

                if (!dr.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "CreateFolderMigrationSubTasks, failed to list dir:" + Base + ", " + dr.Reason);
                    return false;
                }

                //Next Marker
                Marker = dr.Marker;

                foreach (FileNode fn in dr.Contents)
                {
                    string Cur = Base;

                    // Two entries are never migrated: the one with this fixed key and the tenant
                    // storage root entry, both compared case-insensitively.
                    if (String.Compare("8CC49D92-1546-43C4-8199-B899FF9D261D", fn.Key, true) == 0)                        
                        continue;

                    if (String.Compare(Common.TenantStorageRootStr, fn.Key, true) == 0)
                        continue;

                    // Builds the relative path, e.g. Base "" with key "docs" gives "docs", and
                    // Base "docs" with key "a.txt" gives "docs/a.txt".
                    if (!String.IsNullOrEmpty(Base))
                        Cur = Cur + "/" + fn.Key;
                    else
                        Cur = fn.Key;

                    if (fn.IsFolder == true)
                    {
                        // A folder's mkdir is queued before its children, so parents get lower
                        // subtask ids than their contents.
                        AddSubTask("mkdir", Cur, "", "", fn.LastModified);

                        if(CreateFolderMigrationSubTasks(Cur) == false)
                            return false;
                    }
                    else
                    {
                        AddSubTask("copyfile", Cur, "", "", fn.LastModified);
                    }
                }

            } while (String.IsNullOrEmpty(Marker) == false);
                        
            return true;
        }

        /// <summary>
        /// Add Subtask to m_SubTasks, Commit to database if exceed threadhold
        /// </summary>
        /// <param name="TaskName"></param>
        /// <param name="TaskPara1"></param>
        /// <param name="TaskPara2"></param>
        /// <param name="TaskPara3"></param>
        private void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, string lastModifed)
        {
            // TaskPara1 holds the path, a newline, then the entry's last-modified text.
            GladSubtask subTask = new GladSubtask();
            subTask.TaskId = m_Task.TaskId;
            // Ids come from the shared CurrentSubtaskid counter and rise by one per subtask.
            subTask.SubtaskId = CurrentSubtaskid++;
            subTask.TaskName = TaskName;
            subTask.TaskPara1 = TaskPara1 + "\n" + lastModifed; //pass last modified time
            subTask.TaskPara2 = TaskPara2;
            subTask.TaskPara3 = TaskPara3;
            m_SubTasks.Add(subTask);

            m_Task.TotalTaskCount++;

            // The buffer is saved and cleared every 100 subtasks, e.g. 250 entries are written as
            // 100 and 100 here, and the last 50 by CreateSubtasks.
            if (m_SubTasks.Count >= 100)
            {
                //Save The subtasks
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);

                m_SubTasks.Clear();
            }
        }

        /// <summary>
        /// If Encrypted get SrcPwd, DstPwd
        /// </summary>
        /// <returns></returns>
        public override bool DecodeTaskParameter()
        {
            AddProcessAudit(SeedDataAuditType.info, "Decode task parameter");
            // m_dstgd is filled from TaskPara1, which is decrypted and then parsed as XML.
            m_dstgd = new VelteZoDescriptor();
                          
            // TaskPara2 is tab-separated: [0] enables the tree walk, [1] and [2] control mounting
            // the source under another name, [3] enables password handling and [4] holds the
            // encrypted password pair. TaskPara3 is parsed as a GUID before the try block, so a
            // malformed value throws to the caller.
            m_Parts = m_Task.TaskPara2.Split('\t');

            m_DomainId = new Guid(m_Task.TaskPara3);

            try
            {
                string decodeDescriptor = AccessTicket.Decrypt(m_Task.TaskPara1, 1);
                m_dstgd.fromXml(decodeDescriptor);

                // Passwords are read only when at least five fields exist and field 3 is "true".
                // The decrypted text must split on a newline into exactly two parts, source first
                // and destination second.
                if ((m_Parts.Length >= 5))
                {
                    if (String.Compare(m_Parts[3], "true", true) == 0)
                    {
                        string decEncrypt = AccessTicket.Decrypt(m_Parts[4], 1);

                        string[] DarePwdParts = decEncrypt.Split('\n');

                        if (DarePwdParts.Length != 2)
                        {
                            AddProcessAudit(SeedDataAuditType.error, "bad dare setting");
                            return false;
                        }

                        m_SrcPwd = DarePwdParts[0];
                        m_DstPwd = DarePwdParts[1];
                    }
                }
            }
            catch (Exception ExcepDescriptor)
            {
                // Any decrypt or XML failure ends decoding with false.
                AddProcessAudit(SeedDataAuditType.error, "decode dest storage configuration:" + ExcepDescriptor.Message);

                return false;
            }

            if (!String.IsNullOrEmpty(m_SrcPwd))
            {
                AddProcessAudit(SeedDataAuditType.info, "Decode task parameter: src encrypted");
            }

            if (!String.IsNullOrEmpty(m_DstPwd))
            {
                AddProcessAudit(SeedDataAuditType.info, "Decode task parameter: dst encrypted");
            }

            m_srcgd = new VelteZoDescriptor();

            // The source is whatever the domain currently has as its home storage setting; without
            // one, decoding fails.
            string oricfg = ClusterSettings.GetSingleUserSetting(m_DomainId, Common.HomeStorageServiceString, "service_storage");
            if (String.IsNullOrEmpty(oricfg))
            {
                AddProcessAudit(SeedDataAuditType.error, "faile to load original configuration");
                return false;
            }

            try
            {
                m_srcgd.fromXml(oricfg);

                //Mount the old as a new name
                if ((String.Compare(m_Parts[1], "true", true) == 0) && (String.IsNullOrEmpty(m_Parts[2]) == false))
                {
                    // When field 1 is "true" and field 2 is non-empty, a copy of the source
                    // descriptor is saved as a storage setting named by field 2, with
                    // Common.VelteZoGuid as its Guid. This keeps the old storage mounted after
                    // OnCommit replaces the home setting, and a failed save is only logged.
                    VelteZoDescriptor neworic = new VelteZoDescriptor();
                    neworic.fromXml(oricfg);

                    neworic.Name = m_Parts[2];
                    neworic.Guid = Common.VelteZoGuid.ToString(); ;

                    if(ClusterSettings.AddOrUpdateUserSetting(m_DomainId, m_Parts[2] ,neworic.toXml(), "service_storage") == false)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "failed to mount src folder");
                        //Failed, but ignore it
                    }
                }
            }
            catch (Exception ExcepOriginal)
            {
                AddProcessAudit(SeedDataAuditType.error, "decode src storage configuration:" + ExcepOriginal.Message);
                return false;
            }
            
            // Both clients share one token issued for the domain's admin and differ only in their
            // descriptor XML.
            m_Token = AccessTicket.GetIdentityTicketToken(0, new Guid(GladCloudDomain.GetDomainAdminId(m_DomainId.ToString())));

            m_origclient = new WcfClientLibStorage(m_Token, m_srcgd.RawXml, m_DomainId);
            m_targetclient = new WcfClientLibStorage(m_Token, m_dstgd.RawXml, m_DomainId);

            return true;
        }

       
        /// <summary>
        /// On Commit
        /// </summary>
        /// <returns></returns>
        public override bool OnCommit()
        {
            //Update the Home Storage Service Setting For this domain
            m_dstgd.Name = Common.HomeStorageServiceString;
            // Name and Guid both become the home storage string, so the saved descriptor replaces
            // the domain's home storage entry.
            m_dstgd.Guid = Common.HomeStorageServiceString;     
       
            if (ClusterSettings.AddOrUpdateUserSetting(m_DomainId, Common.HomeStorageServiceString, m_dstgd.toXml(), "service_storage") == false)
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to mount dst folder");
                return false;
            }

            // Password settings change only in password mode. An empty destination password
            // deletes "DAREPwd"; otherwise the password is stored encrypted. The source password
            // is kept encrypted under "DAREPwd" plus the task id, so it does not collide with the
            // new one.
            if ((m_Parts.Length >= 5))
            {
                if (String.Compare(m_Parts[3], "true", true) == 0)
                {
                    if (String.IsNullOrEmpty(m_DstPwd))
                        ClusterSettings.DeleteUserSetting(m_DomainId, "DAREPwd", "acct_info");
                    else
                        ClusterSettings.AddOrUpdateUserSetting(m_DomainId, "DAREPwd", AccessTicket.Encrypt(m_DstPwd, 1), "acct_info");

                    if (!String.IsNullOrEmpty(m_SrcPwd))
                        ClusterSettings.AddOrUpdateUserSetting(m_DomainId, "DAREPwd" + m_Task.TaskId, AccessTicket.Encrypt(m_SrcPwd, 1), "acct_info");
                }
            }
         
                 
            // Notifies the domain that its configuration changed.
            GladCloudDomain.OnTeamConfigureChanged(m_DomainId);


            return true;
        }

        /// <summary>
        /// Handle Single Task
        /// </summary>
        /// <param name="subTask"></param>
        public override void HandleSingleTask(GladSubtask subTask)
        {            
            // Only "copyfile" does work here; "mkdir" and any other name are recorded as finished
            // with their status unchanged.
            if (subTask.TaskName == "copyfile")
            {
                subTask.TotalSize = 0;
                subTask.ProgressSize = 0;

                // m_RunningTask is locked for each add and remove, and the subtask is listed only
                // while its copy runs.
                lock (m_RunningTask)
                {//Add running task
                    m_RunningTask.Add(subTask);
                }

                if (HandleCopyFile(subTask) == false)
                {
                    // Both failure counters are incremented under one lock on m_Task, so
                    // increments from different threads do not interleave.
                    lock (m_Task)
                    {
                        m_Task.FailedTaskCount++;
                        m_TotalFailedTask++;
                    }

                    subTask.Status = SubtaskStatus.failed.ToString();

                }
                else
                {
                    subTask.Status = SubtaskStatus.completed.ToString();
                }

                lock (m_RunningTask)
                {//remove                    
                    m_RunningTask.Remove(subTask);
                }
            }

            //record subtask
            AddFinishedTask(subTask);
        }

        /// <summary>
        /// Open the source file stream
        /// </summary>
        /// <param name="subTask"></param>
        /// <param name="Uri"></param>
        /// <param name="webRes"></param>
        /// <param name="FileSize"></param>
        /// <param name="Rea"></param>
        /// <returns></returns>
        public override Stream GetOriginalFileStream(GladSubtask subTask, string Uri, ref HttpWebResponse webRes, ref long FileSize, ref FAILED_REASON Rea)
        {
            // Returns an open source stream for Uri, or null with subTask.Note and an audit entry
            // explaining why. FileSize, webRes and Rea are outputs. On success the caller owns the
            // returned stream and, on the HTTP path, webRes.
            Stream strmSrc = null;
            HttpWebRequest req = null;

            webRes = null;
            FileSize = 0;

            try
            {
                DownloadResult dr;
               
                // Calls on the source client are serialized by locking it.
                lock (m_origclient)
                {
                    dr = m_origclient.Storage_CreateDownloadSession(Uri);
                }

                if (dr == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, failed to get download session:" + Uri);
                    subTask.Note = "bad download session";

                    return null;
                }

                if (!dr.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, failed to get download session:" + Uri 
                        + ", " + dr.Reason);

                    subTask.Note ="bad download session:" + dr.Reason;
                    return null;
                }

                // A URL pointing at the local file server handler is not fetched over HTTP: its
                // ticket is decoded and the file is opened from disk.
                if (-1 != dr.Url.IndexOf("storage/filesvr.dn"))
                {
                    //This is guarry way, should not use fixed path
                    //we simple call this, later on we will need to find a beeter way to call 
                    int ind = dr.Url.IndexOf("?t=");

                    if (ind == -1)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri
                            + ", exception: missing ticket");
                        subTask.Note = "missing ticket";
                        return null;
                    }

                    // Takes the text after "?t=" up to the first '&', then reverses the URL-safe
                    // substitutions (':' back to '+', and '|' or %7C back to '/').
                    string ticket = dr.Url.Substring(ind + 3);
                    string[] ticketParts = ticket.Split('&');

                    ticket = ticketParts[0];
                    //Restore back
                    ticket = ticket.Replace(':', '+').Replace('|', '/').Replace("%7C", "/").Replace("%7c", "/");

                    string[] GetFileInfo = FileSysWorker.GetFileDownloadUploadTicketInfo(ticket);
                    // Fields used: [0] is the domain alias, [1] and [2] are passed with it to
                    // Impersonation, and [3] is the generation time. Fewer than four fields means
                    // a bad ticket.
                    if (GetFileInfo.Length < 4)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri
                            + ", exception: bad ticket");
                        subTask.Note = "bad ticket";
                        return null;
                    }

                    string DomainAlais = GetFileInfo[0];
                    DateTime TicketGenTime = DateTime.Parse(GetFileInfo[3]);

                    // Tickets older than 4 hours are refused, e.g. one generated 5 hours ago
                    // fails. An unparsable time throws, and the general catch below reports it as
                    // a temporary failure.
                    if ((DateTime.Now - TicketGenTime).TotalHours > 4)
                    {
                        AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri
                            + ", ticket expired");
                        subTask.Note = "expired ticket";
                        return null;
                    }


                    BasicFileInfo fi;

                    // The file is checked and opened while impersonating, using the path the
                    // impersonation resolves. On this path webRes stays null and FileSize is the
                    // on-disk size.
                    using (Impersonation impUser = new Impersonation(GetFileInfo[1], GetFileInfo[2], GetFileInfo[0]))
                    {
                        fi = FileSys.GetFileInfo(impUser.m_ActualPath);
                        if ((fi == null) || (fi.FileExist == false))
                        {
                            AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri
                                + ", Download:file doesnt exist:" + GetFileInfo[1] + "," + GetFileInfo[2] + "," + GetFileInfo[0]);

                            subTask.Note = "file no longer exits";
                            return null;
                        }

                        FileSize = fi.Size;

                        strmSrc = FileSys.OpenReadStream(impUser.m_ActualPath);
                        if (strmSrc == null)
                        {
                            // The last Win32 error is recorded in the audit and the note to
                            // explain the failed open.
                            int lastErr = Marshal.GetLastWin32Error();
                            AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, downloading file:" + Uri
                                + "Download:file open failed:" + GetFileInfo[1] + "," + GetFileInfo[2] + "," + GetFileInfo[0]
                                + "," + lastErr);

                            subTask.Note = "Failed to open src stream:" + lastErr;
                            return null;
                        }

                        return strmSrc;
                    }

                }

                req = (HttpWebRequest)WebRequest.Create(dr.Url);
                req.Method = "GET";
                req.AllowReadStreamBuffering = false;

                // Session metadata drives request authentication: two named ticket entries go to
                // their own helpers, any other non-empty pair is sent as a header, and empty
                // values are skipped.
                if (dr.Meta != null)
                {
                    foreach (NamedValue nv in dr.Meta)
                    {
                        if (!String.IsNullOrEmpty(nv.Value))
                        {
                            if (String.Compare(nv.Name, "SharePointTicket", true) == 0)
                            {
                                SharePointClient.AuthExRequest(req, nv.Value);
                            }
                            else if (String.Compare(nv.Name, "SharePointOnlineTicket", true) == 0)
                            {
                                SharePointOnlineClient.AuthExRequest(req, nv.Value);
                            }
                            else
                            {
                                req.Headers.Add(nv.Name, nv.Value);
                            }
                        }
                    }
                }

                webRes = (HttpWebResponse)req.GetResponse();
                // GetResponse throws WebException for error statuses, so this check handles any
                // other non-200 response, closing it before returning null.
                if (webRes.StatusCode != HttpStatusCode.OK)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, bad status code:" + Uri + ", " + webRes.StatusCode);
                    subTask.Note = "bad status code:" + webRes.StatusCode;

                    webRes.Close(); webRes.Dispose();
                    webRes = null;
                    return null;
                }

                // ContentLength is -1 when the server sends no length.
                FileSize = webRes.ContentLength;

                strmSrc = webRes.GetResponseStream();
                AddProcessAudit(SeedDataAuditType.verbose, "GetOriginalFileStream, file:" + Uri + "," +
                    dr.Url + "," + webRes.ContentLength);

                Rea = FAILED_REASON.GENERIC_ERROR;
            }
            catch (WebException exWeb)
            {
                // Maps the failure to a reason: 404 means the item is gone, 401 an authorization
                // problem, and anything else, including no response at all, a temporary failure.
                // The error response is closed, subTask.Note is left as is, and null is returned.
                HttpWebResponse errRes = exWeb.Response as HttpWebResponse;

                if ((errRes != null) && (HttpStatusCode.NotFound == errRes.StatusCode))
                {
                    Rea = FAILED_REASON.ITEM_MISSED;
                }
                else if ((errRes != null) && (HttpStatusCode.Unauthorized == errRes.StatusCode))
                {
                    Rea = FAILED_REASON.AUTHORIZE;
                }
                else
                {
                    Rea = FAILED_REASON.TEMPOPRARY_FAILURE;
                }

                if (errRes != null)
                    errRes.Close();
            }
            catch (Exception exOpen)
            {
                // Any other exception, including ticket parse errors, counts as a temporary
                // failure.
                Rea = FAILED_REASON.TEMPOPRARY_FAILURE;
                AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, excep:" + Uri + ", " + exOpen.Message);
                subTask.Note = "exception:" + exOpen.Message;
            }

            return strmSrc;
        }

        /// <summary>
        /// Check whether the destination already holds an up-to-date copy of the source file
        /// </summary>
        /// <param name="SrcUri"></param>
        /// <param name="DstUri"></param>
        /// <param name="LastModify"></param>
        /// <returns></returns>
        private bool VerifyFileAlreadyExists(string SrcUri, string DstUri, ref DateTime LastModify)
        {
            // Returns true only when both files exist, their sizes match and the source is not
            // newer than the destination. LastModify stays at the current time unless the source
            // info was read, in which case it holds the source's modified time.
            try
            {
                LastModify = DateTime.Now;

                // The destination is queried first without a lock; only the shared source client
                // is locked.
                BasicFileInfo bfiDst = m_targetclient.Storage_GetBasicFileInfo(DstUri);
                if ((bfiDst == null) || (!bfiDst.Success) || (!bfiDst.FileExist))
                {
                    AddProcessAudit(SeedDataAuditType.verbose, MigrationType 
                        + " VerifyFileAlreadyExists, failed to get dst info, file:" + DstUri);
                    return false;
                } 
                   
                BasicFileInfo bfiSrc;                

                lock (m_origclient)
                {
                    bfiSrc = m_origclient.Storage_GetBasicFileInfo(SrcUri);
                }

                if ((bfiSrc == null) || (!bfiSrc.Success) || (!bfiSrc.FileExist))
                {
                    if (bfiSrc == null)
                        AddProcessAudit(SeedDataAuditType.verbose, MigrationType + " VerifyFileAlreadyExists, failed to get src info, file:" + SrcUri
                            );
                    else
                        AddProcessAudit(SeedDataAuditType.verbose, MigrationType + " VerifyFileAlreadyExists, failed to get src info, file:" + bfiSrc.Reason + ", " + SrcUri
                            );

                    return false;
                }


                DateTime mtime = DateTime.Parse(bfiSrc.LastModified);
                LastModify = mtime;

                // Example: with equal sizes, a source at 10:00 and a destination at 11:00 give
                // true, while a source at 12:00 is newer and gives false.
                if (bfiSrc.Size != bfiDst.Size)
                    return false;

                DateTime ctime = DateTime.Parse(bfiDst.LastModified);

                if (mtime > ctime)
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as an unparsable timestamp, is logged and reported as no
                // up-to-date copy.
                AddProcessAudit(SeedDataAuditType.verbose, MigrationType 
                    + " VerifyFileAlreadyExists, excep:" + SrcUri + ", " + DstUri + ", " + ex.Message);
            }

            return false;
        }
    }
}
