namespace com.alvovio.scanengine.api
{
	/// <summary>
	/// Without arguments the server is the local host on port 1344.
	/// </summary>
	public class ScanEngineInfo 
	{
		public string defaultScanEngineIP = "127.0.0.1";
		public int defaultScanEnginePort = 1344;

        public string scanEngineIP; // the IP of the Alvovio Scan Engine
		public int scanEnginePort; // the port that Scan Engine is running in

		/// <summary>
		/// Create a instance of the class
		/// with the ScanEngine IP and port.
		/// </summary>
		public ScanEngineInfo()
		{
			scanEngineIP = defaultScanEngineIP;
			scanEnginePort = defaultScanEnginePort;
		}

		public ScanEngineInfo(string scEngIP, int scEngPort)
		{
			scanEngineIP = scEngIP;
			scanEnginePort = scEngPort;
		}
	}
}
