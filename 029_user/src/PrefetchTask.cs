/*
 * Fills the group cache in the background: DoWork searches the GladLDAP connection for group
 * objects across the subtree and passes each result's DirectoryEntry to GladGroupCache.AddGroup. A
 * result that fails to load is skipped. DoWork returns true on every path, including a null or
 * failed search.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;

namespace user
{
    public class PrefetchTask : IAsyncTaskQueueItem
    {
        private GladLDAP m_ldap = null;
        public PrefetchTask(GladLDAP ldap)
        {
            m_ldap = ldap;
        }

        public bool DoWork()
        {
            String strFilter = "(objectCategory=group)";
            try
            {
                // The using block disposes the result collection once every entry has been handed
                // to the cache.
                using (SearchResultCollection src = m_ldap.Search(strFilter, SearchScope.Subtree, 500))
                {
                    if (null == src)
                        return true;

                    foreach (SearchResult sr in src)
                    {
                        try
                        {
                            DirectoryEntry dirent = sr.GetDirectoryEntry();
                            GladGroupCache.AddGroup(dirent);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return true;
        }
    }
}
