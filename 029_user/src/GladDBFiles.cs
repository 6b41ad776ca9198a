/*
 * Keeps a per-user index of file paths in the xaf_Files table and searches it, on SQL Server,
 * MySQL or Postgres. File-system events enter through ProcessFileChange, which turns creates,
 * uploads, deletes, renames, moves and copies into row inserts, deletes and updates. The search
 * methods turn wildcard filters into LIKE queries with TOP or LIMIT paging, and
 * GetFilesFromDataTable maps the result rows to GladSearchResultNode objects. Rows store paths
 * without a leading slash and ids in lower case, and PathHash holds a hash of each row's parent
 * folder so GetFolderFiles can find direct children. The shared m_Enabled flag is set when the
 * type is first used; the insert methods check it before writing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace user
{
    /// <summary>
    /// Derives from GladLogginDB. The unqualified CreateDBCmd, AddParameter, GetData,
    /// ExecuteNonQuery and SetDBCommandTimeOut calls resolve through that base chain, and every
    /// member here is static.
    /// </summary>
    public class GladDBFiles : GladLogginDB
    {
        /// <summary>
        /// With no access modifier this constructor is private, so nothing outside can create an
        /// instance and callers use the static members only.
        /// </summary>
        GladDBFiles()
        {

        }

        public static void InitializeSchema()
        {
            // The schema manager is built on the shared m_Database connection from the base class,
            // so it must be ready before this runs.
            GladDBSchemaMgr mgr = new GladDBSchemaMgr(m_Database);
            // create all schema related tables.
            mgr.InitializeFileIndexTable();
        }

        /// <summary>
        /// Returns true when xaf_Files is present. If the table is missing, it runs
        /// InitializeSchema and checks once more, so a failed creation gives false rather than a
        /// loop.
        /// </summary>
        public static bool TableExists()
        {
            // VerifyDBVer runs before the table check on every call, including the one made by the
            // m_Enabled initializer.
            VerifyDBVer();

            if (TableExists("xaf_Files"))
                return true;

            // Creation is tried only after the first check fails, so an existing table is never
            // touched here.
            InitializeSchema();

            // try once
            return TableExists("xaf_Files");
        }

        // first time we had "yn_file_time" index. but then we need DBA right to drop "yn_file_time".
        // but to design for lower end, move forward, we use another index name to avoid the DBA right.
        // future, if we find that we don't need DBA after reset, then we drop this index at initialize.
        // for reset index, we limit lastmodify to beginging, so it would not return too many records.
        // but sort by lastmodify could cause performance issues as well.
        public static bool CreateNewIndex()
        {
            // An existing file_time index makes this a no-op that still reports true.
            if (IndexExists("xaf_Files", "file_time"))
                return true;

            // SQL Server gets bracketed names and the dbo schema; every other database type gets
            // the plain statement. Both build an ascending index on LastModify.
            if (GladLogginDB.DBType == DatabaseType.sqlserver)
            {
                GladLogginDB.ExecuteCmd("CREATE NONCLUSTERED INDEX [file_time] ON [dbo].[xaf_Files] (" +
                                        "\t[LastModify] ASC)");
            }
            else
            {
                GladLogginDB.ExecuteCmd("CREATE  INDEX file_time ON xaf_Files (" +
                                        "\tLastModify ASC)");
            }
            // There is no try block here, so a failing CREATE INDEX throws to the caller instead
            // of returning false.
            return true;
        }

        /// <summary>
        /// Deletes every row of one user, whatever folder it is in. True means the statement ran
        /// without an exception, not that any rows were removed.
        /// </summary>
        public static bool ResetIndex(Guid DomainId, Guid UserId)
        {
            try
            {
                string sql = "DELETE From xaf_Files WHERE UserId=@UserID ";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    // Ids are lowercased because the inserts store them that way, and the WHERE
                    // match depends on both sides agreeing.
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());

                    ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes rows whose LastModify is older than the cutoff, over all users. Errors are
        /// traced and turned into false.
        /// </summary>
        public static bool PurgeRecords(int DaysOld)
        {
            try
            {
                string sql = "DELETE FROM xaf_Files WHERE  (LastModify<@TimeStamp)";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    SetDBCommandTimeOut(cmd, 6400);

                    // The cutoff is local now minus DaysOld days. For example, DaysOld 30 removes
                    // rows last changed more than 30 days ago, and 0 removes everything older than
                    // this moment.
                    DateTime TimeStamp = DateTime.Now.AddDays((0 - DaysOld));

                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "TimeStamp", TimeStamp);

                    ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
                return false;
            }
        }

        #region Static

        /// <summary>
        /// Applies one file-system event to the index. Action is compared with the string form of
        /// FileSysOperationType values, and Desc carries the size, new name or target depending on
        /// the action. Create and upload return the insert result, delete and rename return their
        /// own results, and move and copy run their updates and then fall through to false.
        /// </summary>
        public static bool ProcessFileChange(string DomainId, string UserId, string Action, string FileName, string Desc)
        {
            Trace.WriteLine(string.Format("[FileIndex][ProcessFileChange]{0},{1}", Action, FileName));
            // Create and upload are handled before the prefix strip below, so their paths keep any
            // leading GUID folder.
            if (Action == FileSysOperationType.FOT_CreateFile.ToString() || Action == FileSysOperationType.FOT_FileUploaded.ToString())
            {
                // A path under "g_trashbin/" first has its trash entry deleted. The 11-character
                // prefix is then cut, so "g_trashbin/docs/a.txt" is indexed again as "docs/a.txt".
                if (FileName.StartsWith("g_trashbin/"))
                {
                    //remove it.
                    DelFileEntry(UserId, FileName);

                    // process again with real name.
                    FileName = FileName.Substring(11);
                }

                // Desc holds the size as text. A value that doesn't parse leaves filesize at 0,
                // and the entry is still added.
                long filesize = 0;
                long.TryParse(Desc, out filesize);

                return AddFileEntry(DomainId, UserId, FileName, filesize);
            }

            // The prefix is 36 GUID characters plus a slash, which is why Substring(37) leaves the
            // path after it.
            if (FileName.StartsWith("69FCD26E-63FF-4E11-814A-518774F26F12/"))
            {
                FileName = FileName.Substring(37); //remove kb id
            }

            if (Action == FileSysOperationType.deletefile.ToString())
            {
                return DelFileEntry(UserId, FileName);
            }

            if (Action == FileSysOperationType.deletefolder.ToString())
            {
                return DelFolderEntry(UserId, FileName);
            }

            // Desc is just the new leaf name, so it is joined to the old parent folder. For
            // example, "docs/a.txt" with Desc "b.txt" gives "docs/b.txt", and "a.txt" with no
            // slash gives "b.txt".
            if (Action == FileSysOperationType.FOT_RenameFile.ToString())
            {
                string NewName;
                int pos = FileName.LastIndexOf('/');
                if (pos == -1)
                {
                    NewName = Desc;
                }
                else
                {
                    NewName = FileName.Substring(0, pos + 1) + Desc;
                }
                return RenameItem(DomainId, UserId, FileName, NewName);
            }

            // For a folder rename, Desc already holds the full new path and is passed through
            // unchanged.
            if (Action == FileSysOperationType.FOT_RenameFolder.ToString())
            {
                return RenameItem(DomainId, UserId, FileName, Desc);
            }

            // A move runs in two steps. It first renames direct children found by the
            // parent-folder hash, then hands deeper entries to RenameFolder.
            if (Action == FileSysOperationType.movefolderfiles.ToString())
            {
                {
                    // GetFolderFiles matches only on PathHash, so unrelated paths with the same
                    // hash can come back. The StartsWith test below drops them.
                    List<GladSearchResultNode> Nodes = GetFolderFiles(new Guid(UserId), FileName);
                    if (Nodes != null)
                    {
                        string NewPath = Desc;

                        // Desc may be "source:target"; when it splits into exactly two parts, only
                        // the target after the colon is kept. Otherwise the whole of Desc is the
                        // new path.
                        string[] Params = Desc.Split(':');
                        if (Params.Length == 2)
                            NewPath = Params[1];

                        foreach (GladSearchResultNode node in Nodes)
                        {
                            // Each direct child keeps its leaf name under the new folder. For
                            // example, "docs/a.txt" moved with NewPath "arch" becomes
                            // "arch/a.txt".
                            if (node.FullPath.StartsWith(FileName))
                            {
                                RenameSingleItem(DomainId, UserId, node.FullPath, NewPath + "/" + node.Name);
                            }
                        }

                        // Entries deeper below the moved folder keep their tail under NewPath.
                        RenameFolder(DomainId, UserId, FileName, NewPath);
                    }
                }
            }

            // A copy adds new entries only for the direct children found by hash, each recorded
            // with size 0. The source rows and deeper entries are left as they are.
            if (Action == FileSysOperationType.copyfolderfiles.ToString())
            {
                //File copied,/69FCD26E-63FF-4E11-814A-518774F26F12/api0test2/v17.tif,/69FCD26E-63FF-4E11-814A-518774F26F12/api0test3:/69FCD26E-63FF-4E11-814A-518774F26F12/api0test3/v17.tif

                List<GladSearchResultNode> Nodes = GetFolderFiles(new Guid(UserId), FileName);
                if (Nodes != null)
                {
                    string NewPath = Desc;

                    string[] Params = Desc.Split(':');
                    if (Params.Length == 2)
                        NewPath = Params[1];

                    // The leading slash is removed here, after the folder lookup, so the
                    // StartsWith test compares against the stored slash-less paths.
                    if (FileName.StartsWith("/"))
                        FileName = FileName.Substring(1);

                    foreach (GladSearchResultNode node in Nodes)
                    {
                        if (node.FullPath.StartsWith(FileName))
                        {
                            AddFileEntry(DomainId, UserId, NewPath + "/" + node.Name, 0);
                        }
                    }
                }
            }

            // Unmatched actions, as well as completed moves and copies, reach this return.
            return false;
        }

        // Rename Item in DB Index.
        public static bool RenameItem(string DomainId, string UserId, string OldName, string NewName)
        {
            //first get all subfiles
            List<GladSearchResultNode> Nodes = GetFolderFiles(new Guid(UserId), OldName);
            // OldName is treated as a folder when at least one row has it as its parent hash.
            // Otherwise it is renamed as a single row. A folder with no indexed children therefore
            // takes the single-row path.
            if (Nodes != null)
            {
                if (Nodes.Count > 0)
                {
                    //this is a folder.
                    return RenameFolder(DomainId, UserId, OldName, NewName);
                }
            }

            return RenameSingleItem(DomainId, UserId, OldName, NewName);
        }

        /// <summary>
        /// Moves one row to a new path. It recomputes the leaf name and parent hash from NewName
        /// and stamps LastModify with the current time. OldName is matched exactly as given and is
        /// not slash-stripped.
        /// </summary>
        public static bool RenameSingleItem(string DomainId, string UserId, string OldName, string NewName)
        {
            string LastName;
            string PathNoName = "";

            // The leading slash is cut so the stored path and its hash match the form used by the
            // inserts.
            if (NewName.StartsWith("/"))
                NewName = NewName.Substring(1);

            // The last slash splits the leaf from its parent. For example, "/docs/a/b.txt" becomes
            // "docs/a/b.txt", with leaf "b.txt" and parent "docs/a" for PathHash.
            int pos = NewName.LastIndexOf('/');
            if (pos == -1)
            {
                LastName = NewName;
                PathNoName = "";
            }
            else
            {
                LastName = NewName.Substring(pos + 1);
                PathNoName = NewName.Substring(0, pos);
            }

            try
            {
                // The WHERE clause matches on UserId and FullPath.
                string sql = "UPDATE xaf_Files SET FullPath=@FullPath1, FileName=@FileName, PathHash=@PathHash, LastModify=@LastModify WHERE UserId=@UserId AND FullPath=@FullPath";

                // True only means no exception was thrown; an OldName that matches no row still
                // reports success.
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "FullPath1", NewName);
                    AddParameter(cmd, "FileName", LastName);
                    AddParameter(cmd, "PathHash", GetStringHash(PathNoName));
                    AddParameter(cmd, "FullPath", OldName);
                    AddParameter(cmd, "UserId", UserId.ToLower());
                    // The rename counts as a change, so the row moves to the top of the
                    // LastModify-ordered results.
                    AddParameter(cmd, "LastModify", DateTime.Now);

                    ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites every row below OldFolder by swapping the folder prefix, then calls
        /// RenameSingleItem on each. It reports false even when rows were renamed, and exceptions
        /// are only traced.
        /// </summary>
        public static bool RenameFolder(string DomainId, string UserId, string OldFolder, string NewFodler)
        {
            try
            {
                // Appending "/%" selects entries strictly inside the folder, so a row whose path
                // is exactly OldFolder is not matched.
                string Pattern = OldFolder + "/%";
                string sql = "SELECT *  FROM xaf_Files  where (UserId=@UserId) AND (FullPath LIKE @Pattern)";
                DbCommand cmd = CreateDBCmd(sql);
                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToLower());
                    AddParameter(cmd, "Pattern", Pattern);

                    DataTable dt = GetData(cmd);

                    List<GladSearchResultNode> Nodes = GetFilesFromDataTable(dt);
                    if (Nodes != null)
                    {
                        foreach (GladSearchResultNode node in Nodes)
                        {
                            // The tail after the old prefix is kept. For example, OldFolder
                            // "docs", new folder "arch" and row "docs/a/b.txt" give tail
                            // "/a/b.txt" and the new path "arch/a/b.txt".
                            string NewName = node.FullPath.Substring(OldFolder.Length);
                            NewName = NewFodler + NewName;
                            RenameSingleItem(DomainId, UserId, node.FullPath, NewName);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Looks up one row by exact path and returns it, or null when no row exists. FileName is
        /// not slash-stripped, so it must already be in the stored form without a leading slash.
        /// </summary>
        public static GladSearchResultNode GetFileEntry(string UserId, string FileName)
        {
            string sql = "SELECT *  FROM xaf_Files  where UserId=@UserId AND FullPath=@FileName";
            DbCommand cmd = CreateDBCmd(sql);
            using (cmd)
            {
                // The timeout is set on the command before GetData runs it. GetFileFromDataTable
                // reads only the first row that comes back.
                AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                AddParameter(cmd, "FileName", FileName);

                SetDBCommandTimeOut(cmd, 60);

                DataTable dt = GetData(cmd);

                return GetFileFromDataTable(dt);
            }
        }

        // asure 'PathHash' index
        public static bool DelFolderEntry(string UserId, string FileName)
        {
            // Deletes the entry for the path itself through the retrying DelFileEntry, then every
            // row whose path starts with the folder and a slash. The second step's result is what
            // is returned.
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);

            //first, remove files under the path
            DelFileEntry(UserId, FileName);

            // then subfolders
            try
            {
                string sql = "DELETE From xaf_Files WHERE UserId=@UserID AND FullPath LIKE @Pattern ";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "UserId", UserId.ToLower());
                    AddParameter(cmd, "Pattern", FileName + "/%");

                    ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the exact-path delete up to three times and stops at the first success. It returns
        /// false only when all three attempts threw.
        /// </summary>
        public static bool DelFileEntry(string UserId, string FileName)
        {
            for (int i = 0; i < 3; i++)
            {
                if (InternalDelFileEntry(UserId, FileName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes one row by user and exact path after dropping a leading slash. Deleting a row
        /// that doesn't exist still counts as success.
        /// </summary>
        public static bool InternalDelFileEntry(string UserId, string FileName)
        {
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);

            try
            {
                string sql = "DELETE From xaf_Files WHERE UserId=@UserID AND FullPath=@FullPath ";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "UserId", UserId.ToLower());
                    AddParameter(cmd, "FullPath", FileName);

                    ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts one row from a FileNode, taking LastModify and Size from the node instead of
        /// using now. There is no update step, and no 400-character length check like the one in
        /// InternalAddFileEntry.
        /// </summary>
        public static bool AddOrUpdateFileNodeDocument(Guid DomainId, Guid UserId, FileNode fn, string FileName)
        {
            // The index is switched off when the table couldn't be confirmed at type load, and
            // then nothing is written.
            if (m_Enabled == false)
                return false;

            string PathNoName = "";

            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);

            string LastName;
            int pos = FileName.LastIndexOf('/');
            if (pos == -1)
            {
                LastName = FileName;
                PathNoName = "";
            }
            else
            {
                LastName = FileName.Substring(pos + 1);
                PathNoName = FileName.Substring(0, pos);
            }

            try
            {
                string sql = "INSERT INTO xaf_Files(DomainId,UserId,FullPath,FileId, FileName, LastModify, PathHash, Size)" +
                             " VALUES(@DomainId,@UserId,@FullPath,@FileId, @FileName, @LastModify, @PathHash, @Size)";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "DomainId", DomainId.ToString().ToLower());
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "FullPath", FileName);
                    AddParameter(cmd, "FileId", Guid.NewGuid().ToString().ToLower());
                    AddParameter(cmd, "FileName", LastName);
                    // fn.LastModified is parsed with the current culture. Text that doesn't parse
                    // throws, and the catch turns that into false.
                    AddParameter(cmd, "LastModify", DateTime.Parse(fn.LastModified));
                    AddParameter(cmd, "PathHash", GetStringHash(PathNoName));
                    AddParameter(cmd, "Size", fn.Size);
                    ExecuteNonQuery(cmd);
                    return true;
                }
            }
            catch (System.Exception e) //mainly for duplicate record exist, ignore the error.
            {
                // An exception whose message contains "file_unique" means the row already exists.
                // It counts as success, so repeated events don't report failure.
                if (e.Message.Contains("file_unique"))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Skips all work when indexing is disabled, then tries the insert up to three times.
        /// Because a duplicate counts as success, a retry after an insert that actually went
        /// through still returns true.
        /// </summary>
        public static bool AddFileEntry(string DomainId, string UserId, string FileName, long Size)
        {
            if (m_Enabled == false)
                return false;

            // A path that fails the length check fails the same way on each of the three attempts.
            for (int i = 0; i < 3; i++)
            {
                if (InternalAddFileEntry(DomainId, UserId, FileName, Size))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the PathHash value from the UTF-8 bytes of a path by shifting left 5 bits and
        /// adding each byte. For example, "a" gives 97 and "ab" gives 97*32+98 = 3202.
        /// </summary>
        public static int GetStringHash(string s)
        {
            int iHash = 0;
            byte[] bts = Encoding.UTF8.GetBytes(s);
            foreach (byte b in bts)
            {
                // Bits shifted past bit 31 are lost. A byte seven or more places from the end is
                // shifted at least 35 bits and drops out completely, so the hash depends only on
                // the last seven bytes and different folders can share a value.
                iHash = iHash << 5;

                iHash += b;
            }
            return iHash;
        }

        // Note: mysql is not good dealing with 'like' wildcode. which would do a full table scan.
        // also when multiple languages is used, UTF8 string length could be more than 400.
        public static bool InternalAddFileEntry(string DomainId, string UserId, string FileName, long Size)
        {
            // Inserts one row stamped with the current time. It strips a leading slash, splits the
            // path into leaf and parent hash, and treats a "file_unique" error as an existing row.
            // Every exception is traced with the path.
            string PathNoName = "";

            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);

            string LastName;
            int pos = FileName.LastIndexOf('/');
            if (pos == -1)
            {
                LastName = FileName;
                PathNoName = "";
            }
            else
            {
                LastName = FileName.Substring(pos + 1);
                PathNoName = FileName.Substring(0, pos);
            }

            // The length check is on the slash-stripped path in characters, so a 400-character
            // path is refused before any database call.
            if (FileName.Length >= 400)
            {
                Trace.WriteLine("[FileIndex]path too long:" + FileName);
                return false;
            }

            try
            {
                string sql = "INSERT INTO xaf_Files(DomainId,UserId,FullPath,FileId, FileName, Size, LastModify, PathHash)"
                             + " VALUES(@DomainId,@UserId,@FullPath,@FileId, @FileName,@Size, @LastModify, @PathHash)";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "DomainId", DomainId.ToLower());
                    AddParameter(cmd, "UserId", UserId.ToLower());
                    AddParameter(cmd, "FullPath", FileName);
                    AddParameter(cmd, "FileId", Guid.NewGuid().ToString().ToLower());
                    AddParameter(cmd, "FileName", LastName);
                    AddParameter(cmd, "Size", Size);
                    // The insert time serves as LastModify, so newly indexed files sort first in
                    // the recent and search queries.
                    AddParameter(cmd, "LastModify", DateTime.Now);
                    AddParameter(cmd, "PathHash", GetStringHash(PathNoName));

                    ExecuteNonQuery(cmd);

                    return true;
                }
            }
            catch (System.Exception e) //mainly for duplicate record exist, ignore the error.
            {
                Trace.WriteLine("[FileIndex]ex:" + FileName + "," + e.ToString());
                // Other failures return false, which makes AddFileEntry try again.
                if (e.Message.Contains("file_unique"))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Runs a full-text search first and returns it if it found anything. Otherwise it runs a
        /// prefix LIKE search on the same field through SearchEx. Exceptions give an empty list,
        /// while a null prefix result is passed back as null.
        /// </summary>
        public static List<GladSearchResultNode> CombinedSearchEx(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount, long ChangeId, string adminid)
        {
            List<GladSearchResultNode> Nodes;

            try
            {
                Trace.WriteLine("[FSSearch][dbfiles][newcombined]" + Filter);
                // we search the begging from file_name from domain files.
                Nodes = GladReadOnlyLogginDB.FullTextSearch(UserId.ToString().ToLower(), adminid.ToLower(), Filter, PageCount);
                // A null or empty full-text result is not final; it only moves the search on to
                // the LIKE query.
                if (Nodes != null && Nodes.Count != 0)
                {
                    Trace.WriteLine("[FSSearch][dbfiles][FullText]" + Filter + "," + Nodes.Count);
                    return Nodes;
                }
                Trace.WriteLine("[FSSearch][dbfiles][newcombined][beginging]" + Filter);

                // With a non-empty filter the added "%" keeps the pattern from starting with "%",
                // so SearchEx's MySQL full-text branch does not send it back here.
                Nodes = SearchEx(DomainId, UserId, Field, Filter + "%", StartPosition, PageCount, ChangeId);
                if (Nodes == null)
                {
                    Trace.WriteLine("[FSSearch][dbfiles][newcombined][beginging]null results" + Filter);
                    return Nodes;
                }

                Trace.WriteLine("[FSSearch][dbfiles][newcombined][beginging]" + Filter + "," + Nodes.Count);

                return Nodes;
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("FSSearch][dbfiles][newcombined][exe]" + Filter + "," + e.ToString());
            }

            // Reached only after an exception, so the caller gets an empty list rather than null.
            return new List<GladSearchResultNode>();
        }

        ///
        /// In  Com environment, Search need more resource because SqlServer/MySQL could not search
        /// nested key words, (%word%),(%word) well. Make it worse if Filter=*.*.
        /// So here we do ending (%word) search first, followed by beginning (word%) search,
        /// and a full text search only when both come back empty.
        /// Combine the search results into returning search list to the caller.
        /// 
        public static List<GladSearchResultNode> CombinedSearchExOld(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount, long ChangeId, string adminid)
        {
            // Nodes gathers the results of each stage in order: suffix matches, then prefix
            // matches, then full-text hits only if both LIKE searches found nothing. A name that
            // matches both patterns appears twice, and the list can grow to twice PageCount.
            List<GladSearchResultNode> Nodes, Nodes2;
            try
            {
                Trace.WriteLine("[FSSearch][dbfiles]combied-1:" + Filter);
                Nodes = SearchEx(DomainId, UserId, Field, "%" + Filter, StartPosition, PageCount, ChangeId);
                Trace.WriteLine("[FSSearch][dbfiles]combied-2, done:" + Filter);
                // searching at end is full.
                if (Nodes != null && Nodes.Count >= PageCount)
                {
                    Trace.WriteLine("[FSSearch][dbfiles]ending is full:" + Filter);
                    return Nodes;
                }
                if (Nodes == null)
                {
                    Nodes = new List<GladSearchResultNode>();
                    Trace.WriteLine("[FSSearch][dbfiles]ending, no result:" + Filter + "," + Nodes.Count);
                }
                else
                {
                    Trace.WriteLine("[FSSearch][dbfiles]ending:" + Filter + "," + Nodes.Count);
                }

                Trace.WriteLine("[FSSearch][dbfiles]combied, before search beginging:" + Filter);

                // The prefix search runs with the same PageCount, and its rows are added after the
                // suffix rows.
                Nodes2 = SearchEx(DomainId, UserId, Field, Filter + "%", StartPosition, PageCount, ChangeId);
                if (Nodes2 != null)
                {
                    foreach (GladSearchResultNode node in Nodes2)
                        Nodes.Add(node);
                }

                // begging is not empty
                if (Nodes.Count > 0)
                {
                    Trace.WriteLine("[FSSearch][dbfiles]beinging is full:" + Filter);
                    return Nodes;
                }

                Trace.WriteLine("[FSSearch][dbfiles]beging is empty:" + Filter);
                // Full text runs only when both LIKE searches came back empty. A null result here
                // leaves the empty list to be returned.
                Nodes2 = GladReadOnlyLogginDB.FullTextSearch(UserId.ToString().ToLower(), adminid.ToLower(), Filter, PageCount);
                if (Nodes2 != null)
                {
                    foreach (GladSearchResultNode node in Nodes2)
                        Nodes.Add(node);
                }

                // Reached with the combined list after every stage that ran. An exception at any
                // stage gives an empty list instead.
                return Nodes;
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[FSSearch][dbfiles][exe]" + Filter + "," + e.ToString());
            }

            return new List<GladSearchResultNode>();
        }

        // column names are pasted into the SQL text, so only plain identifiers are accepted.
        private static bool IsSafeColumnName(string Name)
        {
            // A null or empty name is refused, so a search on an unknown field returns null
            // instead of running.
            if (string.IsNullOrEmpty(Name))
                return false;

            foreach (char ch in Name)
            {
                // Only letters, digits and underscores pass. For example, "FileName" is accepted
                // and "FileName;--" is refused. char.IsLetterOrDigit also accepts non-Latin
                // letters.
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Main search across a user's rows and the domain admin's rows. It picks the SQL dialect
        /// from the database type and translates the filter's wildcards. Results are newest first,
        /// at most PageCount rows. Errors are traced and give null.
        /// </summary>
        public static List<GladSearchResultNode> SearchEx(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount, long ChangeId)
        {
            try
            {
                Trace.WriteLine("[FSSearch][SearchEx]" + UserId + "," + Field + "," + Filter);

                // Every non-tag query also matches rows owned by this admin id, so files indexed
                // under the domain admin appear in each user's search.
                string AdminId = GladCloudDomain.GetDomainAdminId(DomainId.ToString());

                // Tag searches go to GladDBFileTags and skip the field mapping and SQL below.
                if (Field == "tag")
                    return GladDBFileTags.SearchFilesByTag(UserId, Filter, AdminId);

                // The client field names are mapped to column names. Any other value is used as it
                // stands and must pass IsSafeColumnName.
                if (Field == "names")
                    Field = "FileName";
                else if (Field == "fullpaths")
                    Field = "FullPath";

                Trace.WriteLine("[FSSearch][SearchEx]" + UserId + "," + Field + "," + Filter + "," + AdminId);

                if (!IsSafeColumnName(Field))
                    return null;

                string BeingWith = "";
                string EndsWith = "";

                DbCommand cmd = null;

                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                {
                    Trace.WriteLine("[FSSearch][SearchEx][SQL]" + Filter + "," + GladReadOnlyLogginDB.CanFullTextSearch + "," + UserId + "," + AdminId + "," + Field);

                    // Underscores are prefixed with a backslash before "?" becomes "_", so only
                    // the translated characters stay single-character wildcards. For example,
                    // "a_b*.txt" becomes "a\_b%.txt".
                    Filter = Filter.Replace("_", "\\_").Replace("*", "%").Replace("?", "_").Trim();
                    cmd = CreateDBCmd("SELECT TOP " + PageCount + " *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND (" + Field + " LIKE @Pattern)  ORDER BY LastModify DESC ");
                }
                else
                {
                    Trace.WriteLine("[FSSearch][SearchEx][mysql]" + Filter + "," + GladReadOnlyLogginDB.CanFullTextSearch + "," + UserId + "," + AdminId + "," + Field);
                    // On the non-SQL Server path, a %word% filename search is handed to
                    // CombinedSearchEx with every "%" removed when full text is available.
                    if (GladReadOnlyLogginDB.CanFullTextSearch && Filter.StartsWith("%") && Filter.EndsWith("%") && Field == "FileName")
                    {
                        return CombinedSearchEx(DomainId, UserId, Field, Filter.Replace("%", ""), StartPosition, PageCount, ChangeId, AdminId);
                    }

                    // Postgres wraps both the column and the pattern in LOWER, so only this branch
                    // matches without regard to case.
                    if (GladLogginDB.DBSubType == DatabaseType.postgres)
                    {
                        Filter = Filter.Replace("_", "\\_").Replace("*", "%").Replace("?", "_").Trim();
                        cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND (LOWER(" + Field + ") LIKE LOWER(@Pattern))  ORDER BY LastModify DESC" + " LIMIT " + PageCount);
                    }
                    else
                    {
                        // On MySQL a %word% filter is split into a prefix pattern and a suffix
                        // pattern, and in this case "*" becomes "_". For example, "%report%" gives
                        // "report%" OR "%report", which finds names starting or ending with the
                        // word but not names that contain it only in the middle.
                        Filter = Filter.Replace("_", "\\_").Replace("?", "_");
                        if (Filter.StartsWith("%") && Filter.EndsWith("%"))
                        {
                            Filter = Filter.Replace("*", "_").Trim();
                            Filter = Filter.Trim(new Char[] { '%' });
                            BeingWith = Filter + "%";
                            EndsWith = "%" + Filter;

                            // this is for benently mysql 5.0, doesn't have FORCE INDEX.
                            // but for later versions of mysql, we should use it.
                            cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND (" + Field + " LIKE @BeginsWith OR " + Field + " LIKE @EndsWith)" +
                                             " ORDER BY LastModify DESC" + " LIMIT " + PageCount);
                        }
                        else
                        {
                            // Any other MySQL filter gets the usual translation of "*" to "%" and
                            // is used as a single pattern.
                            Filter = Filter.Replace("*", "%").Trim();
                            cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND (" + Field + " LIKE @Pattern)  ORDER BY LastModify DESC" +
                                           " LIMIT " + PageCount);
                        }
                    }
                }

                using (cmd)
                {
                    // All five parameters are bound whatever the branch. BeginsWith and EndsWith
                    // stay empty unless the MySQL prefix-or-suffix branch filled them.
                    AddParameter(cmd, "AdminId", AdminId.ToLower());
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "BeginsWith", BeingWith);
                    AddParameter(cmd, "EndsWith", EndsWith);
                    AddParameter(cmd, "Pattern", Filter);

                    SetDBCommandTimeOut(cmd, 60);

                    DataTable dt = GetData(cmd);

                    return GetFilesFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[FSSearch][dbfiles]excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Like SearchEx, but it also requires FullPath to lie below UnderPath. On databases other
        /// than SQL Server, a %word% filter goes to the full-text search scoped to that path.
        /// </summary>
        public static List<GladSearchResultNode> SearchExUnder(Guid DomainId, Guid UserId, string UnderPath, string Field, string Filter, int StartPosition, int PageCount, long ChangeId)
        {
            try
            {
                string AdminId = GladCloudDomain.GetDomainAdminId(DomainId.ToString());

                if (Field == "tag")
                    return GladDBFileTags.SearchFilesByTag(UserId, Filter, AdminId);

                if (Field == "names")
                    Field = "FileName";
                else if (Field == "fullpaths")
                    Field = "FullPath";

                Trace.WriteLine("[GetChanges]db:" + UserId);

                DateTime OldTime;

                // ChangeId is read as a DateTime tick count, and 0 means now.
                if (ChangeId == 0)
                    OldTime = DateTime.Now;
                else
                    OldTime = new DateTime(ChangeId);

                if (!IsSafeColumnName(Field))
                    return null;

                DbCommand cmd = null;

                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                {
                    Filter = Filter.Replace("_", "\\_").Replace("*", "%").Replace("?", "_").Trim();
                    cmd = CreateDBCmd("SELECT TOP " + PageCount +
                                     " *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND (" + Field + " LIKE @Pattern) AND (FullPath Like @UnderPath) ORDER BY LastModify DESC ");
                }
                else
                {
                    Filter = Filter.Replace("_", "\\_").Replace("*", "%").Replace("?", "_").Trim();
                    // The "%" signs are removed only after the escaping, so any backslash added
                    // before an underscore reaches the full-text call as well.
                    if (GladReadOnlyLogginDB.CanFullTextSearch && Filter.StartsWith("%") && Filter.EndsWith("%"))
                    {
                        return GladReadOnlyLogginDB.FullTextSearchUnder(UserId.ToString().ToLower(), AdminId.ToLower(), Filter.Replace("%", ""), PageCount, UnderPath);
                    }

                    // this is for benently mysql 5.0, doesn't have FORCE INDEX.
                    // but for later versions of mysql, we should use it.
                    cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND (" + Field + " LIKE @Pattern)  AND (FullPath Like @UnderPath) ORDER BY LastModify DESC" +
                                     " LIMIT " + PageCount);
                }

                Trace.WriteLine("[fssearch][searchex]" + cmd.CommandText);

                using (cmd)
                {
                    AddParameter(cmd, "AdminId", AdminId.ToLower());
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());

                    AddParameter(cmd, "Pattern", Filter);
                    // UnderPath gets "/%", so only entries strictly inside the folder match, never
                    // the folder's own row.
                    AddParameter(cmd, "UnderPath", UnderPath + "/%");
                    AddParameter(cmd, "OldTime", OldTime);

                    // This path-scoped query gets 300 instead of the 60 used by the other
                    // searches.
                    SetDBCommandTimeOut(cmd, 300);

                    DataTable dt = GetData(cmd);

                    return GetFilesFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[searchex], excep:" + e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Searches one user's own rows below a container folder. Unlike SearchEx, it leaves out
        /// the domain admin's rows, and for tags it passes the user id where the admin id would go.
        /// </summary>
        public static List<GladSearchResultNode> SearchInContainer(Guid DomainId, Guid UserId, string Container, string Field, string Filter, int StartPosition, int PageCount, long ChangeId)
        {
            try
            {
                // For a tag search the user's own id fills the admin argument, so tag results stay
                // within this user.
                if (Field == "tag")
                    return GladDBFileTags.SearchFilesByTag(UserId, Filter, UserId.ToString());

                if (Field == "names")
                    Field = "FileName";
                else if (Field == "fullpaths")
                    Field = "FullPath";

                Trace.WriteLine("[GetChanges]db:" + UserId);

                DateTime OldTime;

                if (ChangeId == 0)
                    OldTime = DateTime.Now;
                else
                    OldTime = new DateTime(ChangeId);

                if (!IsSafeColumnName(Field))
                    return null;

                DbCommand cmd = null;

                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                {
                    Filter = Filter.Replace("_", "\\_").Replace("*", "%").Replace("?", "_").Trim();
                    cmd = CreateDBCmd("SELECT TOP " + PageCount +
                                     " *  FROM xaf_Files  where (UserId=@UserId) AND (FullPath Like @FullPath) AND (" + Field + " LIKE @Pattern)  ORDER BY LastModify DESC ");
                }
                else
                {
                    Filter = Filter.Replace("_", "\\_").Replace("*", "%").Replace("?", "_").Trim();
                    {
                        // this is for benently mysql 5.0, doesn't have FORCE INDEX.
                        // but for later versions of mysql, we should use it.
                        cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId)  AND (FullPath Like @FullPath) AND (" + Field + " LIKE @Pattern)  ORDER BY LastModify DESC" +
                                         " LIMIT " + PageCount);
                    }
                }

                // A trailing "/%" is added to the container, or only "%" when the slash is already
                // there. Both the pattern and the filter keep their case.
                if (!Container.EndsWith("/"))
                    Container += "/%";
                else
                    Container += "%";

                // UserId is lowercased to match the stored ids. The container pattern and the
                // translated filter are bound without any case change.
                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "FullPath", Container);
                    AddParameter(cmd, "Pattern", Filter);
                    AddParameter(cmd, "OldTime", OldTime);

                    SetDBCommandTimeOut(cmd, 60);

                    DataTable dt = GetData(cmd);

                    return GetFilesFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        // sqlserver/mysql have different approach using "TOP"/"LIMIT" approach, mysql only does at end of query
        // sqlserver doesn't support mulit-rows select. so we use dynamic string here.
        public static List<GladSearchResultNode> Search(Guid DomainId, Guid UserId, string Field, string Filter, int StartPosition, int PageCount)
        {
            // Plain search of one user's rows with no admin rows and no underscore escaping. An
            // underscore in the filter therefore stays a single-character wildcard, and "*" and
            // "?" become "%" and "_".
            try
            {
                string AdminId = GladCloudDomain.GetDomainAdminId(DomainId.ToString());

                if (Field == "tag")
                    return GladDBFileTags.SearchFilesByTag(UserId, Filter, AdminId);

                if (Field == "names")
                    Field = "FileName";
                else if (Field == "fullpaths")
                    Field = "FullPath";

                // The translation runs before the column check, and a refused field returns null
                // without touching the database.
                Filter = Filter.Replace("*", "%").Replace("?", "_").Trim();

                if (!IsSafeColumnName(Field))
                    return null;

                DbCommand cmd = null;

                if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    cmd = CreateDBCmd("SELECT TOP " + PageCount +
                                     " *  FROM xaf_Files  where (UserId=@UserId) AND (" + Field + " LIKE @Pattern)AND" +
                                     "  (LastModify < @OldTime) ORDER BY LastModify DESC" +
                                     " LIMIT " + PageCount);
                else
                    cmd = CreateDBCmd("SELECT  *  FROM xaf_Files  where (UserId=@UserId) AND (" + Field + " LIKE @Pattern)" +
                        " ORDER BY LastModify DESC" +
                        " LIMIT " + PageCount);

                // Only UserId and Pattern are bound, and GetData returns at most PageCount rows,
                // newest first.
                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "Pattern", Filter);

                    DataTable dt = GetData(cmd);

                    return GetFilesFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns up to count rows last changed before the ChangeId instant, newest first. Passing
        /// the ticks of the oldest LastModify already seen gives the next older batch.
        /// </summary>
        public static List<GladSearchResultNode> GetRecentFiles(Guid Domainid, Guid UserId, int count, long ChangeId)
        {
            try
            {
                string AdminId = GladCloudDomain.GetDomainAdminId(Domainid.ToString());

                Trace.WriteLine("[GetChanges]db:" + UserId);

                DateTime OldTime;

                // A ChangeId of 0 means now, so the first call starts from the newest rows.
                if (ChangeId == 0)
                    OldTime = DateTime.Now;
                else
                    OldTime = new DateTime(ChangeId);

                DbCommand cmd = null;

                // When there is no admin id, or the user is the admin (compared without case),
                // only the user's rows are queried and no AdminId parameter is needed.
                if (AdminId == null || string.Compare(UserId.ToString(), AdminId, true) == 0)
                {
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                        cmd = CreateDBCmd("SELECT TOP " + count +
                                         " *  FROM xaf_Files  where (UserId=@UserId ) AND " +
                                         " (LastModify < @OldTime) ORDER BY LastModify DESC");
                    else
                        cmd = CreateDBCmd("SELECT *  FROM xaf_Files  where (UserId=@UserId) AND " +
                                         " (LastModify < @OldTime) " +
                                         " ORDER BY LastModify DESC LIMIT " + count);

                }
                else
                {
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                        cmd = CreateDBCmd("SELECT TOP " + count +
                                         " *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND " +
                                         " (LastModify < @OldTime) " +
                                         " ORDER BY LastModify DESC");
                    else
                        cmd = CreateDBCmd("SELECT *  FROM xaf_Files  where (UserId=@UserId OR UserId=@AdminId) AND " +
                                         " (LastModify < @OldTime) " +
                                         " ORDER BY LastModify DESC LIMIT " + count);

                    // The admin id is bound only in this branch because only these queries name
                    // @AdminId.
                    AddParameter(cmd, "AdminId", AdminId.ToLower());
                }

                using (cmd)
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    AddParameter(cmd, "OldTime", OldTime);

                    DataTable dt = GetData(cmd);

                    return GetFilesFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("GetRecentFiles, excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Lists every distinct owner id in the table. The list is never null: a failed query or a
        /// null table gives an empty or partial list.
        /// </summary>
        public static List<string> GetUserList()
        {
            List<string> UserList = new List<string>();
            try
            {
                DbCommand cmd = CreateDBCmd("SELECT DISTINCT UserId  FROM xaf_Files");
                using (cmd)
                {
                    DataTable dt = GetData(cmd);
                    if (dt == null)
                        return UserList;

                    foreach (DataRow row in dt.Rows)
                    {
                        try
                        {
                            // A value that can't be cast to string, such as a database null,
                            // throws here and that row is skipped.
                            UserList.Add((string)row["UserId"]);
                        }
                        catch (System.Exception)
                        {
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return UserList;
        }

        /// <summary>
        /// Deletes the index rows of every owner id for which no user object is found. Each id is
        /// checked in turn, and any exception ends the pass silently.
        /// </summary>
        public static void PurgeNonExistUserRecords()
        {
            Trace.WriteLine("[GladFiles]PurgeNonExistUserRecords");
            try
            {
                List<string> Users = GetUserList();
                if (Users == null)
                {
                    Trace.WriteLine("[GladFiles]PurgeNonExistUserRecords: no users");
                    return;
                }

                if (Users.Count == 0)
                {
                    Trace.WriteLine("[GladFiles]PurgeNonExistUserRecords: no users: 0");
                    return;
                }

                foreach (string user in Users)
                {
                    Trace.WriteLine("[GladFiles]PurgeNonExistUserRecords: chekck user:" + user);
                    // Every stored id is parsed as a GUID. A value that isn't one throws, and the
                    // outer catch stops the remaining checks.
                    SingleUser sp = FenlaLix.GetUserObject(new Guid(user));
                    if (sp == null)
                    {
                        Trace.WriteLine("[GladFiles]PurgeNonExistUserRecords: purge:" + user);
                        // The same id fills both arguments, and ResetIndex deletes by user id
                        // only.
                        ResetIndex(new Guid(user), new Guid(user));
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Returns the rows whose parent-folder hash equals the hash of Path, that is, the direct
        /// children of Path. For example, "docs/a.txt" is returned for "docs", but "docs/sub/b.txt"
        /// is not. Path must be in the stored form with no leading slash, and hash collisions can
        /// add unrelated rows.
        /// </summary>
        public static List<GladSearchResultNode> GetFolderFiles(Guid UserId, string Path)
        {
            try
            {
                string sql = "SELECT *  FROM xaf_Files  where (UserId=@UserId) AND (PathHash=@PathHash)";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    // The hash is worked out here with GetStringHash, the same function the
                    // inserts and renames use, so both sides agree.
                    AddParameter(cmd, "PathHash", GetStringHash(Path));

                    DataTable dt = GetData(cmd);
                    return GetFilesFromDataTable(dt);
                }
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("TableExists, excep:" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the total row count over all users, or -1 when no row comes back or the query
        /// throws.
        /// </summary>
        public static long GetDBRecordsCount()
        {
            try
            {
                string sql = "SELECT count(*) as TotalCount FROM xaf_Files ";
                using (DbCommand cmd = CreateDBCmd(sql))
                {
                    SetDBCommandTimeOut(cmd, 1200);
                    cmd.CommandType = CommandType.Text;

                    DataTable data = GladLogginDB.GetData(cmd);
                    // The count is read as text and parsed, so it works whatever numeric type the
                    // provider returns for count(*).
                    if (data.Rows == null || data.Rows.Count == 0)
                        return -1;

                    string count = data.Rows[0]["TotalCount"].ToString();
                    return Int64.Parse(count);
                }

            }
            catch (System.Exception e)
            {
                Trace.WriteLine("[PurgeDBRecordWorker]excep:" + e.Message);
            }

            return -1;
        }

        /// <summary>
        /// The static initializer runs TableExists when the type is first used, so the first access
        /// may check the version and create the schema. The insert methods read this flag.
        /// </summary>
        public static bool m_Enabled = TableExists();

        /// <summary>
        /// Maps only the first row to a node, or returns null for a null or empty table. A missing
        /// or non-string FileName, FullPath or UserId gives null.
        /// </summary>
        public static GladSearchResultNode GetFileFromDataTable(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
                return null;

            try
            {
                DataRow row = dt.Rows[0];
                GladSearchResultNode node = new GladSearchResultNode();

                // These three columns are required: a failed cast here goes to the outer catch and
                // the whole result is null.
                node.Name = (string)row["FileName"];
                node.FullPath = (string)row["FullPath"];
                node.UserId = (string)row["UserId"];
                try
                {
                    // LastModify is formatted with the current culture. A null or non-date value
                    // leaves LastModified at its default.
                    node.LastModified = ((DateTime)row["LastModify"]).ToString();
                }
                catch (System.Exception)
                { }

                try
                {
                    // Size is turned into text whatever its column type. A failure leaves Size at
                    // its default.
                    Object size = row["Size"];
                    node.Size = size.ToString();
                }
                catch (System.Exception)
                { }

                return node;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps every row the same way as GetFileFromDataTable. A null table gives null and an
        /// empty table gives an empty list.
        /// </summary>
        public static List<GladSearchResultNode> GetFilesFromDataTable(DataTable dt)
        {
            if (dt == null)
                return null;

            List<GladSearchResultNode> Nodes = new List<GladSearchResultNode>();

            // A row that fails on a required column is dropped by the catch at the end of the
            // loop, and the remaining rows are still returned.
            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    GladSearchResultNode node = new GladSearchResultNode();

                    node.Name = (string)row["FileName"];
                    node.FullPath = (string)row["FullPath"];
                    node.UserId = (string)row["UserId"];
                    try
                    {
                        node.LastModified = ((DateTime)row["LastModify"]).ToString();
                    }
                    catch (System.Exception)
                    { }

                    try
                    {
                        Object size = row["Size"];
                        node.Size = size.ToString();
                    }
                    catch (System.Exception)
                    { }

                    Nodes.Add(node);
                }
                catch (System.Exception)
                {
                    ;
                }
            }

            return Nodes;
        }
        #endregion
    }
}
