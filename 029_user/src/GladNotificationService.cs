using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.Common;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Threading;
using VelteZo;

namespace user
{
    [DataContract(Namespace="")]
    public class ChangeNotificationItem
    {
        Guid _Id = Guid.Empty;

        [DataMember]
        public Guid Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        long _ChangeNo = 0;
        [DataMember]
        public long ChangeNo
        {
            get { return _ChangeNo; }
            set { _ChangeNo = value; }
        }

        DateTime _LastChangeTime = DateTime.Now;
        [DataMember]
        public DateTime LastChangeTime
        {
            get { return _LastChangeTime; }
            set { _LastChangeTime = value; }
        }
    }

    [DataContract(Namespace="")]
    public class ChangeNotificationResult:Result
    {
        List<ChangeNotificationItem> _meta = null;
        [DataMember]
        public List<ChangeNotificationItem> Changes
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }
    }

    public class GladConfigChangeNotificationMgr
    {
        static Dictionary<Guid, ChangeNotificationItem> mChangeItems = new Dictionary<Guid,ChangeNotificationItem>();
        public static bool mInNameSpace = false;
        static int CNScanInterval = 5000;
        static DateTime mLastScanTime = DateTime.Now;
        static DateTime mChangeTime = GladDBFileChangeLog.GetLogTime();
        static GladConfigChangeNotificationMgr mScanWorker=null;
        public static readonly Guid NotificationDomain = new Guid("{C02BDCF9-C99E-412A-9BB1-B5F038A43844}");
        static string HostName = System.Net.Dns.GetHostName().ToLower();

        /// <summary>
        /// The static constructor runs LoadPara before any member is used, so the scan thread
        /// starts on first touch of the class. mInNameSpace is still false at that point unless set
        /// earlier, so the REST interval is chosen first.
        /// </summary>
        static GladConfigChangeNotificationMgr()
        {
            LoadPara();
        }

        public static void LoadPara()
        {
            try
            {
                if (mInNameSpace)
                {
                    CNScanInterval = 5000;
                    string strCNScanInterval = ConfigurationManager.AppSettings["DBScanInterval"];
                    if (!string.IsNullOrEmpty(strCNScanInterval))
                        int.TryParse(strCNScanInterval, out CNScanInterval);
                }
                else
                {
                    CNScanInterval = 2000;
                    string strCNScanInterval = ConfigurationManager.AppSettings["RestScanInterval"];
                    if (!string.IsNullOrEmpty(strCNScanInterval))
                        int.TryParse(strCNScanInterval, out CNScanInterval);
                }

                // Any configured value below 1000 ms is raised to 1000, so a setting of 200 still
                // scans once per second. A failed TryParse leaves the interval at 0, which this
                // floor also turns into 1000.
                if (CNScanInterval < 1000)
                    CNScanInterval = 1000;

                // The instance is kept only to start the scan thread. Each call to LoadPara starts
                // another thread that is never stopped.
                mScanWorker = new GladConfigChangeNotificationMgr();
            }
            catch (Exception)
            {
            }
        }

        static public bool IsInNameSpace
        {
            get
            {
                return mInNameSpace;
            }
        }

        static public bool IsCloudMon
        {
            get
            {
                string name = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
                if (string.IsNullOrEmpty(name))
                {
                    Trace.WriteLine("[PartnerSettings][IsCloudMon]no prcoess name");
                    return false;
                }

                if (name.ToLower().Contains("torletor"))
                {
                    Trace.WriteLine("[PartnerSettings][IsCloudMon]is cloud mon");
                    return true;
                }
                return false;
            }
        }

        static public long GetChangeNumber(Guid Id)
        {
            ChangeNotificationItem changeItem = null;

            lock (mChangeItems)
            {
                try
                {
                    if (mChangeItems.ContainsKey(Id))
                    {
                        changeItem = mChangeItems[Id];
                        // A cached number older than five minutes is zeroed, so the next step
                        // fetches it again from the database or the REST endpoint instead of
                        // trusting a value the scan may have missed.
                        if ((DateTime.Now - changeItem.LastChangeTime).TotalMinutes > 5.0)
                            changeItem.ChangeNo = 0;
                    }
                    else
                    {
                        changeItem = new ChangeNotificationItem();
                        mChangeItems[Id] = changeItem;
                        changeItem.Id = Id;
                    }
                }
                catch (Exception)
                {
                }
            }

            // This is reached only when the dictionary work threw. In that case 0 is returned and
            // nothing is fetched.
            if (changeItem == null)
                return 0;

            // The lock is per item, so fetches for different ids run in parallel while two callers
            // for the same id fetch only once.
            lock (changeItem)
            {
                if (changeItem.ChangeNo == 0)
                {
                    if (mInNameSpace)
                    {
                        if (GladLogginDB.m_Database != null)
                            changeItem.ChangeNo = GladDBScoreBoard.Get(Id);
                    }
                    else
                        changeItem.ChangeNo = RestGetChangeNumber(Id);

                    // LastChangeTime moves forward only when a real number came back. A 0 result
                    // keeps the item stale, so the next call retries.
                    if (changeItem.ChangeNo != 0)
                        changeItem.LastChangeTime = DateTime.Now;
                }
            }
            
            // In database mode an id with no stored number gets a fresh one. Readers then always
            // get a nonzero number, as long as the database is reachable.
            if (mInNameSpace && changeItem.ChangeNo == 0)
            {
                SetChangeNumber(Id);
            }

            return changeItem.ChangeNo;
        }

        static public long SetChangeNumber(Guid Id)
        {
            // In database mode the change number is the current local tick count, so later changes
            // from the same host compare greater. In REST mode the endpoint assigns it.
            long newChangeNumber = DateTime.Now.Ticks;

            if(!mInNameSpace)
                newChangeNumber = RestSetChangeNumber(Id);

            ChangeNotificationItem changeItem = null;

            lock (mChangeItems)
            {
                try
                {
                    if (mChangeItems.ContainsKey(Id))
                    {
                        changeItem = mChangeItems[Id];
                    }
                    else
                    {
                        changeItem = new ChangeNotificationItem();
                        mChangeItems[Id] = changeItem;
                        changeItem.Id = Id;
                    }

                    changeItem.ChangeNo = newChangeNumber;
                    changeItem.LastChangeTime = DateTime.Now;
                }
                catch (Exception)
                {
                }
            }

            // The database write and the change-log entry happen outside the dictionary lock. The
            // change-log entry is what DBScan on other hosts reads, carrying the id in the file
            // name field and the number in the trace field.
            if (mInNameSpace && GladLogginDB.m_Database != null)
            {
                Trace.WriteLine("[cn][dbscan][SetChangeNumber]:" + Id + "," + newChangeNumber);
                GladDBScoreBoard.Set(Id, newChangeNumber);                
                GladDBFileChangeLog.AddChangeLogEntry(NotificationDomain.ToString(), "NameSpace", NotificationDomain.ToString(), FileSysOperationType.ScoreBoardPayload.ToString(), Id.ToString(), NotificationDomain.ToString(), Id.ToString(), newChangeNumber.ToString(), "",HostName);
            }

            return newChangeNumber;
        }

        /// <summary>
        /// Returns the live cached items, not copies, for every item changed after dt. Callers see
        /// later updates to them.
        /// </summary>
        static public List<ChangeNotificationItem> LoadRecentChangeNumber(DateTime dt)
        {
            List<ChangeNotificationItem> result = new List<ChangeNotificationItem>();

            lock (mChangeItems)
            {
                foreach (ChangeNotificationItem c in mChangeItems.Values)
                {
                    if (c.LastChangeTime > dt)
                        result.Add(c);
                }
            }
            return result;
        }

        public GladConfigChangeNotificationMgr()
        {
            ThreadStart ws = new ThreadStart(ScanWorker);
            new Thread(ws).Start();
        }

        /// <summary>
        /// Runs forever on a foreground thread. Sleeping first means the first scan comes one
        /// interval after start, and any exception just waits for the next round.
        /// </summary>
        void ScanWorker()
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(CNScanInterval);
                    
                    if (mInNameSpace)
                        DBScan();
                    else
                        RestScan();
                }
                catch (Exception)
                {
                }
            }
        }

        void DBScan()
        {
            // Only entries newer than mChangeTime and, judging by the argument, not written by
            // this host are asked for. Because mChangeTime only moves forward, each entry is
            // applied once.
            List<FenraTra> changes = GladReadOnlyLogginDB.GetConfigChanges(NotificationDomain, mChangeTime, HostName);
            
            if (changes == null)
            {
                Trace.WriteLine("[cn][DBScan]bad changes");
            }
            else
            {
                lock (mChangeItems)
                {
                    foreach (FenraTra c in changes)
                    {
                        try
                        {
                            // The entry fields are parsed the same way SetChangeNumber wrote them.
                            // A malformed entry throws and is skipped without stopping the rest.
                            Guid Id = new Guid(c.FileName.Trim());
                            // ChangeId holds ticks, so it is rebuilt as a DateTime and used both
                            // as the item time and as the new scan watermark.
                            DateTime dt = new DateTime(c.ChangeId);
                            long ver = long.Parse(c.Trace);

                            Trace.WriteLine("[cn][DBScan]" + Id + "," + ver);

                            ChangeNotificationItem changeItem = null;
                            if (mChangeItems.ContainsKey(Id))
                            {
                                changeItem = mChangeItems[Id];
                            }
                            else
                            {
                                changeItem = new ChangeNotificationItem();
                                mChangeItems[Id] = changeItem;
                                changeItem.Id = Id;
                            }

                            if (changeItem != null)
                            {
                                changeItem.ChangeNo = ver;
                                changeItem.LastChangeTime = dt;
                                if (dt > mChangeTime)
                                    mChangeTime = dt;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }            
        }

        void RestScan()
        {
            WcfClientLibStorage mLibStorage = new WcfClientLibStorage();
            mLibStorage.UserEndPoint = NamespaceServer;
            // The watermark is sent as UTC ticks in text, while mLastScanTime itself is kept in
            // local time and advanced from the returned items.
            ChangeNotificationResult result = mLibStorage.Storage_LoadRecentChangeNumber(mLastScanTime.ToUniversalTime().Ticks.ToString());
            if (result == null)
            {
                Trace.WriteLine("[cn][RestScan]failed");
                return;
            }

            if (!result.Success)
            {
                Trace.WriteLine("[cn][RestScan]failed:" + result.Reason);
                return;
            }

            // An empty or null list leaves the watermark unchanged, so the same window is asked
            // for again next round.
            if (result.Changes == null || result.Changes.Count == 0)
                return;

            lock (mChangeItems)
            {
                foreach (ChangeNotificationItem c in result.Changes)
                {
                    try
                    {
                        ChangeNotificationItem changeItem = null;
                        if (mChangeItems.ContainsKey(c.Id))
                        {
                            changeItem = mChangeItems[c.Id];
                        }
                        else
                        {
                            changeItem = new ChangeNotificationItem();
                            mChangeItems[c.Id] = changeItem;
                            changeItem.Id = c.Id;
                        }

                        if (changeItem != null)
                        {
                            changeItem.ChangeNo = c.ChangeNo;
                            changeItem.LastChangeTime = c.LastChangeTime;
                            if (changeItem.LastChangeTime > mLastScanTime)
                                mLastScanTime = changeItem.LastChangeTime;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// This node's namespace service: the LocalNamespaceServer setting, as LoadBalancer reads it (not through
        /// LoadBalancer, whose node info asks for a change number itself).
        /// </summary>
        static string NamespaceServer
        {
            get
            {
                string server = ConfigurationManager.AppSettings["LocalNamespaceServer"];
                return String.IsNullOrEmpty(server) ? "http://localhost/namespace/n.svc/" : server;
            }
        }

        /// <summary>
        /// Each call builds a new client against the local namespace service and blocks until it
        /// answers. The caller's Windows identity is logged to trace access problems.
        /// </summary>
        static public long RestGetChangeNumber(Guid Id)
        {
            Trace.WriteLine("[cn][RestGetChangeNumber]:" + Id + "," + System.Security.Principal.WindowsIdentity.GetCurrent().Name);

            WcfClientLibStorage mLibStorage = new WcfClientLibStorage();
            mLibStorage.UserEndPoint = NamespaceServer;
            return mLibStorage.Storage_GetChangeNumber(Id);
        }

        static public long RestSetChangeNumber(Guid Id)
        {
            Trace.WriteLine("[cn][RestSetChangeNumber]:" + Id + "," + System.Security.Principal.WindowsIdentity.GetCurrent().Name);

            WcfClientLibStorage mLibStorage = new WcfClientLibStorage();
            mLibStorage.UserEndPoint = NamespaceServer;
            return mLibStorage.Storage_SetChangeNumber(Id);
        }
    }
}
