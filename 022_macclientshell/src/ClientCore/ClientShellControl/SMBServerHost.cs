using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading;
using PelleNex;
using SMBLibrary;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;
using SMBLibrary.Server;

namespace macclientshell.ClientCore.ClientShellControl
{
    /// <summary>
    /// Serves the cloud drive (ClientFileStore) as an SMB share on the loopback address, and tells
    /// an ISMBConnectionEventHandler when clients connect and go away: connects come from the
    /// server's ConnectionRequested event, closes from its session list, polled every 2 seconds.
    /// </summary>
    public class SMBServerHost
    {
        private SMBServer mServer;
        private ISMBConnectionEventHandler mHandler;
        private Dictionary<string, KeyValuePair<IPEndPoint, DateTime>> mOpen = new Dictionary<string, KeyValuePair<IPEndPoint, DateTime>>();
        private HashSet<string> mSeen = new HashSet<string>();
        private Thread mPollThread;
        private bool mEnd = false;

        public SMBServerHost(ISMBConnectionEventHandler handler)
        {
            mHandler = handler;
        }

        public void Start(string ShareName, int Port)
        {
            SMBShareCollection shares = new SMBShareCollection();
            shares.Add(new FileSystemShare(ShareName, new ClientFileStore()));
            // the share only listens on this machine, so any local account name is taken
            GSSProvider gss = new GSSProvider(new IndependentNTLMAuthenticationProvider(accountName => ""));
            mServer = new SMBServer(shares, gss);
            mServer.ConnectionRequested += OnConnectionRequested;
            if (Port == SMBServer.DirectTCPPort)
            {
                mServer.Start(IPAddress.Loopback, SMBTransportType.DirectTCPTransport, false, true, false, null);
            }
            else
            {
                // the library takes another port only through its non-public overload
                MethodInfo start = typeof(SMBServer).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new Type[] { typeof(IPAddress), typeof(SMBTransportType), typeof(int), typeof(bool), typeof(bool), typeof(bool), typeof(TimeSpan?) }, null);
                start.Invoke(mServer, new object[] { IPAddress.Loopback, SMBTransportType.DirectTCPTransport, Port, false, true, false, null });
            }
            mPollThread = new Thread(PollFunc);
            mPollThread.IsBackground = true;
            mPollThread.Start();
            GTrace.TraceI("[smb]share " + ShareName + " on 127.0.0.1:" + Port.ToString());
        }

        public void Stop()
        {
            mEnd = true;
            if (mServer != null)
            {
                mServer.Stop();
                mServer = null;
            }
        }

        private void OnConnectionRequested(object sender, ConnectionRequestEventArgs e)
        {
            lock (mOpen)
            {
                mOpen[e.IPEndPoint.ToString()] = new KeyValuePair<IPEndPoint, DateTime>(e.IPEndPoint, DateTime.Now);
            }
            mHandler.OnOpenConnection(e.IPEndPoint);
        }

        private void PollFunc()
        {
            while (!mEnd)
            {
                Thread.Sleep(2000);
                List<IPEndPoint> closed = new List<IPEndPoint>();
                try
                {
                    HashSet<string> active = new HashSet<string>();
                    foreach (SessionInformation si in mServer.GetSessionsInformation())
                    {
                        active.Add(si.ClientEndPoint.ToString());
                    }
                    lock (mOpen)
                    {
                        foreach (string key in new List<string>(mOpen.Keys))
                        {
                            if (active.Contains(key))
                            {
                                mSeen.Add(key);
                            }
                            // gone once its session ended, or when it never logged on within 30 s
                            else if (mSeen.Contains(key) || mOpen[key].Value < DateTime.Now.AddSeconds(-30))
                            {
                                closed.Add(mOpen[key].Key);
                                mOpen.Remove(key);
                                mSeen.Remove(key);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[smb][poll]ex:" + ex.Message);
                }
                foreach (IPEndPoint ep in closed)
                {
                    mHandler.OnCloseConnection(ep);
                }
            }
        }
    }
}
