using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FileServerSuite.Tests.Libs;
using FileServerSuite.Tests.Server;
using FileServerSuite.Tests.User;
using user;
using Xunit;

namespace FileServerSuite.Tests.Reseller
{
    // The reseller web sites, started with their own start command (026_reseller/start.sh) on free loopback
    // ports with a fresh database and the test run's registry folder; the CRM and help desk stand-ins and a mail
    // sink run in this process, and the sites find them through the cluster settings. Stopped with stop.sh.
    public class ResellerFixture : CoreDbFixture, IDisposable
    {
        public const string CrmKey = "crm-test-key";
        public const string Staff = "staff@vendor.example", Staff2 = "staff2@vendor.example";
        public readonly int Port = LoopbackPort.Free();
        public readonly string BaseUrl;
        public readonly PipedriveService.PipedriveServer Crm;
        public readonly ZenDeskService.ZenDeskServer HelpDesk;
        public readonly int CrmPort = LoopbackPort.Free(), HelpDeskPort = LoopbackPort.Free();
        public readonly List<string> Mails = new List<string>();
        readonly TcpListener m_Smtp = new TcpListener(IPAddress.Loopback, 0);
        readonly string m_Run = Path.Combine(Path.GetTempPath(), "suite-reseller-test-" + Guid.NewGuid().ToString("N"));

        public ResellerFixture()
        {
            BaseUrl = "http://127.0.0.1:" + Port + "/management/";
            Crm = new PipedriveService.PipedriveServer(CrmPort, CrmKey);
            Crm.Start();
            HelpDesk = new ZenDeskService.ZenDeskServer(HelpDeskPort, "desk@vendor.example", "desk-token");
            HelpDesk.Start();
            m_Smtp.Start();
            new Thread(ReceiveMails) { IsBackground = true }.Start();

            SetSecureSetting("PipeDriveApiKey", CrmKey);
            SetSecureSetting("PipeDriveApiEndPoint", "http://127.0.0.1:" + CrmPort + "/v1/");
            SetSecureSetting("ZenDeskUrl", "http://127.0.0.1:" + HelpDeskPort);
            SetSecureSetting("ZenDeskUser", "desk@vendor.example");
            SetSecureSetting("ZenDeskToken", "desk-token");
            SetSecureSetting("TallanorEmplyees", Staff + ",Sam Staff;" + Staff2 + ",Sue Staff");
            ClusterSettings.AddOrUpdateSetting("SmtpServer", "127.0.0.1", "SMTP");
            ClusterSettings.AddOrUpdateSetting("SmtpPort", ((IPEndPoint)m_Smtp.LocalEndpoint).Port.ToString(), "SMTP");
            ClusterSettings.AddOrUpdateSetting("SmtpFrom", "noreply@vendor.example", "SMTP");

            string output = RunScript("start.sh");
            if (!output.Contains("reseller sites on "))
                throw new Exception("026_reseller/start.sh: " + output);
        }

        // A setting the sites read through user.SecureWebConfigSettings, kept as the release admin page keeps it.
        public static void SetSecureSetting(string name, string value)
        {
            ClusterSettings.AddOrUpdateSetting(AccessTicket.Encrypt(name, EncryptOption.IncludeTrailingNull), AccessTicket.Encrypt(value, 1), "cluster_factory");
        }

        // A verified partner entry, as the signup leaves it.
        public Guid NewPartner(string email, string password, string rights = "")
        {
            Guid id = Guid.NewGuid();
            ResellerTable.AddPartner(id, "Co " + email, "Pat Partner", "", "", "", "", "", "", "", "", "https://" + email.Split('@')[1],
                email, AccessTicket.HashPasswordForStoringInConfigFile(password, "MD5"), 0, 0, "Partner", rights, Guid.Empty, Guid.Empty);
            ClusterSettings.AddOrUpdateUserSetting(id, "Partner", "true", "acct_info");
            return id;
        }

        public WebFormsClient SignedIn(string email, string password)
        {
            WebFormsClient web = new WebFormsClient(BaseUrl);
            web.Post("PartnerLoginPage.aspx", "LoginBtn", "Email", email, "Password", password);
            Assert.Equal(302, web.Status);
            return web;
        }

        public static string NewEmail(string domain = null)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 10);
            return "p" + id + "@" + (domain ?? "d" + id + ".example");
        }

        // The mail sent to an address, waiting up to 10 s for it.
        public string MailTo(string email)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (Mails)
                {
                    string mail = Mails.Find(m => m.Contains("RCPT TO:<" + email + ">"));
                    if (mail != null)
                        return mail;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        void ReceiveMails()
        {
            while (true)
            {
                try
                {
                    using (TcpClient c = m_Smtp.AcceptTcpClient())
                    using (StreamReader r = new StreamReader(c.GetStream()))
                    using (StreamWriter w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        StringBuilder mail = new StringBuilder();
                        w.WriteLine("220 test");
                        string line;
                        bool data = false;
                        while ((line = r.ReadLine()) != null)
                        {
                            mail.AppendLine(line);
                            if (data) { if (line == ".") { data = false; w.WriteLine("250 ok"); } continue; }
                            if (line.StartsWith("DATA")) { data = true; w.WriteLine("354 go"); }
                            else if (line.StartsWith("QUIT")) { w.WriteLine("221 bye"); break; }
                            else w.WriteLine("250 ok");
                        }
                        lock (Mails)
                            Mails.Add(mail.ToString());
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        string RunScript(string script)
        {
            return RunScript(script, Port, DatabaseName, m_Run, null);
        }

        // 026_reseller/start.sh or stop.sh on this port and database; nameSpace: the cluster the portal runs on.
        public static string RunScript(string script, int port, string database, string run, string nameSpace)
        {
            ProcessStartInfo start = new ProcessStartInfo("sh", Path.Combine(ServerFixture.RepoRoot, "026_reseller", script))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["RESELLER_PORT"] = port.ToString();
            start.EnvironmentVariables["RESELLER_FASTCGI_PORT"] = LoopbackPort.Free().ToString();
            start.EnvironmentVariables["RESELLER_DB"] = database;
            start.EnvironmentVariables["RESELLER_RUN"] = run;
            if (nameSpace != null)
                start.EnvironmentVariables["RESELLER_NAMESPACE"] = nameSpace;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = CoreTestEnvironment.RegistryFolder;
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public new void Dispose()
        {
            RunScript("stop.sh");
            Crm.Stop();
            HelpDesk.Stop();
            m_Smtp.Stop();
            base.Dispose();
        }
    }

    [CollectionDefinition("Reseller")]
    public class ResellerCollection : ICollectionFixture<ResellerFixture>
    {
    }
}
