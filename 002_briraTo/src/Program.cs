/*
 * A command-line setup tool that acts on its first argument. It either hands ASP.NET configuration
 * to SetupAspNet, or sets up a SQL Server database and saves its connection settings under a
 * local-machine registry key, or deletes that key. InitDB copies the server and credentials into
 * static fields. GetConnectionString builds every connection from those fields, so they must be
 * set before any query runs. The setup path checks the local web server, the runtime and an IIS
 * assembly, then tests the connection, writes the registry values, and lastly creates the
 * database, logins, database users, tables and procedures. Each outcome is reported as an integer
 * exit code, with 0 for success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Diagnostics;

namespace briraTo
{
    /// <summary>
    /// All state lives in static fields shared by the methods below; nothing is passed between the
    /// steps except through these fields and loginNames.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// SQL Server data source taken from args[2]; GetConnectionString reads it each time a
        /// connection is opened.
        /// </summary>
        static string m_DBServer;
        /// <summary>
        /// In integrated mode this and m_DBPwd hold fixed placeholder text; it is still written to
        /// the registry but is left out of the connection string.
        /// </summary>
        static string m_DBUser;
        static string m_DBPwd;
        /// <summary>
        /// Chooses between the integrated-security and user/password connection strings, and
        /// between creating one SQL login and creating the Windows app-pool logins in
        /// CreateDBSchema.
        /// </summary>
        static bool m_Integrated;
        /// <summary>
        /// Target database name; every "[user]" in SQL text is replaced by this name in brackets.
        /// It changes only when a sixth argument is given in SQL-authentication mode.
        /// </summary>
        static string m_DBName = "user"; //default name

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            SetupAspNet sa = new SetupAspNet();
            // No arguments gives exit code 81; a first argument that matches none of the commands
            // falls through to 80 at the end.
            if (args.Length == 0)
            {
                return 81;   
            }
            // The third argument true makes the match case-insensitive, so "ConfigApp" or "INITDB"
            // also select their branches.
            if( string.Compare(args[0], "configapp", true) == 0)
            {
                return SetupAspNet.Setup();
            }
            if( string.Compare( args[0], "initdb", true) == 0)
            {
                return InitDB(args);      
            }
            if (string.Compare(args[0], "uninstall", true) == 0)
            {
                try
                {
                    // The key is deleted from the default registry view and, on a 64-bit OS, also
                    // from the 64-bit view, so it is removed whichever view this process is
                    // redirected to.
                    RegistryKey local = Registry.LocalMachine;
                    local.DeleteSubKeyTree("SOFTWARE\\Tallanor\\Enterprise");
                    if( System.Environment.Is64BitOperatingSystem == true)
                    {
                        using (RegistryKey localView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            localView.DeleteSubKeyTree("SOFTWARE\\Tallanor\\Enterprise");
                        }
                    }


                    // Uninstall returns 0 whether or not the deletes worked; if the first delete
                    // throws (for example when the key is absent), the 64-bit delete is skipped
                    // and the catch still leads to 0.
                    return 0;
                }
                catch (Exception ignored)
                {
                }

                return 0;
            }

            return 80;
        }

        /// <summary>
        /// All logging goes through SetupAspNet.log, so both commands write to the same place.
        /// </summary>
        private static void log(string s)
        {
            SetupAspNet.log(s);
        }

        /*
         * args[0] init_database
         * args[1] ServiceProviderPackage
         * args[2] server name
         * args[3] username
         * args[4] password
         */

        private static int InitDB(string [] args)
        {
            // Five arguments are required even in integrated mode, where args[4] is never read.
            if( args.Length < 5 )
            {
                log("InitDB: args.length < 5");
                return 80;
            }
            if( args.Length >= 2)
            {
                log("InitDB: ServiceProviderPackage " + args[1]);
                // The package value is written before any check runs, so it stays in the registry
                // even if a later step fails.
                if (AddOrUpdateEntRegValue("ServiceProviderPackage", args[1]) == false)
                    return 81; //cannot write service provider package to registry
            }

            m_DBServer = args[2];
            // A username of exactly "#" selects Windows integrated security; user and password
            // then get placeholders that never reach the connection string.
            if( string.Compare( args[3], "#") == 0)
            {
                log("InitDB: Integrated true");
                m_Integrated = true;
                m_DBUser = "IISAPPPOOL INTEGRATED SECURITY";
                m_DBPwd = "default";
            }
            else
            {
                log("InitDB: Integrated false" );
                m_Integrated = false;
                m_DBUser = args[3];
                m_DBPwd = args[4];
                // The optional sixth argument is honoured only in this branch; integrated mode
                // always uses the default name.
                if (args.Length >= 6)
                    m_DBName = args[5];
            }
            // The environment is checked before any database work; a nonzero code from
            // DependencyCheck is returned unchanged.
            int iisCheckCode = DependencyCheck();

            if (iisCheckCode != 0)
                return iisCheckCode;




            // The connection must work before anything else is written, so a bad server or bad
            // credentials leave only the package value behind.
            bool bDBTest = TestConnection();

            if (bDBTest == false)
                return 85; //cannot connect to db


            // Each value is written in turn, and each failure returns its own code; values written
            // before the failure are not rolled back.
            if (AddOrUpdateEntRegValue("DBServer", m_DBServer) == false)
                return 82; //cannot write DB server info to registry

            if (AddOrUpdateEntRegValue("DBUser", m_DBUser) == false)
                return 83; //cannot write DB user to registry
            
            //need to encrypt

            if (AddOrUpdateEntRegValue("DBUserPassword", EncDec.Encrypt( m_DBPwd, 1)) == false)
                return 84; //cannot write DB password to registry

            if (AddOrUpdateEntRegValue("DBName", m_DBName) == false)
                return 304; //cannot write DB name to registry

            // The user library reads the installation's database from DBConn: the encrypted connection string.
            if (AddOrUpdateEntRegValue("DBConn", EncDec.Encrypt(GetConnectionString().TrimEnd(';') + ";Initial Catalog=" + m_DBName, 1)) == false)
                return 304;

            // Schema creation runs last, so on code 101 the registry already describes the
            // database.
            if (CreateDBSchema() == false)
            {
                Trace.WriteLine("[CreateDBSchema]failed");
                return 101; //cannt create DB schema
            }
            

            return 0;
        }

        /// <summary>
        /// Opens a connection and reads sys.databases. Any exception, such as an unreachable
        /// server, a rejected login or a denied read, is swallowed and gives false, which InitDB
        /// maps to 85.
        /// </summary>
        private static bool TestConnection()
        {
            string connectionstring;

            connectionstring = GetConnectionString();
            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
                {
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                    {
                        command.CommandText = "select name, service_broker_guid from sys.databases";
                        command.CommandType = System.Data.CommandType.Text;
                        command.Connection = connection;
                        if( connection.State != System.Data.ConnectionState.Open)
                            connection.Open();
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        reader.Close();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
            }

            return false;
        }

        /// <summary>
        /// Neither form names an Initial Catalog, so connections land in the login's default
        /// database; helpers that need the target database switch to it with "use". Example: server
        /// S in integrated mode gives "Data Source=S;Integrated Security=True".
        /// </summary>
        private static string GetConnectionString()
        {
            string unitTest_non_integrated = string.Format("Data Source={0};User Id={1};Password={2};", m_DBServer, m_DBUser, m_DBPwd);
            string unitTest_integrated = string.Format("Data Source={0};Integrated Security=True", m_DBServer);

            if (m_Integrated)
                return unitTest_integrated;
            else
                return unitTest_non_integrated;
        }
        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it. The value is written to the
        /// default view and, on a 64-bit OS, also to the 64-bit view, so both views hold the same
        /// settings. Any exception, such as lacking write access to HKLM, returns false.
        /// </summary>
        private static bool AddOrUpdateEntRegValue( string Name, string Value)
        {
            try
            {
                RegistryKey local = Registry.LocalMachine;
                RegistryKey reader = local.CreateSubKey("SOFTWARE\\Tallanor\\Enterprise");
                reader.SetValue(Name, Value);


                if (System.Environment.Is64BitOperatingSystem == true)
                {
                    using (RegistryKey localView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        RegistryKey reader1 = localView.CreateSubKey("SOFTWARE\\Tallanor\\Enterprise");
                        reader1.SetValue(Name, Value);
                    }
                }




                
                return true;
            }
            catch (Exception ignored)
            {
            }

            return false;
        }



        #region DB creation       
        /// <summary>
        /// Sends an HTTP request to localhost. No response, or an error status (HttpWebRequest
        /// raises a WebException for those), gives 87. A response whose Server header is missing or
        /// lacks "IIS" gives 86. Then the runtime version is checked (88) and the presence of
        /// Microsoft.Web.Administration.dll under inetsrv (89).
        /// </summary>
        private static int DependencyCheck()
        {
            HttpWebRequest requestToServerEndpoint = (HttpWebRequest)WebRequest.Create("http://localhost/");
            HttpWebResponse serverResponse=null;

            try
            {
                log("start ping localhost");
                using (serverResponse = (HttpWebResponse)requestToServerEndpoint.GetResponse())
                {
                    log("end ping localhost");

                    // got our response; note the HTTP server software and close our connection
                    String httpServerType = serverResponse.Headers["Server"];
                    if (!String.IsNullOrEmpty(httpServerType))
                        log("WebServer is " + httpServerType);
                    else
                        log("WebServer is null");
                    // Contains is case-sensitive, so the header must hold "IIS" in upper case to
                    // pass.
                    if ( String.IsNullOrEmpty(httpServerType) || (httpServerType.Contains("IIS") == false))
                        return 86; // web server is not IIS that is required
                    serverResponse.Close();
                }
            }
            catch( WebException weException)
            {
                if (weException != null && weException.Message != null)
                    log("ping localhost" + weException.Message);

                return 87; // cannot connect to the web server
            }
            // find out the .NET framework version
            String dotNetVersion = Environment.Version.ToString();
            if(!string.IsNullOrEmpty(dotNetVersion))
                log(".net version is " + dotNetVersion);
            if ( (dotNetVersion == null)
                || ((dotNetVersion.StartsWith("4") == false) && (dotNetVersion.StartsWith("5") == false)))
            {
                if (dotNetVersion == null)
                    dotNetVersion = "unknown";
                return 88; // .NET framework 4.0 is required
            }
            // make sure Microsoft.Web.Administration is installed
            String adsiDllPath = System.Environment.ExpandEnvironmentVariables("%WINDIR%\\System32\\inetsrv\\Microsoft.Web.Administration.dll");
            
            FileInfo adsiFile = new FileInfo(adsiDllPath);

            if (adsiFile.Exists == false)
            {
                log("can't find " + adsiDllPath );
                return 89;
            }
    


            return 0;

        }

        /// <summary>
        /// Filled once by getLoginNames in integrated mode and read by CreateAppPoolUser and the
        /// system-login helpers. It is not refreshed after logins are created, and it is appended
        /// to rather than reset.
        /// </summary>
        static List<string> loginNames = new List<string>();
        /// <summary>
        /// Runs in a fixed order: create the database if missing, set up the SQL login in SQL mode,
        /// run the schema script, then in integrated mode create the Windows logins and map them
        /// into the database as db_owner. Any exception that escapes a step stops the rest and
        /// returns false, which InitDB reports as 101.
        /// </summary>
        static bool CreateDBSchema()
        {
            try
            {
                Trace.WriteLine("[CreateDBSchema]Begin");
                #region Step 0 : Create [user] database, create application user based on connection string
                // If the database already exists it is left as it is; the schema step below skips
                // tables that already exist.
                if (CheckDatabaseExists(m_DBName) == false)
                {
                    Trace.WriteLine("[CreateDBSchema]creating db");
                    log("User DB doesn't exist, create one");
                    CreateUserDatabase(m_DBName);
                }

                // In SQL-authentication mode the login is created only when neither lookup in
                // CheckUserExists finds it, and it is then mapped into the database as db_owner.
                if (m_Integrated == false)
                {
                    if (CheckUserExists(m_DBUser) == false)
                    {
                        CreateUser(m_DBUser, m_DBPwd);
                    }

                    AddDbOwnerRoleUserDB(m_DBUser);
                }
                #endregion

                #region STEP 1 : User Schema Checking
                Trace.WriteLine("[CreateDBSchema]Create user schema");

                // Failures inside the script, other than tolerated ALTER TABLE batches, throw out
                // of here and abort the whole schema step.
                CreateUserSchema();

                Trace.WriteLine("[CreateDBSchema]Create user schema, done");
                #endregion

                #region Step 3 : User create Login 
                //create app pool logins, if Integrated mode
                #region create user
                if (m_Integrated)
                {

                    // The login list has to be read before the CreateAppPoolUser calls, because
                    // each call decides from it whether its login already exists.
                    Trace.WriteLine("[CreateDBSchema]get login name");
                    getLoginNames();
                    Trace.WriteLine("[CreateDBSchema]get login name, done");

                    //(1) DefaultAppPool
                    CreateAppPoolUser("DefaultAppPool");

                    // Each CreateAppPoolUser call creates a Windows login named IIS APPPOOL\<name>
                    // unless one is listed; if the server rejects a CREATE LOGIN, the exception
                    // ends CreateDBSchema with false.
                    Trace.WriteLine("[CreateDBSchema]");
                    //(2) management
                    CreateAppPoolUser("management");
                    //(2) namespace
                    CreateAppPoolUser("namespace");
                    //(2) portal
                    CreateAppPoolUser("portal");
                    //(3) quota
                    CreateAppPoolUser("quota");
                    //(7) rest
                    CreateAppPoolUser("rest");
                    //(8) UploadDownloadProxy
                    CreateAppPoolUser("UploadDownloadProxy");

                    // The pool names here must match those passed to AddDbOwnerRoleUserDB below; a
                    // pool listed only here gets a server login but no database user.
                    CreateAppPoolUser("gladatmos2");
                    CreateAppPoolUser("gladazure");
                    CreateAppPoolUser("gladhp");
                    CreateAppPoolUser("gladfilesvr");
                    CreateAppPoolUser("gladbrasavex");
                    CreateAppPoolUser("gladopens");
                    CreateAppPoolUser("glads3clone");
                    CreateAppPoolUser("gladstor");
                    CreateAppPoolUser("googlestor");
                    CreateAppPoolUser("localstor");

                    CreateAppPoolUser("dorritix");
                    CreateAppPoolUser("dav");

                    try
                    {
                        // If CreateNTSystemUser throws, CreateNTSystemUserGerman retries with the
                        // account name this machine resolves for SID S-1-5-18.
                        CreateNTSystemUser();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("[CreateDBSchema]create nt system, excep:" + e.Message);
                        CreateNTSystemUserGerman();
                    }
                    Trace.WriteLine("[CreateDBSchema]adding user role");        
                    //add use to role
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\DefaultAppPool");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\management");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\namespace");

                    AddDbOwnerRoleUserDB("IIS APPPOOL\\portal");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\quota");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\rest");

                    AddDbOwnerRoleUserDB("IIS APPPOOL\\UploadDownloadProxy");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladatmos2");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladazure");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladhp");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladfilesvr");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladbrasavex");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladopens");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\glads3clone");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\gladstor");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\googlestor");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\localstor");

                    AddDbOwnerRoleUserDB("IIS APPPOOL\\dorritix");
                    AddDbOwnerRoleUserDB("IIS APPPOOL\\dav");

                    Trace.WriteLine("[CreateDBSchema]adding user role, done");

                    try
                    {
                        // The exact name is looked up first; if it is not a login, the throw sends
                        // control to the catch, which maps the name resolved from the SID instead.
                        if (CheckUserExists("NT AUTHORITY\\SYSTEM") == false)
                            throw new InvalidOperationException("login not found: NT AUTHORITY\\SYSTEM");
                        AddDbOwnerRoleUserDB("NT AUTHORITY\\SYSTEM");
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("[CreateDBSchema]adding user role, system,excep:" + e.Message);
                        // If Translate fails here, the exception escapes to the outer catch and
                        // CreateDBSchema returns false.
                        AddDbOwnerRoleUserDB(new SecurityIdentifier("S-1-5-18").Translate(typeof(NTAccount)).ToString());
                    }
                    
                }
                #endregion
                #endregion

                return true;
            }
            catch (Exception e)
            {
                // Only the message is traced; the caller sees false and returns 101.
                Trace.WriteLine("[CreateDBSchema]excep:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Looks in loginNames case-insensitively; for example "portal" matches "iis
        /// apppool\portal". If no match is found, it creates the Windows login with master as its
        /// default database. poolName is inserted unescaped, and every caller passes a constant.
        /// </summary>
        static void CreateAppPoolUser(string poolName)
        {
            Trace.WriteLine("[CreateDBSchema]CreateAppPoolUser:" + poolName);
            foreach (string login in loginNames)
            {
                string appPoolName = string.Format("IIS APPPOOL\\{0}", poolName);
                if (string.Compare(login, appPoolName, true) == 0)
                {
                    Trace.WriteLine("[CreateDBSchema]CreateAppPoolUser,exists:" + poolName);
                    return;
                }
            }
            ExecuteNonQuery(string.Format("CREATE LOGIN [IIS APPPOOL\\{0}] FROM WINDOWS WITH DEFAULT_DATABASE=[master]", poolName));

            Trace.WriteLine("[CreateDBSchema]CreateAppPoolUser, done:" + poolName);
        }

        /// <summary>
        /// Creates the Windows login for NT AUTHORITY\SYSTEM unless loginNames holds it
        /// (case-insensitive); a rejected CREATE LOGIN throws back to the caller's catch.
        /// </summary>
        static void CreateNTSystemUser()
        {
            string systemName = "NT AUTHORITY\\SYSTEM";

            foreach (string login in loginNames)
            {
                if (string.Compare(login, systemName, true) == 0)
                {
                    return;
                }
            }

            ExecuteNonQuery(string.Format("CREATE LOGIN [{0}] FROM WINDOWS WITH DEFAULT_DATABASE=[master]", systemName));
        }


        /// <summary>
        /// The name actually used is the one Translate returns for SID S-1-5-18 on this machine;
        /// the rest works as in CreateNTSystemUser.
        /// </summary>
        static void CreateNTSystemUserGerman()
        {
            string systemName = "NT-AUTORITÄT\\SYSTEM";

            systemName = new SecurityIdentifier("S-1-5-18").Translate(typeof(NTAccount)).ToString();

            foreach (string login in loginNames)
            {
                if (string.Compare(login, systemName, true) == 0)
                {
                    return;
                }
            }

            ExecuteNonQuery( string.Format("CREATE LOGIN [{0}] FROM WINDOWS WITH DEFAULT_DATABASE=[master]", systemName));
        }

        /// <summary>
        /// EscapeName doubles ']' so the name stays inside the brackets; "a]b" becomes [a]]b].
        /// </summary>
        static void CreateUserDatabase(string path)
        {
            ExecuteNonQuery("CREATE DATABASE [" + EscapeName(path) + "]");
        }

        static void CreateScanFileDatabase(string path)
        {
            ExecuteNonQuery("CREATE DATABASE [scanfile]");
        }

        /// <summary>
        /// Creates a SQL-authentication login with password policy and expiry checks off. The name
        /// is escaped as a bracketed identifier and the password as an N'' literal; for example
        /// O'Neil becomes N'O''Neil'.
        /// </summary>
        static void CreateUser(string userLoginName, string UserPassword)
        {

            string commandText = string.Format(
@"
CREATE LOGIN [{0}] WITH PASSWORD=N'{1}', DEFAULT_DATABASE=[master], DEFAULT_LANGUAGE=[us_english], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF", EscapeName(userLoginName), EscapeLiteral(UserPassword));

            ExecuteNonQuery(commandText);
        }

        /// <summary>
        /// Doubles ']' for use inside [..] identifiers; null is returned as null, which string
        /// concatenation then treats as empty.
        /// </summary>
        static string EscapeName(string name)
        {
            if (name == null)
                return name;
            return name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside '..' literals; null passes through unchanged.
        /// </summary>
        static string EscapeLiteral(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "''");
        }


        /// <summary>
        /// Opens a new connection for each statement and runs it in the login's default database;
        /// exceptions reach the caller.
        /// </summary>
        static void ExecuteNonQuery(string commandText)
        {
           using( System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetConnectionString()))
           {

               using (System.Data.SqlClient.SqlCommand aCommand = new System.Data.SqlClient.SqlCommand())
               {
                   aCommand.CommandText = commandText;
                   aCommand.CommandType = System.Data.CommandType.Text;
                   aCommand.Connection = connection;

                   if( connection.State != System.Data.ConnectionState.Open)
                       connection.Open();
                   
                   aCommand.ExecuteNonQuery();
               }
           }
        }

        /// <summary>
        /// Sends each non-blank line as its own batch on one shared connection. A "use" line
        /// therefore changes the database for the lines after it, and a line that starts with a
        /// procedure name runs without EXEC because it is first in its batch. A statement spread
        /// over several lines cannot be sent this way, and the first failing line throws, so later
        /// lines never run.
        /// </summary>
        static void ExecuteNonQueryLineByLine(string commandText)
        {
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetConnectionString())) 
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();

                // Splitting "\r\n" on both characters leaves empty entries between them; the blank
                // check below skips those.
                char[] sep = new char[] { '\r', '\n' };
                string[] lines = commandText.Split(sep);

                foreach (string line in lines)
                {
                    string cleanLine = line;
                    cleanLine = cleanLine.Trim();
                    if (!string.IsNullOrEmpty(cleanLine))
                    {
                        using (System.Data.SqlClient.SqlCommand aCommand = new System.Data.SqlClient.SqlCommand())
                        {
                            aCommand.CommandText = cleanLine;
                            aCommand.CommandType = System.Data.CommandType.Text;

                            aCommand.Connection = connection;

                            aCommand.ExecuteNonQuery();
                        }
                    }
                }

            
            }
        }


        /// <summary>
        /// Collects lines until one that is exactly "GO" after trimming, then runs the collected
        /// text as one batch on a shared connection. The match is case-sensitive, so "go" is kept
        /// inside the batch, and text after the last GO is never run. A CREATE TABLE whose table
        /// exists is skipped, and a CREATE PROCEDURE whose procedure exists is turned into ALTER
        /// PROCEDURE, so the script can be run again on an existing database.
        /// </summary>
        static void ExecuteNonQueryGoByGo(string commandText)
        {
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetConnectionString()))
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();

                char[] sep = new char[] { '\r', '\n' };
                string[] lines = commandText.Split(sep);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    line = line.Trim();
                    if( !string.IsNullOrEmpty(line))
                    {
                        if (line == "GO")
                        {
                            bool bExecuteCmd = true;
                            string cmdText = sb.ToString();
                            string objName;
                            if (IsCreateTableCmd(cmdText, out objName))
                            {
                                // The existence check looks in m_DBName by table name alone,
                                // whatever database or schema the batch itself targets.
                                if (CheckUserTableExists(objName) == true)
                                {
                                    log("table " + objName + " already exist");
                                    bExecuteCmd = false;
                                }
                            }
                            else if (IsCreateProcedureCmd(cmdText, out objName))
                            {
                                if (CheckUserProcedureExists(objName) == true)
                                {
                                    log("proc " + objName + " already exist, change to alter");
                                    // Replaces every case-insensitive "CREATE PROCEDURE" with any
                                    // whitespace after it; "create   procedure dbo.X" becomes
                                    // "ALTER PROCEDURE dbo.X".
                                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("CREATE\\s+PROCEDURE\\s+", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    cmdText = r.Replace(cmdText, "ALTER PROCEDURE ");
                                }
                            }
                            if (bExecuteCmd == true)
                            {
                                try
                                {
                                    using (System.Data.SqlClient.SqlCommand aCommand = new System.Data.SqlClient.SqlCommand())
                                    {

                                        aCommand.CommandText = cmdText;
                                        aCommand.CommandType = System.Data.CommandType.Text;

                                        aCommand.Connection = connection;
                                        log(string.Format("Execute --- {0}", cmdText));

                                        aCommand.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (e != null && e.Message != null)
                                        log(e.Message);
                                    // a failed ALTER TABLE is tolerated

                                    string alterTableName = null;
                                    // IsAlterTableCmd upper-cases the text and its pattern is not
                                    // anchored, so a failing batch that contains ALTER TABLE
                                    // anywhere is tolerated; any other failure is rethrown and
                                    // ends the script.
                                    if (IsAlterTableCmd(cmdText, out alterTableName))
                                    {
                                        //okay to fail

                                    }
                                    else
                                        throw e; // throw to undo

                                }
                            }
                            // The buffer is cleared after every GO, whether the batch ran, was
                            // skipped or failed and was tolerated.
                            sb.Clear();
                        }
                        else
                            sb.AppendLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// The first pass compares names in C#, which is exact and case-sensitive. The second pass
        /// asks the server with a parameter, so the server's collation decides; for example "User"
        /// can match "user" on a case-insensitive server. Errors in the first pass propagate;
        /// errors in the second are swallowed and give false.
        /// </summary>
        static bool CheckDatabaseExists(string databaseName)
        {

            string connectionstring = GetConnectionString();

            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                {
                    command.CommandText = "select name from sys.databases";
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    if( connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {

                        // "as string" turns DBNull into null, which matches no non-null name.
                        string retrievedDatabaseName = reader[0] as string;

                        if (retrievedDatabaseName == databaseName)
                        {
                            reader.Close();
                            return true;
                        }

                    }
                    reader.Close();

                }
            }
            // try the server's own name comparison

            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
                {
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                    {
                        command.CommandText = "select name from sys.databases where name=@name";
                        command.CommandType = System.Data.CommandType.Text;
                        command.Connection = connection;
                        command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                        command.Parameters["@name"].Value = databaseName;
                        if (connection.State != System.Data.ConnectionState.Open)
                            connection.Open();
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            string retrievedDatabaseName = reader[0] as string;
                            return true;
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception ignored)
            {
            }

            return false;
        }
        /// <summary>
        /// Same two-pass lookup as CheckDatabaseExists, against master.dbo.syslogins: an exact C#
        /// comparison first, then a parameterized query that follows the server's collation.
        /// </summary>
        static bool CheckUserExists(string userLoginName)
        {
            string connectionstring = GetConnectionString();
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                {
                    //master.dbo.syslogins
                    command.CommandText = "select loginname from master.dbo.syslogins";
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    if( connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        if ( (reader[0] as string) == userLoginName)
                        {
                            reader.Close();
                            return true;
                        }
                    }
                    reader.Close();
                }
            }


            try
            {
                using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
                {
                    using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                    {
                        //master.dbo.syslogins
                        command.CommandText = "select loginname from master.dbo.syslogins where loginname=@loginname";
                        command.CommandType = System.Data.CommandType.Text;
                        command.Connection = connection;
                        command.Parameters.Add("@loginname", System.Data.SqlDbType.NVarChar);
                        command.Parameters["@loginname"].Value = userLoginName;
                        if (connection.State != System.Data.ConnectionState.Open)
                            connection.Open();
                        System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            string retrievedLoginName = reader[0] as string;
                            return true;
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception ignored)
            {
            }
            return false;
        }

        /// <summary>
        /// Upper-cases the text and matches without an anchor, so ALTER TABLE anywhere in the batch
        /// counts. The name comes from the original text through getThirdToken.
        /// </summary>
        static bool IsAlterTableCmd(string cmdText, out string TableName)
        {
            bool bCmdType = false;
            TableName = null;
            if (cmdText == null)
                return false;

            string cleanCmd = cmdText.Trim().ToUpper();

            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"ALTER\s+TABLE\s+");

            if (r.IsMatch(cleanCmd))
            {
                bCmdType = true;
                TableName = getThirdToken(cmdText);
            }
            return bCmdType;
        }

        /// <summary>
        /// The pattern is anchored to the start of the trimmed, upper-cased text, so a batch that
        /// begins with a comment or SET line is not recognised and runs as written.
        /// </summary>
        static bool IsCreateProcedureCmd(string cmdText, out string ProcName)
        {
            bool bCmdType = false;
            ProcName = null;
            if (cmdText == null)
                return false;

            string cleanCmd = cmdText.Trim().ToUpper();

            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^CREATE\s+PROCEDURE\s+");

            if (r.IsMatch(cleanCmd))
            {
                bCmdType = true;

                ProcName = getThirdToken(cmdText);
            }
            return bCmdType;
        }

        /// <summary>
        /// Splits on whitespace, brackets and dots. It then removes empty tokens, at most five and
        /// only from the first five positions, and returns token 2, or token 3 when token 2 is
        /// "dbo". Trace: "CREATE TABLE [dbo].[Files] (" reduces to CREATE, TABLE, dbo, Files, "("
        /// and returns "Files". A schema other than dbo returns the schema name.
        /// </summary>
        private static string getThirdToken(string cmdText)
        {
            if (cmdText == null)
                return null;

            string cleanCmd = cmdText.Trim();

            char[] sep = new char[] { ' ', '\t', '\n', '\r', '[', ']', '.' };
            List<string> tokenList = null;

            tokenList = (cleanCmd.Split(sep)).ToList();

            for (int j = 0; j < 5; j++)
            {
                bool bRemoveOne = false;

                for (int i = 0; (i < 5) && (i < tokenList.Count); i++)
                {
                    if (string.IsNullOrEmpty(tokenList[i]) == true)
                    {
                        tokenList.RemoveAt(i);
                        bRemoveOne = true;
                        break;
                    }
                }
                if (bRemoveOne == false)
                    break;
            }
            if (tokenList.Count < 3)
                return null;

            if (string.Compare(tokenList[2], "dbo", true) == 0)
            {
                if (tokenList.Count < 4)
                    return null;
                return tokenList[3];
            }
            else
                return tokenList[2];
        }

        /// <summary>
        /// Anchored like IsCreateProcedureCmd, so only a batch that starts with CREATE TABLE is
        /// checked for an existing table.
        /// </summary>
        static bool IsCreateTableCmd(string cmdText, out string TableName)
        {
            bool bCmdType = false;
            TableName = null;
            if (cmdText == null)
                return false;

            string cleanCmd = cmdText.Trim().ToUpper();
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^CREATE\s+TABLE\s+");

            
            if (r.IsMatch(cleanCmd))
            {
                bCmdType = true;
                TableName = getThirdToken(cmdText);
            }
            return bCmdType;
        }



        /// <summary>
        /// The "use" line switches to the target database inside the same batch. Only TABLE_NAME is
        /// compared, so a table of that name in any schema counts. A null name is sent as DBNull,
        /// which matches no row.
        /// </summary>
        static bool CheckUserTableExists(string TableName)
        {
            string userTestSql = @"use [user]
select TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_NAME=@name";
            string connectionstring = GetConnectionString();

            userTestSql = userTestSql.Replace("[user]", "[" + EscapeName(m_DBName) + "]");
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                {
                    command.CommandText = userTestSql;
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                    command.Parameters["@name"].Value = (object)TableName ?? DBNull.Value;
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        string tableName = reader[0] as string;
                        if ((!string.IsNullOrEmpty(tableName)) && (tableName.Length > 0))
                        {
                            reader.Close();
                            return true;
                        }
                    }
                    reader.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Looks in the fixed scanfile database for any table whose name starts with "qua_". A null
        /// TABLE_NAME would throw at StartsWith.
        /// </summary>
        static bool CheckScanfileSchemaExists()
        {
            string scanfileTestSql = @"use [scanfile]
select TABLE_NAME from INFORMATION_SCHEMA.TABLES
";
            string connectionstring = GetConnectionString();

            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionstring))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                {
                    command.CommandText = scanfileTestSql;
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        string tableName = reader[0] as string;
                        if ( tableName.StartsWith("qua_"))
                        {
                            reader.Close();
                            return true;
                        }
                    }
                    reader.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// Every "[user]" in the embedded script is replaced, not only database references, so the
        /// script must write the target database as "[user]" and avoid that text for anything else.
        /// </summary>
        static void CreateUserSchema()
        {

            string constring = briraTo.Properties.Resources.UserDatabase.Replace("[user]", "[" + EscapeName(m_DBName) + "]");
            ExecuteNonQueryGoByGo(constring);
        }

        /// <summary>
        /// Runs the embedded scanfile script unchanged, through the same GO-by-GO handling.
        /// </summary>
        static void CreateScanfileSchema()
        {
            ExecuteNonQueryGoByGo(briraTo.Properties.Resources.ScanfileDatabase);
        }

        /// <summary>
        /// Appends the name of every server principal to loginNames; this includes server roles as
        /// well as logins.
        /// </summary>
        static void getLoginNames()
        {
            string commandText = "SELECT name from sys.server_principals";

            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetConnectionString()))
            {
                using (System.Data.SqlClient.SqlCommand aCommand = new System.Data.SqlClient.SqlCommand())
                {
                    aCommand.CommandText = commandText;
                    aCommand.CommandType = System.Data.CommandType.Text;

                    aCommand.Connection = connection;

                    if( connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = aCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        string   login_name = reader[0] as string;
                        loginNames.Add(login_name);
                    }
                    reader.Close();
                }
            }            
        }

        /// <summary>
        /// Builds three lines (switch to the target database, create a user from the login of the
        /// same name, add it to db_owner) and runs them line by line so the "use" applies to the
        /// rest. Example: "IIS APPPOOL\portal" gives create user [IIS APPPOOL\portal] from login
        /// [IIS APPPOOL\portal]. If create user fails, for example because the user exists, the
        /// role line is never reached, and the error is swallowed.
        /// </summary>
        static void AddDbOwnerRoleUserDB(string userLoginName)
        {
            Trace.WriteLine("[CreateDBSchema]AddDbOwnerRoleUserDB:" + userLoginName);
            string commandText =
string.Format(@"
use [user]
create user [{0}] from login [{1}]

sp_addrolemember 'db_owner', '{2}'


", EscapeName(userLoginName), EscapeName(userLoginName), EscapeLiteral(userLoginName));

            // The placeholder is replaced after formatting, so the login name is inserted first
            // and the database name second.
            commandText = commandText.Replace("[user]", "[" + EscapeName(m_DBName) + "]");
            try
            {
                ExecuteNonQueryLineByLine(commandText);
            }
            catch (Exception e)
            {
            }

            Trace.WriteLine("[CreateDBSchema]AddDbOwnerRoleUserDB,done:" + userLoginName);


        }

        /// <summary>
        /// Same three steps against the fixed scanfile database; all errors are swallowed.
        /// </summary>
        static void AddDbOwnerRoleScanfileDB(string userLoginName)
        {
            string commandTextTemplate =
@"
                    use [scanfile]
                    create user [{0}] from login [{1}]
                    sp_addrolemember 'db_owner', '{2}'
                    ";
            try
            {
                ExecuteNonQueryLineByLine(string.Format(commandTextTemplate, EscapeName(userLoginName), EscapeName(userLoginName), EscapeLiteral(userLoginName)));
            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Same pattern as CheckUserTableExists, but it looks in INFORMATION_SCHEMA.ROUTINES for a
        /// procedure of that name in any schema of the target database.
        /// </summary>
        static bool CheckUserProcedureExists(string ProcName)
        {
            string userTestSql = @"use [user]
select ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES 
where ROUTINE_TYPE = 'PROCEDURE' and ROUTINE_NAME=@name";

            userTestSql = userTestSql.Replace("[user]", "[" + EscapeName(m_DBName) + "]");
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(GetConnectionString()))
            {
                using (System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand())
                {
                    command.CommandText = userTestSql;
                    command.CommandType = System.Data.CommandType.Text;
                    command.Connection = connection;
                    command.Parameters.Add("@name", System.Data.SqlDbType.NVarChar);
                    command.Parameters["@name"].Value = (object)ProcName ?? DBNull.Value;
                    if (connection.State != System.Data.ConnectionState.Open)
                        connection.Open();
                    System.Data.SqlClient.SqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        string tableName = reader[0] as string;
                        if ((!string.IsNullOrEmpty(tableName)) && (tableName.Length > 0))
                        {
                            reader.Close();
                            return true;
                        }
                    }
                    reader.Close();
                }
            }
            return false;

        }
        #endregion
    }
}
