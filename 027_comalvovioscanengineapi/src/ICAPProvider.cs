/*
 * Builds the ASCII text of ICAP request headers and parses the version strings a scan server
 * returns. GetICAPHeader assembles the request line, the Host header and optional headers. For
 * RESPMOD-style methods it also adds an encapsulated HTTP request and response, and computes their
 * offsets. GetOptionHeader builds the OPTIONS probe that UtilityImpl sends first on the same
 * connection. getInsightDefDateRevision and GetRevisionDate split returned version strings into a
 * date and a revision.
 */
using System;
using System.IO;

namespace com.alvovio.scanengine.api
{
    class ICAPProvider
    {
        private const string colon = ":";
        public const string defaultFileName = "index.html";
        public const string CRLF = "\r\n";
        private const string CLRFCLRF = "\r\n\r\n";
        /// <summary>
        /// A CRLF, a zero-size chunk line and an empty line: the terminator of a chunked body, sent
        /// after the last data chunk.
        /// </summary>
        public const string endOfFileBytes = "\r\n0" + CLRFCLRF;
        private const string get = "GET /";
        private const string icap = " icap://";
        private const string hostHeader = "Host: ";
        private const string options = "OPTIONS";
        private const string fileMode = "FILEMOD";
        private const string resBody = ", res-body=";
        private const string xFilePath = "X-Filepath: ";
        private const string icapTail = " ICAP/1.0" + CRLF;
        private const string xClientHeader = "X-Client-IP: ";
        private const string symnRespAV = "/SYMCScanResp-AV";
        private const string symnRespExAV = "/SYMCScanRespEx-AV";
        private const string httpConclude = " HTTP/1.1" + CRLF;
        private const string httpResp = "HTTP/1.1 200 OK" + CRLF + CRLF;
        /// <summary>
        /// Paths that carry the scan policy name as the action value; the Ex form is used when
        /// extended threat info is requested.
        /// </summary>
        private const string symnRespAVAction = "/SYMCScanResp-AV?action=";
        private const string symnRespExAVAction = "/SYMCScanRespEx-AV?action=";

        /// <summary>
        /// Parts of the OPTIONS request line. GetICAPHeader also reuses Part2 and Part3 as the tail
        /// of its own request line under Policy.DEFAULT, whatever method it is given.
        /// </summary>
        private const string optionHeaderPart1 = "OPTIONS icap://";
        private const string optionHeaderPart2 = "/SYMCScanResp-AV ICAP/1.0" + CRLF;
        private const string optionHeaderPart3 = "/SYMCScanRespEx-AV ICAP/1.0" + CRLF;

        /// <summary>
        /// Declares that no body follows; the second CRLF ends the ICAP header block.
        /// </summary>
        private const string encapsulatedHeader = "Encapsulated: null-body=0" + CRLF + CRLF;
        public const string encapsulatedReqRes = "Encapsulated: req-hdr=0, res-hdr=";
        public const string encapsulated = "Encapsulated";
        /// <summary>
        /// ICAP/1.0 status-line prefixes and response header names; this class does not reference
        /// them itself.
        /// </summary>
        public const string clean = "ICAP/1.0 200";
        public const string contentClean = "ICAP/1.0 204";
        public const string infectedAndActionTaken = "ICAP/1.0 201";
        public const string unrepaired = "ICAP/1.0 205";
        public const string corrupt = "ICAP/1.0 403";
        public const string errorScanning = "ICAP/1.0 500";
        public const string fileAccessFail = "ICAP/1.0 502";
        public const string noLicense = "ICAP/1.0 539";
        public const string licenseProblem = "ICAP/1.0 558";
        public const string xVoilations = "X-Violations-Found:";
        public const string xDefinition = "X-Definition-Info:";
        public const string serverTooBusy = "ICAP/1.0 506";
        public const string badICAPHeader = "ICAP/1.0 400";

        public const string conKeepAlive = "Connection: keep-alive" + CRLF;
        public const string conClose = "Connection: close" + CRLF;
        public const string xInsightInfo       = "X-File-Insight-Info:";
        public const string xInsightCacheRevocContent = "X-Insight-Cache-Revocation-Content:";
        public const string xInsightSettingsContent = "X-Insight-Threshold-Setting-Content:";
        public const string xInsightsymVTContent = "X-Insight-symVT-Content:";

        private const string strKeyDisableInsightCall = "DisableInsightCall=";

        private const string xInsightInputInfoHeader = "X-Insight-Input-Info:";

        private const string NA = "NA";

        /// <summary>
        /// Appends in a fixed order: request line, Host with port, Connection: close unless the
        /// method is FILEMOD, X-Client-IP if xClientIP is non-empty, X-Insight-Input-Info if the
        /// Insight string is non-empty, X-Filepath for FILEMOD, then the Encapsulated part. Method
        /// names are compared case-sensitively, and icapMethod and xClientIP must not be null.
        /// </summary>
        public static String GetICAPHeader(String actualFileToBeScanned, String fileOnDisk, String scanEngIPAddress, int scanEngPort,
            Policy scanPolicy, string icapMethod, string xClientIP, bool bExtendedThreatInfo, bool disableInsightCall, InsightOptions insOptsParam)
        {
            String icapHeader;
            String r = null;//response header
            String b = null;
            // DEFAULT sends no action value; any other policy is appended by its enum name, so
            // SCANREPAIR gives ?action=SCANREPAIR.
            if (scanPolicy == Policy.DEFAULT)
            {
                if (bExtendedThreatInfo)
                {
                    b = icapMethod + icap + scanEngIPAddress + colon + scanEngPort + optionHeaderPart3;
                }
                else
                {
                    b = icapMethod + icap + scanEngIPAddress + colon + scanEngPort + optionHeaderPart2;
                }
            }
            else
            {
                if (bExtendedThreatInfo)
                {
                    b = icapMethod + icap + scanEngIPAddress + colon + scanEngPort + symnRespExAVAction + scanPolicy + icapTail;
                }
                else
                {
                    b = icapMethod + icap + scanEngIPAddress + colon + scanEngPort + symnRespAVAction + scanPolicy + icapTail;
                }
                
            }
            b = b + hostHeader + scanEngIPAddress + colon + scanEngPort + CRLF;

            if (!icapMethod.Equals(ICAPProvider.fileMode))
            {
                b = b + ICAPProvider.conClose;
            }

            if (xClientIP.Length != 0)
            {
                b = b + ICAPProvider.xClientHeader + xClientIP + CRLF;
            }

            string sTemp2 = "";
            sTemp2 = GetInsightOptionHeader(disableInsightCall, insOptsParam);
            if (!sTemp2.Equals(""))
            {
                b = b + ICAPProvider.xInsightInputInfoHeader + sTemp2 + CRLF;
            }

            if (icapMethod.Equals(ICAPProvider.fileMode))
            {
                b = b + ICAPProvider.xFilePath + Path.GetFullPath(actualFileToBeScanned) + CRLF;
            }

            // OPTIONS ends after the common headers and FILEMOD gets a null-body Encapsulated
            // line. Any other method, such as RESPMOD, gets the encapsulated HTTP pair.
            if (!icapMethod.Equals(ICAPProvider.options))
            {
                if (!icapMethod.Equals(ICAPProvider.fileMode))
                {
                    // Only the last path segment of fileOnDisk is named in the encapsulated GET
                    // line.
                    r = get + Path.GetFileName(fileOnDisk) + httpConclude;
                    r = r + hostHeader + scanEngIPAddress + CRLF;
                    r = r + CRLF;
                    string s = httpResp;
                    int iLength = r.Length;
                    int sLength = s.Length;
                    // Offsets are character counts, which equal byte counts under ASCII. Example:
                    // file a.txt and server scan1 give r = 21 + 13 + 2 = 36 characters and s = 19,
                    // so the header reads req-hdr=0, res-hdr=36, res-body=55.
                    b = b + encapsulatedReqRes + iLength + resBody + (iLength + sLength) + CLRFCLRF;
                    icapHeader = b + r + s;
                }
                else
                {
                    b = b + encapsulatedHeader;
                    icapHeader = b;
                }
            }
            else
            {
                icapHeader = b;
            }
            return icapHeader;
        }

        /// <summary>
        /// A connRequirement of "OPEN", matched case-sensitively, selects keep-alive and any other
        /// value selects close; the null-body Encapsulated line ends the header block.
        /// </summary>
        public static String GetOptionHeader(String scanServer, String port, String connRequirement)
        {
            String header;
            header = optionHeaderPart1 + scanServer + colon + port + optionHeaderPart2;
            header = header + hostHeader + scanServer + colon + port + CRLF;
            if(connRequirement.Equals("OPEN")){
            	header = header + conKeepAlive;
            }else{
            	header = header + conClose;
            }
            header = header + encapsulatedHeader;
            return header;
        }
        /// <summary>
        /// Same as the overload above, but targets the extended path when bExtendedThreatInfo is
        /// true.
        /// </summary>
        public static String GetOptionHeader(String scanServer, String port, String connRequirement, bool bExtendedThreatInfo)
        {
            String header = "";
            if(bExtendedThreatInfo) {
            	header = optionHeaderPart1 + scanServer + colon + port + optionHeaderPart3;
            } else {
            	header = optionHeaderPart1 + scanServer + colon + port + optionHeaderPart2;
            }
            
            header = header + hostHeader + scanServer + colon + port + CRLF;
            if(connRequirement.Equals("OPEN")){
            	header = header + conKeepAlive;
            }else{
            	header = header + conClose;
            }
            header = header + encapsulatedHeader;
            return header;
        }

        /// <summary>
        /// Disabling wins over any options and gives DisableInsightCall=1. Otherwise the result is
        /// the options' key-value string, or an empty string for null options, which makes
        /// GetICAPHeader omit the header.
        /// </summary>
        public static String GetInsightOptionHeader(bool disableInsightCall, InsightOptions insOptsParam) 
        {
            string headerStr = "";
            if(disableInsightCall)
	        {
                headerStr = strKeyDisableInsightCall+1;
	        }else if(insOptsParam != null)
	        {
                headerStr = insOptsParam.getInsightOptionInKeyValueStringFormat();
            }
        return headerStr;
        }

        /// <summary>
		/// CLS This function parses the Insight Content Version String which is obtained from the ICAP Response.
		/// @since SCSDK version 4.0
		/// </summary>
        /// <param name="DefinitionContentDateVerStr">version string i.e. 2015032405.116 (YearMonthDateRevision)</param>
        /// <param name="DefinitionName">In String format the Insight Config Definition Name i.e. X-File-Insight-Info: or X-Insight-Cache-Revocation-Content: 
		/// or X-Insight-Threshold-Setting-Content: or X-Insight-symVT-Content: etc</param>
        /// <param name="DefDate">to be updated by the function in the form of date </param>
        /// <param name="DefRevision">to be updated by the function in terms of Revision i.e. .116 in the above mentioned example</param>
        public static void getInsightDefDateRevision(string DefinitionContentDateVerStr, string DefinitionName, ref string DefDate, ref string DefRevision)
        {
            // DefinitionName is stripped by its length alone, so the string must start with it;
            // null keeps the whole string. After trimming, an empty value leaves DefDate and
            // DefRevision unchanged and 00000000.000 sets both to NA. Any other value needs a
            // YYYYMMDD date and a separator, and the revision is taken from index 9 on.
            string strSubDefDate = "";
            try
            {
                if (DefinitionName != null)
                {
                    strSubDefDate = DefinitionContentDateVerStr.Substring(DefinitionName.Length);
                }
                else
                {
                    strSubDefDate = DefinitionContentDateVerStr;
                }
                strSubDefDate = strSubDefDate.Trim();

                if (!strSubDefDate.Equals(""))
                {
                    if (strSubDefDate.Equals("00000000.000"))
                    {
                       DefDate = NA;
                       DefRevision = NA;
                    }
                    else
                    {
                        // Converting from String to Date because ScanResult has to be Infection Statistics compatible
                        DateTime dt = GetRevisionDate(strSubDefDate.Substring(0, 8));
                        // DateTime.ToString uses the current culture, so the text of DefDate
                        // varies with culture settings.
                        DefDate = dt.ToString();
                        DefRevision = strSubDefDate.Substring(9);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a short or non-digit string, becomes a ScanException; the
                // enum is concatenated as its name, not its number.
                throw new com.alvovio.scanengine.api.ScanException("Error while parsing Insight content date and revision " + com.alvovio.scanengine.api.ErrorCode.ERR_RECIEVEING_RESPONSE, e);
            }
        }

        /// <param name="isTagPart"></param>
        /// <returns> revision date </returns>
        public static DateTime GetRevisionDate(String isTagPart)
        {
            // Splits the first eight characters into a four-digit year, a two-digit month and a
            // two-digit day. Fewer than eight characters throws in Substring, and non-digits throw
            // FormatException. An impossible month or day throws in the DateTime constructor, and
            // the time part is midnight.
            String sDate = isTagPart.Substring(0, 8);
            int year = Int32.Parse(sDate.Substring(0,
                4));
            int month = Int32.Parse(sDate.Substring(
                4, 2));
            int day = Int32.Parse(sDate.Substring(
                6, 2));
            return new DateTime(year, month,
                day);
        }
    }
}
