using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using com.alvovio.scanengine.api;
using IcapEngine;
using Xunit;

namespace FileServerSuite.Tests.Libs
{
    // com.alvovio.scanengine.api against the ICAP stand-in (stubs/IcapEngine), called as 029 FilterAlvovio calls it.
    public class ScanEngineTests
    {
        static StreamScanRequest NewRequest(int port)
        {
            ScanRequestManager manager = new ScanRequestManager();
            manager.PrepareForScan(new List<ScanEngineInfo> { new ScanEngineInfo("127.0.0.1", port) }, 20000, 20);
            return manager.CreateStreamScanRequest(Policy.High_security, true);
        }

        static ScanResult Scan(int port, params string[] chunks)
        {
            StreamScanRequest request = NewRequest(port);
            Assert.True(request.Start(null, null));
            foreach (string chunk in chunks)
                Assert.True(request.Send(Encoding.ASCII.GetBytes(chunk)));
            return request.Finish(Stream.Null);
        }

        [Fact]
        public void CleanStreamIsClean_EicarStreamIsInfected()
        {
            IcapServer engine = new IcapServer(0);
            engine.Start();
            try
            {
                ScanResult clean = Scan(engine.Port, "plain text, ", "nothing to find");
                Assert.Equal(FileScanStatus.CLEAN, clean.fileStatus);
                Assert.Equal(0, clean.totalInfection);
                Assert.Equal(ErrorCode.ERR_SUCCESSFUL_CONN, clean.connTriesInfo.Single().problemEncountered);

                // The test string is split over two chunks, and built from pieces so no file holds it.
                ScanResult infected = Scan(engine.Port, @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-", "STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
                Assert.Equal(FileScanStatus.INFECTED, infected.fileStatus);
                Assert.Equal(1, infected.totalInfection);
                Assert.Equal("EICAR Test String", infected.threat.Single().violationName);
                Assert.Equal("index.html", infected.threat.Single().fileName);
            }
            finally
            {
                engine.Stop();
            }
        }

        // An engine that deleted an encrypted container (violation id -9) could not scan the file.
        [Fact]
        public void EncryptedContainerDeletedIsUnscannable()
        {
            object connection = Activator.CreateInstance(typeof(ScanResult).Assembly.GetType("com.alvovio.scanengine.api.Connection"), true);
            string[] answer = { "ICAP/1.0 201 Created", "X-Violations-Found: 1", "\tsecret.zip", "\tEncrypted container deleted", "\t-9", "\t2" };
            ScanResult result = (ScanResult)connection.GetType().GetMethod("ParseHeader").Invoke(connection, new object[] { answer });
            Assert.Equal("true", result.threat.Single().unscannable);
        }

        [Fact]
        public void UnreachableEngineFailsTheStart()
        {
            StreamScanRequest request = NewRequest(LoopbackPort.Free());

            ScanException error = Assert.Throws<ScanException>(() => request.Start(null, null));
            Assert.Equal(ErrorCode.ERR_INITIALIZING_STREAM_REQUEST.ToString(), error.Message);
        }
    }
}
