/*
 * Keeps a process-wide cache of account settings by name, stored locally through ClusterSettings
 * under "acct_info" and refreshed remotely through GladEntProfile. Constructing a
 * PartnerSettingMgr starts a background thread that waits for the database, loads the stored
 * values and runs a full sync. It then re-fetches dirty entries every 10 seconds, switches to a
 * full sync when five or more are dirty, and forces one every 720 ticks. GetAccountSetting serves
 * values from the cache and marks each hit dirty, so settings that are being read get refreshed. A
 * license shortfall check runs at start-up and again once a full sync finds 24 hours have passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading;
using System.Diagnostics;

namespace user
{
    /// <summary>
    /// One cached setting. New items start dirty, so the next refresh tick fetches them unless a
    /// full sync clears the flag first.
    /// </summary>
    public class PartnerSettingItem
    {
        public string mName = "";
        public string mValue = "";
        public bool mDirty = true;
        /// <summary>
        /// Set when the item is created and again whenever a full sync sees this name.
        /// </summary>
        public DateTime mLastUpdate= DateTime.Now;

        public PartnerSettingItem() { }
    }

    public class PartnerSettingMgr
    {
        /// <summary>
        /// Each constructed instance starts its own worker thread, and all workers share the static
        /// cache.
        /// </summary>
        Thread m_WorkerThread;

        /// <summary>
        /// Shared by all instances and threads and keyed by setting name; every access in this
        /// class takes a lock on this dictionary.
        /// </summary>
        static Dictionary<string, PartnerSettingItem> m_Settings = new Dictionary<string, PartnerSettingItem>();

        //Account setting cache        
        public PartnerSettingMgr()
        {
            ThreadStart myThreadDelegate = new ThreadStart(UpdateCache);
            m_WorkerThread = new Thread(myThreadDelegate);

            // The thread is a background thread, so it does not keep the process alive.
            m_WorkerThread.IsBackground = true;
            m_WorkerThread.Start();
        }

        /// <summary>
        /// Account id used for single-setting fetches. It is set by the first GetAccountSetting
        /// call and overwritten by every successful id lookup in InitializeFromCloud; until it is
        /// set, the loop skips per-item refreshes.
        /// </summary>
        static string mEntId = null;

        internal static void ClearCache()
        {
            // Drops every cached item; afterwards reads go back to the local store one name at a
            // time.
            lock (m_Settings)
                m_Settings.Clear();
        }

        /// <summary>
        /// Call back from other thread
        /// </summary>
        public void UpdateCache()
        {
            // Counts 10-second ticks, so 720 ticks is about two hours between forced full syncs.
            long counter = 0;

            //Wait util DB is ready
            while (true)
            {
                try
                {
                    // Polls every 10 seconds until the database reports ready; no loading or
                    // syncing happens before then.
                    if (DBTable.IsDBReady())
                        break;

                    Thread.Sleep(10000);
                }
                catch (Exception) { }
            }

            Trace.WriteLine("[PartnerSettings]db is ready");


            // Runs once: it loads the stored values, performs the first full sync and runs the
            // license check.
            InitializeSettings();

            while (true)
            {
                try
                {
                    //This is much frequent
                    System.Threading.Thread.Sleep(10000);

                    counter++;
                    // Every 720th tick forces a full sync and skips the per-item pass for that
                    // tick.
                    if (counter == 720)
                    {
                        counter = 0;

                        InitializeFromCloud();
                        continue;

                    }

                    if (String.IsNullOrEmpty(mEntId))
                    {
                        Trace.WriteLine("[PartnerSettings][UpdateCache]no ent id");
                        continue;
                    }

                    // Dirty items are copied out under the lock so that the remote calls below run
                    // without holding it; the items themselves stay shared and are updated in
                    // place.
                    List<PartnerSettingItem> DirtyList = new List<PartnerSettingItem>();

                    lock (m_Settings)
                    {
                        foreach (PartnerSettingItem psi in m_Settings.Values)
                        {
                            if (psi.mDirty)
                                DirtyList.Add(psi);
                        }
                    }

                    //More frequently sync intead of Get individually
                    //It will save db connection

                    if (DirtyList.Count >= 5)
                    {
                        // Five or more dirty items are handled by one full sync instead of
                        // separate calls, and the two-hour counter restarts.
                        Trace.WriteLine("[PartnerSettings][UpdateCache]covert to batch");
                        counter = 0;
                        InitializeFromCloud();
                        continue;
                    }

                    //In case there is any new updates
                    foreach (PartnerSettingItem psi in DirtyList)
                    {
                        try
                        {
                            Result www = GladEntProfile.GetEntAccountSingleSetting(mEntId, psi.mName);
                            // A null result leaves the item dirty, so it is retried on the next
                            // tick. An unsuccessful result clears the flag without changing the
                            // value.
                            if (www == null)
                            {
                                continue;
                            }


                            if (www.Success == false)
                            {
                                psi.mDirty = false;
                                continue;
                            }

                            // A successful fetch updates the cached value and writes it through to
                            // the local store.
                            psi.mValue = www.Context;
                            psi.mDirty = false;

                            Trace.WriteLine("[PartnerSettings][scloud]update single:" + psi.mName + "," + www.Context);

                            ClusterSettings.AddOrUpdateUserSetting(GladEntProfile.m_EntProfileSetting,
                                psi.mName, www.Context, "acct_info");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("[PartnerSettings][scloud]excep:" + ex.Message);
                        }
                    }




                }
                catch (Exception ExcepCloud)
                {
                    Trace.WriteLine("[PartnerSettings][UpdateCache]excep:" + ExcepCloud.Message);
                }

            }//End of while 

        }

        /// <summary>
        /// Get an account setting from the cache or the database
        /// </summary>
        /// <param name="EntAccountId"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public static string GetAccountSetting(string EntAccountId, string Name)
        {
            // The caller's account id is kept only when no id is known yet.
            if (mEntId == null)
                mEntId = EntAccountId;

            // The name "$$refresh", compared case-insensitively, acts as a command: it runs a full
            // sync on the caller's thread and returns an empty string.
            if (String.Compare(Name, "$$refresh", true) == 0)
            {
                InitializeFromCloud();
                return "";
            }

            string AcctSetting = null;

            lock (m_Settings)
            {
                try
                {

                    PartnerSettingItem s = null;

                    // A cache hit is flagged dirty, so the worker re-fetches it within about 10
                    // seconds; repeated reads keep it in the refresh set.
                    if (m_Settings.ContainsKey(Name))
                    {
                        s = m_Settings[Name];
                        if (s != null)
                        {
                            Trace.WriteLine("[PartnerSettings][cm]GetAccountSetting, from cache:" + Name + "," + s.mValue);
                            //Update counter (feedback accessing frequence)
                            s.mDirty = true;

                            return s.mValue;
                        }
                    }//End Of contains

                    Trace.WriteLine("[PartnerSettings][cm]GetAccountSetting, from db:" + Name);

                    // On a miss the local store is read while the lock is still held, and the
                    // result is cached even when it is null, so the next call is a hit.
                    AcctSetting = ClusterSettings.GetSingleUserSetting(GladEntProfile.m_EntProfileSetting, Name, "acct_info");

                    Trace.WriteLine("[PartnerSettings][cm]GetAccountSetting, from db:" + Name + "," + AcctSetting);

                    //Update the cache
                    s = new PartnerSettingItem();
                    s.mName = Name;
                    s.mValue = AcctSetting;
                    m_Settings[Name] = s;

                    // A newly cached item is dirty, so the worker also fetches its remote value on
                    // the next tick.
                    s.mDirty = true;
                }
                catch (Exception) { }
            }

            // Returns the stored value on a miss, or null when the store has nothing or the read
            // threw.
            return AcctSetting;
        }

        /// <summary>
        /// Initialize the settings from database (stored from last start)
        /// </summary>
        public static void InitializeSettings()
        {
            // Stored values are added only for names not yet cached, so anything read or synced
            // earlier wins.
            List<NamedValue> SettingList = ClusterSettings.GetUserSettings(GladEntProfile.m_EntProfileSetting, "acct_info");
            if (SettingList != null)
            {
                lock (m_Settings)
                {
                    foreach (NamedValue nv in SettingList)
                    {
                        try
                        {
                            //because it is from database, it is nerver dirty
                            if (m_Settings.ContainsKey(nv.Name))
                            {
                                Trace.WriteLine("[PartnerSettings][InitializeSettings]exist:" + nv.Name);
                                continue;
                            }
                            else
                            {
                                Trace.WriteLine("[PartnerSettings][InitializeSettings]new:" + nv.Name);
                                PartnerSettingItem s = new PartnerSettingItem();
                                s.mName = nv.Name;
                                s.mValue = nv.Value;
                                m_Settings[nv.Name] = s;
                            }
                        }
                        catch (Exception) { }
                    }//End Of contains

                }//End of Lock
            }

            ////First time perform a cloud sync
            InitializeFromCloud();

            // Runs after the first sync whether or not that sync succeeded.
            CheckLicense();
            
        }

        /// <summary>
        /// Reset by each CheckLicense call and compared at the end of every successful full sync.
        /// </summary>
        static DateTime LastCheckUserProfile = DateTime.Now;

        public static void CheckLicense()
        {
            LastCheckUserProfile = DateTime.Now;

            // A negative result is a shortfall: it is made positive and capped at 20 before the
            // upgrade, e.g. -35 requests 20 and -3 requests 3. Zero or more does nothing.
            int LeftOver = TallanorCloud.GetLeftOverUserPlanEx();
            if (LeftOver >= 0)
            {
                Trace.WriteLine("[PartnerSettings][CheckLicense]good:" + LeftOver);
                return;
            }

            LeftOver = 0 - LeftOver;

            if (LeftOver > 20)
                LeftOver = 20;

            GladEntProfile.UpgradeGCELicenseCount((int)LeftOver);

            Trace.WriteLine("[PartnerSettings][CheckLicense]force upgrade:" + LeftOver);

        }

        /// <summary>
        /// Called by Thread and Outside. Called to Sync All Settings
        /// </summary>
        public static void InitializeFromCloud()
        {
            Trace.WriteLine("[PartnerSettings]InitializeFromCloud");

            // The account id is read from the local store on every sync; an empty id stops the
            // sync before any remote call.
            string EntAcountId = ClusterSettings.GetSingleSetting(ClusterSettings.m_EntAccountId, "acct_info");
            if (String.IsNullOrEmpty(EntAcountId))
            {
                Trace.WriteLine("[PartnerSettings]No ent id");
                return;
            }

            mEntId = EntAcountId;

            MetaResult mr = null;

            try
            {
                mr = GladEntProfile.GetEntAccountSettings(EntAcountId);
                // A failure, an empty list or an exception returns with the cache and its dirty
                // flags untouched.
                if ((mr == null) || (mr.Success == false))
                {
                    if (mr == null)
                        Trace.WriteLine("[PartnerSettings]failed to load settings from cloud");
                    else
                        Trace.WriteLine("[PartnerSettings]failed to load settings from cloud:" + mr.Reason);

                    return;
                }

                if (mr.MetaList == null)
                {
                    Trace.WriteLine("[PartnerSettings]nothing load from cloud");
                    return;
                }
            }
            catch (Exception exLoadCloud)
            {
                Trace.WriteLine("[PartnerSettings]excep:" + exLoadCloud.Message + "," + exLoadCloud.StackTrace);
                return;
            }

            Trace.WriteLine("[PartnerSettings]load settings");

            lock (m_Settings)
            {
                //Clear DirtyFlag
                //be clean regardless
                foreach (PartnerSettingItem psi in m_Settings.Values)
                    psi.mDirty = false;

                // All flags were cleared just above, so names missing from the remote list are not
                // refreshed individually until they are read again.
                foreach (NamedValue nv in mr.MetaList)
                {
                    PartnerSettingItem s = null;

                    // True means this pair is written to the local store. It becomes false only
                    // when the cached value already equals the remote one (case-sensitive
                    // compare), so new names, changed values and pairs hit by an exception are all
                    // written.
                    bool SaveToDBNoChange = true;

                    try
                    {
                        if (m_Settings.ContainsKey(nv.Name))
                        {
                            s = m_Settings[nv.Name];
                            s.mDirty = false;
                            s.mLastUpdate = DateTime.Now;   //refresh

                            if (String.Compare(s.mValue, nv.Value) == 0)
                            {
                                Trace.WriteLine("[PartnerSettings][cloud]cleab:" + nv.Name + "," + nv.Value);

                                SaveToDBNoChange = false;
                            }
                            else
                            {
                                Trace.WriteLine("[PartnerSettings][cloud]dirty:" + nv.Name + "," + nv.Value + "," + s.mValue);
                            }

                            s.mValue = nv.Value;
                        }
                        else
                        {
                            s = new PartnerSettingItem();
                            s.mName = nv.Name;
                            s.mValue = nv.Value;
                            s.mDirty = false;

                            m_Settings[nv.Name] = s;
                            Trace.WriteLine("[PartnerSettings][cloud]new:" + nv.Name + "," + nv.Value);
                        }
                    }
                    catch (Exception) { }


                    //If no different, do not save it to database
                    if (SaveToDBNoChange == true)
                    //Write to UserAccountSetting For store
                    ClusterSettings.AddOrUpdateUserSetting(GladEntProfile.m_EntProfileSetting,
                        nv.Name, nv.Value, "acct_info");


                }//
            }

            // The license re-check runs on a successful sync once more than 24 hours have passed
            // since the last check.
            TimeSpan ts = DateTime.Now - LastCheckUserProfile;
            if (ts.TotalHours > 24)
                CheckLicense();
        }

    }
}
