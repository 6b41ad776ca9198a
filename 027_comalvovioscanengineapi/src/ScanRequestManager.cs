using System.Collections.Generic;

namespace com.alvovio.scanengine.api
{
	/// <summary>
	/// Stores the server list and timeouts; each Create call opens a new connection straight away
	/// with these settings.
	/// </summary>
	public class ScanRequestManager
	{
		/// <summary>
		/// Both timeout and retry default are in milliseconds, but the retry time is compared with
		/// seconds in Connection.GetConnection.
		/// </summary>
		const int DEFAULT_TIME = 2000;

		#region Private Members
		private List<ScanEngineInfo> listOfScanEngines;			// list of ScanEngine Ips
		private int socReadWriteTimeout;						// socket read/write timeout property
		private int scIPRetryTime;								// scan engine Ip retry time property
		#endregion

		/// <summary>
		/// Create an instance of object manager.
		/// By default each of the socket timeout and ScanEngine
		/// retry time is set to 2000 milliseconds.
		/// </summary>
		public ScanRequestManager()
		{
			listOfScanEngines = new List<ScanEngineInfo>();
			socReadWriteTimeout = DEFAULT_TIME;
			scIPRetryTime = DEFAULT_TIME;
		}

		/// <summary>
		/// Pass the scanEngines,(overridden) socket timeout values & (overridden) scan engine retry time.
		/// to the object manager.
		/// </summary>
		/// <param name="scanEngines"></param>
		/// <param name="readWriteTimeout"></param>
		/// <param name="ipRetryTime"></param>
		public void PrepareForScan(List<ScanEngineInfo> scanEngines, int readWriteTimeout, int ipRetryTime)
		{
			// The list is kept by reference, so later changes by the caller show up in requests
			// created afterwards.
			listOfScanEngines = scanEngines;
			socReadWriteTimeout = readWriteTimeout;
			scIPRetryTime = ipRetryTime;
		}

		/// <summary>
		/// Creates an instance of scan request. Pass this instance to the Scan(string fileToScan)
		/// of the FileScan class. This method would return back the Scan Result.
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <returns></returns>
		public FileScanRequest CreateFileScanRequest(Policy scanPolicy)
		{
			return new FileScanRequestImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy);
		}

		/// <summary>
		/// Creates an instance of scan. Pass this instance to the Scan(byte[] stream, int streamSize, Stream resultStream)
		/// of the StreamScan class. This method would return back the Scan Result.
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <returns></returns>
		public StreamScanRequest CreateStreamScanRequest(Policy scanPolicy)
		{
			return new StreamScanRequestImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy);
		}

		/// <summary>
		/// Creates an instance of stream scan. Pass this instance to the
		/// LocalStreamScan(byte[] stream, int streamLength) of the LocalStreamScan class.
		/// This method would return back the Scan Result.
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <returns></returns>
		public Utility CreateLocalStreamScanRequest(Policy scanPolicy)
		{
			return new UtilityImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy);
		}

		/// <summary>
		/// Creates a scan request with the extendedThreatInfo flag which decides whether
		/// to return the extended threat information.
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <param name="getExtendedThreatInfo"></param>
		/// <returns></returns>
		public FileScanRequest CreateFileScanRequest(Policy scanPolicy, bool getExtendedThreatInfo)
		{
			return new FileScanRequestImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy, getExtendedThreatInfo);
		}

		/// <summary>
		/// Creates a scan request with extendedThreatInfo flag which decides whether to
		/// return extended threat information.
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <param name="getExtendedThreatInfo"></param>
		/// <returns></returns>
		public StreamScanRequest CreateStreamScanRequest(Policy scanPolicy, bool getExtendedThreatInfo)
		{
			return new StreamScanRequestImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy, getExtendedThreatInfo);
		}

		/// <summary>
		/// Creates a stream scan request with the extendedThreatInfo flag which
		/// decides whether to return the extended threat info.
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <param name="getExtendedThreatInfo"></param>
		/// <returns></returns>
		public Utility CreateLocalStreamScanRequest(Policy scanPolicy, bool getExtendedThreatInfo)
		{
			return new UtilityImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy, getExtendedThreatInfo);
		}

		/// <summary>
		/// Creates a scan request with the disableInsightParam flag which decides whether to
		/// disable the insight call and with insOptsParam which specifies the insight options  
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <param name="disableInsightParam"></param>
		/// <param name="insOptsParam"></param>
		/// <returns></returns>
		public FileScanRequest CreateFileScanRequest(Policy scanPolicy, bool disableInsightCall,InsightOptions insOptsParam)
		{
			// Insight overloads always ask for extended threat info; the flag disables insight by
			// sending no options.
			return new FileScanRequestImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy,disableInsightCall,insOptsParam);
		}
		/// <summary>
		/// Creates a scan request with the disableInsightParam flag which decides whether to
		/// disable the insight call and with insOptsParam which specifies the insight options  
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <param name="disableInsightParam"></param>
		/// <param name="insOptsParam"></param>
		/// <returns></returns>
		public StreamScanRequest CreateStreamScanRequest(Policy scanPolicy, bool disableInsightCall,InsightOptions insOptsParam)
		{
			return new StreamScanRequestImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy,disableInsightCall,insOptsParam);
		}

		/// <summary>
		/// Creates a scan request with the disableInsightParam flag which decides whether to
		/// disable the insight call and with insOptsParam which specifies the insight options  
		/// </summary>
		/// <param name="scanPolicy"></param>
		/// <param name="disableInsightParam"></param>
		/// <param name="insOptsParam"></param>
		/// <returns></returns>
		public Utility CreateLocalStreamScanRequest(Policy scanPolicy, bool disableInsightCall,InsightOptions insOptsParam)
		{
			return new UtilityImpl(listOfScanEngines, socReadWriteTimeout, scIPRetryTime, scanPolicy,disableInsightCall,insOptsParam);
		}
	}
}
