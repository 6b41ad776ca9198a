/*
 * Resolves database connection strings from a chain of configuration sources and wraps the first
 * non-empty one in a provider-specific GladDatabaseInterface. The user and logging lookups try app
 * settings, an encrypted registry value, configured connection strings and Config.ConnectionString
 * in a fixed order. The logging lookups consult cluster settings first unless mInitMode is set.
 * GetDBByConnString picks SQL Server, PostgreSQL or MySQL from keywords in the string. Database
 * configuration versions are counted in GladCloudDomain under DBChangeId.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.Common;
using System.Threading;
using System.Diagnostics;
using System.Collections.Concurrent;

namespace user
{
    public class GladDatabaseMgr
    {
        /// <summary>
        /// Order is the UserDBConnectionString app setting, then the registry, then
        /// Config.ConnectionString. It returns null when all are empty or when reading Config
        /// throws.
        /// </summary>
        public static GladDatabaseInterface GetUserDatabase()
        {
            Trace.WriteLine("[GladDatabaseMgr]GetUserDatabase");
            string connectionString = ConfigurationManager.AppSettings["UserDBConnectionString"];
            if (string.IsNullOrEmpty(connectionString))
            {
                connectionString=GetRegConnString();
            }
            if (string.IsNullOrEmpty(connectionString))
            {
                try
                {
                    connectionString = Config.ConnectionString;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[GladDatabaseMgr]GetUserDatabase, use str:ex:" + ex.Message + "," + ex.StackTrace);
                    return null;
                }
            }
            if (string.IsNullOrEmpty(connectionString))
                return null;

            Trace.WriteLine("[GladDatabaseMgr]GetUserDatabase,  sql");
            return GetDBByConnString(connectionString);
        }

        /// <summary>
        /// When true, GetLoggingDatabase and GetReadOnlyLoggingDatabase never touch ClusterSettings
        /// and go straight to local sources.
        /// </summary>
        public static bool mInitMode = false;
        /// <summary>
        /// Key under which database-configuration changes are counted. NotifyDBConfigChange and
        /// CurrentDBConfigVer must use the same id.
        /// </summary>
        public static readonly Guid DBChangeId = new Guid("{DDC604C3-D778-44F6-9CB3-9BDD76748171}");

        /// <summary>
        /// Reads the DBConn value under the product key in HKLM, first in the 64-bit registry view
        /// and then in the 32-bit view. The value is passed through AccessTicket.Decrypt before
        /// being returned. Returns null when neither view holds a non-empty value.
        /// </summary>
        public static string GetRegConnString()
        {
            try
            {
                Trace.WriteLine("[GladDatabaseMgr]GetUserDatabase, get reg db");

                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                {
                    if (key != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Tallanor\Enterprise"))
                        {
                            if (subKey != null)
                            {
                                string enKey = subKey.GetValue(@"DBConn") as string;
                                if (!string.IsNullOrEmpty(enKey))
                                {
                                    Trace.WriteLine("[GladDatabaseMgr]:decrpy DBConn 64");
                                    // Returning here skips the 32-bit attempt. Any exception in
                                    // this block, including one from Decrypt, is swallowed, and
                                    // the 32-bit view is tried next.
                                    return AccessTicket.Decrypt(enKey, PasswordCryptStrength.Strength_128Bit);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                Trace.WriteLine("[GladDatabaseMgr]GetUserDatabase, get reg db from 32");

                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                {
                    if (key != null)
                    {
                        using (Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(@"SOFTWARE\Tallanor\Enterprise"))
                        {
                            if (subKey != null)
                            {
                                string enKey = subKey.GetValue(@"DBConn") as string;
                                if (!string.IsNullOrEmpty(enKey))
                                {
                                    Trace.WriteLine("[GladDatabaseMgr]:decrpy DBConn 32");
                                    return AccessTicket.Decrypt(enKey, PasswordCryptStrength.Strength_128Bit);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[GladDatabaseMgr]GetUserDatabase, get reg db:" + ex.Message);
            }
            return null;
        }

        public static GladDatabaseInterface GetReadOnlyLoggingDatabase()
        {
            string connectionString = null;
            if (!mInitMode)
            {
                try
                {
                    // Makes up to three probes of the Test_DB setting. An empty read writes the
                    // setting and sleeps 10 s before retrying, so the worst case spends 30 s here.
                    // An exception ends the probing silently.
                    for (int i = 0; i < 3; i++)
                    {
                        string test = ClusterSettings.GetSingleSetting("Test_DB", "test_db");
                        if (!string.IsNullOrEmpty(test))
                        {
                            break;
                        }
                        else
                        {
                            ClusterSettings.AddOrUpdateSetting("Test_DB", "12345", "test_db");
                            Thread.Sleep(10 * 1000);
                            Trace.WriteLine("[GladDatabaseMgr]GetLoggingDatabasefailed to contact main db");
                        }
                    }
                }
                catch (Exception)
                {
                }
                // This read sits outside the try above, so an exception from it propagates to the
                // caller.
                connectionString = ClusterSettings.GetSingleSetting("ReadOnlyLogginDBConnString", "cluster_settings");
            }

            // Falls back to the read-write logging database when no read-only string is configured
            // or when init mode is on.
            if (string.IsNullOrEmpty(connectionString))
                return GetLoggingDatabase();
            Trace.WriteLine("[GladDatabaseMgr]GetReadOnlyLoggingDatabase");
            return GetDBByConnString(connectionString);
        }

        /// <summary>
        /// Tries sources in this order: the LogginDBConnString cluster setting (skipped in init
        /// mode), the LoggingDBConnectionString app setting, the registry, the
        /// MySqlLoggingConnectionString and LoggingConnectionString connection strings, then
        /// Config.ConnectionString. The first non-empty value wins.
        /// </summary>
        public static GladDatabaseInterface GetLoggingDatabase()
        {
            string connectionString = null;

            Trace.WriteLine("[loggingdb]GetLoggingDatabase");

            try
            {
                if (!mInitMode)
                {
                    Trace.WriteLine("[loggingdb]GetLoggingDatabase, first time");

                    try
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            string test = ClusterSettings.GetSingleSetting("Test_DB", "test_db");
                            if (!string.IsNullOrEmpty(test))
                            {
                                break;
                            }
                            else
                            {
                                ClusterSettings.AddOrUpdateSetting("Test_DB", "12345", "test_db");
                                Thread.Sleep(10 * 1000);
                                Trace.WriteLine("[GladDatabaseMgr]GetLoggingDatabasefailed to contact main db");
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }

                    Trace.WriteLine("[loggingdb]GetLoggingDatabase,done test db");
                
                    // This read has its own try, so a cluster read failure still lets the local
                    // sources be tried.
                    try
                    {
                        connectionString = ClusterSettings.GetSingleSetting("LogginDBConnString", "cluster_settings");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[loggingdb]GetLoggingDatabase:clustersettings read failed:" + ex.Message);
                    }
                    if (!string.IsNullOrEmpty(connectionString))
                        Trace.WriteLine("[loggingdb]GetLoggingDatabase:clustersettings");
                    else
                        Trace.WriteLine("[loggingdb]GetLoggingDatabase:not in clustersettings");
                }

                if (string.IsNullOrEmpty(connectionString))
                {
                    Trace.WriteLine("[loggingdb]GetLoggingDatabase:not in clustersettings-1");
                    connectionString = ConfigurationManager.AppSettings["LoggingDBConnectionString"];
                }

                if (string.IsNullOrEmpty(connectionString))
                {
                    Trace.WriteLine("[loggingdb]GetLoggingDatabase:not in app settings-1");
                    connectionString = GetRegConnString();
                }

                if (string.IsNullOrEmpty(connectionString))
                {
                    Trace.WriteLine("[loggingdb]GetLoggingDatabase: not in reg");
                    // The ConnectionStrings indexer returns null for an unknown name, so it is
                    // checked before reading ConnectionString.
                    if (ConfigurationManager.ConnectionStrings["MySqlLoggingConnectionString"] != null)
                        connectionString = ConfigurationManager.ConnectionStrings["MySqlLoggingConnectionString"].ConnectionString;
                }

                if (string.IsNullOrEmpty(connectionString))
                {
                    Trace.WriteLine("[loggingdb]GetLoggingDatabase:not in app settings-2");
                    if (ConfigurationManager.ConnectionStrings["LoggingConnectionString"] != null)
                        connectionString = ConfigurationManager.ConnectionStrings["LoggingConnectionString"].ConnectionString;
                }

                if (string.IsNullOrEmpty(connectionString))
                {
                    Trace.WriteLine("[loggingdb]GetLoggingDatabase:not in appsettings-3");
                    connectionString = Config.ConnectionString;
                }
            }
            catch (Exception)
            {
            }

            // An exception anywhere in the chain above, such as from Config.ConnectionString, is
            // swallowed and keeps whatever string was found so far, possibly none.
            if (string.IsNullOrEmpty(connectionString))
            {
                Trace.WriteLine("[loggingdb]GetLoggingDatabase:no configured logging db");
                return null;
            }
            Trace.WriteLine("[loggingdb]GetLoggingDatabase:found");
            return GetDBByConnString(connectionString);
        }

        /// <summary>
        /// Matches substrings case-insensitively. "initial catalog" or "data source=" selects SQL
        /// Server; otherwise "host=" selects PostgreSQL; anything else is treated as MySQL. For
        /// example, "Server=a;Database=b" becomes a GladMySqlDatabase, and "Host=a;Database=b"
        /// becomes a GladPostgresDatabase. A null argument throws.
        /// </summary>
        public static GladDatabaseInterface GetDBByConnString(string ConnectionString)
        {
            if (ConnectionString.ToLower().Contains("initial catalog") || ConnectionString.ToLower().Contains("data source="))
            {
                Trace.WriteLine("[GladDatabaseMgr][GetDBByConnString] sql");
                return new GladSqlDatabase(ConnectionString);
            }
            else if (ConnectionString.ToLower().Contains("host="))
            {
                Trace.WriteLine("[GladDatabaseMgr][GetDBByConnString] postgres");
                return new GladPostgresDatabase(ConnectionString);
            }
            else
            {
                Trace.WriteLine("[GladDatabaseMgr][GetDBByConnString] mysql");
                return new GladMySqlDatabase(ConnectionString);
            }
        }

        /// <summary>
        /// Increments the in-memory counter for DBChangeId. CurrentDBConfigVer reads the same
        /// counter, so callers can compare a saved version with the current one.
        /// </summary>
        public static void NotifyDBConfigChange()
        {
            GladCloudDomain.OnTeamConfigureChangedInMemory(DBChangeId);
        }

        public static long CurrentDBConfigVer()
        {
            return GladCloudDomain.GetTeamConfigureChangeNoInMemory(DBChangeId);
        }
    }
}
