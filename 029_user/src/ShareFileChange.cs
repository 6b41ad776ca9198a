/*
 * Batches share-upload notification emails so that one recipient gets one message per interval
 * instead of one per file. Callers add file paths to a slot chosen by branding id, recipient and
 * sender. A background thread, started when the static QueueWorker is created, sleeps for
 * ShareChangeInterval minutes (default five). It then takes and clears all slots under the lock
 * and sends each one outside it. A slot with one file sends the single-file email; a slot with
 * several sends one multi-file email with duplicates removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace user
{
    class ShareFileChangeSlot
    {
        public Guid mBrandingId;
        public string mSubject;
        public string mToEmail;
        public string mFromEmail;
        /// <summary>
        /// Within this file, paths are added only under the m_PendingItems lock while the slot is
        /// still in the dictionary. SendNow runs only after the worker has removed the slot, so
        /// adding and sending do not overlap.
        /// </summary>
        private List<string> mPendingList = new List<string>();

        public ShareFileChangeSlot(Guid BrandingId, string subject, string ToEmail, string FromEmail)
        {
            mBrandingId = BrandingId;
            mSubject = subject;
            mToEmail = ToEmail;
            mFromEmail = FromEmail;
        }

        /// <summary>
        /// Only queues the path and always returns true. Delivery happens later in SendNow.
        /// </summary>
        public bool SendSingleShareUserFileUploadNotification(string FilePath)
        {
            mPendingList.Add(FilePath);
            return true;
        }

        public void SendNow()
        {
            try
            {
                if (mPendingList.Count == 0)
                    return;

                // Only the single-file email uses mSubject; the multi-file call below is not given
                // a subject.
                if (mPendingList.Count == 1)
                {
                    EmailUtils.SendSingleShareUserFileUploadNotification(mBrandingId, mSubject, mToEmail, mFromEmail, mPendingList[0]);
                    return;
                }

                Dictionary<string, string> uniqueList = new Dictionary<string, string>();
                string fileList = "";

                //now, if there are multiple entry, we need to remove duplicated ones and send "mutiple
                foreach (string file in mPendingList)
                {
                    try
                    {
                        // Duplicates are matched by exact string. Pending [a, b, a] gives fileList
                        // "a\nb\n", and [a, a] still sends the multi-file email listing just
                        // "a\n".
                        if (uniqueList.ContainsKey(file))
                            continue;

                        uniqueList[file] = file;
                    }
                    catch (Exception)
                    {

                    }

                    fileList += file + "\n";
                }

                EmailUtils.SendMultipleShareUserFileUploadNotification(mBrandingId, mToEmail, mFromEmail, fileList);
            }
            catch (Exception)
            {
                
            }
        }
    }

    public class AsyncSendShareFileChange
    {
        /// <summary>
        /// Slots by lowercased key. Doubles as the lock object shared by callers and the worker
        /// thread.
        /// </summary>
        private static Dictionary<string, ShareFileChangeSlot> m_PendingItems = new Dictionary<string, ShareFileChangeSlot>();
        /// <summary>
        /// Creating this instance during static initialization starts the background ListenFunc
        /// thread. That happens on first use of the class.
        /// </summary>
        private static AsyncSendShareFileChange QueueWorker = new AsyncSendShareFileChange();
        /// <summary>
        /// Milliseconds. Rewritten by the worker each cycle from ShareChangeInterval, and read by
        /// callers to decide between batching and sending at once.
        /// </summary>
        private static int WaitTime = 300000;

        public static Result SendSingleShareUserFileUploadNotification(Guid BrandingId, string subject, string ToEmail, string FromEmail, string FilePath)
        {
            Result rt = new Result();

            // WaitTime is zero only when the setting parses to 0 (0 * 60 * 1000). In that case
            // each notification goes out immediately with no batching.
            if (WaitTime == 0)
                return EmailUtils.SendSingleShareUserFileUploadNotification(BrandingId, subject, ToEmail, FromEmail, FilePath);
            
            // Lowercasing makes case variants of the same email addresses share one slot. The
            // subject is not part of the key, so the first subject queued for a slot is the one
            // used.
            string key = ( BrandingId.ToString() + "_" + ToEmail + "_" + FromEmail).ToLower();

            lock (m_PendingItems)
            {
                try
                {
                    ShareFileChangeSlot sslot = null;

                    if (m_PendingItems.ContainsKey(key))
                        sslot = m_PendingItems[key];
                    else
                    {
                        sslot = new ShareFileChangeSlot(BrandingId, subject, ToEmail, FromEmail);
                        m_PendingItems[key] = sslot;
                    }

                    if (sslot.SendSingleShareUserFileUploadNotification(FilePath))
                    {
                        rt.Success = true;
                        return rt;
                    }
                }
                catch (Exception)
                {

                }
            }

            // Reached only if queuing threw, since the slot's add always returns true. The email
            // is then sent directly so it is not lost.
            return EmailUtils.SendSingleShareUserFileUploadNotification(BrandingId, subject, ToEmail, FromEmail, FilePath);
        }

        public AsyncSendShareFileChange()
        {
            ThreadStart threadWorker = new ThreadStart(ListenFunc);
            new Thread(threadWorker).Start();
        }

        public void ListenFunc()
        {
            while (true)
            {
                // Reread every cycle, so a changed interval takes effect on the next sleep.
                string ShareChangeInterval = ClusterSettings.GetSingleSetting("ShareChangeInterval", "cluster_settings");

                if (string.IsNullOrEmpty(ShareChangeInterval))
                    WaitTime = 5 * 60 * 1000;
                else
                {
                    try
                    {
                        // Minutes to milliseconds, e.g. "10" gives 600000. An unparsable value
                        // falls back to five minutes.
                        WaitTime = Int32.Parse(ShareChangeInterval) * 60 * 1000;
                    }
                    catch(Exception)
                    {
                        WaitTime = 5 * 60 * 1000;
                    }
                }
                
                try
                {
                    // Sleeping before the snapshot means a queued path waits up to one full
                    // interval before its email is sent.
                    Thread.Sleep(WaitTime);

                    List<ShareFileChangeSlot> pendingSlots = new List<ShareFileChangeSlot>();

                    // The slots are copied and the dictionary cleared in one locked step, so a
                    // path arriving afterwards starts a fresh slot for the next cycle. Sending
                    // happens outside the lock so callers are not blocked by email delivery.
                    lock (m_PendingItems)
                    {
                        foreach (ShareFileChangeSlot slot in m_PendingItems.Values)
                            pendingSlots.Add(slot);
                            
                        m_PendingItems.Clear();                        
                    }

                    foreach (ShareFileChangeSlot slot in pendingSlots)
                        slot.SendNow();
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
