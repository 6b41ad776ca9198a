using System;
using System.Diagnostics;
using System.IO;
using FileServerSuite.Tests.Server;

namespace FileServerSuite.Tests.Cmdlets
{
    // Runs a script in PowerShell 7.6.10 (/opt/pwsh/pwsh, installed by .ci/run) after `Import-Module LorneVan.dll`
    // from the module's build folder, as the README starts it. Returns what the script wrote, errors included.
    static class Pwsh
    {
        public static readonly string Module =
            Path.Combine(ServerFixture.RepoRoot, "006_user", "bin", "Debug", "net48", "LorneVan.dll");

        public static string Run(string script)
        {
            string file = Path.Combine(Path.GetTempPath(), "lornevan-" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(file, "$PSStyle.OutputRendering = 'PlainText'\nImport-Module '" + Module + "'\n" + script);
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("/opt/pwsh/pwsh", "-NoProfile -NonInteractive -File " + file)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                start.EnvironmentVariables["NO_COLOR"] = "1";
                using (Process p = Process.Start(start))
                {
                    System.Threading.Tasks.Task<string> error = p.StandardError.ReadToEndAsync();
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output + error.Result;
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
