/*
 * Holds process-wide release state and the small helpers used by release pages: config lookup,
 * event logging, JSON output written straight to the current HTTP response, request field readers
 * and value conversions. InitRelease resets the shared dictionaries and version strings and
 * creates ReleaseLog, which LogEvent writes to, so it has to run before any logging while
 * LogEvents is on. The JSON helpers build text by hand, with Sanitize escaping each name and
 * value. ReleaseHistory carries one release row and its description entries for display.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;

namespace reseller.ReleaseLannoLix
{
    public static class ReleaseHelpers
    {
        /// <summary>
        /// These are created by InitRelease through initDict, and their values are reset to "0" on
        /// each later InitRelease call.
        /// </summary>
        public static ConcurrentDictionary<string, string> DownloadProg = null;
        public static ConcurrentDictionary<string, string> UploadProg = null;
        public static ConcurrentDictionary<string, string> ReleaseLog = null;

        /// <summary>
        /// InitRelease sets all of these back to empty strings.
        /// </summary>
        public static string FullVersion = "";
        public static string BuildNumber = "";
        public static string GCBuildFolder = "";
        public static string BuildFolderVer = "";
        public static string ServerAgentNumber = "";
        public static string WindowsClientNumber = "";
        public static string MacClientNumber1 = "";
        public static string MacClientNumber2 = "";

        /// <summary>
        /// Only InitRelease changes this, and only to true, so a later call with the setting off
        /// leaves logging on.
        /// </summary>
        public static bool LogEvents = false;

        public static void InitRelease()
        {

            if (GetConfigSettingLower("LogEvents").Equals("true"))
            {
                LogEvents = true;
            }

            // The progress dictionaries keep their instances and keys, with only the values
            // zeroed, while ReleaseLog is replaced, so earlier log entries are dropped.
            initDict(ref DownloadProg);
            initDict(ref UploadProg);

            ReleaseLog = new ConcurrentDictionary<string, string>();
            FullVersion = "";
            BuildNumber = "";
            GCBuildFolder = "";
            BuildFolderVer = "";
            ServerAgentNumber = "";
            WindowsClientNumber = "";
            MacClientNumber1 = "";
            MacClientNumber2 = "";

        }

        /// <summary>
        /// Strips any run of '/' or '\' from the start, and from the end when trimEnd is set:
        /// "/a/b//" gives "a/b" with trimEnd and "a/b//" without.
        /// </summary>
        public static string TrimSlashes(string str, bool trimEnd)
        {
            str = Regex.Replace(str, @"^[/\\]+", "");
            if (trimEnd)
            {
                str = Regex.Replace(str, @"[/\\]+$", "");
            }
            return str;

        }
        public static string JoinPath(string[] urlParts, string delimiter)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("", 1000);
            if (urlParts != null)
            {
                for (int c = 0; c < urlParts.Length; c++)
                {
                    if (!string.IsNullOrEmpty(urlParts[c]))
                    {
                        if (sb.Length <= 0)
                        {
                            sb.Append(TrimSlashes(urlParts[c], true));
                        }
                        else
                        {
                            sb.Append(delimiter);
                            if (c == urlParts.Length - 1)
                            {
                                sb.Append(TrimSlashes(urlParts[c], false));
                            }
                            else
                            {
                                sb.Append(TrimSlashes(urlParts[c], true));
                            }
                        }
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Three key names are read from user.SecureWebConfigSettings and all others from
        /// AppSettings, and a missing key returns "". HttpContext.Current must be set.
        /// </summary>
        public static string GetConfigSetting(string key)
        {

            bool isLocal = HttpContext.Current.Request.Url.ToString().ToLower().StartsWith("http://localhost");
            bool isSecure = (key == "AwsAccessKeyId" || key == "AwsSecretAccessKey" || key == "AwsBucketName");
            if (isSecure)
            {
                if (user.SecureWebConfigSettings.GetSetting(key) != null)
                {
                    return user.SecureWebConfigSettings.GetSetting(key).ToString();
                }
                else
                {
                    return "";
                }
            }
            else
            {
                if (System.Configuration.ConfigurationManager.AppSettings[key] != null)
                {
                    return System.Configuration.ConfigurationManager.AppSettings[key].ToString();
                }
                else
                {
                    return "";
                }

            }

        }

        /// <summary>
        /// Lower-casing lets InitRelease accept "True" or "TRUE" for LogEvents.
        /// </summary>
        public static string GetConfigSettingLower(string key)
        {
            return GetConfigSetting(key).ToLower();
        }

        public static void LogEvent(string msg)
        {
            if (LogEvents)
            {
                // The key is made of the digits of the local time text, so it changes at most once
                // a second. A later event whose key is already taken gets a numbered suffix, so
                // earlier messages are kept.
                string tstamp = System.Text.RegularExpressions.Regex.Replace(System.DateTime.Now.ToString(), "[^0-9]+", "");
                // For example, a second event in the same second is stored under tstamp + "_1" and
                // a third under tstamp + "_2".
                string key = tstamp;
                int n = 0;
                while (!ReleaseLog.TryAdd(key, msg))
                {
                    n++;
                    key = tstamp + "_" + n;
                }
                System.Diagnostics.Trace.WriteLine("[Releases]" + msg);
            }
        }
        /// <summary>
        /// Passed by ref so a null field in the caller is replaced with a new instance. Writing
        /// values while enumerating is allowed for ConcurrentDictionary, and any exception is
        /// swallowed.
        /// </summary>
        public static void initDict(ref ConcurrentDictionary<string, string> dict)
        {
            try
            {
                if (dict == null)
                {
                    dict = new ConcurrentDictionary<string, string>();
                }
                else
                {
                    foreach (KeyValuePair<string, string> entry in dict)
                    {
                        dict[entry.Key] = "0";
                    }
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives one "name":"value" pair with no braces, for joining with commas and passing to
        /// OutputJson.
        /// </summary>
        public static string Json(string name, string value)
        {
            return string.Format("\"{0}\":\"{1}\"", Sanitize(name), Sanitize(value));
        }

        public static string GetBuildNumber(this string fullCSNum)
        {
            try
            {
                if (fullCSNum.Contains("."))
                {
                    string[] parts = fullCSNum.Split('.');
                    if (parts.Length >= 3)
                    {
                        return parts[2];
                    }
                }
            }
            catch
            {
            }
            return "NA";
        }


        /// <summary>
        /// Returns an MM/dd/yyyy string, or the input unchanged if it cannot be converted to a
        /// date.
        /// </summary>
        public static object FrmtDate(this object DateObj)
        {
            try
            {
                DateTime dateTime = Convert.ToDateTime(DateObj);
                return dateTime.ToString("MM/dd/yyyy");
            }
            catch
            {
            }
            return DateObj;
        }

        /// <summary>
        /// Wraps the text in braces, so it expects comma-joined pairs such as those from Json.
        /// Response.End ends the response, so nothing written after this call reaches the client.
        /// </summary>
        public static void OutputJson(this string str)
        {
            HttpContext.Current.Response.Clear();
            HttpContext.Current.Response.Write(string.Format("{{{0}}}", str));
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Hashtable enumeration order is not defined, so the order of keys in the output can
        /// change. A null value is written as "".
        /// </summary>
        public static void OutputJson(this Hashtable htbl)
        {
            HttpContext.Current.Response.Clear();
            System.Text.StringBuilder sb = new System.Text.StringBuilder("", 1000);

            foreach (DictionaryEntry kvp in htbl)
            {
                if (sb.Length > 0) sb.Append(",");
                sb.Append(string.Format("\"{0}\":\"{1}\"", Sanitize(kvp.Key), Sanitize(kvp.Value)));
            }
            HttpContext.Current.Response.Write(string.Format("{{{0}}}", sb.ToString()));
            HttpContext.Current.Response.End();
        }


        /// <summary>
        /// A missing field converts to 0, and text such as "abc" or "12.5" throws inside the try
        /// and also gives 0.
        /// </summary>
        public static int GetFInt(this string name)
        {
            try
            {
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
                return Convert.ToInt32(HttpContext.Current.Request.QueryString[name]);
            }
            catch
            {
            }
            return 0;
        }
        
        /// <summary>
        /// A missing query value gives ""; otherwise the value is trimmed.
        /// </summary>
        public static string GetQStr(this string name)
        {
            string str = HttpContext.Current.Request.QueryString[name];
            if (str == null) return "";
            return str.Trim();
        }
        public static string GetFStr(this string name)
        {
            string str = HttpContext.Current.Request.Form[name];
            if (str == null) return "";
            return str.Trim();
        }

        public static string HTMEnc(this object str)
        {
            if (str == null || str.ToString() == "") return "";
            // After encoding, "&amp;" is turned back into "&", so ampersands in the input come out
            // unencoded.
            return HttpContext.Current.Server.HtmlEncode(str.ToString().Trim()).Replace("&amp;", "&");
        }

        /// <summary>
        /// Decoding and then replacing "&amp;amp;" means "&amp;amp;amp;" comes out as "&amp;".
        /// </summary>
        public static string HTMDec(this object str)
        {
            if (str == null || str.ToString() == "") return "";
            return HttpContext.Current.Server.HtmlDecode(str.ToString().Trim()).Replace("&amp;", "&");
        }


        /// <summary>
        /// Backslashes are doubled and double quotes become &amp;quot; rather than \", and every
        /// whitespace run, including newlines, becomes one space, so the value stays on one line
        /// inside a JSON string: a tab followed by a newline becomes a single space.
        /// </summary>
        public static string Sanitize(this string str)
        {
            str = str.Replace("\\", "\\\\");
            str = str.Replace("\"", "&quot;");
            str = Regex.Replace(str, @"\s+", " ");
            return str;
        }


        /// <summary>
        /// An argument typed as string binds to the string overload, and null maps to "" here.
        /// </summary>
        public static string Sanitize(this object str)
        {
            if (str == null) return "";
            return Sanitize(str.ToString());
        }

        /// <summary>
        /// Turns &amp;quot; back into a quote, undoing that part of Sanitize, but not the doubled
        /// backslashes.
        /// </summary>
        public static string GetStr(this object obj)
        {
            if (obj == null) return "";
            return obj.ToString().Trim().Replace("&quot;", "\"");
        }

        /// <summary>
        /// Convert.ToBoolean accepts "True" or "false" text but throws on "1" as text, while a
        /// number 1 gives true.
        /// </summary>
        public static bool GetBool(this object obj)
        {
            if (obj == null) return false;
            return Convert.ToBoolean(obj);
        }

        /// <summary>
        /// Unlike GetFInt and ObjToInt, non-numeric text here throws instead of giving 0.
        /// </summary>
        public static int GetInt(this object obj)
        {
            if (obj == null) return 0;
            return Convert.ToInt32(obj);
        }


        /// <summary>
        /// Empty or null values are skipped: starting from "", adding "a", then "", then "b" with
        /// "," gives "a,b". Values are not quoted or escaped.
        /// </summary>
        public static void AddValToCSV(ref string csv, string str, string separator)
        {
            if (str == null || str == "") return;
            if (csv != "") csv += separator;
            csv += str;
        }


        /// <summary>
        /// Uses current-culture parsing, so " 12 " and "1e3" are numeric and "" is not.
        /// </summary>
        public static bool IsNumeric(this string input)
        {
            double d;
            return double.TryParse(input, out d);
        }

        /// <summary>
        /// Text that is not a whole number in Int32 range, such as "12.5" or "9999999999", gives 0.
        /// </summary>
        public static int ObjToInt(object obj)
        {
            if (obj == null) return 0;
            int result = 0;
            bool canConvert = Int32.TryParse(obj.ToString(), out result);
            if (canConvert) return result;
            return 0;
        }


    }

    /// <summary>
    /// Holds one release row, with RowNum and PKey at -1 until set, and a list of description
    /// entries added through AddReleaseHistoryDescription.
    /// </summary>
    public class ReleaseHistory
    {
        private List<ReleaseHistoryDescription> m_ReleaseHistoryDescriptionList;
        private DateTime m_ReleaseDate;
        private int m_RowNum = -1;
        private int m_PKey = -1;
        private string m_BuildNumber = "";
        private string m_AgentNumber = "";
        private string m_MacClientNumber = "";
        private string m_DownloadURL = "";
        private string m_DownloadText = "";
        private string m_Notes = "";
        private int m_IsLive = 0;

        public ReleaseHistory()
        {
            m_ReleaseHistoryDescriptionList = new List<ReleaseHistoryDescription>();
        }
        public int RowNum { get { return m_RowNum; } set { m_RowNum = value; } }
        public int PKey { get { return m_PKey; } set { m_PKey = value; } }

        public string BuildNumber { get { return m_BuildNumber; } set { m_BuildNumber = value; } }
        public string AgentNumber { get { return m_AgentNumber; } set { m_AgentNumber = value; } }
        public string MacClientNumber { get { return m_MacClientNumber; } set { m_MacClientNumber = value; } }
        public string DownloadURL { get { return m_DownloadURL; } set { m_DownloadURL = value; } }
        public string DownloadText { get { return m_DownloadText; } set { m_DownloadText = value; } }
        /// <summary>
        /// Notes are trimmed both when stored and when read.
        /// </summary>
        public string Notes { get { return m_Notes.Trim(); } set { m_Notes = value.Trim(); } }

        public List<ReleaseHistoryDescription> ReleaseHistoryDescriptionList { get { return m_ReleaseHistoryDescriptionList; } set { m_ReleaseHistoryDescriptionList = value; } }

        public void AddReleaseHistoryDescription(ReleaseHistoryDescription row)
        {            
            m_ReleaseHistoryDescriptionList.Add(row);
        }

        public DateTime ReleaseDate { 
            get { return m_ReleaseDate; } 
            set { m_ReleaseDate = value; } 
        }

        /// <summary>
        /// Formats as an abbreviated month name followed by a period, the day with no leading zero,
        /// and a four-digit year.
        /// </summary>
        public string GetReleaseDateStr { get { return string.Format("{0:MMM. d, yyyy}", m_ReleaseDate); } }
        
        /// <summary>
        /// Returns the "More..." link HTML only when there are more than three descriptions or
        /// notes are non-empty, otherwise "". PKey 42 gives id "moreLink_42" and the call
        /// toggleBullets('42').
        /// </summary>
        public string GetMoreLink
        {
            get {
                string str = "";
                if (m_ReleaseHistoryDescriptionList.Count > 3 || m_Notes != "")
                {
                    str = string.Format("<div id=\"moreLink_{0}\" class=\"moreLink\" onclick=\"toggleBullets('{1}')\">More...</div>", m_PKey, m_PKey);
                }
                return str;
            }
        }


        public int IsLive { get { return m_IsLive; } set { m_IsLive = value; } }

    }

}
