/*
 * Keeps per-user file tags in xaf_FileTags, where each row links a domain id, a user id, a path
 * stored without a leading slash, and one tag. Ids are turned into lowercase strings before they
 * are stored or queried, so lookups must lowercase them the same way. Writing a file's tags
 * replaces them: every row for that user and path is deleted, then each tag is inserted, and both
 * steps are retried up to three times. Queries cover tags on a path and its ancestors, a user's
 * distinct tags, files by tag (also across an admin id and across the words of a phrase), files
 * under a container, and a substring search on tag names. Most file queries map their rows through
 * GetFilesFromDataTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

namespace user
{
    public class GladDBFileTags : GladLogginDB
    {
        /// <summary>
        /// Evaluated once at type initialization. Only AddOrUpdateFileTags and AddFileTag refuse to
        /// run when it is false.
        /// </summary>
        public static bool m_Enabled = TableExists();
        // private constructor
        private GladDBFileTags() { }
        public static void InitializeSchema()
        {
            GladDBSchemaMgr gladdbschmgr = new GladDBSchemaMgr(GladLogginDB.m_Database);
            gladdbschmgr.InitializeFileTagTable();
        }
        /// <summary>
        /// Checks for the table and creates it if missing, then checks again; returns false only if
        /// creation did not produce it.
        /// </summary>
        public static bool TableExists()
        {
            GladLogginDB.VerifyDBVer();

            if (GladLogginDB.TableExists("xaf_FileTags") == true)
                return true;
            InitializeSchema();         
            return GladLogginDB.TableExists("xaf_FileTags"); 
        }
        //_____________________MUTATE____________________

        public static bool AddOrUpdateFileTags(Guid DomainId, Guid UserId, string FileName, string [] Tags)
        {
            // When the table was unavailable at start-up, nothing is written and false is
            // returned.
            if (m_Enabled == false)
                return false;

            // Only one leading slash is removed, so "/docs/a.txt" is stored as "docs/a.txt". Every
            // write and delete below strips the same way so paths match.
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);

            try
            {
                // The existing rows are deleted first, so the new tags replace the old set instead
                // of merging with it. If the delete still fails after its retries, nothing is
                // inserted.
                if (DelFileEntry(UserId.ToString().ToLower(), FileName) == false)
                    return false;
                // A null Tags array clears the file's tags and counts as success.
                if (Tags == null)
                    return true;
                foreach (string tag in Tags)
                {
                    // Inserting stops at the first tag that fails. Tags inserted before it stay
                    // stored, and false is returned.
                    if (AddFileTag(DomainId.ToString().ToLower(), UserId.ToString().ToLower(), FileName, tag) == false)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every tag row of the domain for all users, in a single attempt with no retry;
        /// any exception yields false.
        /// </summary>
        public static bool DeleteDomainTags(Guid DomainId)
        {
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE From xaf_FileTags WHERE DomainId=@DomainId "))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    GladLogginDB.AddParameter(cmd, "DomainId", DomainId.ToString().ToLower());
                    GladLogginDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Retry wrapper: up to three attempts of InternalDelFileEntry, returning true on the first
        /// success.
        /// </summary>
        public static bool DelFileEntry(string UserId, string FileName)
        {
            for (int i = 0; i < 3; i++)
            {
                if (InternalDelFileEntry(UserId, FileName) == true)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Deletes a single tag from one file with no retry. It strips the leading slash like the
        /// other writers and lowercases the user id.
        /// </summary>
        public static bool DelFileTagEntry(string UserId, string FileName, string Tag)
        {
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE From xaf_FileTags WHERE UserId=@UserID AND FullPath=@FullPath  AND Tag=@Tag "))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToLower());
                    GladLogginDB.AddParameter(cmd, "FullPath", FileName);
                    GladLogginDB.AddParameter(cmd, "Tag", Tag);
                    GladLogginDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Succeeds even when no row matched, because only an exception makes it return false.
        /// </summary>
        public static bool InternalDelFileEntry(string UserId, string FileName)
        {
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("DELETE From xaf_FileTags WHERE UserId=@UserID AND FullPath=@FullPath "))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToLower());
                    GladLogginDB.AddParameter(cmd, "FullPath", FileName);
                    GladLogginDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the same start-up check as AddOrUpdateFileTags, then makes up to three insert
        /// attempts.
        /// </summary>
        public static bool AddFileTag(string DomainId, string UserId, string FileName, string Tag)
        {
            if (m_Enabled == false)
                return false;
            for (int i = 0; i < 3; i++)
            {
                if (InternalAddFileTag(DomainId, UserId, FileName, Tag) == true)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// The ids are lowercased again here, so callers passing mixed-case strings still match the
        /// stored form.
        /// </summary>
        public static bool InternalAddFileTag(string DomainId, string UserId, string FileName, string Tag)
        {
            if (FileName.StartsWith("/"))
                FileName = FileName.Substring(1);
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("INSERT INTO xaf_FileTags(DomainId,UserId,FullPath,Tag) VALUES(@DomainId,@UserId,@FullPath,@Tag)"))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    GladLogginDB.AddParameter(cmd, "DomainId", DomainId.ToLower());
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToLower());
                    GladLogginDB.AddParameter(cmd, "FullPath", FileName);
                    GladLogginDB.AddParameter(cmd, "Tag", Tag);
                    GladLogginDB.ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception ex)
            {
                // An error whose message contains "file_unique" counts as success, so no retry
                // follows and AddOrUpdateFileTags goes on to the next tag.
                if (ex.Message.Contains("file_unique"))
                    return true;
                return false;
            }
        }
        //__________QUERY_______________
        // retrieve all tags for a path
        public static List<GladTagEntry> GetFileTags(Guid UserId, string Path)
        {
            // TagDict records the tag names already taken, so each tag appears once even if
            // several levels of the path carry it.
            List<GladTagEntry> List = new List<GladTagEntry>();
            Dictionary<string, string> TagDict = new Dictionary<string, string>();

            InternalGetFileTags(List, UserId, Path, TagDict);
            return List;

        }
        /// <summary>
        /// Queries the exact path, then cuts at the last slash and recurses. For example,
        /// "a/b/c.txt" is followed by "a/b" and then "a", and the walk stops when no slash is left.
        /// Deeper paths are visited first, so a tag's entry comes from the nearest level that has
        /// it. A failed query (null) only skips that level and the walk goes on.
        /// </summary>
        public static void InternalGetFileTags(List<GladTagEntry> List, Guid UserId, string Path, Dictionary<string,string> TagDict)
        {

            List<GladTagEntry> li = InternalGetFileTags(UserId, Path);
            if (li != null)
            {
                foreach (GladTagEntry tag in li)
                {
                    if (TagDict.ContainsKey(tag.Tag) == false)
                    {
                        List.Add(tag);
                        TagDict[tag.Tag] = tag.Tag;
                    }
                }
            }
            int index = Path.LastIndexOf('/');
            if (index == -1)
                return;
            Path = Path.Substring(0, index);
            InternalGetFileTags(List, UserId, Path, TagDict);
        }
        /// <summary>
        /// Exact match on lowercased user id and path; returns null when the query throws.
        /// </summary>
        public static List<GladTagEntry> InternalGetFileTags(Guid UserId, string Path)
        {
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT *  FROM xaf_FileTags  where (UserId=@UserId) AND (FullPath=@FullPath)"))
                {
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    GladLogginDB.AddParameter(cmd, "FullPath", Path);
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    return GetFilesFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetFileTags, excep:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Distinct tag names for one user only; rows that cannot be read as strings are skipped,
        /// and null is returned on a query failure.
        /// </summary>
        public static List<string> GetTags(Guid UserId)
        {
            List<string> tags = new List<string>();
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT DISTINCT Tag  FROM xaf_FileTags  where (UserId=@UserId)"))
                {
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        try
                        {
                            tags.Add((string)dr["Tag"]);
                        }
                        catch (Exception exp)
                        {
                        }
                    }
                }
                return tags;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[tag]GetTaggedFiles, excep:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null when the lookup for the whole phrase fails. Each result keeps only the path
        /// and user id of a tag row.
        /// </summary>
        public static List<GladSearchResultNode> SearchFilesByTag(Guid UserId, string Tag,string AdminId)
        {
            System.Diagnostics.Trace.WriteLine("[tag]SearchFilesByTag:" + UserId + "," + Tag);
            // These characters are removed before any query, so "re*d" is searched as "red".
            Tag = Tag.Replace("%", "");
            Tag = Tag.Replace("?", "");
            Tag = Tag.Replace("*", "");
            // Looks up the whole phrase first. If the phrase contains a space, each word is then
            // searched and only files not already found are appended, so "red car" returns the
            // files tagged "red car", then those tagged "red", then "car".
            List<GladTagEntry> List = GetTaggedFiles(UserId, Tag, AdminId);

            HashSet<string> pickedFiles = new HashSet<string>();
            //lets break it down with the ' '
            if (List != null && Tag.Contains(" "))
            {
                foreach (GladTagEntry file in List)
                {
                    pickedFiles.Add(file.FullPath);
                }

                // Repeated spaces yield empty words, which are searched as empty tags.
                string[] subtags = Tag.Split(' ');
                foreach (string subtag in subtags)
                {
                    List<GladTagEntry> singleList = GetTaggedFiles(UserId, subtag, AdminId);
                    // GetTaggedFiles returns null on failure, and that word is then skipped.
                    if (singleList != null && singleList.Count > 0)
                    {
                        foreach (GladTagEntry file in singleList)
                        {
                            // HashSet.Add returns false for a path already seen, so each path from
                            // the word searches is appended once. Paths repeated in the first
                            // phrase result are not removed.
                            if (pickedFiles.Add(file.FullPath))
                            {
                                List.Add(file);
                            }
                        }
                    }
                }
            }
            // The phrase branch is skipped for a null result, so a failed lookup is reported
            // here.
            if (List == null)
            {
                System.Diagnostics.Trace.WriteLine("[tag]SearchFilesByTag, not found:" + UserId + "," + Tag);
                return null;
            }
            // Results are built with Initialized false; tag and domain are not copied.
            List<GladSearchResultNode> Results = new List<GladSearchResultNode>();
            foreach (GladTagEntry gentry in List)
            {
                GladSearchResultNode Result = new GladSearchResultNode();
                Result.FullPath = gentry.FullPath;
                Result.Initialized = false;
                Result.UserId = gentry.UserId;
                Results.Add(Result);
            }
            return Results;
        }

        /// <summary>
        /// Compares the tag exactly, not lowercased as GetTaggedFiles does. Returns null if the
        /// query fails.
        /// </summary>
        public static List<GladTagEntry> GetContainerTaggedFiles(Guid UserId, string Tag, string Container)
        {
            try
            {
                string criteria = "(FullPath LIKE @Patt)";
                // For the root ("" or "/") only paths without any slash match, which means
                // top-level items. The Patt parameter is still added but the criterion no longer
                // uses it.
                if (Container == "" || Container == "/")
                {
                    criteria = "(FullPath NOT LIKE '%/%')";
                }            
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT *  FROM xaf_FileTags  where (UserId=@UserId)  AND (Tag=@Tag) AND "+criteria))
                {
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    GladLogginDB.AddParameter(cmd, "Tag", Tag);
                    // For any other container the pattern matches every depth below it, so "docs"
                    // gives "docs/%", which matches both "docs/a.txt" and "docs/x/b.txt".
                    GladLogginDB.AddParameter(cmd, "Patt", Container + "/%");
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    return GetFilesFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetTaggedFiles, excep:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Matches rows owned by the user or by AdminId, and lowers both sides so the tag
        /// comparison ignores case. A null AdminId throws inside the try and the method returns
        /// null.
        /// </summary>
        public static List<GladTagEntry> GetTaggedFiles(Guid UserId, string Tag, string AdminId)
        {
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT *  FROM xaf_FileTags  where (UserId=@UserId OR UserId=@AdminId) AND (LOWER(Tag)=LOWER(@Tag))"))
                {
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    GladLogginDB.AddParameter(cmd, "AdminId", AdminId.ToLower());
                    GladLogginDB.AddParameter(cmd, "Tag", Tag);
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    return GetFilesFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetTaggedFiles, excep:" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// A null table gives null. Any row with a column that cannot be cast to string is dropped
        /// silently.
        /// </summary>
        public static List<GladTagEntry> GetFilesFromDataTable(System.Data.DataTable dt)
        {
            if (dt == null)
                return null;
            List<GladTagEntry> dict = new List<GladTagEntry>();
            foreach (System.Data.DataRow dr in dt.Rows)
            {
                try
                {
                    GladTagEntry add = new GladTagEntry();
                    add.Tag = (string)dr["Tag"];
                    add.DomainId = (string)dr["DomainId"];
                    add.FullPath = (string)dr["FullPath"];
                    add.UserId = (string)dr["UserId"];
                    dict.Add(add);
                    
                }
                catch (Exception exp)
                {
                }
            }
            return dict;
        }
        /// <summary>
        /// Case-insensitive substring search on tag names: "ca" is sent as "%ca%" and matches both
        /// "Car" and "vacation". Any % or _ inside Tag also acts as a LIKE wildcard. Returns null
        /// on a query failure.
        /// </summary>
        public static List<string> GetUserTagsByName(Guid UserId, string Tag)
        {
            List<string> tags = new List<string>();
            try
                {            
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT DISTINCT Tag FROM xaf_FileTags where (UserId=@UserId) AND (LOWER(Tag) LIKE LOWER(@Tag))"))
                {
                    
                    GladLogginDB.AddParameter(cmd, "UserId", UserId.ToString().ToLower());
                    GladLogginDB.AddParameter(cmd, "Tag", "%" + Tag + "%");
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        try
                        {
                            tags.Add((string)dr["Tag"]);
                           
                        }
                        catch (Exception exp)
                        {
                        }
                    }
                }
                return tags;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetTaggedFiles, excep:" + ex.Message);
                return null;
            }
        }


    }
}
