/*
 * Stores and reads release records, their description lines and their download-link sets in three
 * database tables. Each method builds SQL text for the current database type and runs it through
 * command helpers this class does not define. There are three schema variants: SQL Server,
 * PostgreSQL, and a default branch with AUTO_INCREMENT syntax. The static m_Enabled flag is filled
 * by TableExists, which creates any missing table. AddRelease, GetMostRecentRelease and
 * GetReleasesList repeat that check while the flag is false, but the other methods query without
 * it. Write methods catch every exception and report it only as false, or as "-1" from AddRelease.
 * Read methods log exceptions and return null. Each release row read back triggers its own query
 * for its description lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Web;
using System.Text;
using user;

namespace reseller.Releases
{
    /// <summary>
    /// All members are static, so the class holds no per-instance state; every call goes through
    /// the same static helpers and the shared m_Enabled flag.
    /// </summary>
    public class ReleaseHistoryDB : GladLogginDB
    {
        #region Construction
        /// <summary>
        /// Private and empty, so no instance can be created from outside and callers reach
        /// everything through the static members.
        /// </summary>
        private ReleaseHistoryDB()
        {
            return;
        }

        /// <summary>
        /// Drops the release history tables
        /// </summary>
        public static void DeleteTables()
        {
            // The three DROP statements go out as one batch through ExecuteCmd. The order among
            // them does not matter, because none of the CREATE scripts below declares a foreign
            // key between the tables. There is no try/catch here, so a failure reaches the caller
            // and the line that clears m_Enabled is not reached.
            StringBuilder sql = new StringBuilder("DROP TABLE dbo.xaf_ReleaseHistory; ", capacity: 500);
            sql.Append("DROP TABLE dbo.xaf_ReleaseHistoryDescription; ");
            sql.Append("DROP TABLE dbo.xaf_ReleaseHistoryDownloadLinks; ");

            // Execute the sql statement
            ExecuteCmd(sql.ToString());
            // Clearing the flag makes the next AddRelease, GetMostRecentRelease or GetReleasesList
            // call run TableExists again, and that call recreates the three tables empty.
            m_Enabled = false;
        }

        /// <summary>
        /// Intializes the ReleaseHistory table 
        ///    PKey
        ///    ,BuildNumber
        ///    ,AgentNumber 
        ///    ,MacClientNumber 
        ///    ,DownloadURL 
        ///    ,DownloadText 
        ///    ,Notes
        ///    ,ReleaseDate
        ///    ,IsLive
        /// </summary>
        public static void InitializeSchema_ReleaseHistoryTable()
        {
            // Each branch appends one complete CREATE script, which goes to the database in a
            // single ExecuteCmd call. The first test reads DBType, while the PostgreSQL test reads
            // DBSubType.
            StringBuilder sql = new StringBuilder("", capacity: 1000);

            // SQL Server gets the dbo schema, IDENTITY and NVARCHAR(MAX). PostgreSQL gets SERIAL,
            // text and timestamp(3). Every other database type gets AUTO_INCREMENT, LONGTEXT and
            // millisecond datetime(3), with no secondary index.
            if (DBType == DatabaseType.sqlserver)
            {
                // Column sizes match across all three branches: 30 characters for the three
                // version strings, 250 for the download URL and text, and unbounded notes.
                sql.Append("CREATE TABLE dbo.xaf_ReleaseHistory( ");
                sql.Append("PKey int IDENTITY(1, 1) NOT NULL, ");
                sql.Append("BuildNumber nvarchar(30) NOT NULL, ");
                sql.Append("AgentNumber nvarchar(30) NOT NULL, ");
                sql.Append("MacClientNumber nvarchar(30) NOT NULL, ");
                sql.Append("DownloadURL nvarchar(250) NULL, ");
                sql.Append("DownloadText nvarchar(250) NULL, ");
                sql.Append("Notes nvarchar(MAX) NULL, ");
                sql.Append("ReleaseDate datetime NULL, ");
                sql.Append("IsLive bit NOT NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistory PRIMARY KEY CLUSTERED ( PKey ASC ) ); ");

                // The descending ReleaseDate index fits the ORDER BY ReleaseDate DESC used by
                // GetMostRecentRelease and GetReleasesList.
                sql.Append("CREATE NONCLUSTERED INDEX ReleaseDateIdx ON dbo.xaf_ReleaseHistory ( ReleaseDate DESC );");
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                sql.Append("CREATE TABLE xaf_ReleaseHistory( ");
                // SERIAL gives the key its own sequence. AddRelease reads the new value back with
                // an unquoted RETURNING pkey, which PostgreSQL folds to lowercase and so matches
                // the PKey column created here.
                sql.Append("PKey SERIAL NOT NULL, ");
                sql.Append("BuildNumber varchar(30) NOT NULL, ");
                sql.Append("AgentNumber varchar(30) NOT NULL, ");
                sql.Append("MacClientNumber varchar(30) NOT NULL, ");
                sql.Append("DownloadURL varchar(250) NULL, ");
                sql.Append("DownloadText varchar(250) NULL, ");
                sql.Append("Notes text NULL, ");
                sql.Append("ReleaseDate timestamp(3) NULL, ");
                // IsLive is a smallint here rather than a bit, so it stores the integer passed to
                // AddRelease as it is, as well as the 0 and 1 written by the publish methods.
                sql.Append("IsLive smallint NOT NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistory PRIMARY KEY ( PKey ) ) ;");
            }
            else
            {
                sql.Append("CREATE TABLE xaf_ReleaseHistory( ");
                // AUTO_INCREMENT requires the column to be part of a key, and the PRIMARY KEY
                // constraint at the end of this script supplies that.
                sql.Append("PKey int AUTO_INCREMENT NOT NULL, ");
                sql.Append("BuildNumber nvarchar(30) NOT NULL, ");
                sql.Append("AgentNumber nvarchar(30) NOT NULL, ");
                sql.Append("MacClientNumber nvarchar(30) NOT NULL, ");
                sql.Append("DownloadURL nvarchar(250) NULL, ");
                sql.Append("DownloadText nvarchar(250) NULL, ");
                sql.Append("Notes LONGTEXT NULL, ");
                sql.Append("ReleaseDate datetime(3) NULL, ");
                sql.Append("IsLive bit NOT NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistory PRIMARY KEY ( PKey ASC ) ) ;");
            }

            // Execute the sql statement
            ExecuteCmd(sql.ToString());
            return;
        }

        /// <summary>
        /// Intializes the ReleaseHistoryDescription table 
        ///    PKey
        ///    ReleaseHistoryPKey
        ///    Description
        /// </summary>
        public static void InitializeSchema_ReleaseHistoryDescriptionTable()
        {
            StringBuilder sql = new StringBuilder("", capacity: 1000);

            // Uses the same three-way split as the release table. Here too, only the SQL Server
            // script adds a secondary index.
            if (DBType == DatabaseType.sqlserver)
            {

                sql.Append("CREATE TABLE dbo.xaf_ReleaseHistoryDescription( ");
                sql.Append("PKey int IDENTITY(1, 1) NOT NULL, ");
                // ReleaseHistoryPKey holds the PKey of the owning xaf_ReleaseHistory row. No
                // foreign key is declared, so the database does not enforce the link, and
                // DeleteRelease removes these rows itself.
                sql.Append("ReleaseHistoryPKey int NOT NULL, ");
                // Each description line is limited to 1000 characters, in every branch.
                sql.Append("Description nvarchar(1000) NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistoryDescription PRIMARY KEY CLUSTERED ( PKey ASC ) ); ");

                // This index serves the lookups by ReleaseHistoryPKey in GetDescriptionList and
                // DeleteRelease.
                sql.Append("CREATE NONCLUSTERED INDEX ReleaseHistoryPKeyIdx ON dbo.xaf_ReleaseHistoryDescription ( ReleaseHistoryPKey DESC ); ");
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                sql.Append("CREATE TABLE xaf_ReleaseHistoryDescription( ");
                sql.Append("PKey SERIAL NOT NULL, ");
                sql.Append("ReleaseHistoryPKey int NOT NULL, ");
                sql.Append("Description varchar(1000) NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistoryDescription PRIMARY KEY ( PKey ) ) ;");
            }
            else
            {
                sql.Append("CREATE TABLE xaf_ReleaseHistoryDescription( ");
                sql.Append("PKey int AUTO_INCREMENT NOT NULL, ");
                sql.Append("ReleaseHistoryPKey int NOT NULL, ");
                sql.Append("Description nvarchar(1000) NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistoryDescription PRIMARY KEY ( PKey ASC ) ) ;");
            }

            // Execute the sql statement
            ExecuteCmd(sql.ToString());
            return;
        }


        /// <summary>
        /// Intializes the ReleaseHistoryDownloadLinks table 
        ///    PKey
        ///    ,ReleaseHistoryPKey
        ///    ,UpgradeURL
        ///    ,UpgradeTxt 
        ///    ,StandaloneURL 
        ///    ,StandaloneTxt 
        ///    ,AutoUpgradeURL 
        ///    ,AutoUpgradeTxt 
        ///    ,WindowsClient1URL
        ///    ,WindowsClient1Txt
        ///    ,WindowsClient2URL
        ///    ,WindowsClient2Txt
        ///    ,ServerAgent1URL 
        ///    ,ServerAgent1Txt 
        ///    ,ServerAgent2URL 
        ///    ,ServerAgent2Txt 
        ///    ,MacClient1URL
        ///    ,MacClient1Txt 
        ///    ,MacClient2URL 
        ///    ,MacClient2Txt 
        ///    ,MacClient3URL 
        ///    ,MacClient3Txt 
        ///    ,IsLive
        /// </summary>
        public static void InitializeSchema_ReleaseHistoryDownloadLinksTable()
        {
            StringBuilder sql = new StringBuilder("", capacity: 1000);

            if (DBType == DatabaseType.sqlserver)
            {
                // One row holds a full set of paired URL and text fields for each package kind. It
                // is tied to a release only through ReleaseHistoryPKey.
                sql.Append("CREATE TABLE dbo.xaf_ReleaseHistoryDownloadLinks( ");
                sql.Append("PKey int IDENTITY(1,1) NOT NULL, ");
                // ReleaseHistoryPKey is NOT NULL with no default. Rows inserted by AddDownloadLink
                // with -1 store -1 in it, since the database has no value to supply for the
                // insert.
                sql.Append("ReleaseHistoryPKey int NOT NULL, ");
                sql.Append("UpgradeURL nvarchar(250) NULL, ");
                sql.Append("UpgradeTxt nvarchar(250) NULL, ");
                sql.Append("StandaloneURL nvarchar(250) NULL, ");
                sql.Append("StandaloneTxt nvarchar(250) NULL, ");
                sql.Append("AutoUpgradeURL nvarchar(250) NULL, ");
                sql.Append("AutoUpgradeTxt nvarchar(250) NULL, ");
                sql.Append("WindowsClient1URL nvarchar(250) NULL, ");
                sql.Append("WindowsClient1Txt nvarchar(250) NULL, ");
                sql.Append("WindowsClient2URL nvarchar(250) NULL, ");
                sql.Append("WindowsClient2Txt nvarchar(250) NULL, ");
                sql.Append("ServerAgent1URL nvarchar(250) NULL, ");
                sql.Append("ServerAgent1Txt nvarchar(250) NULL, ");
                sql.Append("ServerAgent2URL nvarchar(250) NULL, ");
                sql.Append("ServerAgent2Txt nvarchar(250) NULL, ");
                sql.Append("MacClient1URL nvarchar(250) NULL, ");
                sql.Append("MacClient1Txt nvarchar(250) NULL, ");
                sql.Append("MacClient2URL nvarchar(250) NULL, ");
                sql.Append("MacClient2Txt nvarchar(250) NULL, ");
                sql.Append("MacClient3URL nvarchar(250) NULL, ");
                sql.Append("MacClient3Txt nvarchar(250) NULL, ");
                // This IsLive is separate from the IsLive on the release row. PublishDownloadLinks
                // rewrites it for the whole table at once.
                sql.Append("IsLive bit NOT NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistoryDownloadLinks PRIMARY KEY CLUSTERED ( PKey ASC ) ); ");

                // This index serves the lookups by ReleaseHistoryPKey in GetDownloadLinks,
                // UpdateDownloadLinks and PublishDownloadLinks.
                sql.Append("CREATE NONCLUSTERED INDEX ReleaseHistoryDownloadLinksPKeyIdx ON dbo.xaf_ReleaseHistoryDownloadLinks ( ReleaseHistoryPKey DESC ); ");
            }
            else if (DBSubType == DatabaseType.postgres)
            {
                sql.Append("CREATE TABLE xaf_ReleaseHistoryDownloadLinks( ");
                sql.Append("PKey SERIAL NOT NULL, ");
                sql.Append("ReleaseHistoryPKey int NOT NULL, ");
                sql.Append("UpgradeURL varchar(250) NULL, ");
                sql.Append("UpgradeTxt varchar(250) NULL, ");
                sql.Append("StandaloneURL varchar(250) NULL, ");
                sql.Append("StandaloneTxt varchar(250) NULL, ");
                sql.Append("AutoUpgradeURL varchar(250) NULL, ");
                sql.Append("AutoUpgradeTxt varchar(250) NULL, ");
                sql.Append("WindowsClient1URL varchar(250) NULL, ");
                sql.Append("WindowsClient1Txt varchar(250) NULL, ");
                sql.Append("WindowsClient2URL varchar(250) NULL, ");
                sql.Append("WindowsClient2Txt varchar(250) NULL, ");
                sql.Append("ServerAgent1URL varchar(250) NULL, ");
                sql.Append("ServerAgent1Txt varchar(250) NULL, ");
                sql.Append("ServerAgent2URL varchar(250) NULL, ");
                sql.Append("ServerAgent2Txt varchar(250) NULL, ");
                sql.Append("MacClient1URL varchar(250) NULL, ");
                sql.Append("MacClient1Txt varchar(250) NULL, ");
                sql.Append("MacClient2URL varchar(250) NULL, ");
                sql.Append("MacClient2Txt varchar(250) NULL, ");
                sql.Append("MacClient3URL varchar(250) NULL, ");
                sql.Append("MacClient3Txt varchar(250) NULL, ");
                sql.Append("IsLive smallint NOT NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistoryDownloadLinks PRIMARY KEY ( PKey ) ) ;");
            }
            else
            {
                sql.Append("CREATE TABLE xaf_ReleaseHistoryDownloadLinks( ");
                sql.Append("PKey int AUTO_INCREMENT NOT NULL, ");
                sql.Append("ReleaseHistoryPKey int NOT NULL, ");
                sql.Append("UpgradeURL nvarchar(250) NULL, ");
                sql.Append("UpgradeTxt nvarchar(250) NULL, ");
                sql.Append("StandaloneURL nvarchar(250) NULL, ");
                sql.Append("StandaloneTxt nvarchar(250) NULL, ");
                sql.Append("AutoUpgradeURL nvarchar(250) NULL, ");
                sql.Append("AutoUpgradeTxt nvarchar(250) NULL, ");
                sql.Append("WindowsClient1URL nvarchar(250) NULL, ");
                sql.Append("WindowsClient1Txt nvarchar(250) NULL, ");
                sql.Append("WindowsClient2URL nvarchar(250) NULL, ");
                sql.Append("WindowsClient2Txt nvarchar(250) NULL, ");
                sql.Append("ServerAgent1URL nvarchar(250) NULL, ");
                sql.Append("ServerAgent1Txt nvarchar(250) NULL, ");
                sql.Append("ServerAgent2URL nvarchar(250) NULL, ");
                sql.Append("ServerAgent2Txt nvarchar(250) NULL, ");
                sql.Append("MacClient1URL nvarchar(250) NULL, ");
                sql.Append("MacClient1Txt nvarchar(250) NULL, ");
                sql.Append("MacClient2URL nvarchar(250) NULL, ");
                sql.Append("MacClient2Txt nvarchar(250) NULL, ");
                sql.Append("MacClient3URL nvarchar(250) NULL, ");
                sql.Append("MacClient3Txt nvarchar(250) NULL, ");
                sql.Append("IsLive bit NOT NULL, ");
                sql.Append("CONSTRAINT PK_xaf_ReleaseHistoryDownloadLinks PRIMARY KEY ( PKey ASC ) ); ");
            }

            // Execute the sql statement
            ExecuteCmd(sql.ToString());
            return;
        }


        /// <summary>
        /// Checks if the ReleaseHistory,ReleaseHistoryDescription and ReleaseHistoryDownloadLinks table exists, 
        /// and initializes the columns if it is there else create one and initialize it.  
        /// </summary>
        public static bool TableExists()
        {
            // Each missing table is created on its own, so a partial schema is completed and the
            // tables that already exist are left as they are. The one-argument overload checks a
            // single table by name.
            if (!TableExists("xaf_ReleaseHistory"))
                InitializeSchema_ReleaseHistoryTable();
            if (!TableExists("xaf_ReleaseHistoryDescription"))
                InitializeSchema_ReleaseHistoryDescriptionTable();
            if (!TableExists("xaf_ReleaseHistoryDownloadLinks"))
                InitializeSchema_ReleaseHistoryDownloadLinksTable();

            // The checks run again after the create step, so the result shows whether the CREATE
            // scripts actually produced the tables, not just that they were attempted.
            bool bFlag1 = TableExists("xaf_ReleaseHistory");
            bool bFlag2 = TableExists("xaf_ReleaseHistoryDescription");
            bool bFlag3 = TableExists("xaf_ReleaseHistoryDownloadLinks");

            ReleaseHelpers.LogEvent("[ReleaseHistoryDB] TableExists: xaf_ReleaseHistory: " + bFlag1.ToString() + " xaf_ReleaseHistoryDescription: " + bFlag2.ToString() + " xaf_ReleaseHistoryDownloadLinks: " + bFlag3.ToString());
            // Returns true only when all three tables exist. For example, if only the description
            // table could not be created, the log line shows False for it and the method returns
            // false.
            return (bFlag1 && bFlag2 && bFlag3);
        }
        #endregion
        /// <summary>
        /// Filled once by the static field initializer before the field is first read, so the first
        /// call that reads the flag may create the tables. If TableExists throws at that point, the
        /// type initializer fails and every later use of the class throws
        /// TypeInitializationException.
        /// </summary>
        public static bool m_Enabled = TableExists();
        /// <summary>
        /// Add New Release History
        /// </summary>
        public static string AddRelease(string BuildNumber,string AgentNumber,string MacClientNumber,string DownloadURL,
            string DownloadText, string Notes, DateTime ReleaseDate, List<string> Descriptions, int IsLive)
        {
            // TableExists is retried only while the flag is false. Once the flag is true, later
            // calls skip the check entirely.
            if (!m_Enabled)
                m_Enabled = TableExists();
            if (!m_Enabled)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]AddRelease: xaf_ReleaseHistory/xaf_ReleaseHistoryDescription/xaf_ReleaseHistoryDownloadLinks tables do not exist");
                // The key is returned as a string. "-1" is the one failure value, whether the
                // tables are disabled, the insert returns no row, or any exception occurs.
                return "-1";
            }

            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 1000);
                sql.Append("INSERT INTO xaf_ReleaseHistory(BuildNumber, AgentNumber, MacClientNumber, DownloadURL, DownloadText, Notes, ReleaseDate, IsLive)");
                sql.Append("                       VALUES (@BuildNumber, @AgentNumber, @MacClientNumber, @DownloadURL, @DownloadText, @Notes, @ReleaseDate, @IsLive) ");

                // The clause that reads back the generated key depends on the database:
                // SCOPE_IDENTITY for SQL Server, LAST_INSERT_ID for a MySQL subtype, and RETURNING
                // for PostgreSQL. For any other subtype nothing is appended, and the result
                // depends on whether GetData returns a row for the bare INSERT; with no row, "-1"
                // comes back.
                if (DBType == DatabaseType.sqlserver)
                {
                    // SCOPE_IDENTITY returns a numeric value rather than an int, and the
                    // Convert.ToInt32 call further down turns it into the int key.
                    sql.Append("; SELECT SCOPE_IDENTITY();");
                }
                else if (DBSubType == DatabaseType.mysql)
                {
                    sql.Append("; SELECT LAST_INSERT_ID();");
                }
                else if (DBSubType == DatabaseType.postgres)
                {
                    sql.Append(" RETURNING pkey;");
                }

                int PKey = -1;
                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "BuildNumber", BuildNumber);
                    AddParameter(cmd, "AgentNumber", AgentNumber);
                    AddParameter(cmd, "MacClientNumber", MacClientNumber);
                    AddParameter(cmd, "DownloadURL", DownloadURL);
                    AddParameter(cmd, "DownloadText", DownloadText);
                    AddParameter(cmd, "Notes", Notes);
                    AddParameter(cmd, "ReleaseDate", ReleaseDate);
                    AddParameter(cmd, "IsLive", IsLive);
                    // GetData is used instead of ExecuteNonQuery because this command must return
                    // the one-row, one-column result that holds the new key.
                    DataTable dt = GetData(cmd);

                    if (dt.Rows == null || dt.Rows.Count == 0)
                        return "-1";

                    // For example, if the insert produced key 42, dt holds one row whose first
                    // cell is 42. That cell is a decimal on SQL Server and an integer type
                    // elsewhere. PKey becomes 42, and the method returns "42".
                    PKey = Convert.ToInt32(dt.Rows[0][0]);

                    // Add the description, if description available
                    if (Descriptions.Count > 0)
                    {
                        foreach (string description in Descriptions)
                        {
                            // Each line becomes its own insert, tied to the new key.
                            // AddDescription reports failure as false, and that result is not read
                            // here, so a line that fails to insert does not change the key
                            // returned.
                            AddDescription(PKey, description);
                        }
                    }
                }
                return PKey.ToString();
            }
            catch (Exception)
            {
                return "-1";
            }
        }

        /// <summary>
        /// Add New Release History Description
        /// </summary>
        public static bool AddDescription(int ReleaseHistoryPKey, string Description)
        {
            // This method does not check m_Enabled. Because every exception is caught, a false
            // result is the only sign of any failure, including a missing table.
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                sql.Append("INSERT INTO xaf_ReleaseHistoryDescription(ReleaseHistoryPKey,Description)");
                sql.Append("                                  VALUES (@ReleaseHistoryPKey,@Description);");

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    AddParameter(cmd, "Description", Description);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
                

        /// <summary>
        /// Add New DownloadLinks
        /// </summary>
        public static bool AddDownloadLink(int ReleaseHistoryPKey,string UpgradeURL, string UpgradeTxt,
            string StandaloneURL, string StandaloneTxt, string AutoUpgradeURL, string AutoUpgradeTxt,
            string WindowsClient1URL, string WindowsClient1Txt, string WindowsClient2URL, string WindowsClient2Txt, 
            string ServerAgent1URL, string ServerAgent1Txt, string ServerAgent2URL, string ServerAgent2Txt,
            string MacClient1URL, string MacClient1Txt, string MacClient2URL, string MacClient2Txt, string MacClient3URL, string MacClient3Txt,
            int IsLive)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                // -1 means the links are not tied to a release yet, so -1 is written as the key
                // value directly.
                if (ReleaseHistoryPKey == -1)
                {
                    // Both branches name the same 22 columns. Only the first VALUES entry differs:
                    // a literal in this branch and a parameter in the other.
                    sql.Append("INSERT INTO xaf_ReleaseHistoryDownloadLinks(ReleaseHistoryPKey, UpgradeURL, UpgradeTxt, StandaloneURL, StandaloneTxt, AutoUpgradeURL, AutoUpgradeTxt, WindowsClient1URL, WindowsClient1Txt, WindowsClient2URL, WindowsClient2Txt, ServerAgent1URL, ServerAgent1Txt, ServerAgent2URL, ServerAgent2Txt, MacClient1URL, MacClient1Txt, MacClient2URL, MacClient2Txt, MacClient3URL, MacClient3Txt, IsLive)");
                    sql.Append("                                     VALUES(-1, @UpgradeURL, @UpgradeTxt, @StandaloneURL, @StandaloneTxt, @AutoUpgradeURL, @AutoUpgradeTxt, @WindowsClient1URL, @WindowsClient1Txt, @WindowsClient2URL, @WindowsClient2Txt, @ServerAgent1URL, @ServerAgent1Txt, @ServerAgent2URL, @ServerAgent2Txt, @MacClient1URL, @MacClient1Txt, @MacClient2URL, @MacClient2Txt, @MacClient3URL, @MacClient3Txt, @IsLive);");
                }
                else
                {
                    sql.Append("INSERT INTO xaf_ReleaseHistoryDownloadLinks(ReleaseHistoryPKey, UpgradeURL, UpgradeTxt, StandaloneURL, StandaloneTxt, AutoUpgradeURL, AutoUpgradeTxt, WindowsClient1URL, WindowsClient1Txt, WindowsClient2URL, WindowsClient2Txt, ServerAgent1URL, ServerAgent1Txt, ServerAgent2URL, ServerAgent2Txt, MacClient1URL, MacClient1Txt, MacClient2URL, MacClient2Txt, MacClient3URL, MacClient3Txt, IsLive)");
                    sql.Append("                                     VALUES(@ReleaseHistoryPKey, @UpgradeURL, @UpgradeTxt, @StandaloneURL, @StandaloneTxt, @AutoUpgradeURL, @AutoUpgradeTxt, @WindowsClient1URL, @WindowsClient1Txt, @WindowsClient2URL, @WindowsClient2Txt, @ServerAgent1URL, @ServerAgent1Txt, @ServerAgent2URL, @ServerAgent2Txt, @MacClient1URL, @MacClient1Txt, @MacClient2URL, @MacClient2Txt, @MacClient3URL, @MacClient3Txt, @IsLive);");
                }

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    // The ReleaseHistoryPKey parameter is added in both branches, so the parameter
                    // list is the same whichever SQL text was built.
                    AddParameter(cmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    AddParameter(cmd, "UpgradeURL", UpgradeURL);
                    AddParameter(cmd, "UpgradeTxt", UpgradeTxt);
                    AddParameter(cmd, "StandaloneURL", StandaloneURL);
                    AddParameter(cmd, "StandaloneTxt", StandaloneTxt);
                    AddParameter(cmd, "AutoUpgradeURL", AutoUpgradeURL);
                    AddParameter(cmd, "AutoUpgradeTxt", AutoUpgradeTxt);
                    AddParameter(cmd, "WindowsClient1URL", WindowsClient1URL);
                    AddParameter(cmd, "WindowsClient1Txt", WindowsClient1Txt);
                    AddParameter(cmd, "WindowsClient2URL", WindowsClient2URL);
                    AddParameter(cmd, "WindowsClient2Txt", WindowsClient2Txt);
                    AddParameter(cmd, "ServerAgent1URL", ServerAgent1URL);
                    AddParameter(cmd, "ServerAgent1Txt", ServerAgent1Txt);
                    AddParameter(cmd, "ServerAgent2URL", ServerAgent2URL);
                    AddParameter(cmd, "ServerAgent2Txt", ServerAgent2Txt);
                    AddParameter(cmd, "MacClient1URL", MacClient1URL);
                    AddParameter(cmd, "MacClient1Txt", MacClient1Txt);
                    AddParameter(cmd, "MacClient2URL", MacClient2URL);
                    AddParameter(cmd, "MacClient2Txt", MacClient2Txt);
                    AddParameter(cmd, "MacClient3URL", MacClient3URL);
                    AddParameter(cmd, "MacClient3Txt", MacClient3Txt);
                    // IsLive is stored as given. PublishDownloadLinks later sets it to 0 or 1 for
                    // every row in the table.
                    AddParameter(cmd, "IsLive", IsLive);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Remove Release History
        /// </summary>
        public static bool DeleteRelease(int PKey)
        {
            try
            {
                // Also Delete Description
                using (DbCommand descriptionCmd = CreateDBCmd("DELETE FROM xaf_ReleaseHistoryDescription WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey"))
                {
                    descriptionCmd.CommandType = CommandType.Text;
                    AddParameter(descriptionCmd, "ReleaseHistoryPKey", PKey);
                    ExecuteNonQuery(descriptionCmd);
                }

                // The release row is deleted after its descriptions. The two deletes are separate
                // commands, so if this one throws, the descriptions are already gone and false is
                // returned. Link rows in xaf_ReleaseHistoryDownloadLinks that carry this key are
                // not touched.
                using (DbCommand cmd = CreateDBCmd("DELETE FROM xaf_ReleaseHistory WHERE PKey=@PKey"))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "PKey", PKey);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Remove Description History
        /// </summary>
        public static bool DeleteDescription(int PKey)
        {
            try
            {
                // Removes one description by its own PKey, not by release key. DeleteRelease is
                // the method that removes every description of a release.
                using (DbCommand cmd = CreateDBCmd("DELETE FROM xaf_ReleaseHistoryDescription WHERE PKey=@PKey"))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "PKey", PKey);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        

        /// <summary>
        /// Update Release History
        /// </summary>
        public static bool UpdateRelease(int PKey, string BuildNumber, string AgentNumber, string MacClientNumber,
            string DownloadURL, string DownloadText, string Notes, DateTime ReleaseDate)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                // IsLive is not in the SET list, so editing a release keeps its published state;
                // only PublishRelease and UnpublishRelease change it.
                sql.Append("UPDATE xaf_ReleaseHistory ");
                sql.Append("SET BuildNumber=@BuildNumber, AgentNumber=@AgentNumber, MacClientNumber=@MacClientNumber, DownloadURL=@DownloadURL, DownloadText=@DownloadText, Notes=@Notes, ReleaseDate=@ReleaseDate ");
                sql.Append("WHERE PKey=@PKey; ");

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "PKey", PKey);
                    AddParameter(cmd, "BuildNumber", BuildNumber);
                    AddParameter(cmd, "AgentNumber", AgentNumber);
                    AddParameter(cmd, "MacClientNumber", MacClientNumber);
                    AddParameter(cmd, "DownloadURL", DownloadURL);
                    AddParameter(cmd, "DownloadText", DownloadText);
                    AddParameter(cmd, "Notes", Notes);
                    AddParameter(cmd, "ReleaseDate", ReleaseDate);
                    ExecuteNonQuery(cmd);
                }

                // true means no exception reached the catch below. The count of updated rows is
                // not inspected, so a PKey that matches no row still gives true.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Publish ReleaseHistory
        /// </summary>
        public static bool PublishRelease(int PKey)
        {
            try
            {
                StringBuilder sql = new StringBuilder("",capacity:500);
                // Only the named row changes. Other releases keep their IsLive, so several can be
                // live at once, unlike PublishDownloadLinks, which clears every other row.
                sql.Append("UPDATE xaf_ReleaseHistory SET IsLive=1 WHERE PKey=@PKey; ");
                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "PKey", PKey);
                    ExecuteNonQuery(cmd);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unpublish ReleaseHistory
        /// </summary>
        public static bool UnpublishRelease(int PKey)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                // Setting 0 hides the release from GetReleasesList when GetLiveOnly is true.
                // Without that option, the default filter still returns the release.
                sql.Append("UPDATE xaf_ReleaseHistory SET IsLive=0 WHERE PKey=@PKey; ");
                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "PKey", PKey);
                    ExecuteNonQuery(cmd);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Publish DownloadLinks
        /// </summary>
        public static bool PublishDownloadLinks(int ReleaseHistoryPKey)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                
                // The two statements go out as one command. Rows with this key become live, and
                // every other row, whatever its key, is cleared. For example, with rows keyed 5, 7
                // and -1, calling PublishDownloadLinks(7) leaves only the rows keyed 7 live, and
                // GetDownloadLinks(-1) then picks from those rows.
                sql.Append("UPDATE xaf_ReleaseHistoryDownloadLinks SET IsLive=1 WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey; ");
                sql.Append("UPDATE xaf_ReleaseHistoryDownloadLinks SET IsLive=0 WHERE ReleaseHistoryPKey<>@ReleaseHistoryPKey; ");
                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    ExecuteNonQuery(cmd);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Update DownloadLinks
        /// </summary>
        public static bool UpdateDownloadLinks(int ReleaseHistoryPKey, string UpgradeURL, string UpgradeTxt,
            string StandaloneURL, string StandaloneTxt, string AutoUpgradeURL, string AutoUpgradeTxt,
            string WindowsClient1URL, string WindowsClient1Txt, string WindowsClient2URL, string WindowsClient2Txt,
            string ServerAgent1URL, string ServerAgent1Txt, string ServerAgent2URL, string ServerAgent2Txt,
            string MacClient1URL, string MacClient1Txt, string MacClient2URL, string MacClient2Txt, string MacClient3URL, string MacClient3Txt)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                sql.Append("UPDATE xaf_ReleaseHistoryDownloadLinks ");
                // The row is matched on ReleaseHistoryPKey, so every link row of that release gets
                // the same new values. Setting ReleaseHistoryPKey to the value it was matched on
                // leaves the key unchanged, and IsLive is not touched.
                sql.Append("SET ReleaseHistoryPKey=@ReleaseHistoryPKey,UpgradeURL=@UpgradeURL,UpgradeTxt=@UpgradeTxt,StandaloneURL=@StandaloneURL,StandaloneTxt=@StandaloneTxt,AutoUpgradeURL=@AutoUpgradeURL,AutoUpgradeTxt=@AutoUpgradeTxt,WindowsClient1URL=@WindowsClient1URL,WindowsClient1Txt=@WindowsClient1Txt,WindowsClient2URL=@WindowsClient2URL,WindowsClient2Txt=@WindowsClient2Txt,ServerAgent1URL=@ServerAgent1URL,ServerAgent1Txt=@ServerAgent1Txt,ServerAgent2URL=@ServerAgent2URL,ServerAgent2Txt=@ServerAgent2Txt,MacClient1URL=@MacClient1URL,MacClient1Txt=@MacClient1Txt,MacClient2URL=@MacClient2URL,MacClient2Txt=@MacClient2Txt,MacClient3URL=@MacClient3URL,MacClient3Txt=@MacClient3Txt ");
                sql.Append("WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey; ");

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    AddParameter(cmd, "UpgradeURL", UpgradeURL);
                    AddParameter(cmd, "UpgradeTxt", UpgradeTxt);
                    AddParameter(cmd, "StandaloneURL", StandaloneURL);
                    AddParameter(cmd, "StandaloneTxt", StandaloneTxt);
                    AddParameter(cmd, "AutoUpgradeURL", AutoUpgradeURL);
                    AddParameter(cmd, "AutoUpgradeTxt", AutoUpgradeTxt);
                    AddParameter(cmd, "WindowsClient1URL", WindowsClient1URL);
                    AddParameter(cmd, "WindowsClient1Txt", WindowsClient1Txt);
                    AddParameter(cmd, "WindowsClient2URL", WindowsClient2URL);
                    AddParameter(cmd, "WindowsClient2Txt", WindowsClient2Txt);
                    AddParameter(cmd, "ServerAgent1URL", ServerAgent1URL);
                    AddParameter(cmd, "ServerAgent1Txt", ServerAgent1Txt);
                    AddParameter(cmd, "ServerAgent2URL", ServerAgent2URL);
                    AddParameter(cmd, "ServerAgent2Txt", ServerAgent2Txt);
                    AddParameter(cmd, "MacClient1URL", MacClient1URL);
                    AddParameter(cmd, "MacClient1Txt", MacClient1Txt);
                    AddParameter(cmd, "MacClient2URL", MacClient2URL);
                    AddParameter(cmd, "MacClient2Txt", MacClient2Txt);
                    AddParameter(cmd, "MacClient3URL", MacClient3URL);
                    AddParameter(cmd, "MacClient3Txt", MacClient3Txt);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Update Description Entry
        /// </summary>
        public static bool UpdateDescription(int PKey, string Description)
        {
            try
            {
                // Changes only the text, so the description stays attached to the same release.
                using (DbCommand cmd = CreateDBCmd("UPDATE xaf_ReleaseHistoryDescription SET Description=@Description WHERE PKey=@PKey"))
                {
                    cmd.CommandType = CommandType.Text;
                    AddParameter(cmd, "PKey", PKey);
                    AddParameter(cmd, "Description", Description);
                    ExecuteNonQuery(cmd);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Get the most recent release history
        /// </summary>
        public static List<ReleaseHistory> GetMostRecentRelease()
        {
            if (!m_Enabled)
                m_Enabled = TableExists();
            if (!m_Enabled)
            {
                ReleaseHelpers.LogEvent("[xaf_ReleaseHistory]GetMostRecentRelease: table does not exist");
                // null, not an empty list, is returned for disabled tables and for exceptions, so
                // callers must test for null.
                return null;
            }

            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 2000);

                if (DBType == DatabaseType.sqlserver)
                {
                    // The constant RowNum column is added to the result, but
                    // GetReleasesFromDataTable never reads it. TOP(1) and LIMIT 1 both keep just
                    // the row with the latest ReleaseDate.
                    sql.Append("SELECT TOP(1) *, 1 AS RowNum FROM xaf_ReleaseHistory ORDER BY ReleaseDate DESC; ");
                }
                else
                {
                    sql.Append("SELECT *, 1 AS RowNum FROM xaf_ReleaseHistory ORDER BY ReleaseDate DESC LIMIT 1; ");
                }

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    DataTable dt = GetData(cmd);
                    // The list holds zero or one release. PostgreSQL sorts NULLs first under DESC,
                    // so there a release with no ReleaseDate is the row picked. That row is then
                    // dropped during conversion, which leaves the list empty.
                    return GetReleasesFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetMostRecentRelease: excep:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Get ReleaseHistory
        /// </summary>
        public static List<ReleaseHistory> GetReleasesList(int PageSize, int CurPageNum, int PKey, bool GetLiveOnly, ref int TotalRows)
        {
            // Pages are numbered from 1, and zero or a negative page number is treated as the
            // first page.
            if (CurPageNum <= 0)
            {
                CurPageNum = 1;
            }

            if (!m_Enabled)
                m_Enabled = TableExists();
            if (!m_Enabled)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesList: [xaf_ReleaseHistory/xaf_ReleaseHistory]tables do not exist");
                return null;
            }

            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 2000);
                // Every row passes the default filter unless its IsLive is -1. On SQL Server the
                // bit column cannot hold -1, so there every row passes. GetLiveOnly narrows the
                // result to rows whose IsLive is 1.
                string strIsLive = " WHERE IsLive <> -1 ";
                if (GetLiveOnly)
                {
                    strIsLive = " WHERE IsLive=1 ";
                }
                sql.Append(" SELECT * FROM xaf_ReleaseHistory " + strIsLive );
                if (PKey > 0)
                {
                    // PKey is an int, so the formatted text is only its digits. A positive value
                    // limits the result to that one release, and zero or less applies no key
                    // filter.
                    sql.Append(string.Format(" AND PKey = {0} ", PKey));
                }
                sql.Append(" ORDER BY ReleaseDate DESC ");

                // The whole filtered, date-ordered set is loaded, and paging is done in memory
                // below. Description queries run only for the rows of the requested page.
                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    DataTable dt = GetData(cmd);

                    try
                    {
                        // TotalRows counts every matching row before paging, so callers can work
                        // out the number of pages. It is already set when the page step below
                        // fails and null is returned.
                        TotalRows = Convert.ToInt32(dt.Rows.Count);
                    }
                    catch
                    {
                        TotalRows = 0;
                    }

                    IEnumerable<DataRow> query;

                    // Do we need pagination
                    if (CurPageNum == 1)
                        query = from rh in dt.AsEnumerable()
                                select rh;
                    else
                    {
                        // Every page after the first skips PageSize * (CurPageNum - 1) rows; page
                        // 2 uses PageSize directly, which is the same number. For example,
                        // PageSize 10 and CurPageNum 3 skip 20 rows, and the Take below keeps rows
                        // 21 to 30.
                        int curpage = PageSize;
                        if (CurPageNum > 2)
                        {
                            curpage = PageSize * (CurPageNum - 1);
                        }
                        query = (from rh in dt.AsEnumerable()
                                 select rh).Skip(curpage);
                    }

                    // CopyToDataTable throws InvalidOperationException when the sequence is empty.
                    // So no matching rows, a page past the end, or a PageSize of zero all end in
                    // the catch below, which returns null rather than an empty list.
                    DataTable releaseHistoryDt = query.Take(PageSize).CopyToDataTable<DataRow>();
                    return GetReleasesFromDataTable(releaseHistoryDt);
                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesList: excep:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets the ReleaseHistoryDescription List for a given ReleaseHistoryPKey
        /// </summary>
        public static List<ReleaseHistoryDescription> GetDescriptionList(int ReleaseHistoryPKey)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                // There is no ORDER BY, so the lines come back in whatever order the database
                // returns them.
                sql.Append("SELECT * FROM xaf_ReleaseHistoryDescription WHERE ReleaseHistoryPKey=@ReleaseHistoryPKey; ");

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    AddParameter(cmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    DataTable dt = GetData(cmd);
                    // A release with no descriptions yields an empty list. null comes only from
                    // the catch below, and GetReleasesFromDataTable then skips that release.
                    return GetDescriptionsFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDescriptionList: excep:" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Gets the DownloadLinks List
        /// </summary>
        public static List<ReleaseHistoryDownloadLinks> GetDownloadLinks(int ReleaseHistoryPKey)
        {
            try
            {
                StringBuilder sql = new StringBuilder("", capacity: 500);
                // -1 asks for the current live link set: at most one row, the live row with the
                // highest PKey, whichever release it belongs to.
                if (ReleaseHistoryPKey == -1)
                {
                    if (DBType == DatabaseType.sqlserver)
                    {
                        // The correlated subquery adds the owning release's BuildNumber as an
                        // extra column, which GetDownloadLinksFromDataTable requires. A link row
                        // whose key matches no release row gets NULL in that column.
                        sql.Append("SELECT TOP 1 * , (SELECT rh.BuildNumber FROM xaf_ReleaseHistory rh WHERE rh.PKey=dl.releasehistorypkey) BuildNumber FROM xaf_ReleaseHistoryDownloadLinks dl WHERE dl.IsLive=1 ");
                        sql.Append("ORDER BY dl.PKey DESC; ");
                    }
                    else
                    {
                        sql.Append("SELECT *, (SELECT rh.BuildNumber FROM xaf_ReleaseHistory rh WHERE rh.PKey=dl.releasehistorypkey) BuildNumber FROM xaf_ReleaseHistoryDownloadLinks dl WHERE dl.IsLive=1 ");
                        sql.Append("ORDER BY dl.PKey DESC LIMIT 1; ");
                    }
                }
                else
                {
                    // For any other key, every link row of that release comes back, newest PKey
                    // first, whether it is live or not.
                    sql.Append("SELECT *, (SELECT rh.BuildNumber FROM xaf_ReleaseHistory rh WHERE rh.PKey=dl.releasehistorypkey) BuildNumber FROM xaf_ReleaseHistoryDownloadLinks dl ");
                    sql.Append("WHERE dl.ReleaseHistoryPKey=@ReleaseHistoryPKey ");
                    sql.Append("ORDER BY dl.PKey DESC; ");
                }

                using (DbCommand cmd = CreateDBCmd(sql.ToString()))
                {
                    // The parameter is added only when the SQL text refers to @ReleaseHistoryPKey,
                    // which happens in the branch for keys other than -1.
                    if (ReleaseHistoryPKey != -1)
                    {
                        AddParameter(cmd, "ReleaseHistoryPKey", ReleaseHistoryPKey);
                    }
                    DataTable dt = GetData(cmd);
                    return GetDownloadLinksFromDataTable(dt);
                }
            }
            catch (Exception ex)
            {
                ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDownloadLinks: excep:" + ex.Message);
            }
            return null;
        }


        #region Utility
        /// <summary>
        /// Get the ReleaseHistory from datatable
        /// </summary>
        public static List<ReleaseHistory> GetReleasesFromDataTable(DataTable ReleaseHistoryDt)
        {
            // A null table gives null, and a table with no rows gives an empty list.
            if (ReleaseHistoryDt == null)
                return null;

            List<ReleaseHistory> myList = new List<ReleaseHistory>();

            foreach (DataRow rh in ReleaseHistoryDt.Rows)
            {
                // Each row is converted inside its own try, so a row that fails is logged and
                // skipped while the remaining rows are still returned.
                try
                {
                    int PKey = Convert.ToInt32(rh["PKey"]);
                    // ReleaseDate is nullable in every schema, and Convert.ToDateTime throws for
                    // DBNull, so a release with no date is dropped by the catch below. On SQL
                    // Server IsLive arrives from the bit column as a bool, and on PostgreSQL as a
                    // short, so GetInt receives whichever type the provider gives.
                    ReleaseHistory obj = new ReleaseHistory
                    {
                        PKey = PKey,
                        BuildNumber = ReleaseHelpers.GetStr(rh["BuildNumber"]),
                        AgentNumber = ReleaseHelpers.GetStr(rh["AgentNumber"]),
                        MacClientNumber = ReleaseHelpers.GetStr(rh["MacClientNumber"]),
                        DownloadURL = ReleaseHelpers.GetStr(rh["DownloadURL"]),
                        DownloadText = ReleaseHelpers.GetStr(rh["DownloadText"]),
                        Notes = ReleaseHelpers.GetStr(rh["Notes"]),
                        ReleaseDate = Convert.ToDateTime(rh["ReleaseDate"]),
                        IsLive = ReleaseHelpers.GetInt(rh["IsLive"])
                    };

                    // One GetDescriptionList query runs for each release row, so a page of 10
                    // releases costs 10 extra queries. If that call returns null after an
                    // exception, the Count check below throws and this release is skipped.
                    List<ReleaseHistoryDescription> myDescriptionList = GetDescriptionList(PKey);
                    // When there are no descriptions, the property is not assigned and keeps
                    // whatever value ReleaseHistory gives it.
                    if (myDescriptionList.Count > 0)
                    {
                        obj.ReleaseHistoryDescriptionList = myDescriptionList;
                    }
                    myList.Add(obj);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetReleasesFromDataTable: ex:" + ex.Message);
                }
            }
            return myList;
        }

        /// <summary>
        /// Get the ReleaseHistoryDescription list from datatable
        /// </summary>
        public static List<ReleaseHistoryDescription> GetDescriptionsFromDataTable(DataTable DescriptionsDt)
        {
            if (DescriptionsDt == null)
                return null;

            List<ReleaseHistoryDescription> myList = new List<ReleaseHistoryDescription>();
            foreach (DataRow rhd in DescriptionsDt.Rows)
            {
                try
                {
                    // Only PKey and Description are copied, so the ReleaseHistoryPKey column in
                    // the row is not kept on the object.
                    ReleaseHistoryDescription obj = new ReleaseHistoryDescription
                    {
                        PKey = Convert.ToInt32(rhd["PKey"]),
                        Description = ReleaseHelpers.GetStr(rhd["Description"])
                    };
                    myList.Add(obj);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDescriptionsFromDataTable: ex:" + ex.Message);
                }
            }
            return myList;
        }

        /// <summary>
        /// Get the ReleaseHistoryDownloadLinks list from datatable
        /// </summary>
        public static List<ReleaseHistoryDownloadLinks> GetDownloadLinksFromDataTable(DataTable DownloadLinksDt)
        {
            if (DownloadLinksDt == null)
                return null;

            List<ReleaseHistoryDownloadLinks> myList = new List<ReleaseHistoryDownloadLinks>();
            foreach (DataRow rdl in DownloadLinksDt.Rows)
            {
                try
                {
                    // The table must contain a BuildNumber column, and only the GetDownloadLinks
                    // queries add one. Without it, the row indexer throws for each row, so every
                    // row is logged and skipped and the list comes back empty.
                    ReleaseHistoryDownloadLinks obj = new ReleaseHistoryDownloadLinks
                    {
                        PKey = Convert.ToInt32(rdl["PKey"]),
                        ReleaseHistoryPKey = Convert.ToInt32(rdl["ReleaseHistoryPKey"]),
                        BuildNumber = ReleaseHelpers.GetStr(rdl["BuildNumber"]),
                        UpgradeURL = ReleaseHelpers.GetStr(rdl["UpgradeURL"]),
                        UpgradeTxt = ReleaseHelpers.GetStr(rdl["UpgradeTxt"]),
                        StandaloneURL = ReleaseHelpers.GetStr(rdl["StandaloneURL"]),
                        StandaloneTxt = ReleaseHelpers.GetStr(rdl["StandaloneTxt"]),
                        AutoUpgradeURL = ReleaseHelpers.GetStr(rdl["AutoUpgradeURL"]),
                        AutoUpgradeTxt = ReleaseHelpers.GetStr(rdl["AutoUpgradeTxt"]),
                        WindowsClient1URL = ReleaseHelpers.GetStr(rdl["WindowsClient1URL"]),
                        WindowsClient1Txt = ReleaseHelpers.GetStr(rdl["WindowsClient1Txt"]),
                        WindowsClient2URL = ReleaseHelpers.GetStr(rdl["WindowsClient2URL"]),
                        WindowsClient2Txt = ReleaseHelpers.GetStr(rdl["WindowsClient2Txt"]),
                        ServerAgent1URL = ReleaseHelpers.GetStr(rdl["ServerAgent1URL"]),
                        ServerAgent1Txt = ReleaseHelpers.GetStr(rdl["ServerAgent1Txt"]),
                        ServerAgent2URL = ReleaseHelpers.GetStr(rdl["ServerAgent2URL"]),
                        ServerAgent2Txt = ReleaseHelpers.GetStr(rdl["ServerAgent2Txt"]),
                        MacClient1URL = ReleaseHelpers.GetStr(rdl["MacClient1URL"]),
                        MacClient1Txt = ReleaseHelpers.GetStr(rdl["MacClient1Txt"]),
                        MacClient2URL = ReleaseHelpers.GetStr(rdl["MacClient2URL"]),
                        MacClient2Txt = ReleaseHelpers.GetStr(rdl["MacClient2Txt"]),
                        MacClient3URL = ReleaseHelpers.GetStr(rdl["MacClient3URL"]),
                        MacClient3Txt = ReleaseHelpers.GetStr(rdl["MacClient3Txt"]),
                        IsLive = ReleaseHelpers.GetInt(rdl["IsLive"]),
                    };

                    myList.Add(obj);
                }
                catch (Exception ex)
                {
                    ReleaseHelpers.LogEvent("[ReleaseHistoryDB]GetDownloadLinksFromDataTable: ex:" + ex.Message);
                }
            }
            return myList;
        }
        #endregion
    }
}
