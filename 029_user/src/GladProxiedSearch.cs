/*
 * Wraps calls to the search indexer on the hosts manager service, which keeps a document index per
 * domain and user up to date and queries it. Each method opens a new HostsMgrClient in a using
 * block, forwards its arguments, and turns any exception into a Trace line plus false or null.
 * ProcessFileChange is the dispatcher: it maps a file-system action name onto the matching index
 * call. Search turns the service's tab-separated text reply into result nodes. Loading the class
 * also raises the process-wide HTTP connection limit.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;


namespace user
{
    /// <summary>
    /// Implement the Searching Object Model
    /// </summary>
    public class GladProxiedSearch
    {
        /// <summary>
        /// The static initializer runs SetConnectionLimit once, when the class is first used, so
        /// the raised limit applies before any client call is made here.
        /// </summary>
        private static int CurrentConnectionLimit = SetConnectionLimit();

        /// <summary>
        /// Sets ServicePointManager.DefaultConnectionLimit, which applies to every HTTP endpoint
        /// the process connects to later, not only to this class. Returns the limit actually in
        /// effect, or 0 if setting it throws.
        /// </summary>
        private static int SetConnectionLimit()
        {

            try
            {
                ServicePointManager.DefaultConnectionLimit = 1000;
                return ServicePointManager.DefaultConnectionLimit;

            }
            catch (Exception)
            {

            }
            return 0;
        }
        public static bool SearchDomainExist(Guid DomainId, Guid UserId)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.SearchDomainExist(DomainId, UserId);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]SearchDomainExist,ex:" + DomainId.ToString() + ","
                    + UserId + "," + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The Action string is compared with enum member names using case-sensitive equality. Any
        /// other action returns false. The Guid constructors run outside any try block, so a
        /// malformed DomainId or UserId throws FormatException to the caller. Desc carries the size
        /// for uploads and the new name for rename and move.
        /// </summary>
        public static bool ProcessFileChange(string DomainId, string UserId, string Action, string FileName, string Desc)
        {
            if (Action == FileSysOperationType.deletefile.ToString())
            {
                return GladProxiedSearch.DeleteDocument(new Guid(DomainId), new Guid(UserId), FileName);
            }
            else if (Action == FileSysOperationType.UPLOAD_FILE.ToString())
            {
                return GladProxiedSearch.AddOrUpdateDocument(new Guid(DomainId), new Guid(UserId), FileName, Desc);
            }
            else if (Action == FileSysOperationType.RENAME_ITEM.ToString())
            {
                return GladProxiedSearch.RenameDocuments(new Guid(DomainId), new Guid(UserId), FileName, Desc);
            }
            else if (Action == FileSysOperationType.MOVE_ITEM.ToString())
            {
                return GladProxiedSearch.MoveDocuments(new Guid(DomainId), new Guid(UserId), FileName, Desc);
            }
            else if (Action == FileSysOperationType.CLEAR_USER_QUOTA.ToString())
            {
               // Clearing a quota removes the "LastIndexTime" entry from the "acct_info" settings,
               // keyed by the domain id alone. UserId plays no part here.
               return ClusterSettings.DeleteUserSetting(new Guid(DomainId), "LastIndexTime", "acct_info", null);
            }

            return false;
        }

        /// <summary>
        /// Size is passed to the service as the string it was given. Whether the document is added
        /// or updated is decided by the service.
        /// </summary>
        public static bool AddOrUpdateDocument(Guid DomainId, Guid UserId, string FullPath, string Size)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.AddOrUpdateDocument(DomainId, UserId, FullPath, Size);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]AddOrUpdateDocument,ex:" + DomainId.ToString() + ","
                    + UserId + "," + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// FullPath is the current path and NewName the replacement name. Both are forwarded
        /// unchanged.
        /// </summary>
        public static bool RenameDocuments(Guid DomainId, Guid UserId, string FullPath, string NewName)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.RenameDocuments(DomainId, UserId, FullPath, NewName);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]RenameDocuments,ex:" + DomainId.ToString() + ","
                    + UserId + "," + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// The result is false both when the service reports failure and when the call throws.
        /// </summary>
        public static bool DeleteDocument(Guid DomainId, Guid UserId, string FullPath)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.DeleteDocument(DomainId, UserId, FullPath);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]DeleteDocument,ex:" + DomainId.ToString() + ","
                    + UserId + "," + ex.Message);
            }

            return false;
        }

        public static bool MoveDocuments(Guid DomainId, Guid UserId, string FullPath, string NewName)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.MoveDocuments(DomainId, UserId, FullPath, NewName);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]MoveDocuments,ex:" + DomainId.ToString() + ","
                    + UserId + "," + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Not reached from ProcessFileChange. Callers invoke it directly for folder moves.
        /// </summary>
        public static bool MoveFolderFiles(Guid DomainId, Guid UserId, string FullPath, string NewName)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    return hostMgr.MoveFolderFiles(DomainId, UserId, FullPath, NewName);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]MoveFolderFiles,ex:" + DomainId.ToString() + ","
                    + UserId + "," + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Lines in the reply are split on '\n' and fields on '\t'. A line is used only if it has
        /// exactly five fields: name, full path, score, last modified and size.
        /// </summary>
        public static List<GladSearchResultNode> Search(Guid DomainId, Guid UserId,
            string Field, string Filter,
            int StartPosition, int PageCount)
        {
            try
            {
                using (HostsMgrClient hostMgr = new HostsMgrClient())
                {
                    string result = hostMgr.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount);
                    if (result == null) return null;

                    List<GladSearchResultNode> ret = new List<GladSearchResultNode>();

                    string[] list = result.Split(new char[] { '\n' });

                    foreach (string entry in list)
                    {
                        GladSearchResultNode node = new GladSearchResultNode();

                        string[] items = entry.Split(new char[] { '\t' });
                        if (items.Length != 5) continue;

                        node.Name = items[0];
                        node.FullPath = items[1];
                        // TryParse leaves f at 0 when the score text does not parse in the current
                        // culture. For example, "1.5" gives 1.5, while "n/a" gives 0 and the node
                        // is still added.
                        Single f = 0; Single.TryParse(items[2], out f);
                        node.Score = f;
                        node.LastModified = items[3];
                        node.Size = items[4];

                        ret.Add(node);
                    }

                    return ret;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Indexer]Search,ex:" + DomainId.ToString() + "," + UserId + "," + ex.Message);
            }

            return null;
        }
    }
}
