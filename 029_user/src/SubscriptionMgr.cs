/*
 * Fans file-system changes out to three subscribers, created once by the static constructor:
 * folder changes, share changes and ransomware protection, called in that order. ProcessChange
 * drops "setperm" actions in any letter case. It copies each other change into a ChangeEntry and
 * hands it to each subscriber while holding mLock, so concurrent callers are processed one change
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace user
{
    public class SubscriptionMgr
    {
        // this is to map change to object and provider
        private static List<GladSubscriberInterface> mSubscribers;
        static private Object mLock; // this could be heavy lock
        static SubscriptionMgr()
        {
            mSubscribers = new List<GladSubscriberInterface>();
            mLock = new Object();
            mSubscribers.Add(new FolderChangesSubscriber());
            mSubscribers.Add(new ShareChangesSubscriber());
            mSubscribers.Add(new RansomeWareProtectionSubscriber());
        }
        /// <summary>
        /// Starting runs over the same list as ProcessChange but without taking mLock.
        /// </summary>
        public static void StartForChangeHandling()
        {
            foreach (GladSubscriberInterface os in mSubscribers)
                os.StartForChangeHandling();
        }
        public static void ProcessChange(FenraTra gfc, DateTime dt)
        {
            if (String.Compare("setperm", gfc.Action, true) == 0)
                return; // do not process setperm
            ChangeEntry entry = new ChangeEntry();
            entry.Oper = gfc.UserEmail;
            entry.Action = gfc.Action;
            entry.Path = gfc.ResolvedFileName;
            entry.ChangeTime = dt;
            entry.UserId = gfc.ResolvedUserId;
            entry.DomainId = gfc.DomainId;
            entry.Note = gfc.Trace;
            Trace.WriteLine("[Sub][ProcessChange]:" + entry.Oper + "," + entry.Action + "," + entry.Path);
            lock (mLock)
            {
                foreach (GladSubscriberInterface os in mSubscribers)
                    os.ProcessChange(entry);
            }
        }
        /// <summary>
        /// Like StartForChangeHandling, this iterates the subscribers without taking mLock.
        /// </summary>
        public static void SendChangeNotifications()
        {
            foreach (GladSubscriberInterface os in mSubscribers)
                os.SendChangeNotifications();
        }
    }
}
