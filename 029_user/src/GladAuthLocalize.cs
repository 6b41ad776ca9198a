/*
 * Stores and reads localized strings in the xaf_LocalTrans table through the static helpers of
 * GladLogginDB. The static m_Enabled initializer runs TableExists the first time the type is used.
 * TableExists checks the database version and creates the table if it is missing.
 * AddLocalizeString inserts one row and retries up to three times. The readers return either a
 * key-to-value map for one file and language, or every row ordered by update time.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace user
{
    /// <summary>
    /// Data-contract result with an empty XML namespace that carries one TallanorRole, serialized
    /// as the first member.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace="")]
    public class TallanorRoleResult : Result
    {
        private TallanorRole m_Role = null;
        [System.Runtime.Serialization.DataMember(Order = 0)]
        public TallanorRole Role { get { return m_Role; } set { m_Role = value; } }
    }
    public class GladDBLocalize : GladLogginDB
    {
        /// <summary>
        /// Set once during type initialization, so the first use of this class may touch the
        /// database and create the table.
        /// </summary>
        public static bool m_Enabled = TableExists();
        public const string tableName = "xaf_LocalTrans";
        /// <summary>
        /// Returns true at once if the table is present; otherwise it asks the schema manager to
        /// create it and checks again, so it returns false only if the table is still missing after
        /// that attempt.
        /// </summary>
        public static bool TableExists()
        {
            GladLogginDB.VerifyDBVer();
            if (GladLogginDB.TableExists(tableName) == true)
                return true;
            InitializeSchema();
            return GladLogginDB.TableExists(tableName);
        }
        public static void InitializeSchema()
        {
            GladDBSchemaMgr gladdbschmgr = new GladDBSchemaMgr(GladLogginDB.m_Database);
            gladdbschmgr.InitializeLocalizeTable();
        }
        /// <summary>
        /// The key is generated once, before the loop, so every retry inserts the same UniqueKey.
        /// If the first attempt throws and the second succeeds, the method returns true after two
        /// tries; after three failed tries it returns false.
        /// </summary>
        public static bool AddLocalizeString(DateTime UpdateTime, string UpdateUser,string FileName, string StringKey, string StringValue, int ActionStatus, string LangId)
        {
            Guid UniqueKey = Guid.NewGuid();

            for (int i = 0; i < 3; i++)
            {
                if (IntenalAddLocalizeString(UpdateTime, UpdateUser, FileName, StringKey, StringValue, ActionStatus, LangId, UniqueKey) == true)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Any exception from building or running the insert is traced and becomes false, which
        /// lets the caller retry. True means ExecuteNonQuery returned without throwing.
        /// </summary>
        public static bool IntenalAddLocalizeString(DateTime UpdateTime, string UpdateUser,string FileName, string StringKey, string StringValue, int ActionStatus, string LangId,Guid UniqueKey)
        {
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("INSERT INTO xaf_LocalTrans      (UpdateTime,FileName,StringKey,LangId,StringValue,UpdateUser,ActionStatus,UniqueKey) VALUES (@UpdateTime ,@FileName ,@StringKey ,@LangId ,@StringValue ,@UpdateUser ,@ActionStatus, @UniqueKey)"))
                {
                    cmd.CommandType = System.Data.CommandType.Text;
                    GladLogginDB.AddParameter(cmd, "UpdateTime", UpdateTime);
                    GladLogginDB.AddParameter(cmd, "FileName", FileName);
                    GladLogginDB.AddParameter(cmd, "StringKey", StringKey);
                    GladLogginDB.AddParameter(cmd, "LangId", LangId);
                    GladLogginDB.AddParameter(cmd, "StringValue", StringValue);
                    GladLogginDB.AddParameter(cmd, "UpdateUser", UpdateUser);
                    GladLogginDB.AddParameter(cmd, "ActionStatus", ActionStatus);
                    GladLogginDB.AddParameter(cmd, "UniqueKey", UniqueKey);
                    GladLogginDB.ExecuteNonQuery(cmd);
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Indexer]AddLocalize, ex:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Never returns null: on a query failure it returns the entries collected so far, which
        /// may be an empty map.
        /// </summary>
        public static Dictionary<string, string> GetTranslationByFileAndCulture(string filename, string culture)
        {
            
            Dictionary<string, string> dict = new Dictionary<string, string>();
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT *  FROM xaf_localtrans where FileName=@name and LangId=@lang;"))
                {
                    // Parameters are built with the provider's own type: SqlClient when DBType is
                    // sqlserver, and the MySQL client for any other value.
                    if (GladLogginDB.DBType == DatabaseType.sqlserver)
                    {
                        System.Data.SqlClient.SqlParameter param = new System.Data.SqlClient.SqlParameter("@name", filename);
                        System.Data.SqlClient.SqlParameter param1 = new System.Data.SqlClient.SqlParameter("@lang", culture);
                        cmd.Parameters.Add(param);
                        cmd.Parameters.Add(param1);
                    }
                    else
                    {
                        MySql.Data.MySqlClient.MySqlParameter param = new MySql.Data.MySqlClient.MySqlParameter("@name", filename);
                        MySql.Data.MySqlClient.MySqlParameter param1 = new MySql.Data.MySqlClient.MySqlParameter("@lang", culture);
                        cmd.Parameters.Add(param);
                        cmd.Parameters.Add(param1);
                    }
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        try
                        {
                            string FileName = (string)dr["FileName"];
                            string StringKey = (string)dr["StringKey"];
                            string StringValue = (string)dr["StringValue"];
                            // Rows with an empty key or value are skipped. When two rows share a
                            // key, the later row overwrites the earlier one, so for rows "k=a"
                            // then "k=b" the result holds "k=b".
                            if ((string.IsNullOrEmpty(StringKey) == true) || (string.IsNullOrEmpty(StringValue) == true))
                                continue;
                            dict[StringKey] = StringValue;
                        }
                        catch (Exception exp)
                        {
                        }
                    }
                    return dict;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[localize] GetAllTranslationByDate exception:" + ex.Message);
                return dict;
            }
        }

        /// <summary>
        /// Unlike the per-file reader, this returns null when the query fails. Rows come in
        /// ascending UpdateTime, and the list keeps every row, including repeated keys.
        /// </summary>
        public static List<GladDBStringEntry> GetAllTranslationByDate()
        {
            try
            {
                using (DbCommand cmd = GladLogginDB.CreateDBCmd("SELECT *  FROM xaf_localtrans order by UpdateTime ASC;"))
                {
                    System.Data.DataTable dt = GladLogginDB.GetData(cmd);
                    List<GladDBStringEntry> dict = new List<GladDBStringEntry>();
                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        try
                        {
                            GladDBStringEntry add = new GladDBStringEntry();
                            add.FileName = (string)dr["FileName"];
                            add.StringKey = (string)dr["StringKey"];
                            add.StringValue = (string)dr["StringValue"];
                            dict.Add(add);
                        }
                        catch (Exception exp) { }
                    }
                    return dict;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[localize] GetAllTranslationByDate exception:" +ex.Message);
                return null;
            }
        }
    }
    /// <summary>
    /// Plain holder for one translation row; the update time and language are not carried.
    /// </summary>
    public class GladDBStringEntry
    {
        public string FileName;
        public string StringKey;
        public string StringValue;
    }
}
