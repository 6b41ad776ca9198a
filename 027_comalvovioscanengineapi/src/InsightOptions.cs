/*
 * Holds optional per-scan Insight settings and serializes the ones that are set into a
 * comma-separated key=value string for ICAPProvider.GetInsightOptionHeader. Each field starts at a
 * sentinel meaning unset: -1 for integers, an empty string for text. A setter replaces a field
 * only after a shape check, and otherwise returns false and leaves the old value. Serialization
 * skips fields still at their sentinel, so an object with nothing set yields an empty string.
 */
using System;
namespace com.alvovio.scanengine.api
{
    /// <summary>
    /// This class is used by the user to pass Insight options that will be used by ScanEngine during File Scanning process.
    /// </summary>
    public class InsightOptions
    {
        private const string strKeyMD5FileHash = "MD5FileHash=";
        private const string strKeySHA256Hash = "SHA256FileHash=";
        private const string strKeyInsightAggressionLevel = "InsightAggressionLevel=";
        private const string strKeySourceURL = "SourceURL=";
        private const string strKeySourceIP = "SourceIP=";
        private const string strKeyIsDigitallySigned = "IsDigitallySigned=";
        private const string strKeyReportInsightInfo = "ReportInsightInfo=";
        private const string keyValueSeperatorChar = ",";

        /// <summary>
        /// Each field holds either its constructor sentinel or a value that passed its setter;
        /// nothing else writes them.
        /// </summary>
        private int InsightAggressionLevel;
        private String FileMD5Hash;
        private String FileSHA256Hash;
        private int FileDigitallySigned;
        private int ReportInsightInfo;
        private String SourceIP;
        private String SourceURL;

        public InsightOptions()
        {
            InsightAggressionLevel = -1;
            FileMD5Hash = "";
            FileSHA256Hash = "";
            FileDigitallySigned = -1;//1 means true, 0 means false
            ReportInsightInfo = -1;//1 means true, 0 means false
            SourceIP = "";
            SourceURL = "";
        }

        public String getFileMD5Hash()
        {
            return FileMD5Hash;
        }

        /// <summary>
        /// Checks length only, so any 32-character string is accepted, hex or not; a null argument
        /// throws NullReferenceException at Length.
        /// </summary>
        public bool setFileMD5Hash(String MD5Hash)
        {
            if (MD5Hash.Length != 32)
            {
                return false;
            }
            else
            {
                FileMD5Hash = MD5Hash;
                return true;
            }
        }
        
        public String getFileSHA256Hash()
        {
            return FileSHA256Hash;
        }

        /// <summary>
        /// Length-only check for exactly 64 characters, as in the MD5 setter.
        /// </summary>
        public bool setFileSHA256Hash(String SHA256Hash)
        {
            if (SHA256Hash.Length != 64)
            {
                return false;
            }
            else
            {
                FileSHA256Hash = SHA256Hash;
                return true;
            }
        }

        public int getInsightAggressionLevel()
        {
            return InsightAggressionLevel;
        }

        /// <summary>
        /// Only 1, 2 or 3 pass; 0, 4 or -1 return false and leave the current level, so the unset
        /// state cannot be restored here.
        /// </summary>
        public bool setInsightAggressionLevel(int AggressionLevel)
        {
            if ((AggressionLevel != 1) && (AggressionLevel != 2) && (AggressionLevel != 3))
            {
                return false;
            }
            else
            {
                InsightAggressionLevel = AggressionLevel;
                return true;
            }
        }

        public String getSourceURL()
        {
          return SourceURL;
        }

        public bool setSourceURL(String URL)
        {
            if (URL.Length > 730)
            {
                return false;
            }
            else if (URL.StartsWith("http://") || URL.StartsWith("https://") || URL.StartsWith("ftp://") || 
                     URL.StartsWith("www.")  || URL.StartsWith("ftp."))
            {
                SourceURL = URL;
                return true;
            }
            return false;
        }

        public String getSourceIP()
        {
            return SourceIP;
        }

        /// <summary>
        /// Checks only that the length is 7 to 39 inclusive; the text is not parsed as an address.
        /// </summary>
        public bool setSourceIP(String IP)
        {
            if ((IP.Length < 7) || (IP.Length > 39))
            {
                return false;
            }
            else
            {
                SourceIP = IP;
                return true;
            }
        }

        public int getIsFileDigitallySigned()
        {
            return FileDigitallySigned;
        }

        /// <summary>
        /// Accepts only 0 or 1, and setReportInsightInfo below applies the same rule.
        /// </summary>
        public bool setIsFileDigitallySigned(int DigitallySigned)
        {
            if ((DigitallySigned != 0) && (DigitallySigned != 1))
            {
                return false;
            }
            else
            {
                FileDigitallySigned = DigitallySigned;
                return true;
            }
        }

        public int getReportInsightInfo()
        {
            return ReportInsightInfo;
        }

        public bool setReportInsightInfo(int ReportInfo)
        {
            if ((ReportInfo != 0) && (ReportInfo != 1))
            {
                return false;
            }
            else
            {
                ReportInsightInfo = ReportInfo;
                return true;
            }
        }
        
        /// <summary>
        /// Provide the Insight Options fields as a String, all of which will be in Key-Value pair format. All Keys will be
        /// as per the below defined constants, and the Values will be next to them separated by '=' symbol. Different Key Value 
        /// Pairs will be separated within the string by ',' symbol. The Value fields are type of String.
        /// </summary>
        /// <returns>String - holds all Key Value pairs for Insight Options</returns>
        public String getInsightOptionInKeyValueStringFormat()
        {
            // Appends the pairs that are present in a fixed order (MD5, SHA256, aggression level,
            // URL, IP, signed flag, report flag), each followed by a comma; integers are converted
            // by concatenation. Example: aggression level 2 and report flag 1 give
            // InsightAggressionLevel=2,ReportInsightInfo=1, before the trim.
            String str = "";

            if (!FileMD5Hash.Equals(""))
            {
                str += strKeyMD5FileHash;
                str += FileMD5Hash;
                str += keyValueSeperatorChar;
            }
            if (!FileSHA256Hash.Equals(""))
            {
                str += strKeySHA256Hash;
                str += FileSHA256Hash;
                str += keyValueSeperatorChar;
            }
            if (InsightAggressionLevel != -1)
            {
                str += strKeyInsightAggressionLevel;
                str += InsightAggressionLevel;
                str += keyValueSeperatorChar;
            }
            if (!SourceURL.Equals(""))
            {
                str += strKeySourceURL;
                str += SourceURL;
                str += keyValueSeperatorChar;
            }
            if (!SourceIP.Equals(""))
            {
                str += strKeySourceIP;
                str += SourceIP;
                str += keyValueSeperatorChar;
            }
            if (FileDigitallySigned != -1)
            {
                str += strKeyIsDigitallySigned;
                str += FileDigitallySigned;
                str += keyValueSeperatorChar;
            }
            if (ReportInsightInfo != -1)
            {
                str += strKeyReportInsightInfo;
                str += ReportInsightInfo;
                str += keyValueSeperatorChar;
            }

            // Drops the single trailing comma; with nothing set, str stays empty and GetICAPHeader
            // then sends no Insight header.
            if (str.EndsWith(keyValueSeperatorChar))
            {
                str = str.Substring(0, str.Length - 1);
            }

            return str;

        }
    }
}
