/*
 * Holds the subscribers of one watched path and passes matching change entries on to them.
 * AddSubscriber and RemoveSubscriber keep the list free of duplicates under a lock on the list
 * itself. OnChange copies the list under the same lock before calling each subscriber's AddChange.
 * RemoveShareSubscription drops share subscribers by share uid and an optional email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace user
{
    //Path Subscription: one path could have multiple subscribers, each subscriber has a list of changes
    public class PathSubscription
    {
        public string mPath;

        /// <summary>
        /// Prefix form of the path: a change matches when its path equals mPath or starts with this
        /// value.
        /// </summary>
        public string mPath1;

        public string mUserId;

        private List<FileChangeSubscriberUserInterface> mSubscribers = new List<FileChangeSubscriberUserInterface>();

        public void AddSubscriber(FileChangeSubscriberUserInterface usb)
        {
            lock (mSubscribers)
            {
                if (mSubscribers.Contains(usb) == false)
                    mSubscribers.Add(usb);
            }
        }

        public void RemoveSubscriber(FileChangeSubscriberUserInterface usb)
        {
            lock (mSubscribers)
            {
                if (mSubscribers.Contains(usb))
                    mSubscribers.Remove(usb);
            }
        }

        /// <summary>
        /// Returns early when there are no subscribers; that trace line only logs.
        /// </summary>
        public void OnChange(ChangeEntry ce)
        {
            if (mSubscribers.Count == 0)
            {
                Trace.WriteLine("[Sub][PathSubscription][onchange]:" + ce.Oper + "," + ce.Action + "," + ce.Path + "," + mSubscribers.Count);
                return;
            }

            Trace.WriteLine("[Sub][PathSubscription][onchange]:" + ce.Oper + "," + ce.Action + "," + ce.Path + "," + mSubscribers.Count + "," + mPath + "," + mPath1);

            //match either path or path1 based on entirely different model
            if (string.Compare(ce.Path, mPath) == 0 ||
                ce.Path.StartsWith(mPath1))
            {
                Trace.WriteLine("[Sub][PathSubscription][onchange]match path:" + ce.Oper + "," + ce.Action + "," + ce.Path + "," + mSubscribers.Count + "," + mPath + "," + mPath1);

                // AddChange runs on a copy, outside the lock, so a subscriber added or removed
                // during delivery does not disturb the loop.
                List<FileChangeSubscriberUserInterface> snapshot;
                lock (mSubscribers)
                {
                    snapshot = new List<FileChangeSubscriberUserInterface>(mSubscribers);
                }
                foreach (FileChangeSubscriberUserInterface subscriber in snapshot)
                {
                    subscriber.AddChange(ce);
                }
            }
        }

        public void RemoveShareSubscription(string ShareUid, string Email)
        {
            // The loop runs over a copy, so removal is safe; every matching subscriber goes, e.g.
            // both the owner's and the recipient's entry of one share ACL.
            lock (mSubscribers)
            {
                foreach (FileChangeSubscriberUserInterface subscriber in mSubscribers.ToList())
                {
                    // The exact-type test means only objects of type ShareUserSubscribed itself
                    // are considered; a malformed ShareUid makes new Guid throw out of the method.
                    if (subscriber.GetType() == typeof(ShareUserSubscribed))
                    {
                        ShareUserSubscribed sus = (ShareUserSubscribed)subscriber;
                        if (false == sus.mShare.ShareUid.Equals(new Guid(ShareUid)))
                            continue;

                        // A null or empty Email removes every subscriber of the share; otherwise
                        // only those whose ACL email matches, ignoring case.
                        if (string.IsNullOrEmpty(Email) || string.Compare(sus.mShareAcl.UserEmail, Email, true) == 0)
                        {
                            mSubscribers.Remove(subscriber);
                        }
                    }
                }
            }
        }
    }

}
