/*
 * Answers questions about files by their extension: which highlighter type a text file maps to,
 * and whether a file can be previewed or shown as a picture. It also builds one-time download
 * links and upload URLs on the storage server picked by the load balancer, and returns the list of
 * web viewer apps. The static constructor fills three lookup tables and takes a first snapshot of
 * the app list. After that, the app list is cached under a lock and rebuilt whenever the team
 * configuration change number differs from the one recorded at the last build.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;

namespace user
{
    public class TallanorAppMgr
    {
        /// <summary>
        /// m_WebApps and m_WebAppVer form one cache entry and are read and written only inside
        /// lock(m_Lock).
        /// </summary>
        private static List<TallanorApp> m_WebApps = null;
        private static object m_Lock = new object();
        private static long m_WebAppVer = 0;
        /// <summary>
        /// Snapshot taken once in the static constructor. GetAllWebApps returns it when the app is
        /// not installed, and it is never refreshed.
        /// </summary>
        private static List<TallanorApp> m_Apps = null;
        private static Dictionary<string, string> m_SupportedPreviewFiles;
        private static Dictionary<string, string> m_PicFormat;
        private static Hashtable G_FileTypeMap;
        /// <summary>
        /// Static field initializers run before this body, so m_Lock already exists when
        /// InternalGetAllWebApps locks on it here.
        /// </summary>
        static TallanorAppMgr()
        {
            m_Apps = InternalGetAllWebApps();
            m_SupportedPreviewFiles = InternalGetAllSupportedPreviewFormat();
            m_PicFormat = InternalGetAllPicFormat();

            // Hashtable.Add throws on a duplicate key, so repeating an extension below would make
            // the type initializer fail and leave every member of this class unusable. Keys must
            // be lower-case because GetFileType lower-cases the extension before looking it up.
            G_FileTypeMap = new Hashtable();
            G_FileTypeMap.Add(".as", "actionscript");
            G_FileTypeMap.Add(".apacheconf", "apache");
            G_FileTypeMap.Add(".osascript", "applescript");
            G_FileTypeMap.Add(".arm", "armasm");
            G_FileTypeMap.Add(".adoc", "asciidoc");
            G_FileTypeMap.Add(".sh", "bash");
            G_FileTypeMap.Add(".coffee", "coffeescript");
            G_FileTypeMap.Add(".cson", "coffeescript");
            G_FileTypeMap.Add(".iced", "coffeescript");
            G_FileTypeMap.Add(".c", "cpp");
            G_FileTypeMap.Add(".cc", "cpp");
            G_FileTypeMap.Add(".cpp", "cpp");
            G_FileTypeMap.Add(".h", "cpp");
            G_FileTypeMap.Add(".c++", "cpp");
            G_FileTypeMap.Add(".h++", "cpp");
            G_FileTypeMap.Add(".hpp", "cpp");
            G_FileTypeMap.Add(".cs", "csharp");
            G_FileTypeMap.Add(".css", "stylesheet");
            G_FileTypeMap.Add(".bat", "dos");
            G_FileTypeMap.Add(".cmd", "dos");
            G_FileTypeMap.Add(".f90", "fortran");
            G_FileTypeMap.Add(".f95", "fortran");
            G_FileTypeMap.Add(".f03", "fortran");
            G_FileTypeMap.Add(".f", "fortran");
            G_FileTypeMap.Add(".for", "fortran");
            G_FileTypeMap.Add(".fs", "fsharp");
            G_FileTypeMap.Add(".ini", "ini");
            G_FileTypeMap.Add(".java", "java");
            G_FileTypeMap.Add(".js", "javascript");
            G_FileTypeMap.Add(".json", "json");
            G_FileTypeMap.Add(".lisp", "lisp");
            G_FileTypeMap.Add(".mk", "makefile");
            G_FileTypeMap.Add(".mak", "makefile");
            G_FileTypeMap.Add("makefile", "makefile");
            G_FileTypeMap.Add(".m", "objectivec");
            G_FileTypeMap.Add(".perl", "perl");
            G_FileTypeMap.Add(".pl", "perl");
            G_FileTypeMap.Add(".php", "php");
            G_FileTypeMap.Add(".ps1", "powershell");
            G_FileTypeMap.Add(".rb", "ruby");
            G_FileTypeMap.Add(".scss", "scss");
            G_FileTypeMap.Add(".sql", "sql");
            G_FileTypeMap.Add(".swift", "swift");
            G_FileTypeMap.Add(".tcl", "tcl");
            G_FileTypeMap.Add(".tex", "tex");
            G_FileTypeMap.Add(".ts", "typescript");
            G_FileTypeMap.Add(".vb", "vbnet");
            G_FileTypeMap.Add(".vbs", "vbscript");
            G_FileTypeMap.Add(".v", "verilog");
            G_FileTypeMap.Add(".asm", "x86asm");
            G_FileTypeMap.Add(".xml", "xml");
            G_FileTypeMap.Add(".htm", "html");
            G_FileTypeMap.Add(".html", "html");
            G_FileTypeMap.Add(".aspx", "html");
            G_FileTypeMap.Add(".resx", "xml");
            G_FileTypeMap.Add(".config", "xml");
            G_FileTypeMap.Add(".xaml", "xml");
            G_FileTypeMap.Add(".csproj", "xml");
            G_FileTypeMap.Add(".plist", "xml");
            G_FileTypeMap.Add(".txt", "text");
            G_FileTypeMap.Add(".properties", "text");
            G_FileTypeMap.Add(".log", "text");
            G_FileTypeMap.Add(".sln", "text");
            G_FileTypeMap.Add(".rc", "text");
            G_FileTypeMap.Add(".pbxproj", "text");
            G_FileTypeMap.Add(".strings", "text");
        }
        /// <summary>
        /// Only the keys are ever checked, with ContainsKey. The values just repeat the keys.
        /// </summary>
        private static Dictionary<string, string> InternalGetAllSupportedPreviewFormat()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            ret[".doc"] = ".doc";
            ret[".docx"] = ".docx";
            ret[".txt"] = ".txt";
            ret[".htm"] = ".htm";
            ret[".html"] = ".html";
            ret[".log"] = ".log";
            ret[".xls"] = ".xls";
            ret[".xlsx"] = ".xlsx";
            ret[".ods"] = ".ods";
            ret[".csv"] = ".csv";
            ret[".pdf"] = ".pdf";
            ret[".xml"] = ".xml";
            ret[".ppt"] = ".ppt";
            ret[".pptx"] = ".pptx";
            ret[".mp4"] = ".mp4";
            ret[".eml"] = ".eml";
            ret[".msg"] = ".msg";
            ret[".mp3"] = ".mp3";
            ret[".ogg"] = ".ogg";
            ret[".wav"] = ".wav";
            ret[".rtf"] = ".rtf";
            ret[".wopitest"] = ".wopitest";

            return ret;
        }

        private static Dictionary<string, string> InternalGetAllPicFormat()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            ret[".png"] = ".png";
            ret[".gif"] = ".gif";
            ret[".txt"] = ".txt";
            ret[".bmp"] = ".bmp";
            ret[".jpg"] = ".jpg";
            ret[".jpeg"] = ".jpeg";
            ret[".tif"] = ".tif";
            ret[".tiff"] = ".tiff";
            ret[".cr2"] = ".cr2";
            ret[".raf"] = ".raf";
            ret[".nef"] = ".nef";

            return ret;
        }

        /// <summary>
        /// True when GetFileType finds a highlighter type. For example, "Main.CS" gives ".cs", then
        /// "csharp", so the result is true, while "README" has no dot and gives false.
        /// </summary>
        public static bool IsSupportedTextFormat(string file)
        {
            string type = GetFileType(file);

            if (string.IsNullOrEmpty(type) == true) return false;
            return true;
        }

        public static bool IsSupportedPreviewFormat(string file)
        {
            // The extension is everything from the last dot on, dot included. For example,
            // "q3.Final.PDF" gives ".pdf", which matches. A name ending in a dot gives ".", which
            // is never a key. A null file throws.
            int pos = file.LastIndexOf('.');
            if (pos == -1) return false;

            if (m_SupportedPreviewFiles.ContainsKey(file.Substring(pos).ToLower())) return true;
            return false;
        }
        public static bool IsSupportedPicFormat(string file)
        {
            int pos = file.LastIndexOf('.');
            if (pos == -1) return false;

            if (m_PicFormat.ContainsKey(file.Substring(pos).ToLower())) return true;
            return false;
        }

        /// <summary>
        /// Returns an empty string, never null, for a null or empty name, a name without a dot, or
        /// an unknown extension. For example, "build.MAK" gives ".mak", which maps to "makefile".
        /// </summary>
        public static string GetFileType(string filename)
        {
            string type = "";
            if (string.IsNullOrEmpty(filename) == true)
            {
                return type;
            }


            string ext = filename;
            int lastDotPos = ext.LastIndexOf(".");

            if (lastDotPos >= 0)
            {
                ext = ext.Substring(lastDotPos);
            }
            else
            {
                return type;
            }

            if (ext != null)
            {
                // ToLower uses the current culture, so the key that is looked up can depend on the
                // thread's culture for non-ASCII letters.
                ext = ext.ToLower();
            }

            if (G_FileTypeMap.ContainsKey(ext))
            {
                type = G_FileTypeMap[ext] as string;
            }

            return type;
        }

        /// <summary>
        /// Chooses a server through LoadBalancer for this domain and user, then swaps the namespace
        /// service path in its root URI for the storage one. A URI without "namespace/n.svc" is
        /// used unchanged. It stores a four-line ticket under a fresh random id and returns a
        /// download URL that carries only that id. The storage side reads the user, file, verb and
        /// issue time from the stored ticket.
        /// </summary>
        public static string GetOneTimeFileLink(String DomainId, string UserId, string Verb, string File)
        {
            LoadbalanceInfo info = LoadBalancer.LoadBalance(new Guid (DomainId), UserId);

            string ret = info.m_NameSpaceServerRootUri.Replace("namespace/n.svc", "storage/u.svc");

            Guid guid = Guid.NewGuid();
            // Replacing '-' with 'x' leaves an id made only of hex digits and 'x', so it can be
            // placed in the query string without escaping.
            string guidString = guid.ToString().Replace('-', 'x');

            string path = ret + "download.dn?tid=" + guidString;

            // The ticket lines are, in order: identity ticket, file, verb, then the UTC issue
            // time. This order and the '\n' separators are the layout the stored setting holds.
            string TicketInPlaintext = AccessTicket.GetIdentityTicket(1L,  new Guid(UserId)) + "\n";
             TicketInPlaintext += File + "\n";
             TicketInPlaintext += Verb + "\n";
             // The "u" format does not convert time zones and always appends 'Z', so
             // ToUniversalTime is needed first to make that suffix true.
             TicketInPlaintext += DateTime.Now.ToUniversalTime().ToString("u");

             // The ticket is stored before the link is returned, so the id already exists by the
             // time a client requests the URL.
             ClusterSettings.AddOrUpdateSetting(guidString, TicketInPlaintext, "one_time_ticket");

            return path;
        }
    

        /// <summary>
        /// Uses the same server choice and path swap as GetOneTimeFileLink and appends the buffered
        /// upload handler name. No ticket is stored.
        /// </summary>
        public static string GetUploadEndPoint(string DomainId, string UserId, string Verb, string File)
        {
            LoadbalanceInfo info = LoadBalancer.LoadBalance(new Guid(DomainId), UserId);

            string ret = info.m_NameSpaceServerRootUri.Replace("namespace/n.svc", "storage/u.svc");

            String httpEnd = ret + "bufferedpostupload.up";

            return httpEnd;
        }

        /// <summary>
        /// Builds new viewer instances on every call and compares ids case-insensitively. Only the
        /// Office and Zoho viewers can be found this way, and any other id returns null.
        /// </summary>
        public static TallanorApp GetApplicationById(string id)
        {
            OfficeWebAppViewer v = new OfficeWebAppViewer();
            ZohoWebAppViewer z = new ZohoWebAppViewer();

            if (String.Compare(v.ApplicationId, id, true) == 0) return v;
            else if (String.Compare(z.ApplicationId, id, true) == 0) return z;

            return null;
        }

        public static List<TallanorApp> GetAllWebApps()
        {
            // For an installed app, each call checks the configuration change number, so the list
            // follows configuration changes. Otherwise the startup snapshot is returned.
            if (TallanorCloud.IsInstalledApp() == true) return InternalGetAllWebApps();
            else return m_Apps;
        }

        public static List<TallanorApp> InternalGetAllWebApps()
        {
            List<TallanorApp> ret = new List<TallanorApp>();

            lock (m_Lock)
            {
                // The cache is reused only if it was built before and the stored change number
                // still equals the current one for Common.ClusterSettingId. Any difference causes
                // a rebuild.
                if ((m_WebApps != null) && (m_WebAppVer == GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingId)))
                {
                    ret = m_WebApps;
                }
                else
                {
                    OfficeWebAppViewer v = new OfficeWebAppViewer();
                    ZohoWebAppViewer z = new ZohoWebAppViewer();
                    AviaryWebApp a = new AviaryWebApp();
                    PixlrWebAppViewer p = new PixlrWebAppViewer();

                    // The list holds, in order, the Office, Zoho and Pixlr viewers.
                    ret.Add(v);
                    ret.Add(z);
                    ret.Add(p);

                    // Callers receive this same list instance, so any change a caller makes to it
                    // is seen by later callers until the next rebuild.
                    m_WebApps = ret;
                    m_WebAppVer = GladCloudDomain.GetTeamConfigureChangeNo(Common.ClusterSettingId);
                }
            }

            return ret;
        }
    }
}
