/*
 * Runs SQL Server commands for the user module, each on a new UserDBConnManager connection inside
 * its own transaction at the class-wide isolation level, and builds small helpers on top of them.
 * GetData returns the first result table, while ExecuteNonQuery and ExecuteScalar run a command
 * and then commit. DBSize, ExecuteCmd, AddMoreIndexes and the named-value writers all route
 * through these three. A caller's command has its Connection and Transaction overwritten, except
 * in GetData when a connection is already set. The SafeConvert helpers turn DBNull column values
 * into false or 0.
 */
namespace user
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;

    public class DB
    {
        /// <summary>
        /// Shared by every transaction begun here; ReadUncommitted lets reads see rows that other
        /// transactions have not yet committed, without waiting on their locks.
        /// </summary>
        private static System.Data.IsolationLevel _isolationLevel = System.Data.IsolationLevel.ReadUncommitted;

        /// <summary>
        /// Private constructor: the class is only used through its static members.
        /// </summary>
        private DB()
        {
        }

        public static System.Data.IsolationLevel IsolationLevel
        {
            get
            {
                return _isolationLevel;
            }
        }

        /// <summary>
        /// Returns the first table filled from cmd. If cmd already has a connection, it is used as
        /// is and no transaction is started here; otherwise a new connection and transaction are
        /// created for this one read.
        /// </summary>
        public static DataTable GetData(SqlCommand cmd)
        {
            System.Diagnostics.Debug.WriteLine("GetData:" + cmd.CommandText);
            try
            {
                if (cmd.Connection != null)
                {
                    using (System.Data.DataSet dataSet = new System.Data.DataSet())
                    {
                        using (System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter())
                        {
                            adapter.SelectCommand = cmd;
                            adapter.Fill(dataSet);
                            // Tables[0] is the first result set; a command that returns no result
                            // set leaves the DataSet without tables, and this index throws.
                            return dataSet.Tables[0];
                        }

                    }
                }
                else
                {
                    using (UserDBConnManager conn = new UserDBConnManager())
                    {
                        // The transaction comes from OpenDBConnection, while the command is bound
                        // to DBConnection below; the command's connection must be the
                        // transaction's connection, or execution throws.
                        using (System.Data.SqlClient.SqlTransaction transaction = conn.OpenDBConnection.BeginTransaction(_isolationLevel))
                        {
                            try
                            {
                                cmd.Transaction = transaction;
                                using (System.Data.DataSet dataSet = new System.Data.DataSet())
                                {
                                    using (System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter())
                                    {
                                        adapter.SelectCommand = cmd;
                                        adapter.SelectCommand.Connection = conn.DBConnection;
                                        adapter.Fill(dataSet);
                                        return dataSet.Tables[0];
                                    }
                                }
                            }
                            finally
                            {
                                // Commit sits in finally, so it runs after the table has been
                                // taken for return and also when Fill throws, before the exception
                                // leaves.
                                transaction.Commit();
                            }
                        }
                    }

                }

            }
            finally
            {
                
            }
        }

        public static DataTable GetData(string commandText)
        {
            System.Diagnostics.Debug.WriteLine("GetData:" + commandText);
            try
            {
                using (UserDBConnManager conn = new UserDBConnManager())
                {
                    using (System.Data.SqlClient.SqlTransaction transaction = conn.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        try
                        {
                            using (System.Data.SqlClient.SqlCommand cmd = conn.DBConnection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandType = System.Data.CommandType.Text;
                                cmd.CommandText = commandText;
                                using (System.Data.DataSet dataSet = new System.Data.DataSet())
                                {
                                    using (System.Data.SqlClient.SqlDataAdapter adapter = new System.Data.SqlClient.SqlDataAdapter())
                                    {
                                        adapter.SelectCommand = cmd;
                                        adapter.SelectCommand.Connection = conn.DBConnection;
                                        adapter.Fill(dataSet);
                                        return dataSet.Tables[0];
                                    }
                                }
                            }
                        }
                        finally
                        {
                            transaction.Commit();
                        }
                    }
                }


            }
            finally
            {
                
            }
        }

        /// <summary>
        /// Binds cmd to a new connection and transaction, runs it, and then commits; if
        /// ExecuteNonQuery throws, Commit is skipped and disposing the transaction rolls it back.
        /// </summary>
        public static void ExecuteNonQuery(SqlCommand cmd)
        {
            System.Diagnostics.Debug.WriteLine("ExecuteNonQuery:" + cmd.CommandText);
            try
            {
                using (UserDBConnManager conn = new UserDBConnManager())
                {
                    using (System.Data.SqlClient.SqlTransaction transaction = conn.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        cmd.Connection = conn.DBConnection;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
            }
            finally
            {
                
            }

        }

        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows; it commits
        /// only after a successful run, as ExecuteNonQuery does.
        /// </summary>
        public static object ExecuteScalar(SqlCommand cmd)
        {
            System.Diagnostics.Debug.WriteLine("ExecuteScalar:" + cmd.CommandText);
            try
            {
                using (UserDBConnManager conn = new UserDBConnManager())
                {
                    using (System.Data.SqlClient.SqlTransaction transaction = conn.OpenDBConnection.BeginTransaction(_isolationLevel))
                    {
                        cmd.Connection = conn.DBConnection;
                        cmd.Transaction = transaction;
                        object obj2 = cmd.ExecuteScalar();
                        transaction.Commit();
                        return obj2;
                    }
                }


            }
            finally
            {
                
            }

        }

        public static int DBSize()
        {
            // sysfiles reports size in 8 KB pages, and 128 pages make 1 MB, so the result is the
            // database size in MB: 25,600 pages give 200.
            using (SqlCommand cmd = new SqlCommand("select sum(cast(size as integer))/128 from sysfiles"))
            {
                cmd.CommandType = CommandType.Text;
                // The command has no connection of its own; ExecuteScalar supplies one. The sum of
                // integer casts comes back as a boxed int, which is the type this cast expects.
                return (int)ExecuteScalar(cmd);
            }

        }

        /// <summary>
        /// As the stored procedure of this name: the pkid of the value's record, 0 when it was not written.
        /// </summary>
        public static int xaf_put_named_value2(Guid UserId, string Name, string Value, string Tag)
        {
            // A zero result from AddOrUpdateSetting returns 0 at once, with no lookup.
            if (NamedValueTable.AddOrUpdateSetting(UserId, Name, Value, Tag) == 0)
                return 0;
            // Value is not in the filter, so the row is found by user, name and tag alone; if
            // several rows match, the pkid of the first row returned is used.
            using (System.Data.Common.DbCommand cmd = DBTable.CreateDBCmd("SELECT pkid FROM xaf_NamedValue WHERE UserGuid=@UserGuid AND Name=@Name AND Tag=@Tag"))
            {
                DBTable.AddParameter(cmd, "UserGuid", UserId);
                DBTable.AddParameter(cmd, "Name", Name);
                DBTable.AddParameter(cmd, "Tag", Tag);
                DataTable table = DBTable.GetData(cmd);
                if (table == null || table.Rows.Count == 0)
                    return 0;
                // The long from SafeConvertToLong is narrowed to int.
                return (int)DBTable.SafeConvertToLong(table.Rows[0]["pkid"]);
            }
        }

        public static int xaf_put_named_value2_old(System.Guid UserId, string Name, string Value, string Tag)
        {
            string commandText = "xaf_put_named_value2";
            try
            {
                using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(commandText))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@UserGuid", UserId);
                    cmd.Parameters.AddWithValue("@Name", Name);
                    cmd.Parameters.AddWithValue("@Value", Value);
                    cmd.Parameters.AddWithValue("@Tag", Tag);
                    System.Data.SqlClient.SqlParameter returnValue = cmd.Parameters.Add("@pkid", System.Data.SqlDbType.Int);
                    returnValue.Direction = System.Data.ParameterDirection.ReturnValue;
                    // The scalar result is not used; @pkid holds the procedure's return value only
                    // once execution has finished.
                    object outvalue = ExecuteScalar(cmd);
                    return (int)cmd.Parameters["@pkid"].Value;
                }
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Runs cmdText as a non-query in its own transaction; every exception is discarded, so
        /// callers cannot tell success from failure.
        /// </summary>
        public static void ExecuteCmd(string cmdText)
        {
            try
            {
                using (SqlCommand cmd = new SqlCommand(cmdText))
                {
                    cmd.CommandType = CommandType.Text;
                    ExecuteNonQuery(cmd);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Set once AddMoreIndexes has started; it is public and static, so the flag holds for the
        /// whole process.
        /// </summary>
        public static bool m_Added = false;

        public static void AddMoreIndexes()
        {
            if (m_Added)
                return;

            // Set before the index commands run, so an index whose CREATE failed is not retried on
            // later calls.
            m_Added = true;

            const string cmdText =
                "CREATE NONCLUSTERED INDEX [fcl_firstName] ON [dbo].[xaf_User] (\t[FirstName] ASC)";

            // Each CREATE runs separately; if one fails, for example because the index already
            // exists, ExecuteCmd swallows the error and the next CREATE still runs.
            ExecuteCmd(cmdText);

            const string cmdText2 =
                "CREATE NONCLUSTERED INDEX [fcl_lastName] ON [dbo].[xaf_User] (\t[LastName] ASC)";

            ExecuteCmd(cmdText2);

            const string cmdText3 =
                "CREATE NONCLUSTERED INDEX [fcl_DomainId] ON [dbo].[xaf_User] (\t[DomainId] ASC)";


            ExecuteCmd(cmdText3);

            


        }

        /// <summary>
        /// DBNull gives false; anything else must be a boxed bool, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public static bool SafeConvertToBool(object o)
        {
            if(System.DBNull.Value.Equals(o))
                return false;

            return (bool)o;
        }

        public static long SafeConvertToLong(object o)
        {
            long id = 0;
            if (System.DBNull.Value.Equals(o))
                id = 0;
            else
            {
                try
                {

                    // Unboxing succeeds only for a boxed long: a boxed int 42 throws here and is
                    // then parsed from its text "42" below. A non-numeric value makes long.Parse
                    // throw, and a null input throws on ToString.
                    id = (long)o; 
                }
                catch (Exception)
                {
                    id = long.Parse(o.ToString());
                }


            }

            return id;

        }
    }
}
