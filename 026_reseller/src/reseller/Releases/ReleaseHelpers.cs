/*
 * Holds process-wide release state and shared helpers for the Releases pages; because the fields
 * are static, every request in the application shares them. InitRelease reads the LogEvents
 * setting, resets the progress dictionaries and the release log, and clears the version fields.
 * LogEvent then adds timestamped messages to ReleaseLog, and OutputAllLogs writes them to a file
 * named after CentreStackNumber. The other members are string extensions for query and form
 * values, a JSON writer built on Sanitize with GetStr as its reverse for quotes, and file lookups.
 * ReleaseHistory is the row type the list pages bind.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;

namespace reseller.Releases
{
    public static class ReleaseHelpers
    {
        /// <summary>
        /// Both start null and are created by the first InitRelease; later calls keep their keys
        /// and set each value to "0".
        /// </summary>
        public static ConcurrentDictionary<string, string> DownloadProg = null;
        public static ConcurrentDictionary<string, string> UploadProg = null;
        /// <summary>
        /// Null until InitRelease. LogEvents is also false until then, so LogEvent does not reach
        /// it before.
        /// </summary>
        public static ConcurrentDictionary<string, string> ReleaseLog = null;
        public static string CentreStackNumber = "";
        public static string BuildNumber = "";
        public static string GCBuildFolder = "";
        public static string ServerAgentNumber = "";
        public static string WindowsClientNumber = "";
        public static string MacClientNumber1 = "";
        public static string MacClientNumber2 = "";
        public static bool LogEvents = false;

        public static void InitRelease()
        {
            // Any letter case of "true" turns logging on. Nothing here sets it back to false, so
            // once on it stays on for the life of the process.
            if (GetConfigSettingLower("LogEvents").Equals("true"))
            {
                LogEvents = true;
            }

            initDict(ref DownloadProg);
            initDict(ref UploadProg);
            // Unlike the progress dictionaries, the log is replaced outright, dropping all earlier
            // messages.
            ReleaseLog = new ConcurrentDictionary<string, string>();

            CentreStackNumber = "";
            BuildNumber = "";
            GCBuildFolder = "";
            ServerAgentNumber = "";
            WindowsClientNumber = "";
            MacClientNumber1 = "";
            MacClientNumber2 = "";
        }

        public static string GetConfigSetting(string key)
        {
            // A missing key gives an empty string rather than null, so callers can chain string
            // calls such as ToLower.
            if (System.Configuration.ConfigurationManager.AppSettings[key] != null)
                return System.Configuration.ConfigurationManager.AppSettings[key].ToString();
            return "";
        }

        public static string GetConfigSettingLower(string key)
        {
            return GetConfigSetting(key).ToLower();
        }

        public static void LogEvent(string msg)
        {
            if (LogEvents)
            {
                // The key is the current local time with every non-digit removed. A later message
                // whose key is already taken gets a numbered suffix, so earlier messages are kept.
                string tstamp = System.Text.RegularExpressions.Regex.Replace(DateTime.Now.ToString(), @"[^0-9]+", "");
                string key = tstamp;
                int n = 0;
                // TryAdd fails only when the key already exists, so the loop tries tstamp_1,
                // tstamp_2 and so on until one is free.
                while (!ReleaseLog.TryAdd(key, msg))
                {
                    n++;
                    key = tstamp + "_" + n;
                }

                // The trace line is written only when logging is on, after the message is stored.
                System.Diagnostics.Trace.WriteLine("[Releases]" + msg);
            }
        }

        public static void initDict(ref ConcurrentDictionary<string, string> dict)
        {
            try
            {
                // The ref parameter lets a null static field be created in place.
                if (dict == null)
                {
                    dict = new ConcurrentDictionary<string, string>();
                }
                else
                {
                    // ConcurrentDictionary allows values to be set while it is being enumerated,
                    // so each existing key is reset to "0" in one pass.
                    foreach (KeyValuePair<string, string> kvp in dict)
                    {
                        dict[kvp.Key] = "0";
                    }
                }
            }
            catch
            {
            }
        }

        #region Json
        /// <summary>
        /// Produces one "name":"value" pair without braces. Sanitize replaces quotes with
        /// &amp;quot;, escapes backslashes and collapses whitespace.
        /// </summary>
        public static string Json(string name, string value)
        {
            // Both arguments bind to the string overload of Sanitize, so neither may be null. E.g.
            // Json("a", "1") gives "a":"1", which OutputJson wraps in braces.
            return string.Format("\"{0}\":\"{1}\"", name.Sanitize(), value.Sanitize());
        }
        #endregion Json
        #region Numbering
        public static string GetBuildNumber(this string fullCSNum)
        {
            try
            {
                //Format is: X.X.XXXXX.X
                if (fullCSNum.Contains("."))
                {
                    // E.g. "7.1.12345.6" splits into four parts and returns "12345". Input with no
                    // dot, with fewer than three parts, or null (through the catch) returns "NA".
                    string[] ssplit = fullCSNum.Split('.');
                    if (ssplit.Length >= 3)
                    {
                        return ssplit[2];
                    }
                }
            }
            catch
            { 
            }

            return "NA";
        }
        #endregion Numbering
        #region Format Date
        public static object FrmtDate(this object DateObj)
        {
            try
            {
                // Convert.ToDateTime(null) gives DateTime.MinValue, so null comes out as
                // 01/01/0001. Values it cannot read are returned unchanged. The slashes in the
                // pattern become the current culture's date separator.
                DateTime InDate = Convert.ToDateTime(DateObj);

                return InDate.ToString("MM/dd/yyyy");
            }
            catch
            {
            }

            return DateObj;
        }
        #endregion Format Date
        #region Return values via Json or mail
        /// <summary>
        /// Output the object as json using the specified function name
        /// </summary>
        public static void OutputJson(this string str)
        {
            // Response.End stops the rest of the page from running, so the braces-wrapped text is
            // the whole response and nothing after this call executes.
            HttpContext.Current.Response.Clear();
            // {{ and }} in the format string are literal braces around the given pairs.
            HttpContext.Current.Response.Write(string.Format("{{{0}}}", str));
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Output json given a hashtable
        /// </summary>
        public static void OutputJson(this Hashtable htbl)
        {
            HttpContext.Current.Response.Clear();
            StringBuilder builder = new StringBuilder("", 1000);

            foreach (DictionaryEntry entry in htbl)
            {
                // Commas go only between pairs. A Hashtable has no defined order, so key order in
                // the output can vary. Null keys or values pass through the object overload of
                // Sanitize and become empty strings.
                if (builder.Length > 0) builder.Append(",");
                builder.Append(string.Format("\"{0}\":\"{1}\"", entry.Key.Sanitize(), entry.Value.Sanitize()));
            }

            HttpContext.Current.Response.Write(string.Format("{{{0}}}", builder.ToString()));
            HttpContext.Current.Response.End();
        }
        #endregion
        #region Extension Methods
        public static int GetFInt(this string name)
        {
            try
            {
                // Convert.ToInt32 of a missing (null) field gives 0, and non-numeric text throws
                // and is caught, also giving 0, so 0 cannot be told apart from a missing value.
                return Convert.ToInt32(HttpContext.Current.Request.Form[name]);
            }
            catch
            {
            }
            return 0;
        }
        public static int GetQInt(this string name)
        {
            try
            {
                // Same mapping as GetFInt, applied to the query string.
                return Convert.ToInt32(HttpContext.Current.Request.QueryString[name]);
            }
            catch
            {
            }
            return 0;
        }
        public static string GetQStr(this string name)
        {
            // Missing values become empty strings and present ones are trimmed.
            string res = HttpContext.Current.Request.QueryString[name];
            if (res == null) return "";
            return res.Trim();
        }
        public static string GetFStr(this string name)
        {
            string res = HttpContext.Current.Request.Form[name];
            if (res == null) return "";
            return res.Trim();
        }

        public static string HTMEnc(this object str)
        {
            if (str == null || str.ToString() == "") return "";
            // Putting "&amp;" back to "&" leaves bare ampersands in the output, so the result is
            // not fully HTML-encoded.
            return HttpContext.Current.Server.HtmlEncode(str.ToString().Trim()).Replace("&amp;", "&");
        }
        public static string HTMDec(this object str)
        {
            if (str == null || str.ToString() == "") return "";
            // The Replace decodes ampersands a second time, e.g. "&amp;amp;" decodes to "&amp;"
            // and then becomes "&".
            return HttpContext.Current.Server.HtmlDecode(str.ToString().Trim()).Replace("&amp;", "&");
        }

        public static string Sanitize(this string str)
        {
            // Backslashes are doubled first, e.g. a\b becomes a\\b, which reads back as a single
            // backslash inside a JSON string.
            str = str.Replace("\\", "\\\\");

            // Quotes become &quot; rather than \", so a JSON consumer gets the entity text. GetStr
            // reverses this mapping.
            str = str.Replace("\"", "&quot;");

            //Replace whitespace with space (also removes <CRLF>)
            str = Regex.Replace(str, @"\s+", " ");

            //Sanitize the input (make sure double quotes are double encoded within a json string)
            return str;
        }

        /// <summary>
        /// Null safe sanitize
        /// </summary>
        public static string Sanitize(this object str)
        {
            // Null becomes "" here instead of reaching the string overload; other objects go
            // through ToString first.
            if (str == null) return "";
            return Sanitize(str.ToString());
        }

        public static string GetStr(this object obj)
        {
            if (obj == null) return "";
            // Reverses only the quote step of Sanitize, after trimming; the doubled backslashes
            // and collapsed whitespace stay as they are.
            return obj.ToString().Trim().Replace("&quot;", "\"");
        }

        public static bool GetBool(this object obj)
        {
            if (obj == null) return false;
            // Only null maps to a default; text that is not a boolean makes Convert.ToBoolean
            // throw, and GetInt likewise throws on non-numeric text.
            return Convert.ToBoolean(obj);
        }

        public static int GetInt(this object obj)
        {
            if (obj == null) return 0;
            return Convert.ToInt32(obj);
        }

        #endregion Extension Methods
        public static void AddValToCSV(ref string csv, string str, string separator)
        {
            // Null or empty values are skipped, so no doubled separators appear, e.g. "a" plus "b"
            // with "," gives "a,b", and then adding "" leaves "a,b".
            if (str == null || str == "") return;
            if (csv != "") csv += separator;
            csv += str;
        }

        public static bool IsNumeric(this string input)
        {
            double itemp;
            // Parses with the current culture and default float styles, so in an English culture
            // "1,000" and "1e3" both count as numeric.
            return Double.TryParse(input, out itemp);
        }

        public static int ObjToInt(object obj)
        {
            if (obj == null) return 0;
            int intTemp = 0;
            // Unlike GetInt this never throws: null, non-numeric, decimal such as "1.5" or
            // out-of-range text all give 0.
            bool blnResult = Int32.TryParse(obj.ToString(), out intTemp);

            if (blnResult)
                return intTemp;
            else
                return 0;
        }

        #region Find a file in a folder
        /// <summary>
        /// Gets the first file in a folder that matches the input fileContains and the fileAlsoContains input.
        /// </summary>
        /// <param name="folderPath">Path to search for the file(s)</param>
        /// <param name="fileContains">Required "contains" string for the file</param>
        /// <param name="fileAlsoContains">Optional "contains" string for the file</param>
        /// <returns>File path (or empty string)</returns>
        public static string GetFilePathInFolder(string folderPath, string fileContains, string fileAlsoContains)
        {
            try
            {
                var dir = new DirectoryInfo(folderPath);
                var files = dir.EnumerateFiles();

                foreach (var f in files)
                {
                    // Matching is a case-insensitive substring test, and the first match in
                    // EnumerateFiles order wins, which is not sorted. A missing folder or a null
                    // fileContains ends in the catch, is logged and returns "".
                    if (f.Name.ToLower().Contains(fileContains.ToLower()))
                    {
                        if (!string.IsNullOrEmpty(fileAlsoContains))
                        {
                            if (f.Name.ToLower().Contains(fileAlsoContains.ToLower()))
                            {
                                return f.FullName;
                            }
                        }
                        else
                        { 
                            return f.FullName;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogEvent("[ReleaseHelpers]GetFilePathInFolder:ex: " + exc);
            }

            return "";
        }

        /// <summary>
        /// Gets the filename only of a file while removing the folder path.
        /// </summary>
        /// <param name="fullPath">Full path to the File.</param>
        /// <returns>File Name (no folder path)</returns>
        public static string GetFileNameOnly(string fullPath)
        {
            try
            {
                // A path FileInfo rejects throws, is logged, and gives "".
                FileInfo file = new FileInfo(fullPath);
                return file.Name;
            }
            catch (Exception exc)
            {
                LogEvent("[ReleaseHelpers]GetFileNameOnly:ex: " + exc);
            }

            return "";
        }
        #endregion

        public static void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                // Directory.CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(path);
            }
        }

        public static void OutputAllLogs()
        {
            if (ReleaseLog != null && ReleaseLog.Count > 0)
            {
                // The file is overwritten on each call.
                string filePath = Path.Combine(ReleaseHelpers.GetConfigSetting("LocalDownloadRootFolder"), "release_log_" + ReleaseHelpers.CentreStackNumber.Replace(".", "_") + ".txt");
                // E.g. CentreStackNumber "7.1.2" gives release_log_7_1_2.txt under the download
                // root; InitRelease clears it, so before it is set again the name is
                // release_log_.txt.
                using (StreamWriter file = new StreamWriter(filePath))
                {
                    // Entries come out in the dictionary's enumeration order, which is not sorted
                    // by key.
                    foreach (var kvp in ReleaseLog)
                    {
                        file.WriteLine(string.Format("{0}: {1}", kvp.Key, kvp.Value));
                    }
                }
            }
        }
    }

    /// <summary>
    /// A release row as the list pages bind it: keys, version strings, date, notes, live flag, and
    /// the bullet descriptions the nested repeaters show. GetReleaseDateStr and GetMoreLink turn
    /// the row into display text.
    /// </summary>
    public class ReleaseHistory
    {
        private List<ReleaseHistoryDescription> m_ReleaseHistoryDescriptionList;
        private DateTime m_ReleaseDate;

        /// <summary>
        /// RowNum and PKey default to -1 until a loader sets them.
        /// </summary>
        private int m_RowNum = -1;
        private int m_PKey = -1;
        private string m_BuildNumber = "";
        private string m_AgentNumber = "";
        private string m_MacClientNumber = "";
        private string m_DownloadURL = "";
        private string m_DownloadText = "";
        private string m_Notes = "";
        /// <summary>
        /// A default of 0 renders as HIDDEN on the history page.
        /// </summary>
        private int m_IsLive = 0;

        public ReleaseHistory()
        {
            // The list is created here, so AddReleaseHistoryDescription and the bullet repeaters
            // get an empty list rather than null unless the setter assigns null.
            m_ReleaseHistoryDescriptionList = new List<ReleaseHistoryDescription>();
        }

        public int RowNum
        {
            get { return m_RowNum; }
            set { m_RowNum = value; }
        }

        public int PKey
        {
            get { return m_PKey; }
            set { m_PKey = value; }
        }
        public string BuildNumber
        {
            get { return m_BuildNumber; }
            set { m_BuildNumber = value; }
        }

        public string AgentNumber
        {
            get { return m_AgentNumber; }
            set { m_AgentNumber = value; }
        }

        public string MacClientNumber
        {
            get { return m_MacClientNumber; }
            set { m_MacClientNumber = value; }
        }

        public string DownloadURL
        {
            get { return m_DownloadURL; }
            set { m_DownloadURL = value; }
        }

        public string DownloadText
        {
            get { return m_DownloadText; }
            set { m_DownloadText = value; }
        }

        public string Notes
        {
            get { return m_Notes.Trim(); }
            // Trimmed on both set and get, so setting null throws.
            set { m_Notes = value.Trim(); }
        }

        public List<ReleaseHistoryDescription> ReleaseHistoryDescriptionList
        {
            get { return m_ReleaseHistoryDescriptionList; }
            set { m_ReleaseHistoryDescriptionList = value; }
        }

        public void AddReleaseHistoryDescription(ReleaseHistoryDescription row)
        {
            m_ReleaseHistoryDescriptionList.Add(row);
        }

        public DateTime ReleaseDate
        {
            get { return m_ReleaseDate; }
            set { m_ReleaseDate = value; }
        }

        public string GetReleaseDateStr
        {
            get
            {
                // Gives the abbreviated month name of the current culture, a dot, the day without
                // a leading zero, a comma and the four-digit year.
                return string.Format("{0:MMM. d, yyyy}", m_ReleaseDate);
            }
        }

        /// <summary>
        /// Get the More... link
        /// </summary>
        public string GetMoreLink
        {
            get
            {
                string ret = "";
                // Shown when more than three bullets exist, since HideAfterThree hides rows after
                // the third, or when notes are non-empty, since the notes item also starts hidden.
                // Notes are trimmed on set, so whitespace-only notes do not count.
                if (m_ReleaseHistoryDescriptionList.Count > 3 || m_Notes != "")
                {
                    // The PKey forms both the element id and the argument passed to toggleBullets.
                    ret = string.Format("<div id=\"moreLink_{0}\" class=\"moreLink\" onclick=\"toggleBullets('{1}')\">More...</div>", m_PKey, m_PKey);
                }

                return ret;
            }
        }

        public int IsLive
        {
            get { return m_IsLive; }
            set { m_IsLive = value; }
        }
    }
}
