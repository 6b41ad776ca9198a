/*
 * Publishes this node's performance figures into cluster settings every 10 seconds. The
 * constructor records the lowercase host name and starts a background thread running ListenFunc.
 * ListenFunc fetches the namespace server's nodeperf endpoint, deserializes the
 * GetNodePerformanceResult element and stores a newline-separated record under the host name in
 * the perf_counter section. On any exception it stores a shorter record carrying the exception
 * message instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;
using System.Runtime.Serialization;
using System.Threading;

using user;

namespace TorleTor
{
    public class PerfMonitor
    {
        PerformanceCounter cpuCounter = null;
        PerformanceCounter NameSpaceRequestTimeCounter = null;
        PerformanceCounter NameSpaceRequestsCounter = null;

        string HostName = null;

        /// <summary>
        /// If the host lookup or thread start throws, the error is only traced and no publishing
        /// thread runs.
        /// </summary>
        public PerfMonitor()
        {
            try
            {
                 HostName = System.Net.Dns.GetHostName().ToLower();

                 Trace.WriteLine("Perfmon started:" + HostName);

                 ThreadStart starter = new ThreadStart(ListenFunc);
                 new Thread(starter).Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("exception creating perfmon:" + e.Message);
                
            }
        }

        public void ListenFunc()
        {
            Trace.WriteLine("Perfmon started-thread-new:" + HostName);

            while (true)
            {
                // The sleep comes first, so the first record appears about 10 seconds after start.
                Thread.Sleep(10 * 1000);

                try
                {
                    string url = LoadBalancer.GetCurrentNode().m_NameSpaceServer + "nodeperf";
                    WebRequest request = WebRequest.Create(url);
                    request.Method = "GET";

                    NodePerformanceResult resultObj = new NodePerformanceResult();

                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream == null)
                            {
                                Trace.WriteLine("Perfmon, null response:" + HostName);
                                string failno = DateTime.Now.ToString() + "\n" + 0 + "\n N/A\nN/A\nFailed";
                                // Continuing skips the settings update for this round, so the
                                // previously stored record stays in place.
                                continue;
                                
                            }

                            using (XmlTextReader reader = new XmlTextReader(stream))
                            {
                                // The response may not contain a DTD.
                                reader.DtdProcessing = DtdProcessing.Prohibit;
                                // Advances the reader to the GetNodePerformanceResult start
                                // element so that ReadObject begins there.
                                while (reader.Read())
                                {
                                    if (reader.IsStartElement("GetNodePerformanceResult"))
                                    {
                                        break;
                                    }
                                }

                                // The root name and namespace given here must match that element
                                // for deserialization to succeed.
                                DataContractSerializer serializerR = new DataContractSerializer(resultObj.GetType(), "GetNodePerformanceResult", "http://tempuri.org/");

                                resultObj = serializerR.ReadObject(reader) as NodePerformanceResult;
                            }
                        }
                    }

                    Trace.WriteLine("Perfmon, register performance counter:" + HostName);
                    
                    // Record lines in order: UTC time in "u" format, 0, RequestTime, RequestCount,
                    // TotalRequestCount, FireChangesQueueLength, PendingCompleteNodeRequests,
                    // PendingNodeRequests, PollStatusQueueLength, RegisteredClientCount,
                    // PendingHighPriorityDirRequest and PendingLowPriorityDirRequest.
                    string value = DateTime.Now.ToUniversalTime().ToString("u") + "\n" + 0 + "\n" + resultObj.RequestTime + "\n" + resultObj.RequestCount + "\n" + resultObj.TotalRequestCount;
                    value = value + "\n" + resultObj.FireChangesQueueLength + "\n" + resultObj.PendingCompleteNodeRequests + "\n" + resultObj.PendingNodeRequests + "\n" + resultObj.PollStatusQueueLength + "\n" + resultObj.RegisteredClientCount;
                    value = value + "\n" + resultObj.PendingHighPriorityDirRequest + "\n" + resultObj.PendingLowPriorityDirRequest;
                    
                    if (!ClusterSettings.AddOrUpdateSetting(HostName, value, "perf_counter"))
                        Trace.WriteLine("Perfmon, register performance counter, failed to add to db:" + HostName);


                }
                catch (Exception ev)
                {
                    // The failure record has five lines: UTC time, 0, " N/A", "N/A" and the
                    // exception message. It overwrites the same host entry as a success record.
                    string failexcepno = DateTime.Now.ToUniversalTime().ToString("u") + "\n" + 0 + "\n N/A\nN/A\n" + ev.Message;
                    
                    if (!ClusterSettings.AddOrUpdateSetting(HostName, failexcepno, "perf_counter"))
                        Trace.WriteLine("Perfmon, register performance counter, failed to add to db:" + HostName);
                    
                    Trace.WriteLine("Perfmon, register performance counter, excep:" + HostName, ev.Message);
                }
            }


        }
    }
}
