/*
 * Base for the share and folder subscribers. Each instance keeps its own map from lowercased
 * domain id to DomainSubscription, while the map from user id to UserSubscribed is static and
 * shared by every subclass. Entries are created lazily through the GetOrCreate methods; the Get
 * methods only look up and return null when absent. By default SendChangeNotifications asks every
 * shared user entry to send its queued changes.
 */
using System;
using System.Collections.Generic;

namespace user
{
    //SubscriptionTable features
    //can create a path subscription for either share or folder
    //when a change received, find the subscriptions match the change path and perform actions based on parameters

    //Main classes:
    //SubscriptionTable
    //  PathSubscription   one path could have multiple subscribers, each subscriber has a list of changes
    //  DomainSubscription     


    public abstract class SubscriptionTable : GladSubscriberInterface
    {
        public const string TrackListTag = "folder_subscription";

        //domain
        protected Dictionary<string, DomainSubscription> mSubscriptions = new Dictionary<string, DomainSubscription>();

        //user id <==> user object
        protected static Dictionary<string, UserSubscribed> mUserList = new Dictionary<string, UserSubscribed>();

        public abstract void StartForChangeHandling();


        public abstract void ProcessChange(ChangeEntry ce);

        public virtual void SendChangeNotifications()
        {
            foreach (UserSubscribed usb in mUserList.Values)
            {
                usb.SendChanges();
            }
        }

        //internal process
        public DomainSubscription GetOrCreateDomainSubscription(Guid DomainId)
        {
            DomainSubscription ds = null;

            string Key = DomainId.ToString().ToLower();

            if (mSubscriptions.ContainsKey(Key))
            {
                ds = mSubscriptions[Key];
            }
            else
            {
                ds = new DomainSubscription();
                mSubscriptions[Key] = ds;
                ds.mDomainId = Key;
                // The admin id is looked up once, when the domain entry is created, and is not
                // refreshed later.
                ds.mDomainAdminId = GladCloudDomain.GetDomainAdminId(Key);
            }

            return ds;
        }

        public DomainSubscription GetDomainSubscription(Guid DomainId)
        {
            DomainSubscription ds = null;

            string Key = DomainId.ToString().ToLower();

            if (mSubscriptions.ContainsKey(Key))
            {
                ds = mSubscriptions[Key];
            }

            return ds;
        }

        /// <summary>
        /// The user must resolve from the user store on every call, even when an entry already
        /// exists. A malformed UserId throws from new Guid, and an unknown user returns null
        /// without touching the table.
        /// </summary>
        public static UserSubscribed GetOrCreateUserSubscribed(string UserId)
        {
            SingleUser su = FenlaLix.GetUserObject(new Guid(UserId));
            if (su == null)
                return null;

            // Keys are lowercased, so GetSubscribed finds the entry whatever the case of the id
            // passed.
            string Key = UserId.ToLower();
            UserSubscribed usb = null;

            if (mUserList.ContainsKey(Key))
                usb = mUserList[Key];
            else
            {
                usb = new UserSubscribed();
                usb.mUser = su;
                usb.LoadFilter();
                mUserList[Key] = usb;
            }

            return usb;
        }

        public static UserSubscribed GetSubscribed(string UserId)
        {
            string Key = UserId.ToLower();
            if (mUserList.ContainsKey(Key) == false)
                return null;

            return mUserList[Key];
        }
}
}
