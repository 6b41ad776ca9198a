using System.Net;
using System.Net.Sockets;

namespace FileServerSuite.Tests.Libs
{
    // A loopback port nothing listens on (for the stand-ins, or for an unreachable server).
    static class LoopbackPort
    {
        public static int Free()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
