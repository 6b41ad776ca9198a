/*
 * Moves a team folder's contents from the local namespace to a destination storage configuration
 * as a background task. DecodeTaskParameter has to run first: it splits the tab-separated
 * parameters, decrypts the destination descriptor and builds the token and clients the other
 * methods use. CreateSubtasks walks the source tree page by page and queues one mkdir per folder
 * and one copyteamfile per file, writing them to the database in batches. HandleSingleTask runs
 * the copy subtasks, and GetOriginalFileStream opens each source file over HTTP. OnCommit rewrites
 * the team folder's storage setting so that it points at the destination.
 */
namespace user
{
    using System;
    using System.Net;
    using System.IO;
    using System.Collections.Generic;
    using System.Web;

    public class TeamFolderMigrationTask : MigrationTask, MigrationTaskInterface, AsyncTaskHandlerInterface
    {
        private VelteZoDescriptor m_srcgd = null;

        /// <summary>
        /// Stores the background task and an async handler bound to this instance.
        /// </summary>
        public TeamFolderMigrationTask(GladBackgroundTask gt)
        {
            m_Task = gt;
            m_AsyncHandler = new AsyncTaskHandler(this);
        }

        /// <summary>
        /// Stored subtasks and all counters are reset so the run starts from zero. The tree is
        /// listed only when the second tab-separated field is "true" (in any case); otherwise no
        /// subtasks are queued, but progress is still saved. m_Parts comes from
        /// DecodeTaskParameter.
        /// </summary>
        public override bool CreateSubtasks()
        {
            GladDBSubTaskMgr.ResetSubtasks(m_Task.TaskId);
            m_Task.TotalTaskCount = 0;
            m_Task.ProcessedCount = 0;
            m_Task.SkippedTaskCount = 0;
            m_Task.FailedTaskCount = 0;

            if (string.Compare(m_Parts[1], "true", true) == 0)
            {
                if (!CreateFolderMigrationSubTasks(m_Parts[0], ""))
                {
                    return false;
                }

            }

            // A pause returns false before the buffered remainder is stored, though earlier
            // batches of 100 are already written.
            if (IsTaskPaused())
                return false; // we should return this if paused

            // Writes the subtasks that AddSubTask has not yet flushed in its batches of 100.
            GladDBSubTaskMgr.AddSubTasks(m_SubTasks);

            BackgroudTaskMgr.SetTaskProgress(m_Task.TaskId, m_Task.TotalTaskCount, m_Task.ProcessedCount,
             m_Task.FailedTaskCount, m_Task.SkippedTaskCount
                );

            return true;
        }

        /// <summary>
        /// Depth-first walk: each folder is queued as mkdir and then descended into before the next
        /// entry, and each file becomes copyteamfile. A listing failure or a pause at any depth
        /// returns false and ends the whole walk. Paths are joined with '/' and have no leading
        /// slash: base "a" and key "b" give "a/b", and an empty base gives "b".
        /// </summary>
        private bool CreateFolderMigrationSubTasks(string SrcBase, string DstBase)
        {
            if (IsTaskPaused())
                return false; // we should return this if paused

            string Marker = null;
            // Pages are fetched while the listing returns a continuation marker; a null or empty
            // marker ends the loop.
            do
            {
                DirResult sdir = m_origclient.Storage_Dir(SrcBase, Marker, 0, false);

                if (sdir == null)
                {
                    AddProcessAudit(SeedDataAuditType.error, "CreateFolderMigrationSubTasks, failed to list dir:" + SrcBase);
                    return false;
                }

                if (!sdir.Success)
                {
                    AddProcessAudit(SeedDataAuditType.error, "CreateFolderMigrationSubTasks, failed to list dir:" + SrcBase + ", " + sdir.Reason);
                    return false;
                }

                Marker = sdir.Marker;

                //go over the file/dir - add the folder tasks
                //add create folder task

                foreach (FileNode fn in sdir.Contents)
                {
                    string src = SrcBase;
                    string dst = DstBase;

                    // Entries with this fixed key are never migrated.
                    if (string.Compare("8CC49D92-1546-43C4-8199-B899FF9D261D", fn.Key, true) == 0)
                    {
                        continue;
                    }

                    if (string.Compare(Common.TenantStorageRootStr, fn.Key, true) == 0)
                    {
                        continue;
                        //migrate only the inside, we'll add the mount point separetaly
                    }

                    if (!String.IsNullOrEmpty(SrcBase))
                        src = src + "/" + fn.Key;
                    else
                        src = fn.Key;

                    if (!String.IsNullOrEmpty(DstBase))
                        dst = dst + "/" + fn.Key;
                    else
                        dst = fn.Key;

                    if (fn.IsFolder)
                    {
                        // The folder is queued before its contents, so its mkdir gets a lower
                        // subtask id than the copies inside it. mkdir carries only the destination
                        // path.
                        AddSubTask("mkdir", dst, "", "", fn.LastModified);

                        if (!CreateFolderMigrationSubTasks(src, dst))
                            return false;
                    }
                    else
                    {
                        AddSubTask("copyteamfile", src, dst, "", fn.LastModified);
                    }
                }
            }
            while (string.IsNullOrEmpty(Marker) == false);

            return true;

        }

        /// <summary>
        /// Each subtask takes the next id, and the last-modified time follows TaskPara1 after a
        /// newline, e.g. "docs/a.txt" plus "\n" plus the time. Once 100 subtasks are buffered they
        /// are written and the buffer is cleared, so a large tree does not keep every subtask in
        /// memory.
        /// </summary>
        private void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3, string lastModifed)
        {
            GladSubtask gt = new GladSubtask();
            gt.TaskId = m_Task.TaskId;
            gt.SubtaskId = CurrentSubtaskid++;
            gt.TaskName = TaskName;
            gt.TaskPara1 = TaskPara1 + "\n" + lastModifed;
            gt.TaskPara2 = TaskPara2;
            gt.TaskPara3 = TaskPara3;

            m_SubTasks.Add(gt);

            m_Task.TotalTaskCount++;

            //save to db every 100
            if (m_SubTasks.Count >= 100)
            {
                GladDBSubTaskMgr.AddSubTasks(m_SubTasks);
                m_SubTasks.Clear();
            }
        }

        /// <summary>
        /// TaskPara2 holds tab-separated fields. Field [0] serves as both the source path and the
        /// setting name, [1] enables the tree walk, [2] and [3] are an optional remount flag and
        /// name, and [4] is an optional source token. TaskPara3 must be a GUID, or the constructor
        /// throws outside the try.
        /// </summary>
        public override bool DecodeTaskParameter()
        {
            m_dstgd = new VelteZoDescriptor();
            m_Parts = m_Task.TaskPara2.Split('\t');
            m_DomainId = new Guid(m_Task.TaskPara3);

            try
            {
                string dstXml = AccessTicket.Decrypt(m_Task.TaskPara1, 1);
                m_dstgd.fromXml(dstXml);
            }
            catch (Exception oe)
            {
                AddProcessAudit(SeedDataAuditType.error, "decode dest storage configuration:" + oe.Message);
                return false;
            }

            // The domain admin's identity token is used for the target client and for downloads.
            // It also serves as the source token when there is no fifth field.
            m_Token = AccessTicket.GetIdentityTicketToken(0, new Guid(GladCloudDomain.GetDomainAdminId(m_DomainId.ToString())));

            m_origclient = new VelteZo.WcfClientLibStorage();
            if (m_Parts.Length >= 5)
                m_origclient.x_glad_token = m_Parts[4];
            else
                m_origclient.x_glad_token = m_Token;
            m_origclient.UserEndPoint = LoadBalancer.LocalNamespaceServer;

            // The target client is configured from the decrypted destination descriptor XML.
            m_targetclient = new VelteZo.WcfClientLibStorage(m_Token, m_dstgd.RawXml, m_DomainId);

            return true;
        }

        /// <summary>
        /// Returns the key of the first service_storage setting whose key equals Name or whose XML
        /// contains "&lt;Name&gt;Name&lt;/Name&gt;". Returns null when nothing matches or there are
        /// no settings.
        /// </summary>
        private string GetStorageConfigIdByName(Guid Id, string Name)
        {
            List<NamedValue> settings = ClusterSettings.GetUserSettings(Id, "service_storage");
            if (settings == null || settings.Count == 0)
                return null;

            string nameTag = "<Name>" + Name + "</Name>";
            foreach (NamedValue nv in settings)
            {
                if (string.Compare(nv.Name, Name) == 0)
                    return nv.Name;
                if (nv.Value.Contains(nameTag))
                    return nv.Name;
            }

            return null;
        }

        /// <summary>
        /// Renames the destination descriptor after the team folder and stores it under that name.
        /// When the third field is "true" and a fourth name is given, the current source
        /// configuration is first saved again under that fourth name. Any failed write returns
        /// false.
        /// </summary>
        public override bool OnCommit()
        {
            m_dstgd.Name = m_Parts[0];
            m_dstgd.Guid = Common.HomeStorageServiceString;

            string oldConfigId;
            try
            {
                if (m_Parts.Length >= 4)
                {
                    if (string.Compare(m_Parts[2], "true", true) == 0 && !string.IsNullOrEmpty(m_Parts[3]))
                    {
                        string srcXml = ClusterSettings.GetSingleUserSetting(new Guid(m_Task.TaskPara3), m_Parts[0], "service_storage");
                        VelteZoDescriptor srcgd = new VelteZoDescriptor();
                        srcgd.fromXml(srcXml);
                        srcgd.Name = m_Parts[3];
                        if (!ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Task.TaskPara3), m_Parts[3], srcgd.toXml(), "service_storage"))
                        {
                            AddProcessAudit(SeedDataAuditType.error, "failed to mount dst folder");
                            return false;
                        }
                    }
                }
            }
            catch (Exception oe)
            {
                AddProcessAudit(SeedDataAuditType.error, "decode dest storage configuration:" + oe.Message);
                return false;
            }

            if (TallanorCloud.IsServoEdition())
                m_dstgd.CloudShare = "true";

            // The lookup runs before the write so that a setting kept under a different key can be
            // found and deleted afterwards.
            oldConfigId = GetStorageConfigIdByName(new Guid(m_Task.TaskPara3), m_Parts[0]);

            if (!ClusterSettings.AddOrUpdateUserSetting(new Guid(m_Task.TaskPara3), m_Parts[0], m_dstgd.toXml(), "service_storage"))
            {
                AddProcessAudit(SeedDataAuditType.error, "failed to mount dst folder");
                return false;
            }
            else
            {
                // An old entry is deleted only if it exists under a key other than the folder
                // name, leaving one setting for the folder.
                if (!string.IsNullOrEmpty(oldConfigId) && string.Compare(oldConfigId, m_Parts[0]) != 0)
                {
                    ClusterSettings.DeleteUserSetting(new Guid(m_Task.TaskPara3), oldConfigId, "service_storage", null);
                }
            }

            GladCloudDomain.OnTeamConfigureChanged(new Guid(m_Task.TaskPara3));

            return true;
        }

        /// <summary>
        /// Only copyteamfile subtasks are copied. Other names, such as mkdir, go straight to
        /// AddFinishedTask with no status set here. The locks guard the shared running list and
        /// failure counters against concurrent calls.
        /// </summary>
        public override void HandleSingleTask(GladSubtask subTask)
        {
            if (subTask.TaskName == "copyteamfile")
            {
                subTask.TotalSize = 0;
                subTask.ProgressSize = 0;

                lock (m_RunningTask)
                {
                    m_RunningTask.Add(subTask);
                }

                if (!HandleCopyFile(subTask))
                {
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
                {
                    m_RunningTask.Remove(subTask);
                }
            }

            AddFinishedTask(subTask);
        }

        /// <summary>
        /// Builds the download URL by replacing "namespace/n.svc/" in the local namespace server
        /// URL with "storage/download.dn?f=" and appending the URL-encoded path. On 200, it returns
        /// the open response stream, leaving webRes for the caller to close, and FileSize is -1 if
        /// Content-Length is absent. On a WebException it returns null, with Rea set to NOT_FOUND
        /// for 404, ACCESS_DENIED for 401 and UNKNOWN_REASON otherwise.
        /// </summary>
        public override Stream GetOriginalFileStream(GladSubtask subTask, string Uri, ref HttpWebResponse webRes, ref Int64 FileSize, ref FAILED_REASON Rea)
        {
            Stream fileStream = null;
            HttpWebRequest webRequest = null;
            webRes = null;
            FileSize = 0;

            try
            {
                string url = LoadBalancer.LocalNamespaceServer.Replace("namespace/n.svc/", "storage/download.dn?f=") + HttpUtility.UrlEncode(Uri);
                webRequest = (HttpWebRequest)WebRequest.Create(url);
                webRequest.Method = "GET";
                webRequest.Headers.Add("x-glad-token", m_Token);

                webRes = (HttpWebResponse)webRequest.GetResponse();
                if (webRes.StatusCode != HttpStatusCode.OK)
                {
                    AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, bad status code:" + Uri + ", " + webRes.StatusCode);
                    webRes.Close();
                    webRes.Dispose();
                    webRes = null;
                    return null;
                }

                FileSize = webRes.ContentLength;
                fileStream = webRes.GetResponseStream();
                AddProcessAudit(SeedDataAuditType.info, "GetOriginalFileStream, file:" + Uri + "," + url + "," + webRes.ContentLength);
                Rea = FAILED_REASON.SUCCESS;
            }
            catch (WebException we)
            {
                HttpWebResponse errorRes = we.Response as HttpWebResponse;
                if (errorRes != null && HttpStatusCode.NotFound == errorRes.StatusCode)
                {
                    Rea = FAILED_REASON.NOT_FOUND;
                }
                else if (errorRes != null && HttpStatusCode.Unauthorized == errorRes.StatusCode)
                {
                    Rea = FAILED_REASON.ACCESS_DENIED;
                }
                else
                {
                    Rea = FAILED_REASON.UNKNOWN_REASON;
                }
            }
            catch (Exception oe)
            {
                Rea = FAILED_REASON.UNKNOWN_REASON;
                AddProcessAudit(SeedDataAuditType.error, "GetOriginalFileStream, excep:" + Uri + ", " + oe.Message);
            }

            return fileStream;
        }
    }
}
