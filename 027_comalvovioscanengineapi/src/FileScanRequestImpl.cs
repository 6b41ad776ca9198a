using System;
using System.Collections.Generic;
using System.Text;

namespace com.alvovio.scanengine.api
{
	/// <summary>
	/// The constructor connects at once; Scan can then be called once, since it closes the
	/// connection.
	/// </summary>
	class FileScanRequestImpl : FileScanRequest
	{
		#region Private members
		private Connection conn;	// handle to connection	
		private List<ScanResult.ConnectionInfo> connTryInfo;	// List of connection try infos
		private bool extendedThreatInfo;
		private Policy fileScanPolicy;
		private InsightOptions insOpts; //Insight Options
		private bool disableInsightCall;
		#endregion

		/// <summary>
		/// Create an instance of file scan request
		/// </summary>
		/// <param name="scanEngines"></param>
		/// <param name="rdWrTimeout"></param>
		/// <param name="scIPRetryTime"></param>
		/// <param name="scanPolicy"></param>
		public FileScanRequestImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy)
		{
			conn = new Connection();
			connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, false);
			fileScanPolicy = scanPolicy;
			extendedThreatInfo = false;
			//Default with non Insight options. InsOpts = null will be sent
			insOpts = null;
			disableInsightCall = false;
		}

		/// <summary>
		/// Creates an instance of file scan request
		/// </summary>
		/// <param name="scanEngines"></param>
		/// <param name="rdWrTimeout"></param>
		/// <param name="scIPRetryTime"></param>
		/// <param name="scanPolicy"></param>
		/// <param name="getExtendedThreatInfo"></param>
		public FileScanRequestImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy, bool getExtendedThreatInfo)
		{
			conn = new Connection();
			connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, getExtendedThreatInfo);
			fileScanPolicy = scanPolicy;
			extendedThreatInfo = getExtendedThreatInfo;
			//Default with non Insight options. InsOpts = null will be sent
			insOpts = null;
            disableInsightCall = false;
		}


		// CTOR to be used with Insight related calls with disableInsightParam flag 
		public FileScanRequestImpl(List<ScanEngineInfo> scanEngines, int rdWrTimeout, int scIPRetryTime, Policy scanPolicy, bool disableInsightParam, InsightOptions insOptsParam)
		{
			conn = new Connection();
			// Insight requests always use the extended OPTIONS header.
			connTryInfo = conn.GetConnection(scanEngines, rdWrTimeout, scIPRetryTime, true);
			fileScanPolicy = scanPolicy;
			extendedThreatInfo = true;
			// This new object is overwritten or set to null on every path below.
			insOpts = new InsightOptions();
			disableInsightCall = disableInsightParam;
			if(disableInsightCall)
			{
			 insOpts = null; 
			 return;
			} 
			insOpts = insOptsParam;
		}


		/// <summary>
		/// Gets the scan result for the input file name.
		/// This method would perform the opration, with
		/// the policy defined with the xxScanPolicy.
		/// </summary>		
		/// <param name="fileToScan"></param>
		/// <returns></returns>
		public override ScanResult Scan(string fileToScan)
		{
			ScanResult scanResult;
			// The header is built before the null check, so it is built with a null host when no
			// server was reached.
			string icapHdr = ICAPProvider.GetICAPHeader(fileToScan, null, conn.successScanEngineIP, conn.successScanEnginePort, fileScanPolicy, "FILEMOD", "", extendedThreatInfo, disableInsightCall,insOpts);
    		
			try
			{
				//Check for any for errors occured while scanning
				//and throw error to the user if the user has not got connection
				if (conn.successScanEngineIP == null)
				{
					scanResult = new ScanResult();
					scanResult.connTriesInfo = connTryInfo;
					return scanResult;
				}
				else
				{
					//Writing the string to the server...
					conn.Write(Encoding.ASCII.GetBytes(icapHdr));				
					scanResult = conn.Read(extendedThreatInfo);

					// A report setting of 0 clears the insight definition versions read from the
					// reply.
					if (insOpts != null && insOpts.getReportInsightInfo() == 0)
					{
						scanResult.InsightCacheRevocationContentDate = "";
						scanResult.InsightCacheRevocationContentRev = "";
						scanResult.InsightSettingsContentDate = "";
						scanResult.InsightSettingsContentRev = "";
						scanResult.InsightSymVTContentDate = "";
						scanResult.InsightSymVTContentRev = "";
					}
					scanResult.connTriesInfo = connTryInfo;
					conn.Close();		//Close the Connection...naturally..Scanengine by default closes the connection
					return scanResult;
				}
			}
			catch (Exception e)
			{
				throw new ScanException(ErrorCode.ERR_RECIEVEING_RESPONSE.ToString(), e);
			}
		}
	}
}
