using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Collections;
using System.Timers;
using System.Collections.Specialized;

namespace com.alvovio.scanengine.api
{
	/// <summary>
	/// Holds one socket to a scan server; GetConnection must succeed before Write, Read,
	/// ReadOptions, IsAlive or Close, since they all use soc.
	/// </summary>
	class Connection
	{

		private Socket soc;		
		const int BUFF_SIZE = 1024;
		const int MAX_CONNECTION_TRIES = 5;

		// error messages for opening malformed or encrypted zips
		const string malformed_violation = "Malformed container violation";
		const string malformed_deleted = "Malformed container deleted";
		const string encrypted_violation = "Encrypted container violation";
		const string encrypted_deleted = "Encrypted container deleted";

		public string successScanEngineIP;
		public int successScanEnginePort;

		/// <summary>
		/// It would connect to ScanEngine.
		/// In case of fail over it would provide another
		/// <param name="scanEngineServers"> List of ScanEngine ip.
		/// </param>
		/// <param name="socketReadWriteTimeout"> read/write timeout.
		/// <param name="scIPRetryTime"> wait till time the same ip to reconnect in case of fail over.
		/// <param name="extendedThreatInfo"> true if the connection is requested using the extended scan apis.
		/// </param>
		/// </summary>
		public List<ScanResult.ConnectionInfo> GetConnection(List<ScanEngineInfo> scanEngineServers, int readWriteTimeout, int scIPRetryTime, bool bExtendedThreatInfo)
		{
			ScanEngineInfo scanEngineInfo;
			int i = 0;
			List<ScanResult.ConnectionInfo> connTriesInfo = new List<ScanResult.ConnectionInfo>();
			Random serverIndex = new Random();
			Hashtable connectionTryList = new Hashtable();

			NameValueCollection ipTimeInfo = new NameValueCollection();
		    ScanResult.ConnectionInfo badIPConnInfo;			

		    // Each pass picks a server at random, so the same server can be picked again and
		    // another never tried; skipped picks still use up one of the five tries.
		    while(i < MAX_CONNECTION_TRIES)
		    {
		    	badIPConnInfo = new ScanResult.ConnectionInfo();

		    	//Increment connection try count
		    	i++; 

		    	// Get the index of the IP to connect
			  	int ScanEngineIndex = serverIndex.Next(0, scanEngineServers.Count);

			  	// elapsed time.
				string[] values = ipTimeInfo.GetValues(""+ScanEngineIndex);

				// Per server index the collection holds pairs of values, time then flag, and a
				// later failure appends another pair, so values[0] and values[1] are always from
				// the first recorded failure.
				if (values != null) 
				{
					// Get the start stored and current time.
					DateTime start = DateTime.Parse(values[0]);
					// duration.Seconds is only the seconds part of the span (0 to 59), not the
					// total, so a span of 1 minute 5 seconds counts as 5.
					DateTime stop = DateTime.Now;
					TimeSpan duration = stop.Subtract(start);

					// if the IP had failed before( failed == true ) and the elapsed time is less
					// than the IP_RETRY_TIME (wait without using this IP)
					// then get another IP to connect to 
					if( values[1].Trim().Equals("false".Trim()) )
				    	continue;
				    else if( duration.Seconds <= scIPRetryTime )
						continue;
				}		  		  
				// If the index lookup or the constructor throws before oCs is set, the catch
				// blocks call Close on null.
				TcpClient oCs = null;				
				try
				{
                    ScanEngineInfo oSc = scanEngineServers[ScanEngineIndex];

                    // Set IP Address and Port of the Scanning Server......
					badIPConnInfo.scanHost = oSc.scanEngineIP;
					badIPConnInfo.port = oSc.scanEnginePort;
					oCs = new TcpClient();
					// A FormatException here marks the server "false" so it is skipped for all
					// remaining tries, while a SocketException or 506 marks it "true" so it is
					// retried after scIPRetryTime seconds.
					oCs.Connect(oSc.scanEngineIP,oSc.scanEnginePort); //attempting connection 
  					soc = oCs.Client;	//returning the connection 						
					
					//Writing the OPTION Header to Check whether the SCANEngine is busy						
					if( bExtendedThreatInfo==true )
					{
						 Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(oSc.scanEngineIP, oSc.scanEnginePort.ToString(), "OPEN", true)));						
					}
					else
					{
						Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(oSc.scanEngineIP, oSc.scanEnginePort.ToString(), "OPEN")));
					}
					string response = "";
					Stream str = new NetworkStream(soc);
					using (StreamReader sr = new StreamReader(str))
					{
				    	if (sr != null)
						{
							// Only the status line of the OPTIONS reply is read; the rest stays in
							// the socket for the next read.
							response = sr.ReadLine();
							// check whether the response has a 506 code indicating server too busy!
							if (response != null && response.StartsWith("ICAP/1.0 506")) 
							{
								// Two Adds under one key keep time and flag together as values[0]
								// and values[1].
								ipTimeInfo.Add(ScanEngineIndex.ToString(), DateTime.Now.ToString());
								ipTimeInfo.Add(ScanEngineIndex.ToString(), "true");

								badIPConnInfo.problemEncountered =  ErrorCode.ERR_SERVER_TOO_BUSY_ERROR;

								// One entry per host: a later try on the same host replaces the
								// earlier one, so the result list has at most one outcome per
								// host.
								if (connectionTryList.ContainsKey(badIPConnInfo.scanHost)) {
									connectionTryList.Remove(badIPConnInfo.scanHost);
									connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
								} else {
									connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
								}
							} 
							else 
							{
								// successScanEngineIP stays null until this point; callers test it
								// for null to learn that no server was reached.
								successScanEngineIP = oSc.scanEngineIP;
								successScanEnginePort = oSc.scanEnginePort;

								// set read write timeouts. By default if it is not set it 
								// waits indefinitely.
						  		soc.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, readWriteTimeout);
						  		soc.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, readWriteTimeout);

								// Return the connection made
							    badIPConnInfo.problemEncountered = ErrorCode.ERR_SUCCESSFUL_CONN;						

								if (connectionTryList.ContainsKey(badIPConnInfo.scanHost)) {
									connectionTryList.Remove(badIPConnInfo.scanHost);
									connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
								} else {
									connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
								}

								// copy all the rest connection try infos
								foreach (DictionaryEntry kvp in connectionTryList) 
								{
									ScanResult.ConnectionInfo tempBadIPConnInfo = (ScanResult.ConnectionInfo)kvp.Value;
									connTriesInfo.Add(tempBadIPConnInfo);
								}
								connectionTryList.Clear();
								return connTriesInfo;
							}
						}
					}					
					oCs.Close();
				}
				catch (FormatException) 
				{
					// Bad IP so make it false and also close the socket and clear OC.
					oCs.Close();

					ipTimeInfo.Add(ScanEngineIndex.ToString(), DateTime.Now.ToString());
					ipTimeInfo.Add(ScanEngineIndex.ToString(), "false");

					badIPConnInfo.problemEncountered = ErrorCode.ERR_INVALID_HOST_ERROR;

					if (connectionTryList.ContainsKey(badIPConnInfo.scanHost)) {
						connectionTryList.Remove(badIPConnInfo.scanHost);
						connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
					} else {
						connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
					}
				} 				
				catch (SocketException) 
				{
					// close the socket on a bad connection
					oCs.Close();

					// If the IP is fine but the connection could not be established then set failed.
					ipTimeInfo.Add(ScanEngineIndex.ToString(), DateTime.Now.ToString());
					ipTimeInfo.Add(ScanEngineIndex.ToString(), "true");

					badIPConnInfo.problemEncountered =  ErrorCode.ERR_SOCKET_ERROR;

					if (connectionTryList.ContainsKey(badIPConnInfo.scanHost)) {
						connectionTryList.Remove(badIPConnInfo.scanHost);
						connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
					} else {
						connectionTryList.Add(badIPConnInfo.scanHost, badIPConnInfo);
					}
				}	
		  	}

		  	// copy all the rest connection try infos
			foreach (DictionaryEntry kvp in connectionTryList) 
			{
				ScanResult.ConnectionInfo tempBadIPConnInfo = (ScanResult.ConnectionInfo)kvp.Value;
				connTriesInfo.Add(tempBadIPConnInfo);
			}
			connectionTryList.Clear();
		    // Reaching here means no connection was made in five tries; successScanEngineIP is
		    // still null and the list holds only failures, empty if every pick was skipped.
		    return connTriesInfo;
		}


		// Write 
		public void Write(byte[] scanRequest)
		{			
			soc.Send(scanRequest);			
		}


		/// <summary>
		/// Read the response as a byte stream
		/// </summary>		
		/// <param name="extendedThreatInfo"> true if the connection is requested using the extended scan apis.
		/// </param>
		/// <returns></returns>
		public ScanResult Read(bool extendedThreatInfo)
		{			
						
			
			string line;
			char[] sp = {':'};
			ScanResult scanResult = null;
			string definitionInfo = "";
			string date = "";
			string revision = "";

			// RemoteEndPoint text of an IPv4 end point splits on ':' into address and port.
			string[] remoteInfo = soc.RemoteEndPoint.ToString().Split(sp);
			Stream stream = new NetworkStream(soc);
			ArrayList response = new ArrayList();			

			try
			{
				using (StreamReader sr = new StreamReader(stream))
				{
		 			if (sr != null)
					{
						//scan engine will send CRLF at the end of the response
						//taking the response upto the first CRLFCRLF
						//So string parsing is avoided which was causing some issues when 
						//the scan result message also contained CRLFCRLF
						while ((line = sr.ReadLine()).Length != 0)
						{
							response.Add(line);
						}

						scanResult = ParseHeader(response);

						// If the response is for a bad ICAP request then reply should not be
						// sent to ScanEngine as it neglects the bad ICAP request
						if(scanResult.fileStatus != FileScanStatus.BAD_ICAP_REQUEST)
						{
			  				//Closing the connection after parsing the result
			  				if( extendedThreatInfo == true )
			  				{
								Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(remoteInfo[0], remoteInfo[1], "CLOSE", true)));
			  				}
			  				else
			  				{
								Write(Encoding.ASCII.GetBytes(ICAPProvider.GetOptionHeader(remoteInfo[0], remoteInfo[1], "CLOSE")));
			  				}

							while ((line = sr.ReadLine()).Length != 0)
							{
								if (line.StartsWith("X-Definition-Info:"))
								{
									// 19 is the length of "X-Definition-Info:" plus the following
									// space; the value is then read as 8 characters of date, one
									// separator and the revision.
									definitionInfo = line.Substring(19);					
									definitionInfo = definitionInfo.Trim();
									scanResult.definitionDate = ICAPProvider.GetRevisionDate(definitionInfo.Substring(0,8));
									scanResult.definitionRevisionNumber = definitionInfo.Substring(9);
								}
								
								if (line.StartsWith("X-Insight-Cache-Revocation-Content:"))
								{					
									ICAPProvider.getInsightDefDateRevision(line, "X-Insight-Cache-Revocation-Content:", 
									ref date, ref revision);
									scanResult.InsightCacheRevocationContentDate = date;
									scanResult.InsightCacheRevocationContentRev = revision;
								}

								if (line.StartsWith("X-Insight-Threshold-Setting-Content:"))
								{					
									ICAPProvider.getInsightDefDateRevision(line, "X-Insight-Threshold-Setting-Content:", 
									ref date, ref revision);
									scanResult.InsightSettingsContentDate = date;
									scanResult.InsightSettingsContentRev = revision;
								}
								if (line.StartsWith("X-Insight-symVT-Content:"))
								{					
									ICAPProvider.getInsightDefDateRevision(line, "X-Insight-symVT-Content:", 
									ref date, ref revision);
									scanResult.InsightSymVTContentDate = date;
									scanResult.InsightSymVTContentRev = revision;
								}
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				throw new ScanException("Error while reading response" + ErrorCode.ERR_RECIEVEING_RESPONSE, e);
			}
			return scanResult;
		}

		/// <summary>
		/// Read the response as a filestream
		/// </summary>		
		/// <param name="resultStream"> For memory concern the resulting cleandata is directly
		/// output to this stream parameter.
		/// </param>
		/// <param name="requestPolicy"> Give the same Policy object which had been used for scanning
		/// / sending the request stream. (On other words, use the same Policy object you used for sending the request stream.)
		/// </param>
		/// <returns></returns>
		public ScanResult Read(Stream resultStream, Policy requestPoicy)
		{			
			string line = "";
			int headerSize = 0;
			char[] sp = {':'};
			string[] remoteInfo = soc.RemoteEndPoint.ToString().Split(sp);
			Stream stream = new NetworkStream(soc);
			ArrayList headerResponse = new ArrayList();			
			StringBuilder hex = new StringBuilder();

			bool headerMode = false;
			bool isHex = false;

			// used for parsing the header
			int parseCount=0;
			ScanResult scanResult = new ScanResult();			
			

			long chunkSize = 0;
			// used for reading the content...
			int readCount = 0;
			char ch;
			
			try
			{
				while (true)
				{


					readCount = 0;

					//We are in the second hex sequence
					if(isHex == true)
					{
						// The chunk size line is hexadecimal, so "400" gives 1024 bytes.
						chunkSize = long.Parse(hex.ToString().Trim(), System.Globalization.NumberStyles.HexNumber);
						hex = new StringBuilder();

						//Just Before the Last...
						byte[] buffer;
						buffer = new byte[BUFF_SIZE];
						int size = 0;

						long remainingChunkSize = chunkSize;
						int arraySize = buffer.Length;

						do
						{
							// The last read of a chunk is cut to the bytes left, so no bytes of
							// the following CRLF or size line are consumed.
							if(remainingChunkSize < arraySize)
							{
								arraySize = Convert.ToInt32(remainingChunkSize);
							}
							// If the stream ends mid-chunk Read returns 0 and the read fails.
							size = stream.Read(buffer, 0, arraySize);
							if (size == 0 && arraySize > 0)
							{
								throw new IOException("Connection closed in the middle of a chunk");
							}
					
							resultStream.Write(buffer, 0, size);
							resultStream.Flush();
							remainingChunkSize -= size;
						}
						while (remainingChunkSize >0);

						// Extra Characters of the Chunk...
						stream.ReadByte();
						stream.ReadByte();
						
						//Last Chunk...
						readCount = stream.ReadByte();
						// 48 is the character '0', a size line starting with it is taken as the
						// last chunk; the trailing bytes are left unread.
						if(readCount == 48) // Last Chunk...
						{						
							break;
						}

						// Size line of the next chunk...
						while (readCount != '\n')
						{
							ch = Convert.ToChar(readCount);
							hex.Append(ch);
							readCount = stream.ReadByte();
						}
					}
					else
					{
						readCount = stream.ReadByte();

						if (readCount == -1)
						{
							break;
						}

						if (headerMode)
						{
							// Counts off the embedded header bytes given by the Encapsulated
							// offset before the first chunk size line is gathered.
							if (headerSize != parseCount)
							{
								parseCount++;
							}
							else if (Convert.ToChar(readCount)== '\n')
							{
								// first char is 0 and...
								ch = Convert.ToChar(readCount);
								hex.Append(ch);

								if (hex.ToString().Trim().Length != 0)
								{
									chunkSize = long.Parse(hex.ToString().Trim(), System.Globalization.NumberStyles.HexNumber);
									isHex = true;
								}
							}
							else
							{
								ch = Convert.ToChar(readCount);
								hex.Append(ch);
							}
						}
						else
						{
							if (Convert.ToChar(readCount) == '\n')
							{
								ch = Convert.ToChar(readCount);
								hex =  hex.Append(ch);
								line = hex.ToString().Trim();

								if(line.StartsWith("Encapsulated"))
								{
									// Takes the number after the last '=' as the byte offset of
									// the body, which assumes the header lists req-hdr and res-hdr
									// before it.
									headerSize = int.Parse(line.Substring("Encapsulated: req-hdr=0, res-hdr=".Length+1,line.Length - (line.LastIndexOf("=") + 1)));
									headerMode = true;								
								}					

								headerResponse.Add(line);
								hex.Remove(0, hex.Length);
							}
							else
							{
								ch = Convert.ToChar(readCount);
								hex =  hex.Append(ch);
							}	

						}

					}
				}
				scanResult = ParseHeader(headerResponse);
			}
			catch(Exception e)
			{
				throw new ScanException("Error while reading response" + ErrorCode.ERR_RECIEVEING_RESPONSE, e);
			}
			return scanResult;

		}

		/// <summary>
		/// Read the options from the socket.
		/// </summary>
		public void ReadOptions(ref string avDefInfo, ref string insightCacheRevocDefInfo, 
		ref string insightSettingDefInfo,	ref string insightsymVTInfo)
		{
			string line="";
			avDefInfo = "";
			insightCacheRevocDefInfo = "";
			insightSettingDefInfo = "";
			insightsymVTInfo = "";
			
			try
			{
					Stream stream = new NetworkStream(soc);
					using (StreamReader sr = new StreamReader(stream))
					{
						while ( sr != null && (line = sr.ReadLine()).Length != 0)
						{
							if (line.StartsWith("X-Definition-Info:"))
							{
								avDefInfo = line.Substring("X-Definition-Info:".Length);					
								avDefInfo = avDefInfo.Trim();
							}
							if (line.StartsWith("X-Insight-Cache-Revocation-Content:"))
							{
								insightCacheRevocDefInfo = line.Substring("X-Insight-Cache-Revocation-Content:".Length);					
								insightCacheRevocDefInfo = insightCacheRevocDefInfo.Trim();
							}
							if (line.StartsWith("X-Insight-Threshold-Setting-Content:"))
							{
								insightSettingDefInfo = line.Substring("X-Insight-Threshold-Setting-Content:".Length);					
								insightSettingDefInfo = insightSettingDefInfo.Trim();
							}																					
							if (line.StartsWith("X-Insight-symVT-Content:"))
							{
								insightsymVTInfo = line.Substring("X-Insight-symVT-Content:".Length);					
								insightsymVTInfo = insightsymVTInfo.Trim();
							}
						} //while
					} //using
			}
			catch(Exception e)
			{
				throw new ScanException("Error while reading OPTIONS response" + ErrorCode.ERR_RECIEVEING_RESPONSE, e);
			}
		}


		// parsing scan results...
		public ScanResult ParseHeader(IEnumerable response)
		{
			
			int i= 0;
			int j=0;
			Boolean parseThreatInfo = false; 
			int totalNoofInsightFiles = 0;
			int k=0;
			int l =0;
			Boolean parseInsightInfo = false; 
			int totalInsightresponses = 0;
			Boolean FileIdExists = false;
			string FileId = "";
			ScanResult scanResult = new ScanResult();
			ScanResult.ThreatInfoEx threatInfo = new ScanResult.ThreatInfoEx();
			ScanResult.ThreatInfoEx newINSThreatInfo = new ScanResult.ThreatInfoEx();

			//Parsing Headers...and storing data in ThreatInfo and cleanFilePath.
			foreach (string iter in response)
			{
				// important and error ways to go...
				if (iter.StartsWith("ICAP/1.0 200") || iter.StartsWith("ICAP/1.0 204"))
				{
					scanResult.fileStatus = FileScanStatus.CLEAN;
				}
				else if (iter.StartsWith("ICAP/1.0 201"))
				{
					scanResult.fileStatus = FileScanStatus.INFECTED;
				}
				else if (iter.StartsWith("ICAP/1.0 205") || iter.StartsWith("ICAP/1.0 403"))
				{
					scanResult.fileStatus = FileScanStatus.UNREPAIRABLE;
				}
				else if (iter.StartsWith("ICAP/1.0 500"))
				{
					scanResult.fileStatus = FileScanStatus.SCANNING_PROBLEM;
				}
				else if (iter.StartsWith("ICAP/1.0 502"))
				{
					scanResult.fileStatus = FileScanStatus.FILE_NOT_ACCESSIBLE;
				}
				else if (iter.StartsWith("ICAP/1.0 539") || iter.StartsWith("ICAP/1.0 558"))
				{
					scanResult.fileStatus = FileScanStatus.LICENSE_NA;
				}
				//---------------------------------------------
				else if (iter.StartsWith("ICAP/1.0 400")) 
				{
					scanResult.fileStatus = FileScanStatus.BAD_ICAP_REQUEST;
				}
 				// Check for important and error ways to go...
				//--------------------------------------------

				else if (iter.StartsWith("X-Violations-Found:"))
				{
					// 20 skips "X-Violations-Found:" and one space; a value that is not a number
					// throws FormatException.
					scanResult.totalInfection = Convert.ToInt32(iter.Substring(20));
					parseThreatInfo = true;
				}					
				else
				{
					if (parseThreatInfo)
					{
						if (i < scanResult.totalInfection)
						{
							if (j == 0)
							{
								threatInfo = new ScanResult.ThreatInfoEx();
								threatInfo.fileName = iter.Trim();
								j += 1;
								continue;
							}
							else if (j == 1)
							{
								parseThreatDesc(iter.Trim(),threatInfo);
								j += 1;
								continue;
							}
							else if (j == 2)
							{
								threatInfo.violationId = iter.Trim();

								// Ids -8 and -9 with a malformed or encrypted container message
								// mark the file as one that could not be scanned rather than
								// infected.
								if( iter.Trim().Equals("-8") == true && (threatInfo.violationName.Contains(malformed_violation) == true || threatInfo.violationName.Contains(malformed_deleted) == true)
									|| iter.Trim().Equals("-9") == true && (threatInfo.violationName.Contains(encrypted_violation) == true || threatInfo.violationName.Contains(encrypted_deleted) == true))
								{
									threatInfo.unscannable = "true";
								}
								else
								{
									threatInfo.unscannable = "false";
								}

								j += 1;
								continue;
							}
							else if (j == 3)
							{
								threatInfo.disposition = iter.Trim();
								scanResult.threat.Add(threatInfo);
								j = 0;
								i++;
								continue;
							}
						}
						else
						{
							// The line that ends the threat block falls through to the insight
							// checks below, so it is not lost.
							parseThreatInfo = false;
						}
					}// if

					if (iter.StartsWith("X-File-Insight-Info:"))
					{
						totalNoofInsightFiles = Convert.ToInt32(iter.Substring(20));
						parseInsightInfo = true;
					}
					else
					{
						if (parseInsightInfo)
						{
							if (k < totalNoofInsightFiles)
							{
								if (l == 0)
								{
									FileId = iter.Trim();
									l += 1;
								}
								else if (l == 1)
								{
									string temp = iter.Trim();
									if(temp.StartsWith("InsightResult"))
									{
									
										// Insight data for a file already listed as a threat is
										// merged into that entry; otherwise a new entry holding
										// only insight data is added.
										foreach (ScanResult.ThreatInfoEx threatInfo1 in scanResult.threat){
											if(threatInfo1.fileName.Equals(FileId)){
												FileIdExists = true;
												newINSThreatInfo = threatInfo1;
												newINSThreatInfo.insightInfo = true;
												threatInfo1.insightInfo = true;
												parseInsightDesc(temp.Trim(), newINSThreatInfo);
											}
										}
										if(!FileIdExists){
											
										      newINSThreatInfo = new ScanResult.ThreatInfoEx();
										      newINSThreatInfo.fileName = FileId;
										      newINSThreatInfo.insightInfo = true;										      
										      parseInsightDesc(temp.Trim(), newINSThreatInfo);
										      scanResult.threat.Add(newINSThreatInfo);
										}
										
										l = 0;
										FileIdExists = false;
										FileId = "";
										k += 1;
									}
									else
									{
										// Any second insight line not starting with
										// "InsightResult" aborts the whole parse.
										throw new Exception("Insight response is not in proper format");
									}
								}
							}
							else
							{
								parseInsightInfo = false;
							}
						}
					}// else

					
				} // else
			}//foreach
			return scanResult;
		}

		/// <summary>
		/// Checks whether the socket is connected.
		/// </summary>
		/// <returns></returns>
		public Boolean IsAlive()
		{
			//This is the method which will determine
			//if the socket connection is active or not
			if (soc.Connected)
			{
				return true;
			}
			else
			{				
				return false;
			}
		}


		// close...release all the scanresources
		public void Close()
		{
			// Only a bound socket is shut down; Shutdown on a socket the server already closed can
			// throw SocketException.
			if (soc.IsBound)
			{				
				soc.Shutdown(SocketShutdown.Both);
				soc.Close();
			}
		}	



		/// <summary>
		/// Reads "name|...
		/// ViralThreat=cat|SubCategoryID=..|UberCategories=..|CumulativeRiskRating=..|PerformanceImpact=..|PrivacyImpact=..|EaseOfRemoval=..|Stealth=..|SubCategoryDescription=..",
		/// stopping at the first field that is missing; extraThreatInfo is true only once Stealth
		/// is read.
		/// </summary>
		private void parseThreatDesc( string threatDesc, ScanResult.ThreatInfoEx threatInfo )
		{
			int i = -1;
			int j = 0;
			string temp = "";

			threatInfo.violationName = threatDesc;
			threatInfo.threatCategory = "";
			threatInfo.subCategoryDescription = "";
			threatInfo.extraThreatInfo = false;

			i = threatDesc.IndexOf('|');
			if( i == -1 )
			{
				return;
			}
			threatInfo.violationName = threatDesc.Substring(0, i);
				
			// " NonViralThreat=" is tested first because " ViralThreat=" is also found inside it.
			if( (j = threatDesc.IndexOf(" NonViralThreat=", i)) != -1)
			{
				temp = threatDesc.Substring(j + " NonViralThreat=".Length);
				j = temp.IndexOf('|');
				if( j == -1 )
				{
					threatInfo.threatCategory = temp;
					return;
				}
				threatInfo.threatCategory = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else if( (j = threatDesc.IndexOf(" ViralThreat=", i)) != -1)
			{
				temp = threatDesc.Substring(j + " ViralThreat=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					threatInfo.threatCategory = temp;
					return;
				}
				threatInfo.threatCategory = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" SubCategoryID=")) != -1 )
			{
				temp = temp.Substring(j + " SubCategoryID=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					return;
				}
				threatInfo.subCategoryID = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" UberCategories=")) != -1 )
			{
				temp = temp.Substring(j + " UberCategories=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					return;
				}
				threatInfo.uberCategories = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" CumulativeRiskRating=")) != -1 )
			{
				temp = temp.Substring(j + " CumulativeRiskRating=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					return;
				}
				threatInfo.cumulativeRiskRating = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" PerformanceImpact=")) != -1 )
			{
				temp = temp.Substring(j + " PerformanceImpact=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					return;
				}
				threatInfo.performanceImpact = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" PrivacyImpact=")) != -1 )
			{
				temp = temp.Substring(j + " PrivacyImpact=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					return;
				}
				threatInfo.privacyImpact = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" EaseOfRemoval=")) != -1 )
			{
				temp = temp.Substring(j + " EaseOfRemoval=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					return;
				}
				threatInfo.easeOfRemoval = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			if ( (j = temp.IndexOf(" Stealth=")) != -1 )
			{
				temp = temp.Substring(j + " Stealth=".Length);
				j = temp.IndexOf('|');
				if ( j == -1 )
				{
					threatInfo.stealth = temp;
					threatInfo.extraThreatInfo = true;
					return;
				}
				threatInfo.stealth = temp.Substring(0, j);
				temp = temp.Substring(j + 1);
			}
			else
			{
				return;
			}

			threatInfo.extraThreatInfo = true;
			if ( (j = temp.IndexOf(" SubCategoryDescription=")) != -1 )
			{
				temp = temp.Substring(j + " SubCategoryDescription=".Length);
				threatInfo.subCategoryDescription = temp;
			}
		}

		/// <summary>
		/// Each '|' record must hold '=', else recordItems[1] is out of range; a non-numeric
		/// InsightResult throws FormatException.
		/// </summary>
		private void parseInsightDesc( string threatInsightDesc, ScanResult.ThreatInfoEx threatInfo )
		{
string myBuffer = threatInsightDesc;
char[] Delimiter1 = { '|' };
char[] Delimiter2 = { '=' };

string[] recordsFromBuffer = myBuffer.Split(Delimiter1);

for (int i = 0; i < recordsFromBuffer.Length; i++) 
{
    string myBufferEx;
    string[] recordItems;

    myBufferEx = recordsFromBuffer[i];
    recordItems = myBufferEx.Split(Delimiter2);

    recordItems[0] = recordItems[0].Trim();
    recordItems[1] = recordItems[1].Trim();
    if(recordItems[0].Equals("InsightResult")){
		threatInfo.InsightResult = Convert.ToInt32(recordItems[1]);
    }
    else if(recordItems[0].Equals("Reputation")){
		threatInfo.FileReputation = recordItems[1];
    }
    else if(recordItems[0].Equals("Age")){
		threatInfo.FileAge = recordItems[1];
    }
    else if(recordItems[0].Equals("Prevalence")){
		threatInfo.FilePrevalence = recordItems[1];
    }
    else if(recordItems[0].Equals("FileType")){
		threatInfo.FileType = recordItems[1];
    }
    else if(recordItems[0].Equals("SHA256")){
		threatInfo.FileSHA256 = recordItems[1];
    }
}
		}

	}// class Connection...	
}
