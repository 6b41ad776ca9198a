/*
 * Routes file search, change logging and index updates either to the database-backed file index or
 * to a fallback. When GladDBFiles.m_Enabled is set, search, change processing and indexing go to
 * GladDBFiles. Otherwise search goes through GladProxiedSearch, indexing goes through GladSearch
 * only in an installed app, and change processing reports false. The change-log helpers optionally
 * update the index first and then write the log entry in every case.
 */
using System;
using user;
using System.Diagnostics;

using System.Data.SqlClient;
using System.Collections.Generic;

using Amazon.S3;
using Amazon.S3.Model;
//
namespace user
{
    public class GladFileMgr
    {
        /// <summary>
        /// Without the database index, only extension filters are passed on: "*.pdf" becomes "pdf",
        /// "*abc" returns null, and a filter with no leading asterisk goes through unchanged.
        /// </summary>
        public static List<GladSearchResultNode> Search(Guid DomainId, Guid UserId, string Field, string Filter,int StartPosition, int PageCount)
        {
            if(GladDBFiles.m_Enabled)
                return GladDBFiles.Search(DomainId, UserId, Field, Filter, StartPosition, PageCount);

            //We only support file extension search for proxied search 
            //If search starts with *., strip it, indicating file extension search
            if (Filter.StartsWith("*"))
            {
                if (Filter.StartsWith("*."))
                    Filter = Filter.Substring(2);
                else
                    return null;
            }

            return GladProxiedSearch.Search(DomainId, UserId, Field, Filter,StartPosition,PageCount);
        }
        
        /// <summary>
        /// The index update uses the resolved user and file name. Its result is ignored, so the
        /// return value reflects only the log write.
        /// </summary>
        public static bool AddChangeLogEntry(string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP, string HostId, bool IndexFile)
        {
            Trace.WriteLine("[GladDBFileChangeLog]AddChangeLogEntry:" + UserName + "," + FileName + "," + IndexFile.ToString());

            if(IndexFile)
                ProcessFileChange(DomainId, ResolvedUserId, Action, ResolvedFileName, Desc);

            return GladDBFileChangeLog.AddChangeLogEntry(DomainId, UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP, HostId);
        }

        /// <summary>
        /// Works like AddChangeLogEntry but hands LogTime to the log, so the entry carries the
        /// given time.
        /// </summary>
        public static bool AddChangeLogEntryWithLogTime(string DomainId, string UserName, string UserId, string Action, string FileName, string ResolvedUserId, string ResolvedFileName, string Desc, string ClientIP, string HostId, bool IndexFile, DateTime LogTime)
        {
            Trace.WriteLine("[GladDBFileChangeLog]AddChangeLogEntryWithLogTime:" + UserName + "," + FileName + "," + IndexFile.ToString());

            if (IndexFile)
                ProcessFileChange(DomainId, ResolvedUserId, Action, ResolvedFileName, Desc);

            return GladDBFileChangeLog.AddChangeLogEntryWithLogTime(DomainId, UserName, UserId, Action, FileName, ResolvedUserId, ResolvedFileName, Desc, ClientIP, HostId,LogTime);
        }

        /// <summary>
        /// Returns false without any index change when the database index is disabled.
        /// </summary>
        public static bool ProcessFileChange(string DomainId, string UserId, string Action, string FileName, string Desc)
        {
            Trace.WriteLine(String.Format("[FileIndex][FileMgr][ProcessFileChange]{0},{1}", Action, FileName));

            if (GladDBFiles.m_Enabled)
                return GladDBFiles.ProcessFileChange(DomainId, UserId, Action, FileName, Desc);
            else
            {
                Trace.WriteLine(string.Format("[FileIndex][FileMgr][ProcessFileChange]{0},{1}, not enabled", Action, FileName));
                return false;
            }
        }
    }

    public class GladIndexer
    {
        /// <summary>
        /// Uses the database index when enabled. Otherwise, and only in an installed app, it
        /// creates the search domain if missing before resetting. It returns false when creation
        /// fails or neither backend applies.
        /// </summary>
        public static bool ResetIndex(Guid DomainId, Guid UserId)
        {
            if (GladDBFiles.m_Enabled)
            {
                return GladDBFiles.ResetIndex(DomainId, UserId);
            }

            if (TallanorCloud.IsInstalledApp())
            {
                if (GladSearch.SearchDomainExist(DomainId, UserId) == false)
                {
                    if (GladSearch.CreateSearchDomain(DomainId, UserId) == false)
                    {
                        return false;
                    }
                }

                return GladSearch.ResetIndex(DomainId, UserId);
            }
            
            return false;
        }
        
        /// <summary>
        /// Uses the same backend choice as ResetIndex, without creating a search domain first.
        /// </summary>
        public static bool AddOrUpdateFileNodeDocument(Guid DomainId, Guid UserId, FileNode fn, string FullPath)
        {
            if (GladDBFiles.m_Enabled)
            {
                return GladDBFiles.AddOrUpdateFileNodeDocument(DomainId, UserId, fn, FullPath);
            }

            if (TallanorCloud.IsInstalledApp())
            {
                return GladSearch.AddOrUpdateFileNodeDocument(DomainId, UserId, fn, FullPath);
            }

            return false;
        }
    }
}
