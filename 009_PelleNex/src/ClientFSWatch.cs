using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PelleNex
{
    //file system change interface
    public interface FolderChangeSubscriberInterface
    {
        //monitor root
        string MonitorRootFolder
        {
            get;
        }
        //event callback
        void OnChange(
                    WatcherChangeTypes type, 
                    string ChangeTarget, 
                    string OldTarget
                    );
    }
    //class for monitoring a file system folder
    public class FolderChangeMonitor
    {
        //monitor root folder
        private string mMonitorRoot;
        //file watcher
        private FileSystemWatcher mFileWatch;
        //subscribers
        List<FolderChangeSubscriberInterface> mChangeSubscribers = 
                new List<FolderChangeSubscriberInterface>();
        //thread for processing
        private Thread mProcessThread;
        //stop
        private bool mStop = false;
        //event queue
        List<FSEvent> mEventQueue = new List<FSEvent>();
        //queue event
        AutoResetEvent mQueueEvent = new AutoResetEvent(false);
        //lock obj
        object mLock = new Object();
        //inteval
        int mEventProcessInterval = 5000;
        //ctor
        public FolderChangeMonitor(string f)
        {
            //set monitor root
            mMonitorRoot = f;
        }
        //roo
        public string MonitorRoot
        {
            get
            {
                return mMonitorRoot;
            }
        }
        //add new subscriber
        public bool AddSubscriber(string f, 
                FolderChangeSubscriberInterface fcsi)
        {
            // Exact root match, ignoring case, so a subscriber for the same folder shares this
            // monitor.
            if (string.Compare(f, mMonitorRoot, true) == 0)
            {
                lock (mChangeSubscribers)
                {
                    mChangeSubscribers.Add(fcsi);
                }
                return true;
            }
            // Subfolder match: the root plus "/" must prefix the path, so "C:/data2" does not join
            // the monitor for "C:/data". Paths written with backslashes never match here.
            if (f.ToLower().
                StartsWith(mMonitorRoot.ToLower() + "/"))
            {
                lock (mChangeSubscribers)
                {
                    mChangeSubscribers.Add(fcsi);
                }
                return true;
            }
            // False tells the manager to try the next monitor or create a new one.
            return false;
        }
        //remove subscriber
        public bool RemoveSubscriber(
                FolderChangeSubscriberInterface fcsi)
        {
            // Removes the first reference-equal entry only; true when it was found.
            lock (mChangeSubscribers)
            {
                return mChangeSubscribers.Remove(fcsi);
            }
        }
        #region FolderChangeMonitor
        //create and register event handler and thread
        //for new file watch
        public void Start()
        {
            // The watcher is built fresh on every call; OnError calls Start again after Stop to
            // recover.
            Trace.WriteLine("[cshell][watch]Start: " + mMonitorRoot);
            mFileWatch = new FileSystemWatcher();
            mFileWatch.Path = mMonitorRoot;
            mFileWatch.IncludeSubdirectories = true;
            // Attribute, size and security changes are not watched, so only name changes and
            // writes reach subscribers.
            mFileWatch.NotifyFilter
                = NotifyFilters.FileName
                | NotifyFilters.DirectoryName
                | NotifyFilters.LastWrite;
            //whatch all
            mFileWatch.Filter = "*.*";
            //throw more events
            mFileWatch.InternalBufferSize = 60 * 1024;
            //start before events are set.
            mFileWatch.EnableRaisingEvents = true;
            //callback event handling
            mFileWatch.Changed += this.OnChanged;
            // Handlers run on thread-pool threads and only queue under mLock, so delivery to
            // subscribers stays on the worker thread.
            mFileWatch.Created += this.OnCreated;
            mFileWatch.Deleted += this.OnDeleted;
            mFileWatch.Renamed += this.OnRenamed;
            mFileWatch.Error += this.OnError;
            //stop the old thread
            StopProcessThread();
            //start the thread
            ThreadStart ts = new ThreadStart(QueueProcessWorker);
            //new thread
            mProcessThread = new Thread(ts);
            mProcessThread.IsBackground = true;
            // A stop that was already running has been joined above, so only one worker drains the
            // queue at a time.
            mProcessThread.Start();
        }
        //stop the watch
        public void Stop()
        {
            Trace.WriteLine("[cshell][watch]Stop: " + mMonitorRoot);
            if (mFileWatch != null)
            {
                // Raising is turned off before Dispose so no handler queues into a monitor that is
                // stopping.
                mFileWatch.EnableRaisingEvents = false;
                mFileWatch.Dispose();
                mFileWatch = null;
            }
            //stop process thread
            StopProcessThread();
        }
        //stop the process thread
        private void StopProcessThread()
        {
            try
            {
                // The worker checks mStop only after its wait ends, so Join can block for up to
                // mEventProcessInterval (5000 ms) unless more than 100 events are queued.
                if (mProcessThread != null)
                {
                    //set
                    mStop = true;
                    //wait
                    mProcessThread.Join();
                    //clear
                    mProcessThread = null;
                    //reset
                    mStop = false;
                }
            }
            catch (Exception)
            {

            }
        }
        // Define the event handlers. 
        private void OnChanged(Object source, FileSystemEventArgs e)
        {
            //queue file change event
            OnFSEvent(new FSEvent(
                    this,
                    WatcherChangeTypes.Changed,
                    e.FullPath,
                    e.Name
                    ));
        }
        /// <summary>
        /// Created, Deleted and Renamed are queued the same way as Changed; only Renamed carries
        /// the old path.
        /// </summary>
        private void OnCreated(Object source, FileSystemEventArgs e)
        {
            //queue file created event
            OnFSEvent(new FSEvent(
                    this,
                    WatcherChangeTypes.Created,
                    e.FullPath,
                    e.Name
                    ));
        }
        private void OnDeleted(Object source, FileSystemEventArgs e)
        {
            //queue file deleted event
            OnFSEvent(new FSEvent(
                    this,
                    WatcherChangeTypes.Deleted,
                    e.FullPath,
                    e.Name
                    ));
        }
        private void OnRenamed(Object source, RenamedEventArgs e)
        {
            //queue file renamed event
            OnFSEvent(new FSEvent(
                    this,
                    WatcherChangeTypes.Renamed,
                    e.FullPath,
                    e.Name,
                    e.OldFullPath,
                    e.OldName
                    ));
        }
        /// <summary>
        /// Recovery rebuilds the watcher: the old one is disposed, its worker joined, and a new
        /// watcher and worker started. Events queued before the error stay in mEventQueue for the
        /// new worker.
        /// </summary>
        private void OnError(Object source, ErrorEventArgs e)
        {
            Trace.WriteLine("[cshell][watch]Watch error-1: "
            + e.GetException().Message + ","
            + e.ToString() + ","
            + mMonitorRoot
            );
            //recrate
            try
            {
                //wait 1/2 seconds
                Thread.Sleep(500);
                //drop the old one.
                try
                {
                    Trace.WriteLine("[cshell][watch]Watch error, before stop watch"
                        + e.GetException().Message + ","
                        + e.ToString() + ","
                        + mMonitorRoot
                        );
                    // Stop joins the worker, so this handler thread can block for up to the
                    // processing interval.
                    Stop();
                }
                catch (Exception ex1)
                {
                    //silient
                    Trace.WriteLine("[cshell][watch]Watch error-2, dispose: "
                        + e.GetException().Message + ","
                        + e.ToString() + ","
                        + ex1.Message + ","
                        + mMonitorRoot
                        );
                }
                //create a new one
                Trace.WriteLine("[cshell][watch]Watch error, before restart watch watch"
                        + e.GetException().Message + ","
                        + e.ToString()
                        );
                // If Start throws, the failure is only traced and the folder stays unwatched.
                Start();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[cshell][watch]Watch error-3: "
                    + e.GetException().Message + ","
                    + e.ToString() + ","
                    + ex.Message + ","
                    + mMonitorRoot
                    );
            }
        }
        //queue the event
        public void OnFSEvent(FSEvent fse)
        {
            // Handlers run on thread-pool threads at the same time, so every add to the queue is
            // taken under mLock.
            lock (mLock)
            {
                //add
                mEventQueue.Add(fse);
                //too many ?
                if (mEventQueue.Count > 100)
                {
                    //notify for processing
                    mQueueEvent.Set();
                }
            }
        }
        //worker thread function
        public void QueueProcessWorker()
        {
            // Each pass swaps the queue out under the lock and then delivers outside it, so slow
            // subscribers never block the watcher callbacks.
            while (true)
            {
                //data to process
                List<FSEvent> EventsToProc = null;
                //wait
                mQueueEvent.WaitOne(mEventProcessInterval);
                //retrieve
                lock (mLock)
                {
                    // Taking the list and putting in a new one hands the whole batch over without
                    // copying.
                    EventsToProc = mEventQueue;
                    mEventQueue = new List<FSEvent>();
                }
                //process
                if (EventsToProc != null)
                {
                    //last big size event
                    string LastBigFullPath = null;
                    // Only adjacent Changed/Created events for the same path are merged. A Deleted
                    // or Renamed in between resets the last path, so the next event is delivered.
                    foreach (FSEvent ev in EventsToProc)
                    {
                        //consolidate changes and creates for large files
                        if (ev.ChangeType == WatcherChangeTypes.Changed ||
                            ev.ChangeType == WatcherChangeTypes.Created)
                        {
                            //get last one
                            if (string.IsNullOrEmpty(LastBigFullPath) ||
                                string.Compare(LastBigFullPath, ev.FullPath) != 0)
                            {
                                //different one
                                LastBigFullPath = ev.FullPath;
                            }
                            else
                            {
                                // A repeat Created or Changed for the same path, usually from a
                                // large file being written, goes to no subscriber.
                                GTrace.TraceW("[watch]ignore:" +
                                    ev.ChangeType.ToString()
                                    + "," + ev.FullPath);
                                //same one, ignore duplicates
                                continue;
                            }
                        }
                        else
                        {
                            //a delete or rename ends the run
                            LastBigFullPath = null;
                        }
                        //handle event
                        HandleEvent(ev);
                    }
                }
                //exit
                if (mStop)
                {
                    // The stop flag is checked after the drain, so the batch taken on the last
                    // pass is still delivered before exit.
                    break;
                }
            }
        }
        //handle the event
        public void HandleEvent(FSEvent fse)
        {
            Trace.WriteLine("[cshell][watch][event]" 
                    + fse.ChangeType.ToString() 
                    + "," + fse.FullPath
                    + "," + fse.Name);
            // The list is copied under its lock, so a subscriber added or removed during a batch
            // takes effect on a later event.
            FolderChangeSubscriberInterface[] subscribers;
            lock (mChangeSubscribers)
            {
                subscribers = mChangeSubscribers.ToArray();
            }
            foreach (FolderChangeSubscriberInterface fcsi
                        in subscribers)
            {
                // Every subscriber gets every event under the root, even events outside its own
                // subfolder; OldFullPath is null except for renames.
                fcsi.OnChange(fse.ChangeType, fse.FullPath,
                            fse.OldFullPath);
            }
        }
        #endregion
    }
    //static class for folder change monitoring
    public class FolderChangeMonitorMgr
    {
        //monitors list
        private static List<FolderChangeMonitor> mMonitors =
                new List<FolderChangeMonitor>();
        //subscribe to folder change
        //create monitor for the folder if necessary
        //return false if failed.
        //caller need to unsubscribe if successful.
        public static bool SubscribeToFolderChange(string f,
                FolderChangeSubscriberInterface fcsi)
        {
            //if the monitor already exists, just subscribe
            foreach (FolderChangeMonitor fcm in mMonitors)
            {
                // The first monitor whose root matches or contains f takes the subscriber, so
                // subfolders share one watcher.
                if (fcm.AddSubscriber(f, fcsi))
                {
                    //success
                    return true;
                }
            }
            //create a new one
            FolderChangeMonitor FCM = new FolderChangeMonitor(f);
            //add subscriber
            if (!FCM.AddSubscriber(f, fcsi))
            {
                //failed
                return false;
            }
            //start a new one
            FCM.Start();
            //book keep
            mMonitors.Add(FCM);
            //done
            return true;
        }
        //unsubscribe from folder change
        //caller must have subscribed to folder change
        public static bool UnsubscribeFolderChange(
                FolderChangeSubscriberInterface fcsi)
        {
            //find the monitor
            foreach(FolderChangeMonitor fcm in mMonitors)
            {
                // Monitors are never stopped or removed when their last subscriber leaves, so the
                // watcher and its thread keep running.
                if (fcm.RemoveSubscriber(fcsi))
                {
                    return true;
                }
            }
            //failed , subscriber not found
            //this could happen if the subscription failed.
            return false;
        }
        /// <summary>
        /// Instance method with no body; the manager is used only through its static members.
        /// </summary>
        public void Start()
        {
        }
    }

    //file system change event
    public class FSEvent
    {
        //ctor
        public FSEvent(FolderChangeMonitor fcm, 
                        WatcherChangeTypes changeType,
                        string fullPath,
                        string name)
        {
            // Plain events leave both old values null.
            m_Type = changeType;
            m_FullPath = fullPath;
            m_Name = name;
            m_OldFullPath = null;
            m_OldName = null;
            mFCM = fcm;
        }
        //ctor with old single
        public FSEvent(FolderChangeMonitor fcm,
                        WatcherChangeTypes changeType, 
                        string fullPath, 
                        string name, 
                        string soldPath, 
                        string soldName)
        {
            m_Type = changeType;
            m_FullPath = fullPath;
            m_Name = name;
            // For renames the old path and name come from RenamedEventArgs.
            m_OldFullPath = soldPath;
            m_OldName = soldName;
            mFCM = fcm;
        }
        //change type
        public WatcherChangeTypes ChangeType
        {
            get
            {
                return m_Type;
            }
        }
        //full path
        public string FullPath
        {
            get
            {
                return m_FullPath;
            }
        }
        //name
        public string Name
        {
            get
            {
                return m_Name;
            }
        }
        //old path
        public string OldFullPath
        {
            get
            {
                return m_OldFullPath;
            }
        }
        //old name
        public string OldName
        {
            get
            {
                return m_OldName;
            }
        }
        //handle the event
        public void HandleEvent()
        {
            // Sends the event to every subscriber of the monitor that created it, skipping the
            // queue and the duplicate merging.
            mFCM.HandleEvent(this);
        }
        private WatcherChangeTypes m_Type;
        private string m_FullPath;
        private string m_Name;
        private string m_OldFullPath;
        private string m_OldName;
        private FolderChangeMonitor mFCM;
    }
}
