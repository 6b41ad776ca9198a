/*
 * Stores one long value per Guid in the xaf_ScoreBoard table. The first use of the type checks the
 * table and creates it if missing, with the result kept in m_Enabled. Set writes a value, either
 * the current tick count or one the caller gives. Get reads it back and falls back to 0.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Data;
using System.Data.Common;


namespace user {
    public class GladDBScoreBoard : GladLogginDB
    {
        /// <summary>
        /// Set and Get do not read this flag; they run even if the table could not be created.
        /// </summary>
        public static bool m_Enabled = TableExists();

        public static bool TableExists()
        {
            VerifyDBVer();
            if (TableExists("xaf_ScoreBoard")) return true;
            // Created only when the first lookup misses; the second lookup decides whether the
            // table is reported as present.
            InitializeSchema();
            return TableExists("xaf_ScoreBoard");
        }

        static void InitializeSchema()
        {
            GladDBSchemaMgr DBSchemaMgr = new GladDBSchemaMgr(m_Database);
            DBSchemaMgr.InitializeScoreBoard();
        }

        /// <summary>
        /// Stamps the object with the current local time as DateTime ticks. This is the same
        /// select-then-update-or-insert as the two-argument overload, run in one transaction.
        /// </summary>
        public static bool Set(Guid ObjectId)
        {
            // The time is taken before the connection opens, so the stored value is the moment of
            // the call, not of the commit.
            long ObjectValue=DateTime.Now.Ticks;
            try {
                using (GladDataBaseConnection dbConn = GladLogginDB.GetDbConnection()) {
                    using (DbTransaction DbT = dbConn.StartTranscation()) {
                        bool found = false;
                        using (DbCommand DBCmd = CreateDBCmd("SELECT * FROM xaf_ScoreBoard WHERE ObjectId=@ObjectId")) {
                            AddParameter(DBCmd, "ObjectId", ObjectId);
                            DataTable DT = GetData(dbConn, DbT, DBCmd);
                            // Any returned row counts as a match. ObjectId is used as the sole key
                            // for both the update and the insert.
                            if (null != DT && null != DT.Rows && DT.Rows.Count != 0)
                                found = true;
                        }

                        if (found) {
                            using (DbCommand DBCmd = CreateDBCmd("Update xaf_ScoreBoard SET ObjectValue=@ObjectValue WHERE ObjectId=@ObjectId")) {
                                AddParameter(DBCmd, "ObjectValue", ObjectValue);
                                AddParameter(DBCmd, "ObjectId", ObjectId);

                                ExecuteNonQuery(dbConn, DbT, DBCmd);
                            }
                        } else {
                            using (DbCommand DBCmd = CreateDBCmd("INSERT INTO xaf_ScoreBoard (ObjectId, ObjectValue) Values (@ObjectId, @ObjectValue)")) {
                                AddParameter(DBCmd, "ObjectId", ObjectId);
                                AddParameter(DBCmd, "ObjectValue", ObjectValue);

                                ExecuteNonQuery(dbConn, DbT, DBCmd);
                            }
                        }

                        // Without this commit the write is discarded when the transaction is
                        // disposed.
                        DbT.Commit();
                    }
                }

                return true;
            } catch (Exception excep) {
                // Uses System.Diagnostics.Trace directly rather than the GladTrace used elsewhere
                // in this code.
                Trace.WriteLine("[GladDBScoreBoard]Set, excep:"+ObjectId+","+excep.Message);
            }

            return false;
        }

        /// <summary>
        /// Stores the caller's value as given, with no check on its range.
        /// </summary>
        public static bool Set(Guid ObjectId,long ObjectValue)
        {

            try
            {
                using (GladDataBaseConnection dbConn = GladLogginDB.GetDbConnection())
                {
                    using (DbTransaction DbT = dbConn.StartTranscation())
                    {
                        bool found = false;
                        using (DbCommand DBCmd = CreateDBCmd("SELECT * FROM xaf_ScoreBoard WHERE ObjectId=@ObjectId"))
                        {
                            AddParameter(DBCmd, "ObjectId", ObjectId);
                            DataTable DT = GetData(dbConn,DbT,DBCmd);
                            if (null != DT && null != DT.Rows && DT.Rows.Count != 0)
                                found = true;
                        }
                        if (found) {
                            using (DbCommand DBCmd = CreateDBCmd("Update xaf_ScoreBoard SET ObjectValue=@ObjectValue WHERE ObjectId=@ObjectId")) {
                                AddParameter(DBCmd, "ObjectValue", ObjectValue);
                                AddParameter(DBCmd, "ObjectId", ObjectId);

                                ExecuteNonQuery(dbConn, DbT, DBCmd);
                            }
                        }
                        else
                        {
                            using (DbCommand DBCmd = CreateDBCmd("INSERT INTO xaf_ScoreBoard (ObjectId, ObjectValue) Values (@ObjectId, @ObjectValue)")) {
                                AddParameter(DBCmd, "ObjectId", ObjectId);
                                AddParameter(DBCmd, "ObjectValue", ObjectValue);

                                ExecuteNonQuery(dbConn, DbT, DBCmd);
                            }
                        }

                        DbT.Commit();
                    }
                }

                return true;
            }
            catch (Exception excep)
            {
                Trace.WriteLine("[GladDBScoreBoard]Set, excep:"+ObjectId+","+excep.Message);
            }

            return false;
        }


        /// <summary>
        /// Returns the stored value, or 0 when there is no row or any exception occurs. A stored 0
        /// therefore cannot be told apart from a missing one.
        /// </summary>
        public static long Get(Guid ObjectId)
        {
            DbCommand DBCmd = CreateDBCmd("SELECT * FROM xaf_ScoreBoard WHERE ObjectId=@ObjectId");
             try {
                 using (DBCmd) {
                     AddParameter(DBCmd, "ObjectId", ObjectId);
                     // Runs outside any transaction through the base class's own connection
                     // handling. A null table makes the next line throw, which ends in the 0
                     // fallback.
                     DataTable DT = GetData(DBCmd);
                     if (null == DT.Rows || DT.Rows.Count == 0) {
                         return 0;
                     }
                     // Only the first row is read, through SafeConvertToLong.
                     return SafeConvertToLong(DT.Rows[0]["ObjectValue"]);
                 }
             } catch (Exception excep) {
                 Trace.WriteLine("[GladDBScoreBoard]Get, except:" + ObjectId + "," + excep.Message);               
            }
            return 0;
        }




    }
}
