/*
 * Counts file updates and downloads per one-minute window and emails an alert when a window's
 * count passes configured thresholds. StartForChangeHandling resets the counters, reads the
 * default domain id and starts one background thread that reloads the enabled flag and both
 * thresholds every two seconds. ProcessChange maps each change's time to a minute index since
 * start and resets the counters when the index moves. It records roughly twenty sample rows per
 * kind and calls the matching send method. The send methods recheck enablement and threshold,
 * throttle how often mail goes out, write an audit entry and send HTML mail to the address from
 * GetEmailAddr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;

using System.Net;

//we count the changes, check every minute...if change count great than threshold, send an alert

namespace user
{
    public class RansomeWareProtectionSubscriber : GladSubscriberInterface
    {
        /// <summary>
        /// Origin for minute indices: a change at mStartTime plus 90 seconds falls in minute 1.
        /// </summary>
        private DateTime mStartTime = DateTime.Now;

        /// <summary>
        /// Update-type changes counted in the current minute; cleared when the minute changes or
        /// after a change alert is sent.
        /// </summary>
        private long mChanges = 0;

        //count per minute
        private Dictionary<string, string> mFilesChanged;

        /// <summary>
        /// Maps a path to its HTML row for files accessed in the current minute; a repeat of one
        /// path replaces its row.
        /// </summary>
        private Dictionary<string, string> mFilesDownloaded;
        private long mDownloadChanges = 0;

        /// <summary>
        /// Minute index that the current counters and sample rows belong to.
        /// </summary>
        private long mCurrentIndex = 0;

        private bool mEnabled = false;
        /// <summary>
        /// Update threshold refreshed by BucketWorker; zero turns update counting off entirely.
        /// </summary>
        private long mAlertThreadCount = 0;
        /// <summary>
        /// Download threshold refreshed by BucketWorker; zero turns download counting off.
        /// </summary>
        private long mDownloadAlertThreadCount = 0;

        private Guid mDefaultDomainId;

        /// <summary>
        /// Domain of the most recently counted update; the change alert uses it to name the
        /// organisation.
        /// </summary>
        private Guid mLastChangeDomainId;

        //spam control
        private DateTime mLastSendTime;

        /// <summary>
        /// Separate throttle clock for download alerts, independent of mLastSendTime.
        /// </summary>
        private DateTime mLastDownloadSendTime;

        /// <summary>
        /// Kept so that a second StartForChangeHandling call does not start another worker while
        /// the first is alive.
        /// </summary>
        private Thread mBucketThread;

        /// <summary>
        /// Runs for the life of the process on a background thread. A failed settings read keeps
        /// the previous values, so with mEnabled starting false no alert is possible until the
        /// first successful read.
        /// </summary>
        private void BucketWorker()
        {
            while (true)
            {
                try
                {
                    RansomewareSettings g = RansomewareSettings.GetSettings(mDefaultDomainId);
                    this.mEnabled = g.Enabled;
                    this.mAlertThreadCount = g.UpdateAlertThreshold;
                    this.mDownloadAlertThreadCount = g.DownloadAlertThreshold;
                    Trace.WriteLine("[sub][ransome][bw]" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount);
                }
                catch (Exception)
                {
                }
                Thread.Sleep(2000);
            }
        }

        public virtual void StartForChangeHandling()
        {
            mCurrentIndex = 0;
            mChanges = 0;
            mFilesChanged = new Dictionary<string, string>();

            mFilesDownloaded = new Dictionary<string, string>();
            mDownloadChanges = 0;

            mStartTime = DateTime.Now;
            //default domain id

            try
            {
                string defDomainId = ClusterSettings.GetSingleSetting("default_domain_id", "default_domain_auth");
                mDefaultDomainId = new Guid(defDomainId);
            }
            catch (Exception)
            {
            }

            // Starting ten hours back means both throttle windows have already expired, so the
            // first alert of each kind is not held back.
            mLastSendTime = DateTime.Now.AddHours(-10);
            mLastDownloadSendTime = DateTime.Now.AddHours(-10);

            if (mBucketThread != null && mBucketThread.IsAlive)
                return;

            ThreadStart ts = new ThreadStart(BucketWorker);
            Thread t = new Thread(ts);
            t.IsBackground = true;
            mBucketThread = t;
            t.Start();
        }

        public virtual void ProcessChange(ChangeEntry ce)
        {
            if (mEnabled == false)
            {
                Trace.WriteLine("[sub][ransome][pc]no chane:" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount);
                return;
            }

            // The cast truncates toward zero, so a change 2m59s after start gets index 2. A change
            // less than a minute before start still lands in index 0, and only earlier ones give a
            // negative index and are dropped.
            int currentIndex = (int)(ce.ChangeTime - mStartTime).TotalMinutes;
            if (currentIndex < 0)
            {
                Trace.WriteLine("[sub][ransome][pc]old change:" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount + "," + ce.Action + "," + currentIndex + "," + ce.ChangeTime + "," + mCurrentIndex);
                return;
            }

            if (string.Equals(ce.Oper, "$admin@cloud.backup", StringComparison.CurrentCultureIgnoreCase))
            {
                Trace.WriteLine("[sub][ransome][pc]skip backup change:" + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount + "," + ce.Action + "," + ce.ChangeTime);
                return;
            }

            Trace.WriteLine("[sub][ransome][pc-1]" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount + "," + ce.Action + "," + currentIndex + "," + ce.ChangeTime + "," + mCurrentIndex);

            // Any different index resets, so a late entry with a lower index also clears the
            // window and moves the index back.
            if (currentIndex != mCurrentIndex)
            {
                mCurrentIndex = currentIndex;
                mChanges = 0;
                mFilesChanged = new Dictionary<string, string>();
                mFilesDownloaded = new Dictionary<string, string>();
                mDownloadChanges = 0;
            }

            // Only updatefile, deletefile, rename and movefile count toward the update threshold.
            if (mAlertThreadCount != 0)
            {
                if (ce.Action == "updatefile" ||
                ce.Action == "deletefile" ||
                ce.Action == "rename" ||
                ce.Action == "movefile")
                {
                    // A DomainId that is not a guid throws here, outside the inner try, so the
                    // exception reaches the caller before the change is counted.
                    mLastChangeDomainId = new Guid(ce.DomainId);
                    mChanges++;
                    try
                    {
                        // The check comes before adding, so up to 21 distinct paths get rows,
                        // while mChanges still counts every change.
                        if (mFilesChanged.Count <= 20)
                        {
                            string user = "unknown";
                            string changeData = "";
                            string path = ce.Path;
                            if (string.IsNullOrEmpty(ce.Oper) == false)
                            {
                                user = ce.Oper;
                            }

                            // GetActionName may rewrite path for renames, so the row shows the
                            // rewritten path while the dictionary key stays ce.Path.
                            string action = GetActionName(ce.Action, ref path, ce.Note);
                            changeData = string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td></tr>", WebUtility.HtmlEncode(path), WebUtility.HtmlEncode(action), WebUtility.HtmlEncode(user), ce.ChangeTime.ToLocalTime().ToString());

                            if (mFilesChanged.ContainsKey(ce.Path))
                            {
                                mFilesChanged[ce.Path] = changeData;
                            }
                            else
                            {
                                mFilesChanged.Add(ce.Path, changeData);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Strictly greater: with threshold 100, the 101st counted change in a minute
                // triggers a send attempt, and each later change in that minute tries again until
                // the throttle allows mail.
                if (mAlertThreadCount < mChanges)
                    SendChangeNotifications();
            }

            if (mDownloadAlertThreadCount != 0)
            {
                if (ce.Action == "accessfile")
                {
                    mDownloadChanges++;

                    try
                    {
                        //cap it so that we cannot get too huge
                        if (mFilesDownloaded.Count <= 20)
                        {
                            string user = "unknown";
                            string changeData = "";
                            if (string.IsNullOrEmpty(ce.Oper) == false)
                            {
                                user = ce.Oper;
                            }

                            changeData = string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", WebUtility.HtmlEncode(ce.Path), WebUtility.HtmlEncode(user), ce.ChangeTime.ToLocalTime().ToString());

                            if (mFilesDownloaded.ContainsKey(ce.Path))
                            {
                                mFilesDownloaded[ce.Path] = changeData;
                            }
                            else
                            {
                                mFilesDownloaded.Add(ce.Path, changeData);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Called on every access; the send method itself compares the count against
                    // the threshold.
                    SendDownloadChangeNotifications();
                }
            }
        }

        /// <summary>
        /// Maps an action code to display text. For a rename, trace supplies the other name: Note
        /// "^^old.doc" with path "new.doc" gives "old.doc-&gt;new.doc", and any other Note "x"
        /// gives "new.doc-&gt;x". Unlisted codes, movefile among them, fall back to "access file".
        /// </summary>
        public virtual string GetActionName(string actionStr, ref string path, string trace)
        {
            if (actionStr == "updatefile")
                return "uploaded file";
            else if (actionStr == "deletefile")
                return "deleted file";
            else if (actionStr == "updateteamfolder")
                return "update team folder";
            else if (actionStr == "setperm")
                return "set permission";
            else if (actionStr == "createdir")
                return "created folder";
            else if (actionStr == "addcomment")
                return "add comment";
            else if (actionStr == "purge")
                return "purge";
            else if (actionStr == "rename")
            {
                if (trace.StartsWith("^^"))
                {
                    path = trace.Substring(2) + "->" + path;
                }
                else
                {
                    path = path + "->" + trace;
                }
                return "renamed";
            }

            return "access file";
        }

        /// <summary>
        /// Sends once the minute's count reaches the threshold: with threshold 50, the 50th access
        /// in a minute qualifies.
        /// </summary>
        public virtual void SendDownloadChangeNotifications()
        {
            if (mEnabled == false)
            {
                Trace.WriteLine("[sub][ransome][sd]not enabled:" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount);
                return;
            }

            if (mDownloadAlertThreadCount == 0)
                return;

            long current = mDownloadChanges;

            Trace.WriteLine("[sub][ransome][sd]" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount + "," + current);

            if (current < mDownloadAlertThreadCount)
                return;

            //only send once in every 2 hours per system to make sure no spam
            if ((DateTime.Now - mLastDownloadSendTime).TotalHours < 2)
            {
                Trace.WriteLine("[sub][ransome][sd]too soon:" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount + "," + current);
                return;
            }

            // The audit text records the configured threshold, while the mail body reports the
            // observed count.
            GladAuditTraceMgr.AddAuditTrace(mDefaultDomainId, mDefaultDomainId.ToString(), "RansomeWare Monitor", "N/A", AuditAction.RansomewareDetectedDownload.ToString(), mDownloadAlertThreadCount + " downloads per minute");
            // The counter is cleared only when mail goes out; while throttled it keeps growing
            // until the minute index changes.
            mDownloadChanges = 0;
            mLastDownloadSendTime = DateTime.Now;

            string strProductBrand = GladBrandingMgr.GetProductName(mDefaultDomainId);
            string strMessage = "Download alert threshold reached:<br/>" + current + " Downloads occurred in last 1 minute, threshold: " + mDownloadAlertThreadCount + " downloads per minute.";
            if (mFilesDownloaded != null && mFilesDownloaded.Count > 0)
            {
                //at least have something
                strMessage += "<br/><br/><table cellpadding=\"10\" border=\"1\"><tr><td><b>Path</b></td><td><b>User</b></td><td><b>Time</b></td></tr>";
                foreach (KeyValuePair<string, string> kvp in mFilesDownloaded)
                {
                    strMessage += kvp.Value;
                }
                strMessage += "</table>";
            }

            string subject = strProductBrand + " Suspicious Ransomware Activities Detected: " + Dns.GetHostName();


            EmailUtils.SendCustomerEmail(Guid.Empty, GetEmailAddr(), subject, strMessage, true, null, null);
        }

        /// <summary>
        /// Reached from ProcessChange only once mChanges exceeds the threshold. The 15-minute stamp
        /// is set before the mail is built, while mChanges is cleared only after the send call
        /// returns.
        /// </summary>
        public virtual void SendChangeNotifications()
        {
            if (mEnabled == false)
            {
                Trace.WriteLine("[sub][ransome][sc]not enabled:" + mDefaultDomainId + "," + mEnabled + "," + mAlertThreadCount + "," + mDownloadAlertThreadCount);
                return;
            }

            if (mAlertThreadCount == 0)
                return;

            long current = mChanges;

            if (current < mAlertThreadCount)
                return;

            //only send once in every 15 minutes per system to make sure no spam
            if ((DateTime.Now - mLastSendTime).TotalMinutes < 15)
                return;

            mLastSendTime = DateTime.Now;
            
            string strProductBrand = GladBrandingMgr.GetProductName(mDefaultDomainId);

            GladAuditTraceMgr.AddAuditTrace(mDefaultDomainId, mDefaultDomainId.ToString(), "Ransomware Monitor", "N/A", AuditAction.RansomewareDetectedUpload.ToString(), mAlertThreadCount + " changes per minute");
            string strMessage = "Update alert threshold reached:<br/>";

            string subject = strProductBrand + " Suspicious Ransomware Activities Detected: " + Dns.GetHostName();

            // When the edition check returns false, the alert names the organisation of the team
            // for mLastChangeDomainId; a failed lookup keeps the generic text.
            if (TallanorCloud.IsServoEdition() == false)
            {
                try
                {
                    GladTeam team = GladTeamsManager.GetGladTeam(mLastChangeDomainId);
                    if (team != null)
                    {
                        // The organisation is HTML-encoded in the body but placed raw in the
                        // subject.
                        strMessage = "Update alert threshold reached for " + WebUtility.HtmlEncode(team.Orgnization) + ":<br/>";
                        subject = strProductBrand + " Suspicious Ransomware Activities Detected for " + team.Orgnization + ": " + Dns.GetHostName();
                    }
                }
                catch (Exception)
                {
                }
            }


            strMessage += current + " Changes occurred in last 1 minute, threshold: " + mAlertThreadCount + " changes per minute.";
            if (mFilesChanged != null && mFilesChanged.Count > 0)
            { 
                //at least have something
                strMessage += "<br/><br/><table cellpadding=\"10\" border=\"1\"><tr><td><b>Path</b></td><td><b>Change</b></td><td><b>User</b></td><td><b>Time</b></td></tr>";
                foreach (KeyValuePair<string, string> kvp in mFilesChanged)
                {
                    strMessage += kvp.Value;
                }
                strMessage += "</table>";
            }


            EmailUtils.SendCustomerEmail(Guid.Empty, GetEmailAddr(), subject, strMessage, true, null, null);
            mChanges = 0;
        }

        /// <summary>
        /// Picks the recipient in this order: the cluster monitor email setting, then the branding
        /// customer-service email, then the default admin's email, then a fixed fallback. The admin
        /// lookup runs only when the branding value is empty, and any error in it falls through to
        /// the fallback.
        /// </summary>
        public static string GetEmailAddr()
        {
            string strAddr = ClusterSettings.GetSingleSetting("CloudMonEmail", "cluster_settings");
            if (string.IsNullOrEmpty(strAddr ) == false)
                return strAddr;

            strAddr = GladBrandingMgr.GetBrandingSetting(Common.ClusterSettingId, "Brand_CustomServiceEmail");
            
            if (string.IsNullOrEmpty(strAddr))
            {
                //try the admin's email
                try
                {
                    string adminId = ClusterSettings.GetSingleSetting("default_admin_id", "default_domain_auth");
                    if (string.IsNullOrEmpty(adminId) == false)
                    {
                        SingleUser adminSU = FenlaLix.GetUserObject(new Guid(adminId));
                        if (adminSU != null)
                            return adminSU.Email;
                    }
                }
                catch (Exception)
                {
                }
            }

            if (string.IsNullOrEmpty(strAddr))
            {
                return "cloudmonitor@vendor.example"; // if all else fails use the default
            }

            return strAddr;            
        }
    }
}
