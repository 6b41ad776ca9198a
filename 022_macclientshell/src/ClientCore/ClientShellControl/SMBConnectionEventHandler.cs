/*
 * Counts open SMB client connections, and when the last counted connection closes it queues a
 * "drivedisconnected" command through WebUICmdCenter. Both callbacks log the endpoint and the
 * current count before changing it, and the counter changes only under a lock.
 */
using System.Net;
using System.Net.Sockets;
using SMBLibrary;
using SMBLibrary.Server;
using PelleNex;

namespace macclientshell.ClientCore.ClientShellControl
{
    public class SMBConnectionEventHandler : ISMBConnectionEventHandler
    {
        private int connCounting = 0;

        public void OnOpenConnection(IPEndPoint clientIp)
        {
            if (clientIp != null)
            {
                // The count is read outside the lock and before the increment, so the log shows
                // the value from before this open.
                GTrace.TraceI(string.Format("[smb][newconnection]OnOpen, IP {0}, Conn Count is "
                    , clientIp.Address) + connCounting.ToString());
            }
            else
            {
                GTrace.TraceI("[smb][newconnection]OnOpen unknown, Conn Count is " + connCounting.ToString());
            }
            lock (mLock)
            {
                ++connCounting;
            }
        }

        public void OnCloseConnection(IPEndPoint clientIp)
        {
            if (clientIp != null)
            {
                GTrace.TraceI(string.Format("[smb][newconnection]OnClose IP {0}, Conn Count is "
                    , clientIp.Address) + connCounting.ToString());
            }
            else
            {
                GTrace.TraceI("[smb][newconnection]OnClose unknown, Conn Count is " + connCounting.ToString());
            }
            lock (mLock)
            {
                // A close at 1 resets the count to 0 and raises the disconnect command. A close at
                // 0 changes nothing, so the count never goes below zero.
                if (connCounting == 1)
                {
                    connCounting = 0;
                    WebUICmdCenter.AddWebUICmd("drivedisconnected", "", "", "");
                }
                else if (connCounting > 0)
                {
                    --connCounting;
                }
            }
        }
        /// <summary>
        /// Guards connCounting for both callbacks.
        /// </summary>
        private object mLock = new object();
    }
}
