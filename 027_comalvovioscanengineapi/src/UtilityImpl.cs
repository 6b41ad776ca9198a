/*
 * Scans one local file against a scan server over a single ICAP connection. A constructor opens
 * the connection through Connection.GetConnection and keeps the policy, the extended-threat flag
 * and the Insight settings for header building. StreamScanFile sends a keep-alive OPTIONS probe
 * and reads definition and Insight version strings from the reply. It then sends the RESPMOD
 * header from ICAPProvider.GetICAPHeader and streams the file as hex-sized chunks. Finally it
 * reads the ScanResult, fills its definition and Insight fields, and closes the connection. Both
 * return paths attach the constructor's list of connection attempts.
 */
using System;
using System.IO;
using System.Collections.Generic;//for lists
using System.Collections;//for iteratore
using System.Text;

namespace com.alvovio.scanengine.api
{
    /// <summary>
    /// This class implements the ICAP related functionalaity.
    /// This is the internal utility class primarily accessed from Utility class.
    /// </summary>
    class UtilityImpl : Utility
    {
        /// <summary>
        /// StreamScanFile reads successScanEngineIP and successScanEnginePort from it and closes it
        /// at the end of a connected scan.
        /// </summary>
        private Connection conn = null;
        private Policy fileScanPolicy = Policy.SCAN;
        /// <summary>
        /// Connection attempts recorded by GetConnection, attached to each ScanResult that is
        /// returned.
        /// </summary>
        private List<ScanResult.ConnectionInfo> connTryInfo = null;
        private bool extendedThreatInfo = false;
        private InsightOptions insOpts = null;
        private const string NA = "NA";
        private bool disableInsightCall = false;

        /// <summary>
        /// No extended threat info and no Insight header: a null insOpts with disableInsightCall
        /// false makes the Insight string empty.
        /// </summary>
        public UtilityImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy)
        {
            conn = new Connection();
            connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, false);
            fileScanPolicy = scanPolicy;
            extendedThreatInfo = false;
            insOpts = null;
            disableInsightCall = false;
        }

        /// <summary>
        /// bExtendedThreatInfo is passed to GetConnection and also kept for header building.
        /// </summary>
        public UtilityImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy, bool bExtendedThreatInfo)
        {
            conn = new Connection();
            connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, bExtendedThreatInfo);
            fileScanPolicy = scanPolicy;
            extendedThreatInfo = bExtendedThreatInfo;
            insOpts = null;
            disableInsightCall = false;
        }

        /// <summary>
        /// Always enables extended threat info. A true disableInsightParam drops the options, so
        /// the scan header carries DisableInsightCall=1; otherwise insOptsParam, possibly null, is
        /// used as given.
        /// </summary>
        public UtilityImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy, bool disableInsightParam, 
            InsightOptions insOptsParam)
        {
            conn = new Connection();
            //Insight parameter is valid only when Extended threat information is enabled. So this will be anyway true
            connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, true);
            fileScanPolicy = scanPolicy;
            extendedThreatInfo = true;
            insOpts = new InsightOptions();
            disableInsightCall = disableInsightParam;
            if(disableInsightCall)
            {
                insOpts = null;
            }else{
                insOpts = insOptsParam;
            }

            
        }

        /// <summary>
        /// fileToScan is read from disk, while fileNameOnDisk only names the file in the
        /// encapsulated GET line. Exceptions inside the try are rethrown as ScanException with the
        /// message ERR_SCAN_FAILED.
        /// </summary>
        public override ScanResult StreamScanFile(String fileToScan, String fileNameOnDisk, Stream resultStream)
        {
            int bytesRead;
            byte[] inputBuffer = new byte[512];
            string InsightCacheRevocContentDate = "";
            string InsightCacheRevocContentRev = "";
            string InsightSettingsContentDate = "";
            string InsightSettingsContentRev = "";
            string InsightSymVTContentDate = "";
            string InsightSymVTContentRev = "";

            ScanResult sr = null;

            // Length is read before the try, so a missing file throws FileNotFoundException
            // directly rather than ScanException.
            FileInfo file = new FileInfo(fileToScan);

            long remainingToSend = file.Length;
            
            try
            {
                using (FileStream fileInputStream = new FileStream(fileToScan, FileMode.Open, FileAccess.Read))
                {
                    using (BinaryReader bufReader = new BinaryReader(fileInputStream))
                    {
                        if (fileNameOnDisk == null || fileNameOnDisk.Length == 0)
                        {
                            fileNameOnDisk = ICAPProvider.defaultFileName;
                        }
                        string icapHeader = ICAPProvider.GetICAPHeader(fileToScan
                            , fileNameOnDisk, conn.successScanEngineIP,
                            conn.successScanEnginePort, fileScanPolicy, "RESPMOD", "", extendedThreatInfo, disableInsightCall, insOpts);

                        // A null server IP means no connection was made; the else branch returns
                        // an empty ScanResult carrying only the attempt list.
                        if (conn.successScanEngineIP != null)
                        {
                            // The keep-alive OPTIONS probe goes first, and ReadOptions is called
                            // before the scan header is written on the same connection.
                            if (extendedThreatInfo)
                            {
                                conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(conn.successScanEngineIP, conn.successScanEnginePort.ToString(), "OPEN", true)));
                            }
                            else
                            {
                                conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(conn.successScanEngineIP, conn.successScanEnginePort.ToString(), "OPEN")));
                            }//scan over stream
                            string sDefinitionStr = "";
                            string xInsightCacheRevocStr = "";//X-Insight-Cache-Revocation-Content:";
                            string xInsightSettingsStr = "";//X-Insight-Threshold-Setting-Content:";
                            string xInsightsymVTStr = "";//X-Insight-symVT-Content:";
                            conn.ReadOptions(ref sDefinitionStr, ref xInsightCacheRevocStr, ref xInsightSettingsStr, ref xInsightsymVTStr);

                            conn.Write(Encoding.ASCII.GetBytes(icapHeader));

                            long remBufRead = remainingToSend;
                            int localInputBufferLength = inputBuffer.Length;
                            // Each pass reads at most 512 bytes and writes the hex size, CRLF, the
                            // data, then CRLF. Example: a 1300-byte file gives chunks of 512
                            // (200), 512 (200) and 276 (114).
                            while (remBufRead > 0)
                            {
                                if (remBufRead >= localInputBufferLength)
                                {
                                    localInputBufferLength = inputBuffer.Length;
                                }
                                else
                                {
                                    localInputBufferLength = Convert.ToInt32(remBufRead);
                                }

                                inputBuffer = new byte[localInputBufferLength];
                                //read may not be successful for requested number of bytes
                                bytesRead = bufReader.Read(inputBuffer, 0, localInputBufferLength);

                                // Trimming CRLF leaves an empty string, so this writes only the
                                // hex size; the next Write adds the line break.
                                conn.Write(Encoding.ASCII.GetBytes(string.Format("{0:x}",
                                   inputBuffer.Length).Trim() + ICAPProvider.CRLF.Trim()));
                                conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.CRLF));
                                conn.Write(inputBuffer);
                                conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.CRLF));
                                // Progress counts the bytes actually read, so a short read leaves
                                // the rest for later passes.
                                remBufRead = remBufRead - bytesRead;
                            }
                            // A closing CRLF, then the zero-size chunk that ends the body.
                            conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.CRLF));
                            conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.endOfFileBytes));

                            sr = conn.Read(resultStream, fileScanPolicy);
                            if (sDefinitionStr.Length != 0)
                            {
                                // The first eight characters are the date and index 9 onward is
                                // the revision; a string shorter than nine characters throws and
                                // ends as ScanException.
                                sr.definitionDate = ICAPProvider.GetRevisionDate(sDefinitionStr.Substring(0, 8));
                                sr.definitionRevisionNumber = sDefinitionStr.Substring(9);
                            }

							// A report flag of 0 blanks all six Insight fields; an unset flag, a
							// flag of 1 or a null insOpts parses whichever version strings
							// arrived.
							if ((insOpts != null) && (insOpts.getReportInsightInfo() == 0))
							{
								sr.InsightCacheRevocationContentDate = "";
								sr.InsightCacheRevocationContentRev = "";
								sr.InsightSettingsContentDate = "";
								sr.InsightSettingsContentRev = "";
								sr.InsightSymVTContentDate = "";
								sr.InsightSymVTContentRev = "";
							}
							else
							{
								if (xInsightCacheRevocStr.Length != 0)
								{
									// A null DefinitionName parses the whole string without
									// removing a prefix.
									ICAPProvider.getInsightDefDateRevision(xInsightCacheRevocStr, null, ref InsightCacheRevocContentDate, ref InsightCacheRevocContentRev);
									sr.InsightCacheRevocationContentDate = InsightCacheRevocContentDate;
									sr.InsightCacheRevocationContentRev = InsightCacheRevocContentRev;
								}

								if (xInsightSettingsStr.Length != 0)
								{
									ICAPProvider.getInsightDefDateRevision(xInsightSettingsStr, null, ref InsightSettingsContentDate, ref InsightSettingsContentRev);
									sr.InsightSettingsContentDate = InsightSettingsContentDate;
									sr.InsightSettingsContentRev = InsightSettingsContentRev;
								}

								if (xInsightsymVTStr.Length != 0)
								{
									ICAPProvider.getInsightDefDateRevision(xInsightsymVTStr, null, ref InsightSymVTContentDate, ref InsightSymVTContentRev);
									sr.InsightSymVTContentDate = InsightSymVTContentDate;
									sr.InsightSymVTContentRev = InsightSymVTContentRev;
								}
							}

                            sr.connTriesInfo = connTryInfo;

                        }
                        else
                        {
                            sr = new ScanResult();
                            sr.connTriesInfo = connTryInfo;
                            return sr;
                        }
                        // Reached only on the connected path; an exception skips it.
                        conn.Close();
                    }
                }
            }
            catch (Exception e)
            {
                throw new ScanException(ErrorCode.ERR_SCAN_FAILED.ToString(), e);
            }
            return sr;
        }
    }
}
