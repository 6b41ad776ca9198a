/*
 * Keeps the client's branding values and UI text in the local settings store and refreshes them
 * from the server. LoadBrandingSettinsFromCoud runs the steps in order: it fetches branding
 * name/value pairs into the "branding" category and fetches a language-specific string list into
 * the "ui_string" category. It then loads policy settings and downloads three icon files into
 * /Users/Shared/CloudDriveBranding. GetUIString and GetGladBrandingSetting later read values back
 * by numeric index or by name. A numeric index is stored under its decimal string. The static
 * constructor fills the base class's default labels before any of this runs.
 */
using System;
using System.IO;
using System.Net;
using PelleNex;

namespace macclientshell
{
    public class BrandingMgr : BrandingMgrBase
    {
        /// <summary>
        /// Sets the defaults held in BrandingMgrBase, which stay in effect until
        /// ParseBrandingSetting overwrites ProductName or ProductColodCode. DriveLabel is built
        /// from the ProductName assigned just above, so with these defaults it reads "Centrestack
        /// Drive".
        /// </summary>
        static BrandingMgr()
        {
            LoginLabel = "Sign in";
            ProductIcon = "";
            UserNameLabel = "User Name (Email)";
            AccessPointLabel = "Access Point http(s)://myhost.com";
            ProxySetupLabel = "Proxy Setup";
            SSOLabel = "Single Sign On";
            AutoLoginLabel = "Auto-login next time";
            SigninPasswordLabel = "Login";
            SigninUserNameLabel = "Continue";
            CancelLabel = "Cancel";
            PasswordLabel = "Password";

            ProductName = "Centrestack";
            ProductColodCode = "0078d7";
                          
            DriveLabel = BrandingMgrBase.ProductName + " Drive";
            SysTrayIconLoc = "";
            DriveIconLoc = "";
            ApplicationIconLoc = "";
        }

        public static void Initialize()
        {

        }
        /// <summary>
        /// Looks up the server-supplied string for index and falls back to def when nothing is
        /// stored, the lookup throws or the stored value is empty. For example,
        /// GetUIString("Cancel", 5) returns "Cancel" until a non-empty value exists under key "5".
        /// </summary>
        public static string GetUIString(string def, int index)
        {
            string val = GetGladUIStringValue(index) as string;
            if (string.IsNullOrEmpty(val))
            {
                return def;
            }
            return val;
        }
        /// <summary>
        /// Returns the raw stored value, or null. Any exception from the settings store is
        /// swallowed, and GetUIString treats that the same as a missing entry.
        /// </summary>
        public static object GetGladUIStringValue(int index)
        {
            String key = index.ToString() ?? "";
            try
            {
                return CSSettings.GetSingleSetting(key, "ui_string");
            }
            catch (Exception)
            {
               
            }
            return null;
        }
        /// <summary>
        /// Writes Value under the index's decimal string in "ui_string". Failures are only traced,
        /// so a caller can't tell whether the write happened.
        /// </summary>
        public static void AddGladBrandingUIString(int index, string Value)
        {
            String key = index.ToString()??"";
            try
            {
                CSSettings.AddOrUpdateSetting(key, Value, "ui_string");
            }
            catch (Exception e)
            {
                GTrace.TraceI("[branding][add]excep:" + key + ","+Value+","+e.ToString());
            }
        }
        /// <summary>
        /// A null or empty Value deletes the entry instead of storing an empty string, which is how
        /// ParseBrandingSetting clears old keys by passing null. Failures are traced and not
        /// rethrown.
        /// </summary>
        public static void AddGladBrandingSetting(String Name, String Value)
        {
            try
            {
                if (string.IsNullOrEmpty(Value))
                {
                    CSSettings.DeleteSetting(Name, "branding");
                }
                else
                {
                    GTrace.TraceI("[branding]" + Name + "," + Value);
                    CSSettings.AddOrUpdateSetting(Name, Value, "branding");
                }
            }
            catch (Exception e)
            {
                GTrace.TraceI("[branding][add]excep:" + Name + "," + Value + "," + e.ToString());
            }
        }
        /// <summary>
        /// Follows the same rules as the named overload, with the index's decimal text as the key,
        /// so index 122 and the name "122" address the same entry.
        /// </summary>
        public static void AddGladBrandingSetting(int index, String Value)
        {
            var key = (index.ToString() ?? "");
            try
            {
                if (string.IsNullOrEmpty(Value))
                {
                    CSSettings.DeleteSetting(key, "branding");
                }
                else
                {
                    GTrace.TraceI("[branding]" + key + "," + Value);
                    CSSettings.AddOrUpdateSetting(key, Value, "branding");
                }
            }
            catch (Exception e)
            {
                GTrace.TraceI("[branding][add]excep:" + key + "," + Value + "," + e.ToString());
            }
        }
        /// <summary>
        /// Traces the value read on success and returns null when the store throws.
        /// </summary>
        public static String GetGladBrandingSetting(int index)
        {
            var key = (index.ToString() ?? "");
            try
            {
                String Value = CSSettings.GetSingleSetting(key, "branding");
                GTrace.TraceI("[branding][get]" + key + "," + Value);
                return Value;
            }
            catch (Exception e)
            {
                GTrace.TraceE("[branding][get]excep:" + key + "," + e.ToString());
            }
            return null;
        }
        /// <summary>
        /// Unlike the int overload, this traces neither the value nor a failure. The icon loaders
        /// treat its null or empty result as "not defined".
        /// </summary>
        public static String GetGladBrandingSetting(String Name)
        {
            try
            {
                return CSSettings.GetSingleSetting(Name, "branding");
            }
            catch (Exception)
            {
               
            }
            return null;
        }
        /// <summary>
        /// Order matters here. LoadBrandingSetting runs first because ParseBrandingSetting sets
        /// mLangId, which LoadClientUIStrings sends as a header, and because it stores the Brand_*
        /// icon links that the three icon loaders read back.
        /// </summary>
        public static void LoadBrandingSettinsFromCoud(string AP, string BrId)
        {
            LoadBrandingSetting(AP, BrId);
            LoadClientUIStrings(AP);
            ClientPolicySettings.LoadPolicySettings();
            LoadSysTrayIcon();
            LoadDriveIcon();
            LoadApplicationIcon();
            GTrace.TraceI("[Branding]" + DriveLabel + "," + SysTrayIconLoc);
        }
        /// <summary>
        /// Path.GetDirectoryName drops the last component, so for
        /// "/Users/Shared/CloudDriveBranding" this only ensures "/Users/Shared" exists, then calls
        /// AllowEveryOneAccess on the full path. Each step ignores its own exceptions, so the
        /// second still runs if the first fails.
        /// </summary>
        static private void EnsureFolderExistAddAllowAccess(string path)
        {
            string folderName = Path.GetDirectoryName(path);
            try
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                LocalFileSys.AllowEveryOneAccess(path);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reads the link stored as Brand_MSIcon. A link starting with "/" is taken as relative to
        /// ClientCtrl.AccessPoint, e.g. "/img/tray.png" becomes AccessPoint + "/img/tray.png". If
        /// the download fails, DownloadFile returns "" and that empty string is what SysTrayIconLoc
        /// receives.
        /// </summary>
        public static void LoadSysTrayIcon()
        {
            EnsureFolderExistAddAllowAccess("/Users/Shared/CloudDriveBranding");
            String SysTrayIconLink = GetGladBrandingSetting("Brand_MSIcon");
            // With no link the method returns early and leaves SysTrayIconLoc at its previous
            // value.
            if (string.IsNullOrEmpty(SysTrayIconLink))
            {
                GTrace.TraceE("[TrayIcon]no defined");
                return;
            }
            if (SysTrayIconLink.StartsWith("/")) {
                SysTrayIconLink = ClientCtrl.AccessPoint + SysTrayIconLink;
            }
            SysTrayIconLoc = DownloadFile(SysTrayIconLink, "/Users/Shared/CloudDriveBranding", "systray", ".png");
            GTrace.TraceE("[TrayIcon]" + SysTrayIconLink +"," + SysTrayIconLoc);
        }
        /// <summary>
        /// Follows the same flow as LoadSysTrayIcon, using the Brand_MIcon link, file prefix
        /// "drive" and default extension ".icns".
        /// </summary>
        public static void LoadDriveIcon()
        {
            EnsureFolderExistAddAllowAccess("/Users/Shared/CloudDriveBranding");
            String DriveIconLink = GetGladBrandingSetting("Brand_MIcon");

            if (string.IsNullOrEmpty(DriveIconLink))
            {
                GTrace.TraceE("[DriveIcon]no defined");
                return ;
            }
            if (DriveIconLink.StartsWith("/"))
            {
                DriveIconLink = ClientCtrl.AccessPoint + DriveIconLink;
            }
            DriveIconLoc = DownloadFile(DriveIconLink, "/Users/Shared/CloudDriveBranding", "drive", ".icns");
            GTrace.TraceE("[DriveIcon]" + DriveIconLink + "," + DriveIconLoc);
        }
        /// <summary>
        /// Follows the same flow again, reading Brand_MDriveIcon and saving with prefix "drive" and
        /// default extension ".png" into ApplicationIconLoc.
        /// </summary>
        public static void LoadApplicationIcon()
        {
            EnsureFolderExistAddAllowAccess("/Users/Shared/CloudDriveBranding");
            String DriveIconLink = GetGladBrandingSetting("Brand_MDriveIcon");

            if (string.IsNullOrEmpty(DriveIconLink))
            {
                GTrace.TraceE("[ApplicationIcon]no defined");
                return;
            }
            if (DriveIconLink.StartsWith("/"))
            {
                DriveIconLink = ClientCtrl.AccessPoint + DriveIconLink;
            }
            ApplicationIconLoc = DownloadFile(DriveIconLink, "/Users/Shared/CloudDriveBranding", "drive", ".png");
            GTrace.TraceE("[ApplicationIcon]" + DriveIconLink + "," + ApplicationIconLoc);
        }
        /// <summary>
        /// Issues a separate GET only to learn a file name. With a Content-Disposition header, the
        /// text after "filename=" has its double quotes removed, so filename="logo.png" gives
        /// logo.png, which is then passed to CloudPath.GetRelName. Without that header, the
        /// Content-Type is passed to CloudPath.GetRelName instead. Returns "" when neither yields a
        /// name; network errors propagate to DownloadFile.
        /// </summary>
        static String GetFilenameFromWebServer(String url)
        {
            String rst = "";
            WebRequest req = WebRequest.Create(url);
            req.Method = "GET";
            using (WebResponse CoreResponse = req.GetResponse())
            {
                if (!string.IsNullOrEmpty(CoreResponse.Headers["Content-Disposition"]))
                {
                    rst = CoreResponse.Headers["Content-Disposition"].Substring(CoreResponse.Headers["Content-Disposition"].IndexOf("filename=") + 9).Replace("\"", "");
                    if (!string.IsNullOrEmpty(rst))
                    {
                        return CloudPath.GetRelName(rst);
                    }
                }
                else
                {
                    GTrace.TraceI("[GetFileName][Nodis]" + CoreResponse.ContentType);
                    if (!string.IsNullOrEmpty(CoreResponse.ContentType))
                    {
                        return CloudPath.GetRelName(CoreResponse.ContentType);
                    }
                }
            }
            return rst;
        }
        /// <summary>
        /// Fetches Url into DestFolder and returns the local path, or "" on any exception. Before
        /// the download, the folder is created, marked Hidden and opened to everyone. The server's
        /// name becomes a suffix: a name of "logo.png" with Prefix "systray" gives
        /// "systray.logo.png", while an empty name or "octet-stream" gives Prefix +
        /// DefaultAppendix, e.g. "systray.png".
        /// </summary>
        public static String DownloadFile(
            String Url,
            String DestFolder,
            String Prefix,
            String DefaultAppendix)
        {
            try
            {
                LocalOSFileSys.EnsureLocalDirExists(DestFolder, false);
                try
                {
                    DirectoryInfo diTarget = new DirectoryInfo(DestFolder);
                    // Hiding the folder is best effort; a failure is traced and the download
                    // continues.
                    diTarget.Attributes = diTarget.Attributes | FileAttributes.Hidden;
                }
                catch (Exception)
                {
                    GTrace.TraceE("[wc]failed hide folder:" + DestFolder);
                }
                LocalFileSys.AllowEveryOneAccess(DestFolder);
                string name=GetFilenameFromWebServer(Url);
                if (string.IsNullOrEmpty(name) || string.Compare(name, "octet-stream", true) == 0)
                {
                    name = Prefix + DefaultAppendix;
                }
                else
                {
                    name = Prefix + "." + name;
                }
                string FilePath= DestFolder + "/" + CloudPath.GetRelName(name);
                GTrace.TraceI("[wci]DownloadFile" + Url + "," + FilePath);
                // The content is fetched with a second request, separate from the one
                // GetFilenameFromWebServer made.
                WebRequest req = WebRequest.Create(Url);
                ((HttpWebRequest)req).AllowWriteStreamBuffering = false;
                req.Method = "GET";
                WebResponse CoreResponse = req.GetResponse();
                using (System.IO.FileStream fs = LocalOSFileSys.GetLocalFileWriteStream(FilePath))
                {
                    using (System.IO.Stream responseStream = CoreResponse.GetResponseStream())
                    {
                        // ContentLength is passed so CopyStream can tell an early end of stream
                        // apart from a response of unknown length.
                        CopyStream(responseStream, fs, CoreResponse.ContentLength);
                    }
                }
                return FilePath;
            }
            catch (Exception e)
            {
                GTrace.TraceE("[wci] fialed to download:ex:" + Url +"," +DestFolder+","+ e.ToString());
            }
            return "";
        }
        /// <summary>
        /// Copies in 131072-byte chunks and never asks for more than the remaining count. With
        /// TotalSize 300000, the reads request 131072, 131072 and then 37856 bytes, and the loop
        /// ends when the count reaches zero. A zero-byte read while a positive count is still
        /// expected throws "Connection lost".
        /// </summary>
        public static void CopyStream(Stream Src, Stream Dst, Int64 TotalSize)
        {
            int bufSize = 1024 * 128;
            byte[] buf = new byte[bufSize];
            // A ContentLength of -1 (unknown length) never reaches zero here, so the loop runs
            // until Read returns 0 and then stops.
            while (TotalSize != 0)
            {
                Int64 xfr_buf = TotalSize;
                if (xfr_buf > bufSize || xfr_buf < 0)
                {
                    xfr_buf = bufSize;
                }
                int retSize = Src.Read(buf, 0, (int)xfr_buf);
                if (retSize == 0)
                {
                    if (TotalSize < 0)
                    {
                        break;
                    }
                    throw new Exception("Connection lost");
                }
                Dst.Write(buf, 0, retSize);
                TotalSize -= retSize;
            }
        }
        /// <summary>
        /// Calls the branding API up to three times, sleeping 10 seconds after each failure whose
        /// Reason contains "nodename". A success, a null result or any other failure ends the
        /// retries at once. The worst case waits about 30 seconds, since a sleep also follows the
        /// third attempt. Only a successful result reaches ParseBrandingSetting.
        /// </summary>
        public static void LoadBrandingSetting(string AP, string BrId)
        {
            user.MetaResult m = null;
            for (int i=0; i<3; i++)
            {
                m = NamespaceAPIBase.GetBrandingSettings(AP, BrId);
                if (m == null || m.Success || !m.Reason.Contains("nodename"))
                {
                    break;
                }
                System.Threading.Thread.Sleep(10000);
            }
            if (m == null)
            {
                GTrace.TraceI("[Branding]null");
                return;
            }
            if (!m.Success)
            {
                GTrace.TraceI("[Branding]failed: "+ m.Reason);
                return;
            }
            ParseBrandingSetting(AP, m.MetaList);

        }
        /// <summary>
        /// GETs the string list from AP + "/portal/strings_win.aspx", adding the x-glad_strid
        /// header when branding has set mLangId, and hands the body to ParseUIStrings. Only
        /// WebException is caught and traced; other exceptions reach the caller.
        /// </summary>
        public static void LoadClientUIStrings(string AP)
        {
            try
            {
                WebRequest request = WebRequest.Create(AP + "/portal/strings_win.aspx");
                request.Method = "GET";
                WebResponse response = null;
                if (!string.IsNullOrEmpty(mLangId))
                {
                    request.Headers.Add("x-glad_strid", mLangId);
                }
                using (response = request.GetResponse())
                {
                    // A null response, null stream or empty body returns before ParseUIStrings, so
                    // previously stored strings are kept.
                    if (response == null)
                    {
                        GTrace.TraceI("[UISTR]null");
                        return;
                    }
                    Stream dataStream = response.GetResponseStream();
                    if (dataStream == null)
                    {
                        GTrace.TraceI("[UISTR]null stream");
                        return;
                    }
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader = new StreamReader(dataStream);
                    // Read the content.
                    string responseFromServer = reader.ReadToEnd();
                    if (string.IsNullOrEmpty(responseFromServer))
                    {
                        GTrace.TraceI("[UISTR]null result");
                        return;
                    }
                    ParseUIStrings(responseFromServer);
                }
            }
            catch (WebException ex)
            {
                GTrace.TraceI("failed : " + ex.Message);
            }
        }
        /// <summary>
        /// Expects one key=value pair per line. The key is the text from character 4 up to the
        /// first '=', parsed as an integer: a line "abcd17=Open" stores "Open" under index 17. A
        /// key that isn't numeric fails Int32.Parse and that line is skipped. Index 0 is written
        /// with a null value before any line is read.
        /// </summary>
        private static void ParseUIStrings(string s)
        {
            string[] lines = s.Replace("\r", "").Split('\n');
            AddGladBrandingUIString(0, null);
            foreach (string l in lines)
            {
                int pos = l.IndexOf('=');
                if (pos >= 4)
                {
                    // A line whose '=' sits before position 4 is skipped.
                    string key = l.Substring(4, pos - 4);
                    string value = l.Substring(pos+1);
                    // A quoted value loses its first character and its last two, so "Open";
                    // (quote, text, quote, semicolon) becomes Open.
                    if (value.StartsWith("\""))
                    {
                        value = value.Substring(1);
                        value = value.Substring(0, value.Length - 2);
                    }
                    try
                    {
                        int index=Int32.Parse(key);
                        AddGladBrandingUIString(index, value);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
        /// <summary>
        /// First clears the indexed entries and icon links that depend on optional pairs, so a key
        /// the server stops sending does not keep an old value. Then each pair is stored under its
        /// own name, and some names are also copied to numeric keys or to the static fields
        /// ProductName, ProductColodCode and mLangId. A null list returns before anything is
        /// cleared.
        /// </summary>
        private static void ParseBrandingSetting(string AP, System.Collections.Generic.List<user.NamedValue> MetaList)
        {
            bool b_drive = false;
            bool b_app = false;
            if (MetaList == null)
            {
                return;
           }
            AddGladBrandingSetting(102, null);
            AddGladBrandingSetting(197, null);
            AddGladBrandingSetting(219, null);
            AddGladBrandingSetting(220, null);
            AddGladBrandingSetting("Brand_MSIcon", null);
            AddGladBrandingSetting("Brand_MIcon", null);
            foreach (user.NamedValue nvp in MetaList)
            {
                GTrace.TraceI("[Branding]["+nvp.Name + "]" + nvp.Value);
                AddGladBrandingSetting(nvp.Name, nvp.Value);
                // Name matching uses string.Compare, which is case-sensitive. A product-name pair
                // writes indexes 102 and 197 and sets index 205 to "Yes".
                if (string.Compare(nvp.Name, "Brand_ProductName") == 0)
                {
                    AddGladBrandingSetting(102, nvp.Value);
                    AddGladBrandingSetting(197, nvp.Value);
                    AddGladBrandingSetting(205, "Yes");
                    ProductName = nvp.Value;
                }
                else if (string.Compare(nvp.Name, "Brand_HomePage") == 0)
                {
                    AddGladBrandingSetting(121, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_ContactLink") == 0)
                {
                    AddGladBrandingSetting(122, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_WinLang") == 0)
                {
                    mLangId = nvp.Value;
                }
                else if (string.Compare(nvp.Name, "Brand_CopyRight") == 0)
                {
                    AddGladBrandingSetting(123, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_SSOName") == 0)
                {
                    AddGladBrandingSetting(219, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_SSODefaultBrowser") == 0)
                {
                    AddGladBrandingSetting(224, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_SSOLink") == 0)
                {
                    AddGladBrandingSetting(220, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_CustomColor") == 0)
                {
                    AddGladBrandingSetting(222, nvp.Value);
                    ProductColodCode = nvp.Value;
                }
                else if (string.Compare(nvp.Name, "Brand_AppIcon") == 0)
                {
                    b_app = true;
                    LoadAppIcon(AP, nvp.Value);
                }
                else if (string.Compare(nvp.Name, "Brand_WDriveIcon") == 0)
                {
                    b_drive = true;
                    LoadDriveIcon(AP, nvp.Value);
                }
            }
            // Index 213 is cleared only when no Brand_WDriveIcon pair arrived, and indexes 214 and
            // 119 only when no Brand_AppIcon pair arrived.
            if (!b_drive)
            {
                AddGladBrandingSetting(213, null);
            }
            if (!b_app)
            {
                AddGladBrandingSetting(214, null);
                AddGladBrandingSetting(119, null);
            }
        }
        private static void LoadAppIcon(string AP, string Link)
        {
        }
        private static void LoadDriveIcon(string AP, string Link)
        {
        }
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }  
        public static string DefaultIconPath
        {
            get
            {
                return null;
            }
        }

    }
}
