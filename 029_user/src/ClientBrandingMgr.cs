using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace user
{
    /// <summary>
    /// Brands the Windows client package (CSBrand): signs the package, the one .msi in the current
    /// folder, with the brand's code signing certificate and hands it to the host manager
    /// (IHostsMgr.BrandWindowsClientPackage, endpoint from the program's config file), which publishes it.
    /// A certificate file (.pfx, /c /p) is signed with osslsigncode. An EV certificate (/ev) or a key in a
    /// crypto provider (/csp /kc) needs signtool.exe of the Windows SDK with the token or provider.
    /// The signature carries the external URL (/el) as its more-info link; a legacy client (/lg true),
    /// for old Windows versions, is signed with SHA-1 instead of SHA-256.
    /// Both methods return "" on success, else the reason.
    /// </summary>
    public class ClientBrandingMgr
    {
        public string BrandUserName;
        public string BrandPassword;
        public bool Verbose;
        public bool Verbose3;
        public bool NoSign;
        public bool NoUpload;
        public bool ConsoleMsg;

        Dictionary<string, string> m_Dict = new Dictionary<string, string>();

        string Get(string Name)
        {
            string value;
            if (m_Dict.TryGetValue(Name, out value) && !string.IsNullOrEmpty(value))
                return value;
            return null;
        }

        static bool IsHttpUrl(string Url)
        {
            Uri uri;
            return Uri.TryCreate(Url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Checks the options, finds the package and adds it to the dictionary as "Package".
        /// </summary>
        public string PrepareBrandingDict(Dictionary<string, string> Dict)
        {
            m_Dict = Dict;

            if (!NoUpload && (string.IsNullOrEmpty(BrandUserName) || string.IsNullOrEmpty(BrandPassword)))
                return "/u username and /up password are needed for the upload (or /noupload)";
            if (Get("ExternalUrl") != null && !IsHttpUrl(Get("ExternalUrl")))
                return "/el must be an http or https URL: " + Get("ExternalUrl");
            if (Get("TimestampServer") != null && !IsHttpUrl(Get("TimestampServer")))
                return "/t must be an http or https URL: " + Get("TimestampServer");
            bool legacy;
            if (Get("LegacyClient") != null && !bool.TryParse(Get("LegacyClient"), out legacy))
                return "/lg must be true or false: " + Get("LegacyClient");

            if (!NoSign)
            {
                if (Get("EVCertName") != null || Get("CertProvider") != null)
                {
                    if (Get("CertProvider") != null && (Get("KeyPairName") == null || Get("CertPath") == null))
                        return "/csp needs /kc key container and /c certificate file";
                    if (FindTool("signtool") == null)
                        return "EV and CSP signing need signtool.exe (Windows SDK) with the certificate's token or provider: not found";
                }
                else
                {
                    if (Get("CertPath") == null || Get("CertPwd") == null)
                        return "/c certificate file and /p password are needed to sign (or /nosign)";
                    if (FindTool("osslsigncode") == null)
                        return "osslsigncode not found";
                }
                if (Get("CertPath") != null && !File.Exists(Get("CertPath")))
                    return "certificate file not found: " + Get("CertPath");
            }

            string[] packages = Directory.GetFiles(Directory.GetCurrentDirectory(), "*.msi");
            if (packages.Length != 1)
                return (packages.Length == 0 ? "no" : "more than one") + " Windows client package (.msi) in " + Directory.GetCurrentDirectory();
            m_Dict["Package"] = packages[0];
            return "";
        }

        public string BrandWindowsClientPackage()
        {
            string package = Get("Package");
            if (package == null)
                return "no package: PrepareBrandingDict has not succeeded";

            if (!NoSign)
            {
                string err = Sign(package);
                if (!string.IsNullOrEmpty(err))
                    return err;
                trace_c("Signed " + package);
            }

            if (NoUpload)
                return "";

            try
            {
                using (HostsMgrClient client = new HostsMgrClient())
                {
                    client.ClientCredentials.UserName.UserName = BrandUserName;
                    client.ClientCredentials.UserName.Password = BrandPassword;
                    trace_v("Upload " + package + " to " + client.Endpoint.Address, false);
                    string ret = client.BrandWindowsClientPackage(package);
                    trace_v("Upload answer: " + ret, true);
                    return ret ?? "";
                }
            }
            catch (Exception e)
            {
                return "upload failed: " + e.Message + (e.InnerException != null ? " " + e.InnerException.Message : "");
            }
        }

        string Sign(string Package)
        {
            bool legacy = string.Compare(Get("LegacyClient"), "true", true) == 0;
            string digest = legacy ? "sha1" : "sha256";
            List<string> args = new List<string>();
            string tool;
            string signed = Package;

            if (Get("EVCertName") != null || Get("CertProvider") != null)
            {
                tool = FindTool("signtool");
                args.Add("sign");
                if (Get("EVCertName") != null)
                {
                    args.AddRange(new string[] { "/n", Get("EVCertName") });
                    if (Get("CertIssuer") != null)
                        args.AddRange(new string[] { "/i", Get("CertIssuer") });
                }
                else
                    args.AddRange(new string[] { "/f", Get("CertPath"), "/csp", Get("CertProvider"), "/kc", Get("KeyPairName") });
                args.AddRange(new string[] { "/fd", digest });
                if (Get("ExternalUrl") != null)
                    args.AddRange(new string[] { "/du", Get("ExternalUrl") });
                if (Get("TimestampServer") != null)
                    args.AddRange(new string[] { "/tr", Get("TimestampServer"), "/td", digest });
                args.Add(Package);
            }
            else
            {
                tool = FindTool("osslsigncode");
                signed = Package + ".signed";
                args.AddRange(new string[] { "sign", "-pkcs12", Get("CertPath"), "-pass", Get("CertPwd"), "-h", digest });
                if (Get("ExternalUrl") != null)
                    args.AddRange(new string[] { "-i", Get("ExternalUrl") });
                if (Get("TimestampServer") != null)
                    args.AddRange(new string[] { "-t", Get("TimestampServer") });
                args.AddRange(new string[] { "-in", Package, "-out", signed });
            }

            StringBuilder cmd = new StringBuilder();
            foreach (string a in args)
                cmd.Append(cmd.Length == 0 ? "" : " ").Append("\"" + a.Replace("\"", "\\\"") + "\"");
            trace_v(tool + " " + cmd.ToString().Replace("\"" + Get("CertPwd") + "\"", "\"******\""), false);

            ProcessStartInfo psi = new ProcessStartInfo(tool, cmd.ToString());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            if (File.Exists(Package + ".signed"))
                File.Delete(Package + ".signed");
            using (Process p = Process.Start(psi))
            {
                System.Threading.Tasks.Task<string> error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                trace_v(output, true);
                if (p.ExitCode != 0)
                    return "signing failed (" + p.ExitCode + "): " + output.Trim();
            }
            if (signed != Package)
            {
                File.Delete(Package);
                File.Move(signed, Package);
            }
            return "";
        }

        /// <summary>
        /// The full path of a program on the PATH (name or name.exe), or null.
        /// </summary>
        static string FindTool(string Name)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                foreach (string file in new string[] { Name, Name + ".exe" })
                {
                    try
                    {
                        string path = Path.Combine(dir.Trim('"'), file);
                        if (File.Exists(path))
                            return path;
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Details: with /v (and the signing tool's output with /v3), to the trace and with /ct to the console too.
        /// </summary>
        void trace_v(string Msg, bool Level3)
        {
            if (Level3 ? !Verbose3 : !(Verbose || Verbose3))
                return;
            Trace.WriteLine("[ClientBrandingMgr]" + Msg);
            if (ConsoleMsg)
                Console.WriteLine(Msg);
        }

        public void trace_c(string Msg)
        {
            Trace.WriteLine("[ClientBrandingMgr]" + Msg);
            Console.WriteLine(Msg);
        }

        public void trace_e(string Msg)
        {
            Trace.WriteLine("[ClientBrandingMgr]error:" + Msg);
            Console.WriteLine(Msg);
        }
    }
}
