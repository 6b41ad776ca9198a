/*
 * Stores release history in three tables: one row per release with build numbers, notes, a release
 * date and a live flag; free-text descriptions keyed to a release; and rows of upgrade,
 * standalone, client and agent download links with their own live flag. The static m_Enabled flag
 * is set on first use by TableExists, which creates any missing table in the SQL dialect of the
 * connection and reports whether all three now exist. AddRelease, GetMostRecentRelease and
 * GetReleasesList retry that check while the flag is false, and give up with "-1" or null if it
 * stays false. Each row-level add, update, delete and publish method sends a parameterized command
 * through the base class helpers and catches every exception, reporting false or "-1". Reads fill
 * a DataTable and map it through the FromDataTable helpers, where each release row triggers a
 * further query for its descriptions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Common;
using user;
using System.Web;
using System.Security.Cryptography;

namespace reseller.ReleaseLannoLix
{
    /// <summary>
    /// Holds only static members that call the base class's connection helpers (DBType, DBSubType,
    /// CreateDBCmd, AddParameter, GetData, ExecuteNonQuery, ExecuteCmd), so every caller shares the
    /// one m_Enabled flag.
    /// </summary>
    public class ReleaseHistoryDB : GladLogginDB
    {
        /// <summary>
        /// Set by TableExists when the class is first used, which may create missing tables as a
        /// side effect. While it is false, AddRelease, GetMostRecentRelease and GetReleasesList
        /// call TableExists again before doing any work; the other methods never consult it.
        /// </summary>
        public static bool m_Enabled = TableExists();

        /// <summary>
        /// The private constructor keeps the class from being instantiated; callers use the static
        /// members directly.
        /// </summary>
        private ReleaseHistoryDB()
        { 
        }

        /// <summary>
        /// Drops all three tables through one command text, in the order release, description,
        /// download links.
        /// </summary>
        public static void DeleteTables()
        {
            StringBuilder sbSQL = new StringBuilder("DROP TABLE dbo.xaf_ReleaseLannoLixHistory; ", 500);
            sbSQL.Append("DROP TABLE dbo.xaf_ReleaseLannoLixHistoryDescription; ");
            sbSQL.Append("DROP TABLE dbo.xaf_ReleaseLannoLixHistoryDownloadLinks; ");
            ExecuteCmd(sbSQL.ToString());
            // Clearing the flag makes the next guarded call rerun TableExists, which recreates the
            // three tables empty rather than querying tables that are gone.
            m_Enabled = false;
        }

        /// <summary>
        /// Creates the main release table. The SQLcRm branch uses the dbo schema, IDENTITY and a
        /// descending ReleaseDate index. The PostgreSQL branch uses SERIAL, text and timestamp(3).
        /// The remaining branch uses AUTO_INCREMENT, LONGTEXT and datetime(3), with no secondary index.
        /// </summary>
        public static void InitializeSchema_ReleaseHistoryTable()
        {
            StringBuilder sbSQL = new StringBuilder("", 1000);
            // The SQL Server test reads DBType while the PostgreSQL test reads DBSubType, so a
            // connection that is not SQL Server is told apart by its subtype, and every subtype
            // other than PostgreSQL gets the AUTO_INCREMENT syntax.
            if (DBType == DatabaseType.sqlserver)
            {
                sbSQL.Append("CREATE TABLE dbo.xaf_ReleaseLannoLixHistory( ");
                sbSQL.Append("PKey int IDENTITY(1, 1) NOT NULL, ");
                sbSQL.Append("BuildNumber nvarchar(30) NOT NULL, ");
                sbSQL.Append("AgentNumber nvarchar(30) NOT NULL, ");
                sbSQL.Append("MacClientNumber nvarchar(30) NOT NULL, ");
                sbSQL.Append("DownloadURL nvarchar(250) NULL, ");
                sbSQL.Append("DownloadText nvarchar(250) NULL, ");
                sbSQL.Append("Notes nvarchar(MAX) NULL, ");
                sbSQL.Append("ReleaseDate datetime NULL, ");
                sbSQL.Append("IsLive bit NOT NULL, ");
                // PKey is the value AddRelease reads back and returns, and the key that
                // description and download link rows store in their ReleaseHistoryPKey column.
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistory PRIMARY KEY CLUSTERED ( PKey ASC ) ); ");
                // The index runs newest first, matching the ORDER BY ReleaseDate DESC of
                // GetMostRecentRelease and GetReleasesList; it is created in the same command text
                // as the table.
                sbSQL.Append("CREATE NONCLUSTERED INDEX ReleaseDateIdx ON dbo.xaf_ReleaseLannoLixHistory ( ReleaseDate DESC );");
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                sbSQL.Append("CREATE TABLE xaf_ReleaseLannoLixHistory( ");
                sbSQL.Append("PKey SERIAL NOT NULL, ");
                sbSQL.Append("BuildNumber varchar(30) NOT NULL, ");
                sbSQL.Append("AgentNumber varchar(30) NOT NULL, ");
                sbSQL.Append("MacClientNumber varchar(30) NOT NULL, ");
                sbSQL.Append("DownloadURL varchar(250) NULL, ");
                sbSQL.Append("DownloadText varchar(250) NULL, ");
                sbSQL.Append("Notes text NULL, ");
                sbSQL.Append("ReleaseDate timestamp(3) NULL, ");
                // IsLive is smallint here instead of bit, so the literals 1 and 0 written by the
                // publish methods and tested by the IsLive=1 filters are plain integers on this
                // database as well.
                sbSQL.Append("IsLive smallint NOT NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistory PRIMARY KEY ( PKey ) ) ;");
            }
            else
            {
                sbSQL.Append("CREATE TABLE xaf_ReleaseLannoLixHistory( ");
                sbSQL.Append("PKey int AUTO_INCREMENT NOT NULL, ");
                sbSQL.Append("BuildNumber nvarchar(30) NOT NULL, ");
                sbSQL.Append("AgentNumber nvarchar(30) NOT NULL, ");
                sbSQL.Append("MacClientNumber nvarchar(30) NOT NULL, ");
                sbSQL.Append("DownloadURL nvarchar(250) NULL, ");
                sbSQL.Append("DownloadText nvarchar(250) NULL, ");
                sbSQL.Append("Notes LONGTEXT NULL, ");
                sbSQL.Append("ReleaseDate datetime(3) NULL, ");
                sbSQL.Append("IsLive bit NOT NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistory PRIMARY KEY ( PKey ASC ) ) ;");
            }
            // The whole text, including the SQL Server index statement, is sent as a single
            // command.
            ExecuteCmd(sbSQL.ToString());
        }

        /// <summary>
        /// Creates the description table. ReleaseHistoryPKey links each row to
        /// xaf_ReleaseLannoLixHistory.PKey; no foreign key is declared, so the parent's existence is
        /// not enforced.
        /// </summary>
        public static void InitializeSchema_ReleaseHistoryDescriptionTable()
        {
            StringBuilder sbSQL = new StringBuilder("", 1000);
            if (DBType == DatabaseType.sqlserver)
            {
                sbSQL.Append("CREATE TABLE dbo.xaf_ReleaseLannoLixHistoryDescription( ");
                sbSQL.Append("PKey int IDENTITY(1, 1) NOT NULL, ");
                sbSQL.Append("ReleaseHistoryPKey int NOT NULL, ");
                sbSQL.Append("Description nvarchar(1000) NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistoryDescription PRIMARY KEY CLUSTERED ( PKey ASC ) ); ");
                // Indexed by parent key because descriptions are read and deleted by
                // ReleaseHistoryPKey in GetDescriptionList and DeleteRelease.
                sbSQL.Append("CREATE NONCLUSTERED INDEX ReleaseHistoryPKeyIdx ON dbo.xaf_ReleaseLannoLixHistoryDescription ( ReleaseHistoryPKey DESC ); ");
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                sbSQL.Append("CREATE TABLE xaf_ReleaseLannoLixHistoryDescription( ");
                sbSQL.Append("PKey SERIAL NOT NULL, ");
                sbSQL.Append("ReleaseHistoryPKey int NOT NULL, ");
                sbSQL.Append("Description varchar(1000) NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistoryDescription PRIMARY KEY ( PKey ) ) ;");
            }
            else
            {
                sbSQL.Append("CREATE TABLE xaf_ReleaseLannoLixHistoryDescription( ");
                sbSQL.Append("PKey int AUTO_INCREMENT NOT NULL, ");
                sbSQL.Append("ReleaseHistoryPKey int NOT NULL, ");
                sbSQL.Append("Description nvarchar(1000) NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistoryDescription PRIMARY KEY ( PKey ASC ) ) ;");
            }
            ExecuteCmd(sbSQL.ToString());
        }

        /// <summary>
        /// Creates the download links table: ten URL and text pairs of 250 characters each, a
        /// ReleaseHistoryPKey naming the release the links belong to, and an IsLive flag kept
        /// separate from the release's own flag. As with descriptions, no foreign key is declared,
        /// and only the SQL Server branch adds an index on ReleaseHistoryPKey.
        /// </summary>
        public static void InitializeSchema_ReleaseHistoryDownloadLinksTable()
        {
            StringBuilder sbSQL = new StringBuilder("", 1000);
            if (DBType == DatabaseType.sqlserver)
            {
                sbSQL.Append("CREATE TABLE dbo.xaf_ReleaseLannoLixHistoryDownloadLinks( ");
                sbSQL.Append("PKey int IDENTITY(1,1) NOT NULL, ");
                sbSQL.Append("ReleaseHistoryPKey int NOT NULL, ");
                sbSQL.Append("UpgradeURL nvarchar(250) NULL, ");
                sbSQL.Append("UpgradeTxt nvarchar(250) NULL, ");
                sbSQL.Append("StandaloneURL nvarchar(250) NULL, ");
                sbSQL.Append("StandaloneTxt nvarchar(250) NULL, ");
                sbSQL.Append("AutoUpgradeURL nvarchar(250) NULL, ");
                sbSQL.Append("AutoUpgradeTxt nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient1URL nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient1Txt nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient2URL nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient2Txt nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent1URL nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent1Txt nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent2URL nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent2Txt nvarchar(250) NULL, ");
                sbSQL.Append("MacClient1URL nvarchar(250) NULL, ");
                sbSQL.Append("MacClient1Txt nvarchar(250) NULL, ");
                sbSQL.Append("MacClient2URL nvarchar(250) NULL, ");
                sbSQL.Append("MacClient2Txt nvarchar(250) NULL, ");
                sbSQL.Append("MacClient3URL nvarchar(250) NULL, ");
                sbSQL.Append("MacClient3Txt nvarchar(250) NULL, ");
                // IsLive has no default, so every insert must supply it, as AddDownloadLink does;
                // PublishDownloadLinks later rewrites it across the whole table.
                sbSQL.Append("IsLive bit NOT NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistoryDownloadLinks PRIMARY KEY CLUSTERED ( PKey ASC ) ); ");
                sbSQL.Append("CREATE NONCLUSTERED INDEX ReleaseHistoryDownloadLinksPKeyIdx ON dbo.xaf_ReleaseLannoLixHistoryDownloadLinks ( ReleaseHistoryPKey DESC ); ");
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                sbSQL.Append("CREATE TABLE xaf_ReleaseLannoLixHistoryDownloadLinks( ");
                sbSQL.Append("PKey SERIAL NOT NULL, ");
                sbSQL.Append("ReleaseHistoryPKey int NOT NULL, ");
                sbSQL.Append("UpgradeURL varchar(250) NULL, ");
                sbSQL.Append("UpgradeTxt varchar(250) NULL, ");
                sbSQL.Append("StandaloneURL varchar(250) NULL, ");
                sbSQL.Append("StandaloneTxt varchar(250) NULL, ");
                sbSQL.Append("AutoUpgradeURL varchar(250) NULL, ");
                sbSQL.Append("AutoUpgradeTxt varchar(250) NULL, ");
                sbSQL.Append("WindowsClient1URL varchar(250) NULL, ");
                sbSQL.Append("WindowsClient1Txt varchar(250) NULL, ");
                sbSQL.Append("WindowsClient2URL varchar(250) NULL, ");
                sbSQL.Append("WindowsClient2Txt varchar(250) NULL, ");
                sbSQL.Append("ServerAgent1URL varchar(250) NULL, ");
                sbSQL.Append("ServerAgent1Txt varchar(250) NULL, ");
                sbSQL.Append("ServerAgent2URL varchar(250) NULL, ");
                sbSQL.Append("ServerAgent2Txt varchar(250) NULL, ");
                sbSQL.Append("MacClient1URL varchar(250) NULL, ");
                sbSQL.Append("MacClient1Txt varchar(250) NULL, ");
                sbSQL.Append("MacClient2URL varchar(250) NULL, ");
                sbSQL.Append("MacClient2Txt varchar(250) NULL, ");
                sbSQL.Append("MacClient3URL varchar(250) NULL, ");
                sbSQL.Append("MacClient3Txt varchar(250) NULL, ");
                sbSQL.Append("IsLive smallint NOT NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistoryDownloadLinks PRIMARY KEY ( PKey ) ); ");
            }
            else
            {
                sbSQL.Append("CREATE TABLE xaf_ReleaseLannoLixHistoryDownloadLinks( ");
                sbSQL.Append("PKey int AUTO_INCREMENT NOT NULL, ");
                sbSQL.Append("ReleaseHistoryPKey int NOT NULL, ");
                sbSQL.Append("UpgradeURL nvarchar(250) NULL, ");
                sbSQL.Append("UpgradeTxt nvarchar(250) NULL, ");
                sbSQL.Append("StandaloneURL nvarchar(250) NULL, ");
                sbSQL.Append("StandaloneTxt nvarchar(250) NULL, ");
                sbSQL.Append("AutoUpgradeURL nvarchar(250) NULL, ");
                sbSQL.Append("AutoUpgradeTxt nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient1URL nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient1Txt nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient2URL nvarchar(250) NULL, ");
                sbSQL.Append("WindowsClient2Txt nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent1URL nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent1Txt nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent2URL nvarchar(250) NULL, ");
                sbSQL.Append("ServerAgent2Txt nvarchar(250) NULL, ");
                sbSQL.Append("MacClient1URL nvarchar(250) NULL, ");
                sbSQL.Append("MacClient1Txt nvarchar(250) NULL, ");
                sbSQL.Append("MacClient2URL nvarchar(250) NULL, ");
                sbSQL.Append("MacClient2Txt nvarchar(250) NULL, ");
                sbSQL.Append("MacClient3URL nvarchar(250) NULL, ");
                sbSQL.Append("MacClient3Txt nvarchar(250) NULL, ");
                sbSQL.Append("IsLive bit NOT NULL, ");
                sbSQL.Append("CONSTRAINT PK_xaf_ReleaseLannoLixHistoryDownloadLinks PRIMARY KEY ( PKey ASC ) ); ");
            }
            ExecuteCmd(sbSQL.ToString());
        }


        /// <summary>
        /// Creates whichever of the three tables is missing, then checks all three again, so the
        /// result reflects the state after creation rather than before. It returns true only when
        /// every table now exists; for example, if just the download links table was absent and its
        /// CREATE succeeded, all three checks log True and the method returns true.
        /// </summary>
        public static bool TableExists()
        {
            if (!GladLogginDB.TableExists("xaf_ReleaseLannoLixHistory"))
                InitializeSchema_ReleaseHistoryTable();
            if (!GladLogginDB.TableExists("xaf_ReleaseLannoLixHistoryDescription"))
                InitializeSchema_ReleaseHistoryDescriptionTable();
            if (!GladLogginDB.TableExists("xaf_ReleaseLannoLixHistoryDownloadLinks"))
                InitializeSchema_ReleaseHistoryDownloadLinksTable();
            // These rechecks are what leave the flag false when a CREATE did not produce its
            // table.
            bool bHistExists = GladLogginDB.TableExists("xaf_ReleaseLannoLixHistory");
            bool bHistDescExists = GladLogginDB.TableExists("xaf_ReleaseLannoLixHistoryDescription");
            bool bHistDLLinksExists = GladLogginDB.TableExists("xaf_ReleaseLannoLixHistoryDownloadLinks");
            // The existence of each table is logged on every call, so repeated guard retries leave
            // a record of which table is missing.
            ReleaseHelpers.LogEvent("[ReleaseHistoryDB] TableExists: xaf_ReleaseLannoLixHistory: " + bHistExists.ToString() + " xaf_ReleaseLannoLixHistoryDescription: " + bHistDescExists.ToString() + " xaf_ReleaseLannoLixHistoryDownloadLinks: " + bHistDLLinksExists.ToString());
            return bHistExists && bHistDescExists && bHistDLLinksExists;
        }


        /// <summary>
        /// Inserts one release row, reads back its generated key and then inserts each entry of
        /// Descriptions as a child row. Returns the key as a string, or "-1" when the tables cannot
        /// be made available, no key comes back, or any exception is thrown. A null Descriptions
        /// list throws after the release row has been inserted, so that row stays while "-1" is
        /// returned.
        /// </summary>
        public static string AddRelease(string BuildNumber, string AgentNumber, string MacClientNumber, 
                                        string DownloadURL, string DownloadText, string Notes, DateTime ReleaseDate,
                                        List<string> Descriptions, int IsLive)
        {
            // A false flag triggers one more TableExists attempt, which may create the missing
            // tables before this insert runs.
            if (!m_Enabled)
                m_Enabled = TableExists();
            if (!m_Enabled)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]AddRelease: xaf_ReleaseLannoLixHistory/xaf_ReleaseLannoLixHistoryDescription/xaf_ReleaseLannoLixHistoryDownloadLinks tables do not exist");
                return "-1";
            }

            try
            {
                StringBuilder sbSQL = new StringBuilder("", 1000);
                sbSQL.Append("INSERT INTO xaf_ReleaseLannoLixHistory(BuildNumber, AgentNumber, MacClientNumber, DownloadURL, DownloadText, Notes, ReleaseDate, IsLive)");
                sbSQL.Append("                       VALUES (@BuildNumber, @AgentNumber, @MacClientNumber, @DownloadURL, @DownloadText, @Notes, @ReleaseDate, @IsLive) ");
                // The generated key is fetched in the same command text: SCOPE_IDENTITY on SQL
                // Server, LAST_INSERT_ID on MySQL, RETURNING on PostgreSQL. For any other subtype
                // nothing is appended, no key is read back and the method ends with "-1".
                if (DBType == DatabaseType.sqlserver)
                {
                    sbSQL.Append("; SELECT SCOPE_IDENTITY();");
                }
                else if (DBSubType == DatabaseType.mysql)
                {
                    sbSQL.Append("; SELECT LAST_INSERT_ID();");
                }
                else if (DBSubType == DatabaseType.postgres)
                {
                    sbSQL.Append(" RETURNING pkey;");
                }
                // Stays -1 until the key row has been read.
                int nReleaseHistoryPKey = -1;
                using (System.Data.Common.DbCommand cmd2 = CreateDBCmd(sbSQL.ToString()))
                {
                    cmd2.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmd2, "BuildNumber", BuildNumber);
                    AddParameter(cmd2, "AgentNumber", AgentNumber);
                    AddParameter(cmd2, "MacClientNumber", MacClientNumber);
                    AddParameter(cmd2, "DownloadURL", DownloadURL);
                    AddParameter(cmd2, "DownloadText", DownloadText);
                    AddParameter(cmd2, "Notes", Notes);
                    AddParameter(cmd2, "ReleaseDate", ReleaseDate);
                    AddParameter(cmd2, "IsLive", IsLive);
                    // GetData is used instead of ExecuteNonQuery because the command returns the
                    // new key as a one-row, one-column result.
                    DataTable dt2 = GetData(cmd2);
                    if (dt2.Rows == null || dt2.Rows.Count == 0)
                        return "-1";
                    // Convert.ToInt32 accepts whichever numeric type the dialect returns;
                    // SCOPE_IDENTITY yields a decimal, so a key of 42 arrives as 42M and is
                    // returned as "42".
                    nReleaseHistoryPKey = Convert.ToInt32(dt2.Rows[0][0]);
                    // Descriptions are written one row each under the new key; a false result from
                    // AddDescription neither stops the loop nor changes the returned key.
                    if (Descriptions.Count > 0)
                    {
                        foreach (string d in Descriptions)
                        {
                            AddDescription(nReleaseHistoryPKey, d);
                        }
                    }
                }
                return nReleaseHistoryPKey.ToString();
            }
            catch (Exception ex2)
            {
                // Any failure in the insert, the key read or the description loop ends here as
                // "-1", and the exception is not logged.
                return "-1";
            }
        }

        /// <summary>
        /// Inserts one description row for the given release key and returns true once
        /// ExecuteNonQuery completes without throwing; any exception yields false. The key is
        /// stored as given, whether or not a release with that PKey exists.
        /// </summary>
        public static bool AddDescription(int ReleaseHistoryPKey, string Description)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                sbSQL.Append("INSERT INTO xaf_ReleaseLannoLixHistoryDescription(ReleaseHistoryPKey,Description)");
                sbSQL.Append("                                  VALUES (@ReleaseHistoryPKey,@Description);");
                using (System.Data.Common.DbCommand cmd2 = CreateDBCmd(sbSQL.ToString()))
                {
                    cmd2.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmd2, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    AddParameter(cmd2, "Description", Description);
                    ExecuteNonQuery(cmd2);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Inserts one download link row. When ReleaseHistoryPKey is -1, that value is stored in
        /// the ReleaseHistoryPKey column, which has no default. The parameter is added in both cases.
        /// </summary>
        public static bool AddDownloadLink(int ReleaseHistoryPKey, 
                                        string UpgradeURL, string UpgradeTxt, string StandaloneURL, string StandaloneTxt, string AutoUpgradeURL, string AutoUpgradeTxt, 
                                        string WindowsClient1URL, string WindowsClient1Txt, string WindowsClient2URL, string WindowsClient2Txt, 
                                        string ServerAgent1URL, string ServerAgent1Txt, string ServerAgent2URL, string ServerAgent2Txt, 
                                        string MacClient1URL, string MacClient1Txt, string MacClient2URL, string MacClient2Txt, string MacClient3URL, string MacClient3Txt, 
                                        int IsLive)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                // -1 is the marker for "no release key supplied" and is stored as the key value,
                // since the column is NOT NULL.
                if (ReleaseHistoryPKey == -1)
                {
                    sbSQL.Append("INSERT INTO xaf_ReleaseLannoLixHistoryDownloadLinks(ReleaseHistoryPKey, UpgradeURL, UpgradeTxt, StandaloneURL, StandaloneTxt, AutoUpgradeURL, AutoUpgradeTxt, WindowsClient1URL, WindowsClient1Txt, WindowsClient2URL, WindowsClient2Txt, ServerAgent1URL, ServerAgent1Txt, ServerAgent2URL, ServerAgent2Txt, MacClient1URL, MacClient1Txt, MacClient2URL, MacClient2Txt, MacClient3URL, MacClient3Txt, IsLive)");
                    sbSQL.Append("                                     VALUES(@ReleaseHistoryPKey, @UpgradeURL, @UpgradeTxt, @StandaloneURL, @StandaloneTxt, @AutoUpgradeURL, @AutoUpgradeTxt, @WindowsClient1URL, @WindowsClient1Txt, @WindowsClient2URL, @WindowsClient2Txt, @ServerAgent1URL, @ServerAgent1Txt, @ServerAgent2URL, @ServerAgent2Txt, @MacClient1URL, @MacClient1Txt, @MacClient2URL, @MacClient2Txt, @MacClient3URL, @MacClient3Txt, @IsLive);");
                }
                else
                {
                    sbSQL.Append("INSERT INTO xaf_ReleaseLannoLixHistoryDownloadLinks(ReleaseHistoryPKey, UpgradeURL, UpgradeTxt, StandaloneURL, StandaloneTxt, AutoUpgradeURL, AutoUpgradeTxt, WindowsClient1URL, WindowsClient1Txt, WindowsClient2URL, WindowsClient2Txt, ServerAgent1URL, ServerAgent1Txt, ServerAgent2URL, ServerAgent2Txt, MacClient1URL, MacClient1Txt, MacClient2URL, MacClient2Txt, MacClient3URL, MacClient3Txt, IsLive)");
                    sbSQL.Append("                                     VALUES(@ReleaseHistoryPKey, @UpgradeURL, @UpgradeTxt, @StandaloneURL, @StandaloneTxt, @AutoUpgradeURL, @AutoUpgradeTxt, @WindowsClient1URL, @WindowsClient1Txt, @WindowsClient2URL, @WindowsClient2Txt, @ServerAgent1URL, @ServerAgent1Txt, @ServerAgent2URL, @ServerAgent2Txt, @MacClient1URL, @MacClient1Txt, @MacClient2URL, @MacClient2Txt, @MacClient3URL, @MacClient3Txt, @IsLive);");
                }
                    
                using (System.Data.Common.DbCommand cmd2 = CreateDBCmd(sbSQL.ToString()))
                {
                    cmd2.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmd2, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    AddParameter(cmd2, "UpgradeURL", UpgradeURL);
                    AddParameter(cmd2, "UpgradeTxt", UpgradeTxt);
                    AddParameter(cmd2, "StandaloneURL", StandaloneURL);
                    AddParameter(cmd2, "StandaloneTxt", StandaloneTxt);
                    AddParameter(cmd2, "AutoUpgradeURL", AutoUpgradeURL);
                    AddParameter(cmd2, "AutoUpgradeTxt", AutoUpgradeTxt);
                    AddParameter(cmd2, "WindowsClient1URL", WindowsClient1URL);
                    AddParameter(cmd2, "WindowsClient1Txt", WindowsClient1Txt);
                    AddParameter(cmd2, "WindowsClient2URL", WindowsClient2URL);
                    AddParameter(cmd2, "WindowsClient2Txt", WindowsClient2Txt);
                    AddParameter(cmd2, "ServerAgent1URL", ServerAgent1URL);
                    AddParameter(cmd2, "ServerAgent1Txt", ServerAgent1Txt);
                    AddParameter(cmd2, "ServerAgent2URL", ServerAgent2URL);
                    AddParameter(cmd2, "ServerAgent2Txt", ServerAgent2Txt);
                    AddParameter(cmd2, "MacClient1URL", MacClient1URL);
                    AddParameter(cmd2, "MacClient1Txt", MacClient1Txt);
                    AddParameter(cmd2, "MacClient2URL", MacClient2URL);
                    AddParameter(cmd2, "MacClient2Txt", MacClient2Txt);
                    AddParameter(cmd2, "MacClient3URL", MacClient3URL);
                    AddParameter(cmd2, "MacClient3Txt", MacClient3Txt);
                    AddParameter(cmd2, "IsLive", IsLive);
                    // Returns true when no exception is thrown. The new row's PKey is not read
                    // back, so the row can be found later only through GetDownloadLinks by
                    // ReleaseHistoryPKey.
                    ExecuteNonQuery(cmd2);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes a release's descriptions first and then the release row itself, as two separate
        /// commands. If the second delete throws, the descriptions are already gone and false is
        /// returned. Download link rows that carry the same key are left in place.
        /// </summary>
        public static bool DeleteRelease(int PKey)
        {
            try
            {
                using (System.Data.Common.DbCommand cmdD = CreateDBCmd("DELETE FROM xaf_ReleaseLannoLixHistoryDescription WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey"))
                {
                    cmdD.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdD, "ReleaseHistoryPKey", PKey);
                    ExecuteNonQuery(cmdD);
                }
                using (System.Data.Common.DbCommand cmdD1 = CreateDBCmd("DELETE FROM xaf_ReleaseLannoLixHistory WHERE PKey=@PKey"))
                {
                    cmdD1.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdD1, "PKey", PKey);
                    ExecuteNonQuery(cmdD1);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes one description by its own PKey, not by release key; the helper's row count is
        /// not read, so a PKey that matches nothing still returns true.
        /// </summary>
        public static bool DeleteDescription(int PKey)
        {
            try
            {
                using (System.Data.Common.DbCommand cmdD = CreateDBCmd("DELETE FROM xaf_ReleaseLannoLixHistoryDescription WHERE PKey=@PKey"))
                {
                    cmdD.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdD, "PKey", PKey);
                    ExecuteNonQuery(cmdD);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites all seven editable columns of the release with PKey, so a caller changing one
        /// field must pass the current values of the others. IsLive is not touched and stays under
        /// the publish methods. A PKey that matches no row still returns true.
        /// </summary>
        public static bool UpdateRelease(int PKey, 
                                        string BuildNumber, string AgentNumber, string MacClientNumber, 
                                        string DownloadURL, string DownloadText, string Notes, DateTime ReleaseDate)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                sbSQL.Append("UPDATE xaf_ReleaseLannoLixHistory ");
                sbSQL.Append("SET BuildNumber=@BuildNumber, AgentNumber=@AgentNumber, MacClientNumber=@MacClientNumber, DownloadURL=@DownloadURL, DownloadText=@DownloadText, Notes=@Notes, ReleaseDate=@ReleaseDate ");
                sbSQL.Append("WHERE PKey=@PKey; ");                

                using (System.Data.Common.DbCommand cmdU = CreateDBCmd(sbSQL.ToString()))
                {
                    cmdU.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdU, "PKey", PKey);
                    AddParameter(cmdU, "BuildNumber", BuildNumber);
                    AddParameter(cmdU, "AgentNumber", AgentNumber);
                    AddParameter(cmdU, "MacClientNumber", MacClientNumber);
                    AddParameter(cmdU, "DownloadURL", DownloadURL);
                    AddParameter(cmdU, "DownloadText", DownloadText);
                    AddParameter(cmdU, "Notes", Notes);
                    AddParameter(cmdU, "ReleaseDate", ReleaseDate);
                    ExecuteNonQuery(cmdU);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the live flag on the release row only. The download links table has its own flag,
        /// set by PublishDownloadLinks, so publishing a release does not change which links
        /// GetDownloadLinks(-1) returns.
        /// </summary>
        public static bool PublishRelease(int PKey)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                sbSQL.Append("UPDATE xaf_ReleaseLannoLixHistory SET IsLive=1 WHERE PKey=@PKey; ");

                using (System.Data.Common.DbCommand cmdU = CreateDBCmd(sbSQL.ToString()))
                {
                    cmdU.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdU, "PKey", PKey);
                    ExecuteNonQuery(cmdU);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Clears the release row's live flag, which drops it from GetReleasesList results when
        /// GetLiveOnly is true; its download links keep their own flag.
        /// </summary>
        public static bool UnpublishRelease(int PKey)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                sbSQL.Append("UPDATE xaf_ReleaseLannoLixHistory SET IsLive=0 WHERE PKey=@PKey; ");

                using (System.Data.Common.DbCommand cmdU = CreateDBCmd(sbSQL.ToString()))
                {
                    cmdU.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdU, "PKey", PKey);
                    ExecuteNonQuery(cmdU);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the links of one release the only live ones: the first statement sets IsLive to 1
        /// on its rows, and the second sets it to 0 on every other row, both in one command sharing
        /// one parameter. For example, with link rows for releases 5 and 7, a call with 7 leaves
        /// only release 7's rows live, and GetDownloadLinks(-1) then returns release 7's row with
        /// the highest PKey.
        /// </summary>
        public static bool PublishDownloadLinks(int ReleaseHistoryPKey)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                sbSQL.Append("UPDATE xaf_ReleaseLannoLixHistoryDownloadLinks SET IsLive=1 WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey; ");
                sbSQL.Append("UPDATE xaf_ReleaseLannoLixHistoryDownloadLinks SET IsLive=0 WHERE ReleaseHistoryPKey<>@ReleaseHistoryPKey; ");

                using (System.Data.Common.DbCommand cmdU = CreateDBCmd(sbSQL.ToString()))
                {
                    cmdU.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdU, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    ExecuteNonQuery(cmdU);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites every download link row whose ReleaseHistoryPKey matches, so a release with
        /// several link rows ends up with identical values in all of them. Assigning
        /// ReleaseHistoryPKey to itself leaves the key unchanged, and IsLive is not part of the
        /// update. A key with no matching row still returns true.
        /// </summary>
        public static bool UpdateDownloadLinks(int ReleaseHistoryPKey,
                                        string UpgradeURL, string UpgradeTxt, string StandaloneURL, string StandaloneTxt, string AutoUpgradeURL, string AutoUpgradeTxt,
                                        string WindowsClient1URL, string WindowsClient1Txt, string WindowsClient2URL, string WindowsClient2Txt,
                                        string ServerAgent1URL, string ServerAgent1Txt, string ServerAgent2URL, string ServerAgent2Txt,
                                        string MacClient1URL, string MacClient1Txt, string MacClient2URL, string MacClient2Txt, string MacClient3URL, string MacClient3Txt)
        {
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                sbSQL.Append("UPDATE xaf_ReleaseLannoLixHistoryDownloadLinks ");
                sbSQL.Append("SET ReleaseHistoryPKey=@ReleaseHistoryPKey,UpgradeURL=@UpgradeURL,UpgradeTxt=@UpgradeTxt,StandaloneURL=@StandaloneURL,StandaloneTxt=@StandaloneTxt,AutoUpgradeURL=@AutoUpgradeURL,AutoUpgradeTxt=@AutoUpgradeTxt,WindowsClient1URL=@WindowsClient1URL,WindowsClient1Txt=@WindowsClient1Txt,WindowsClient2URL=@WindowsClient2URL,WindowsClient2Txt=@WindowsClient2Txt,ServerAgent1URL=@ServerAgent1URL,ServerAgent1Txt=@ServerAgent1Txt,ServerAgent2URL=@ServerAgent2URL,ServerAgent2Txt=@ServerAgent2Txt,MacClient1URL=@MacClient1URL,MacClient1Txt=@MacClient1Txt,MacClient2URL=@MacClient2URL,MacClient2Txt=@MacClient2Txt,MacClient3URL=@MacClient3URL,MacClient3Txt=@MacClient3Txt ");
                sbSQL.Append("WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey; ");

                using (System.Data.Common.DbCommand cmdU = CreateDBCmd(sbSQL.ToString()))
                {
                    cmdU.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdU, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    AddParameter(cmdU, "UpgradeURL", UpgradeURL);
                    AddParameter(cmdU, "UpgradeTxt", UpgradeTxt);
                    AddParameter(cmdU, "StandaloneURL", StandaloneURL);
                    AddParameter(cmdU, "StandaloneTxt", StandaloneTxt);
                    AddParameter(cmdU, "AutoUpgradeURL", AutoUpgradeURL);
                    AddParameter(cmdU, "AutoUpgradeTxt", AutoUpgradeTxt);
                    AddParameter(cmdU, "WindowsClient1URL", WindowsClient1URL);
                    AddParameter(cmdU, "WindowsClient1Txt", WindowsClient1Txt);
                    AddParameter(cmdU, "WindowsClient2URL", WindowsClient2URL);
                    AddParameter(cmdU, "WindowsClient2Txt", WindowsClient2Txt);
                    AddParameter(cmdU, "ServerAgent1URL", ServerAgent1URL);
                    AddParameter(cmdU, "ServerAgent1Txt", ServerAgent1Txt);
                    AddParameter(cmdU, "ServerAgent2URL", ServerAgent2URL);
                    AddParameter(cmdU, "ServerAgent2Txt", ServerAgent2Txt);
                    AddParameter(cmdU, "MacClient1URL", MacClient1URL);
                    AddParameter(cmdU, "MacClient1Txt", MacClient1Txt);
                    AddParameter(cmdU, "MacClient2URL", MacClient2URL);
                    AddParameter(cmdU, "MacClient2Txt", MacClient2Txt);
                    AddParameter(cmdU, "MacClient3URL", MacClient3URL);
                    AddParameter(cmdU, "MacClient3Txt", MacClient3Txt);
                    ExecuteNonQuery(cmdU);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the text of one description chosen by its own PKey; the owning release key is
        /// unchanged, and a PKey that matches nothing still returns true.
        /// </summary>
        public static bool UpdateDescription(int PKey, string Description)
        {
            try
            {
                using (System.Data.Common.DbCommand cmdU = CreateDBCmd("UPDATE xaf_ReleaseLannoLixHistoryDescription SET Description=@Description WHERE PKey=@PKey"))
                {
                    cmdU.CommandType = System.Data.CommandType.Text;
                    AddParameter(cmdU, "PKey", PKey);
                    AddParameter(cmdU, "Description", Description);
                    ExecuteNonQuery(cmdU);
                }
                return true;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }

        // Returns the release with the latest release date, or null on error
        public static List<ReleaseHistory> GetMostRecentRelease()
        {
            // Uses the same guard as AddRelease: the table check is retried while m_Enabled is
            // false, and null is returned if the tables are still missing.
            if (!m_Enabled)
                m_Enabled = TableExists();
            if (!m_Enabled)
            {
                ReleaseHelpers.LogEvent("[xaf_ReleaseLannoLixHistory]GetMostRecentRelease: table does not exist");
                return null;
            }

            // Declared outside the try so the finally block can dispose the command whether the
            // query succeeds or throws; the list has already been built from the DataTable by
            // then.
            System.Data.Common.DbCommand tmpCmd = null;
            try
            {
                // Release History
                StringBuilder sbSQL = new StringBuilder("", 2000);
                // The constant 1 AS RowNum supplies the RowNum column that
                // GetReleasesFromDataTable reads. The result is a list of at most one release, and
                // an empty table gives an empty list rather than null.
                if (DBType == DatabaseType.sqlserver)
                {
                    sbSQL.Append("SELECT TOP(1) *, 1 AS RowNum FROM xaf_ReleaseLannoLixHistory ORDER BY ReleaseDate DESC; ");
                }
                else
                {
                    // PostgreSQL places NULL ReleaseDate values first under DESC, while SQL Server
                    // and MySQL place them last, so which row comes back when dates are missing
                    // depends on the database.
                    sbSQL.Append("SELECT *, 1 AS RowNum FROM xaf_ReleaseLannoLixHistory ORDER BY ReleaseDate DESC LIMIT 1; ");                    
                }
                tmpCmd = CreateDBCmd(sbSQL.ToString());
                DataTable dt = GetData(tmpCmd);
                return GetReleasesFromDataTable(dt);
            }
            catch (Exception ex)
            {
                // Any exception is logged here, and the method falls through to return null.
                if (DBType == DatabaseType.sqlserver)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetMostRecentRelease: excep:" + ex.Message);                                                            
                }
                else
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetMostRecentRelease: excep:" + ex.Message + ". Please make sure the MySql connection string has \"Allow User Variables=True\".");
                }
            }
            finally
            {
                if (tmpCmd != null)
                    tmpCmd.Dispose();
            }
            return null;
        }

        // CurPageNum starts with 1; returns the rows of that page, or only the record with PKey when PKey > 0
        public static List<ReleaseHistory> GetReleasesList(int PageSize, int CurPageNum, int PKey, bool GetLiveOnly, ref int TotalRows)
        {
            // Same guard as AddRelease; returns null when the tables cannot be made available.
            if (!m_Enabled)
                m_Enabled = TableExists();
            if (!m_Enabled)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesList: [xaf_ReleaseLannoLixHistory/xaf_ReleaseLannoLixHistory]tables do not exist");
                return null;
            }

            System.Data.Common.DbCommand tmpCmd = null;
            try
            {
                // Page numbers below 1 are treated as page 1.
                if (CurPageNum <= 0)
                    CurPageNum = 1;
                // The page covers RowNum from nFirstRowNum up to but not including nLastRowNum.
                // With PageSize 10 and CurPageNum 3 this gives 21 and 31, so rows 21 to 30 are
                // returned; a PageSize of 0 gives 1 and 1, which selects nothing.
                int nFirstRowNum = ((CurPageNum - 1) * PageSize) + 1;
                int nLastRowNum  = ( CurPageNum      * PageSize) + 1;
                // These are the same values the formula gives for page 1, so the branch does not
                // change the result.
                if (CurPageNum == 1)
                {
                    nFirstRowNum = 1;            
                    nLastRowNum = PageSize+1;    
                }

                StringBuilder sbSQL = new StringBuilder("", 2000);
                string strWhere = "";
                // The same filter goes into the COUNT subquery and the numbered inner query, so
                // TotRows and RowNum both count only live releases when GetLiveOnly is true.
                if (GetLiveOnly)
                {
                    strWhere = " WHERE IsLive=1 ";
                }
                if (DBType == DatabaseType.sqlserver)
                {
                    // TotRows repeats the total count on every row; it is the number of matching
                    // releases, not the number of pages.
                    sbSQL.Append("SELECT *, ( SELECT COUNT(*) FROM xaf_ReleaseLannoLixHistory " + strWhere + " ) AS TotRows ");
                    sbSQL.Append("FROM (  ");
                    sbSQL.Append("        SELECT *,(ROW_NUMBER() OVER( ORDER BY ReleaseDate DESC ) ) AS RowNum FROM xaf_ReleaseLannoLixHistory " + strWhere);
                    sbSQL.Append("     ) as PagedTable ");
                }
                else
                {
                    sbSQL.Append("SELECT *, (SELECT COUNT(*) FROM xaf_ReleaseLannoLixHistory " + strWhere + " ) AS TotRows ");
                    sbSQL.Append("FROM (  ");
                    // On the other databases, RowNum is likewise a 1-based position ordered by
                    // newest ReleaseDate first.
                    sbSQL.Append("        SELECT *,(ROW_NUMBER() OVER( ORDER BY ReleaseDate DESC ) ) AS RowNum FROM xaf_ReleaseLannoLixHistory " + strWhere);
                    sbSQL.Append("     ) as PagedTable ");                    
                }
                // A PKey above 0 replaces the page filter, so only that release comes back, still
                // carrying its RowNum position in the ordered list; if GetLiveOnly is true and the
                // release is not live, the list is empty. PKey is an int above 0, so the formatted
                // text holds only digits.
                if (PKey > 0)
                {
                    sbSQL.Append(string.Format(" WHERE PKey = {0}; ", PKey));
                }
                else
                {
                    sbSQL.Append(string.Format(" WHERE RowNum >= {0} AND RowNum < {1}; ", nFirstRowNum, nLastRowNum));
                }
                tmpCmd = CreateDBCmd(sbSQL.ToString());
                DataTable dt = GetData(tmpCmd);
                try
                {
                    // TotRows is read from the first row, so an empty result, such as a page past
                    // the end, throws here and TotalRows is set to 0 even when matching releases
                    // exist.
                    TotalRows = Convert.ToInt32(dt.Rows[0]["TotRows"]);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesList: excep1:" + ex.Message);          
                    TotalRows = 0;
                }
                // Each returned row is mapped with its own descriptions query, so a page of 10
                // releases runs 11 queries in all.
                return GetReleasesFromDataTable(dt);
            }
            catch (Exception ex)
            {
                if (DBType == DatabaseType.sqlserver)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesList: excep:" + ex.Message);
                }
                else
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesList: excep:" + ex.Message + ". Please make sure the MySql connection string has \"Allow User Variables=True\".");
                }
            }
            finally
            {
                if (tmpCmd != null)
                    tmpCmd.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Reads the descriptions of one release. It does not check m_Enabled, and it returns null
        /// when the query throws.
        /// </summary>
        public static List<ReleaseHistoryDescription> GetDescriptionList(int ReleaseHistoryPKey)
        {
            System.Data.Common.DbCommand tmpCmd = null;
            try
            {
                StringBuilder sbSQL = new StringBuilder("", 500);
                // On SQL Server, RowNum is a 1-based position ordered by PKey; elsewhere it is the
                // row's PKey itself. For descriptions with PKeys 14 and 15, SQL Server gives
                // RowNum 1 and 2, and the other databases give 14 and 15.
                if (DBType == DatabaseType.sqlserver)
                {
                    sbSQL.Append("SELECT *, (ROW_NUMBER() OVER( ORDER BY PKey ASC )) AS RowNum ");
                }
                else
                {
                    sbSQL.Append("SELECT *, pkey AS RowNum ");
                }
                // The query has no ORDER BY, so the order of the returned rows is left to the
                // database.
                sbSQL.Append(" FROM xaf_ReleaseLannoLixHistoryDescription a WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey; ");
                tmpCmd = CreateDBCmd(sbSQL.ToString());
                AddParameter(tmpCmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                DataTable dt = GetData(tmpCmd);
                return GetDescriptionsFromDataTable(dt);
            }
            catch (Exception ex)
            {
                if (DBType == DatabaseType.sqlserver)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDescriptionList: excep:" + ex.Message);
                }
                else
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDescriptionList: excep:" + ex.Message + ". Please make sure the MySql connection string has \"Allow User Variables=True\".");
                }
            }
            finally
            {
                if (tmpCmd != null)
                    tmpCmd.Dispose();
            }
            return null;
        }

        public static List<ReleaseHistoryDownloadLinks> GetDownloadLinks(int ReleaseHistoryPKey)
        {
            System.Data.Common.DbCommand tmpCmd = null;
            try
            {
                // -1 returns the most recent live download links record
                StringBuilder sbSQL = new StringBuilder("", 500);
                // The -1 branch does not filter by release at all. Which release it returns is
                // decided by the IsLive flags that PublishDownloadLinks sets, and among live rows
                // the highest PKey wins.
                if (ReleaseHistoryPKey == -1)
                {
                    if (DBType == DatabaseType.sqlserver)
                    {
                        // BuildNumber is pulled from the owning release by a correlated subquery
                        // limited to one row; a link row whose release no longer exists gets NULL
                        // there.
                        sbSQL.Append("SELECT TOP 1 dl.*, (SELECT TOP 1 rh.BuildNumber FROM xaf_ReleaseLannoLixHistory rh WHERE rh.PKey = dl.ReleaseHistoryPKey) as BuildNumber ");
                        sbSQL.Append("FROM xaf_ReleaseLannoLixHistoryDownloadLinks dl WHERE dl.IsLive=1 ");
                        sbSQL.Append("ORDER BY dl.PKey DESC; ");
                    }
                    else
                    {
                        sbSQL.Append("SELECT dl.*, (SELECT rh.BuildNumber FROM xaf_ReleaseLannoLixHistory rh WHERE rh.PKey = dl.ReleaseHistoryPKey LIMIT 1) as BuildNumber ");
                        sbSQL.Append("FROM xaf_ReleaseLannoLixHistoryDownloadLinks dl WHERE dl.IsLive=1 ");
                        sbSQL.Append("ORDER BY dl.PKey DESC LIMIT 1; ");
                    }
                }
                else
                {
                    if (DBType == DatabaseType.sqlserver)
                    {
                        sbSQL.Append("SELECT dl.*, (SELECT TOP 1 rh.BuildNumber FROM xaf_ReleaseLannoLixHistory rh WHERE rh.PKey = dl.ReleaseHistoryPKey) as BuildNumber ");
                    }
                    else
                    {
                        sbSQL.Append("SELECT dl.*, (SELECT rh.BuildNumber FROM xaf_ReleaseLannoLixHistory rh WHERE rh.PKey = dl.ReleaseHistoryPKey LIMIT 1) as BuildNumber ");

                    }
                    // For a real key, every link row of that release is returned, newest PKey
                    // first, regardless of IsLive.
                    sbSQL.Append("FROM xaf_ReleaseLannoLixHistoryDownloadLinks dl ");
                    sbSQL.Append("WHERE dl.ReleaseHistoryPKey=@ReleaseHistoryPKey ");
                    sbSQL.Append("ORDER BY dl.PKey DESC; ");
                }
                tmpCmd = CreateDBCmd(sbSQL.ToString());
                // The parameter is added only when the SQL text refers to it.
                if (ReleaseHistoryPKey != -1)
                {
                    AddParameter(tmpCmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                }
                DataTable dt = GetData(tmpCmd);
                return GetDownloadLinksFromDataTable(dt);
            }
            catch (Exception ex)
            {
                // Unlike the other readers, this log message does not vary by database type; null
                // is returned after logging.
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDownloadLinks: excep:" + ex.Message);
            }
            finally
            {
                if (tmpCmd != null)
                    tmpCmd.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Turns release rows into ReleaseHistory objects, each with its description list attached.
        /// Returns null for a null table. A row that fails to map is logged and left out, so the
        /// list can be shorter than the table. The table must carry a RowNum column, which both
        /// release queries in this class supply.
        /// </summary>
        public static List<ReleaseHistory> GetReleasesFromDataTable(DataTable ReleaseHistoryDt)
        {
            if (ReleaseHistoryDt == null)
                return null;
            List<ReleaseHistory> sRecord = new List<ReleaseHistory>();
            foreach (DataRow dr in ReleaseHistoryDt.Rows)
            {
                try
                {
                    int nPKey = Convert.ToInt32(dr["PKey"]);
                    // Convert.ToDateTime throws on a DBNull ReleaseDate, so a release with no date
                    // is logged and left out rather than mapped with a default date.
                    ReleaseHistory releaseHistory = new ReleaseHistory
                    {
                        RowNum = Convert.ToInt32(dr["RowNum"]),
                        PKey = nPKey,
                        BuildNumber = ReleaseHelpers.GetStr(dr["BuildNumber"]),
                        AgentNumber = ReleaseHelpers.GetStr(dr["AgentNumber"]),
                        MacClientNumber = ReleaseHelpers.GetStr(dr["MacClientNumber"]),
                        DownloadURL = ReleaseHelpers.GetStr(dr["DownloadURL"]),
                        DownloadText = ReleaseHelpers.GetStr(dr["DownloadText"]),
                        Notes = ReleaseHelpers.GetStr(dr["Notes"]),
                        ReleaseDate = Convert.ToDateTime(dr["ReleaseDate"]),
                        IsLive = ReleaseHelpers.GetInt(dr["IsLive"])
                    };
                    // GetDescriptionList returns null when its query throws; the Count check then
                    // throws, and the release is skipped by the catch below. When the list is
                    // empty, the property keeps the value ReleaseHistory starts with.
                    List<ReleaseHistoryDescription> liDescription = GetDescriptionList(nPKey);
                    if (liDescription.Count > 0)
                    {
                        releaseHistory.ReleaseHistoryDescriptionList = liDescription;
                    }
                    sRecord.Add(releaseHistory);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesFromDataTable: ex:" + ex.Message);
                }
            }
            return sRecord;
        }


        /// <summary>
        /// Follows the same row-by-row pattern for descriptions: a null table gives null, and rows
        /// that fail to convert are logged and skipped.
        /// </summary>
        public static List<ReleaseHistoryDescription> GetDescriptionsFromDataTable(DataTable DescriptionsDt)
        {
            if (DescriptionsDt == null)
                return null;
            List<ReleaseHistoryDescription> sRecord = new List<ReleaseHistoryDescription>();
            foreach (DataRow dr in DescriptionsDt.Rows)
            {
                try
                {
                    ReleaseHistoryDescription releaseVers = new ReleaseHistoryDescription
                    {
                        RowNum = Convert.ToInt32(dr["RowNum"]),
                        PKey = Convert.ToInt32(dr["PKey"]),
                        Description = ReleaseHelpers.GetStr(dr["Description"])
                    };
                    sRecord.Add(releaseVers);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDescriptionsFromDataTable: ex:" + ex.Message);
                }
            }
            return sRecord;
        }

        /// <summary>
        /// Maps download link rows, logging and skipping any row that fails. The BuildNumber column
        /// exists only in tables from GetDownloadLinks, whose subquery adds it; a table without it
        /// makes every row fail and yields an empty list.
        /// </summary>
        public static List<ReleaseHistoryDownloadLinks> GetDownloadLinksFromDataTable(DataTable DownloadLinksDt)
        {
            if (DownloadLinksDt == null)
                return null;
            List<ReleaseHistoryDownloadLinks> sRecord = new List<ReleaseHistoryDownloadLinks>();
            foreach (DataRow dr in DownloadLinksDt.Rows)
            {
                try
                {
                    ReleaseHistoryDownloadLinks releaseVers = new ReleaseHistoryDownloadLinks
                    {
                        PKey = Convert.ToInt32(dr["PKey"]),
                        ReleaseHistoryPKey = Convert.ToInt32(dr["ReleaseHistoryPKey"]),
                        BuildNumber = ReleaseHelpers.GetStr(dr["BuildNumber"]),
                        UpgradeURL = ReleaseHelpers.GetStr(dr["UpgradeURL"]),
                        UpgradeTxt = ReleaseHelpers.GetStr(dr["UpgradeTxt"]),
                        StandaloneURL = ReleaseHelpers.GetStr(dr["StandaloneURL"]),
                        StandaloneTxt = ReleaseHelpers.GetStr(dr["StandaloneTxt"]),
                        AutoUpgradeURL = ReleaseHelpers.GetStr(dr["AutoUpgradeURL"]),
                        AutoUpgradeTxt = ReleaseHelpers.GetStr(dr["AutoUpgradeTxt"]),
                        WindowsClient1URL = ReleaseHelpers.GetStr(dr["WindowsClient1URL"]),
                        WindowsClient1Txt = ReleaseHelpers.GetStr(dr["WindowsClient1Txt"]),
                        WindowsClient2URL = ReleaseHelpers.GetStr(dr["WindowsClient2URL"]),
                        WindowsClient2Txt = ReleaseHelpers.GetStr(dr["WindowsClient2Txt"]),
                        ServerAgent1URL = ReleaseHelpers.GetStr(dr["ServerAgent1URL"]),
                        ServerAgent1Txt = ReleaseHelpers.GetStr(dr["ServerAgent1Txt"]),
                        ServerAgent2URL = ReleaseHelpers.GetStr(dr["ServerAgent2URL"]),
                        ServerAgent2Txt = ReleaseHelpers.GetStr(dr["ServerAgent2Txt"]),
                        MacClient1URL = ReleaseHelpers.GetStr(dr["MacClient1URL"]),
                        MacClient1Txt = ReleaseHelpers.GetStr(dr["MacClient1Txt"]),
                        MacClient2URL = ReleaseHelpers.GetStr(dr["MacClient2URL"]),
                        MacClient2Txt = ReleaseHelpers.GetStr(dr["MacClient2Txt"]),
                        IsLive = ReleaseHelpers.GetInt(dr["IsLive"])
                    };
                    sRecord.Add(releaseVers);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDownloadLinksFromDataTable: ex:" + ex.Message);
                }
            }
            return sRecord;
        }
    }
}
