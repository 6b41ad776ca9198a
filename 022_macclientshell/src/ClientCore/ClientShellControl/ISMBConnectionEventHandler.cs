using System.Net;

namespace macclientshell.ClientCore.ClientShellControl
{
    /// <summary>
    /// Told when an SMB client connects to the drive's share and when it goes away. The SMB
    /// library has no such hook; SMBServerHost drives it from the server's connection events.
    /// </summary>
    public interface ISMBConnectionEventHandler
    {
        void OnOpenConnection(IPEndPoint clientIp);
        void OnCloseConnection(IPEndPoint clientIp);
    }
}
