using System.Collections.Generic;

namespace PelleNex
{
    /// <summary>
    /// Keeps the cache state changes of cloud drive items (the FCB states), so the file browser can
    /// fetch the badge changes of the folders it shows (/clientfs/getbadgechanges).
    /// </summary>
    public class BadgeMonitor
    {
        private Dictionary<string, uint> mChanges = new Dictionary<string, uint>(System.StringComparer.OrdinalIgnoreCase);
        private bool mStarted = false;

        public void StartMonitoring()
        {
            lock (mChanges)
            {
                mStarted = true;
            }
        }

        public void AddChange(string FullPath, uint State)
        {
            lock (mChanges)
            {
                if (mStarted)
                    mChanges[FullPath] = State;
            }
        }

        //returns and forgets the changes of items inside the given folders
        public Dictionary<string, uint> CollectBadgeChanges(List<string> Containers)
        {
            Dictionary<string, uint> result = new Dictionary<string, uint>();
            lock (mChanges)
            {
                foreach (string path in new List<string>(mChanges.Keys))
                {
                    string container = CloudPath.GetContainer(path);
                    if (Containers == null || Containers.Exists(c => string.Compare(c.TrimEnd('/'), container.TrimEnd('/'), true) == 0))
                    {
                        result[path] = mChanges[path];
                        mChanges.Remove(path);
                    }
                }
            }
            return result;
        }
    }
}
