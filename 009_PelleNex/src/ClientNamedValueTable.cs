/*
 * Keeps per-user settings as name/value rows in one clientnamedvalue table, where a user guid, a
 * name and a tag identify each row, all through one static database interface. Initialize has to
 * run first: it fetches that interface from ClientOSEnv and creates the table and its indexes if
 * they are missing, and until then every method reaches a null mDB. Read methods run a
 * parameterized SELECT into a DataTable and turn each row into a user.NamedValue-style object,
 * with SafeGetDateTime, GetGuid and GetNamedValueWithOwnerFromDataRow doing the column conversion.
 * Write methods run parameterized UPDATE, INSERT or DELETE commands. Failures are handled per
 * method: some return null, an empty list, 0 or -1, while the delete methods and
 * HasSettingWithNameStart let exceptions reach the caller.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data.Common;

namespace PelleNex
{
    public class ClientNamedValueTable
    {
        /// <summary>
        /// Shared by every static method and assigned only in Initialize, so it stays null until
        /// Initialize has run.
        /// </summary>
        private static CSDatabaseInterface mDB;

        /// <summary>
        /// intialize db interface
        /// </summary>
        /// <returns></returns>
        public  static bool Initialize()
        {
            // The result is true in every case, and an exception is only traced, so the return
            // value does not show whether setup worked.
            try
            {
                mDB = ClientOSEnv.GetNamedValueDB();
                // InitializeNamedValueTable catches its own exceptions, so the catch below in
                // practice only sees failures from GetNamedValueDB.
                InitializeNamedValueTable();
            }
            catch (Exception e)
            {
                GTrace.TraceE("[cshell][nvtbl]Initialize,ex: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// create the namedvalue table
        /// </summary>
        /// <returns></returns>
        private static void InitializeNamedValueTable()
        {
            try
            {
                // Each CREATE runs only when its object is missing, so Initialize can run again on
                // an existing database without duplicating anything. The UNIQUE clause allows at
                // most one row per (UserGuid, Name, Tag), and AddOrUpdateSetting relies on that
                // when it picks between update and insert.
                if (!mDB.TableExists("clientnamedvalue"))
                {
                    // table must be created
                    mDB.ExecuteCmdWithExcep("CREATE TABLE clientnamedvalue("
                           + "pkid  INTEGER PRIMARY KEY,"
                           + "\tUserGuid TEXT,"
                           + "\tName TEXT,"
                           + "\tValue TEXT,"
                           + "\tTag TEXT,"
                           + "\tCreateTime TEXT,"
                           + "\tLastAccessTime TEXT, "
                           + "UNIQUE (UserGuid,Name ASC,Tag ASC )"
                           + ") ");
                }
                
                // Each index is checked on its own, so a database that lacks only some of them
                // gets just those. Their column sets match the WHERE clauses used below:
                // user+name+tag, user+tag, name+tag, tag alone and user alone.
                if (!mDB.IndexExists("clientnamedvalue", "cs_Index_GetNamedValue"))
                {
                    mDB.ExecuteCmdWithExcep("CREATE INDEX cs_Index_GetNamedValue ON clientnamedvalue(UserGuid, Name, Tag)");
                }
                if (!mDB.IndexExists("clientnamedvalue", "cs_Index_GetValues"))
                {
                    mDB.ExecuteCmdWithExcep("CREATE  INDEX cs_Index_GetValues ON clientnamedvalue(UserGuid,\tTag)");
                }
                if (!mDB.IndexExists("clientnamedvalue", "cs_index_nametag"))
                {
                    mDB.ExecuteCmdWithExcep("CREATE  INDEX cs_index_nametag ON clientnamedvalue(Name,Tag)");
                }
                if (!mDB.IndexExists("clientnamedvalue", "cs_index_tag"))
                {
                    mDB.ExecuteCmdWithExcep("CREATE INDEX cs_index_tag ON clientnamedvalue(Tag)");
                }
                if (!mDB.IndexExists("clientnamedvalue", "cs_index_userguid"))
                {
                    mDB.ExecuteCmdWithExcep("CREATE INDEX cs_index_userguid ON clientnamedvalue(UserGuid)");
                }
        
            }
            catch (Exception e)
            {
                // The first exception skips every later step. For example, if CREATE TABLE fails,
                // no index is tried, and nothing is rethrown to Initialize.
                Trace.WriteLine("[cshell][nvtbl]Init,exce[:" + e.Message);
            }
        }

        /// <summary>
        /// set or update a name value pair
        /// </summary>
        /// <param name="UserGuid"></param>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <param name="Tag"></param>
        /// returns 1 if ok
        public  static int AddOrUpdateSetting(String UserGuid, string Name,string Value, string Tag)
        {
            try
            {
                
                int ret;
                // The existence check and the write share this one connection and transaction, so
                // EndTranscation commits both together. If anything throws first, EndTranscation
                // is skipped and the transaction object is only disposed by the using.
                using (CSDataBaseConnection con = mDB.GetDbConnection())
                using (IDisposable t = con.StartTranscation())
                {
                    bool FoundGuid=false;
                    // The check uses the same three columns as the table's UNIQUE key, so it finds
                    // the single row an update would change.
                    using (DbCommand cmdExist = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag"))
                    {
                        mDB.AddParameter(cmdExist, "UserGuid", UserGuid);
                        mDB.AddParameter(cmdExist, "Name", Name);
                        mDB.AddParameter(cmdExist, "Tag", Tag);
                        DataTable Data = mDB.GetData(con, t, cmdExist);
                     
                        // Any returned row counts as a match. A null table or zero rows leads to
                        // an INSERT.
                        if (Data != null && Data.Rows != null && Data.Rows.Count > 0)
                        {
                            FoundGuid = true;
                        }
                    }

                    DbCommand cmdAddOrModify;
                    if (FoundGuid)
                    {
                        // An update changes only Value and LastAccessTime, so CreateTime keeps the
                        // time of the first insert.
                        cmdAddOrModify = mDB.CreateDBCmd("Update clientnamedvalue SET Value=@Value, LastAccessTime=@LastAccessTime WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                        mDB.AddParameter(cmdAddOrModify, "Value", Value);
                        // The local DateTime.Now goes in as a DateTime parameter. SafeGetDateTime
                        // later reads the TEXT column back either as a DateTime or by parsing its
                        // string.
                        mDB.AddParameter(cmdAddOrModify, "LastAccessTime", DateTime.Now);
                        mDB.AddParameter(cmdAddOrModify, "UserGuid", UserGuid);
                        mDB.AddParameter(cmdAddOrModify, "Name", Name);
                        mDB.AddParameter(cmdAddOrModify, "Tag", Tag);

                    }
                    else
                    {
                        // A new row gets CreateTime and LastAccessTime from two separate
                        // DateTime.Now calls, so the two values can differ by a tick.
                        cmdAddOrModify = mDB.CreateDBCmd("INSERT INTO clientnamedvalue (UserGuid, Name, Value, Tag, CreateTime, LastAccessTime) Values (@UserGuid, @Name, @Value ,@Tag, @CreateTime,@LastAccessTime)");
                        mDB.AddParameter(cmdAddOrModify, "UserGuid", UserGuid);
                        mDB.AddParameter(cmdAddOrModify, "Name", Name);
                        mDB.AddParameter(cmdAddOrModify, "Value", Value);
                        mDB.AddParameter(cmdAddOrModify, "Tag", Tag);
                        mDB.AddParameter(cmdAddOrModify, "CreateTime", DateTime.Now);
                        mDB.AddParameter(cmdAddOrModify, "LastAccessTime", DateTime.Now);

                    }
                    // Whichever branch built the command, it is disposed after it runs.
                    using (cmdAddOrModify)
                        mDB.ExecuteNonQuery(con, t, cmdAddOrModify);
                    // Reached only if ExecuteNonQuery did not throw, so a failed write is never
                    // committed.
                    con.EndTranscation(t);
                    ret = 1;
                }

                // 1 means the row was inserted or updated and the transaction ended. The catch
                // below returns 0 for any exception.
                return ret;
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][nvtbl]AddOrUpdateSetting, excep:" + UserGuid + "," + Name + "," + Tag + "," + e.Message);
            }
            return 0;
        }
       
        /// <summary>
        /// get the settings from the db for a user, name and tag
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static List<user.NamedValue> GetSettings(string UserGuid,String Name, String Tag)
        {
            // The list starts out empty, so a query with no match and a null DataTable both give
            // an empty list. Only an exception gives null, so callers must handle both.
            List<user.NamedValue> Values = new List<user.NamedValue>();
            Trace.WriteLine("[cshell][nvtbl]GetSettings:"+UserGuid+ "," +Name+","+Tag);

            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "UserGuid", UserGuid);

                    mDB.AddParameter(cmd, "Name", Name);
                    mDB.AddParameter(cmd, "Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);

                    if (dt == null)
                    {
                        return Values;
                    }

                    // Each row is converted in its own try. A row whose Name or Value is DBNull
                    // fails the string cast and is dropped without trace, while the other rows are
                    // still returned.
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            user.NamedValue th = new user.NamedValue();
                            th.Name = (string)dr["Name"];
                            th.Value = (string)dr["Value"];

                            // A null LastAccessTime comes back as the current time, because that
                            // is how SafeGetDateTime handles DBNull. The row's Tag is not copied.
                            th.LastAccessTime = SafeGetDateTime(dr["LastAccessTime"]);
                            Values.Add(th);
                        }
                        catch (Exception e)
                        {
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][nvtbl][Getsettings]ex:"+UserGuid+","+Name + "," + Tag + e.ToString());
                Values = null;
            }
            return Values;
        }

        /// <summary>
        /// get all the name values for a user and tag
        /// </summary>
        /// <param name="UserGuid"></param>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static List<user.NamedValue> GetSettingsByTag(string UserGuid, String Tag)
        {
            Trace.WriteLine("[cshell][nvtbl]GetSettingsByTag:" + UserGuid + "," + Tag);
            
            List<user.NamedValue> Values = new List<user.NamedValue>();
            
            // A null or empty tag returns null before any query runs, whereas GetSettings queries
            // whatever tag it is given.
            if (String.IsNullOrEmpty(Tag))
            {
                return null;
            }

            try
            {
                DbCommand cmd = null;
                cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "UserGuid", UserGuid);

                    mDB.AddParameter(cmd, "Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);

                    if (dt == null)
                    {
                        return Values;
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            user.NamedValue th = new user.NamedValue();
                            th.Name = (string)dr["Name"];
                            th.Value = (string)dr["Value"];

                            th.LastAccessTime = SafeGetDateTime(dr["LastAccessTime"]);
                            Values.Add(th);
                        }
                        catch (Exception e)
                        {
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][nvtbl]RawGetSettingsByTag, excep:" + Tag + "," + e.Message);
                Values = null;
            }
            return Values;
        }

        /// <summary>
        /// return a list of guids that have the name value pair
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Value"></param>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static List<string> GetValueEntries(String Name, String Value, String Tag)
        {
            // An error of any kind leaves this list as it was and it is still returned, so the
            // method never returns null and errors are not traced.
            List<string> res = new List<string>();
            Trace.WriteLine("[cshell][nvtbl]GetValueEntries:" + Name + "," + Value + "," + Tag);

            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where Name=@Name AND Tag=@Tag AND Value=@Value");
                using (cmd)
                {
                    // Parameter names are passed here with the @ prefix, while GetSettings passes
                    // them bare. Both spellings go to the same AddParameter.
                    mDB.AddParameter(cmd, "@Name", Name);
                    mDB.AddParameter(cmd, "@Tag", Tag);
                    mDB.AddParameter(cmd, "@Value", Value);
                    DataTable dt = mDB.GetData(cmd);


                    if (dt != null)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            try
                            {
                                object guid = dr["UserGuid"];
                                // Because Name and Tag are fixed, the UNIQUE key lets each user
                                // guid appear at most once. A DBNull guid turns into an empty
                                // string, since DBNull.ToString returns String.Empty.
                                res.Add(guid.ToString());
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
           catch (Exception)
            { 
           
            }

            return res;
        }

        /// <summary>
        /// get all the name values for a userguid
        /// </summary>
        /// <param name="UserGuid"></param>
        /// <returns></returns>
        public  static List<user.NamedValueWithTag> GetUserSettings(string UserGuid)
        {
            List<user.NamedValueWithTag> res = new List<user.NamedValueWithTag>();

            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where UserGuid=@UserGuid");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@UserGuid", UserGuid);
                    DataTable dt = mDB.GetData(cmd);
                    if (dt != null)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            // Values are read with ToString rather than casts, so DBNull columns
                            // become empty strings and the row is kept. LastAccessTime is not
                            // read.
                            user.NamedValueWithTag nv = new user.NamedValueWithTag();
                            try
                            {
                                nv.Name = dr["Name"].ToString();
                                nv.Value = dr["Value"].ToString();
                                nv.Tag = dr["Tag"].ToString();
                                res.Add(nv);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            // Errors are swallowed, so a failed query gives an empty list, which looks the same as
            // a user with no settings.
            return res;
        }


        /// <summary>
        /// delete the name value pair
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Tag"></param>
        public  static void DeleteSetting(string UserGuid, String Name, String Tag)
        {
            // There is no try here, so database exceptions reach the caller. Matching all three
            // key columns deletes at most one row.
            DbCommand cmd = null;
            Trace.WriteLine("[cshell][nvtbl]DeleteSetting:" + Name + "," + Tag);
            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.AddParameter(cmd, "Name", Name);
                mDB.AddParameter(cmd, "Tag", Tag);
                mDB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// get the values where name begins with
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static List<user.NamedValue> GetSettingsWithNameStart(string UserGuid, String Name, String Tag)
        {
            List<user.NamedValue> Values = new List<user.NamedValue>();
            Trace.WriteLine("[cshell][nvtbl]RawGetSettingsWithNameStart:" + UserGuid + "," + Name + "," + Tag);
            try
            {
                DbCommand cmd = null;

                // LIKE with a trailing % turns this into a prefix search on Name, restricted to
                // one user and one tag.
                cmd = mDB.CreateDBCmd("SELECT * FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "UserGuid", UserGuid);
                    // Name is used unescaped, so any % or _ in it act as wildcards. For example,
                    // "a_" becomes "a_%", which also matches "ab1". A null Name gives "%" in C#,
                    // which matches every name. DeleteSettingWithNameStart escapes the prefix
                    // instead.
                    mDB.AddParameter(cmd, "Name", Name + "%");
                    mDB.AddParameter(cmd, "Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);

                    if (dt == null)
                    {
                        return Values;
                    }

                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            user.NamedValue th = new user.NamedValue();
                            th.Name = (string)dr["Name"];
                            th.Value = (string)dr["Value"];

                            th.LastAccessTime = SafeGetDateTime(dr["LastAccessTime"]);
                            Values.Add(th);
                        }
                        catch (Exception e)
                        {
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("[cshell][nvtbl][Getsettingswithstart]ex:" + UserGuid + "," + Name + "," + Tag + e.ToString());
                Values = null;
            }
            return Values;
        }

        /// <summary>
        /// returns if there is a name in the list that starts with that name
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static long HasSettingWithNameStart(string UserGuid, String Name, String Tag)
        {            
            DbCommand cmd = null;
            Trace.WriteLine("[cshell][nvtbl]HasSettingWithNameStart:" + Name + "," + Tag);

            // Returns the number of matching rows rather than a bool, so 0 means none and -1 means
            // the count query returned no row.
            cmd = mDB.CreateDBCmd("SELECT count(*) as TotalCount FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name LIKE @Name AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);

                mDB.AddParameter(cmd, "Name", Name + "%");
                mDB.AddParameter(cmd, "Tag", Tag);
                // There is no try, so a failed query, or a null DataTable when dt.Rows is read,
                // throws to the caller.
                DataTable dt = mDB.GetData(cmd);
                if (dt.Rows == null || dt.Rows.Count == 0)
                {
                    return -1;
                }
                // The count goes through ToString and long.Parse, so any integer type the provider
                // returns for count(*) works.
                return long.Parse(dt.Rows[0]["TotalCount"].ToString());
            }
        }

        /// <summary>
        /// delete all the name values starting with a name
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Tag"></param>
        public  static void DeleteSettingWithNameStart(string UserGuid, String Name, String Tag)
        {
            DbCommand cmd = null;
            Trace.WriteLine("[cshell][nvtbl]DeleteSettingWithNameStart:" + Name + "," + Tag);
            // The C# string "\\" becomes a single backslash in SQL, which matches the escape
            // character EscapeLikePattern uses.
            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Name LIKE @Name ESCAPE '\\' AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);

                // Only the user's prefix is escaped, and the appended % stays a wildcard. For
                // example, "a_b" becomes "a\_b%", which deletes only names that begin literally
                // with a_b. A null Name stays null and becomes "%", which deletes every name for
                // that user and tag.
                mDB.AddParameter(cmd, "Name", EscapeLikePattern(Name) + "%");
                mDB.AddParameter(cmd, "Tag", Tag);
                mDB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// make the characters of a LIKE pattern match literally, using '\' as the escape character
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string EscapeLikePattern(string s)
        {
            if (s == null)
            {
                return s;
            }
            // Backslashes must be doubled first, or the backslashes added for %, _ and [ would be
            // doubled as well. For example, "50%_x" becomes "50\%\_x". [ is escaped too because
            // SQL Server's LIKE treats it as the start of a character set.
            return s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
        }

        /// <summary>
        /// delete all the name values for a user
        /// </summary>
        /// <param name="UserGuid"></param>
        public  static void DeleteAllUserSettings(string UserGuid)
        {
            DbCommand cmd = null;
            Trace.WriteLine("[cshell][nvtbl]DeleteAllUserSettings:" + UserGuid);
            // Removes every row for the user, whatever the name or tag. There is no try, so
            // exceptions reach the caller.
            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// delete all the name values for a tag
        /// </summary>
        /// <param name="UserGuid"></param>
        /// <param name="Tag"></param>
        public  static void DeleteSettingByTag(string UserGuid, String Tag)
        {
            // Removes every name under one tag for one user. Exceptions are not caught.
            DbCommand cmd = null;
            Trace.WriteLine("[cshell][nvtbl]DeleteSettingByTag:," + Tag);
            cmd = mDB.CreateDBCmd("DELETE FROM clientnamedvalue WHERE UserGuid=@UserGuid AND Tag=@Tag");
            using (cmd)
            {
                mDB.AddParameter(cmd, "UserGuid", UserGuid);
                mDB.AddParameter(cmd, "Tag", Tag);
                mDB.ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// get the value for sll the user with that tag
        /// </summary>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static List<user.NamedValueWithOwner> GetAllValuesForTag(String Tag)
        {
            // The query is not filtered by user, so rows from every user with this tag are
            // returned, each carrying its owner's guid.
            Trace.WriteLine("[cshell][nvtbl]GetAllValuesForTag:" + Tag);
            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);

                    // A null table gives null here, not the empty list that GetSettings returns.
                    if (dt == null)
                    {
                        return null;
                    }

                    List<user.NamedValueWithOwner> names = new List<user.NamedValueWithOwner>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The helper uses as-casts and a guarded date read, so a single bad row
                        // rarely ends the loop. Any exception that does escape makes the method
                        // return null, with no trace.
                        user.NamedValueWithOwner nme = GetNamedValueWithOwnerFromDataRow(dr);
                        names.Add(nme);
                    }
                    return names;
                }
            }
            catch (Exception)
            { 
            
            }

            return null;
        }

        /// <summary>
        /// name/value pair with user/tag
        /// </summary>
        /// <param name="Tag"></param>
        /// <returns></returns>
        public  static List<user.NamedValueWithOwner> GetAllValuesForTagName(String Name, String Tag)
        {
            // The trace text is the same as in GetAllValuesForTag and shows only the tag.
            Trace.WriteLine("[cshell][nvtbl]GetAllValuesForTag:" + Tag);
            try
            {
                DbCommand cmd = mDB.CreateDBCmd("SELECT * from clientnamedvalue where Name=@Name AND Tag=@Tag");
                using (cmd)
                {
                    mDB.AddParameter(cmd, "@Name", Name);
                    mDB.AddParameter(cmd, "@Tag", Tag);
                    DataTable dt = mDB.GetData(cmd);

                    if (dt == null)
                    {
                        return null;
                    }

                    List<user.NamedValueWithOwner> names = new List<user.NamedValueWithOwner>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        user.NamedValueWithOwner nme = GetNamedValueWithOwnerFromDataRow(dr);
                        names.Add(nme);
                    }
                    return names;
                }
            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        ///get the count of records in DB
        /// </summary>
        /// <returns></returns>
        public static long GetDBRecordsCount()
        {
            try
            {

                // Counts rows across all users and tags. -1 means either no result row or an
                // exception.
                using (DbCommand cmd = mDB.CreateDBCmd("SELECT count(*) as TotalCount FROM clientnamedvalue "))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    DataTable dt = mDB.GetData(cmd);
                    if (dt.Rows == null || dt.Rows.Count == 0)
                    {
                        return -1;
                    }
                    return long.Parse(dt.Rows[0]["TotalCount"].ToString());

                }

            }
            catch (Exception ex2)
            {
                Trace.WriteLine("[PurgeDBRecordWorker]excep:" + ex2.Message);
            }
            return -1;
        }

        /// <summary>
        /// parse a namevalue with owner fromthe datarow
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static user.NamedValueWithOwner GetNamedValueWithOwnerFromDataRow(DataRow dr)
        {
            user.NamedValueWithOwner res = new user.NamedValueWithOwner();
            // The as-cast turns a DBNull Name or Value into null instead of throwing. Tag is not
            // copied to the result.
            res.Name = dr["Name"] as string;
            res.Value = dr["Value"] as string;
            res.UserGuid = GetGuid(dr["UserGuid"]);
            try
            {
                // A LastAccessTime string that DateTime.Parse rejects is caught here, leaving the
                // field as the new object had it.
                res.LastAccessTime = SafeGetDateTime(dr["LastAccessTime"]);
            }
            catch (Exception)
            { 

            }

            return res;
        }
        
        /// <summary>
        /// get guid. this is special handling based on type of database
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static Guid GetGuid(Object o)
        {
            // A DBNull guid becomes Guid.Empty.
            if (DBNull.Value.Equals(o))
            {
                return Guid.Empty;
            }
            try
            {
                
                // On SQL Server the value is unboxed straight to Guid. A value of any other type
                // throws, and the outer catch turns that into Guid.Empty with no parse attempt.
                if (mDB.Type ==CSDBType.sqlserver)
                {
                    return (Guid)o;
                }
                
                try
                {
                    // For other databases the value is first cast to string and parsed. The
                    // fallback below formats a non-string value with ToString and parses that
                    // text.
                    return new Guid((string)o);
                }
                catch (Exception)
                {
                }
                return new Guid(o.ToString());
            }
            catch (Exception)
            {
                // Every path ends in a Guid, so this method never throws. A null argument fails
                // both the cast and ToString and lands here as Guid.Empty.
                return Guid.Empty;
            }
        }

        /// <summary>
        /// try parse datetime
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static DateTime SafeGetDateTime(Object o)
        {
            // DBNull gives the current local time rather than a fixed value, so a missing
            // timestamp reads as "now".
            if (DBNull.Value.Equals(o))
            {
                return DateTime.Now;
            }
            try
            {
                // A provider that already returns DateTime is served directly, and the failed
                // unbox for any other type is swallowed.
                return (DateTime)o;
            }
            catch (Exception)
            {
            }
            // Strings are parsed with DateTime.Parse using the current culture. A string it cannot
            // read throws FormatException to the caller, and a null argument throws
            // NullReferenceException here.
            return DateTime.Parse(o.ToString());
        }

        /// <summary>
        /// get string. this creates a empty string in case of a null string
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static String GetStr(Object o)
        {
            // DBNull becomes an empty string. A non-string value makes the cast below throw
            // InvalidCastException, and null is returned as null.
            if (DBNull.Value.Equals(o))
            {
                return "";
            }
            return (string)o;

        }
    }
}
