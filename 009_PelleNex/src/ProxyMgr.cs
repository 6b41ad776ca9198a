/*
 * Builds a System.Net WebProxy from static, process-wide settings and attaches it to a WebRequest
 * or WebClient, and separately maps a file extension to an HTML-entity icon code. Both Set methods
 * call GetProxy, which builds a fresh proxy from the current static properties on every call. The
 * properties must therefore be set before a request is configured, and later changes do not reach
 * proxies already assigned. When proxying is off or the settings fail to parse, the target keeps
 * its existing Proxy. FileIcon normalizes the extension once in its constructor, picks a code
 * through a switch, and decodes that code when IconCode is read.
 */
using System;
using System.Net;

namespace PelleNex
{
    public class ProxyMgr : CommonDefs
    {
        /// <summary>
        /// Master switch read by GetProxy; while it is false no proxy is built, whatever the other
        /// settings hold.
        /// </summary>
        public static bool UseProxy { get; set; }
        /// <summary>
        /// Host handed to the WebProxy constructor, combined with ProxyPort when a port is set.
        /// </summary>
        public static string PorxyAddr { get; set; }
        /// <summary>
        /// Kept as text and parsed with int.Parse only when a proxy is built, so a non-numeric
        /// value raises a caught exception inside GetProxy and yields no proxy rather than an error
        /// at assignment.
        /// </summary>
        public static string ProxyPort { get; set; }
        public static string ProxyUser { get; set; }
        public static string ProxyPwd { get; set; }
        /// <summary>
        /// Semicolon-separated bypass entries; "intranet;localhost" becomes two entries, and
        /// WebProxy treats each entry as a regular expression matched against the request URI.
        /// </summary>
        public static string ProxyByPass { get; set; }

        static WebProxy GetProxy()
        {
            if (UseProxy == false)
            {
                return null;
            }

            try
            {
                WebProxy proxy = null;
                if (!string.IsNullOrEmpty(ProxyPort))
                {
                    proxy = new WebProxy(PorxyAddr, int.Parse(ProxyPort));
                }
                else
                {
                    proxy = new WebProxy(PorxyAddr);
                }

                if (!string.IsNullOrEmpty(ProxyByPass))
                {
                    // Split keeps empty strings, so a trailing ';' leaves an empty entry in the
                    // array.
                    proxy.BypassList = ProxyByPass.Split(';');
                }

                if (!string.IsNullOrEmpty(ProxyUser))
                {
                    // If  username and password is empty , program use system user default credentials.
                    NetworkCredential netcre = new NetworkCredential(ProxyUser, ProxyPwd);
                    proxy.UseDefaultCredentials = false;
                    proxy.Credentials = netcre;
                }

                return proxy;
            }

            catch (Exception ex)
            {
            }

            return null;
        }

        /// <summary>
        /// Assigns the proxy only when GetProxy returns one, so with UseProxy false the request
        /// keeps whatever Proxy it already had. An exception from the assignment is swallowed, and
        /// the request stays as it was configured.
        /// </summary>
        public static void SetWebRequestProxy(WebRequest webRequest)
        {
            try
            {
                WebProxy proxy = GetProxy();
                if (proxy != null)
                {
                    webRequest.Proxy = proxy;
                }
            }

            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same flow as SetWebRequestProxy, applied to a WebClient: a fresh proxy per call,
        /// assigned only when one was built.
        /// </summary>
        public static void SetWebClientProxy(WebClient client)
        {
            try
            {
                WebProxy proxy = GetProxy();
                if (proxy != null)
                {
                    client.Proxy = proxy;
                }
            }

            catch (Exception ex)
            {
            }

        }
    }

    /// <summary>
    /// Maps a file extension to an HTML numeric character reference used as an icon glyph code. The
    /// code is fixed at construction, and Ext exposes the normalized extension.
    /// </summary>
    public class FileIcon
    {
        /// <summary>
        /// Stored in entity form; null, empty and unrecognized extensions all end up with this same
        /// code.
        /// </summary>
        private string _iconCode = "&#x133;";
        private string _ext = "";

        public string IconCode
        {
            // Decodes the entity on every read, turning the stored reference into the single
            // character it names.
            get { return System.Web.HttpUtility.HtmlDecode(_iconCode); }
        }

        public string Ext
        {
            get { return _ext; }
        }

        /// <summary>
        /// Normalizes, then matches: ".PDF" trims to "PDF", lowercases to "pdf" and gets the PDF
        /// code. Only a whole trimmed string can match, so ".tar.gz" becomes "tar.gz" and falls to
        /// the default rather than the archive group.
        /// </summary>
        public FileIcon(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                _iconCode = "&#x133;";
                _ext = "";
                return;
            }


            // Trim removes dots only at both ends, so inner dots survive; ToLower follows the
            // current culture.
            extension = extension.Trim('.').ToLower();
            _ext = extension;

            // Each case group returns right after setting the code, so the first matching label
            // decides the result and nothing falls through.
            switch (extension) //Determines icon based on extension
            {
                case "pdf": //PDF Image
                    _iconCode = "&#x12E;";
                    return;
                case "doc":
                case "docx": //Document Icon
                    _iconCode = "&#x135;";
                    return;
                case "xls":
                case "xlsx": //Excel Icon
                    _iconCode = "&#x127;";
                    return;
                case "ppt":
                case "pptx":
                case "pub": //PowerPoint Icon
                    _iconCode = "&#x130;";
                    return;
                case "txt":
                case "rtf":
                case "odt":
                case "wpd":
                case "tex": //Text Document Icon
                    _iconCode = "&#x132;";
                    return;
                case "dmg":
                case "bin":
                case "icns": //Binary File
                    _iconCode = "&#x12B;";
                    return;
                case "7z":
                case "zip":
                case "rar":
                case "tar":
                case "gz": //Zip Image
                    _iconCode = "&#x123;";
                    return;
                case "email":
                case "eml":
                case "emlx":
                case "msg":
                case "oft":
                case "vcf": //Email Icon
                    _iconCode = "&#x126;";
                    return;
                case "bak":
                case "mdb":
                case "csv":
                case "log":
                case "db":
                case "dbf":
                case "sql":
                case "dat":
                case "ost":
                case "pst": //Database Icon
                    _iconCode = "&#x125;";
                    return;
                case "cpp":
                case "cs":
                case "c":
                case "h":
                case "vb":
                case "vbs":
                case "class":
                case "pl":
                case "js":
                case "java":
                case "py":
                case "css": //Source Code Icon
                    _iconCode = "&#x122;";
                    return;
                case "xml":
                case "htm":
                case "html":
                case "asp":
                case "aspx":
                case "php":
                case "rss":
                case "cfm":
                case "jsp": //Code Icon
                    _iconCode = "&#x12C;";
                    return;
                case "psd": //Photoshop Icon
                    _iconCode = "&#x12F;";
                    return;
                case "ai": //Illustrator Icon
                    _iconCode = "&#x128;";
                    return;
                case "indd": //InDesign Icon
                    _iconCode = "&#x12A;";
                    return;
                case "qbb":
                case "qbm":
                case "qbo":
                case "qbw":
                case "qbx": //Quickbooks Icon
                    _iconCode = "&#x131;";
                    return;
                case "config":
                case "cfg":
                case "asax":
                case "ini":
                case "ttf":
                case "otf":
                case "woff":
                case "woff2": //Settings/Font Icon
                    _iconCode = "&#x124;";
                    return;
                case "dwg":
                case "dwt":
                case "dxf":
                case "dwf":
                case "dst":
                case "3ds":
                case "ipt":
                case "iam":
                case "lwo": //3D Modeling Icon
                    _iconCode = "&#x121;";
                    return;
                case "bmp":
                case "ico":
                case "svg":
                case "eps":
                case "jpg":
                case "jpeg":
                case "jpe":
                case "jpf":
                case "jpx":
                case "jp2":
                case "j2k":
                case "j2c":
                case "jpc":
                case "png":
                case "gif":
                case "tif":
                case "tiff": //Image Icon
                    _iconCode = "&#x129;";
                    return;
                case "flv":
                case "avi":
                case "mov":
                case "mp4":
                case "h264":
                case "mkv":
                case "m4v":
                case "mpeg":
                case "mpg":
                case "swf":
                case "wmv":
                case "asf":
                case "3g2":
                case "3gp":
                case "ram": //Video Icon
                    _iconCode = "&#x12D;";
                    return;
                case "mp3":
                case "wav":
                case "cda":
                case "mid":
                case "midi":
                case "ogg":
                case "wpl":
                case "aif":
                case "aiff":
                case "mpa":
                case "m4a":
                case "wma": //Audio Icon
                    _iconCode = "&#x138;";
                    return;
                case "msi":
                case "cer":
                case "lnk":
                case "drv":
                case "sys":
                case "tmp":
                case "exe":
                case "cmd":
                case "ps1":
                case "bat":
                case "dll":
                case "cab":
                case "dmp":
                case "iso": //System Icon
                    _iconCode = "&#x134;";
                    return;
                // Same code as the field initializer and the empty-extension branch, so every
                // unmatched extension shows like no extension at all.
                default: //Default icon
                    _iconCode = "&#x133;";
                    return;
            }
        }
    }
}
