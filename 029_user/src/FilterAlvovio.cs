/*
 * Scans a transfer's bytes with a network scan engine. Initialize builds one stream scan request
 * from the group_policy address and port. OnData forwards each block to that request, and
 * EndSession finishes it and turns the engine's infection count into a pass or an exception.
 * StartSession opens the request, and OnData calls it on the first block if nothing has opened it
 * yet. VerifyConfiuration repeats the same setup on a settings dictionary and scans a small test
 * buffer to check that the engine answers.
 */
using com.alvovio.scanengine.api;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace user
{
    /// <summary>
    /// Antivirus filter that streams each data block to a Alvovio Protection Engine and asks for
    /// the verdict when the session ends.
    /// </summary>
    public class FilterAlvovio : IGladFilterInterface
    {
        GladFilterStack mFilterStack;
        /// <summary>
        /// Accepts the filter only for upload, download and antivirus stacks.
        /// GladFilterStack.AddFilter asks this before Initialize, so any other target type skips
        /// the filter entirely.
        /// </summary>
        public bool CanAddToFilterStack(GladFilterStack gfi)
        {
            mFilterStack = gfi;

            if ( gfi.mTargetType == GladFilterMgr.TYPE_UPLOAD || gfi.mTargetType == GladFilterMgr.TYPE_DOWNLOAD || gfi.mTargetType == GladFilterMgr.TYPE_ANTIVIRUS)
                return true;

            return false;
        }

        /// <summary>
        /// Created once by Initialize. While it is null, every session method returns false without
        /// touching the engine.
        /// </summary>
        StreamScanRequest mScanRequest = null;
        /// <summary>
        /// Set by StartSession so that OnData opens the request only when the caller has not
        /// already started the session.
        /// </summary>
        bool mHashStarted = false;
        public bool Initialize(GladFilterStack gfi)
        {
            try
            {
                ScanRequestManager mScanRequestManager = new ScanRequestManager();
                List<ScanEngineInfo> engines = new List<ScanEngineInfo>();

                // An empty or missing address falls back to the local machine.
                string ipAddress = ClusterSettings.GetSingleSetting("AlvovioAddr", "group_policy");
                if (String.IsNullOrEmpty(ipAddress))
                    ipAddress = "127.0.0.1";

                int port = 1344;
                string sPort = ClusterSettings.GetSingleSetting("AlvovioPort", "group_policy");
                // When parsing fails, int.TryParse writes 0 into port, so a non-numeric setting
                // gives port 0. Only an empty setting keeps the 1344 default.
                if (!String.IsNullOrEmpty(sPort))
                    int.TryParse(sPort, out port);

                engines.Add(new ScanEngineInfo(ipAddress, port));

                mScanRequestManager.PrepareForScan(engines, 20000, 20);
                mScanRequest = mScanRequestManager.CreateStreamScanRequest(Policy.High_security, true);

                // A null request counts as a failed setup, so the stack leaves this filter out.
                if (mScanRequest != null)
                {
                    System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]Initialize success");
                    return true;
                }

                System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]Initialize failed");
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]Initialize excep:"+exp.Message);
            }
            return false;
        }

        public bool StartSession()
        {
            mHashStarted = true;

            if (mScanRequest == null)
                return false;

            try
            {
                // Library exceptions are rethrown with a stage prefix in the message, while a
                // false from Start is returned as is.
                return mScanRequest.Start(null, null);
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]Start session excep:" + exp.Message);
                throw new Exception("Synmantec Protecion Engin: Start Session:" + exp.Message);
            }
        }

        public bool OnData(byte[] data, long offset, long size)
        {
            if (mScanRequest == null)
                return false;

            try
            {
                if (!mHashStarted)
                    StartSession();

                // Send takes a whole array, so the block's slice is copied out. With offset 4 and
                // size 10, bytes 4 through 13 of data become a new 10-byte array.
                byte[] dataToScan = new byte[size];
                Buffer.BlockCopy(data, (int)offset, dataToScan, 0, (int)size);

                // A false from Send is returned, which makes GladFilterStack.OnData stop and
                // report failure.
                if (mScanRequest.Send(dataToScan))
                    return true;
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]On data:" + exp.Message);
                throw new Exception("Synmantec Protecion Engin:On Data:" + exp.Message);
            }

            return false;
        }

        public bool EndSession()
        {
            if (mScanRequest == null)
                return false;

            try
            {
                // Stream.Null discards whatever the engine writes back; only the returned
                // ScanResult is used.
                ScanResult scanResult = mScanRequest.Finish(Stream.Null);

                if (scanResult == null)
                {
                    Trace.WriteLine("[Filter][Alvoviot]failed to get scan result");
                    return false;
                }

                System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]Result:" + scanResult.totalInfection + "," + scanResult.fileStatus);

                // Only a zero infection count passes. A detection throws inside the try, so the
                // catch below wraps it, and callers see a message ending in "End Session:Virus
                // detected".
                if (scanResult.totalInfection == 0)
                    return true;

                throw new Exception("Virus detected");
            }
            catch (Exception exp)
            {
                System.Diagnostics.Trace.WriteLine("[Filter][Alvoviot]finish excep:" + exp.Message);
                throw new Exception("Synmantec Protecion Engin:End Session:" + exp.Message);
            }
        }

        public void Dispose()
        {
        }



        public string GetFilterName
        {
            get
            {
                return "Alvovio Protection Engine";
            }
        }

        public string GetFilterId
        {
            get
            {
                return "D22F1E36-C4F3-497B-8018-B61A3E94F677";
            }
        }


        /// <summary>
        /// Runs the same connection steps as Initialize on the supplied dictionary, then scans 20
        /// zero bytes. Returns true only when the engine reports no infections. A missing key or a
        /// null request throws, and the exception message becomes Reason. When Send returns false,
        /// Reason stays empty.
        /// </summary>
        public bool VerifyConfiuration(Dictionary<string,string> Settings, ref string  Reason)
        {
            Reason = "";
            try
            {
                byte[] dataToScan = new byte[20];

                for (int i = 0; i < 20; i ++)
                  dataToScan[i] = 0;

                ScanRequestManager mScanRequestManager = new ScanRequestManager();
                List<ScanEngineInfo> engines = new List<ScanEngineInfo>();

                string ipAddress = Settings["AlvovioAddr"];
                if (String.IsNullOrEmpty(ipAddress))
                    ipAddress = "127.0.0.1";

                int port = 1344;
                string sPort = Settings["AlvovioPort"];
                if (!String.IsNullOrEmpty(sPort))
                    int.TryParse(sPort, out port);

                engines.Add(new ScanEngineInfo(ipAddress, port));

                mScanRequestManager.PrepareForScan(engines, 20000, 20);

                StreamScanRequest Request = mScanRequestManager.CreateStreamScanRequest(Policy.High_security, true);
                Request.Start(null, null);

                if (Request.Send(dataToScan) == false)
                    return false;

                ScanResult scanResult = Request .Finish(Stream.Null);

                if (scanResult == null)
                {
                    Reason = "Failed to scan test data";
                    return false;
                }

                if (scanResult.totalInfection == 0)
                    return true;

                Reason = "Failed to scan test data";
            }
            catch (Exception exp)
            {
                Reason = exp.Message;
            }
            return false;
        }
    }
}
