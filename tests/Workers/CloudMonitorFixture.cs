using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using FileServerSuite.Tests.User;
using MySql.Data.MySqlClient;
using user;
using Xunit;

namespace FileServerSuite.Tests.Workers
{
    // A fresh database of the test run with the server web app on it (ServerFixture), a loopback SMTP listener set as
    // the installation's mail server, and a copy of the cloud monitor's program folder, whose CloudMonitor.exe.config
    // each run rewrites. Runs start the program as its README does (mono CloudMonitor.exe in its folder) with the test
    // run's registry folder.
    public class CloudMonitorFixture : ServerFixture, IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "suite-cloudmonitor-" + Guid.NewGuid().ToString("N"));
        public readonly SmtpSink Smtp = new SmtpSink();
        readonly string m_Config;

        public CloudMonitorFixture()
        {
            string program = Path.Combine(ServerFixture.RepoRoot, "011_TorleTor", "bin", "Debug", "net48");
            foreach (string file in Directory.GetFiles(program, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Folder, file.Substring(program.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            m_Config = File.ReadAllText(Path.Combine(Folder, "CloudMonitor.exe.config"));

            ClusterSettings.AddOrUpdateSetting("SmtpServer", "127.0.0.1", "SMTP");
            ClusterSettings.AddOrUpdateSetting("SmtpPort", Smtp.Port.ToString(), "SMTP");
            ClusterSettings.AddOrUpdateSetting("SmtpFrom", "monitor@test.example", "SMTP");
        }

        // Starts the monitor with these appSettings over the shipped ones; the namespace service and the retention
        // enforcer are off unless a test sets them. registryFolder replaces the test run's registry folder; environment
        // adds variables to the program's.
        public CloudMonitorRun Start(Dictionary<string, string> settings, string registryFolder = null, Dictionary<string, string> environment = null)
        {
            Dictionary<string, string> all = new Dictionary<string, string>
            {
                { "Enforcer", "false" },
                { "LocalNamespaceServer", "http://127.0.0.1:" + LoopbackPort.Free() + "/namespace/n.svc/" },
            };
            foreach (KeyValuePair<string, string> kv in settings)
                all[kv.Key] = kv.Value;

            XDocument config = XDocument.Parse(m_Config);
            XElement appSettings = config.Root.Element("appSettings");
            foreach (KeyValuePair<string, string> kv in all)
            {
                XElement entry = appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == kv.Key);
                if (entry == null)
                    appSettings.Add(entry = new XElement("add", new XAttribute("key", kv.Key)));
                entry.SetAttributeValue("value", kv.Value);
            }
            config.Save(Path.Combine(Folder, "CloudMonitor.exe.config"));
            return new CloudMonitorRun(Folder, registryFolder ?? CoreTestEnvironment.RegistryFolder, environment);
        }

        // The local hour for the daily scans' start settings; waits out the last seconds of an hour.
        public static string ThisHour()
        {
            DateTime now = DateTime.Now;
            if (now.Minute == 59 && now.Second > 30)
                Thread.Sleep(TimeSpan.FromSeconds(62 - now.Second));
            return DateTime.Now.Hour.ToString();
        }

        public DataTable Query(string sql, params object[] values)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            using (MySqlCommand cmd = new MySqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                DataTable dt = new DataTable();
                new MySqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(1000))
            {
                if (done())
                    return true;
            }
            return done();
        }

        public new void Dispose()
        {
            Smtp.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (Exception)
            {
            }
            base.Dispose();
        }
    }

    // One run of `mono CloudMonitor.exe`, its console output kept; killed when disposed.
    public class CloudMonitorRun : IDisposable
    {
        readonly Process m_Process;
        readonly StringBuilder m_Output = new StringBuilder();

        public CloudMonitorRun(string folder, string registryFolder, Dictionary<string, string> environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "CloudMonitor.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryFolder;
            foreach (KeyValuePair<string, string> kv in environment ?? new Dictionary<string, string>())
                start.EnvironmentVariables[kv.Key] = kv.Value;
            m_Process = new Process { StartInfo = start };
            m_Process.OutputDataReceived += (s, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
            m_Process.ErrorDataReceived += (s, e) => { lock (m_Output) m_Output.AppendLine(e.Data); };
            m_Process.Start();
            m_Process.BeginOutputReadLine();
            m_Process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (m_Output) return m_Output.ToString(); }
        }

        public void Dispose()
        {
            try
            {
                m_Process.Kill();
                m_Process.WaitForExit(10000);
            }
            catch (Exception)
            {
            }
        }
    }

    // A loopback SMTP server that accepts every message and keeps its envelope and text.
    public class SmtpSink : IDisposable
    {
        readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<string> m_Messages = new List<string>();
        public readonly int Port;

        public SmtpSink()
        {
            m_Listener.Start();
            Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient c = m_Listener.AcceptTcpClient();
                        new Thread(() => Serve(c)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient c)
        {
            using (c)
            using (StreamReader r = new StreamReader(c.GetStream()))
            using (StreamWriter w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                StringBuilder message = new StringBuilder();
                w.WriteLine("220 test");
                string line;
                bool data = false;
                while ((line = r.ReadLine()) != null)
                {
                    message.AppendLine(line);
                    if (data)
                    {
                        if (line == ".")
                        {
                            data = false;
                            w.WriteLine("250 ok");
                            lock (m_Messages)
                                m_Messages.Add(message.ToString());
                            message.Clear();
                        }
                        continue;
                    }
                    if (line.StartsWith("DATA"))
                    {
                        data = true;
                        w.WriteLine("354 go");
                    }
                    else if (line.StartsWith("QUIT"))
                    {
                        w.WriteLine("221 bye");
                        break;
                    }
                    else
                        w.WriteLine("250 ok");
                }
            }
        }

        // The first message that holds all the texts, waiting up to the given seconds; null if none came.
        public string WaitFor(int seconds, params string[] texts)
        {
            string found = null;
            CloudMonitorFixture.WaitFor(() =>
            {
                lock (m_Messages)
                    found = m_Messages.FirstOrDefault(m => texts.All(t => m.Contains(t)));
                return found != null;
            }, seconds);
            return found;
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }
    }

    [CollectionDefinition("Workers")]
    public class WorkersCollection : ICollectionFixture<CloudMonitorFixture>
    {
    }
}
