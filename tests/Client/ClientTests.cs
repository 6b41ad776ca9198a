using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using FileServerSuite.Tests.Libs;
using PelleNex;
using Xunit;

namespace FileServerSuite.Tests.Client
{
    // The client program (macclientshell.exe) run as users start it, with its local web server on a free port.
    public class ClientStartTests
    {
        static string Exe
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(ClientStartTests).Assembly.CodeBase).LocalPath), "macclientshell.exe"); }
        }

        static Process Start(int webPort, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.Environment["CLIENT_WEB_PORT"] = webPort.ToString();
            return Process.Start(psi);
        }

        static string Get(int port, string path)
        {
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    using (WebClient wc = new WebClient())
                        return wc.DownloadString("http://localhost:" + port + path);
                }
                catch (WebException)
                {
                    Thread.Sleep(500);
                }
            }
            throw new TimeoutException(path);
        }

        static string ReadUntil(Process p, string text)
        {
            string all = "";
            DateTime end = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < end)
            {
                string line = p.StandardOutput.ReadLine();
                if (line == null)
                {
                    all += p.StandardError.ReadToEnd();
                    break;
                }
                all += line + "\n";
                if (line.Contains(text))
                    break;
            }
            return all;
        }

        [Fact]
        public void PasswordLoginToUnreachableServerIsRefusedAndReported()
        {
            int port = LoopbackPort.Free();
            string server = "http://127.0.0.1:" + LoopbackPort.Free();
            Process p = Start(port, server, "alice@example.com", "secret");
            try
            {
                string output = ReadUntil(p, "Client failed to start");
                Assert.True(output.Contains("/namespace/n.svc/xmlcloudlogin"), output);
                Assert.Contains("Client failed to start", output);
                // the web UI learns it from its command queue, and the session shows the server asked
                string cmd = Get(port, "/mmc/uicmd");
                Assert.Contains("Login failed", cmd);
                Assert.Contains("accesspoint=\"" + server + "\"", Get(port, "/mmc/session.js"));
            }
            finally
            {
                if (!p.HasExited)
                    p.Kill();
            }
        }

        [Fact]
        public void LocalWebServerAnswersBeforeLogin()
        {
            int port = LoopbackPort.Free();
            Process p = Start(port);
            try
            {
                Assert.Contains("No saved login", ReadUntil(p, "Client failed to start"));
                Assert.Contains("Status", Get(port, "/status"));
                Assert.Contains("Unknown", Get(port, "/mmc/sys_info.js"));
                Assert.Contains("\"ResultCode\":0", Get(port, "/mmc/settings.js"));
                Assert.Contains("Unknown path", Get(port, "/mmc/no_such_page.js"));
            }
            finally
            {
                if (!p.HasExited)
                    p.Kill();
            }
        }
    }
}
