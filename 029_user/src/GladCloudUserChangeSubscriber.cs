/*
 * Routes folder change entries to per-domain subscription tables and keeps those tables in step
 * with subscribe, unsubscribe and filter-update requests. StartForChangeHandling first rebuilds
 * the tables from stored track-list values, resolving each stored short name through a per-user
 * storage setting where one exists. ProcessChange sends entries whose domain id equals the
 * notification domain to the add, delete or updatesettings handlers, and drops marked file-access
 * entries. It hands every other entry to the DomainSubscription keyed by its lowercased domain id.
 * User entries live in the static table shared with every SubscriptionTable, so a user added here
 * is the same object other subscribers see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// One change record passed through the subscribers; what each field holds depends on the
    /// caller. Folder control entries put the subscriber's user id in UserId and the subscribed
    /// path in Path. Share control entries put a domain id in Path and a share uid in UserId.
    /// </summary>
    public class ChangeEntry
    {
        //identity for oper, 
        //for share, this is the oper email
        public string Oper;

        public string Action;

        //example: folder1/file.doc
        public string Path;

        //change time
        public DateTime ChangeTime;

        public string UserId;

        //this is domain id for all situations
        public string DomainId;

        /// <summary>
        /// Free text read by consumers: ProcessChange skips file-access entries whose Note equals a
        /// fixed marker, and for a rename the Note gives the other name.
        /// </summary>
        public string Note;

        /// <summary>
        /// Builds an HTML table row fragment with Oper, Action and Path HTML-encoded; ChangeTime is
        /// appended in the current culture's default format.
        /// </summary>
        public string GetString()
        { 
            return "<tr><td style='padding:5px'>" + System.Net.WebUtility.HtmlEncode(Oper) + "</td><td style='padding:5px'>" + System.Net.WebUtility.HtmlEncode(Action) + "</td><td style='padding:5px'>" + System.Net.WebUtility.HtmlEncode(Path) + "</td><td style='padding:5px'>" + ChangeTime.ToString();
        }

    }

    public class FolderChangesSubscriber : SubscriptionTable
    {

        /// <summary>
        /// Removes the path only when both the user entry and its domain entry already exist and
        /// never creates either, so an unsubscribe for an unknown user does nothing; any exception
        /// is swallowed.
        /// </summary>
        private void HandleUnsubscribe(ChangeEntry change)
        {
            //remove the subscriber
            try
            {
                DomainSubscription ds = null;

                UserSubscribed usb = SubscriptionTable.GetSubscribed(change.UserId);
                if (usb == null)
                    return;

                // The domain comes from the stored user object, not from change.DomainId, which
                // for control entries is the notification domain.
                ds = GetDomainSubscription(usb.mUser.DomainId);
                if (ds == null)
                    return;

                //remove the subscription
                ds.RemoveSubscription(change.Path, usb, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the user and domain entries on demand, so the first subscribe for a user loads
        /// that user's filter and the first for a domain looks up its admin id.
        /// </summary>
        private void HandleSubscribe(ChangeEntry change)
        {
            try
            {
                DomainSubscription ds = null;

                UserSubscribed usb = SubscriptionTable.GetOrCreateUserSubscribed(change.UserId);
                if (usb == null)
                {
                    Trace.WriteLine("[Sub][HandleSubscribe]" + change.Action + "," + change.UserId + "," + change.Path + ", can not create usrr");
                    return;
                }

                Trace.WriteLine("[Sub][HandleSubscribe]" + change.Action + "," + change.UserId + "," + change.Path + ", added");

                ds = GetOrCreateDomainSubscription(usb.mUser.DomainId);
                ds.AddSubscription(change.Path, usb, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reloads the filter on the user entry, creating it first if needed; a newly created entry
        /// has already loaded its filter once inside GetOrCreateUserSubscribed.
        /// </summary>
        private void HandleSubscribeSettingsChange(ChangeEntry change)
        {
            try
            {
                UserSubscribed usb = SubscriptionTable.GetOrCreateUserSubscribed(change.UserId);
                if (usb == null)
                    return;

                usb.LoadFilter();
            }
            catch (Exception)
            {
            }
        }

        //change.UserId: represent the user id
        //change.Path: represent the Path we subscribed for it
        //change.Action: got change: add, delete or updatesettings
        private void HandleSubscriptionChange(ChangeEntry ce)
        {
            Trace.WriteLine("[Sub][HandleSubscriptionChange]" + ce.Action + "," + ce.UserId + "," + ce.Path);

            // The comparisons are case-sensitive, so an Action such as "Add", or any value other
            // than the three listed, is ignored.
            if (string.Compare(ce.Action, "delete") == 0)
                HandleUnsubscribe(ce);
            else if (string.Compare(ce.Action, "add") == 0)
                HandleSubscribe(ce);
            else if(string.Compare(ce.Action, "updatesettings") == 0)
                HandleSubscribeSettingsChange(ce);
        }
        
        /// <summary>
        /// Each stored value holds a user id, and its name starts with the subscribed path before
        /// an optional '|'. The domain key comes from the value's owner guid rather than the user's
        /// own domain id.
        /// </summary>
        private void LoadSubscriptions()
        {
            List<NamedValueWithOwner> nvoList = NamedValueTable.GetAllValuesForTag(SubscriptionTable.TrackListTag);
            if (nvoList == null || nvoList.Count == 0)
                return;

            foreach (NamedValueWithOwner nvo in nvoList)
            {
                try
                {
                    DomainSubscription ds = null;

                    UserSubscribed usb = null;

                    usb = SubscriptionTable.GetOrCreateUserSubscribed(nvo.Value);
                    if (usb == null)
                    {
                        continue;
                    }

                    // Example: a name "share1|abc" yields Parts[0] "share1"; a name with no '|' is
                    // used whole.
                    string[] Parts = nvo.Name.Split(new char[] { '|' });
                    string shortName = Parts[0];

                    // A failed lookup or parse only logs and leaves the short name as the path, so
                    // one bad setting does not drop the subscription.
                    try
                    {
                        //make sure we can translate the short name correctly
                        string VMgmtSettings = ClusterSettings.GetSingleUserSetting(usb.GetDomainId(), shortName, "service_storage");
                        if (string.IsNullOrEmpty(VMgmtSettings) == false)
                        {
                            VelteZoDescriptor d = new VelteZoDescriptor();
                            d.fromXml(VMgmtSettings);
                            Parts[0] = d.Name;
                            Trace.WriteLine("[Sub][LoadSubscriptions]resolved from (" + "service_storage" + "):" + shortName + "=>" + Parts[0]);
                        }
                    }
                    catch (Exception eee)
                    {
                        Trace.WriteLine("[Sub][LoadSubscriptions]ex:" + eee.Message);
                    }

                    ds = GetOrCreateDomainSubscription(nvo.UserGuid);
                    ds.AddSubscription(Parts[0], usb, null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// This has to run before regular changes arrive, because ProcessChange only delivers to
        /// domains already in the table.
        /// </summary>
        public override void StartForChangeHandling()
        {
            LoadSubscriptions();
        }

        public override void ProcessChange(ChangeEntry ce)
        {
            //ok handle the folder change subscription
            if (string.Compare(ce.DomainId, FolderChangesSubscriptionMgr.NotificationDomain.ToString(), true) == 0)
            {
                HandleSubscriptionChange(ce);
                return;
            }

            //ignore changes not done by user
            if (string.IsNullOrEmpty(ce.Note) == false &&
                string.Compare(ce.Note, "***") == 0 &&
                string.Compare(ce.Action, "accessfile", true) == 0)
            {
                Trace.WriteLine("[Sub][ProcessChange][folder]ignore ransome:" + ce.Action + "," + ce.Path);
                return;
            }

            //let us find the domain subscription
            string domainIdLc = ce.DomainId.ToLower();
            //do not have this domain
            if (mSubscriptions.ContainsKey(domainIdLc) == false)
                return;

            try
            {
                DomainSubscription ds = mSubscriptions[domainIdLc];
                if (ds == null)
                    return;

                ds.OnChange(ce);
            }
            catch (Exception)
            {
            }
        }

    }
}
