/*
 * Defines abstract contracts for scanning a file in one call or as a stream, an internal
 * implementation that streams a file to an ICAP scan service over a Connection, and the ScanResult
 * types it returns. StreamScanRequestImpl connects in its constructor. Start then sends an OPTIONS
 * request, keeps the definition revision strings from the reply, and sends a RESPMOD header. Send
 * writes each block as a chunk, and Finish ends the body, reads the verdict, fills in revision
 * fields and closes the connection. The calls must come as Start, any number of Sends, then Finish
 * on one instance, because they share the connection and the strings read in Start. Each step
 * skips writing when the connection is not alive, and wraps any exception in a ScanException
 * carrying that step's error code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using com.alvovio.scanengine.api;

namespace com.alvovio.scanengine.api
{
    /// <summary>
    /// Contract for scanning a named file in a single call, with response content written to the
    /// given stream.
    /// </summary>
    public abstract class Utility
    {
        public abstract ScanResult StreamScanFile(string fileToScan, string fileNameOnDisk, Stream resultStream);
    }

    public abstract class FileScanRequest
    {
        public abstract ScanResult Scan(string fileToScan);
    }

    public abstract class StreamScanRequest
    {
        public abstract bool Start(string fileToScan, string fileNameOnDisk);
        public abstract bool Send(byte[] fileBytes);
        public abstract ScanResult Finish(Stream resultFile);
    }

    /// <summary>
    /// Holds one connection from construction to Finish, so each instance serves exactly one scan.
    /// </summary>
    internal class StreamScanRequestImpl : StreamScanRequest
    {
        const string NA = "NA";

        private Connection conn;
        private Policy fileScanPolicy;
        /// <summary>
        /// Record of the engines tried while connecting, attached unchanged to whatever result
        /// Finish returns.
        /// </summary>
        private List<ScanResult.ConnectionInfo> connTryInfo;
        private string revDefNDate;
        /// <summary>
        /// These three raw header values, like revDefNDate, stay empty until Start reads the
        /// OPTIONS reply, and Finish skips any that are still empty.
        /// </summary>
        private string revDefInsightCacheRev;
        private string revDefInsightSetting;
        private string revDefInsightSymVT;
        private bool extendedThreatInfo;
        private InsightOptions insOpts;
        private bool disableInsightCall;

        /// <summary>
        /// Connects immediately without extended threat information, so later headers use the plain
        /// OPTIONS variant.
        /// </summary>
        public StreamScanRequestImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy)
        {
            this.conn = new Connection();
            this.connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, false);
            this.fileScanPolicy = scanPolicy;
            this.extendedThreatInfo = false;
            this.insOpts = null;
            this.disableInsightCall = false;
            revDefNDate = "";
            revDefInsightCacheRev = "";
            revDefInsightSetting = "";
            revDefInsightSymVT = "";
        }

        /// <summary>
        /// The flag goes both to GetConnection and to the OPTIONS and RESPMOD headers built in
        /// Start.
        /// </summary>
        public StreamScanRequestImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy, bool bExtendedThreatInfo)
        {
            this.conn = new Connection();
            this.connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, bExtendedThreatInfo);
            this.fileScanPolicy = scanPolicy;
            this.extendedThreatInfo = bExtendedThreatInfo;
            this.insOpts = null;
            this.disableInsightCall = false;
            revDefNDate = "";
            revDefInsightCacheRev = "";
            revDefInsightSetting = "";
            revDefInsightSymVT = "";
        }

        /// <summary>
        /// Always asks for extended threat information. When Insight calls are disabled, insOpts
        /// ends up null, which in Finish leads to the Insight fields being filled from revisions
        /// rather than blanked.
        /// </summary>
        public StreamScanRequestImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy, bool disableInsightParam, InsightOptions insOptsParam)
        {
            this.conn = new Connection();
            this.connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, true);
            this.fileScanPolicy = scanPolicy;
            this.extendedThreatInfo = true;
            this.insOpts = new InsightOptions();
            this.disableInsightCall = disableInsightParam;
            if (this.disableInsightCall == true)
            {
                this.insOpts = null;
            }
            else
            {
                this.insOpts = insOptsParam;
            }
            revDefNDate = "";
            revDefInsightCacheRev = "";
            revDefInsightSetting = "";
            revDefInsightSymVT = "";
        }

        public override bool Start(string fileToScan, string fileNameOnDisk)
        {	bool	initStreamRequest = false;
            // A missing or empty on-disk name is replaced so the RESPMOD header always carries a
            // name.
            if (fileNameOnDisk == null || fileNameOnDisk.Length == 0) fileNameOnDisk = "index.html";
		
            try {
                // A dead connection returns false without writing anything, so callers must check
                // the result before calling Send.
                if(conn.IsAlive() == true)
                {
                    // send OPTIONS	request to SMS ICAP Service.
                    if( extendedThreatInfo == true ) {
                        conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(conn.successScanEngineIP, conn.successScanEnginePort.ToString(), "OPEN", true)));
                    }
                    else {
                        conn.Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(conn.successScanEngineIP, conn.successScanEnginePort.ToString(), "OPEN")));
                    }
						
                    // read options call response
                    conn.ReadOptions(ref revDefNDate, ref revDefInsightCacheRev, ref revDefInsightSetting, ref revDefInsightSymVT);

                    // send RESPMOD request to SMS ICAP Service.					     
                    string reqMOD = ICAPProvider.GetICAPHeader(fileToScan, fileNameOnDisk, conn.successScanEngineIP, conn.successScanEnginePort, fileScanPolicy,"RESPMOD","",extendedThreatInfo, disableInsightCall, insOpts);
                    conn.Write(Encoding.ASCII.GetBytes(reqMOD));

                    initStreamRequest = true;

                }
                else
                {
                    initStreamRequest = false;
                }
			
            }
            catch(Exception ex)
            {	
                throw new ScanException(ErrorCode.ERR_INITIALIZING_STREAM_REQUEST.ToString(), ex);
            }
		
            return initStreamRequest;
        }

        public override bool Send(byte[] fileBytes)
        {	
            bool sendData = false;
			
            try {
                if(conn.IsAlive() == true)
                {
                    // send chunk size
                    conn.Write(Encoding.ASCII.GetBytes(string.Format("{0:x}", fileBytes.Length).Trim()));
                    conn.Write(Encoding.ASCII.GetBytes("\r\n"));

                    // send file data
                    conn.Write(fileBytes);
					
                    conn.Write(Encoding.ASCII.GetBytes("\r\n"));
                    sendData = true;
                }
                else
                {
                    sendData = false;
                }
            }
            catch(Exception ex)
            {	
                throw new ScanException(ErrorCode.ERR_SENDING_FILE_SERVER.ToString(), ex);
            }
		

            return sendData;
        }

        public override ScanResult Finish(Stream resultFile)
        {	
            ScanResult scanResult; 
            String revDefInsightCacheRevContentDate = "";
            String revDefInsightCacheRevContentRev = "";
            try {
                if(conn.IsAlive() == true)
                {
                    // send end of request
                    conn.Write(Encoding.ASCII.GetBytes("\r\n"));
                    // After a blank line, the zero-size last chunk and its closing CRLF end the
                    // chunked body so the service can send its verdict.
                    conn.Write(Encoding.ASCII.GetBytes ( "\r\n0\r\n"+"\r\n"));
			
                    // read response either block/allow
                    scanResult = conn.Read(resultFile,fileScanPolicy);

                    // assign definition date as DateTime and revision number as int
                    if( revDefNDate != "")
                    {
                        // The first eight characters are parsed as the date, the character at
                        // index 8 is skipped, and the rest is the revision. For example, eight
                        // date characters, a separator and "003" give revision "003". A value
                        // shorter than nine characters throws here and surfaces as a
                        // ScanException.
                        scanResult.definitionDate = ICAPProvider.GetRevisionDate( revDefNDate.Substring(0,8));
                        scanResult.definitionRevisionNumber = revDefNDate.Substring(9);
                    }
                    // A report setting of 0 blanks every Insight field. A null insOpts, as when
                    // Insight is disabled, falls to the else branch instead.
                    if( insOpts != null && insOpts.getReportInsightInfo() == 0 )
                    {
                        scanResult.InsightCacheRevocationContentDate = "";
                        scanResult.InsightCacheRevocationContentRev = "";
                        scanResult.InsightSettingsContentDate = "";
                        scanResult.InsightSettingsContentRev = "";
                        scanResult.InsightSymVTContentDate = "";
                        scanResult.InsightSymVTContentRev = "";
                    }
                    else
                    {
                        if( revDefInsightCacheRev != "" )
                        {
                            // Splits the cache revocation header value into content date and
                            // revision, returned through the ref locals.
                            ICAPProvider.getInsightDefDateRevision( revDefInsightCacheRev,null, ref revDefInsightCacheRevContentDate, ref revDefInsightCacheRevContentRev);
                            scanResult.InsightCacheRevocationContentDate = revDefInsightCacheRevContentDate;
                            scanResult.InsightCacheRevocationContentRev = revDefInsightCacheRevContentRev;
                        }
                        // Settings and SymVT fields are parsed from the cache revocation value;
                        // only the presence of their own header decides whether they are set.
                        if( revDefInsightSetting != "" )
                        {
                            //Currently we get same value for all 
                            ICAPProvider.getInsightDefDateRevision( revDefInsightCacheRev,null, ref revDefInsightCacheRevContentDate, ref revDefInsightCacheRevContentRev);
                            scanResult.InsightSettingsContentDate = revDefInsightCacheRevContentDate;
                            scanResult.InsightSettingsContentRev = revDefInsightCacheRevContentRev;
                        }
                        if( revDefInsightSymVT != "" )
                        { 
                            //Currently we get same value for all 
                            ICAPProvider.getInsightDefDateRevision( revDefInsightCacheRev,null, ref revDefInsightCacheRevContentDate, ref revDefInsightCacheRevContentRev);
                            scanResult.InsightSymVTContentDate = revDefInsightCacheRevContentDate;
                            scanResult.InsightSymVTContentRev = revDefInsightCacheRevContentRev;
                        }
                    }
                    
                    //Add the connection information to the scan result
                    scanResult.connTriesInfo = this.connTryInfo;

                    // close connection
                    conn.Close();
                }
                else
                {
                    // With no live connection, a default result is returned: CLEAN, zero
                    // infections, no threats. Only connTriesInfo tells it apart from a real clean
                    // verdict.
                    scanResult = new ScanResult();
                    scanResult.connTriesInfo = this.connTryInfo;
                }
            }
            catch(Exception ex)
            {	
                // Errors from writing, reading or parsing revisions all map to this one error
                // code.
                throw new ScanException(ErrorCode.ERR_RECIEVEING_RESPONSE.ToString(),ex);
            }
			
            return scanResult;
        }
    } // StreamScanRequestImpl

    /// <summary>
    /// Filled by Finish. Starts as a clean result with empty lists, so a result with no threats
    /// reads as clean.
    /// </summary>
    public class ScanResult
    {
        public List<ThreatInfo> threat;
        public FileScanStatus fileStatus;
        public int totalInfection;
        public List<ConnectionInfo> connTriesInfo;
        public DateTime definitionDate;
        public string definitionRevisionNumber ;
        /// <summary>
        /// The Insight fields are not set by the constructor, so they stay null unless Finish
        /// assigns them.
        /// </summary>
        public string InsightCacheRevocationContentDate ;
        public string InsightCacheRevocationContentRev ;
        public string InsightSettingsContentDate ;
        public string InsightSettingsContentRev ;
        public string InsightSymVTContentDate ;
        public string InsightSymVTContentRev ;

        public ScanResult()
        {
            threat = new List<ThreatInfo>();
            connTriesInfo = new List<ConnectionInfo>();
            fileStatus = FileScanStatus.CLEAN;
            totalInfection = 0;
            // Equals DateTime.MinValue and stays so when the OPTIONS reply carried no definition
            // revision.
            definitionDate = new DateTime();
            definitionRevisionNumber = "";
        }

        public class ThreatInfo
        {
            public string fileName;
            public string violationName;
            public string threatCategory;
            public string violationId;
            public string disposition;
            public string unscannable;

            public ThreatInfo()
            {
                fileName = "";
                violationName = "";
                threatCategory = "";
                violationId = "";
                disposition = "";
                unscannable = "";
            }
        } // ThreatInfo

        /// <summary>
        /// Extended threat details. extraThreatInfo is not set in the constructor, so it keeps the
        /// bool default of false.
        /// </summary>
        public class ThreatInfoEx : ThreatInfo
        {
            public string uberCategories;
            public string subCategoryID;
            public string subCategoryDescription;
            public string cumulativeRiskRating;
            public string performanceImpact;
            public string privacyImpact;
            public string easeOfRemoval;
            public string stealth;
            public bool extraThreatInfo;
            public int InsightResult;
            public string FileReputation;
            public string FileAge;
            public string FilePrevalence;
            public string FileType;
            public string FileSHA256;
            public bool insightInfo;
     
            public ThreatInfoEx()
            {
                uberCategories = "";
                subCategoryID = "";
                subCategoryDescription = "";
                cumulativeRiskRating = "";
                performanceImpact = "";
                privacyImpact = "";
                easeOfRemoval = "";
                stealth = "";
                InsightResult = 0;
                FileReputation = "";
                FileAge = "";
                FilePrevalence = "";
                FileType = "";
                FileSHA256 = "";
                insightInfo = false;
            }
      
        }//ThreatInfoEx


        /// <summary>
        /// One connection attempt. It defaults to CONNECTED with an empty host and port 0 until the
        /// connecting code overwrites it.
        /// </summary>
        public class ConnectionInfo
        {
            public string scanHost;
            public int port;
            public ErrorCode problemEncountered;

            public ConnectionInfo()
            {
                scanHost = "";
                port = 0;
                problemEncountered = ErrorCode.CONNECTED;
            }
        } // ConnectionInfo
    }// ScanResult
} // namespace API
