using System;
using System.IO;
using user;
using Xunit;

namespace FileServerSuite.Tests.User
{
    // The installation settings of the test run: the Mono registry (HKLM\SOFTWARE\Tallanor\Enterprise,
    // where the ticket key and the database settings live) is kept in a folder of this run, so the
    // machine's registry is left alone. Must run before anything reads the registry.
    public static class CoreTestEnvironment
    {
        public static readonly string RegistryFolder;

        static CoreTestEnvironment()
        {
            RegistryFolder = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
            if (string.IsNullOrEmpty(RegistryFolder))
            {
                RegistryFolder = Path.Combine(Path.GetTempPath(), "suite-registry-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(RegistryFolder);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
            }
        }

        public static void Init()
        {
        }
    }

    // A fresh MariaDB database (127.0.0.1, account suite) for the test run: created and given its
    // schema through the library's own schema code, and set as this installation's database the way
    // the database migration does it (encrypted DBConn in the registry). Dropped at the end.
    public class CoreDbFixture : IDisposable
    {
        const string Server = "Server=127.0.0.1;Port=3306;Uid=suite;Pwd=suite;";
        public readonly string DatabaseName = "suite_test_user_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly string ConnectionString;

        public CoreDbFixture()
        {
            CoreTestEnvironment.Init();
            new GladMySqlDatabase(Server).ExecuteCmdWithExcep("CREATE DATABASE " + DatabaseName + " DEFAULT CHARACTER SET utf8mb4");
            ConnectionString = Server + "Database=" + DatabaseName + ";";

            GladDBSchemaMgr schema = new GladDBSchemaMgr(ConnectionString);
            Func<Result>[] steps =
            {
                schema.InitializeUserTable, schema.InitializeNamedValueTable, schema.InitializeQuotaTable,
                schema.InitializeShareTable, schema.InitializeSharePermsTable, schema.InitializePeerShareTable,
                schema.InitializePeerSharePermsTable, schema.InitializeAuditTraceTable, schema.InitializeBandwidthTable,
                schema.InitializeDeviceTable, schema.InitializeFileChangeLogTable, schema.InitializeFileIndexTable,
                schema.InitializeFileTagTable, schema.InitializeLocalizeTable, schema.InitializeFileMetaTable,
                schema.InitializeSubtaskTable, schema.InitializeLocksTable, schema.InitializeScoreBoard,
                schema.InitializePartnerRegisterTable, schema.InitializeBackgroundTaskTable, schema.InitializeResellerTable,
            };
            foreach (Func<Result> step in steps)
            {
                Result r = step();
                if (!r.Success)
                    throw new Exception(step.Method.Name + ": " + r.Reason);
            }

            string err = TallanorCloud.AddRegValue("DBConn", AccessTicket.Encrypt(ConnectionString, 1));
            if (!string.IsNullOrEmpty(err))
                throw new Exception("registry: " + err);
            GladDatabaseMgr.NotifyDBConfigChange();

            // The first logging-database use waits (10 s) until it finds this marker of a working
            // settings table.
            ClusterSettings.AddOrUpdateSetting("Test_DB", "12345", "test_db");
            // This process serves as the namespace server: change numbers come from the database.
            GladConfigChangeNotificationMgr.mInNameSpace = true;
        }

        public void Dispose()
        {
            try
            {
                new GladMySqlDatabase(Server).ExecuteCmdWithExcep("DROP DATABASE " + DatabaseName);
            }
            catch (Exception)
            {
            }
        }
    }

    [CollectionDefinition("UserDb")]
    public class UserDbCollection : ICollectionFixture<CoreDbFixture>
    {
    }
}
